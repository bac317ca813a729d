/*
 * Performs a clap centered on the caster that hits every hostile pawn within the scaled radius
 * with light blunt damage and a stun. It then plays a shockwave, a flash and thunder, and
 * finalizes the cast. It follows the ground slam's collect-then-hit pattern, but with lower
 * damage, penetration and stun.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10
{
    public class Verb_QuadClap : Verb_CastAbility
    {
        /// <summary>
        /// Used as the radius of a full circle around the caster; the direction toward the target
        /// plays no part in the search.
        /// </summary>
        private const float Radius = 5.9f;
        private const int Damage = 14;
        private const int StunTicks = 90;

        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster == null)
            {
                return false;
            }

            float radius = Ben10TuningUtility.ScaleArea(Radius);
            int scaledDamage = Ben10TuningUtility.ScaleDamage(Damage);
            int scaledStunTicks = Ben10TuningUtility.ScaleStunTicks(StunTicks);
            List<Pawn> pawnsToHit = new List<Pawn>();
            foreach (Thing thing in GenRadial.RadialDistinctThingsAround(caster.Position, caster.Map, radius, true))
            {
                if (thing is Pawn pawn && pawn != caster && pawn.HostileTo(caster))
                {
                    pawnsToHit.Add(pawn);
                }
            }

            foreach (Pawn pawn in pawnsToHit)
            {
                DamageInfo dinfo = new DamageInfo(
                    DamageDefOf.Blunt,
                    scaledDamage,
                    0.3f,
                    -1f,
                    caster);
                pawn.TakeDamage(dinfo);
                if (scaledStunTicks > 0)
                {
                    pawn.stances?.stunner?.StunFor(scaledStunTicks, caster, addBattleLog: false, showMote: true);
                }
            }

            Ben10AbilityVisualUtility.SpawnShockwave(
                caster.Map,
                caster.Position,
                1.2f,
                new Color(0.8f, 0.68f, 0.44f),
                1f,
                6);
            // The flash is 0.6 of the radius: if scaling left 5.9 unchanged, the flash scale would
            // be about 3.54.
            FleckMaker.Static(caster.Position, caster.Map, FleckDefOf.ExplosionFlash, radius * 0.6f);
            SoundDefOf.Thunder_OnMap.PlayOneShotOnCamera(null);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }
}
