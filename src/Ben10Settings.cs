/*
 * Stores the player's tuning values and turns them into clamped factors and tick counts for the
 * rest of the mod. Raw public fields hold the stored values. The Factor properties and Get methods
 * clamp on every read, so an out-of-range saved value still gives a bounded result. Per-form and
 * per-ability multipliers live in two lists keyed by def name. EnsureTuningEntries keeps these
 * lists matched to the loaded defs, and it runs on every list access, on Reset and after loading.
 * Alien X forms skip the per-form lists and use fixed or separate values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10;

public sealed class Ben10Settings : ModSettings
{
    /// <summary>
    /// Saved by def name. EnsureTuningEntries recreates either list if loading leaves it null, and
    /// prunes entries for defs that are no longer loaded.
    /// </summary>
    private List<Ben10FormTuning> formTunings = new List<Ben10FormTuning>();
    private List<Ben10AbilityTuning> abilityTunings = new List<Ben10AbilityTuning>();
    public int hijackCap = 3;
    public bool unlimitedHijackCap;
    public float masterSoundVolume = 1f;
    public float transformSoundVolume = 1f;
    public bool showAdvancedSoundMix;
    public bool showVisualSizeOverrides;
    public float transformDurationMultiplier = 1f;
    public bool infiniteTransformationDuration;
    public float cooldownMultiplier = 1f;
    public float abilityCooldownMultiplier = 1f;
    public float abilityRangeMultiplier = 1f;
    public float abilityWarmupMultiplier = 1f;
    public float abilityDamageMultiplier = 1f;
    public float abilityStunMultiplier = 1f;
    public float abilityAreaMultiplier = 1f;
    public float abilityEffectDurationMultiplier = 1f;
    public float repairAmountMultiplier = 1f;
    public float crystalWallCooldownMultiplier = 1f;
    public float crystalWallLifetimeMultiplier = 1f;
    public bool infiniteCrystalWallLifetime;
    public float crystalWallRangeMultiplier = 1f;
    public int crystalWallMaxLength = 6;
    public bool revertOnDowned = true;
    public bool playCooldownReadySound = true;
    public bool enableAlienX;
    public float alienXVisualScaleMultiplier = 1f;
    /// <summary>
    /// The upgrade multipliers default away from 1: speeds to 10, turret warmup and cooldown to
    /// 0.1, and burst to 2. Reset and ExposeData repeat these same defaults.
    /// </summary>
    public float upgradeWorkbenchSpeedMultiplier = 10f;
    public float upgradeResearchSpeedMultiplier = 10f;
    public float upgradeTurretWarmupMultiplier = 0.1f;
    public float upgradeTurretCooldownMultiplier = 0.1f;
    public float upgradeTurretBurstMultiplier = 2f;

    /// <summary>
    /// With the unlimited flag the cap is int.MaxValue; otherwise a negative stored value such as
    /// -2 becomes 0.
    /// </summary>
    public int EffectiveHijackCap => this.unlimitedHijackCap ? int.MaxValue : Mathf.Max(0, this.hijackCap);

    /// <summary>
    /// Each Factor property clamps on read, not on write, so the field itself can hold any value.
    /// Duration and lifetime factors keep a floor of 0.05 and never reach zero. Cooldown factors
    /// may reach 0, and range and area factors have a floor of 0.25.
    /// </summary>
    public float MasterSoundFactor => Mathf.Clamp(this.masterSoundVolume, 0f, 2f);

    public float TransformDurationFactor => Mathf.Clamp(this.transformDurationMultiplier, 0.05f, 10f);

    public float CooldownFactor => Mathf.Clamp(this.cooldownMultiplier, 0f, 10f);

    public float AbilityCooldownFactor => Mathf.Clamp(this.abilityCooldownMultiplier, 0f, 10f);

    public float AbilityRangeFactor => Mathf.Clamp(this.abilityRangeMultiplier, 0.25f, 5f);

    public float AbilityWarmupFactor => Mathf.Clamp(this.abilityWarmupMultiplier, 0f, 5f);

    public float AbilityDamageFactor => Mathf.Clamp(this.abilityDamageMultiplier, 0f, 10f);

    public float AbilityStunFactor => Mathf.Clamp(this.abilityStunMultiplier, 0f, 10f);

    public float AbilityAreaFactor => Mathf.Clamp(this.abilityAreaMultiplier, 0.25f, 5f);

    public float AbilityEffectDurationFactor => Mathf.Clamp(this.abilityEffectDurationMultiplier, 0.05f, 10f);

    public float RepairAmountFactor => Mathf.Clamp(this.repairAmountMultiplier, 0f, 10f);

    public float CrystalWallCooldownFactor => Mathf.Clamp(this.crystalWallCooldownMultiplier, 0f, 10f);

    public float CrystalWallLifetimeFactor => Mathf.Clamp(this.crystalWallLifetimeMultiplier, 0.05f, 10f);

    public float CrystalWallRangeFactor => Mathf.Clamp(this.crystalWallRangeMultiplier, 0.25f, 5f);

    public float AlienXVisualScaleFactor => Mathf.Clamp(this.alienXVisualScaleMultiplier, 0.5f, 2f);

    public float UpgradeWorkbenchSpeedFactor => Mathf.Clamp(this.upgradeWorkbenchSpeedMultiplier, 0f, 50f);

    public float UpgradeResearchSpeedFactor => Mathf.Clamp(this.upgradeResearchSpeedMultiplier, 0f, 50f);

    public float UpgradeTurretWarmupFactor => Mathf.Clamp(this.upgradeTurretWarmupMultiplier, 0f, 5f);

    public float UpgradeTurretCooldownFactor => Mathf.Clamp(this.upgradeTurretCooldownMultiplier, 0f, 5f);

    public float UpgradeTurretBurstFactor => Mathf.Clamp(this.upgradeTurretBurstMultiplier, 0f, 10f);

    /// <summary>
    /// A cooldown factor of exactly 0 switches cooldowns off. The clamp also lifts any negative
    /// stored value to 0.
    /// </summary>
    public bool IsTransformationCooldownDisabled => this.CooldownFactor <= 0f;

    public bool IsCrystalWallCooldownDisabled => this.CrystalWallCooldownFactor <= 0f;

    /// <summary>
    /// Each read first syncs the list with the loaded defs, which walks every FormDef and
    /// AbilityDef. It then returns the live list, so callers can change entries in place.
    /// </summary>
    public IEnumerable<Ben10FormTuning> FormTunings
    {
        get
        {
            this.EnsureTuningEntries();
            return this.formTunings;
        }
    }

    public IEnumerable<Ben10AbilityTuning> AbilityTunings
    {
        get
        {
            this.EnsureTuningEntries();
            return this.abilityTunings;
        }
    }

    /// <summary>
    /// Only the Transform slot has its own volume, clamped to 0..2. Any other slot returns 1, which
    /// leaves the master volume unchanged.
    /// </summary>
    public float GetSlotFactor(Ben10SoundSlot slot)
    {
        switch (slot)
        {
            case Ben10SoundSlot.Transform:
                return Mathf.Clamp(this.transformSoundVolume, 0f, 2f);
            default:
                return 1f;
        }
    }

    /// <summary>
    /// Returns the entry for the form, appending a new default entry if none exists, so a non-null
    /// form never gets null. An entry created here for a form that EnsureTuningEntries does not
    /// keep, such as an Alien X form, is removed on its next call.
    /// </summary>
    public Ben10FormTuning GetFormTuning(FormDef form)
    {
        if (form == null)
        {
            return null;
        }

        this.EnsureTuningEntries();
        var existing = this.GetFormTuningInternal(form.defName);
        if (existing != null)
        {
            return existing;
        }

        var entry = new Ben10FormTuning(form.defName);
        this.formTunings.Add(entry);
        return entry;
    }

    /// <summary>
    /// Uses the same lookup-or-create rule as GetFormTuning, for abilities.
    /// </summary>
    public Ben10AbilityTuning GetAbilityTuning(AbilityDef ability)
    {
        if (ability == null)
        {
            return null;
        }

        this.EnsureTuningEntries();
        var existing = this.GetAbilityTuningInternal(ability.defName);
        if (existing != null)
        {
            return existing;
        }

        var entry = new Ben10AbilityTuning(ability.defName);
        this.abilityTunings.Add(entry);
        return entry;
    }

    public float GetAbilityCooldownFactor(AbilityDef ability)
    {
        var entry = this.GetAbilityTuning(ability);
        // Multiplies the global ability cooldown (0..10) by the ability's own multiplier (0..5): a
        // global 2 with a per-ability 0.5 gives 1. A null ability has no entry, so only the global
        // factor applies.
        return this.AbilityCooldownFactor * Mathf.Clamp(entry != null ? entry.cooldownMultiplier : 1f, 0f, 5f);
    }

    /// <summary>
    /// Returns 0 for a null form, and -1 for Alien X forms or when infinite duration is on; -1
    /// stands for no time limit, not a tick count.
    /// </summary>
    public int GetTransformDurationTicks(FormDef form)
    {
        if (form == null)
        {
            return 0;
        }

        if (form.IsAlienXForm)
        {
            return -1;
        }

        if (this.infiniteTransformationDuration)
        {
            return -1;
        }

        var entry = this.GetFormTuning(form);
        // Multiplies the global factor (0.05..10) by the form's own factor (0.05..5). A global 0.5
        // and a per-form 3 give 1.5, which is passed to ScalePositiveTicks together with the def's
        // base duration.
        var multiplier = this.TransformDurationFactor * Mathf.Clamp(entry != null ? entry.durationMultiplier : 1f, 0.05f, 5f);
        return Ben10TuningUtility.ScalePositiveTicks(form.transformDurationTicks, multiplier, false);
    }

    public int GetTransformCooldownTicks(FormDef form)
    {
        if (form == null)
        {
            return 0;
        }

        // Alien X uses a fixed cooldown that ignores every multiplier, including a global factor
        // of 0.
        if (form.IsAlienXForm)
        {
            return AlienXUtility.FixedCooldownTicks;
        }

        var entry = this.GetFormTuning(form);
        // Both parts may be 0, so the product is 0 when cooldowns are turned off globally or for
        // this form alone.
        var multiplier = this.CooldownFactor * Mathf.Clamp(entry != null ? entry.cooldownMultiplier : 1f, 0f, 5f);
        return Ben10TuningUtility.ScalePositiveTicks(form.cooldownTicks, multiplier, true);
    }

    public float GetFormVisualScaleMultiplier(FormDef form)
    {
        // Alien X uses its own global size factor (0.5..2) instead of a per-form entry.
        if (form?.IsAlienXForm ?? false)
        {
            return this.AlienXVisualScaleFactor;
        }

        // A null form has no entry, so its multiplier is 1. Per-form sizes are limited to
        // 0.5..1.75.
        var entry = this.GetFormTuning(form);
        return Mathf.Clamp(entry != null ? entry.visualScaleMultiplier : 1f, 0.5f, 1.75f);
    }

    public float GetFormStrengthFactor(FormDef form)
    {
        // Alien X strength is never scaled by tuning; other forms clamp to 0.25..10.
        if (form?.IsAlienXForm ?? false)
        {
            return 1f;
        }

        var entry = this.GetFormTuning(form);
        return Mathf.Clamp(entry != null ? entry.strengthMultiplier : 1f, 0.25f, 10f);
    }

    public float GetFormHealthFactor(FormDef form)
    {
        // Follows the same rule as strength: Alien X stays at 1, and other forms clamp to
        // 0.25..10.
        if (form?.IsAlienXForm ?? false)
        {
            return 1f;
        }

        var entry = this.GetFormTuning(form);
        return Mathf.Clamp(entry != null ? entry.healthMultiplier : 1f, 0.25f, 10f);
    }

    public float GetFormDrawScale(FormDef form)
    {
        if (form == null)
        {
            return 1f;
        }

        // The combined draw scale is clamped again: a def scale of 1.5 with a 1.75 multiplier
        // gives 2.625, which is returned as 2.5.
        return Mathf.Clamp(form.drawScale * this.GetFormVisualScaleMultiplier(form), 0.35f, 2.5f);
    }

    public int GetCrystalWallMaxLength()
    {
        // Wall length is kept between 1 and 30.
        return Mathf.Clamp(this.crystalWallMaxLength, 1, 30);
    }

    /// <summary>
    /// Brings both lists in line with the loaded defs. It drops null entries, nameless entries, and
    /// entries whose def is gone or is an Alien X form, then appends a default entry for each def
    /// that lacks one. Existing entries keep their values and their position, so saved tuning
    /// survives.
    /// </summary>
    public void EnsureTuningEntries()
    {
        if (this.formTunings == null)
        {
            this.formTunings = new List<Ben10FormTuning>();
        }

        if (this.abilityTunings == null)
        {
            this.abilityTunings = new List<Ben10AbilityTuning>();
        }

        var forms = DefDatabase<FormDef>.AllDefsListForReading;
        // Before defs load there is nothing to sync against; saved entries are kept until then.
        if (forms == null || forms.Count == 0)
        {
            return;
        }

        var validFormNames = new HashSet<string>(forms.Where(form => form != null && !form.IsAlienXForm).Select(form => form.defName));
        this.formTunings.RemoveAll(entry => entry == null || entry.defName.NullOrEmpty() || !validFormNames.Contains(entry.defName));
        // New form entries are appended in uiOrder, so a fresh list follows the UI order of the
        // forms; ability entries below are appended by label.
        foreach (var form in forms.Where(form => form != null && !form.IsAlienXForm).OrderBy(form => form.uiOrder))
        {
            if (this.GetFormTuningInternal(form.defName) == null)
            {
                this.formTunings.Add(new Ben10FormTuning(form.defName));
            }
        }

        // Only abilities that Ben10TuningUtility.IsBen10Ability accepts get entries.
        var abilities = DefDatabase<AbilityDef>.AllDefsListForReading.Where(Ben10TuningUtility.IsBen10Ability).ToList();
        var validAbilityNames = new HashSet<string>(abilities.Where(ability => ability != null).Select(ability => ability.defName));
        this.abilityTunings.RemoveAll(entry => entry == null || entry.defName.NullOrEmpty() || !validAbilityNames.Contains(entry.defName));
        foreach (var ability in abilities.OrderBy(ability => ability.label))
        {
            if (this.GetAbilityTuningInternal(ability.defName) == null)
            {
                this.abilityTunings.Add(new Ben10AbilityTuning(ability.defName));
            }
        }
    }

    /// <summary>
    /// Restores every field to the default used by the initializers and ExposeData. It then
    /// rebuilds both lists from scratch, so every per-form and per-ability multiplier returns to 1.
    /// </summary>
    public void Reset()
    {
        this.hijackCap = 3;
        this.unlimitedHijackCap = false;
        this.masterSoundVolume = 1f;
        this.transformSoundVolume = 1f;
        this.showAdvancedSoundMix = false;
        this.showVisualSizeOverrides = false;
        this.transformDurationMultiplier = 1f;
        this.infiniteTransformationDuration = false;
        this.cooldownMultiplier = 1f;
        this.abilityCooldownMultiplier = 1f;
        this.abilityRangeMultiplier = 1f;
        this.abilityWarmupMultiplier = 1f;
        this.abilityDamageMultiplier = 1f;
        this.abilityStunMultiplier = 1f;
        this.abilityAreaMultiplier = 1f;
        this.abilityEffectDurationMultiplier = 1f;
        this.repairAmountMultiplier = 1f;
        this.crystalWallCooldownMultiplier = 1f;
        this.crystalWallLifetimeMultiplier = 1f;
        this.infiniteCrystalWallLifetime = false;
        this.crystalWallRangeMultiplier = 1f;
        this.crystalWallMaxLength = 6;
        this.revertOnDowned = true;
        this.playCooldownReadySound = true;
        this.enableAlienX = false;
        this.alienXVisualScaleMultiplier = 1f;
        this.upgradeWorkbenchSpeedMultiplier = 10f;
        this.upgradeResearchSpeedMultiplier = 10f;
        this.upgradeTurretWarmupMultiplier = 0.1f;
        this.upgradeTurretCooldownMultiplier = 0.1f;
        this.upgradeTurretBurstMultiplier = 2f;
        this.formTunings = new List<Ben10FormTuning>();
        this.abilityTunings = new List<Ben10AbilityTuning>();
        this.EnsureTuningEntries();
    }

    public override void ExposeData()
    {
        base.ExposeData();
        // Keys and defaults here must match the field initializers; a key missing from the file
        // loads its default.
        Scribe_Values.Look(ref this.hijackCap, "hijackCap", 3);
        Scribe_Values.Look(ref this.unlimitedHijackCap, "unlimitedHijackCap");
        Scribe_Values.Look(ref this.masterSoundVolume, "masterSoundVolume", 1f);
        Scribe_Values.Look(ref this.transformSoundVolume, "transformSoundVolume", 1f);
        Scribe_Values.Look(ref this.showAdvancedSoundMix, "showAdvancedSoundMix");
        Scribe_Values.Look(ref this.showVisualSizeOverrides, "showVisualSizeOverrides");
        Scribe_Values.Look(ref this.transformDurationMultiplier, "transformDurationMultiplier", 1f);
        Scribe_Values.Look(ref this.infiniteTransformationDuration, "infiniteTransformationDuration");
        Scribe_Values.Look(ref this.cooldownMultiplier, "cooldownMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityCooldownMultiplier, "abilityCooldownMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityRangeMultiplier, "abilityRangeMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityWarmupMultiplier, "abilityWarmupMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityDamageMultiplier, "abilityDamageMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityStunMultiplier, "abilityStunMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityAreaMultiplier, "abilityAreaMultiplier", 1f);
        Scribe_Values.Look(ref this.abilityEffectDurationMultiplier, "abilityEffectDurationMultiplier", 1f);
        Scribe_Values.Look(ref this.repairAmountMultiplier, "repairAmountMultiplier", 1f);
        Scribe_Values.Look(ref this.crystalWallCooldownMultiplier, "crystalWallCooldownMultiplier", 1f);
        Scribe_Values.Look(ref this.crystalWallLifetimeMultiplier, "crystalWallLifetimeMultiplier", 1f);
        Scribe_Values.Look(ref this.infiniteCrystalWallLifetime, "infiniteCrystalWallLifetime");
        Scribe_Values.Look(ref this.crystalWallRangeMultiplier, "crystalWallRangeMultiplier", 1f);
        Scribe_Values.Look(ref this.crystalWallMaxLength, "crystalWallMaxLength", 6);
        Scribe_Values.Look(ref this.revertOnDowned, "revertOnDowned", true);
        Scribe_Values.Look(ref this.playCooldownReadySound, "playCooldownReadySound", true);
        Scribe_Values.Look(ref this.enableAlienX, "enableAlienX", false);
        Scribe_Values.Look(ref this.alienXVisualScaleMultiplier, "alienXVisualScaleMultiplier", 1f);
        Scribe_Values.Look(ref this.upgradeWorkbenchSpeedMultiplier, "upgradeWorkbenchSpeedMultiplier", 10f);
        Scribe_Values.Look(ref this.upgradeResearchSpeedMultiplier, "upgradeResearchSpeedMultiplier", 10f);
        Scribe_Values.Look(ref this.upgradeTurretWarmupMultiplier, "upgradeTurretWarmupMultiplier", 0.1f);
        Scribe_Values.Look(ref this.upgradeTurretCooldownMultiplier, "upgradeTurretCooldownMultiplier", 0.1f);
        Scribe_Values.Look(ref this.upgradeTurretBurstMultiplier, "upgradeTurretBurstMultiplier", 2f);
        // Deep mode saves each entry through its own ExposeData and rebuilds it with the
        // parameterless constructor on load.
        Scribe_Collections.Look(ref this.formTunings, "formTunings", LookMode.Deep);
        Scribe_Collections.Look(ref this.abilityTunings, "abilityTunings", LookMode.Deep);
        // After loading, a list left null is recreated, entries for removed defs are pruned, and
        // new defs get default entries.
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            this.EnsureTuningEntries();
        }
    }

    private Ben10FormTuning GetFormTuningInternal(string defName)
    {
        // Linear search that returns the first entry with the given name, or null.
        return this.formTunings.FirstOrDefault(entry => entry?.defName == defName);
    }

    private Ben10AbilityTuning GetAbilityTuningInternal(string defName)
    {
        return this.abilityTunings.FirstOrDefault(entry => entry?.defName == defName);
    }
}
