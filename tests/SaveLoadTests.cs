// Job 20: a game saved mid-transformation, mid-merge and mid-hijack loads and goes on.
using System.Linq;
using Belritec.Ben10;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void TransformationMergeAndHijackSurviveSaveAndLoad()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.Bonded("Kevin", "20,20");
            game.TransformInto("Ben", "Upgrade");
            game.TransformInto("Kevin", "Upgrade");
            game.Run("spawn Turret_MiniTurret T 11,10", "spawn Mech_Lancer Mech 21,20 hostile", "click Ben \"Merge with technology\"", "target T", "click Kevin \"Merge with technology\"", "target Mech", "tick 90");
            var before = game.Run("show Mech");
            string turret = game.Named<Thing>("T").GetInspectString();

            game.Run("save mid", "load mid");
            Assert.Equal(before, game.Run("show Mech"));
            Assert.Equal(turret, game.Host.Map.listerThings.AllThings.Single(t => t.def.defName == "Turret_MiniTurret").GetInspectString());
            Pawn mech = game.Host.Map.mapPawns.AllPawnsSpawned.Single(p => p.def.defName == "Mech_Lancer");
            Assert.Equal(Faction.OfPlayer, mech.Faction);
            Assert.Contains("free colonists: 2, on map: 2", game.Run("colonists"));

            var output = game.Run("tick 15000");
            Pawn ben = game.Host.Map.mapPawns.AllPawnsSpawned.Single(p => p.LabelShort == "Ben");
            Assert.False(TransformationUtility.IsTransformed(ben));
            Assert.True(TransformationUtility.IsOnCooldown(ben));
            Assert.Contains(game.Host.Map.mapPawns.AllPawnsSpawned, p => p.LabelShort == "Kevin");
        }
    }
}
