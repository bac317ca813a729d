/*
 * Defines a use effect that bonds the using pawn to the device by adding a bond hediff; the
 * properties class only points the game at the component class. CanBeUsedBy rejects null, dead,
 * non-humanlike or mechanoid pawns and those already bonded. DoEffect repeats the bond check,
 * sending a rejection message instead of adding a second bond.
 */
using System.Diagnostics.CodeAnalysis;
using RimWorld;
using Verse;

namespace Belritec.Ben10
{
    [SuppressMessage("CodeQuality", "IDE0051:Remove unused private member", Justification = "Instantiated by RimWorld via XML.")]
    public class CompProperties_UseEffectGiveOmnitrix : CompProperties_UseEffect
    {
        public CompProperties_UseEffectGiveOmnitrix()
        {
            compClass = typeof(CompUseEffect_GiveOmnitrix);
        }
    }

    [SuppressMessage("CodeQuality", "IDE0051:Remove unused private member", Justification = "Used by RimWorld via CompProperties_UseEffectGiveOmnitrix.")]
    public class CompUseEffect_GiveOmnitrix : CompUseEffect
    {
        public override void DoEffect(Pawn usedBy)
        {
            base.DoEffect(usedBy);

            if (usedBy == null) return;

            // Rechecked at use time, so a pawn already holding the bond gets a rejection message
            // rather than a second hediff.
            if (usedBy.HasOmnitrixBond())
            {
                Messages.Message(usedBy.LabelShort + " is already bonded with the Omnitrix.", usedBy, MessageTypeDefOf.RejectInput, false);
                return;
            }

            var bond = HediffMaker.MakeHediff(Ben10DefOf.Belritec_Ben10_OmnitrixBond, usedBy);
            usedBy.health.AddHediff(bond);
            Messages.Message(usedBy.LabelShort + " has bonded with the Omnitrix!", usedBy, MessageTypeDefOf.PositiveEvent);
        }

        public override AcceptanceReport CanBeUsedBy(Pawn p)
        {
            // The string converts implicitly to a rejected AcceptanceReport, and the true below
            // converts to an accepted one.
            if (p == null || p.Dead || !p.RaceProps.Humanlike || p.RaceProps.IsMechanoid)
            {
                return "Only living humanlike pawns can bond with the Omnitrix.";
            }

            if (p.HasOmnitrixBond())
            {
                return p.LabelShort + " is already bonded with the Omnitrix.";
            }

            return true;
        }
    }
}
