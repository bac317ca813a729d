/*
 * Tracks one colonist's active alien form as a health condition: the form, when it ends, a crystal
 * wall cooldown, the draft flags to reapply, and the weapon and gene snapshot to restore.
 * TransformationUtility.Transform fills it through SetForm, SetGeneSnapshot, SetStoredDraftState
 * and the weapon stash before adding it to the pawn, and Revert reads those values back before
 * removing it. Tick regrants abilities, ends the form when its end tick passes and reverts on
 * downing, while ExposeData saves all of it so a loaded game resumes mid-transformation.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    public class Hediff_TransformationState : HediffWithComps
    {
        private FormDef activeForm;
        /// <summary>
        /// Absolute game tick at which the form ends; -1 marks an unlimited form.
        /// </summary>
        private int transformEndTick;
        /// <summary>
        /// Full length in ticks, kept so TimeRemainingFraction can divide by it.
        /// </summary>
        private int transformDurationTicks;
        private int crystalWallCooldownUntilTick;
        private bool draftedWhileTransformed;
        private bool fireAtWillWhileTransformed = true;
        private bool timeStopActive;
        private bool createModeActive;
        /// <summary>
        /// Weapon moved into the pawn's inventory on transform; only a reference is held here, and
        /// the item itself stays in the inventory container.
        /// </summary>
        private ThingWithComps stashedPrimaryWeapon;
        private TransformationGeneSnapshot geneSnapshot;

        public FormDef ActiveForm => activeForm;
        public ThingWithComps StashedPrimaryWeapon => stashedPrimaryWeapon;
        public TransformationGeneSnapshot GeneSnapshot => geneSnapshot;
        public bool DraftedWhileTransformed => draftedWhileTransformed;
        public bool FireAtWillWhileTransformed => fireAtWillWhileTransformed;
        /// <summary>
        /// Either field being negative counts as unlimited.
        /// </summary>
        public bool IsDurationInfinite => transformEndTick < 0 || transformDurationTicks < 0;
        public bool TimeStopActive { get => timeStopActive; set => timeStopActive = value; }
        public bool CreateModeActive { get => createModeActive; set => createModeActive = value; }

        /// <summary>
        /// Starting a form clears both ability modes and resets the timer. Alien X and any negative
        /// configured duration become unlimited; other durations run for at least one tick, so a
        /// configured 0 still ends on the next tick.
        /// </summary>
        public void SetForm(FormDef form)
        {
            activeForm = form;
            timeStopActive = false;
            createModeActive = false;
            if (form?.IsAlienXForm == true)
            {
                transformDurationTicks = -1;
                transformEndTick = -1;
            }
            else
            {
                // Mod settings, when present, supply the duration instead of the def.
                var durationTicks = Ben10Mod.Settings?.GetTransformDurationTicks(form) ?? form.transformDurationTicks;
                if (durationTicks < 0)
                {
                    transformDurationTicks = -1;
                    transformEndTick = -1;
                }
                else
                {
                    // Example: a duration of 1200 set at tick 5000 ends the form at tick 6200.
                    transformDurationTicks = Mathf.Max(1, durationTicks);
                    transformEndTick = Find.TickManager.TicksGame + transformDurationTicks;
                }
            }
        }

        public void SetGeneSnapshot(TransformationGeneSnapshot snapshot)
        {
            geneSnapshot = snapshot;
        }

        public void StashPrimaryWeapon(ThingWithComps equipment)
        {
            stashedPrimaryWeapon = equipment;
        }

        public void SetStoredDraftState(bool drafted, bool fireAtWill)
        {
            draftedWhileTransformed = drafted;
            fireAtWillWhileTransformed = fireAtWill;
        }

        public int TicksRemaining
        {
            get
            {
                // Returning int.MaxValue keeps any comparison on time left from treating an
                // unlimited form as expiring.
                if (IsDurationInfinite)
                {
                    return int.MaxValue;
                }

                // Clamped at zero, so an overdue form reads 0 and never a negative count.
                var remaining = transformEndTick - Find.TickManager.TicksGame;
                return remaining > 0 ? remaining : 0;
            }
        }

        public float TimeRemainingFraction
        {
            get
            {
                if (activeForm == null)
                {
                    return 0f;
                }

                if (IsDurationInfinite)
                {
                    return 1f;
                }

                // Example: 300 of 1200 ticks left gives 0.25.
                return transformDurationTicks > 0 ? (float)TicksRemaining / transformDurationTicks : 0f;
            }
        }

        public int CrystalWallCooldownTicksRemaining
        {
            get
            {
                // With this setting on, the stored end tick is kept, so switching it off again
                // brings back any cooldown that has not yet expired.
                if (Ben10Mod.Settings?.IsCrystalWallCooldownDisabled == true)
                {
                    return 0;
                }

                var remaining = crystalWallCooldownUntilTick - Find.TickManager.TicksGame;
                return remaining > 0 ? remaining : 0;
            }
        }

        public bool CrystalWallOnCooldown => CrystalWallCooldownTicksRemaining > 0;

        /// <summary>
        /// A zero or negative length clears the cooldown. Otherwise Mathf.Max keeps the later end,
        /// so a shorter request never cuts an existing cooldown short. Example: at tick 1000 with a
        /// cooldown until 1600, a request for 300 ticks keeps 1600.
        /// </summary>
        public void StartCrystalWallCooldown(int ticks)
        {
            if (ticks <= 0)
            {
                crystalWallCooldownUntilTick = 0;
                return;
            }

            crystalWallCooldownUntilTick = Mathf.Max(crystalWallCooldownUntilTick, Find.TickManager.TicksGame + ticks);
        }

        public override string LabelInBrackets
        {
            get
            {
                if (activeForm == null)
                {
                    return base.LabelInBrackets;
                }

                // Divides by 60 ticks per second, so 300 ticks shows as 5s; integer division
                // rounds down.
                return IsDurationInfinite ? $"{activeForm.label} (Infinite)" : $"{activeForm.label} ({TicksRemaining / 60}s)";
            }
        }

        public override void Tick()
        {
            base.Tick();

            if (activeForm == null)
            {
                return;
            }

            if (activeForm.IsAlienXForm)
            {
                AlienXUtility.RefreshActiveTransformationState(pawn, this);
            }

            // Abilities are regranted every 120 ticks; GrantAbilities skips abilities already
            // held, so this only restores ones that were removed.
            if (pawn.IsHashIntervalTick(120))
            {
                TransformationUtility.GrantAbilities(pawn, activeForm);
            }

            // A pawn controlling a merge skips both the timeout and the downed check below, so it
            // stays transformed for as long as it controls the merge.
            if (Ben10GameComponent.TryGetCurrent(out var component) && component.IsMergeController(pawn))
            {
                return;
            }

            // The timeout is checked before downing, so an expired form reverts with the
            // out-of-time sound.
            if (!IsDurationInfinite && Find.TickManager.TicksGame >= transformEndTick)
            {
                TransformationUtility.Revert(pawn, true);
                return;
            }

            // Alien X is never reverted for being downed; when settings are absent, reverting on
            // downed is the default.
            if (!activeForm.IsAlienXForm && pawn.Downed && (Ben10Mod.Settings?.revertOnDowned ?? true))
            {
                TransformationUtility.Revert(pawn);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();

            Scribe_Defs.Look(ref activeForm, "activeForm");
            Scribe_Values.Look(ref transformEndTick, "transformEndTick");
            Scribe_Values.Look(ref transformDurationTicks, "transformDurationTicks");
            Scribe_Values.Look(ref crystalWallCooldownUntilTick, "crystalWallCooldownUntilTick");
            Scribe_Values.Look(ref draftedWhileTransformed, "draftedWhileTransformed");
            // Default true matches the field initializer for saves that lack this key.
            Scribe_Values.Look(ref fireAtWillWhileTransformed, "fireAtWillWhileTransformed", true);
            Scribe_Values.Look(ref timeStopActive, "timeStopActive");
            Scribe_Values.Look(ref createModeActive, "createModeActive");
            // Saved as a reference only, so the weapon must also be saved in the inventory for it
            // to resolve on load.
            Scribe_References.Look(ref stashedPrimaryWeapon, "stashedPrimaryWeapon");
            // The snapshot belongs only to this hediff, so it is saved in full.
            Scribe_Deep.Look(ref geneSnapshot, "geneSnapshot");

            // Runs in the post-load pass, after references such as the stashed weapon have been
            // resolved.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                AlienXUtility.MarkRuntimeStateDirty();
            }
        }

        /// <summary>
        /// Re-equips the stashed weapon and forgets it on every path. Returns false when the weapon
        /// was destroyed or has left the inventory, or when the pawn lacks equipment or inventory
        /// trackers.
        /// </summary>
        public bool TryRestoreStashedPrimary()
        {
            if (stashedPrimaryWeapon == null || stashedPrimaryWeapon.Destroyed || pawn?.equipment == null || pawn.inventory?.innerContainer == null)
            {
                stashedPrimaryWeapon = null;
                return false;
            }

            if (!pawn.inventory.innerContainer.Contains(stashedPrimaryWeapon))
            {
                stashedPrimaryWeapon = null;
                return false;
            }

            // Any weapon picked up while transformed is dropped at the pawn's position, so the
            // stashed one can take the slot.
            if (pawn.equipment.Primary != null)
            {
                pawn.equipment.TryDropEquipment(pawn.equipment.Primary, out _, pawn.PositionHeld, false);
            }

            pawn.equipment.MakeRoomFor(stashedPrimaryWeapon);
            // The weapon is removed from the inventory before AddEquipment, because a thing can be
            // held in only one container at a time.
            pawn.inventory.innerContainer.Remove(stashedPrimaryWeapon);
            pawn.equipment.AddEquipment(stashedPrimaryWeapon);
            stashedPrimaryWeapon = null;
            return true;
        }
    }
}
