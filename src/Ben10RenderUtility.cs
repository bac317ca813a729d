/*
 * Shared helpers for the rendering patches and for the pawns that the game component reports as
 * active merge controllers. Harmony field refs read private fields, such as a renderer's pawn, so
 * patches can tell whether the pawn being drawn is transformed. The merge helpers add controllers
 * to a caller's pawn list without duplicates, count or detect them, and move the camera to a
 * controller's merge target.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;

namespace Belritec.Ben10
{
    internal static class Ben10RenderUtility
    {
        internal static readonly Color ActiveMergePrimaryTint = new Color(0.14f, 0.96f, 0.4f, 1f);
        internal static readonly Color ActiveMergeSecondaryTint = new Color(0.08f, 0.3f, 0.14f, 1f);
        internal static readonly Color HijackPrimaryTint = new Color(0.2f, 0.7f, 0.3f, 1f);
        internal static readonly Color HijackSecondaryTint = new Color(0.08f, 0.18f, 0.08f, 1f);
        /// <summary>
        /// Typed accessors to private fields named "map" and "pawn". They are built once, so each
        /// read avoids a reflection lookup.
        /// </summary>
        internal static readonly AccessTools.FieldRef<MapPawns, Map> MapPawnsMapRef =
            AccessTools.FieldRefAccess<MapPawns, Map>("map");
        internal static readonly AccessTools.FieldRef<PawnRenderer, Pawn> PawnRendererPawnRef =
            AccessTools.FieldRefAccess<PawnRenderer, Pawn>("pawn");
        internal static readonly AccessTools.FieldRef<Pawn_DraftController, Pawn> DraftControllerPawnRef =
            AccessTools.FieldRefAccess<Pawn_DraftController, Pawn>("pawn");

        /// <summary>
        /// Returns false for a null renderer or a null pawn field; otherwise the answer comes from
        /// TransformationUtility.
        /// </summary>
        internal static bool IsTransformedRenderer(PawnRenderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            Pawn pawn = PawnRendererPawnRef(renderer);
            return pawn != null && TransformationUtility.IsTransformed(pawn);
        }

        /// <summary>
        /// The result keeps the original's alpha, so tinting never changes transparency. For
        /// example, (1,1,1,0.5) towards black at 0.25 gives (0.75,0.75,0.75,0.5); an amount of 2
        /// clamps to 1 and gives black with alpha 0.5.
        /// </summary>
        internal static Color BlendTowards(Color original, Color tint, float amount)
        {
            Color blended = Color.Lerp(original, tint, Mathf.Clamp01(amount));
            blended.a = original.a;
            return blended;
        }

        /// <summary>
        /// Mutates the caller's list, adding each controller not already in it; Contains makes each
        /// check a linear scan.
        /// </summary>
        internal static void AppendActiveMergeControllers(List<Pawn> pawns, Ben10GameComponent manager)
        {
            if (pawns == null || manager == null)
            {
                return;
            }

            foreach (Pawn activeController in manager.GetActiveMergeControllers())
            {
                if (!pawns.Contains(activeController))
                {
                    pawns.Add(activeController);
                }
            }
        }

        /// <summary>
        /// Works like AppendActiveMergeControllers, but only for controllers the manager reports on
        /// the given map.
        /// </summary>
        internal static void AppendActiveMergeControllersForMap(List<Pawn> pawns, Map map, Ben10GameComponent manager)
        {
            if (pawns == null || map == null || manager == null)
                return;

            foreach (var controller in manager.GetActiveMergeControllersOnMap(map))
            {
                if (pawns.Contains(controller))
                    continue;

                pawns.Add(controller);
            }
        }

        /// <summary>
        /// Only non-null entries are counted.
        /// </summary>
        internal static int CountActiveMergeControllersForMap(Map map, Ben10GameComponent manager)
        {
            if (map == null || manager == null)
                return 0;

            int count = 0;
            foreach (var controller in manager.GetActiveMergeControllersOnMap(map))
            {
                if (controller != null)
                    count++;
            }

            return count;
        }



        /// <summary>
        /// Returns true at the first non-null controller, so a list holding only nulls counts as
        /// none.
        /// </summary>
        internal static bool HasAnyActiveMergeController(Ben10GameComponent manager)
        {
            if (manager == null)
            {
                return false;
            }

            foreach (Pawn activeController in manager.GetActiveMergeControllers())
            {
                if (activeController != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false with no manager, no target, a destroyed target or one not held on any map.
        /// Otherwise it pans the camera to the target and selects it.
        /// </summary>
        internal static bool TryJumpToMergedTarget(Pawn controller, Ben10GameComponent manager)
        {
            Thing target = manager?.GetMergeTargetForController(controller);
            if (target == null || target.Destroyed || target.MapHeld == null)
            {
                return false;
            }

            CameraJumper.TryJumpAndSelect(new RimWorld.Planet.GlobalTargetInfo(target), CameraJumper.MovementMode.Pan);
            return true;
        }
    }
}
