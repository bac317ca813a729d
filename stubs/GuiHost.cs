// Stand-in for RimWorld's user interface loop, for a console host: open the mod settings window,
// draw the top window as text rows, hand it input by row label, click gizmos, hand targets,
// list build designators and render pawns as text.
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static partial class GuiHost
    {
        public static Window TopWindow => Find.WindowStack.Top;

        public static Window OpenModSettings(Mod mod)
        {
            var window = new Dialog_ModSettings(mod);
            Find.WindowStack.Add(window);
            return window;
        }

        /// <summary>
        /// Draws the top window once, applying the queued input, and returns its rows as text.
        /// </summary>
        public static List<string> DrawTopWindow()
        {
            Window window = TopWindow;
            return window == null ? new List<string>() : ToText(Find.WindowStack.DrawWindow(window));
        }

        /// <summary>
        /// Closes the top window after one more pass applies the input still queued for it.
        /// </summary>
        public static bool CloseTopWindow()
        {
            Window window = TopWindow;
            if (GuiRecorder.HasPendingInput)
            {
                DrawTopWindow();
            }

            window?.Close();
            return window != null;
        }

        /// <summary>
        /// Queues a left click on the row with this label (or on the button its tooltip names).
        /// </summary>
        public static bool Press(string label)
        {
            GuiRow row = FindTopRow(label, false);
            if (row != null)
            {
                GuiRecorder.QueueMouseDown(row.rect.center, 0, 1);
            }

            return row != null;
        }

        /// <summary>
        /// Queues a new value for the slider named by this label, or sets the checkbox named by it (0 off, else on).
        /// </summary>
        public static bool SetValue(string label, float value)
        {
            // A checkbox is set by clicking it when its state differs from the wanted one.
            GuiRow box = FindTopRow(label, false);
            if (box?.kind == "checkbox")
            {
                if ((box.value == "on") != (value != 0f))
                {
                    GuiRecorder.QueueMouseDown(box.rect.center, 0, 1);
                }

                return true;
            }

            GuiRow row = FindTopRow(label, true);
            if (row != null)
            {
                GuiRecorder.QueueMouseDown(row.rect.center, 0, 1, value);
            }

            return row != null;
        }

        /// <summary>
        /// Queues a double click on the row with this label, sliders first.
        /// </summary>
        public static bool DoubleClick(string label)
        {
            GuiRow row = FindTopRow(label, true) ?? FindTopRow(label, false);
            if (row != null)
            {
                GuiRecorder.QueueMouseDown(row.rect.center, 0, 2);
            }

            return row != null;
        }

        /// <summary>
        /// Queues a right click on the row with this label, or on the window's centre.
        /// </summary>
        public static bool RightClick(string label = null)
        {
            Window window = TopWindow;
            GuiRow row = string.IsNullOrEmpty(label) ? null : FindTopRow(label, false);
            if (window == null || (row == null && !string.IsNullOrEmpty(label)))
            {
                return false;
            }

            GuiRecorder.QueueMouseDown(row != null ? row.rect.center : window.windowRect.center, 1, 1);
            return true;
        }

        /// <summary>
        /// Queues a scroll wheel step at the window's centre; down is positive.
        /// </summary>
        public static bool Scroll(bool down)
        {
            Window window = TopWindow;
            if (window != null)
            {
                GuiRecorder.QueueScroll(window.windowRect.center, down ? 3f : -3f);
            }

            return window != null;
        }

        public static List<Gizmo> GizmosOf(Thing thing)
        {
            var list = new List<Gizmo>();
            foreach (Gizmo gizmo in thing.GetGizmos())
            {
                if (gizmo != null && gizmo.Visible)
                {
                    list.Add(gizmo);
                }
            }

            return list;
        }

        public static List<string> DescribeGizmos(Thing thing)
        {
            var lines = new List<string>();
            foreach (Gizmo gizmo in GizmosOf(thing))
            {
                if (!(gizmo is Command command))
                {
                    lines.Add(gizmo.GetType().Name);
                    continue;
                }

                lines.Add(command.Describe());
                if (!string.IsNullOrEmpty(command.Desc))
                {
                    lines.Add("  " + command.Desc.Replace("\n\n", " ").Replace("\n", " "));
                }
            }

            return lines;
        }

        /// <summary>
        /// Selects the thing and clicks its command with this label; a disabled one is refused with
        /// its reason.
        /// </summary>
        public static AcceptanceReport ClickGizmo(Thing thing, string label)
        {
            Command found = null;
            for (int mode = 0; mode < 3 && found == null; mode++)
            {
                foreach (Gizmo gizmo in GizmosOf(thing))
                {
                    if (gizmo is Command command && LabelMatches(command.Label, label, mode))
                    {
                        found = command;
                        break;
                    }
                }
            }

            if (found == null)
            {
                return "No command " + label + ".";
            }

            if (found.disabled)
            {
                return string.IsNullOrEmpty(found.disabledReason) ? "Disabled." : found.disabledReason;
            }

            Find.Selector.ClearSelection();
            Find.Selector.Select(thing);
            found.ProcessInput(new Event { type = EventType.MouseDown });
            return true;
        }

        /// <summary>
        /// Hands a target to the targeter when it waits for one, else the target's cell to the
        /// selected designator.
        /// </summary>
        public static AcceptanceReport HandTarget(LocalTargetInfo target)
        {
            if (Find.Targeter.IsTargeting)
            {
                return Find.Targeter.HandTarget(target);
            }

            if (Find.DesignatorManager.SelectedDesignator != null)
            {
                return Find.DesignatorManager.HandCell(target.Cell);
            }

            return "Nothing is waiting for a target.";
        }

        /// <summary>
        /// Overlays the selected designator draws with the mouse over this cell.
        /// </summary>
        public static List<string> DrawDesignatorOverlays(IntVec3 mouseCell)
        {
            UI.mouseCell = mouseCell;
            GuiRecorder.BeginPass();
            try
            {
                Find.DesignatorManager.DesignatorManagerUpdate();
                return ToText(GuiRecorder.Rows);
            }
            finally
            {
                GuiRecorder.EndPass();
            }
        }

        public static List<Designator_Build> VisibleBuildDesignators()
        {
            return Designator_Build.AllBuildDesignators().FindAll(designator => designator.Visible);
        }

        public static List<string> RenderPawn(Pawn pawn)
        {
            return RenderRows(() => pawn.Drawer.renderer.RenderPawnAt(pawn.DrawPos));
        }

        /// <summary>
        /// A flyer draws its pawn in the air without the pawn's own shadow, and a shadow alone on
        /// the ground below.
        /// </summary>
        public static List<string> RenderFlyer(PawnFlyer flyer)
        {
            Pawn pawn = flyer.FlyingPawn;
            Vector3 pos = flyer.DrawPos;
            return RenderRows(() =>
            {
                pawn.Drawer.renderer.RenderPawnAt(pos, false);
                pawn.Drawer.renderer.RenderShadowOnlyAt(new Vector3(pos.x, 0f, pos.z));
            });
        }

        private static List<string> RenderRows(Action render)
        {
            GuiRecorder.BeginPass();
            try
            {
                render();
                var lines = new List<string>();
                foreach (GuiRow row in GuiRecorder.Rows)
                {
                    lines.Add(row.label);
                }

                return lines;
            }
            finally
            {
                GuiRecorder.EndPass();
            }
        }

        /// <summary>
        /// Clicks (or double clicks) a colonist's portrait on the colonist bar.
        /// </summary>
        public static bool ClickColonist(Pawn pawn, bool doubleClick)
        {
            int index = Find.ColonistBar.Entries.IndexOf(pawn);
            if (index < 0)
            {
                return false;
            }

            GuiRecorder.QueueMouseDown(Find.ColonistBar.EntryRect(index).center, 0, doubleClick ? 2 : 1);
            GuiRecorder.BeginPass();
            try
            {
                Find.ColonistBar.ColonistBarOnGUI();
            }
            finally
            {
                GuiRecorder.EndPass();
            }

            return true;
        }

        public static List<string> ToText(IEnumerable<GuiRow> rows)
        {
            var lines = new List<string>();
            foreach (GuiRow row in rows)
            {
                lines.Add(row.ToString());
            }

            return lines;
        }

        private static GuiRow FindTopRow(string label, bool slidersOnly)
        {
            Window window = TopWindow;
            if (window == null)
            {
                return null;
            }

            if (window.LastRows.Count == 0 && !GuiRecorder.HasPendingInput)
            {
                Find.WindowStack.DrawWindow(window);
            }

            return GuiRecorder.FindRow(window.LastRows, label, slidersOnly);
        }

        private static bool LabelMatches(string text, string wanted, int mode)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(wanted))
            {
                return false;
            }

            return mode == 0 ? string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase)
                : mode == 1 ? text.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                : text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
