/*
 * Records and rebuilds a pawn's Biotech genetic state around a transformation. Capture stores gene
 * defNames, the xenotype defName, the custom xenotype name and the hybrid flag in a saveable
 * snapshot. ApplyXenotype swaps in a form's xenotype, and Restore rebuilds xenogenes, endogenes,
 * the xenotype, its custom name and the hybrid flag from the snapshot by looking up defNames, so
 * names whose defs no longer exist are skipped. Private tracker members are found by reflection
 * once at type load, and each use tolerates a member that was not found. Each successful change
 * ends in FinalizeGeneChange, so needs, skin colour and graphics catch up with the new genes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Belritec.Ben10
{
    /// <summary>
    /// The snapshot holds genes and xenotype by name so it can be saved and loaded. Capture sets
    /// valid to true, and Restore refuses any snapshot where it is false, including a default one.
    /// </summary>
    public sealed class TransformationGeneSnapshot : IExposable
    {
        public List<string> endogeneDefNames = new List<string>();
        public List<string> xenogeneDefNames = new List<string>();
        public string xenotypeDefName;
        public string xenotypeName;
        public bool hybrid;
        public bool valid;

        public void ExposeData()
        {
            Scribe_Collections.Look(ref endogeneDefNames, "endogeneDefNames", LookMode.Value);
            Scribe_Collections.Look(ref xenogeneDefNames, "xenogeneDefNames", LookMode.Value);
            Scribe_Values.Look(ref xenotypeDefName, "xenotypeDefName");
            Scribe_Values.Look(ref xenotypeName, "xenotypeName");
            Scribe_Values.Look(ref hybrid, "hybrid", false);
            Scribe_Values.Look(ref valid, "valid", false);

            // A save without these nodes loads the lists as null. Empty lists keep later
            // enumeration from throwing.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (endogeneDefNames == null) endogeneDefNames = new List<string>();
                if (xenogeneDefNames == null) xenogeneDefNames = new List<string>();
            }
        }
    }

    internal static class Ben10GeneUtility
    {
        /// <summary>
        /// AccessTools returns null for a member it cannot find. Every use below checks for that
        /// before reading, writing or invoking.
        /// </summary>
        private static readonly FieldInfo GeneTrackerXenotypeField = AccessTools.Field(typeof(Pawn_GeneTracker), "xenotype");
        private static readonly FieldInfo GeneTrackerXenotypeNameField = AccessTools.Field(typeof(Pawn_GeneTracker), "xenotypeName");
        private static readonly FieldInfo GeneTrackerIconField = AccessTools.Field(typeof(Pawn_GeneTracker), "iconDef");
        private static readonly FieldInfo GeneTrackerHybridField = AccessTools.Field(typeof(Pawn_GeneTracker), "hybrid");
        private static readonly FieldInfo GeneTrackerCustomXenoField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedCustomXenotype");
        private static readonly FieldInfo GeneTrackerHasCustomXenoField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedHasCustomXenotype");
        private static readonly FieldInfo GeneTrackerCachedGenesField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedGenes");
        private static readonly FieldInfo GeneTrackerCachedDamageField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedDamageFactors");
        private static readonly FieldInfo GeneTrackerCachedAddictionField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedAddictionChanceFactors");
        private static readonly FieldInfo GeneTrackerCachedEnabledNeedsField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedEnabledNeeds");
        private static readonly FieldInfo GeneTrackerCachedDisabledNeedsField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedDisabledNeeds");
        private static readonly FieldInfo GeneTrackerCachedGenesAffectAgeField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedGenesAffectAge");
        private static readonly FieldInfo GeneTrackerCachedTattoosField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedTattoosVisible");
        private static readonly FieldInfo GeneTrackerCachedWaterCostField = AccessTools.Field(typeof(Pawn_GeneTracker), "cachedWaterCellCost");
        private static readonly FieldInfo GeneTrackerHasCachedWaterField = AccessTools.Field(typeof(Pawn_GeneTracker), "hasCachedWaterCost");
        private static readonly MethodInfo GeneTrackerRecacheNeedsMethod = AccessTools.Method(typeof(Pawn_GeneTracker), "RecacheNeeds");
        private static readonly MethodInfo GeneTrackerEnsureSkinColorMethod = AccessTools.Method(typeof(Pawn_GeneTracker), "EnsureCorrectSkinColorOverride");

        /// <summary>
        /// Genes exist only with Biotech active and a gene tracker on the pawn, and every public
        /// entry point checks this first.
        /// </summary>
        public static bool CanUseXenotypes(Pawn pawn)
        {
            return ModsConfig.BiotechActive && pawn?.genes != null;
        }

        public static TransformationGeneSnapshot Capture(Pawn pawn)
        {
            // Returns null rather than an invalid snapshot when genes are unavailable.
            if (!CanUseXenotypes(pawn))
            {
                return null;
            }

            Pawn_GeneTracker tracker = pawn.genes;
            // Keeps only defNames, not Gene objects, and drops empty names. The xenotype is read
            // from the private field, so if that field is missing, xenotypeDefName stays null.
            return new TransformationGeneSnapshot
            {
                endogeneDefNames = tracker.Endogenes.Select(gene => gene.def.defName).Where(defName => !defName.NullOrEmpty()).ToList(),
                xenogeneDefNames = tracker.Xenogenes.Select(gene => gene.def.defName).Where(defName => !defName.NullOrEmpty()).ToList(),
                xenotypeDefName = (GeneTrackerXenotypeField?.GetValue(tracker) as XenotypeDef)?.defName,
                xenotypeName = GetTrackedXenotypeName(tracker),
                hybrid = GetBoolFieldValue(GeneTrackerHybridField, tracker),
                valid = true
            };
        }

        public static bool ApplyXenotype(Pawn pawn, XenotypeDef xenotype)
        {
            if (!CanUseXenotypes(pawn) || xenotype == null)
            {
                return false;
            }

            Pawn_GeneTracker tracker = pawn.genes;
            // Existing xenogenes are cleared before the new xenotype is set; endogenes are left as
            // they are.
            if (tracker.Xenogenes.Any())
            {
                tracker.ClearXenogenes();
            }

            tracker.SetXenotype(xenotype);
            FinalizeGeneChange(pawn);
            return true;
        }

        public static bool Restore(Pawn pawn, TransformationGeneSnapshot snapshot)
        {
            // Returns false and changes nothing for a pawn without genes or for a null or invalid
            // snapshot.
            if (!CanUseXenotypes(pawn) || snapshot == null || !snapshot.valid)
            {
                return false;
            }

            Pawn_GeneTracker tracker = pawn.genes;
            tracker.ClearXenogenes();
            RestoreGenes(tracker, snapshot.xenogeneDefNames, true);

            // A xenotype defName that no longer resolves falls back to the Baseliner def. If that
            // is missing too, the tracker's xenotype is not changed.
            XenotypeDef xenotype = null;
            if (!snapshot.xenotypeDefName.NullOrEmpty())
            {
                xenotype = DefDatabase<XenotypeDef>.GetNamedSilentFail(snapshot.xenotypeDefName);
            }

            xenotype ??= DefDatabase<XenotypeDef>.GetNamedSilentFail("Baseliner");
            if (xenotype != null)
            {
                tracker.SetXenotype(xenotype);
            }

            // Any xenogenes present after the xenotype is set are cleared and the snapshot's list
            // is added again, so the pawn ends with the snapshot's resolvable xenogenes.
            if (tracker.Xenogenes.Any())
            {
                tracker.ClearXenogenes();
            }

            RestoreGenes(tracker, snapshot.xenogeneDefNames, true);
            // Endogenes are rebuilt from the snapshot too, so those an inheritable form xenotype
            // added are gone, and the custom xenotype name and hybrid flag are put back.
            foreach (Gene gene in tracker.Endogenes.ToList())
            {
                tracker.RemoveGene(gene);
            }

            RestoreGenes(tracker, snapshot.endogeneDefNames, false);
            RestoreTrackerState(tracker, tracker.Xenotype, snapshot.xenotypeName, snapshot.hybrid);
            FinalizeGeneChange(pawn);
            return true;
        }

        /// <summary>
        /// Adds each gene whose defName resolves, skipping empty names and unknown defs; the flag
        /// picks xenogene or endogene.
        /// </summary>
        private static void RestoreGenes(Pawn_GeneTracker tracker, IEnumerable<string> defNames, bool xenogene)
        {
            if (tracker == null || defNames == null)
            {
                return;
            }

            foreach (string defName in defNames.Where(name => !name.NullOrEmpty()))
            {
                GeneDef geneDef = DefDatabase<GeneDef>.GetNamedSilentFail(defName);
                if (geneDef != null)
                {
                    tracker.AddGene(geneDef, xenogene);
                }
            }
        }

        private static void RestoreTrackerState(Pawn_GeneTracker tracker, XenotypeDef xenotype, string xenotypeName, bool hybrid)
        {
            if (tracker == null)
            {
                return;
            }

            GeneTrackerXenotypeField?.SetValue(tracker, xenotype);
            SetTrackedXenotypeName(tracker, xenotypeName);
            SetNullableFieldValue(GeneTrackerIconField, tracker, null);
            SetBoolFieldValue(GeneTrackerHybridField, tracker, hybrid);
            SetNullableFieldValue(GeneTrackerCustomXenoField, tracker, null);
            SetNullableFieldValue(GeneTrackerHasCustomXenoField, tracker, null);
            ResetTrackerCaches(tracker);
        }

        /// <summary>
        /// Calls the tracker's private RecacheNeeds and EnsureCorrectSkinColorOverride, then syncs
        /// needs and marks render graphics and the portrait dirty so the change shows on the next
        /// draw. Any step whose method or component is missing is skipped.
        /// </summary>
        private static void FinalizeGeneChange(Pawn pawn)
        {
            if (pawn?.genes == null)
            {
                return;
            }

            GeneTrackerRecacheNeedsMethod?.Invoke(pawn.genes, null);
            GeneTrackerEnsureSkinColorMethod?.Invoke(pawn.genes, null);
            pawn.needs?.AddOrRemoveNeedsAsAppropriate();
            pawn.Drawer?.renderer?.SetAllGraphicsDirty();
            PortraitsCache.SetDirty(pawn);
        }

        private static void ResetTrackerCaches(Pawn_GeneTracker tracker)
        {
            SetNullableFieldValue(GeneTrackerCachedGenesField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedDamageField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedAddictionField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedEnabledNeedsField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedDisabledNeedsField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedGenesAffectAgeField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedTattoosField, tracker, null);
            SetNullableFieldValue(GeneTrackerCachedWaterCostField, tracker, null);
            SetBoolFieldValue(GeneTrackerHasCachedWaterField, tracker, false);
        }

        /// <summary>
        /// Returns null rather than throwing when the field is missing or reading it fails.
        /// </summary>
        private static string GetTrackedXenotypeName(Pawn_GeneTracker tracker)
        {
            if (GeneTrackerXenotypeNameField == null || tracker == null)
            {
                return null;
            }

            try
            {
                return GeneTrackerXenotypeNameField.GetValue(tracker) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes only when the field exists and is a string; a field of any other type is left
        /// alone.
        /// </summary>
        private static void SetTrackedXenotypeName(Pawn_GeneTracker tracker, string value)
        {
            if (GeneTrackerXenotypeNameField == null || tracker == null || GeneTrackerXenotypeNameField.FieldType != typeof(string))
            {
                return;
            }

            GeneTrackerXenotypeNameField.SetValue(tracker, value);
        }

        /// <summary>
        /// A missing or non-bool field reads as false, so Capture then records hybrid as false.
        /// </summary>
        private static bool GetBoolFieldValue(FieldInfo field, object target)
        {
            if (field == null || target == null || field.FieldType != typeof(bool))
            {
                return false;
            }

            return (bool)field.GetValue(target);
        }

        private static void SetBoolFieldValue(FieldInfo field, object target, bool value)
        {
            if (field == null || target == null || field.FieldType != typeof(bool))
            {
                return;
            }

            field.SetValue(target, value);
        }

        /// <summary>
        /// Null is never written to a non-nullable value-type field, so such a field keeps its
        /// current value. Reference fields and Nullable fields are set to null.
        /// </summary>
        private static void SetNullableFieldValue(FieldInfo field, object target, object value)
        {
            if (field == null || target == null)
            {
                return;
            }

            if (value == null && field.FieldType.IsValueType && System.Nullable.GetUnderlyingType(field.FieldType) == null)
            {
                return;
            }

            field.SetValue(target, value);
        }
    }
}
