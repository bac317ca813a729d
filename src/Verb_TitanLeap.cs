/*
 * Starts a leap. It first checks that the caster is spawned and the target cell is on the map. It
 * then records the caster's draft state, halts movement and jobs, shows a takeoff burst, and
 * spawns a TitanLeapFlyer that carries the caster to the cell, where the flyer restores that draft
 * state on landing.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    public class Verb_TitanLeap : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null || !caster.Spawned)
            {
                return false;
            }

            Map map = caster.Map;
            IntVec3 targetCell = currentTarget.Cell;
            if (!targetCell.IsValid || !targetCell.InBounds(map))
            {
                return false;
            }

            // Falls back to a lookup by def name when the DefOf field is empty; if neither finds
            // the def, an error is logged and the cast fails.
            ThingDef flyerDef = Ben10DefOf.Belritec_Ben10_TitanLeapFlyer
                ?? DefDatabase<ThingDef>.GetNamedSilentFail("Belritec_Ben10_TitanLeapFlyer");
            if (flyerDef == null)
            {
                Log.Error("[Ben10] Could not find TitanLeapFlyer def.");
                return false;
            }

            TransformationUtility.SyncStoredDraftState(caster);
            caster.pather?.StopDead();
            caster.jobs?.StopAll(false, true);
            Ben10AbilityVisualUtility.SpawnShockwave(
                map,
                caster.Position,
                0.95f,
                Color.gray,
                1.2f,
                5);
            FleckMaker.ThrowDustPuffThick(caster.DrawPos, map, 2.8f, Color.gray);

            PawnFlyer flyer = PawnFlyer.MakeFlyer(flyerDef, caster, targetCell, null, null);
            if (flyer == null)
            {
                return false;
            }

            GenSpawn.Spawn(flyer, targetCell, map);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }
}
