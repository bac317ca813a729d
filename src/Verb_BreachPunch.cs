/*
 * Performs a single-target punch: blunt damage to the targeted thing, then a shockwave, sparks and
 * a flash at its cell, and finally hands the caster to Ben10AbilityUtility.FinalizeAbilityCast,
 * whose result becomes the cast result. Buildings take heavier damage with more armor penetration
 * and get bigger effects than any other target.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    public class Verb_BreachPunch : Verb_CastAbility
    {
        private const int PawnDamage = 35;
        private const int BuildingDamage = 120;

        /// <summary>
        /// Returns false with no effect when there is no caster pawn, or when the target is a cell
        /// rather than a thing.
        /// </summary>
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster == null)
            {
                return false;
            }

            Thing target = currentTarget.Thing;
            if (target == null)
            {
                return false;
            }

            // Example: a wall gets ScaleDamage(120) at penetration 2, while a pawn gets
            // ScaleDamage(35) at penetration 1.
            int scaledDamage = target is Building
                ? Ben10TuningUtility.ScaleDamage(BuildingDamage)
                : Ben10TuningUtility.ScaleDamage(PawnDamage);
            float armorPenetration = target is Building ? 2f : 1f;

            DamageInfo dinfo = new DamageInfo(
                DamageDefOf.Blunt,
                scaledDamage,
                armorPenetration,
                -1f,
                caster,
                intendedTarget: target);
            target.TakeDamage(dinfo);

            Ben10AbilityVisualUtility.SpawnShockwave(
                caster.Map,
                target.Position,
                target is Building ? 0.9f : 0.65f,
                new Color(0.74f, 0.66f, 0.58f),
                0.85f,
                4);
            FleckMaker.ThrowMicroSparks(target.DrawPos, caster.Map);
            if (target is Building)
            {
                FleckMaker.Static(target.Position, caster.Map, FleckDefOf.ExplosionFlash, 2f);
            }
            else
            {
                FleckMaker.Static(target.Position, caster.Map, FleckDefOf.ExplosionFlash, 0.9f);
            }

            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }
}
