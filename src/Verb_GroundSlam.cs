/*
 * Performs an area slam around the caster. Every hostile pawn within the scaled radius takes blunt
 * damage, plus a stun when the scaled stun is positive. A shockwave, a flash sized to the radius
 * and a thunder sound then play before the cast is finalized. Allies, neutrals and the caster are
 * left untouched.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10
{
    public class Verb_GroundSlam : Verb_CastAbility
    {
        private const float Radius = 3.9f;
        private const int Damage = 18;

        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster == null)
            {
                return false;
            }

            float radius = Ben10TuningUtility.ScaleArea(Radius);
            int scaledDamage = Ben10TuningUtility.ScaleDamage(Damage);
            int stunTicks = Ben10TuningUtility.ScaleStunTicks(120);
            // Targets are collected first and hit afterward, so damage, which can kill pawns and
            // spawn corpses, never changes the map while the radial search is still enumerating.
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
                    0.5f,
                    -1f,
                    caster);
                pawn.TakeDamage(dinfo);
                // Scaling can bring the stun to zero or below, in which case only the damage
                // lands. Pawns lacking stances or a stunner are damaged but not stunned.
                if (stunTicks > 0)
                {
                    pawn.stances?.stunner?.StunFor(stunTicks, caster, addBattleLog: false, showMote: true);
                }
            }

            Ben10AbilityVisualUtility.SpawnShockwave(
                caster.Map,
                caster.Position,
                1.8f,
                new Color(0.72f, 0.56f, 0.36f),
                1.45f,
                8);
            FleckMaker.Static(caster.Position, caster.Map, FleckDefOf.ExplosionFlash, radius);
            SoundDefOf.Thunder_OnMap.PlayOneShotOnCamera(null);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }
}
