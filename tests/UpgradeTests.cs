// Job 14: Upgrade merges into allied machines and hijacks hostile mechs.
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    /// <summary>
    /// Covers Upgrade's merge from a transformed, bonded Ben into three targets: a powered turret,
    /// a research bench and a hostile mech, which becomes player-owned. Each test targets the thing
    /// with the merge command and ticks 90 before checking. Each then ends the merge a different
    /// way: an EMP, the Detach Upgrade command, Release Hijack, or the mech's death.
    /// </summary>
    public class UpgradeTests
    {
        [Fact]
        public void MergedTurretFightsHarderUntilAnEmpBreaksIt()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Upgrade");
            var output = game.Run("spawn Turret_MiniTurret T 11,10", "click Ben \"Merge with technology\"", "target T", "tick 90", "show T", "colonists", "gizmos T");
            // While merged, Ben is not spawned, yet the colonist count still includes him and the
            // game is not over.
            Assert.False(game.Named<Pawn>("Ben").Spawned);
            Assert.Contains(output, r => r.StartsWith("  Merged with Upgrade") && r.EndsWith("Power: on"));
            Assert.Contains("Detach Upgrade (icon UI/Commands/ClearPrioritizedWork)", output);
            Assert.Contains("free colonists: 1, on map: 1", output);
            Assert.Contains("game over: False", output);

            output = game.Run("spawn Human Raider 30,10 hostile", "tick 120");
            // Within 120 ticks the merged turret must log at least four bullet hits of 11 on the
            // raider.
            Assert.True(output.Count(r => r.StartsWith("Raider takes 11 bullet")) >= 4);

            // One point of EMP damage ends the merge with a disruption message and puts Ben back
            // within 2.9 cells of the turret's cell.
            output = game.Run("damage T EMP 1", "tick 5");
            Assert.Contains("Message (NeutralEvent): Mini-turret was disrupted by EMP.", output);
            Pawn ben = game.Named<Pawn>("Ben");
            Assert.True(ben.Spawned && ben.Position.DistanceTo(new IntVec3(11, 0, 10)) < 2.9f);
        }

        [Fact]
        public void MergedBenchWorksFasterAndDetaches()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Upgrade");
            game.Run("spawn SimpleResearchBench B 11,10", "click Ben \"Merge with technology\"", "target B", "tick 90");
            Thing bench = game.Named<Thing>("B");
            // Merging raises the bench's research speed factor from 0.75 to 7.5, ten times, and
            // detaching brings it back to 0.75.
            Assert.Equal(7.5f, bench.GetStatValue(StatDefOf.ResearchSpeedFactor), 2);
            game.Run("click B \"Detach Upgrade\"", "tick 2");
            Assert.Equal(0.75f, bench.GetStatValue(StatDefOf.ResearchSpeedFactor), 2);
            Assert.True(game.Named<Pawn>("Ben").Spawned);
        }

        [Fact]
        public void HostileMechIsHijackedAndTakesOrders()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Upgrade");
            game.Run("spawn Mech_Lancer Mech 11,10 hostile", "click Ben \"Merge with technology\"", "target Mech", "tick 90");
            Pawn mech = game.Named<Pawn>("Mech");
            // The hijacked mech switches to the player faction, carries the hijack hediff and
            // offers Move and Attack gizmos.
            Assert.Equal(Faction.OfPlayer, mech.Faction);
            Assert.Contains(mech.health.hediffSet.hediffs, h => h.def.defName == "Belritec_Ben10_HijackedMech");
            var gizmos = game.Run("gizmos Mech");
            Assert.Contains(gizmos, r => r.StartsWith("Move"));
            Assert.Contains(gizmos, r => r.StartsWith("Attack"));
            Assert.Contains(game.Run("colonists"), r => r == "game over: False");

            // Six hundred ticks after an ordered attack, the raider must show some injury.
            game.Run("spawn Human Raider 20,10 hostile", "click Mech Attack", "target Raider", "tick 600");
            Assert.True(game.Named<Pawn>("Raider").health.hediffSet.TotalInjurySeverity > 0f);
            game.Run("click Mech \"Release Hijack\"", "tick 2");
            // After release, the mech belongs to a faction other than the player's.
            Assert.NotEqual(Faction.OfPlayer, mech.Faction);
        }

        [Fact]
        public void KilledMergedMechEndsTheMerge()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Upgrade");
            // 500 blunt damage kills the mech while Ben is merged with it.
            game.Run("spawn Mech_Lancer Mech 11,10 hostile", "click Ben \"Merge with technology\"", "target Mech", "tick 90", "damage Mech Blunt 500", "tick 2");
            Assert.True(game.Named<Pawn>("Mech").Dead);
            Assert.True(game.Named<Pawn>("Ben").Spawned);
            // No EMPBurst line may appear in the 96 ticks after the merge ends.
            Assert.DoesNotContain(game.Run("tick 96"), r => r.Contains("EMPBurst"));
        }
    }
}
