// Job 20: a game saved mid-transformation, mid-merge and mid-hijack loads and goes on.
using System.Linq;
using Belritec.Ben10;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    /// <summary>
    /// Checks that a game saved during a timed form, a turret merge and a mech hijack reloads to
    /// the same state and keeps running. It also checks that loading a name with no save leaves the
    /// current game alone. Three pawns are bonded and transformed. Kevin and Rook, as Upgrade, then
    /// merge with a turret and a hostile mech before the save.
    /// </summary>
    public class SaveLoadTests
    {
        [Fact]
        public void TransformationMergeAndHijackSurviveSaveAndLoad()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.Bonded("Kevin", "20,20");
            game.Bonded("Rook", "30,30");
            game.Run("give Ben Gun_Revolver");
            game.TransformInto("Ben", "Four Arms");
            game.TransformInto("Kevin", "Upgrade");
            game.TransformInto("Rook", "Upgrade");
            // Ninety ticks pass, as in the Upgrade tests, before the merged state is read.
            game.Run("spawn Turret_MiniTurret T 21,20", "spawn Mech_Lancer Mech 31,30 hostile", "click Kevin \"Merge with technology\"", "target T", "click Rook \"Merge with technology\"", "target Mech", "tick 90");
            var before = game.Run("show Ben", "show Mech");
            string turret = game.Named<Thing>("T").GetInspectString();

            // The load discards the 100 ticks run after the save, so the render and inspect text
            // must match the values read before it.
            game.Run("save mid", "tick 100", "load mid");
            Assert.Equal(before, game.Run("show Ben", "show Mech"));
            Assert.Equal(turret, game.Host.Map.listerThings.AllThings.Single(t => t.def.defName == "Turret_MiniTurret").GetInspectString());
            // Both merged pawns still count among the three free colonists on the map.
            Assert.Contains("free colonists: 3, on map: 3", game.Run("colonists"));
            Assert.Contains(game.Run("gizmos Mech"), r => r.StartsWith("Release Hijack"));

            // The form timer keeps running after the reload, so 15000 ticks still end Ben's form
            // and return his revolver, and Kevin is spawned again.
            game.Run("tick 15000");
            Pawn ben = game.Named<Pawn>("Ben");
            Assert.False(TransformationUtility.IsTransformed(ben));
            Assert.Equal("Baseliner", ben.genes.Xenotype.defName);
            Assert.Equal("Gun_Revolver", ben.equipment.Primary?.def.defName);
            Assert.Contains(game.Host.Map.mapPawns.AllPawnsSpawned, p => p.LabelShort == "Kevin");
        }

        [Fact]
        public void LoadingAMissingSaveKeepsTheGame()
        {
            var game = new Scenario();
            // Loading an unknown name prints a notice, and Ben, spawned before the load, is still
            // found.
            Assert.Contains("no save named nothing; the current game goes on", game.Run("spawn Human Ben 10,10", "load nothing"));
            Assert.NotNull(game.Named<Pawn>("Ben"));
        }
    }
}
