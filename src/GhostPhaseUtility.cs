/*
 * Represents ghost phase as a hediff: it counts as active while that hediff is present. Applying
 * it adds the hediff if it is absent and sets how long it lasts.
 */
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    internal static class GhostPhaseUtility
    {
        public static bool IsGhostPhaseActive(Pawn pawn)
        {
            return pawn?.health?.hediffSet?.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_GhostPhase) != null;
        }

        public static bool ApplyGhostPhase(Pawn pawn, int durationTicks)
        {
            if (pawn?.health == null)
            {
                return false;
            }

            // An existing hediff is reused, so applying again resets its remaining time instead of
            // stacking a second one.
            Hediff instance = pawn.health.hediffSet.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_GhostPhase);
            if (instance == null)
            {
                instance = HediffMaker.MakeHediff(Ben10DefOf.Belritec_Ben10_GhostPhase, pawn);
                pawn.health.AddHediff(instance);
            }

            HediffComp_Disappears disappears = instance.TryGetComp<HediffComp_Disappears>();
            if (disappears != null)
            {
                // Clamped to at least 1, so a zero or negative duration becomes one tick. If the
                // hediff has no Disappears comp, no duration is set.
                disappears.ticksToDisappear = Mathf.Max(1, durationTicks);
            }

            // Perceived path costs are rebuilt on the pawn's map after the change; a pawn with no
            // map skips this.
            pawn.Map?.pathing?.RecalculateAllPerceivedPathCosts();
            return true;
        }
    }
}
