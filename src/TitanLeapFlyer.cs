/*
 * Handles the landing of a leap. Once the carried pawn is back on the map, it restores the draft
 * state stored at takeoff, then damages and stuns every hostile pawn standing in cells within the
 * scaled impact radius. It ends with a large shockwave, dust and thunder.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10
{
    public class TitanLeapFlyer : PawnFlyer
    {
        private const float ImpactRadius = 2.9f;
        private const int ImpactDamage = 22;

        protected override void RespawnPawn()
        {
            // Read before the base call that puts the pawn back on the map; a null pawn or one
            // with no map ends the landing with no impact.
            Pawn pawn = FlyingPawn;
            base.RespawnPawn();
            if (pawn?.Map == null)
            {
                return;
            }

            TransformationUtility.ReapplyStoredDraftState(pawn);

            float radius = Ben10TuningUtility.ScaleArea(ImpactRadius);
            int scaledDamage = Ben10TuningUtility.ScaleDamage(ImpactDamage);
            int stunTicks = Ben10TuningUtility.ScaleStunTicks(60);

            // Cells that fall off the map near an edge are skipped.
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(pawn.Position, radius, true))
            {
                if (!cell.InBounds(pawn.Map))
                {
                    continue;
                }

                // The cell's thing list is copied because damage can kill or destroy things and
                // alter the list mid-loop.
                foreach (Thing thing in cell.GetThingList(pawn.Map).ToList())
                {
                    if (thing == pawn || thing.Destroyed || thing is Mote)
                    {
                        continue;
                    }

                    if (thing is Pawn hostile && hostile.HostileTo(pawn))
                    {
                        DamageInfo dinfo = new DamageInfo(
                            DamageDefOf.Blunt,
                            scaledDamage,
                            0.3f,
                            -1f,
                            pawn);
                        hostile.TakeDamage(dinfo);

                        // A hit that destroys the pawn skips the stun.
                        if (!hostile.Destroyed && stunTicks > 0)
                        {
                            hostile.stances?.stunner?.StunFor(stunTicks, pawn, addBattleLog: false, showMote: true);
                        }
                    }
                }
            }

            Ben10AbilityVisualUtility.SpawnShockwave(
                pawn.Map,
                pawn.Position,
                2.2f,
                Color.gray,
                2f,
                10);
            FleckMaker.ThrowDustPuffThick(pawn.DrawPos, pawn.Map, 4.5f, Color.gray);
            SoundDefOf.Thunder_OnMap.PlayOneShotOnCamera(null);
        }
    }
}
