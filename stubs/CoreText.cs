// Stand-in for RimWorld: ranges, random numbers, text helpers, translation, logging, messages, letters, sounds and content lookup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public partial struct IntRange
    {
        public int min;
        public int max;

        public IntRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        public int RandomInRange => Rand.RangeInclusive(min, max);
        public float Average => (min + max) / 2f;
        public int TrueMin => Math.Min(min, max);
        public int TrueMax => Math.Max(min, max);

        public static IntRange FromString(string text)
        {
            string[] parts = text.Split('~');
            int a = int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            return new IntRange(a, parts.Length > 1 ? int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : a);
        }

        public override string ToString()
        {
            return min + "~" + max;
        }
    }

    public partial struct FloatRange
    {
        public float min;
        public float max;

        public FloatRange(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        public float RandomInRange => Rand.Range(min, max);
        public float Average => (min + max) / 2f;
        public float TrueMin => Math.Min(min, max);
        public float TrueMax => Math.Max(min, max);

        public static FloatRange FromString(string text)
        {
            string[] parts = text.Split('~');
            float a = float.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            return new FloatRange(a, parts.Length > 1 ? float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : a);
        }

        public override string ToString()
        {
            return min.ToString(CultureInfo.InvariantCulture) + "~" + max.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static partial class Rand
    {
        private static Random random = new Random(42);

        public static int Seed
        {
            set => random = new Random(value);
        }

        public static float Value => (float)random.NextDouble();
        public static bool Bool => random.Next(2) == 0;

        public static int Range(int min, int max)
        {
            return max <= min ? min : random.Next(min, max);
        }

        public static int RangeInclusive(int min, int max)
        {
            return max <= min ? min : random.Next(min, max + 1);
        }

        public static float Range(float min, float max)
        {
            return max <= min ? min : min + (float)random.NextDouble() * (max - min);
        }

        public static bool Chance(float chance)
        {
            return chance >= 1f || (chance > 0f && Value < chance);
        }
    }

    public static partial class GenText
    {
        public static bool NullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static string CapitalizeFirst(this string text)
        {
            return text.NullOrEmpty() || char.IsUpper(text[0]) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public static string ToStringPercent(this float value)
        {
            return (value * 100f).ToString("F0", CultureInfo.InvariantCulture) + "%";
        }

        public static string ToStringDecimalIfSmall(this float value)
        {
            return Math.Abs(value) < 10f ? value.ToString("0.##", CultureInfo.InvariantCulture) : value.ToString("F0", CultureInfo.InvariantCulture);
        }

        public static string ToCommaList(this IEnumerable<string> items)
        {
            return string.Join(", ", items);
        }
    }

    public static partial class GenCollection
    {
        public static bool NullOrEmpty<T>(this IList<T> list)
        {
            return list == null || list.Count == 0;
        }

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }

        public static bool TryRandomElement<T>(this IEnumerable<T> source, out T result)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            result = list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
            return list.Count > 0;
        }
    }

    public static partial class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;
        public const int TicksPerSecond = 60;

        /// <summary>
        /// A tick count as days, hours or seconds, whichever is the largest whole unit; one decimal.
        /// </summary>
        public static string ToStringTicksToPeriod(this int numTicks, bool allowSeconds = true, bool shortForm = false, bool canUseDecimals = true, bool allowYears = true, bool canUseDecimalsShortForm = false)
        {
            // allowYears and canUseDecimalsShortForm are ignored, and the unit words are fixed
            // English rather than translated. Days is the largest unit this stub gives: 1,200,000
            // ticks prints "20 days", whereas RimWorld switches to quadrums and years for long
            // periods.
            string format = canUseDecimals ? "0.#" : "0";
            if (numTicks >= TicksPerDay)
            {
                return Unit(numTicks / (float)TicksPerDay, format, shortForm ? "d" : "day");
            }
            if (numTicks >= TicksPerHour || !allowSeconds)
            {
                return Unit(numTicks / (float)TicksPerHour, format, shortForm ? "h" : "hour");
            }
            return Unit(numTicks / (float)TicksPerSecond, format, shortForm ? "s" : "second");
        }

        private static string Unit(float amount, string format, string unit)
        {
            string number = amount.ToString(format, CultureInfo.InvariantCulture);
            if (unit.Length <= 1)
            {
                return number + unit;
            }
            return number + " " + unit + (number == "1" ? "" : "s");
        }
    }

    public partial struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string text)
        {
            rawText = text;
        }

        public string RawText => rawText ?? "";
        /// <summary>
        /// Resolve gives the raw text unchanged, so no markup tags are resolved, unlike RimWorld's
        /// TaggedString.
        /// </summary>
        public string Resolve() => RawText;
        public int Length => RawText.Length;
        public bool NullOrEmpty() => rawText.NullOrEmpty();
        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());

        public static implicit operator string(TaggedString taggedString) => taggedString.RawText;
        public static implicit operator TaggedString(string text) => new TaggedString(text);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.RawText + b.RawText);

        public override string ToString()
        {
            return RawText;
        }
    }

    public partial struct NamedArgument
    {
        public object arg;
        public string label;

        public NamedArgument(object arg, string label)
        {
            this.arg = arg;
            this.label = label;
        }

        public static implicit operator NamedArgument(string value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(TaggedString value) => new NamedArgument(value.RawText, null);
        public static implicit operator NamedArgument(int value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(float value) => new NamedArgument(value, null);

        public override string ToString()
        {
            return arg is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : arg?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Keyed strings from Languages/English/Keyed/*.xml.
    /// </summary>
    public static partial class LanguageDatabase
    {
        private static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
        private static readonly HashSet<string> Missing = new HashSet<string>();

        public static void LoadKeyedFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                {
                    Keyed[element.Name.LocalName] = element.Value.Replace("\\n", "\n");
                }
            }
        }

        public static bool TryGetKeyed(string key, out string text)
        {
            if (key != null && Keyed.TryGetValue(key, out text))
            {
                return true;
            }
            if (key != null && Missing.Add(key))
            {
                Log.Warning("Missing translation for key " + key);
            }
            text = key;
            return false;
        }
    }

    public static partial class Translator
    {
        public static TaggedString Translate(this string key)
        {
            LanguageDatabase.TryGetKeyed(key, out string text);
            return new TaggedString(text);
        }

        public static bool CanTranslate(this string key)
        {
            return LanguageDatabase.TryGetKeyed(key, out _);
        }
    }

    public static partial class TranslatorFormattedStringExtensions
    {
        /// <summary>
        /// Replaces {0}, {1}... with the arguments in order, and {LABEL} with the argument of that label.
        /// </summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            return key.Translate().Formatted(args);
        }

        public static TaggedString Formatted(this TaggedString text, params NamedArgument[] args)
        {
            return text.RawText.Formatted(args);
        }

        /// <summary>
        /// Only "{index}" and "{LABEL}" placeholders are replaced. RimWorld's formatter also
        /// resolves sub-keys on an argument, such as "{PAWN_labelShort}", which stay in the text
        /// unchanged here. For example, "{0} has {1}" with "Ann" and 3 gives "Ann has 3".
        /// </summary>
        public static TaggedString Formatted(this string text, params NamedArgument[] args)
        {
            string result = text ?? "";
            for (int i = 0; i < args.Length; i++)
            {
                result = result.Replace("{" + i + "}", args[i].ToString());
                if (!args[i].label.NullOrEmpty())
                {
                    result = result.Replace("{" + args[i].label + "}", args[i].ToString(), StringComparison.OrdinalIgnoreCase);
                }
            }
            return new TaggedString(result);
        }

        public static NamedArgument Named(this object arg, string label)
        {
            return new NamedArgument(arg, label);
        }
    }

    public static partial class Log
    {
        private static readonly HashSet<int> UsedKeys = new HashSet<int>();

        public static void Message(string text)
        {
            StandInHost.Print(text);
        }

        public static void Warning(string text)
        {
            StandInHost.Print("Warning: " + text);
        }

        public static void Error(string text)
        {
            StandInHost.Print("Error: " + text);
        }

        public static void ErrorOnce(string text, int key)
        {
            if (UsedKeys.Add(key))
            {
                Error(text);
            }
        }

        public static void WarningOnce(string text, int key)
        {
            if (UsedKeys.Add(key))
            {
                Warning(text);
            }
        }
    }

    /// <summary>
    /// Where a message or letter points: a thing or a target on a map.
    /// </summary>
    public partial class LookTargets
    {
        public readonly List<GlobalTargetInfo> targets = new List<GlobalTargetInfo>();
        private readonly string text;

        public LookTargets(Thing thing)
        {
            text = thing?.LabelShort;
        }

        public LookTargets(TargetInfo target)
        {
            text = target.ToString();
        }

        public static implicit operator LookTargets(Thing thing) => new LookTargets(thing);
        public static implicit operator LookTargets(TargetInfo target) => new LookTargets(target);

        public override string ToString()
        {
            return text ?? "";
        }
    }

    public static partial class Messages
    {
        /// <summary>
        /// historical is ignored; the message is only printed and is not kept in any history,
        /// unlike RimWorld, where it decides whether the message is archived.
        /// </summary>
        public static void Message(string text, MessageTypeDef type, bool historical = true)
        {
            StandInHost.Print("Message (" + type?.defName + "): " + text);
        }

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef type, bool historical = true)
        {
            StandInHost.Print("Message (" + type?.defName + ", " + lookTargets + "): " + text);
        }
    }

    public partial class Letter
    {
        public string label;
        public string text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public partial class LetterStack
    {
        private readonly List<Letter> letters = new List<Letter>();

        public List<Letter> LettersListForReading => letters;

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
            StandInHost.Print("Letter (" + textLetterDef?.defName + (lookTargets == null ? "" : ", " + lookTargets) + "): " + label + " - " + text);
        }
    }

    public static partial class DebugSettings
    {
        public static bool godMode;
    }

    public static partial class Prefs
    {
        public static bool DevMode;
        public static float VolumeGame = 1f;
    }

    public static partial class ModsConfig
    {
        /// <summary>
        /// The stand-in carries genes and xenotypes, so the gene content is present.
        /// </summary>
        public static bool BiotechActive => true;
    }

    /// <summary>
    /// Looks up content files under the Textures folder of the loaded mods.
    /// </summary>
    public static partial class ContentFinder<T> where T : class
    {
        private static readonly Dictionary<string, T> Cache = new Dictionary<string, T>();
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".psd", ".dds" };

        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (itemPath.NullOrEmpty())
            {
                return null;
            }
            if (Cache.TryGetValue(itemPath, out T found))
            {
                return found;
            }
            // Only Texture2D can be found, and only by checking that a file exists; the texture
            // object is built from the path alone. Any other type gives null, with an error when
            // reportFailure is set, whereas RimWorld loads other asset types from mod content too.
            if (typeof(T) == typeof(Texture2D) && TextureExists(itemPath))
            {
                found = new Texture2D(itemPath) as T;
                Cache[itemPath] = found;
                return found;
            }
            if (reportFailure)
            {
                Log.Error("Could not load " + typeof(T).Name + " at '" + itemPath + "' in any active mod.");
            }
            return null;
        }

        private static bool TextureExists(string itemPath)
        {
            foreach (string root in StandInHost.ContentRoots)
            {
                string basePath = Path.Combine(root, "Textures", itemPath.Replace('\\', '/'));
                if (Extensions.Any(ext => File.Exists(basePath + ext)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace Verse.Sound
{
    public partial struct SoundInfo
    {
        public bool onCamera;
        public TargetInfo target;
        public float volumeFactor;

        public static SoundInfo OnCamera()
        {
            return new SoundInfo { onCamera = true, volumeFactor = 1f };
        }

        public static SoundInfo InMap(TargetInfo target)
        {
            return new SoundInfo { target = target, volumeFactor = 1f };
        }

        public override string ToString()
        {
            return onCamera ? "on camera" : "at " + target;
        }
    }

    /// <summary>
    /// Sounds are not played; a one-shot prints its def and the volume it would play at.
    /// </summary>
    public static partial class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info)
        {
            if (soundDef == null)
            {
                return;
            }
            float factor = info.volumeFactor <= 0f ? 1f : info.volumeFactor;
            string volumes = soundDef.subSounds.Count == 0
                ? "none"
                : string.Join(", ", soundDef.subSounds.Select(s => new FloatRange(s.volumeRange.min * factor, s.volumeRange.max * factor).ToString()));
            StandInHost.Print("Sound " + soundDef.defName + " (" + info + ", volume " + volumes + ")");
        }

        /// <summary>
        /// onlyThisMap is ignored, so the sound is always reported. RimWorld plays it only while
        /// that map is the one being viewed.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null)
        {
            soundDef.PlayOneShot(SoundInfo.OnCamera());
        }
    }
}
