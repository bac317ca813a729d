// Jobs 9 to 13 and 15 to 17: each form's abilities cast from their commands on real targets.
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    public class FormAbilityTests
    {
        /// <summary>
        /// Each test starts from a fresh scenario with Ben bonded at 10,10 and already transformed.
        /// A cell written as "x,z" becomes IntVec3(x, 0, z), as the asserts show.
        /// </summary>
        private static Scenario Transformed(string form)
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", form);
            return game;
        }

        /// <summary>
        /// Looks the ability up by its def name, Belritec_Ability_ plus the short name. Single
        /// throws when Ben has none or several, so a missing ability fails the test with an
        /// exception rather than an assertion.
        /// </summary>
        private static int Cooldown(Scenario game, string ability) => game.Named<Pawn>("Ben").abilities.AllAbilitiesForReading.Single(a => a.def.defName == "Belritec_Ability_" + ability).CooldownTicksRemaining;

        /// <summary>
        /// True when the pawn has any injury hediff at all, whatever its severity.
        /// </summary>
        private static bool Hurt(Scenario game, string name) => game.Named<Pawn>(name).health.hediffSet.hediffs.OfType<Hediff_Injury>().Any();

        [Fact]
        public void FourArmsClapsLeapsAndBreaches()
        {
            var game = Transformed("Four Arms");
            // The hostile mech stands three cells east of Ben, and Gwen, who is not hostile,
            // stands diagonally next to him. The next two asserts check that the clap hurts and
            // stuns the enemy but spares the friendly pawn beside him.
            game.Run("spawn Mech_Lancer Mech 13,10 hostile", "spawn Human Gwen 11,11", "click Ben \"Quad clap\"", "target Mech", "tick 40");
            Assert.True(Hurt(game, "Mech") && game.Named<Pawn>("Mech").stances.stunner.Stunned);
            Assert.False(Hurt(game, "Gwen"));
            // A running cooldown shows the cast was spent rather than refused.
            Assert.True(Cooldown(game, "QuadClap") > 0);

            // The leap targets 22,10, next to the new mech at 23,10. After 35 ticks Ben is not
            // spawned, since a flying pawn is held inside its flyer off the map.
            game.Run("spawn Mech_Lancer Mech2 23,10 hostile", "draft Ben on", "tick 900", "click Ben \"Titan leap\"", "target 22,10", "tick 35");
            Assert.False(game.Named<Pawn>("Ben").Spawned);
            // The landing output is kept so the stun line for Mech2 can be checked once Ben is
            // back on the map, still drafted.
            var landing = game.Run("tick 120");
            Pawn ben = game.Named<Pawn>("Ben");
            Assert.Equal(new IntVec3(22, 0, 10), ben.Position);
            Assert.True(ben.Drafted);
            Assert.True(Hurt(game, "Mech2"));
            Assert.Contains("Mech2 is stunned for 60 ticks by Ben.", landing);

            // From 22,10, both the wall at 23,11 and the raider at 21,10 are adjacent to Ben.
            game.Run("spawn Wall W 23,11", "spawn Human Raider 21,10 hostile", "click Ben \"Breach punch\"", "target W", "tick 90");
            Thing wall = game.Named<Thing>("W");
            // A building's damage is read from its lost hit points, while a pawn's damage is read
            // from its total injury severity.
            float wallLoss = wall.MaxHitPoints - wall.HitPoints;
            // The 700 ticks let the punch come off cooldown before it is cast again on the raider.
            game.Run("tick 700", "click Ben \"Breach punch\"", "target Raider", "tick 90");
            float pawnLoss = game.Named<Pawn>("Raider").health.hediffSet.TotalInjurySeverity;
            // The punch must take more from the wall than from the raider while still hurting the
            // raider; the message prints both numbers on failure.
            Assert.True(wallLoss > pawnLoss && pawnLoss > 0, wallLoss + " vs " + pawnLoss);
        }

        [Fact]
        public void HeatblastThrowsFireboltAndFlameCone()
        {
            var game = Transformed("Heatblast");
            // The hit on the mech six cells east is found through an output line that must name it
            // and mention flame.
            var output = game.Run("spawn Mech_Lancer Mech 16,10 hostile", "click Ben Firebolt", "target Mech", "tick 60");
            Assert.Contains(output, r => r.StartsWith("Mech takes") && r.Contains("flame"));
            Assert.True(Cooldown(game, "HeatblastFirebolt") > 0);
            output = game.Run("spawn Human Raider 12,10 hostile", "click Ben \"Flame cone\"", "target Raider", "tick 40");
            Assert.Contains(output, r => r.StartsWith("Raider takes") && r.Contains("flame"));
            // The cone also sets fire at the raider's cell, 12,10.
            Assert.Contains(output, r => r.StartsWith("fire at (12, 0, 10)"));
        }

        [Fact]
        public void DiamondheadShootsShardsAndRaisesATimedWall()
        {
            var game = Transformed("Diamondhead");
            game.Run("spawn Mech_Lancer Mech 16,10 hostile", "click Ben \"Crystal shard\"", "target Mech", "tick 60");
            Assert.True(Hurt(game, "Mech"));
            Assert.True(Cooldown(game, "CrystalShard") > 0);

            var output = game.Run("tick 400");

            // The wall is drawn from 12,12 toward 12,19 with a block at 12,15. Only z 12, 13 and
            // 14 get walls, so the line stops before the first blocked cell.
            output = game.Run("spawn Wall Block 12,15", "click Ben \"Crystal wall\"", "target 12,12", "target 12,19");
            var walls = game.Host.Map.listerThings.AllThings.Where(t => t.def.defName == "Belritec_Ben10_CrystalWall").ToList();
            Assert.Equal(new[] { 12, 13, 14 }, walls.Select(w => w.Position.z).OrderBy(z => z).ToArray());
            Assert.Contains(game.Run("gizmos Ben"), r => r.StartsWith("Crystal Wall ("));

            // A line from 9,9 to 9,30 spans 21 cells and is refused. The next target is sent
            // without a new click, so the cast stays open after a refusal and 9,20 completes it.
            Assert.Contains("refused: Crystal Wall range is limited to 12 tiles.", game.Run("tick 400", "click Ben \"Crystal wall\"", "target 9,9", "target 9,30"));
            game.Run("target 9,20");
            // The three earlier walls plus six new ones.
            Assert.Equal(3 + 6, game.Host.Map.listerThings.AllThings.Count(t => t.def.defName == "Belritec_Ben10_CrystalWall"));

            game.Run("tick 1000");
            // After 1000 more ticks no crystal wall is left, so the walls expire on their own.
            Assert.DoesNotContain(game.Host.Map.listerThings.AllThings, t => t.def.defName == "Belritec_Ben10_CrystalWall");
        }

        [Fact]
        public void Xlr8DashesAndBlitzes()
        {
            var game = Transformed("XLR8");
            // Dashing onto the wall's cell leaves Ben at 10,10 and the cooldown at 0, so a blocked
            // dash is not charged. The dash to 18,10 that follows is charged.
            game.Run("spawn Wall W 12,10", "click Ben \"Speed dash\"", "target 12,10", "tick 90");
            Assert.Equal(new IntVec3(10, 0, 10), game.Named<Pawn>("Ben").Position);
            Assert.Equal(0, Cooldown(game, "XLR8Dash"));
            game.Run("click Ben \"Speed dash\"", "target 18,10", "tick 90");
            Assert.Equal(new IntVec3(18, 0, 10), game.Named<Pawn>("Ben").Position);
            Assert.True(Cooldown(game, "XLR8Dash") > 0);
            game.Run("spawn Human Raider 25,12 hostile", "click Ben \"Blitz strike\"", "target Raider", "tick 90");
            // Within 1.5 cells means adjacent, diagonals included, since a diagonal step is about
            // 1.41.
            Assert.True(game.Named<Pawn>("Ben").Position.DistanceTo(new IntVec3(25, 0, 12)) < 1.5f);
            Assert.True(Hurt(game, "Raider"));
        }

        [Fact]
        public void GreyMatterFixesAndOverridesMechs()
        {
            var game = Transformed("Grey Matter");
            // The allied mech takes 20 blunt damage, so an injury severity under 20 afterwards
            // shows the fix healed some of it.
            game.Run("spawn Mech_Lancer Ally 11,10 player", "damage Ally Blunt 20", "click Ben \"Instant fix\"", "target Ally", "tick 90");
            Assert.True(game.Named<Pawn>("Ally").health.hediffSet.TotalInjurySeverity < 20f);
            Assert.True(Cooldown(game, "GreyMatterInstantFix") > 0);
            var output = game.Run("spawn Mech_Lancer Mech 11,11 hostile", "click Ben Override", "target Mech", "tick 90");
            Assert.True(game.Named<Pawn>("Mech").stances.stunner.Stunned);
        }

        [Fact]
        public void WildmuttPouncesAndRoars()
        {
            var game = Transformed("Wildmutt");
            game.Run("spawn Human Raider 14,10 hostile", "click Ben Pounce", "target Raider", "tick 90");
            Assert.True(Hurt(game, "Raider"));
            Assert.True(game.Named<Pawn>("Ben").Position.DistanceTo(new IntVec3(14, 0, 10)) < 1.5f);
            // The roar is aimed at Ben himself and still sends the nearby raider into a panic.
            game.Run("click Ben \"Feral roar\"", "target Ben", "tick 90");
            Assert.Equal("PanicFlee", game.Named<Pawn>("Raider").MentalStateDef?.defName);
            Assert.True(Cooldown(game, "WildmuttFeralRoar") > 0);
        }

        [Fact]
        public void StinkflySpitsGoopAndDashes()
        {
            var game = Transformed("Stinkfly");
            game.Run("spawn Human Raider 16,10 hostile", "click Ben \"Goop spit\"", "target Raider", "tick 60");
            Assert.True(Hurt(game, "Raider") && game.Named<Pawn>("Raider").stances.stunner.Stunned);
            game.Run("click Ben \"Wing dash\"", "target 10,18", "tick 90");
            Assert.Equal(new IntVec3(10, 0, 18), game.Named<Pawn>("Ben").Position);
            Assert.True(Cooldown(game, "StinkflyWingDash") > 0);
        }

        [Fact]
        public void RipjawsBitesAndRushes()
        {
            var game = Transformed("Ripjaws");
            game.Run("spawn Human Raider 11,10 hostile", "click Ben \"Rend bite\"", "target Raider", "tick 90");
            Assert.True(Hurt(game, "Raider"));
            game.Run("click Ben \"Water rush\"", "target 17,10", "tick 90");
            Assert.Equal(new IntVec3(17, 0, 10), game.Named<Pawn>("Ben").Position);
            Assert.True(Cooldown(game, "RipjawsWaterRush") > 0);
        }
    }
}
