/*
 * Scales the volume of the three transformation sounds by the master and transform settings, and
 * plays them as one-shots on the camera. The original volume ranges are cached the first time a
 * sub-sound is touched. Each play reapplies the current settings before playing, so a changed
 * setting takes effect on the next sound without compounding.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10;

internal static class Ben10SoundUtility
{
    /// <summary>
    /// The key is the sound def name, then "#", then the sub-sound index.
    /// </summary>
    private static readonly Dictionary<string, FloatRange> BaseVolumeRanges = new Dictionary<string, FloatRange>();

    public static void ApplySettings()
    {
        ApplyVolume(Ben10DefOf.Belritec_Ben10_Change, GetSlotMultiplier(Ben10SoundSlot.Transform));
        ApplyVolume(Ben10DefOf.Belritec_Ben10_Transform, GetSlotMultiplier(Ben10SoundSlot.Transform));
        ApplyVolume(Ben10DefOf.Belritec_Ben10_OutOfTime, GetSlotMultiplier(Ben10SoundSlot.Transform));
    }

    public static void PlayChange(Pawn pawn)
    {
        PlayOneShot(Ben10DefOf.Belritec_Ben10_Change);
    }

    public static void PlayTransform(Pawn pawn)
    {
        PlayOneShot(Ben10DefOf.Belritec_Ben10_Transform);
    }

    public static void PlayOutOfTime(Pawn pawn)
    {
        PlayOneShot(Ben10DefOf.Belritec_Ben10_OutOfTime);
    }

    private static float GetSlotMultiplier(Ben10SoundSlot slot)
    {
        // Without loaded settings a default instance is used, which gives 1 × 1 = 1.
        var settings = Ben10Mod.Settings ?? new Ben10Settings();
        return Mathf.Max(0f, settings.MasterSoundFactor * settings.GetSlotFactor(slot));
    }

    private static void PlayOneShot(SoundDef soundDef)
    {
        if (soundDef == null)
        {
            return;
        }

        ApplySettings();
        soundDef.PlayOneShot(SoundInfo.OnCamera());
    }

    private static void ApplyVolume(SoundDef soundDef, float multiplier)
    {
        if (soundDef?.subSounds == null)
        {
            return;
        }

        for (var index = 0; index < soundDef.subSounds.Count; index++)
        {
            var subSound = soundDef.subSounds[index];
            if (subSound == null)
            {
                continue;
            }

            var key = soundDef.defName + "#" + index;
            // Only the first value seen is kept, so later calls scale from the original. A base
            // range of 0.8..1.0 with multiplier 0.5 becomes 0.4..0.5, and a later multiplier of 1
            // restores 0.8..1.0.
            if (!BaseVolumeRanges.ContainsKey(key))
            {
                BaseVolumeRanges[key] = subSound.volumeRange;
            }

            var baseRange = BaseVolumeRanges[key];
            subSound.volumeRange = new FloatRange(baseRange.min * multiplier, baseRange.max * multiplier);
        }
    }
}
