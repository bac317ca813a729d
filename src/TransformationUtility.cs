/*
 * Drives the transformation cycle of a bonded pawn. Transform checks eligibility, captures draft
 * state and genes, builds the transformation hediff, stashes the weapon, applies the form's
 * xenotype and abilities, and refreshes graphics. Revert undoes these changes, restores the draft
 * flags current at the time of the revert, and adds a cooldown hediff whose remaining ticks block
 * the next Transform. Hediff_TransformationState holds the state between the two calls, and its
 * Tick calls back here to regrant abilities and to revert.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace Belritec.Ben10
{
    public static class TransformationUtility
    {
        public static bool HasOmnitrixBond(this Pawn pawn)
        {
            return pawn?.health?.hediffSet?.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_OmnitrixBond) != null;
        }

        public static Hediff GetOmnitrixBond(Pawn pawn)
        {
            return pawn?.health?.hediffSet?.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_OmnitrixBond);
        }

        public static Hediff_TransformationState GetActiveTransformation(Pawn pawn)
        {
            return pawn?.health?.hediffSet?.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_TransformState) as Hediff_TransformationState;
        }

        public static bool IsTransformed(Pawn pawn)
        {
            return GetActiveTransformation(pawn) != null;
        }

        public static bool IsOnCooldown(Pawn pawn)
        {
            return GetCooldownTicksRemaining(pawn) > 0;
        }

        /// <summary>
        /// Copies the pawn's current draft and fire-at-will flags into the active transformation;
        /// it does nothing when there is none.
        /// </summary>
        public static void SyncStoredDraftState(Pawn pawn)
        {
            var transformation = GetActiveTransformation(pawn);
            if (transformation == null)
            {
                return;
            }

            transformation.SetStoredDraftState(GetDraftedState(pawn), GetFireAtWillState(pawn));
        }

        public static void ReapplyStoredDraftState(Pawn pawn)
        {
            ApplyStoredDraftState(pawn, GetActiveTransformation(pawn));
        }

        /// <summary>
        /// Only a living, conscious humanlike with a bond, no active transformation and no cooldown
        /// is eligible. With cooldowns disabled in settings, the last check always passes.
        /// </summary>
        public static bool CanTransform(Pawn pawn)
        {
            if (pawn == null || pawn.Dead || pawn.Downed || !pawn.RaceProps.Humanlike) return false;
            if (!HasOmnitrixBond(pawn)) return false;
            if (IsTransformed(pawn)) return false;
            if (IsOnCooldown(pawn)) return false;
            return true;
        }

        public static bool IsFormUnlocked(FormDef form)
        {
            return AlienXUtility.IsAvailable(form);
        }

        public static void Transform(Pawn pawn, FormDef form)
        {
            if (!CanTransform(pawn)) return;
            if (form == null) return;

            // Tracks whether the hediff was created; the flash and sound play only then.
            var attachedEffect = false;
            // Read before anything changes, so the same flags can be reapplied once the new form
            // is in place.
            var draftedWhileTransformed = GetDraftedState(pawn);
            var fireAtWillWhileTransformed = GetFireAtWillState(pawn);
            // Captured before the form's xenotype is applied, so Revert can put the original genes
            // back.
            var snapshot = Ben10GeneUtility.Capture(pawn);
            var transformation = HediffMaker.MakeHediff(Ben10DefOf.Belritec_Ben10_TransformState, pawn) as Hediff_TransformationState;
            if (transformation != null)
            {
                transformation.SetForm(form);
                transformation.SetGeneSnapshot(snapshot);
                transformation.SetStoredDraftState(draftedWhileTransformed, fireAtWillWhileTransformed);
                // If the weapon cannot go into the inventory, it is dropped instead and is not
                // re-equipped on revert.
                TryStashPrimaryWeapon(pawn, transformation);
                pawn.health.AddHediff(transformation);
                attachedEffect = true;
            }

            if (form.xenotype != null)
            {
                Ben10GeneUtility.ApplyXenotype(pawn, form.xenotype);
            }

            GrantAbilities(pawn, form);
            RefreshGraphics(pawn);
            // Reapplies the draft and fire-at-will flags read above.
            ApplyStoredDraftState(pawn, transformation);
            if (transformation != null && form.IsAlienXForm)
            {
                AlienXUtility.RefreshActiveTransformationState(pawn, transformation);
            }

            if (attachedEffect)
            {
                SpawnTransformFlash(pawn, form);
                Ben10SoundUtility.PlayTransform(pawn);
            }
        }

        /// <summary>
        /// timedOut only selects the sound; the hediff's Tick passes true when the time runs out.
        /// </summary>
        public static void Revert(Pawn pawn, bool timedOut = false)
        {
            var transformation = GetActiveTransformation(pawn);
            if (transformation == null) return;

            var form = transformation.ActiveForm;
            // Records draft changes made while transformed, so the flags restored at the end are
            // the pawn's current ones and not those from the moment of transforming.
            SyncStoredDraftState(pawn);
            var restoreDrafted = transformation.DraftedWhileTransformed;
            var restoreFireAtWill = transformation.FireAtWillWhileTransformed;
            if (form?.IsAlienXForm == true)
            {
                AlienXUtility.CleanupBeforeRevert(pawn, transformation);
            }

            if (form != null)
            {
                // Any merge involving the pawn is ended before its abilities are taken away.
                if (Ben10GameComponent.TryGetCurrent(out var component))
                {
                    component.EndActiveMerge(pawn, true);
                }

                RemoveAbilities(pawn, form);
            }

            Ben10GeneUtility.Restore(pawn, transformation.GeneSnapshot);
            // A weapon that was destroyed or has left the inventory is simply not re-equipped.
            transformation.TryRestoreStashedPrimary();
            pawn.health.RemoveHediff(transformation);
            // Any existing cooldown is removed first, so only one cooldown hediff is present.
            var cooldown = pawn.health.hediffSet.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_TransformCooldown);
            if (cooldown != null)
            {
                pawn.health.RemoveHediff(cooldown);
            }

            // Alien X always uses the fixed cooldown. Other forms use the settings value, then the
            // form's own value, then 0. A result of 0 or less adds no cooldown hediff, so the pawn
            // can transform again at once.
            var cooldownTicks = form?.IsAlienXForm == true ? AlienXUtility.FixedCooldownTicks : Ben10Mod.Settings?.GetTransformCooldownTicks(form) ?? form?.cooldownTicks ?? 0;
            if (cooldownTicks > 0)
            {
                var cooldownHediff = HediffMaker.MakeHediff(Ben10DefOf.Belritec_Ben10_TransformCooldown, pawn);
                pawn.health.AddHediff(cooldownHediff);
                // GetCooldownTicksRemaining reads this same field, so the comp's countdown is the
                // cooldown.
                var comp = cooldownHediff.TryGetComp<HediffComp_Disappears>();
                if (comp != null)
                {
                    comp.ticksToDisappear = cooldownTicks;
                }
            }

            RefreshGraphics(pawn);
            // Applied after the graphics refresh, using the flags synced at the start of the
            // revert.
            ApplyDraftState(pawn, restoreDrafted, restoreFireAtWill);

            if (timedOut)
            {
                Ben10SoundUtility.PlayOutOfTime(pawn);
            }
            else
            {
                Ben10SoundUtility.PlayChange(pawn);
            }
        }

        /// <summary>
        /// Called on transform and every 120 ticks from the hediff, so it adds only abilities the
        /// pawn lacks. Unknown ability names are skipped silently.
        /// </summary>
        public static void GrantAbilities(Pawn pawn, FormDef form)
        {
            if (pawn.abilities == null || form.abilities == null) return;
            // For Diamondhead, the crystal wall ability is stripped before the form's list is
            // granted.
            PruneSpecialCaseAbilities(pawn, form);

            foreach (var defName in form.abilities)
            {
                var abilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(defName);
                if (abilityDef == null) continue;

                if (!pawn.abilities.AllAbilitiesForReading.Any(a => a.def == abilityDef))
                {
                    pawn.abilities.GainAbility(abilityDef);
                }
            }
        }

        /// <summary>
        /// Removes each of the form's abilities that the pawn holds, then applies the same
        /// Diamondhead pruning.
        /// </summary>
        public static void RemoveAbilities(Pawn pawn, FormDef form)
        {
            if (pawn.abilities == null || form.abilities == null) return;

            foreach (var defName in form.abilities)
            {
                var abilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(defName);
                if (abilityDef == null) continue;

                var existing = pawn.abilities.AllAbilitiesForReading.FirstOrDefault(a => a.def == abilityDef);
                if (existing != null)
                {
                    pawn.abilities.RemoveAbility(abilityDef);
                }
            }

            PruneSpecialCaseAbilities(pawn, form);
        }

        public static void RefreshGraphics(Pawn pawn)
        {
            if (pawn?.Drawer?.renderer?.renderTree != null)
            {
                pawn.Drawer.renderer.SetAllGraphicsDirty();
            }
        }

        /// <summary>
        /// An unbonded pawn gets an empty list. Otherwise the result is every unlocked form sorted
        /// by uiOrder, with ties keeping database order because OrderBy is stable.
        /// </summary>
        public static List<FormDef> GetAvailableForms(Pawn pawn)
        {
            if (!HasOmnitrixBond(pawn))
            {
                return new List<FormDef>();
            }

            return DefDatabase<FormDef>.AllDefsListForReading
                .Where(f => IsFormUnlocked(f))
                .OrderBy(f => f.uiOrder)
                .ToList();
        }

        /// <summary>
        /// Returns 0 when cooldowns are disabled, when there is no cooldown hediff, or when that
        /// hediff lacks a disappear comp; otherwise returns the comp's remaining ticks.
        /// </summary>
        public static int GetCooldownTicksRemaining(Pawn pawn)
        {
            if (Ben10Mod.Settings?.IsTransformationCooldownDisabled == true)
            {
                return 0;
            }

            var cd = pawn?.health?.hediffSet?.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_TransformCooldown);
            if (cd == null) return 0;
            var comp = cd.TryGetComp<HediffComp_Disappears>();
            if (comp == null) return 0;
            return comp.ticksToDisappear;
        }

        /// <summary>
        /// Moves the primary weapon into the inventory and records it on the transformation. If the
        /// transfer fails, the weapon is dropped at the pawn's position and not recorded, so Revert
        /// will not re-equip it.
        /// </summary>
        private static void TryStashPrimaryWeapon(Pawn pawn, Hediff_TransformationState transformation)
        {
            var primary = pawn.equipment?.Primary;
            if (primary == null || transformation == null)
            {
                return;
            }

            if (pawn.inventory?.innerContainer != null && pawn.equipment.TryTransferEquipmentToContainer(primary, pawn.inventory.innerContainer))
            {
                transformation.StashPrimaryWeapon(primary);
                return;
            }

            pawn.equipment.TryDropEquipment(primary, out _, pawn.PositionHeld, false);
        }

        private static void SpawnTransformFlash(Pawn pawn, FormDef form)
        {
            if (pawn?.MapHeld == null || !pawn.Spawned)
            {
                return;
            }

            var settings = Ben10Mod.Settings;
            // Uses the settings scale when settings exist, else the form's drawScale, else 1.
            float scale = (settings != null ? settings.GetFormDrawScale(form) : form?.drawScale) ?? 1f;
            // Example: a scale of 1 gives 2.4; a scale of 0.5 gives 1.2, which is raised to the
            // 1.8 floor.
            float flashScale = Mathf.Max(1.8f, scale * 2.4f);

            FleckMaker.Static(pawn.PositionHeld, pawn.MapHeld, Ben10DefOf.Belritec_Ben10_TransformFlash, flashScale);
        }

        /// <summary>
        /// Acts only for Diamondhead, removing the crystal wall ability if the pawn holds it.
        /// </summary>
        private static void PruneSpecialCaseAbilities(Pawn pawn, FormDef form)
        {
            if (pawn?.abilities == null || form != Ben10DefOf.Belritec_Form_Diamondhead)
            {
                return;
            }

            var crystalWall = pawn.abilities.AllAbilitiesForReading.FirstOrDefault(ability => ability.def == Ben10DefOf.Belritec_Ability_CrystalWall);
            if (crystalWall != null)
            {
                pawn.abilities.RemoveAbility(Ben10DefOf.Belritec_Ability_CrystalWall);
            }
        }

        private static bool GetDraftedState(Pawn pawn)
        {
            return pawn?.drafter?.Drafted == true;
        }

        private static bool GetFireAtWillState(Pawn pawn)
        {
            // A pawn without a drafter counts as fire-at-will, matching the hediff's default.
            return pawn?.drafter?.FireAtWill != false;
        }

        private static void ApplyStoredDraftState(Pawn pawn, Hediff_TransformationState transformation)
        {
            if (pawn?.drafter == null || transformation == null)
            {
                return;
            }

            ApplyDraftState(pawn, transformation.DraftedWhileTransformed, transformation.FireAtWillWhileTransformed);
        }

        /// <summary>
        /// Does nothing for a pawn without a drafter; Drafted is set before FireAtWill.
        /// </summary>
        private static void ApplyDraftState(Pawn pawn, bool drafted, bool fireAtWill)
        {
            if (pawn?.drafter == null)
            {
                return;
            }

            pawn.drafter.Drafted = drafted;
            pawn.drafter.FireAtWill = fireAtWill;
        }
    }
}
