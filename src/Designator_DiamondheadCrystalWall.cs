/*
 * Lets the player place a crystal wall for one pawn with two clicks. The first click arms a start
 * point and the second commits a straight segment from it, with the pending start and the wall
 * rules kept in DiamondheadWallUtility. While the tool is selected, it draws the pawn's range
 * ring, the armed start cell and a live preview of the placeable cells and the blocking cell. It
 * deselects itself after a commit succeeds. Every deselection cancels any armed start, so a
 * half-finished placement is dropped along with the tool.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    public sealed class Designator_DiamondheadCrystalWall : Designator
    {
        /// <summary>
        /// Cyan is used for the range ring and placeable cells, red for the cell that stops the
        /// wall, and pale cyan for the armed start.
        /// </summary>
        private static readonly Color ValidPreviewColor = new Color(0.35f, 0.95f, 0.9f);
        private static readonly Color InvalidPreviewColor = new Color(0.95f, 0.25f, 0.25f);
        private static readonly Color StartPreviewColor = new Color(0.72f, 1f, 0.96f);
        /// <summary>
        /// Every range check, preview and placement call uses this pawn, and it stays fixed for the
        /// life of the designator.
        /// </summary>
        private readonly Pawn pawn;

        public Designator_DiamondheadCrystalWall(Pawn pawn)
        {
            this.pawn = pawn;
            // Falls back to a fixed label when the ability def is missing or has a null label.
            defaultLabel = Ben10DefOf.Belritec_Ability_CrystalWall?.label ?? "Crystal Wall";
            defaultDesc = "Click a start cell, then an end cell, to raise a straight temporary crystal wall segment.";
            icon = DiamondheadWallUtility.GetWallIcon();
            useMouseIcon = true;
        }

        /// <summary>
        /// This is a reference comparison, so it matches only the exact pawn instance this
        /// designator was built for.
        /// </summary>
        public bool IsFor(Pawn otherPawn)
        {
            return pawn == otherPawn;
        }

        /// <summary>
        /// Checks run in order. A pawn that can no longer use the wall rejects every cell with a
        /// message, and an invalid or off-map cell is rejected silently, since false carries no
        /// reason. A cell beyond range gets a message with the range formatted to whole tiles, for
        /// example 12.4 shows as "12".
        /// </summary>
        public override AcceptanceReport CanDesignateCell(IntVec3 loc)
        {
            if (!CanRemainSelected())
            {
                return "Diamondhead can no longer maintain Crystal Wall placement.";
            }

            if (!loc.IsValid || !GenGrid.InBounds(loc, base.Map))
            {
                return false;
            }

            if (!DiamondheadWallUtility.IsEndpointInRange(pawn, loc))
            {
                return $"Crystal Wall range is limited to {DiamondheadWallUtility.GetWallRange():F0} tiles.";
            }

            return true;
        }

        /// <summary>
        /// RimWorld drops a designator whose CanRemainSelected turns false, so losing the ability
        /// to use the wall closes the tool and runs Deselected.
        /// </summary>
        public override bool CanRemainSelected()
        {
            return DiamondheadWallUtility.CanUseWall(pawn, out _, out _);
        }

        public override void SelectedUpdate()
        {
            base.SelectedUpdate();

            // A pawn with no held map has no position to measure range from, so only the base
            // drawing runs.
            if (pawn?.MapHeld == null)
            {
                return;
            }

            GenDraw.DrawRadiusRing(pawn.PositionHeld, DiamondheadWallUtility.GetWallRange(), ValidPreviewColor,
                cell => GenGrid.InBounds(cell, base.Map));

            // An invalid start means nothing is armed yet, and then only the hovered cell is
            // highlighted.
            IntVec3 start = DiamondheadWallUtility.GetPlacementStart(pawn);
            if (start.IsValid)
            {
                GenDraw.DrawFieldEdges(new List<IntVec3> { start }, StartPreviewColor);
                IntVec3 currentCell = UI.MouseCell();
                if (currentCell.IsValid && GenGrid.InBounds(currentCell, base.Map))
                {
                    DrawPreview(start, currentCell);
                }
            }
            else if (UI.MouseCell() is IntVec3 hoverCell && hoverCell.IsValid && GenGrid.InBounds(hoverCell, base.Map))
            {
                GenDraw.DrawTargetHighlight(hoverCell);
            }
        }

        public override void DesignateSingleCell(IntVec3 c)
        {
            // The first click only arms the start and returns, whether or not arming succeeds, so
            // that cell is never also taken as the end.
            if (!DiamondheadWallUtility.IsPlacementArmed(pawn))
            {
                DiamondheadWallUtility.TryArmPlacementStart(pawn, c);
                return;
            }

            // After a failed commit the tool stays selected, so the player can pick another end
            // cell.
            if (DiamondheadWallUtility.TryCommitPlacement(pawn, c))
            {
                Find.DesignatorManager?.Deselect();
            }
        }

        public override void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            // A drag is read as its first cell for the start and its last cell for the end; a null
            // or empty drag does nothing.
            List<IntVec3> list = cells?.ToList() ?? new List<IntVec3>();
            if (list.Count == 0)
            {
                return;
            }

            // With nothing armed, a drag only arms its first cell, and a further click or drag is
            // needed to give the end.
            if (!DiamondheadWallUtility.IsPlacementArmed(pawn))
            {
                DiamondheadWallUtility.TryArmPlacementStart(pawn, list[0]);
                return;
            }

            if (DiamondheadWallUtility.TryCommitPlacement(pawn, list[list.Count - 1]))
            {
                Find.DesignatorManager?.Deselect();
            }
        }

        public override void Deselected()
        {
            // Cancels before the base call, so the armed start is cleared on every deselection,
            // including the one after a successful commit.
            DiamondheadWallUtility.CancelPlacement(pawn);
            base.Deselected();
        }

        private void DrawPreview(IntVec3 start, IntVec3 end)
        {
            // ResolvePlacement splits the line into placeable cells plus at most one rejected
            // cell, which is invalid when nothing is rejected.
            DiamondheadWallResolution resolution = DiamondheadWallUtility.ResolvePlacement(pawn, start, end);
            if (resolution.PlaceableCells.Count > 0)
            {
                GenDraw.DrawFieldEdges(resolution.PlaceableCells, ValidPreviewColor);
            }

            if (resolution.RejectedCell.IsValid)
            {
                GenDraw.DrawFieldEdges(new List<IntVec3> { resolution.RejectedCell }, InvalidPreviewColor);
            }
        }
    }
}
