/*
 * Lets a pawn in the Diamondhead form raise temporary crystal wall pieces along a straight line
 * between two cells. Placement takes two clicks: BeginPlacement selects a designator for the pawn,
 * TryArmPlacementStart stores a checked start cell, and TryCommitPlacement places from that start
 * to the chosen end and then clears the stored start. ResolvePlacement walks the line from the
 * start and stops at the first blocked cell or at the length limit, so a shorter wall can still be
 * placed. Pending start cells live in a private static dictionary keyed by pawn ID, one per pawn.
 * Every entry point checks form, map and cooldown through CanUseWall.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    /// <summary>
    /// Result of walking a wall line: the cells up to the stop point, the cell that stopped it, and
    /// why. A non-empty result can still carry a FailureReason when the line was cut short.
    /// </summary>
    internal sealed class DiamondheadWallResolution
    {
        public List<IntVec3> PlaceableCells { get; } = new List<IntVec3>();

        public IntVec3 RejectedCell { get; set; } = IntVec3.Invalid;

        public string FailureReason { get; set; }
    }

    internal sealed class DiamondheadWallPlacementState
    {
        /// <summary>
        /// IntVec3.Invalid means no start cell has been chosen yet.
        /// </summary>
        public IntVec3 StartCell { get; set; } = IntVec3.Invalid;
    }

    public static class DiamondheadWallUtility
    {
        /// <summary>
        /// Defaults used when the ability def or mod settings do not supply a value.
        /// </summary>
        private const int DefaultMaxWallLength = 6;
        private const int DefaultWallLifetimeTicks = 900;
        private const int DefaultCooldownTicks = 300;
        private const float DefaultRange = 12f;

        public static List<IntVec3> ResolveWallCells(Pawn pawn, IntVec3 start, IntVec3 end)
        {
            // Returns a new list of the cells that would be placed, without spawning anything or
            // checking form and cooldown.
            return ResolvePlacement(pawn, start, end).PlaceableCells.ToList();
        }

        public static bool TryPlaceWallSegment(Pawn pawn, IntVec3 start, IntVec3 end)
        {
            // Form, map and cooldown are checked before any line is resolved.
            if (!CanUseWall(pawn, out var transformation, out var failureReason))
            {
                NotifyFailure(pawn, failureReason);
                return false;
            }

            DiamondheadWallResolution resolution = ResolvePlacement(pawn, start, end);
            if (resolution.PlaceableCells.Count == 0)
            {
                NotifyFailure(pawn, resolution.FailureReason ?? "No valid crystal wall cells were available.");
                return false;
            }

            // Distinct skips any repeated cell, so no two walls spawn on the same tile.
            foreach (IntVec3 cell in resolution.PlaceableCells.Distinct())
            {
                // Skipped when the def does not produce this wall type.
                if (ThingMaker.MakeThing(Ben10DefOf.Belritec_Ben10_CrystalWall) is not Building_TemporaryCrystalWall wall)
                {
                    continue;
                }

                // The lifetime is set before spawning, so the wall is timed from its first tick.
                wall.SetLifetime(Ben10TuningUtility.GetCrystalWallLifetimeTicks(DefaultWallLifetimeTicks));
                GenSpawn.Spawn(wall, cell, pawn.MapHeld);
                Ben10AbilityVisualUtility.SpawnStaticFleck(pawn.MapHeld, cell.ToVector3Shifted(), Ben10DefOf.Belritec_Ben10_GroundShockwave, 0.5f);
                FleckMaker.ThrowMicroSparks(cell.ToVector3Shifted(), pawn.MapHeld);
            }

            // The cooldown starts only after a successful placement, even when the line was cut
            // short.
            transformation.StartCrystalWallCooldown(GetWallCooldownTicks());
            return true;
        }

        /// <summary>
        /// Returns the remaining crystal wall cooldown for the active transformation.
        /// </summary>
        public static int GetWallCooldownTicksRemaining(Pawn pawn)
        {
            // Returns 0 when the pawn has no active transformation.
            return TransformationUtility.GetActiveTransformation(pawn)?.CrystalWallCooldownTicksRemaining ?? 0;
        }

        public static bool IsPlacementArmed(Pawn pawn)
        {
            // Armed means a stored state exists and its start cell is valid.
            return TryGetPlacementState(pawn, out DiamondheadWallPlacementState state) && state.StartCell.IsValid;
        }

        public static IntVec3 GetPlacementStart(Pawn pawn)
        {
            return TryGetPlacementState(pawn, out DiamondheadWallPlacementState state) ? state.StartCell : IntVec3.Invalid;
        }

        public static bool TryArmPlacementStart(Pawn pawn, IntVec3 start)
        {
            if (!CanUseWall(pawn, out _, out string failureReason))
            {
                NotifyFailure(pawn, failureReason);
                return false;
            }

            // The start is checked as a one-cell line, so an out-of-range or blocked start is
            // rejected before it is stored.
            DiamondheadWallResolution resolution = ResolvePlacement(pawn, start, start);
            if (resolution.PlaceableCells.Count == 0)
            {
                NotifyFailure(pawn, resolution.FailureReason ?? "Crystal Wall needs a valid start cell.");
                return false;
            }

            // Replaces any earlier start for this pawn.
            PlacementStates[GetPawnKey(pawn)] = new DiamondheadWallPlacementState { StartCell = start };
            return true;
        }

        public static bool TryCommitPlacement(Pawn pawn, IntVec3 end)
        {
            if (!TryGetPlacementState(pawn, out DiamondheadWallPlacementState state) || !state.StartCell.IsValid)
            {
                NotifyFailure(pawn, "Choose a Crystal Wall start cell first.");
                return false;
            }

            // When placement fails, the start is kept so the player can try another end cell.
            bool placed = TryPlaceWallSegment(pawn, state.StartCell, end);
            if (placed)
            {
                CancelPlacement(pawn);
            }

            return placed;
        }

        public static void CancelPlacement(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            // Removing an absent key does nothing, so this is safe to call when nothing is armed.
            PlacementStates.Remove(GetPawnKey(pawn));
        }

        public static void BeginPlacement(Pawn pawn)
        {
            if (!CanUseWall(pawn, out _, out string failureReason))
            {
                NotifyFailure(pawn, failureReason);
                return;
            }

            // Clicking the command again while this pawn's designator is active deselects it, so
            // the command toggles.
            Designator_DiamondheadCrystalWall existingDesignator = Find.DesignatorManager?.SelectedDesignator as Designator_DiamondheadCrystalWall;
            if (existingDesignator != null && existingDesignator.IsFor(pawn))
            {
                Find.DesignatorManager.Deselect();
                return;
            }

            // Any leftover start from an earlier attempt is cleared before a fresh designator is
            // selected.
            CancelPlacement(pawn);
            Find.DesignatorManager?.Select(new Designator_DiamondheadCrystalWall(pawn));
        }

        public static Command_Action CreateWallCommand(Pawn pawn, Hediff_TransformationState transformation)
        {
            AbilityDef wallAbility = Ben10DefOf.Belritec_Ability_CrystalWall;
            // Treated as 0 when there is no transformation, so the command starts enabled and
            // CanUseWall rejects it on click.
            int cooldownTicksRemaining = transformation?.CrystalWallCooldownTicksRemaining ?? 0;
            bool placementArmed = IsPlacementArmed(pawn);
            Command_Action command = new Command_Action
            {
                defaultLabel = cooldownTicksRemaining <= 0
                    ? (placementArmed ? "Crystal Wall (Select end)" : wallAbility?.label ?? "Crystal Wall")
                    : "Crystal Wall (" + cooldownTicksRemaining.ToStringTicksToPeriod() + ")",
                defaultDesc = cooldownTicksRemaining > 0
                    ? "Crystal Wall is still reforming."
                    : placementArmed
                        ? "Choose the end cell for the wall line. Right-click, Escape, or click this command again to cancel."
                        : "Click a start cell, then an end cell, to raise a straight temporary crystal wall segment.",
                icon = GetWallIcon(),
                action = delegate
                {
                    BeginPlacement(pawn);
                }
            };

            // While reforming, the command is disabled with the time remaining, matching the
            // label.
            if (cooldownTicksRemaining > 0)
            {
                command.Disable("Crystal Wall is reforming (" + cooldownTicksRemaining.ToStringTicksToPeriod() + ").");
            }

            return command;
        }

        internal static DiamondheadWallResolution ResolvePlacement(Pawn pawn, IntVec3 start, IntVec3 end)
        {
            DiamondheadWallResolution resolution = new DiamondheadWallResolution();
            // Checks run in order: map presence, then bounds, then range, then the line walk, and
            // each failure returns with its reason.
            if (pawn?.MapHeld == null)
            {
                resolution.FailureReason = "Diamondhead must be on the map to raise a crystal wall.";
                return resolution;
            }

            if (!(start.IsValid && end.IsValid && start.InBounds(pawn.MapHeld) && end.InBounds(pawn.MapHeld)))
            {
                resolution.FailureReason = "Both wall endpoints must be on the current map.";
                // Reports the end cell when it is valid, otherwise the start.
                resolution.RejectedCell = end.IsValid ? end : start;
                return resolution;
            }

            if (!IsEndpointInRange(pawn, start) || !IsEndpointInRange(pawn, end))
            {
                resolution.FailureReason = $"Both wall endpoints must be within {GetWallRange():F0} tiles.";
                // Range is checked again to report whichever endpoint is out of range, testing the
                // start first.
                resolution.RejectedCell = !IsEndpointInRange(pawn, start) ? start : end;
                return resolution;
            }

            int length = 0;
            // With a max length of 6, a 9-cell line places the first 6 and rejects the 7th with
            // the limit message. If the third cell is blocked, the first two are kept. If the
            // first cell is blocked, the result is empty.
            foreach (IntVec3 cell in GenSight.PointsOnLineOfSight(start, end))
            {
                if (length >= GetWallMaxLength())
                {
                    resolution.RejectedCell = cell;
                    resolution.FailureReason = $"Crystal Wall is limited to {GetWallMaxLength()} tiles per cast.";
                    break;
                }

                if (!CanPlaceWallAt(pawn.MapHeld, cell))
                {
                    resolution.RejectedCell = cell;
                    resolution.FailureReason = resolution.PlaceableCells.Count == 0 ? "No valid crystal wall cells were available." : "Crystal Wall was blocked before reaching the full line.";
                    break;
                }

                resolution.PlaceableCells.Add(cell);
                length++;
            }

            // Covers an empty line walk that set no reason, so an empty result always carries a
            // message.
            if (resolution.PlaceableCells.Count == 0 && resolution.FailureReason.NullOrEmpty())
            {
                resolution.FailureReason = "No valid crystal wall cells were available.";
            }

            return resolution;
        }

        internal static bool CanUseWall(Pawn pawn, out Hediff_TransformationState transformation, out string reason)
        {
            transformation = TransformationUtility.GetActiveTransformation(pawn);
            // Only a live pawn on a map, in the Diamondhead form and off wall cooldown passes.
            // Reason is null only on success.
            if (pawn == null || pawn.Dead || pawn.MapHeld == null)
            {
                reason = "Diamondhead must be spawned on the map to use Crystal Wall.";
                return false;
            }

            if (transformation?.ActiveForm != Ben10DefOf.Belritec_Form_Diamondhead)
            {
                reason = "Crystal Wall is only available while transformed into Diamondhead.";
                return false;
            }

            if (transformation.CrystalWallOnCooldown)
            {
                reason = "Crystal Wall is reforming (" + transformation.CrystalWallCooldownTicksRemaining.ToStringTicksToPeriod() + ").";
                return false;
            }

            reason = null;
            return true;
        }

        internal static float GetWallRange()
        {
            // Uses the ability's verb range, or 12, times the settings factor, and never goes
            // below 0. For example, 12 × 1.5 = 18 tiles.
            float baseRange = Ben10DefOf.Belritec_Ability_CrystalWall?.verbProperties?.range ?? DefaultRange;
            return Mathf.Max(0f, baseRange * (Ben10Mod.Settings?.CrystalWallRangeFactor ?? 1f));
        }

        internal static Texture2D GetWallIcon()
        {
            string iconPath = Ben10DefOf.Belritec_Ability_CrystalWall?.iconPath ?? "Things/Pawn/Diamondhead/Diamondhead_east";
            return ContentFinder<Texture2D>.Get(iconPath);
        }

        internal static bool IsEndpointInRange(Pawn pawn, IntVec3 cell)
        {
            // Compares squared distances to avoid a square root. With range 12 the limit is 144,
            // so an offset of (8, 9) gives 145 and is out of range. PositionHeld is used, so the
            // range is measured from wherever the pawn is held.
            return (cell - pawn.PositionHeld).LengthHorizontalSquared <= GetWallRange() * GetWallRange();
        }

        private static int GetWallCooldownTicks()
        {
            // Uses the minimum of the ability's cooldown range, scaled by the settings factor.
            int baseTicks = Ben10DefOf.Belritec_Ability_CrystalWall?.cooldownTicksRange.min ?? DefaultCooldownTicks;
            return Ben10TuningUtility.ScalePositiveTicks(baseTicks, Ben10Mod.Settings?.CrystalWallCooldownFactor ?? 1f, true);
        }

        private static int GetWallMaxLength()
        {
            return Ben10Mod.Settings?.GetCrystalWallMaxLength() ?? DefaultMaxWallLength;
        }

        private static bool TryGetPlacementState(Pawn pawn, out DiamondheadWallPlacementState state)
        {
            if (pawn == null)
            {
                state = null;
                return false;
            }

            return PlacementStates.TryGetValue(GetPawnKey(pawn), out state);
        }

        /// <summary>
        /// Keyed by thingIDNumber, so each pawn has at most one pending start.
        /// </summary>
        private static int GetPawnKey(Pawn pawn)
        {
            return pawn.thingIDNumber;
        }

        /// <summary>
        /// A cell qualifies only when it is in bounds and standable, has no edifice, and holds no
        /// live pawn or building.
        /// </summary>
        private static bool CanPlaceWallAt(Map map, IntVec3 cell)
        {
            if (!cell.InBounds(map) || !cell.Standable(map))
            {
                return false;
            }

            if (cell.GetEdifice(map) != null)
            {
                return false;
            }

            List<Thing> thingsInCell = cell.GetThingList(map);
            for (int i = 0; i < thingsInCell.Count; i++)
            {
                Thing thing = thingsInCell[i];
                if (thing.Destroyed)
                {
                    continue;
                }

                if (thing is Pawn)
                {
                    return false;
                }

                if (thing.def.category == ThingCategory.Building)
                {
                    return false;
                }
            }

            return true;
        }

        private static void NotifyFailure(Pawn pawn, string reason)
        {
            // An empty reason fails silently, with no message.
            if (reason.NullOrEmpty())
            {
                return;
            }

            // Shown as a rejected-input message that is not kept in message history.
            Messages.Message(reason, pawn, MessageTypeDefOf.RejectInput, historical: false);
        }

        private static readonly Dictionary<int, DiamondheadWallPlacementState> PlacementStates = new Dictionary<int, DiamondheadWallPlacementState>();
    }
}
