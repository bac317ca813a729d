// Jobs 2 and 3: the "Ben 10" options window, pushed into defs, and tuning kept over a restart.
using System.Linq;
using Belritec.Ben10;
using RimWorld;
using Verse;
using Xunit;

namespace Belritec.Ben10.Tests
{
    /// <summary>
    /// Drives the mod settings window through the host's commands and reads the defs the settings
    /// write into: ability cooldown ranges, gene stat factors and sound volumes. Values are set by
    /// their label, and the window is redrawn after each change. The checks show that each change
    /// scales the base value, so a reset returns the defaults. Both tests end by pressing the reset
    /// button, because the settings live statically on Ben10Mod.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Looked up on each read, so the checks see whatever value the settings last wrote.
        /// </summary>
        private static AbilityDef QuadClap => DefDatabase<AbilityDef>.GetNamed("Belritec_Ability_QuadClap");

        [Fact]
        public void WindowDrawsEverySectionAndSlidersReachDefsAndReset()
        {
            var game = new Scenario();
            // Resetting first clears earlier values, and the three toggles open the sections
            // checked below.
            var rows = game.Run("settings", "press \"Reset all Ben 10 settings to defaults\"", "window", "press \"Show individual sound sliders\"", "window", "press \"Show Diamondhead tuning\"", "window", "press \"Show Upgrade tuning\"", "window");
            foreach (string section in new[] { "Audio", "Core Transformation", "Global Ability Tuning", "Visual Size Overrides", "Alien-Specific Tuning" })
            {
                Assert.Contains("label: " + section, rows);
            }

            Assert.Contains(rows, r => r.StartsWith("label: Crystal Wall"));
            Assert.Contains("label: Machine Tuning", rows);
            Assert.Contains("checkbox: ???? = off", rows);
            Assert.Equal(900, QuadClap.cooldownTicksRange.min);

            // With the base minimum of 900 ticks, a multiplier of 2 gives 900 × 2 = 1800, and
            // reset gives 900 again.
            game.Run("set \"Global ability cooldown multiplier\" 2", "window");
            Assert.Equal(1800, QuadClap.cooldownTicksRange.min);
            game.Run("set \"Global ability cooldown multiplier\" reset", "window");
            Assert.Equal(900, QuadClap.cooldownTicksRange.min);

            var gene = DefDatabase<GeneDef>.GetNamed("Belritec_Gene_FourArms");
            // Setting 2 twice gives 1.8 × 2 = 3.6, not 7.2, so the multiplier scales the default
            // factor and not the current one.
            game.Run("press \"Show Four Arms tuning\"", "window", "set \"Four Arms strength multiplier\" 2", "window", "set \"Four Arms strength multiplier\" 2", "window");
            Assert.Equal(3.6f, gene.statFactors.GetStatValueFromList(StatDefOf.MeleeDamageFactor, 1f), 3);

            var transformSound = DefDatabase<SoundDef>.GetNamed("Belritec_Ben10_Transform").subSounds[0];
            // Master volume 0.5 halves the transform sound's maximum from 50 to 25.
            game.Run("set \"Master Ben 10 sound volume\" 0.5", "window");
            Assert.Equal(25f, transformSound.volumeRange.max, 3);

            // One reset undoes the damage factor, the volume and the gene factor together.
            game.Run("set \"Ability damage multiplier\" 3", "window", "press \"Reset all Ben 10 settings to defaults\"", "window", "close");
            Assert.Equal(1f, Ben10Mod.Settings.AbilityDamageFactor);
            Assert.Equal(50f, transformSound.volumeRange.max, 3);
            Assert.Equal(1.8f, gene.statFactors.GetStatValueFromList(StatDefOf.MeleeDamageFactor, 1f), 3);
        }

        [Fact]
        public void FormTuningSurvivesARestart()
        {
            var game = new Scenario();
            var fourArms = DefDatabase<FormDef>.GetNamed("Belritec_Form_FourArms");
            game.Run("settings", "press \"Show Four Arms tuning\"", "window", "set \"Four Arms strength multiplier\" 2.5", "window", "set \"Quad clap cooldown multiplier\" 0.5", "window", "close");

            // Building a second Ben10Mod from the loaded mod's content reloads the settings, and
            // the tuning must come back as 2.5 and 0.5.
            var restarted = new Ben10Mod(StandInHost.Mods.OfType<Ben10Mod>().First().Content);
            Assert.Equal(2.5f, Ben10Mod.Settings.GetFormTuning(fourArms).strengthMultiplier, 2);
            Assert.Equal(0.5f, Ben10Mod.Settings.GetAbilityTuning(QuadClap).cooldownMultiplier, 2);

            game.Run("settings", "press \"Reset all Ben 10 settings to defaults\"", "window", "close");
        }
    }
}
