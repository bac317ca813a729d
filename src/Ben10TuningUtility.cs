/*
 * Rescales game definitions in place from the mod settings. The first time an ability or form gene
 * is seen, its original cooldown, range, warm-up and damage stat factors are stored in static
 * dictionaries keyed by def name. Every later application multiplies those stored originals, not
 * the current already-scaled values, so repeated calls do not compound. ApplyDefSettings walks all
 * matching abilities and forms, and if any form gene's stat factors actually change, it refreshes
 * every living transformed pawn. The other public helpers scale runtime values (damage, stun,
 * area, durations, repair) from the same settings and format tick counts for labels.
 */
using RimWorld;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    internal static class Ben10TuningUtility
    {
        /// <summary>
        /// Looked up by reflection once; if the lookup yields null, the refresh step skips the
        /// notification through its null-conditional invoke.
        /// </summary>
        private static readonly System.Reflection.MethodInfo NotifyGenesChangedMethod = AccessTools.Method(typeof(Pawn_GeneTracker), "Notify_GenesChanged");
        /// <summary>
        /// Filled by CacheBaseAbilityValues and never cleared, so these hold the values present
        /// when each def was first seen, for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, IntRange> BaseAbilityCooldowns = new Dictionary<string, IntRange>();
        private static readonly Dictionary<string, float> BaseAbilityRanges = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> BaseAbilityWarmups = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> BaseFormMeleeDamageFactors = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> BaseFormIncomingDamageFactors = new Dictionary<string, float>();

        public static bool IsBen10Ability(AbilityDef ability)
        {
            // A null def or null defName gives false rather than throwing.
            return ability?.defName?.StartsWith("Belritec_Ability_") == true;
        }

        public static void ApplyDefSettings()
        {
            var settings = Ben10Mod.Settings;
            if (settings == null)
            {
                return;
            }

            settings.EnsureTuningEntries();

            foreach (var ability in DefDatabase<AbilityDef>.AllDefsListForReading.Where(IsBen10Ability))
            {
                // Caching must come before scaling so the stored base is the unscaled value; on
                // later calls the cache already holds it and the current scaled values are
                // ignored.
                CacheBaseAbilityValues(ability);
                if (BaseAbilityCooldowns.TryGetValue(ability.defName, out var baseCooldown))
                {
                    ability.cooldownTicksRange = ScaleIntRange(baseCooldown, settings.GetAbilityCooldownFactor(ability));
                }
                if (ability.verbProperties == null)
                {
                    continue;
                }

                if (BaseAbilityRanges.TryGetValue(ability.defName, out var baseRange))
                {
                    // A non-positive base range stays 0 instead of being scaled; for example, base
                    // 25 with factor 1.2 gives 30.
                    ability.verbProperties.range = baseRange <= 0f
                        ? 0f
                        : Mathf.Max(0f, baseRange * settings.AbilityRangeFactor);
                }

                if (BaseAbilityWarmups.TryGetValue(ability.defName, out var baseWarmup))
                {
                    ability.verbProperties.warmupTime = Mathf.Max(0f, baseWarmup * settings.AbilityWarmupFactor);
                }
            }

            // The |= operator evaluates both sides, so every form is processed and the pawn
            // refresh runs at most once, after all genes are updated.
            var refreshNeeded = false;
            foreach (var form in DefDatabase<FormDef>.AllDefsListForReading.Where(form => form != null))
            {
                refreshNeeded |= ApplyFormGeneSettings(form, settings);
            }

            if (refreshNeeded)
            {
                RefreshActiveFormPawns();
            }
        }

        public static int GetBaseAbilityCooldownTicks(AbilityDef ability)
        {
            if (ability == null)
            {
                return 0;
            }

            CacheBaseAbilityValues(ability);
            // Returns the minimum of the stored original range, not of the currently scaled def.
            return BaseAbilityCooldowns.TryGetValue(ability.defName, out var range) ? range.min : ability.cooldownTicksRange.min;
        }

        public static int GetConfiguredAbilityCooldownTicks(AbilityDef ability)
        {
            if (ability == null)
            {
                return 0;
            }

            CacheBaseAbilityValues(ability);
            if (!BaseAbilityCooldowns.TryGetValue(ability.defName, out var range))
            {
                return ability.cooldownTicksRange.min;
            }

            // Missing settings count as factor 1; for example, a base range of 600..900 with
            // factor 0.5 gives 300.
            var factor = Ben10Mod.Settings?.GetAbilityCooldownFactor(ability) ?? 1f;
            return ScaleIntRange(range, factor).min;
        }

        /// <summary>
        /// A non-positive base always yields 0; otherwise base times factor is rounded, and
        /// allowZero chooses a floor of 0 or 1 tick. For example, 3 ticks at 0.1 rounds to 0,
        /// returned as 0 with allowZero and 1 without.
        /// </summary>
        public static int ScalePositiveTicks(int baseTicks, float factor, bool allowZero)
        {
            if (baseTicks <= 0)
            {
                return 0;
            }
            if (factor <= 0f)
            {
                return allowZero ? 0 : 1;
            }

            var scaled = Mathf.RoundToInt(baseTicks * factor);
            return allowZero ? Mathf.Max(0, scaled) : Mathf.Max(1, scaled);
        }

        public static float ScaleDamage(float baseValue)
        {
            return Mathf.Max(0f, baseValue * (Ben10Mod.Settings?.AbilityDamageFactor ?? 1f));
        }

        public static int ScaleDamage(int baseValue)
        {
            // Rounds the float result, so a negative base clamps to 0 before rounding.
            return Mathf.RoundToInt(ScaleDamage((float)baseValue));
        }

        public static int ScaleStunTicks(int baseTicks)
        {
            // Stun may scale down to zero ticks, while effect durations below keep at least one
            // tick.
            return ScalePositiveTicks(baseTicks, Ben10Mod.Settings?.AbilityStunFactor ?? 1f, true);
        }

        public static float ScaleArea(float baseRadius)
        {
            // A non-positive radius gives 0 whatever the factor.
            if (baseRadius <= 0f)
            {
                return 0f;
            }

            return Mathf.Max(0f, baseRadius * (Ben10Mod.Settings?.AbilityAreaFactor ?? 1f));
        }

        public static int ScaleEffectDurationTicks(int baseTicks)
        {
            return ScalePositiveTicks(baseTicks, Ben10Mod.Settings?.AbilityEffectDurationFactor ?? 1f, false);
        }

        public static float ScaleRepair(float baseValue)
        {
            return Mathf.Max(0f, baseValue * (Ben10Mod.Settings?.RepairAmountFactor ?? 1f));
        }

        public static float GetBaseFormMeleeDamageFactor(FormDef form)
        {
            var gene = GetFormGene(form);
            if (gene == null)
            {
                return 1f;
            }

            CacheBaseFormGeneValues(gene);
            return BaseFormMeleeDamageFactors.TryGetValue(gene.defName, out var factor) ? factor : 1f;
        }

        public static float GetConfiguredFormMeleeDamageFactor(FormDef form)
        {
            // Strength multiplies the original gene factor; for example, base 1.5 with strength 2
            // gives 3.
            var factor = Ben10Mod.Settings?.GetFormStrengthFactor(form) ?? 1f;
            return Mathf.Max(0f, GetBaseFormMeleeDamageFactor(form) * factor);
        }

        public static float GetBaseFormIncomingDamageFactor(FormDef form)
        {
            var gene = GetFormGene(form);
            if (gene == null)
            {
                return 1f;
            }

            CacheBaseFormGeneValues(gene);
            return BaseFormIncomingDamageFactors.TryGetValue(gene.defName, out var factor) ? factor : 1f;
        }

        public static float GetConfiguredFormIncomingDamageFactor(FormDef form)
        {
            // Health divides incoming damage, so base 1 with health factor 2 gives 0.5. Flooring
            // the divisor at 0.01 avoids division by zero, and flooring the result keeps incoming
            // damage at least 0.01.
            var healthFactor = Mathf.Max(0.01f, Ben10Mod.Settings?.GetFormHealthFactor(form) ?? 1f);
            return Mathf.Max(0.01f, GetBaseFormIncomingDamageFactor(form) / healthFactor);
        }

        public static int GetCrystalWallLifetimeTicks(int baseTicks)
        {
            var settings = Ben10Mod.Settings;
            if (settings?.infiniteCrystalWallLifetime == true)
            {
                // -1 marks an infinite lifetime, which FormatDurationLabel turns into the infinite
                // label.
                return -1;
            }

            return ScalePositiveTicks(baseTicks, settings?.CrystalWallLifetimeFactor ?? 1f, false);
        }

        public static string FormatDurationLabel(int ticks)
        {
            // Only negative ticks show as infinite; zero is formatted as a period.
            return ticks < 0 ? "Belritec_Ben10_Infinite".Translate().ToString() : ticks.ToStringTicksToPeriod();
        }

        public static string FormatCooldownLabel(int ticks)
        {
            // Zero or negative remaining ticks show the ready label.
            return ticks <= 0 ? "Belritec_Ben10_Ready".Translate().ToString() : ticks.ToStringTicksToPeriod();
        }

        private static void CacheBaseAbilityValues(AbilityDef ability)
        {
            // The three ability dictionaries are filled together, so presence in the cooldown
            // dictionary stands for all three.
            if (ability == null || BaseAbilityCooldowns.ContainsKey(ability.defName))
            {
                return;
            }

            BaseAbilityCooldowns[ability.defName] = ability.cooldownTicksRange;
            // Abilities without verb properties record 0 for both range and warm-up.
            BaseAbilityRanges[ability.defName] = ability.verbProperties?.range ?? 0f;
            BaseAbilityWarmups[ability.defName] = ability.verbProperties?.warmupTime ?? 0f;
        }

        private static bool ApplyFormGeneSettings(FormDef form, Ben10Settings settings)
        {
            var gene = GetFormGene(form);
            if (gene == null)
            {
                return false;
            }

            CacheBaseFormGeneValues(gene);
            // Same formulas as the configured getters, but using the settings object passed in.
            var melee = Mathf.Max(0f, GetBaseFormMeleeDamageFactor(form) * settings.GetFormStrengthFactor(form));
            var incoming = Mathf.Max(0.01f, GetBaseFormIncomingDamageFactor(form) / settings.GetFormHealthFactor(form));

            var changed = false;
            // Both calls run, so the result is true if either stat changed.
            changed |= SetStatFactor(gene, StatDefOf.MeleeDamageFactor, melee);
            changed |= SetStatFactor(gene, StatDefOf.IncomingDamageFactor, incoming);
            return changed;
        }

        private static void CacheBaseFormGeneValues(GeneDef gene)
        {
            // Both gene dictionaries are filled together, so the melee dictionary's key check
            // covers both.
            if (gene == null || BaseFormMeleeDamageFactors.ContainsKey(gene.defName))
            {
                return;
            }

            BaseFormMeleeDamageFactors[gene.defName] = GetStatFactor(gene.statFactors, StatDefOf.MeleeDamageFactor, 1f);
            BaseFormIncomingDamageFactors[gene.defName] = GetStatFactor(gene.statFactors, StatDefOf.IncomingDamageFactor, 1f);
        }

        private static GeneDef GetFormGene(FormDef form)
        {
            // Picks the first gene in the form's xenotype whose defName has the prefix; null when
            // the form, xenotype, gene list or a match is absent.
            return form?.xenotype?.genes?.FirstOrDefault(gene => gene?.defName?.StartsWith("Belritec_Gene_") == true);
        }

        private static float GetStatFactor(List<StatModifier> modifiers, StatDef stat, float defaultValue)
        {
            if (modifiers == null || stat == null)
            {
                return defaultValue;
            }

            // The first modifier for the stat wins; if none matches, the caller's default (1 in
            // this class) is returned.
            for (var i = 0; i < modifiers.Count; i++)
            {
                var modifier = modifiers[i];
                if (modifier?.stat == stat)
                {
                    return modifier.value;
                }
            }

            return defaultValue;
        }

        private static bool SetStatFactor(GeneDef gene, StatDef stat, float value)
        {
            if (gene == null || stat == null)
            {
                return false;
            }

            // Creates the list when absent so a new modifier can be appended below.
            gene.statFactors ??= new List<StatModifier>();
            for (var i = 0; i < gene.statFactors.Count; i++)
            {
                var modifier = gene.statFactors[i];
                if (modifier?.stat != stat)
                {
                    continue;
                }

                // Values within 0.0001 count as unchanged, so no change is reported and no pawn
                // refresh is triggered by them.
                if (Mathf.Abs(modifier.value - value) < 0.0001f)
                {
                    return false;
                }

                modifier.value = value;
                return true;
            }

            // With no existing modifier for the stat, one is appended, and this counts as a
            // change.
            gene.statFactors.Add(new StatModifier { stat = stat, value = value });
            return true;
        }

        private static void RefreshActiveFormPawns()
        {
            // Runs only with Biotech active in a game being played; otherwise the def edits still
            // apply, but pawns are not refreshed.
            if (!ModsConfig.BiotechActive || Current.ProgramState != ProgramState.Playing || Current.Game == null)
            {
                return;
            }

            foreach (var pawn in PawnsFinder.AllMapsWorldAndTemporary_Alive)
            {
                var form = TransformationUtility.GetActiveTransformation(pawn)?.ActiveForm;
                if (pawn?.genes == null || form == null)
                {
                    continue;
                }

                // Notifies the gene tracker with the form's gene, then marks the hediff cache and
                // render graphics dirty.
                NotifyGenesChangedMethod?.Invoke(pawn.genes, new object[] { GetFormGene(form) });
                pawn.health?.hediffSet?.DirtyCache();
                pawn.health?.Notify_HediffChanged(null);
                pawn.Drawer?.renderer?.SetAllGraphicsDirty();
            }
        }

        /// <summary>
        /// A factor of zero or less gives 0..0; otherwise min is at least 1 and max never falls
        /// below min. For example, 100..200 at 0.004 rounds to 0..1, giving 1..1.
        /// </summary>
        private static IntRange ScaleIntRange(IntRange range, float factor)
        {
            if (factor <= 0f)
            {
                return new IntRange(0, 0);
            }

            var min = Mathf.Max(1, Mathf.RoundToInt(range.min * factor));
            var max = Mathf.Max(min, Mathf.RoundToInt(range.max * factor));
            return new IntRange(min, max);
        }
    }
}
