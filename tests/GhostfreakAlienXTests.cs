// Jobs 18 and 19: Ghostfreak's phasing and gaze, and Alien X's powers.
using System.Linq;
using Belritec.Ben10;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    public class GhostfreakAlienXTests
    {
        /// <summary>
        /// The 14 cells form the border of the rectangle from x 9 to 12 and z 8 to 12, closing Ben
        /// in on every side at 10,10.
        /// </summary>
        private static readonly string[] Box = { "12,9", "12,10", "12,11", "12,8", "12,12", "11,12", "11,8", "10,12", "10,8", "9,8", "9,9", "9,10", "9,11", "9,12" };

        [Fact]
        public void GhostPhaseWalksThroughWallsAndPastTraps()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Ghostfreak");
            game.Run(Box.Select((cell, i) => "spawn Wall W" + i + " " + cell).ToArray());
            // The spike trap at 13,10 sits just outside the east wall on the way to 15,10. Before
            // phasing, the walls leave Ben no path.
            Assert.Contains("Ben cannot reach (15, 0, 10)", game.Run("spawn TrapSpike Trap 13,10", "goto Ben 15,10"));

            var output = game.Run("click Ben \"Ghost phase\"", "tick 2", "goto Ben 15,10", "tick 300");
            Assert.Contains("Ben walks to (15, 0, 10)", output);
            Assert.Equal(new IntVec3(15, 0, 10), game.Named<Pawn>("Ben").Position);
            // The trap's springing message never appears, so Ben passes without setting the trap
            // off.
            Assert.DoesNotContain(output, r => r.StartsWith("Spike trap springs"));
            // Gwen, who has not phased, still cannot get in. Only Ben passes the walls, and the
            // walls stay standing.
            Assert.Contains("Gwen cannot reach (10, 0, 10)", game.Run("spawn Human Gwen 20,20", "goto Gwen 10,10"));
        }

        [Fact]
        public void TerrorGazeStunsAndPanicsOnlyNonMechs()
        {
            var game = new Scenario();
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "Ghostfreak");
            game.Run("spawn Human Raider 16,10 hostile", "spawn Mech_Lancer Mech 10,16 hostile", "click Ben \"Terror gaze\"", "target Raider", "tick 30");
            Assert.Equal("PanicFlee", game.Named<Pawn>("Raider").MentalStateDef?.defName);
            // The 1300 ticks clear the gaze's cooldown. On the mech the gaze stuns but sets no
            // mental state.
            game.Run("tick 1300", "click Ben \"Terror gaze\"", "target Mech", "tick 30");
            Assert.True(game.Named<Pawn>("Mech").stances.stunner.Stunned);
            Assert.Null(game.Named<Pawn>("Mech").MentalStateDef);
        }

        [Fact]
        public void AlienXErasesRevivesStopsTimeAndCreates()
        {
            var game = new Scenario();
            // The setting is switched on through the settings window before Ben takes the form,
            // and the form is named the same way as the setting.
            game.Run("settings", "set ???? 1", "window", "close");
            game.Bonded("Ben", "10,10");
            game.TransformInto("Ben", "????");
            Pawn ben = game.Named<Pawn>("Ben");
            Assert.Equal("Belritec_Form_AlienX", TransformationUtility.GetActiveTransformation(ben)?.ActiveForm.defName);

            // 500 cut damage leaves Alien X neither dead nor downed.
            game.Run("damage Ben Cut 500");
            Assert.False(ben.Dead || ben.Downed);

            game.Run("spawn Human Raider 20,10 hostile", "click Ben \"God Mode\"", "target Raider", "tick 2");
            Assert.True(game.Named<Pawn>("Raider").Dead);
            // The assertion checks only that Gwen is alive after the revive aimed at her cell.
            game.Run("spawn Human Gwen 12,12", "damage Gwen Cut 150", "click Ben Ressurrect", "target 12,12", "tick 2");
            Assert.False(game.Named<Pawn>("Gwen").Dead);

            // With time off, Raider2 is ordered to 20,20 yet stays at 25,25 through 200 ticks,
            // then walks there once time is back on.
            game.Run("spawn Human Raider2 25,25 hostile", "click Ben \"Time Off\"", "goto Raider2 20,20", "tick 200");
            Assert.Equal(new IntVec3(25, 0, 25), game.Named<Pawn>("Raider2").Position);
            game.Run("click Ben \"Time On\"", "tick 200");
            Assert.Equal(new IntVec3(20, 0, 20), game.Named<Pawn>("Raider2").Position);

            // The machining table shows in the architect list only after Create Mode Off. That
            // click also turns god mode on, and Create Mode On turns it off again.
            Assert.DoesNotContain("machining table", game.Run("architect"));
            game.Run("click Ben \"Create Mode Off\"");
            Assert.Contains("machining table", game.Run("architect"));
            Assert.True(DebugSettings.godMode);
            game.Run("click Ben \"Create Mode On\"");
            Assert.False(DebugSettings.godMode);

            // Time is left off and the setting cleared before a new scenario, whose pawn must
            // still walk, so stopped time does not carry over into the next game.
            game.Run("click Ben \"Time Off\"", "settings", "set ???? 0", "window", "close");
            var next = new Scenario();
            next.Run("spawn Human Gwen 5,5", "goto Gwen 8,5", "tick 200");
            Assert.Equal(new IntVec3(8, 0, 5), next.Named<Pawn>("Gwen").Position);
        }
    }
}
