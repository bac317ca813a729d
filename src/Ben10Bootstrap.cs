/*
 * Applies the mod's Harmony patches once at game startup, and provides a helper that estimates the
 * height of a settings page by adding a fixed height for each kind of row.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10;

internal sealed class SettingsHeightBuilder
{
    private readonly float width;

    public SettingsHeightBuilder(float width)
    {
        this.width = width;
    }

    public float TotalHeight { get; private set; }

    public void Label(string text)
    {
        // Label height depends on how the text wraps at the stored width, plus 2 units of spacing;
        // a null label is measured as empty.
        this.TotalHeight += Text.CalcHeight(text ?? string.Empty, this.width) + 2f;
    }

    public void Slider()
    {
        this.TotalHeight += 34f;
    }

    public void Checkbox()
    {
        this.TotalHeight += 30f;
    }

    public void Button()
    {
        this.TotalHeight += 38f;
    }

    public void Gap(float value)
    {
        this.TotalHeight += value;
    }

    public void GapLine()
    {
        this.TotalHeight += 28f;
    }
}


[StaticConstructorOnStartup]
public static class Ben10Bootstrap
{
    /// <summary>
    /// RimWorld runs this static constructor once, after defs have loaded. PatchAll applies the
    /// attribute-based patches in this assembly, then the Alien X patcher adds its own through the
    /// same Harmony instance.
    /// </summary>
    static Ben10Bootstrap()
    {
        var harmony = new Harmony("belritec.ben10");
        harmony.PatchAll();
        AlienXTimeStopPatcher.Patch(harmony);
        Log.Message("[Ben10] Harmony patches applied.");
    }
}
