// Stand-in for RimWorld: pawn health with hediffs and their comps, injuries, downing and death, and genes and xenotypes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// A health condition on a pawn.
    /// </summary>
    public partial class Hediff : IExposable, ILoadReferenceable
    {
        private static int nextLoadId;

        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        public int loadID = -1;
        protected float severityInt;

        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = Mathf.Clamp(value, def.minSeverity, def.maxSeverity);
        }

        public virtual string Label => def.label ?? def.defName;
        public string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelInBrackets => null;
        public virtual bool ShouldRemove => Severity <= 0f;

        public virtual void PostMake()
        {
            loadID = nextLoadId++;
            Severity = def.initialSeverity;
        }

        public virtual void Tick()
        {
            ageTicks++;
        }

        public virtual void PostAdd(DamageInfo? dinfo)
        {
        }

        public virtual void PostRemoved()
        {
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID", -1);
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severityInt, "severity");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                nextLoadId = Math.Max(nextLoadId, loadID + 1);
            }
        }

        public string GetUniqueLoadID()
        {
            return "Hediff_" + loadID;
        }

        public override string ToString()
        {
            string brackets = LabelInBrackets;
            return LabelCap + (brackets.NullOrEmpty() ? "" : " (" + brackets + ")");
        }
    }

    /// <summary>
    /// An injury: its severity is the damage it took; it heals slowly.
    /// </summary>
    public partial class Hediff_Injury : Hediff
    {
        public void Heal(float amount)
        {
            Severity -= amount;
            pawn.health.Notify_HediffChanged(this);
        }

        public override string LabelInBrackets => Severity.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        public override void Tick()
        {
            base.Tick();
            if (ageTicks % 600 == 0)
            {
                Severity -= 1f;
            }
        }
    }

    public partial class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public void InitializeComps()
        {
            comps = new List<HediffComp>();
            foreach (HediffCompProperties props in def.comps ?? new List<HediffCompProperties>())
            {
                var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void PostMake()
        {
            InitializeComps();
            base.PostMake();
            foreach (HediffComp comp in comps)
            {
                comp.CompPostMake();
            }
        }

        public override string LabelInBrackets
        {
            get
            {
                string text = string.Join(", ", comps.Select(c => c.CompLabelInBracketsExtra).Where(s => !s.NullOrEmpty()));
                return text.NullOrEmpty() ? base.LabelInBrackets : text;
            }
        }

        public override bool ShouldRemove => comps.Any(c => c.CompShouldRemove) || base.ShouldRemove;

        public override void Tick()
        {
            base.Tick();
            float severityAdjustment = 0f;
            foreach (HediffComp comp in comps.ToList())
            {
                comp.CompPostTick(ref severityAdjustment);
            }
            if (severityAdjustment != 0f)
            {
                Severity += severityAdjustment;
            }
        }

        public override void PostAdd(DamageInfo? dinfo)
        {
            base.PostAdd(dinfo);
            foreach (HediffComp comp in comps)
            {
                comp.CompPostPostAdd(dinfo);
            }
        }

        public override void PostRemoved()
        {
            base.PostRemoved();
            foreach (HediffComp comp in comps)
            {
                comp.CompPostPostRemoved();
            }
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            return comps.SelectMany(c => c.CompGetGizmos() ?? Enumerable.Empty<Gizmo>()).ToList();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }
            foreach (HediffComp comp in comps)
            {
                comp.CompExposeData();
            }
        }
    }

    public partial class HediffCompProperties
    {
        public Type compClass;
    }

    public partial class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public Pawn Pawn => parent.pawn;
        public HediffDef Def => parent.def;

        public virtual string CompLabelInBracketsExtra => null;
        public virtual bool CompShouldRemove => false;

        public virtual void CompPostMake()
        {
        }

        public virtual void CompPostTick(ref float severityAdjustment)
        {
        }

        public virtual void CompPostPostAdd(DamageInfo? dinfo)
        {
        }

        public virtual void CompPostPostRemoved()
        {
        }

        public virtual IEnumerable<Gizmo> CompGetGizmos()
        {
            return null;
        }

        public virtual void CompExposeData()
        {
        }
    }

    public partial class HediffCompProperties_Disappears : HediffCompProperties
    {
        public IntRange disappearsAfterTicks = new IntRange(600, 600);

        public HediffCompProperties_Disappears()
        {
            compClass = typeof(HediffComp_Disappears);
        }
    }

    /// <summary>
    /// Counts down and removes its hediff when the time is up.
    /// </summary>
    public partial class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;

        public override bool CompShouldRemove => ticksToDisappear <= 0;
        public override string CompLabelInBracketsExtra => (ticksToDisappear / 60) + "s";

        public override void CompPostMake()
        {
            ticksToDisappear = ((HediffCompProperties_Disappears)props).disappearsAfterTicks.RandomInRange;
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            ticksToDisappear--;
        }

        public override void CompExposeData()
        {
            Scribe_Values.Look(ref ticksToDisappear, "ticksToDisappear");
        }
    }

    public static partial class HediffMaker
    {
        /// <summary>
        /// This stub ignores partRecord, so the hediff gets no body part. RimWorld's HediffMaker
        /// sets the hediff's part from this argument.
        /// </summary>
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.PostMake();
            return hediff;
        }
    }

    public static partial class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hd) where T : HediffComp
        {
            return (hd as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
        }
    }

    public partial class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// This stub ignores mustBeVisible, so hidden hediffs are returned too. RimWorld skips
        /// hediffs that are not visible when the flag is true.
        /// </summary>
        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);

        /// <summary>
        /// The set keeps no cache in the stand-in; its sums are read fresh each time.
        /// </summary>
        public void DirtyCache()
        {
        }

        public float TotalInjurySeverity => hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);
    }

    /// <summary>
    /// A pawn's hediffs. Injuries add up against the pawn's health: past a share of it the pawn is downed,
    /// past all of it the pawn dies.
    /// </summary>
    public partial class Pawn_HealthTracker : IExposable
    {
        /// <summary>
        /// The stub downs a pawn once its summed injury severity reaches 60% of MaxHealth (100 ×
        /// health scale × body size, so 60 when both are 1), and kills it once the sum reaches all
        /// of MaxHealth. RimWorld downs a pawn from its capacities, such as consciousness and
        /// moving, and kills it through vital part loss or blood loss, not through a single total.
        /// </summary>
        private const float DownedShare = 0.6f;

        private Pawn pawn;
        public HediffSet hediffSet;
        private PawnHealthState healthState = PawnHealthState.Mobile;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
        }

        public bool Dead => healthState == PawnHealthState.Dead;
        public bool Downed => healthState == PawnHealthState.Down;
        public float MaxHealth => 100f * pawn.RaceProps.baseHealthScale * pawn.RaceProps.baseBodySize;

        /// <summary>
        /// This stub ignores part and result, so every hediff joins the set with no body part.
        /// RimWorld attaches the hediff to the given part.
        /// </summary>
        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
            CheckForStateChange(dinfo, hediff);
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (hediffSet.hediffs.Remove(hediff))
            {
                hediff.PostRemoved();
                CheckForStateChange(null, null);
            }
        }

        /// <summary>
        /// Damage after the pawn's incoming damage factor becomes an injury of the damage def's kind.
        /// </summary>
        public float AddInjury(DamageInfo dinfo)
        {
            if (Dead || !dinfo.Def.harmsHealth || dinfo.Def.hediff == null)
            {
                return 0f;
            }
            float amount = dinfo.Amount * pawn.GetStatValue(StatDefOf.IncomingDamageFactor);
            if (amount <= 0f)
            {
                return 0f;
            }
            Hediff injury = HediffMaker.MakeHediff(dinfo.Def.hediff, pawn);
            injury.Severity = amount;
            StandInHost.Print(pawn.LabelShortCap + " takes " + amount.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + dinfo.Def.label + " damage" + (dinfo.Instigator != null ? " from " + dinfo.Instigator.LabelShort : "") + ".");
            AddHediff(injury, null, dinfo);
            return amount;
        }

        public void Notify_HediffChanged(Hediff hediff)
        {
            CheckForStateChange(null, hediff);
        }

        public void CheckForStateChange(DamageInfo? dinfo, Hediff hediff)
        {
            if (Dead)
            {
                return;
            }
            if (ShouldBeDead())
            {
                pawn.Kill(dinfo, hediff);
                return;
            }
            bool shouldBeDowned = hediffSet.TotalInjurySeverity >= MaxHealth * DownedShare;
            if (shouldBeDowned && !Downed)
            {
                MakeDowned(dinfo, hediff);
            }
            else if (!shouldBeDowned && Downed)
            {
                healthState = PawnHealthState.Mobile;
                StandInHost.Print(pawn.LabelShortCap + " is no longer downed.");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShouldBeDead()
        {
            return hediffSet.TotalInjurySeverity >= MaxHealth;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MakeDowned(DamageInfo? dinfo, Hediff hediff)
        {
            healthState = PawnHealthState.Down;
            pawn.jobs?.StopAll();
            pawn.pather?.StopDead();
            if (pawn.drafter != null)
            {
                pawn.drafter.Drafted = false;
            }
            StandInHost.Print(pawn.LabelShortCap + " is downed.");
        }

        public void SetDead()
        {
            healthState = PawnHealthState.Dead;
        }

        /// <summary>
        /// Brings a dead pawn back with its injuries healed.
        /// </summary>
        public void Notify_Resurrected()
        {
            hediffSet.hediffs.RemoveAll(h => h is Hediff_Injury);
            healthState = PawnHealthState.Mobile;
        }

        public void HealthTick()
        {
            if (Dead)
            {
                return;
            }
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                if (!hediffSet.hediffs.Contains(hediff))
                {
                    continue;
                }
                hediff.Tick();
                if (hediff.ShouldRemove && hediffSet.hediffs.Contains(hediff))
                {
                    RemoveHediff(hediff);
                }
                if (Dead)
                {
                    return;
                }
            }
        }

        public IEnumerable<Gizmo> GetGizmos()
        {
            return hediffSet.hediffs.ToList().SelectMany(h => h.GetGizmos());
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref healthState, "healthState", PawnHealthState.Mobile);
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                hediffSet.hediffs ??= new List<Hediff>();
                foreach (Hediff hediff in hediffSet.hediffs)
                {
                    hediff.pawn = pawn;
                }
            }
        }
    }

    public enum PawnHealthState { Dead, Down, Mobile }

    /// <summary>
    /// The stat offsets and factors that a pawn's active genes carry.
    /// </summary>
    public partial class Pawn
    {
        public float ApplyGeneStats(StatDef stat, float value)
        {
            if (genes == null)
            {
                return value;
            }
            foreach (Gene gene in genes.GenesListForReading)
            {
                value += gene.def.statOffsets.GetStatValueFromList(stat, 0f);
            }
            foreach (Gene gene in genes.GenesListForReading)
            {
                value *= gene.def.statFactors.GetStatValueFromList(stat, 1f);
            }
            return value;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public partial class Gene : IExposable
    {
        public GeneDef def;
        public Pawn pawn;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
        }
    }

    public partial class XenotypeIconDef : Def
    {
    }

    public partial class CustomXenotype
    {
    }

    /// <summary>
    /// A pawn's genes (inherited endogenes and implanted xenogenes) and its xenotype.
    /// </summary>
    public partial class Pawn_GeneTracker : IExposable
    {
        public Pawn pawn;
        private List<Gene> endogenes = new List<Gene>();
        private List<Gene> xenogenes = new List<Gene>();
        private XenotypeDef xenotype;
        private string xenotypeName;
        private XenotypeIconDef iconDef;
        private bool hybrid;
        private CustomXenotype cachedCustomXenotype;
        private bool? cachedHasCustomXenotype;
        private List<Gene> cachedGenes;
        private List<StatModifier> cachedDamageFactors;
        private List<StatModifier> cachedAddictionChanceFactors;
        private List<string> cachedEnabledNeeds;
        private List<string> cachedDisabledNeeds;
        private bool? cachedGenesAffectAge;
        private bool? cachedTattoosVisible;
        private int? cachedWaterCellCost;
        private bool hasCachedWaterCost;

        public Pawn_GeneTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public List<Gene> Endogenes => endogenes;
        public List<Gene> Xenogenes => xenogenes;
        public XenotypeDef Xenotype => xenotype;
        public List<Gene> GenesListForReading => cachedGenes ??= endogenes.Concat(xenogenes).ToList();

        public void SetXenotype(XenotypeDef newXenotype)
        {
            xenotype = newXenotype;
            xenotypeName = null;
            foreach (GeneDef geneDef in newXenotype.genes)
            {
                AddGene(geneDef, !newXenotype.inheritable);
            }
        }

        public Gene AddGene(GeneDef geneDef, bool xenogene)
        {
            var gene = new Gene { def = geneDef, pawn = pawn };
            (xenogene ? xenogenes : endogenes).Add(gene);
            Notify_GenesChanged(geneDef);
            return gene;
        }

        public void RemoveGene(Gene gene)
        {
            endogenes.Remove(gene);
            xenogenes.Remove(gene);
            Notify_GenesChanged(gene.def);
        }

        public void ClearXenogenes()
        {
            xenogenes.Clear();
            Notify_GenesChanged(null);
        }

        private void Notify_GenesChanged(GeneDef addedOrRemovedGene)
        {
            cachedGenes = null;
            cachedDamageFactors = null;
            hasCachedWaterCost = false;
            pawn.health?.CheckForStateChange(null, null);
        }

        private void RecacheNeeds()
        {
            cachedEnabledNeeds = null;
            cachedDisabledNeeds = null;
        }

        private void EnsureCorrectSkinColorOverride()
        {
            pawn.Drawer.renderer.SetAllGraphicsDirty();
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref endogenes, "endogenes", LookMode.Deep);
            Scribe_Collections.Look(ref xenogenes, "xenogenes", LookMode.Deep);
            Scribe_Defs.Look(ref xenotype, "xenotype");
            Scribe_Values.Look(ref xenotypeName, "xenotypeName");
            Scribe_Values.Look(ref hybrid, "hybrid");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                endogenes ??= new List<Gene>();
                xenogenes ??= new List<Gene>();
                foreach (Gene gene in endogenes.Concat(xenogenes))
                {
                    gene.pawn = pawn;
                }
                cachedGenes = null;
            }
        }
    }
}
