/*
 * Holds per-form and per-ability tuning entries, keyed by def name, which are saved inside the mod
 * settings. Every multiplier defaults to 1, so a value missing from saved data loads as no change.
 */
using RimWorld;
using Verse;

namespace Belritec.Ben10;

public sealed class Ben10FormTuning : IExposable
{
    public string defName;
    public float durationMultiplier = 1f;
    public float cooldownMultiplier = 1f;
    public float strengthMultiplier = 1f;
    public float healthMultiplier = 1f;
    public float visualScaleMultiplier = 1f;

    /// <summary>
    /// Scribe needs a parameterless constructor to rebuild entries when a deep-saved list is
    /// loaded.
    /// </summary>
    public Ben10FormTuning()
    {
    }

    public Ben10FormTuning(string defName)
    {
        this.defName = defName;
    }

    public void ExposeData()
    {
        // The def name is the only link from an entry back to its def.
        // Ben10Settings.EnsureTuningEntries drops entries whose name no longer matches a loaded
        // def.
        Scribe_Values.Look(ref this.defName, "defName");
        Scribe_Values.Look(ref this.durationMultiplier, "durationMultiplier", 1f);
        Scribe_Values.Look(ref this.cooldownMultiplier, "cooldownMultiplier", 1f);
        Scribe_Values.Look(ref this.strengthMultiplier, "strengthMultiplier", 1f);
        Scribe_Values.Look(ref this.healthMultiplier, "healthMultiplier", 1f);
        Scribe_Values.Look(ref this.visualScaleMultiplier, "visualScaleMultiplier", 1f);
    }
}

public sealed class Ben10AbilityTuning : IExposable
{
    public string defName;
    public float cooldownMultiplier = 1f;

    public Ben10AbilityTuning()
    {
    }

    public Ben10AbilityTuning(string defName)
    {
        this.defName = defName;
    }

    public void ExposeData()
    {
        Scribe_Values.Look(ref this.defName, "defName");
        Scribe_Values.Look(ref this.cooldownMultiplier, "cooldownMultiplier", 1f);
    }
}
