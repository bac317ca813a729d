// Jobs 4 to 8: the meteorite, bonding, the dial, the transformation cycle and the transformed look.
using System.Linq;
using System.Reflection;
using Belritec.Ben10;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    /// <summary>
    /// Runs a fresh Scenario through text commands and checks the Omnitrix from its arrival to how
    /// a transformed pawn is drawn. It covers the meteorite letter and where the item lands, which
    /// pawns may bond, the dial window's labels, a timed form and its cooldown, reverting on
    /// downing, and render output. Most tests start from Bonded, which spawns a human and an
    /// Omnitrix on one cell, uses the item and ticks 5. TransformInto then presses the right arrow
    /// up to 12 times until the wanted form's label shows.
    /// </summary>
    public class OmnitrixTests
    {
        [Fact]
        public void MeteoriteBringsTheOmnitrixOnceNearTheCentre()
        {
            // Ticking 600 then 300 gives the meteorite event time to fire; the letter must both
            // start with the positive-event prefix and name the meteorite.
            var game = new Scenario();
            var output = game.Run("tick 600", "tick 300");
            Assert.Contains(output, line => line.StartsWith("Letter (PositiveEvent") && line.Contains("Omnitrix Meteorite"));
            Thing omnitrix = game.Host.Map.listerThings.AllThings.Single(t => t.def == Ben10DefOf.Belritec_Ben10_Omnitrix);
            // The allowed distance from the map centre is 40 × 1.5 = 60 cells.
            Assert.True(omnitrix.Position.DistanceTo(game.Host.Map.Center) <= 40f * 1.5f);

            // Saving and reloading before 1200 more ticks checks that the once-only rule is kept
            // in saved state, so no second meteorite letter appears.
            output = game.Run("save meteor", "load meteor", "tick 1200");
            Assert.DoesNotContain(output, line => line.Contains("Omnitrix Meteorite"));
        }

        [Fact]
        public void OnlyLivingUnbondedHumanlikesBond()
        {
            var game = new Scenario();
            // Bonded leaves Ben already bonded, so his second use below is the duplicate case.
            Pawn ben = game.Bonded("Ben", "10,10");
            Assert.True(ben.HasOmnitrixBond());

            // A mechanoid and a human killed by 200 cut damage are the non-qualifying inputs.
            var output = game.Run("use Ben OmniBen", "spawn Mech_Lancer Mech 12,12 player", "use Mech OmniBen", "spawn Human Dead 14,14", "damage Dead Cut 200", "spawn Human Gwen 15,15");
            Assert.Contains("refused: Ben is already bonded with the Omnitrix.", output);
            Assert.Contains("refused: Only living humanlike pawns can bond with the Omnitrix.", output);
            // The death is confirmed first so the refusal that follows is known to come from a
            // dead pawn.
            Assert.True(game.Named<Pawn>("Dead").Dead);
            Assert.Contains("refused: Only living humanlike pawns can bond with the Omnitrix.", game.Run("use Dead OmniBen"));
        }

        [Fact]
        public void DialCyclesFormsTransformsRevertsAndGivesReasons()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            // One arrow press and one wheel-down step are each followed by a window dump, so the
            // rows collect the labels of every form passed through.
            var rows = game.Run("click Ben \"Open Omnitrix\"", "window", "press UI/OmnitrixSelector/ArrowRight", "window", "press wheel down", "window");
            Assert.Contains("label: Transform into Heatblast", rows);
            Assert.Contains("label: Transform into Diamondhead", rows);
            game.Run("close");

            game.TransformInto("Ben", "Four Arms");
            // While transformed, the dial shows the time left in the form.
            Assert.Contains(game.Run("click Ben \"Open Omnitrix\"", "window"), r => r.StartsWith("label: Time left in this form"));
            var output = game.Run("press Revert", "window", "close");
            Assert.Contains(output, r => r.StartsWith("label: Recharging"));
            Assert.False(TransformationUtility.IsTransformed(game.Named<Pawn>("Ben")));
            // After a manual revert the gizmo carries the cooldown icon, so the cooldown starts
            // here as well as on timeout.
            Assert.Contains("Open Omnitrix (icon Things/Item/OmnitrixCooldown)", game.Run("gizmos Ben"));
        }

        [Fact]
        public void TransformationRunsItsCycleAndCooldown()
        {
            var game = new Scenario();
            Pawn ben = game.Bonded("Ben", "10,10");
            game.Run("give Ben Gun_Revolver", "draft Ben on");
            // The private xenotypeName field is set by reflection to a custom value, which the
            // revert must put back unchanged.
            var xenotypeName = typeof(Pawn_GeneTracker).GetField("xenotypeName", BindingFlags.NonPublic | BindingFlags.Instance);
            xenotypeName.SetValue(ben.genes, "Ben's own");
            game.TransformInto("Ben", "Four Arms");
            Assert.Equal("Belritec_Xenotype_FourArms", ben.genes.Xenotype.defName);
            Assert.Null(ben.equipment.Primary);
            Assert.Contains(ben.abilities.AllAbilitiesForReading, a => a.def.defName == "Belritec_Ability_QuadClap");
            Assert.True(ben.GetStatValue(StatDefOf.MoveSpeed) < 4.6f);

            // 15000 ticks run past the form's time, and the out-of-time message marks the
            // automatic revert.
            var output = game.Run("tick 15000");
            Assert.Contains(output, line => line.Contains("Belritec_Ben10_OutOfTime"));
            Assert.False(TransformationUtility.IsTransformed(ben));
            // The revert restores the Baseliner xenotype, the custom name, the revolver and the
            // draft, and removes the form's ability.
            Assert.Equal("Baseliner", ben.genes.Xenotype.defName);
            Assert.Equal("Ben's own", xenotypeName.GetValue(ben.genes));
            Assert.Equal("Gun_Revolver", ben.equipment.Primary?.def.defName);
            Assert.True(ben.Drafted);
            Assert.Empty(ben.abilities.AllAbilitiesForReading);
            Assert.True(TransformationUtility.IsOnCooldown(ben));

            // The cooldown ends within 5100 more ticks, and a change sound is emitted during that
            // span.
            output = game.Run("tick 5100");
            Assert.False(TransformationUtility.IsOnCooldown(ben));
            Assert.Contains(output, line => line.StartsWith("Sound Belritec_Ben10_Change"));
        }

        [Fact]
        public void DowningRevertsTheForm()
        {
            var game = new Scenario();
            Pawn ben = game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Heatblast");
            // The two ticks after 90 cut damage give the revert on downing a chance to run before
            // the checks.
            game.Run("damage Ben Cut 90", "tick 2");
            Assert.True(ben.Downed);
            Assert.False(TransformationUtility.IsTransformed(ben));
            Assert.Contains(game.Run("gizmos Ben"), r => r.StartsWith("Open Omnitrix"));
        }

        [Fact]
        public void TransformedLookHidesHeadHairApparelAndShadow()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.Run("spawn Human Gwen 12,12");
            game.TransformInto("Ben", "Four Arms");
            var ben = game.Run("show Ben");
            // The body graphic comes from the form, and its draw line includes the 1.60 size.
            Assert.Contains(ben, r => r.Contains("draw body: Things/Pawn/FourArms") && r.Contains("1.60"));
            Assert.Contains("  draw head: hidden (no graphic)", ben);
            Assert.Contains("  draw apparel shirt: not drawn", ben);
            // Ben's rows have no shadow line at all, while untransformed Gwen's do.
            Assert.DoesNotContain(ben, r => r.Contains("draw shadow"));
            var gwen = game.Run("show Gwen");
            Assert.Contains(gwen, r => r.Contains("draw head: Things/Pawn/Human/Head"));
            Assert.Contains(gwen, r => r.Contains("draw shadow"));
        }
    }
}
