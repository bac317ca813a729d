/*
 * Builds the mod's options window as a scrollable Listing_Standard filled by a chain of
 * Draw*Section methods. Each Draw method has a Measure twin that replays the same rows against a
 * SettingsHeightBuilder, so the scroll view can be sized before anything is drawn. Every
 * Draw/Measure pair must emit the same rows in the same order under the same conditions, or the
 * scroll area comes out too short or too long. Sliders write straight into the static Settings
 * object, and every frame ends by pushing those values into defs and sound and then saving.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    /// <summary>
    /// RimWorld mod entry class, created by the game with this mod's content pack; it owns the
    /// shared settings instance and the options window.
    /// </summary>
    public sealed class Ben10Mod : Mod
    {
        /// <summary>
        /// Compared against form.defName to choose which alien gets the extra Crystal Wall block;
        /// it must match the def exactly or that block never appears.
        /// </summary>
        private const string DiamondheadFormDefName = "Belritec_Form_Diamondhead";
        /// <summary>
        /// Compared against form.defName to choose which alien gets the Machine Tuning block.
        /// </summary>
        private const string UpgradeFormDefName = "Belritec_Form_Upgrade";
        /// <summary>
        /// Looked up on its own because Crystal Wall is shown inside Diamondhead's block and
        /// tracked separately from form.abilities.
        /// </summary>
        private const string CrystalWallAbilityDefName = "Belritec_Ability_CrystalWall";

        /// <summary>
        /// Def names of aliens whose full tuning is open. It is static and never saved, so open
        /// sections survive closing and reopening the window but not a restart. The reset button
        /// clears it.
        /// </summary>
        private static readonly HashSet<string> ExpandedAlienForms = new HashSet<string>();

        /// <summary>
        /// Scroll offset kept between GUI frames; BeginScrollView updates it by ref.
        /// </summary>
        private Vector2 scrollPosition;
        /// <summary>
        /// Drawn content height from the previous frame, used as one floor for the next frame's
        /// view height next to the fresh measurement.
        /// </summary>
        private float settingsHeight;

        /// <summary>
        /// Single settings instance assigned in the constructor; every static helper here reads and
        /// writes it, so none of them may run before construction.
        /// </summary>
        public static Ben10Settings Settings { get; private set; }

        public Ben10Mod(ModContentPack content)
            : base(content)
        {
            // GetSettings loads the saved values, or defaults, and binds them to this mod so that
            // Write later persists them.
            Settings = GetSettings<Ben10Settings>();
            // Called here before the deferred apply step, and again at the start of every window
            // draw.
            Settings.EnsureTuningEntries();

            // Defs are not usable while mods are being constructed, so applying the saved values
            // waits until the current loading long event has finished.
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                Ben10TuningUtility.ApplyDefSettings();
                Ben10SoundUtility.ApplySettings();
            });
        }

        /// <summary>
        /// Title shown in the game's mod settings list; a non-empty value is what gives this mod an
        /// options entry there.
        /// </summary>
        public override string SettingsCategory()
        {
            return "Ben 10";
        }

        /// <summary>
        /// Runs on every GUI frame while the window is open: measure the height, draw inside a
        /// scroll view, then apply and save.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Settings.EnsureTuningEntries();

            // The scroll view needs its full inner size before drawing starts, which is why a
            // separate measure pass exists.
            float viewHeight = GetSettingsViewHeight(inRect);
            // 16 pixels of width are held back for the vertical scrollbar.
            var scrollViewRect = new Rect(0f, 0f, inRect.width - 16f, viewHeight);

            Widgets.BeginScrollView(inRect, ref scrollPosition, scrollViewRect);

            // Another 8 pixels of margin. Together with the 16 this gives inRect.width - 24, the
            // same width MeasureSettingsHeight receives, so labels wrap identically in both
            // passes.
            var rect = new Rect(0f, 0f, scrollViewRect.width - 8f, scrollViewRect.height);
            var listing = new Listing_Standard();
            listing.Begin(rect);

            // This section order must match the Measure calls in MeasureSettingsHeight one for
            // one.
            DrawUsageSection(listing);
            DrawAudioSection(listing);
            DrawCoreSection(listing);
            DrawGlobalAbilitySection(listing);
            DrawVisualSizeSection(listing);
            DrawAlienSections(listing);
            DrawSecretSection(listing);

            listing.GapLine();
            // Reset restores the defaults, jumps back to the top and collapses every alien, so the
            // view matches the now shorter content.
            if (listing.ButtonText("Reset all Ben 10 settings to defaults"))
            {
                Settings.Reset();
                scrollPosition = Vector2.zero;
                ExpandedAlienForms.Clear();
            }

            // Real drawn height plus 16 pixels of padding, remembered for the next frame's
            // GetSettingsViewHeight.
            settingsHeight = listing.CurHeight + 16f;
            listing.End();
            Widgets.EndScrollView();

            // Applying and saving happen on every frame rather than only on close, so slider
            // changes take effect at once; Write stores the settings through the mod's config each
            // time.
            Ben10TuningUtility.ApplyDefSettings();
            Ben10SoundUtility.ApplySettings();
            Settings.Write();
        }

        /// <summary>
        /// Takes the largest of three heights. Example: a 600-pixel window with a measured height
        /// of 1400 and 1380 from last frame gives 1400; content of only 300 gives 601, so the view
        /// is always at least one pixel taller than the window.
        /// </summary>
        private float GetSettingsViewHeight(Rect inRect)
        {
            float measuredHeight = MeasureSettingsHeight(inRect.width - 24f);
            return Mathf.Max(inRect.height + 1f, Mathf.Max(settingsHeight, measuredHeight));
        }

        /// <summary>
        /// Simulates the whole layout row by row without drawing anything. Label height depends on
        /// the current font and word wrap, so both are forced to Small with wrapping, the settings
        /// Listing_Standard labels use, and the finally block restores them even if a measurement
        /// throws.
        /// </summary>
        private float MeasureSettingsHeight(float contentWidth)
        {
            // A 200-pixel floor stops a very narrow window from being measured as one huge column
            // of wrapped text.
            float measuredWidth = Mathf.Max(200f, contentWidth);
            GameFont oldFont = Text.Font;
            bool oldWordWrap = Text.WordWrap;
            Text.Font = GameFont.Small;
            Text.WordWrap = true;

            try
            {
                var measure = new SettingsHeightBuilder(measuredWidth);
                MeasureUsageSection(measure);
                MeasureAudioSection(measure);
                MeasureCoreSection(measure);
                MeasureGlobalAbilitySection(measure);
                MeasureVisualSizeSection(measure);
                MeasureAlienSections(measure);
                MeasureSecretSection(measure);
                // Mirrors the closing GapLine and reset button drawn in DoSettingsWindowContents.
                measure.GapLine();
                measure.Button();
                // 32 pixels of slack are added on top of the estimate, more than the 16 added to
                // the drawn height.
                return measure.TotalHeight + 32f;
            }
            finally
            {
                Text.Font = oldFont;
                Text.WordWrap = oldWordWrap;
            }
        }

        /// <summary>
        /// Help line at the top of the window; it describes the double-click reset done by
        /// DrawResettableSlider.
        /// </summary>
        private static void DrawUsageSection(Listing_Standard listing)
        {
            listing.GapLine();
            listing.Label("Double-click any slider to reset it to that setting's default value.");
        }

        /// <summary>
        /// Same gap and label as DrawUsageSection, so the help text wraps to the same height.
        /// </summary>
        private static void MeasureUsageSection(SettingsHeightBuilder measure)
        {
            measure.GapLine();
            measure.Label("Double-click any slider to reset it to that setting's default value.");
        }

        /// <summary>
        /// Master volume slider from 0 to 2 with default 1; the label shows MasterSoundFactor
        /// rather than the raw field.
        /// </summary>
        private static void DrawAudioSection(Listing_Standard listing)
        {
            listing.GapLine();
            listing.Label("Audio");
            listing.Label("Master Ben 10 sound volume: " + Settings.MasterSoundFactor.ToStringPercent());
            Settings.masterSoundVolume = DrawResettableSlider(listing, Settings.masterSoundVolume, 0f, 2f, 1f);

            // The toggle button is drawn in both states, which is why MeasureAudioSection always
            // counts one Button.
            if (listing.ButtonText(Settings.showAdvancedSoundMix ? "Hide individual sound sliders" : "Show individual sound sliders"))
            {
                Settings.showAdvancedSoundMix = !Settings.showAdvancedSoundMix;
            }

            // The transform volume slider exists only while the advanced mix is open.
            if (Settings.showAdvancedSoundMix)
            {
                listing.Label("Transform sound volume: " + Settings.GetSlotFactor(Ben10SoundSlot.Transform).ToStringPercent());
                Settings.transformSoundVolume = DrawResettableSlider(listing, Settings.transformSoundVolume, 0f, 2f, 1f);
            }
        }

        /// <summary>
        /// Counts one Slider and one Button unconditionally, then the transform label and slider
        /// only when the advanced mix is shown, exactly as drawn.
        /// </summary>
        private static void MeasureAudioSection(SettingsHeightBuilder measure)
        {
            measure.GapLine();
            measure.Label("Audio");
            measure.Label("Master Ben 10 sound volume: " + Settings.MasterSoundFactor.ToStringPercent());
            measure.Slider();
            measure.Button();

            if (Settings.showAdvancedSoundMix)
            {
                measure.Label("Transform sound volume: " + Settings.GetSlotFactor(Ben10SoundSlot.Transform).ToStringPercent());
                measure.Slider();
            }
        }

        /// <summary>
        /// The duration multiplier runs from 0.05 to 10 and so never reaches zero. The cooldown
        /// multiplier starts at 0, and its label switches to "Disabled" whenever
        /// IsTransformationCooldownDisabled says so.
        /// </summary>
        private static void DrawCoreSection(Listing_Standard listing)
        {
            listing.GapLine();
            listing.Label("Core Transformation");
            listing.Label($"Global transformation duration multiplier: x{Settings.TransformDurationFactor:F2}");
            Settings.transformDurationMultiplier = DrawResettableSlider(listing, Settings.transformDurationMultiplier, 0.05f, 10f, 1f);
            // Checkboxes bind directly to the Settings fields by ref, so a click changes the value
            // during this same draw.
            listing.CheckboxLabeled("Infinite transformation duration", ref Settings.infiniteTransformationDuration);
            listing.Label(Settings.IsTransformationCooldownDisabled
                ? "Global transformation cooldown multiplier: Disabled"
                : $"Global transformation cooldown multiplier: x{Settings.CooldownFactor:F2}");
            Settings.cooldownMultiplier = DrawResettableSlider(listing, Settings.cooldownMultiplier, 0f, 10f, 1f);
            listing.CheckboxLabeled("Automatically revert when downed", ref Settings.revertOnDowned);
            listing.CheckboxLabeled("Play ready chime when Omnitrix recharge ends", ref Settings.playCooldownReadySound);
            listing.Label("Cooldown sliders accept 0 to remove the cooldown completely.");
        }

        /// <summary>
        /// Rows in draw order: label and slider for duration, one checkbox, cooldown label and
        /// slider, two checkboxes, then the closing note.
        /// </summary>
        private static void MeasureCoreSection(SettingsHeightBuilder measure)
        {
            measure.GapLine();
            measure.Label("Core Transformation");
            measure.Label($"Global transformation duration multiplier: x{Settings.TransformDurationFactor:F2}");
            measure.Slider();
            measure.Checkbox();
            measure.Label(Settings.IsTransformationCooldownDisabled
                ? "Global transformation cooldown multiplier: Disabled"
                : $"Global transformation cooldown multiplier: x{Settings.CooldownFactor:F2}");
            measure.Slider();
            measure.Checkbox();
            measure.Checkbox();
            measure.Label("Cooldown sliders accept 0 to remove the cooldown completely.");
        }

        /// <summary>
        /// Eight label and slider pairs, each with default 1. Area and range run from 0.25 to 5,
        /// effect duration from 0.05 to 10, warmup from 0 to 5, and the rest from 0 to 10.
        /// </summary>
        private static void DrawGlobalAbilitySection(Listing_Standard listing)
        {
            listing.GapLine();
            listing.Label("Global Ability Tuning");
            listing.Label($"Global ability cooldown multiplier: x{Settings.AbilityCooldownFactor:F2}");
            Settings.abilityCooldownMultiplier = DrawResettableSlider(listing, Settings.abilityCooldownMultiplier, 0f, 10f, 1f);
            listing.Label($"Ability damage multiplier: x{Settings.AbilityDamageFactor:F2}");
            Settings.abilityDamageMultiplier = DrawResettableSlider(listing, Settings.abilityDamageMultiplier, 0f, 10f, 1f);
            listing.Label($"Stun duration multiplier: x{Settings.AbilityStunFactor:F2}");
            Settings.abilityStunMultiplier = DrawResettableSlider(listing, Settings.abilityStunMultiplier, 0f, 10f, 1f);
            listing.Label($"AOE radius multiplier: x{Settings.AbilityAreaFactor:F2}");
            Settings.abilityAreaMultiplier = DrawResettableSlider(listing, Settings.abilityAreaMultiplier, 0.25f, 5f, 1f);
            listing.Label($"Special effect duration multiplier: x{Settings.AbilityEffectDurationFactor:F2}");
            Settings.abilityEffectDurationMultiplier = DrawResettableSlider(listing, Settings.abilityEffectDurationMultiplier, 0.05f, 10f, 1f);
            listing.Label($"Repair and healing multiplier: x{Settings.RepairAmountFactor:F2}");
            Settings.repairAmountMultiplier = DrawResettableSlider(listing, Settings.repairAmountMultiplier, 0f, 10f, 1f);
            listing.Label($"Target range multiplier: x{Settings.AbilityRangeFactor:F2}");
            Settings.abilityRangeMultiplier = DrawResettableSlider(listing, Settings.abilityRangeMultiplier, 0.25f, 5f, 1f);
            listing.Label($"Warmup multiplier: x{Settings.AbilityWarmupFactor:F2}");
            Settings.abilityWarmupMultiplier = DrawResettableSlider(listing, Settings.abilityWarmupMultiplier, 0f, 5f, 1f);
        }

        /// <summary>
        /// Eight label and Slider pairs in the same order as DrawGlobalAbilitySection.
        /// </summary>
        private static void MeasureGlobalAbilitySection(SettingsHeightBuilder measure)
        {
            measure.GapLine();
            measure.Label("Global Ability Tuning");
            measure.Label($"Global ability cooldown multiplier: x{Settings.AbilityCooldownFactor:F2}");
            measure.Slider();
            measure.Label($"Ability damage multiplier: x{Settings.AbilityDamageFactor:F2}");
            measure.Slider();
            measure.Label($"Stun duration multiplier: x{Settings.AbilityStunFactor:F2}");
            measure.Slider();
            measure.Label($"AOE radius multiplier: x{Settings.AbilityAreaFactor:F2}");
            measure.Slider();
            measure.Label($"Special effect duration multiplier: x{Settings.AbilityEffectDurationFactor:F2}");
            measure.Slider();
            measure.Label($"Repair and healing multiplier: x{Settings.RepairAmountFactor:F2}");
            measure.Slider();
            measure.Label($"Target range multiplier: x{Settings.AbilityRangeFactor:F2}");
            measure.Slider();
            measure.Label($"Warmup multiplier: x{Settings.AbilityWarmupFactor:F2}");
            measure.Slider();
        }

        /// <summary>
        /// Per-alien size sliders from 0.5 to 1.75 with default 1, shown only while the toggle is
        /// on; a form without a tuning entry gets no rows at all.
        /// </summary>
        private static void DrawVisualSizeSection(Listing_Standard listing)
        {
            var orderedForms = GetOrderedForms();

            listing.GapLine();
            listing.Label("Visual Size Overrides");
            listing.Label("Visual only. These sliders change how large each alien appears without changing gameplay stats.");
            if (listing.ButtonText(Settings.showVisualSizeOverrides ? "Hide per-alien size sliders" : "Show per-alien size sliders"))
            {
                Settings.showVisualSizeOverrides = !Settings.showVisualSizeOverrides;
            }

            if (!Settings.showVisualSizeOverrides)
            {
                return;
            }

            foreach (var form in orderedForms)
            {
                var tuning = Settings.GetFormTuning(form);
                if (tuning == null)
                {
                    continue;
                }

                listing.Gap(4f);
                listing.Label($"{form.LabelCap} size override: x{Settings.GetFormVisualScaleMultiplier(form):F2}");
                // Shows the resulting draw scale next to the def's own drawScale so the effect of
                // the multiplier is visible.
                listing.Label($"Current visual scale: x{Settings.GetFormDrawScale(form):F2} | Base: x{form.drawScale:F2}");
                tuning.visualScaleMultiplier = DrawResettableSlider(listing, tuning.visualScaleMultiplier, 0.5f, 1.75f, 1f);
                listing.Gap(6f);
            }
        }

        /// <summary>
        /// Counts the toggle Button in both states, then the same Gap, two labels, Slider and Gap
        /// for each form, skipping the same forms whose tuning is null.
        /// </summary>
        private static void MeasureVisualSizeSection(SettingsHeightBuilder measure)
        {
            var orderedForms = GetOrderedForms();

            measure.GapLine();
            measure.Label("Visual Size Overrides");
            measure.Label("Visual only. These sliders change how large each alien appears without changing gameplay stats.");
            measure.Button();

            if (!Settings.showVisualSizeOverrides)
            {
                return;
            }

            foreach (var form in orderedForms)
            {
                var tuning = Settings.GetFormTuning(form);
                if (tuning == null)
                {
                    continue;
                }

                measure.Gap(4f);
                measure.Label($"{form.LabelCap} size override: x{Settings.GetFormVisualScaleMultiplier(form):F2}");
                measure.Label($"Current visual scale: x{Settings.GetFormDrawScale(form):F2} | Base: x{form.drawScale:F2}");
                measure.Slider();
                measure.Gap(6f);
            }
        }

        /// <summary>
        /// Lists every alien from GetOrderedForms, then any Ben 10 ability that no alien claimed.
        /// Abilities are sorted by label, so the leftover list keeps a stable order.
        /// </summary>
        private static void DrawAlienSections(Listing_Standard listing)
        {
            var orderedForms = GetOrderedForms();
            var orderedAbilities = DefDatabase<AbilityDef>.AllDefsListForReading
                .Where(Ben10TuningUtility.IsBen10Ability)
                .OrderBy(ability => ability.label)
                .ToList();

            listing.GapLine();
            listing.Label("Alien-Specific Tuning");
            // Both counts come from the lists above, so they include aliens and abilities that
            // later turn out to have no tuning entry.
            listing.Label($"Settings available for {orderedForms.Count} aliens and {orderedAbilities.Count} Ben 10 abilities.");
            listing.Label("Scroll down to adjust each alien's timers, cooldowns, special behavior, and combat tuning.");
            listing.Label("Strength boosts melee damage. Health makes the alien tougher by reducing incoming damage.");
            listing.Label("Open only the aliens you want to tune so the menu stays manageable.");
            // Filled with the defNames of abilities owned by aliens; it is rebuilt on every frame,
            // so the leftover list follows the current defs.
            var renderedAbilityNames = new HashSet<string>();
            foreach (var form in orderedForms)
            {
                DrawAlienSection(listing, form, renderedAbilityNames);
            }

            // Example: abilities A, B and C where A and B belong to aliens, whether those aliens
            // are open or closed, leaves only C for this block.
            var remainingAbilities = orderedAbilities
                .Where(ability => !renderedAbilityNames.Contains(ability.defName))
                .ToList();
            if (remainingAbilities.Count > 0)
            {
                listing.GapLine();
                listing.Label("Additional Ability Cooldowns");
                foreach (var ability in remainingAbilities)
                {
                    DrawAbilityCooldown(listing, ability);
                }
            }
        }

        /// <summary>
        /// Alien X options behind a checkbox; the size slider from 0.5 to 2 with default 1 appears
        /// only once enableAlienX is on.
        /// </summary>
        private static void DrawSecretSection(Listing_Standard listing)
        {
            listing.GapLine();
            listing.Label("????");
            listing.CheckboxLabeled("????", ref Settings.enableAlienX);
            if (!Settings.enableAlienX)
            {
                return;
            }

            listing.Gap(4f);
            listing.Label($"???? size override: x{Settings.AlienXVisualScaleFactor:F2}");
            Settings.alienXVisualScaleMultiplier = DrawResettableSlider(listing, Settings.alienXVisualScaleMultiplier, 0.5f, 2f, 1f);
        }

        /// <summary>
        /// One Checkbox, then the gap, label and Slider only when enableAlienX is set, matching the
        /// draw branch.
        /// </summary>
        private static void MeasureSecretSection(SettingsHeightBuilder measure)
        {
            measure.GapLine();
            measure.Label("????");
            measure.Checkbox();
            if (!Settings.enableAlienX)
            {
                return;
            }

            measure.Gap(4f);
            measure.Label($"???? size override: x{Settings.AlienXVisualScaleFactor:F2}");
            measure.Slider();
        }

        /// <summary>
        /// Builds the same form and ability lists as DrawAlienSections and fills its own
        /// renderedAbilityNames, so the leftover block is measured with the same rows.
        /// </summary>
        private static void MeasureAlienSections(SettingsHeightBuilder measure)
        {
            var orderedForms = GetOrderedForms();
            var orderedAbilities = DefDatabase<AbilityDef>.AllDefsListForReading
                .Where(Ben10TuningUtility.IsBen10Ability)
                .OrderBy(ability => ability.label)
                .ToList();

            measure.GapLine();
            measure.Label("Alien-Specific Tuning");
            measure.Label($"Settings available for {orderedForms.Count} aliens and {orderedAbilities.Count} Ben 10 abilities.");
            measure.Label("Scroll down to adjust each alien's timers, cooldowns, special behavior, and combat tuning.");
            measure.Label("Strength boosts melee damage. Health makes the alien tougher by reducing incoming damage.");
            measure.Label("Open only the aliens you want to tune so the menu stays manageable.");
            var renderedAbilityNames = new HashSet<string>();
            foreach (var form in orderedForms)
            {
                MeasureAlienSection(measure, form, renderedAbilityNames);
            }

            var remainingAbilities = orderedAbilities
                .Where(ability => !renderedAbilityNames.Contains(ability.defName))
                .ToList();
            if (remainingAbilities.Count > 0)
            {
                measure.GapLine();
                measure.Label("Additional Ability Cooldowns");
                foreach (var ability in remainingAbilities)
                {
                    MeasureAbilityCooldown(measure, ability);
                }
            }
        }

        /// <summary>
        /// A form whose tuning is null returns before its abilities are tracked, so those abilities
        /// fall through to the leftover list.
        /// </summary>
        private static void DrawAlienSection(Listing_Standard listing, FormDef form, ISet<string> renderedAbilityNames)
        {
            var tuning = Settings.GetFormTuning(form);
            if (tuning == null)
            {
                return;
            }

            // Tracking happens before the collapsed early return, so a closed alien's abilities
            // still stay out of the leftover list.
            TrackAlienAbilityNames(form, renderedAbilityNames);
            listing.GapLine();
            bool expanded = ExpandedAlienForms.Contains(form.defName);
            // The button text follows the current state; a click updates the static set and flips
            // the local flag so the new state draws on this same frame.
            if (listing.ButtonText($"{(expanded ? "Hide" : "Show")} {form.LabelCap} tuning"))
            {
                if (expanded)
                {
                    ExpandedAlienForms.Remove(form.defName);
                }
                else
                {
                    ExpandedAlienForms.Add(form.defName);
                }

                // The measure pass already ran with the old state, so the view height catches up
                // on the next frame.
                expanded = !expanded;
            }

            if (!expanded)
            {
                // The collapsed summary shows the duration clamped to the slider's 0.05 to 5 range
                // rather than the raw stored value.
                listing.Label(
                    $"Current strength x{Settings.GetFormStrengthFactor(form):F2} | health x{Settings.GetFormHealthFactor(form):F2} | duration x{Mathf.Clamp(tuning.durationMultiplier, 0.05f, 5f):F2}");
                return;
            }

            listing.Label(form.LabelCap);
            if (!form.description.NullOrEmpty())
            {
                listing.Label(form.description);
            }

            listing.Label($"{form.LabelCap} strength multiplier: x{Settings.GetFormStrengthFactor(form):F2}");
            listing.Label($"Current melee damage factor: x{Ben10TuningUtility.GetConfiguredFormMeleeDamageFactor(form):F2} | Base: x{Ben10TuningUtility.GetBaseFormMeleeDamageFactor(form):F2}");
            // Strength and health sliders each run from 0.25 to 10 with default 1; each label pair
            // shows the configured factor next to the base value.
            tuning.strengthMultiplier = DrawResettableSlider(listing, tuning.strengthMultiplier, 0.25f, 10f, 1f);
            listing.Label($"{form.LabelCap} health multiplier: x{Settings.GetFormHealthFactor(form):F2}");
            listing.Label($"Current incoming damage factor: x{Ben10TuningUtility.GetConfiguredFormIncomingDamageFactor(form):F2} | Base: x{Ben10TuningUtility.GetBaseFormIncomingDamageFactor(form):F2}");
            tuning.healthMultiplier = DrawResettableSlider(listing, tuning.healthMultiplier, 0.25f, 10f, 1f);
            listing.Label($"{form.LabelCap} duration multiplier: x{Mathf.Clamp(tuning.durationMultiplier, 0.05f, 5f):F2}");
            listing.Label("Current duration: " + Ben10TuningUtility.FormatDurationLabel(Settings.GetTransformDurationTicks(form)) + " | Base: " + Ben10TuningUtility.FormatDurationLabel(form.transformDurationTicks));
            // Duration runs from 0.05 to 5 and cooldown from 0 to 5, both with default 1; the
            // labels show current ticks next to the def's base ticks.
            tuning.durationMultiplier = DrawResettableSlider(listing, tuning.durationMultiplier, 0.05f, 5f, 1f);
            listing.Label($"{form.LabelCap} cooldown multiplier: x{Mathf.Clamp(tuning.cooldownMultiplier, 0f, 5f):F2}");
            listing.Label("Current cooldown: " + Ben10TuningUtility.FormatCooldownLabel(Settings.GetTransformCooldownTicks(form)) + " | Base: " + Ben10TuningUtility.FormatCooldownLabel(form.cooldownTicks));
            tuning.cooldownMultiplier = DrawResettableSlider(listing, tuning.cooldownMultiplier, 0f, 5f, 1f);
            // The form's own abilities come next, then the extra block for Diamondhead or Upgrade,
            // chosen by exact defName.
            DrawFormAbilities(listing, form, renderedAbilityNames);

            if (form.defName == DiamondheadFormDefName)
            {
                DrawDiamondheadTuning(listing, renderedAbilityNames);
            }
            else if (form.defName == UpgradeFormDefName)
            {
                DrawUpgradeTuning(listing);
            }
        }

        /// <summary>
        /// Must follow DrawAlienSection branch for branch: the same null-tuning return, the same
        /// expanded check read before any click this frame, one Button for the toggle, and the same
        /// optional description label.
        /// </summary>
        private static void MeasureAlienSection(SettingsHeightBuilder measure, FormDef form, ISet<string> renderedAbilityNames)
        {
            var tuning = Settings.GetFormTuning(form);
            if (tuning == null)
            {
                return;
            }

            TrackAlienAbilityNames(form, renderedAbilityNames);
            measure.GapLine();
            bool expanded = ExpandedAlienForms.Contains(form.defName);
            measure.Button();

            if (!expanded)
            {
                measure.Label($"Current strength x{Settings.GetFormStrengthFactor(form):F2} | health x{Settings.GetFormHealthFactor(form):F2} | duration x{Mathf.Clamp(tuning.durationMultiplier, 0.05f, 5f):F2}");
                return;
            }

            measure.Label(form.LabelCap);
            if (!form.description.NullOrEmpty())
            {
                measure.Label(form.description);
            }

            measure.Label($"{form.LabelCap} strength multiplier: x{Settings.GetFormStrengthFactor(form):F2}");
            measure.Label($"Current melee damage factor: x{Ben10TuningUtility.GetConfiguredFormMeleeDamageFactor(form):F2} | Base: x{Ben10TuningUtility.GetBaseFormMeleeDamageFactor(form):F2}");
            measure.Slider();
            measure.Label($"{form.LabelCap} health multiplier: x{Settings.GetFormHealthFactor(form):F2}");
            measure.Label($"Current incoming damage factor: x{Ben10TuningUtility.GetConfiguredFormIncomingDamageFactor(form):F2} | Base: x{Ben10TuningUtility.GetBaseFormIncomingDamageFactor(form):F2}");
            measure.Slider();
            measure.Label($"{form.LabelCap} duration multiplier: x{Mathf.Clamp(tuning.durationMultiplier, 0.05f, 5f):F2}");
            measure.Label("Current duration: " + Ben10TuningUtility.FormatDurationLabel(Settings.GetTransformDurationTicks(form)) + " | Base: " + Ben10TuningUtility.FormatDurationLabel(form.transformDurationTicks));
            measure.Slider();
            measure.Label($"{form.LabelCap} cooldown multiplier: x{Mathf.Clamp(tuning.cooldownMultiplier, 0f, 5f):F2}");
            measure.Label("Current cooldown: " + Ben10TuningUtility.FormatCooldownLabel(Settings.GetTransformCooldownTicks(form)) + " | Base: " + Ben10TuningUtility.FormatCooldownLabel(form.cooldownTicks));
            measure.Slider();
            MeasureFormAbilities(measure, form, renderedAbilityNames);

            if (form.defName == DiamondheadFormDefName)
            {
                MeasureDiamondheadTuning(measure, renderedAbilityNames);
            }
            else if (form.defName == UpgradeFormDefName)
            {
                MeasureUpgradeTuning(measure);
            }
        }

        /// <summary>
        /// Names with no AbilityDef, or whose def fails IsBen10Ability, are skipped. Each drawn
        /// ability goes into a set, so repeats already added by TrackAlienAbilityNames change
        /// nothing.
        /// </summary>
        private static void DrawFormAbilities(Listing_Standard listing, FormDef form, ISet<string> renderedAbilityNames)
        {
            if (form.abilities.NullOrEmpty())
            {
                return;
            }

            listing.Gap(4f);
            listing.Label("Abilities");
            foreach (string abilityName in form.abilities)
            {
                // GetNamedSilentFail returns null for an unknown name instead of logging an error.
                var ability = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityName);
                if (!Ben10TuningUtility.IsBen10Ability(ability))
                {
                    continue;
                }

                DrawAbilityCooldown(listing, ability);
                renderedAbilityNames.Add(ability.defName);
            }
        }

        /// <summary>
        /// Records, without drawing, every ability this alien would show when expanded, including
        /// Crystal Wall for Diamondhead, so the leftover list stays the same whether the section is
        /// open or closed. Null arguments leave the set untouched.
        /// </summary>
        private static void TrackAlienAbilityNames(FormDef form, ISet<string> renderedAbilityNames)
        {
            if (form == null || renderedAbilityNames == null)
            {
                return;
            }

            if (!form.abilities.NullOrEmpty())
            {
                foreach (string abilityName in form.abilities)
                {
                    var ability = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityName);
                    if (Ben10TuningUtility.IsBen10Ability(ability))
                    {
                        renderedAbilityNames.Add(ability.defName);
                    }
                }
            }

            if (form.defName == DiamondheadFormDefName)
            {
                var wallAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(CrystalWallAbilityDefName);
                if (Ben10TuningUtility.IsBen10Ability(wallAbility))
                {
                    renderedAbilityNames.Add(wallAbility.defName);
                }
            }
        }

        /// <summary>
        /// Same filtering and set updates as DrawFormAbilities, with one MeasureAbilityCooldown per
        /// kept ability.
        /// </summary>
        private static void MeasureFormAbilities(SettingsHeightBuilder measure, FormDef form, ISet<string> renderedAbilityNames)
        {
            if (form.abilities.NullOrEmpty())
            {
                return;
            }

            measure.Gap(4f);
            measure.Label("Abilities");
            foreach (string abilityName in form.abilities)
            {
                var ability = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityName);
                if (!Ben10TuningUtility.IsBen10Ability(ability))
                {
                    continue;
                }

                MeasureAbilityCooldown(measure, ability);
                renderedAbilityNames.Add(ability.defName);
            }
        }

        /// <summary>
        /// Crystal Wall's cooldown row appears only when its def is found. After it come an integer
        /// max-length slider from 1 to 30 with default 6, range from 0.25 to 5, cooldown from 0 to
        /// 10, lifetime from 0.05 to 10, and an infinite-lifetime checkbox.
        /// </summary>
        private static void DrawDiamondheadTuning(Listing_Standard listing, ISet<string> renderedAbilityNames)
        {
            listing.Gap(4f);
            listing.Label("Crystal Wall");
            var wallAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(CrystalWallAbilityDefName);
            if (Ben10TuningUtility.IsBen10Ability(wallAbility))
            {
                DrawAbilityCooldown(listing, wallAbility);
                renderedAbilityNames.Add(wallAbility.defName);
            }

            // The label reads GetCrystalWallMaxLength() rather than the raw field, so it shows the
            // value the settings report for use.
            listing.Label($"Crystal Wall max length: {Settings.GetCrystalWallMaxLength()} tiles");
            Settings.crystalWallMaxLength = DrawResettableIntSlider(listing, Settings.crystalWallMaxLength, 1, 30, 6);
            listing.Label($"Crystal Wall range multiplier: x{Settings.CrystalWallRangeFactor:F2}");
            Settings.crystalWallRangeMultiplier = DrawResettableSlider(listing, Settings.crystalWallRangeMultiplier, 0.25f, 5f, 1f);
            // Reads "Disabled" whenever IsCrystalWallCooldownDisabled is true, instead of showing
            // the multiplier.
            listing.Label(Settings.IsCrystalWallCooldownDisabled
                ? "Crystal Wall cooldown multiplier: Disabled"
                : $"Crystal Wall cooldown multiplier: x{Settings.CrystalWallCooldownFactor:F2}");
            Settings.crystalWallCooldownMultiplier = DrawResettableSlider(listing, Settings.crystalWallCooldownMultiplier, 0f, 10f, 1f);
            listing.Label($"Crystal Wall lifetime multiplier: x{Settings.CrystalWallLifetimeFactor:F2}");
            Settings.crystalWallLifetimeMultiplier = DrawResettableSlider(listing, Settings.crystalWallLifetimeMultiplier, 0.05f, 10f, 1f);
            listing.CheckboxLabeled("Infinite Crystal Wall lifetime", ref Settings.infiniteCrystalWallLifetime);
        }

        /// <summary>
        /// Mirrors DrawDiamondheadTuning: the conditional cooldown rows, four label and Slider
        /// pairs, then one Checkbox.
        /// </summary>
        private static void MeasureDiamondheadTuning(SettingsHeightBuilder measure, ISet<string> renderedAbilityNames)
        {
            measure.Gap(4f);
            measure.Label("Crystal Wall");
            var wallAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(CrystalWallAbilityDefName);
            if (Ben10TuningUtility.IsBen10Ability(wallAbility))
            {
                MeasureAbilityCooldown(measure, wallAbility);
                renderedAbilityNames.Add(wallAbility.defName);
            }

            measure.Label($"Crystal Wall max length: {Settings.GetCrystalWallMaxLength()} tiles");
            measure.Slider();
            measure.Label($"Crystal Wall range multiplier: x{Settings.CrystalWallRangeFactor:F2}");
            measure.Slider();
            measure.Label(Settings.IsCrystalWallCooldownDisabled
                ? "Crystal Wall cooldown multiplier: Disabled"
                : $"Crystal Wall cooldown multiplier: x{Settings.CrystalWallCooldownFactor:F2}");
            measure.Slider();
            measure.Label($"Crystal Wall lifetime multiplier: x{Settings.CrystalWallLifetimeFactor:F2}");
            measure.Slider();
            measure.Checkbox();
        }

        /// <summary>
        /// While the cap is unlimited, the hijack cap slider from 0 to 20 with default 3 is
        /// replaced by a fixed label.
        /// </summary>
        private static void DrawUpgradeTuning(Listing_Standard listing)
        {
            listing.Gap(4f);
            listing.Label("Machine Tuning");
            listing.CheckboxLabeled("Unlimited hijacked mech cap", ref Settings.unlimitedHijackCap);
            if (Settings.unlimitedHijackCap)
            {
                listing.Label("Hijacked mech cap: Unlimited");
            }
            else
            {
                listing.Label($"Hijacked mech cap: {Settings.EffectiveHijackCap}");
                Settings.hijackCap = DrawResettableIntSlider(listing, Settings.hijackCap, 0, 20, 3);
            }
            listing.Label($"Worktable overclock multiplier: x{Settings.UpgradeWorkbenchSpeedFactor:F2}");
            // These defaults are not 1: workbench and research use 10, turret warmup and cooldown
            // 0.1, and burst 2, so a double-click restores those values.
            Settings.upgradeWorkbenchSpeedMultiplier = DrawResettableSlider(listing, Settings.upgradeWorkbenchSpeedMultiplier, 0f, 50f, 10f);
            listing.Label($"Research overclock multiplier: x{Settings.UpgradeResearchSpeedFactor:F2}");
            Settings.upgradeResearchSpeedMultiplier = DrawResettableSlider(listing, Settings.upgradeResearchSpeedMultiplier, 0f, 50f, 10f);
            listing.Label($"Turret warmup multiplier: x{Settings.UpgradeTurretWarmupFactor:F2}");
            Settings.upgradeTurretWarmupMultiplier = DrawResettableSlider(listing, Settings.upgradeTurretWarmupMultiplier, 0f, 5f, 0.1f);
            listing.Label($"Turret cooldown multiplier: x{Settings.UpgradeTurretCooldownFactor:F2}");
            Settings.upgradeTurretCooldownMultiplier = DrawResettableSlider(listing, Settings.upgradeTurretCooldownMultiplier, 0f, 5f, 0.1f);
            listing.Label($"Turret shots-per-burst multiplier: x{Settings.UpgradeTurretBurstFactor:F2}");
            Settings.upgradeTurretBurstMultiplier = DrawResettableSlider(listing, Settings.upgradeTurretBurstMultiplier, 0f, 10f, 2f);
        }

        /// <summary>
        /// Adds a Slider under the hijack label only when the cap is limited, matching the draw
        /// branch; the five fixed sliders follow.
        /// </summary>
        private static void MeasureUpgradeTuning(SettingsHeightBuilder measure)
        {
            measure.Gap(4f);
            measure.Label("Machine Tuning");
            measure.Checkbox();
            if (Settings.unlimitedHijackCap)
            {
                measure.Label("Hijacked mech cap: Unlimited");
            }
            else
            {
                measure.Label($"Hijacked mech cap: {Settings.EffectiveHijackCap}");
                measure.Slider();
            }
            measure.Label($"Worktable overclock multiplier: x{Settings.UpgradeWorkbenchSpeedFactor:F2}");
            measure.Slider();
            measure.Label($"Research overclock multiplier: x{Settings.UpgradeResearchSpeedFactor:F2}");
            measure.Slider();
            measure.Label($"Turret warmup multiplier: x{Settings.UpgradeTurretWarmupFactor:F2}");
            measure.Slider();
            measure.Label($"Turret cooldown multiplier: x{Settings.UpgradeTurretCooldownFactor:F2}");
            measure.Slider();
            measure.Label($"Turret shots-per-burst multiplier: x{Settings.UpgradeTurretBurstFactor:F2}");
            measure.Slider();
        }

        /// <summary>
        /// Slider from 0 to 5 with default 1 for one ability. The label shows the value clamped
        /// into that range, and an ability without a tuning entry draws nothing.
        /// </summary>
        private static void DrawAbilityCooldown(Listing_Standard listing, AbilityDef ability)
        {
            var tuning = Settings.GetAbilityTuning(ability);
            if (tuning == null)
            {
                return;
            }

            listing.Label($"{ability.LabelCap} cooldown multiplier: x{Mathf.Clamp(tuning.cooldownMultiplier, 0f, 5f):F2}");
            // Shows the configured cooldown next to the base cooldown, both formatted as cooldown
            // text.
            listing.Label("Current cooldown: " + Ben10TuningUtility.FormatCooldownLabel(Ben10TuningUtility.GetConfiguredAbilityCooldownTicks(ability))
                + " | Base: " + Ben10TuningUtility.FormatCooldownLabel(Ben10TuningUtility.GetBaseAbilityCooldownTicks(ability)));
            tuning.cooldownMultiplier = DrawResettableSlider(listing, tuning.cooldownMultiplier, 0f, 5f, 1f);
            listing.Gap(6f);
        }

        /// <summary>
        /// Same null-tuning skip as DrawAbilityCooldown, then two labels, a Slider and a 6-pixel
        /// Gap.
        /// </summary>
        private static void MeasureAbilityCooldown(SettingsHeightBuilder measure, AbilityDef ability)
        {
            var tuning = Settings.GetAbilityTuning(ability);
            if (tuning == null)
            {
                return;
            }

            measure.Label($"{ability.LabelCap} cooldown multiplier: x{Mathf.Clamp(tuning.cooldownMultiplier, 0f, 5f):F2}");
            measure.Label("Current cooldown: " + Ben10TuningUtility.FormatCooldownLabel(Ben10TuningUtility.GetConfiguredAbilityCooldownTicks(ability))
                + " | Base: " + Ben10TuningUtility.FormatCooldownLabel(Ben10TuningUtility.GetBaseAbilityCooldownTicks(ability)));
            measure.Slider();
            measure.Gap(6f);
        }

        /// <summary>
        /// Drops null defs and the Alien X form, which is handled only in the secret section.
        /// OrderBy is stable, so forms with equal uiOrder keep database order. Both passes call
        /// this, so they see the same list.
        /// </summary>
        private static List<FormDef> GetOrderedForms()
        {
            return DefDatabase<FormDef>.AllDefsListForReading
                .Where(form => form != null && !form.IsAlienXForm)
                .OrderBy(form => form.uiOrder)
                .ToList();
        }

        /// <summary>
        /// Reserves a 34-pixel row and draws a slider in it. A left double-click inside the row
        /// first replaces the value with the default clamped into range; for example min 0.5, max
        /// 1.75 and default 1 give 1. A roundTo of 0 leaves the value unrounded.
        /// </summary>
        private static float DrawResettableSlider(
            Listing_Standard listing,
            float value,
            float min,
            float max,
            float defaultValue,
            float roundTo = 0f)
        {
            // Each Slider() in the measure pass stands for this 34-pixel row, so both heights have
            // to stay in step.
            Rect rect = listing.GetRect(34f);
            Event current = Event.current;
            // Event.current can be null outside GUI processing; clickCount of 2 or more catches
            // double and later clicks.
            if (current != null
                && current.type == EventType.MouseDown
                && current.button == 0
                && current.clickCount >= 2
                && rect.Contains(current.mousePosition))
            {
                value = Mathf.Clamp(defaultValue, min, max);
                // Using the event stops the slider below from also treating the click as a drag
                // that would overwrite the reset value.
                current.Use();
            }

            return Widgets.HorizontalSlider(rect, value, min, max, false, null, null, null, roundTo);
        }

        /// <summary>
        /// Reuses the float slider with whole-number steps. RoundToInt then turns a value such as
        /// 5.9999 into 6 instead of truncating it to 5.
        /// </summary>
        private static int DrawResettableIntSlider(
            Listing_Standard listing,
            int value,
            int min,
            int max,
            int defaultValue)
        {
            float roundedValue = DrawResettableSlider(listing, value, min, max, defaultValue, 1f);
            return Mathf.RoundToInt(roundedValue);
        }
    }
}
