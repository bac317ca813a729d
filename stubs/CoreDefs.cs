// Stand-in for RimWorld: the def classes and their fields, filled from XML by the stand-in's def loader.
using System;
using System.Collections.Generic;
using System.Text;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum ThingCategory { None, Pawn, Item, Building, Plant, Projectile, Filth, Gas, Attachment, Mote, Ethereal }
    public enum TickerType { Never, Normal, Rare, Long }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum AltitudeLayer { Terrain, Floor, Item, Building, Pawn, Projectile, MoteOverhead, MetaOverlays }
    public enum Intelligence { Animal, ToolUser, Humanlike }
    public enum EquipmentType { None, Primary }

    public partial class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public ushort shortHash;
        public ushort index = ushort.MaxValue;

        public TaggedString LabelCap => label.NullOrEmpty() ? (TaggedString)defName : (TaggedString)label.CapitalizeFirst();

        /// <summary>
        /// Called by the loader once every def is loaded and every def reference is resolved.
        /// </summary>
        public virtual void ResolveReferences()
        {
        }

        public override string ToString()
        {
            return defName;
        }
    }

    public partial class BuildableDef : Def
    {
        public List<StatModifier> statBases;
        public GraphicData graphicData;
        public Traversability passability;
        public AltitudeLayer altitudeLayer = AltitudeLayer.Item;
        public string designationCategory;
        public List<ResearchProjectDef> researchPrerequisites;
        public string uiIconPath;

        /// <summary>
        /// Returns the listed base value, or the stat's default, as is. RimWorld works this out
        /// through the stat's worker, which also applies the stat's parts.
        /// </summary>
        public float GetStatValueAbstract(StatDef stat)
        {
            return statBases.GetStatValueFromList(stat, stat.defaultBaseValue);
        }
    }

    public partial class ThingDef : BuildableDef
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public TickerType tickerType;
        public bool useHitPoints = true;
        public float fillPercent;
        public EquipmentType equipmentType;
        public RaceProperties race;
        public ProjectileProperties projectile;
        public BuildingProperties building;
        public PawnFlyerProperties pawnFlyer;
        public SkyfallerProperties skyfaller;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<VerbProperties> verbs;

        public override void ResolveReferences()
        {
            if (category == ThingCategory.Projectile || category == ThingCategory.Ethereal || category == ThingCategory.Mote || category == ThingCategory.Pawn)
            {
                useHitPoints = false;
            }
        }
    }

    public partial class GraphicData
    {
        public string texPath;
        public Type graphicClass = typeof(Graphic_Single);
        public Color color = Color.white;
        public Color colorTwo = Color.white;
        public Vector2 drawSize = new Vector2(1f, 1f);

        private Graphic cachedGraphic;

        /// <summary>
        /// Passes no shader and leaves out colorTwo. RimWorld's graphic data also passes its shader
        /// and second colour when it makes the graphic.
        /// </summary>
        public Graphic Graphic => cachedGraphic ??= GraphicDatabase.Get(graphicClass, texPath, null, drawSize, color);
    }

    public partial class RaceProperties
    {
        public Intelligence intelligence;
        public FleshTypeDef fleshType;
        public float baseBodySize = 1f;
        public float baseHealthScale = 1f;

        public bool Humanlike => intelligence >= Intelligence.Humanlike;
        public bool ToolUser => intelligence >= Intelligence.ToolUser;
        public bool Animal => intelligence == Intelligence.Animal && !IsMechanoid;
        public bool IsMechanoid => fleshType != null && fleshType.isMechanoid;
        public bool IsFlesh => !IsMechanoid;
    }

    public partial class ProjectileProperties
    {
        public DamageDef damageDef;
        public int damageAmountBase = -1;
        public float armorPenetrationBase = -1f;
        public float speed = 5f;
        public float stoppingPower;

        /// <summary>
        /// The weapon argument is ignored, so the amount is the base value or the damage def's
        /// default. RimWorld scales it by the weapon's ranged damage multiplier.
        /// </summary>
        public int GetDamageAmount(Thing weapon, StringBuilder explanation = null)
        {
            int amount = damageAmountBase >= 0 ? damageAmountBase : damageDef?.defaultDamage ?? 0;
            explanation?.AppendLine("Damage: " + amount);
            return amount;
        }

        public float GetArmorPenetration(Thing weapon, StringBuilder explanation = null)
        {
            float value = armorPenetrationBase >= 0f ? armorPenetrationBase : GetDamageAmount(weapon) * 0.015f;
            explanation?.AppendLine("Armor penetration: " + value);
            return value;
        }
    }

    public partial class BuildingProperties
    {
        public bool isNaturalRock;
        public ThingDef turretGunDef;
        public float turretBurstWarmupTime = 1f;
        public float turretBurstCooldownTime = -1f;
    }

    public partial class PawnFlyerProperties
    {
        public float flightDurationMin = 0.5f;
        public float flightSpeed = 12f;
        public float heightFactor = 0.2f;
    }

    public partial class SkyfallerProperties
    {
        public IntRange ticksToImpactRange = new IntRange(120, 200);
    }

    public partial class FleshTypeDef : Def
    {
        public bool isMechanoid;
    }

    public partial class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public bool isBad = true;
        public float initialSeverity = 0.5f;
        public float minSeverity;
        public float maxSeverity = float.MaxValue;
        public float lethalSeverity = -1f;
        public bool tendable;
        public List<HediffCompProperties> comps;

        public T CompProps<T>() where T : HediffCompProperties
        {
            if (comps != null)
            {
                foreach (HediffCompProperties props in comps)
                {
                    if (props is T found)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
    }

    public partial class FleckDef : Def
    {
        public GraphicData graphicData;
        public AltitudeLayer altitudeLayer = AltitudeLayer.MoteOverhead;
        public float fadeInTime;
        public float solidTime = 1f;
        public float fadeOutTime;

        public float Lifespan => fadeInTime + solidTime + fadeOutTime;
    }

    public partial class DamageDef : Def
    {
        public Type workerClass = typeof(DamageWorker);
        public HediffDef hediff;
        public bool harmsHealth = true;
        public int defaultDamage = 10;
        public float buildingDamageFactor = 1f;
    }

    public partial class PathGridDef : Def
    {
    }

    public partial class JobDef : Def
    {
        public string reportString = "doing something.";
    }

    public partial class PawnKindDef : Def
    {
        public ThingDef race;
        public float combatPower = 100f;
        public XenotypeDef xenotype;
    }

    public partial class SoundDef : Def
    {
        public List<SubSoundDef> subSounds = new List<SubSoundDef>();
    }

    public partial class SubSoundDef
    {
        public FloatRange volumeRange = new FloatRange(50f, 50f);
        public List<AudioGrain> grains = new List<AudioGrain>();
    }

    public partial class AudioGrain
    {
    }

    public partial class AudioGrain_Clip : AudioGrain
    {
        public string clipPath;
    }

    public partial class MentalStateDef : Def
    {
        public bool IsAggro;
    }

    public partial class ClamorDef : Def
    {
    }

    public partial class EffecterDef : Def
    {
    }

    public partial class LetterDef : Def
    {
    }

    public partial class MessageTypeDef : Def
    {
    }
}

namespace RimWorld
{
    using Verse;

    public partial class AbilityDef : Def
    {
        public string iconPath;
        public IntRange cooldownTicksRange;
        public VerbProperties verbProperties;
        public List<StatModifier> statBases;
        public Texture2D uiIcon = BaseContent.BadTex;

        public override void ResolveReferences()
        {
            if (!iconPath.NullOrEmpty())
            {
                uiIcon = ContentFinder<Texture2D>.Get(iconPath, false) ?? BaseContent.BadTex;
            }
        }
    }

    public partial class StatDef : Def
    {
        public float defaultBaseValue = 1f;
        public float minValue;
        public float maxValue = 9999999f;
    }

    public partial class GeneDef : Def
    {
        public List<StatModifier> statOffsets;
        public List<StatModifier> statFactors;
        public List<AbilityDef> abilities;
    }

    public partial class XenotypeDef : Def
    {
        public bool inheritable;
        public List<GeneDef> genes = new List<GeneDef>();
    }

    public partial class ResearchProjectDef : Def
    {
        public float baseCost = 100f;

        public float ProgressReal => Find.ResearchManager?.GetProgress(this) ?? 0f;
        public bool IsFinished => ProgressReal >= baseCost;
    }

    public partial class FactionDef : Def
    {
        public bool isPlayer;
        public bool humanlikeFaction = true;
        public bool permanentEnemy;
        public PawnKindDef basicMemberKind;
    }

    public partial class IncidentCategoryDef : Def
    {
    }

    public partial class IncidentTargetTagDef : Def
    {
    }

    public partial class IncidentDef : Def
    {
        public Type workerClass = typeof(IncidentWorker);
        public IncidentCategoryDef category;
        public List<IncidentTargetTagDef> targetTags;
        public float baseChance;

        private IncidentWorker worker;

        public IncidentWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (IncidentWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public partial class StatModifier
    {
        public StatDef stat;
        public float value;

        public override string ToString()
        {
            return (stat?.defName ?? "null") + ": " + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static partial class StatUtility
    {
        public static float GetStatValueFromList(this List<StatModifier> modList, StatDef stat, float defaultValue)
        {
            if (modList != null)
            {
                foreach (StatModifier modifier in modList)
                {
                    if (modifier.stat == stat)
                    {
                        return modifier.value;
                    }
                }
            }
            return defaultValue;
        }

        public static bool StatListContains(this List<StatModifier> modList, StatDef stat)
        {
            return modList != null && modList.Exists(m => m.stat == stat);
        }
    }
}
