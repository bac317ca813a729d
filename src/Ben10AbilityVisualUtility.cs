/*
 * Helpers that place ability visuals on a map: single flecks, rings of dust puffs, straight fleck
 * trails, and composite bursts built from these plus explosion flashes and sparks. The composite
 * methods route the add-on's own flecks through SpawnStaticFleck or SpawnLinearFleckTrail, so an
 * unresolved fleck def is skipped rather than spawned. Each spawn method returns early on a null
 * map, either directly or through the helper it calls. Sounds play at the camera only when a def
 * is given.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10
{
    internal static class Ben10AbilityVisualUtility
    {
        public static void SpawnStaticFleck(Map map, Vector3 location, FleckDef fleck, float scale)
        {
            if (map == null || fleck == null)
            {
                return;
            }

            FleckMaker.Static(location, map, fleck, scale);
        }

        public static void SpawnDustBurst(Map map, Vector3 center, float dustSize, Color dustColor, int count)
        {
            if (map == null || count <= 0)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // Spreads count puffs evenly around a circle of radius 0.65 on the XZ plane; with
                // count 4 the angles are 0, 90, 180 and 270 degrees.
                float angle = (Mathf.PI * 2f * i) / count;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * 0.65f, 0f, Mathf.Sin(angle) * 0.65f);
                FleckMaker.ThrowDustPuffThick(center + offset, map, dustSize, dustColor);
            }
        }

        public static void SpawnShockwave(Map map, IntVec3 cell, float scale, Color dustColor, float dustSize, int dustCount = 6)
        {
            if (map == null)
            {
                return;
            }

            Vector3 pos = cell.ToVector3Shifted();
            SpawnStaticFleck(map, pos, Ben10DefOf.Belritec_Ben10_GroundShockwave, scale);
            // The flash is 45% of the shockwave scale but never below 0.5, so scale 2 gives 0.9
            // and scale 0.8 gives 0.5.
            FleckMaker.Static(cell, map, FleckDefOf.ExplosionFlash, Mathf.Max(0.5f, scale * 0.45f));
            SpawnDustBurst(map, pos, dustSize, dustColor, dustCount);
        }

        public static void SpawnLinearFleckTrail(Map map, Vector3 from, Vector3 to, FleckDef fleck, int count, float scale)
        {
            if (map == null || fleck == null || count <= 0)
            {
                return;
            }

            // A single fleck goes at the start point, which also avoids the division by count - 1
            // being zero below.
            if (count == 1)
            {
                SpawnStaticFleck(map, from, fleck, scale);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // t runs from 0 to 1 inclusive so both endpoints get a fleck; with count 3, t is
                // 0, 0.5 and 1.
                float t = (float)i / (count - 1);
                Vector3 pos = Vector3.Lerp(from, to, t);
                SpawnStaticFleck(map, pos, fleck, scale);
            }
        }

        public static void SpawnDashTrail(Map map, Vector3 from, Vector3 to, float dustSize, Color dustColor)
        {
            if (map == null)
            {
                return;
            }

            // Trail fleck size follows dustSize but is held between 0.7 and 1.4, so a dustSize of
            // 2 draws the trail at 1.4.
            SpawnLinearFleckTrail(map, from, to, Ben10DefOf.Belritec_Ben10_SpeedTrail, 3, Mathf.Clamp(dustSize, 0.7f, 1.4f));
            SpawnDustBurst(map, from, dustSize, dustColor, 4);
            SpawnDustBurst(map, to, dustSize, dustColor, 4);
        }

        public static void SpawnFireBurst(Map map, Vector3 location, float scale)
        {
            if (map == null)
            {
                return;
            }

            SpawnStaticFleck(map, location, Ben10DefOf.Belritec_Ben10_FireTrail, scale);
            // The flash goes on the cell containing location, at 55% of scale with a floor of
            // 0.45.
            FleckMaker.Static(location.ToIntVec3(), map, FleckDefOf.ExplosionFlash, Mathf.Max(0.45f, scale * 0.55f));
        }

        /// <summary>
        /// No map check is needed here because SpawnStaticFleck returns on a null map or an
        /// unresolved def.
        /// </summary>
        public static void SpawnGoopBurst(Map map, Vector3 location, float scale)
        {
            SpawnStaticFleck(map, location, Ben10DefOf.Belritec_Ben10_GoopBurst, scale);
        }

        public static void SpawnGhostBurst(Map map, Vector3 location, float scale)
        {
            SpawnStaticFleck(map, location, Ben10DefOf.Belritec_Ben10_GhostGaze, scale);
        }

        public static void SpawnEmpBurst(Map map, Vector3 location, float scale)
        {
            if (map == null)
            {
                return;
            }

            SpawnStaticFleck(map, location, Ben10DefOf.Belritec_Ben10_EMPBurst, scale);
            FleckMaker.ThrowMicroSparks(location, map);
        }

        public static void SpawnMergePulse(Map map, Vector3 location, float scale, bool throwSparks)
        {
            if (map == null)
            {
                return;
            }

            SpawnStaticFleck(map, location, Ben10DefOf.Belritec_Ben10_EMPBurst, scale);
            // The flash is 60% of the pulse scale with a floor of 0.3.
            SpawnStaticFleck(map, location, Ben10DefOf.Belritec_Ben10_TransformFlash, Mathf.Max(0.3f, scale * 0.6f));
            if (throwSparks)
            {
                FleckMaker.ThrowMicroSparks(location, map);
            }
        }

        public static void TryPlayCameraSound(SoundDef sound)
        {
            if (sound != null)
            {
                sound.PlayOneShotOnCamera();
            }
        }
    }
}
