// Stand-in for RimWorld's immediate-mode GUI: draws nothing, records each drawn row as text, and
// lets a host hand a click, a slider value, a double-click, a scroll or a right click to a row.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// One drawn row: its kind (label, button, imagebutton, invisiblebutton, checkbox, slider,
    /// tooltip, texture, line, overlay, render, colonist), its text, its value and its screen rect.
    /// </summary>
    public partial class GuiRow
    {
        public string kind;
        public string label;
        public string value;
        public Rect rect;

        public bool Interactive => kind == "button" || kind == "imagebutton" || kind == "invisiblebutton" || kind == "checkbox" || kind == "slider";

        public override string ToString()
        {
            return value == null ? kind + ": " + label : kind + ": " + label + " = " + value;
        }
    }

    /// <summary>
    /// Collects the rows of one GUI pass and holds the input queued for the next pass.
    /// </summary>
    public static partial class GuiRecorder
    {
        public static readonly List<GuiRow> Rows = new List<GuiRow>();

        /// <summary>
        /// Text of the last label drawn in this pass; a slider without its own label is named by it.
        /// </summary>
        public static string LastLabel;

        private static readonly Vector2 NoMouse = new Vector2(-100000f, -100000f);
        private static Event pendingEvent;
        private static float? pendingValue;

        public static void Record(string kind, string label, Rect rect)
        {
            Record(kind, label, null, rect);
        }

        public static GuiRow Record(string kind, string label, string value, Rect rect)
        {
            Vector2 offset = GUI.GroupOffset;
            var row = new GuiRow
            {
                kind = kind,
                label = label ?? string.Empty,
                value = value,
                rect = new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height)
            };
            Rows.Add(row);
            return row;
        }

        public static void RecordTexture(Texture image, Rect rect)
        {
            float alpha = GUI.color.a;
            Record("texture", image?.name ?? "(none)", alpha < 1f ? "alpha " + Format(alpha) : null, rect);
        }

        public static string Format(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts a pass: clears the rows and makes the queued input, if any, the current event.
        /// </summary>
        public static void BeginPass()
        {
            Rows.Clear();
            LastLabel = null;
            GUI.ResetGroups();
            Event.current = pendingEvent ?? new Event { type = EventType.Repaint, mousePosition = NoMouse };
            pendingEvent = null;
        }

        public static void EndPass()
        {
            GUI.ResetGroups();
            pendingValue = null;
            Event.current = new Event { type = EventType.Repaint, mousePosition = NoMouse };
        }

        public static bool HasPendingInput => pendingEvent != null;

        /// <summary>
        /// The slider value the host handed over with the queued click, taken once.
        /// </summary>
        public static float? TakePendingValue()
        {
            float? value = pendingValue;
            pendingValue = null;
            return value;
        }

        public static void QueueMouseDown(Vector2 screenPosition, int button, int clickCount, float? sliderValue = null)
        {
            pendingEvent = new Event { type = EventType.MouseDown, button = button, clickCount = clickCount, mousePosition = screenPosition };
            pendingValue = sliderValue;
        }

        public static void QueueScroll(Vector2 screenPosition, float deltaY)
        {
            pendingEvent = new Event { type = EventType.ScrollWheel, mousePosition = screenPosition, delta = new Vector2(0f, deltaY) };
            pendingValue = null;
        }

        /// <summary>
        /// Finds the interactive row a host means by a label: an exact match first, then a row
        /// starting with it, then one containing it (ignoring case). A matching tooltip or label
        /// stands for the interactive row drawn at the same rect.
        /// </summary>
        public static GuiRow FindRow(IList<GuiRow> rows, string label, bool slidersOnly)
        {
            string wanted = (label ?? string.Empty).Trim();
            for (int mode = 0; mode < 3; mode++)
            {
                foreach (GuiRow row in rows)
                {
                    if (!Matches(row.label, wanted, mode))
                    {
                        continue;
                    }

                    // A label also names the first slider drawn after it (a heading above its slider).
                    GuiRow target = row.Interactive ? row : InteractiveAt(rows, row.rect) ?? (slidersOnly ? rows.Skip(rows.IndexOf(row)).FirstOrDefault(r => r.kind == "slider") : null);
                    if (target != null && (!slidersOnly || target.kind == "slider"))
                    {
                        return target;
                    }
                }
            }

            return null;
        }

        private static GuiRow InteractiveAt(IList<GuiRow> rows, Rect rect)
        {
            foreach (GuiRow row in rows)
            {
                if (row.Interactive && row.rect.x == rect.x && row.rect.y == rect.y && row.rect.width == rect.width && row.rect.height == rect.height)
                {
                    return row;
                }
            }

            return null;
        }

        private static bool Matches(string text, string wanted, int mode)
        {
            if (string.IsNullOrEmpty(text) || wanted.Length == 0)
            {
                return false;
            }

            if (mode == 0)
            {
                return string.Equals(text.Trim(), wanted, StringComparison.OrdinalIgnoreCase);
            }

            if (mode == 1)
            {
                return text.Trim().StartsWith(wanted, StringComparison.OrdinalIgnoreCase);
            }

            return text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    /// <summary>
    /// Text settings and plain metrics: a fixed line height and character width per font.
    /// </summary>
    public static partial class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static bool WordWrap = true;

        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 32f;

        public static float CharWidth => Font == GameFont.Tiny ? 6f : Font == GameFont.Small ? 7f : 10f;

        public static float CalcHeight(string text, float width)
        {
            return CountLines(text, width) * LineHeight;
        }

        public static Vector2 CalcSize(string text)
        {
            int longest = 0;
            string[] lines = (text ?? string.Empty).Split('\n');
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }

            return new Vector2(longest * CharWidth, lines.Length * LineHeight);
        }

        private static int CountLines(string text, float width)
        {
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int count = 0;
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                if (!WordWrap)
                {
                    count++;
                    continue;
                }

                int used = 0;
                int lineCount = 1;
                foreach (string word in line.Split(' '))
                {
                    int needed = used == 0 ? word.Length : used + 1 + word.Length;
                    if (needed > perLine && used > 0)
                    {
                        lineCount++;
                        used = word.Length;
                    }
                    else
                    {
                        used = needed;
                    }

                    while (used > perLine)
                    {
                        lineCount++;
                        used -= perLine;
                    }
                }

                count += lineCount;
            }

            return count;
        }
    }

    public static partial class Mouse
    {
        public static bool IsOver(Rect rect)
        {
            return Event.current != null && rect.Contains(Event.current.mousePosition);
        }
    }

    public static partial class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin)
        {
            return new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
        }
    }

    /// <summary>
    /// The screen size and the map cell under the mouse, which a host sets.
    /// </summary>
    public static partial class UI
    {
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
        public static IntVec3 mouseCell = IntVec3.Invalid;

        public static IntVec3 MouseCell()
        {
            return mouseCell;
        }
    }

    public static partial class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip)
        {
            GuiRecorder.Record("tooltip", tip, rect);
        }
    }

    public static partial class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D("BadTex");
    }

    public static partial class TexCommand
    {
        public static readonly Texture2D Attack = new Texture2D("UI/Commands/Attack");
        public static readonly Texture2D ClearPrioritizedWork = new Texture2D("UI/Commands/ClearPrioritizedWork");
        public static readonly Texture2D ForbidOff = new Texture2D("UI/Commands/ForbidOff");
        public static readonly Texture2D RemoveRoutePlannerWaypoint = new Texture2D("UI/Commands/RemoveRoutePlannerWaypoint");
    }

    /// <summary>
    /// Widgets draw nothing: each records its row, and buttons, checkboxes and sliders answer the
    /// current event when the mouse is over them.
    /// </summary>
    public static partial class Widgets
    {
        public static void Label(Rect rect, string label)
        {
            GuiRecorder.Record("label", label, rect);
            GuiRecorder.LastLabel = label;
        }

        public static bool ButtonText(Rect rect, string label)
        {
            bool clicked = Clicked(rect);
            GuiRecorder.Record("button", label, rect);
            return clicked;
        }

        public static bool ButtonImageFitted(Rect butRect, Texture2D tex, Color baseColor, Color mouseoverColor)
        {
            bool clicked = Clicked(butRect);
            GuiRecorder.Record("imagebutton", tex?.name ?? "(none)", butRect);
            return clicked;
        }

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true)
        {
            bool clicked = Clicked(butRect);
            GuiRecorder.Record("invisiblebutton", string.Empty, butRect);
            return clicked;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (Clicked(rect))
            {
                checkOn = !checkOn;
            }

            GuiRecorder.Record("checkbox", label, checkOn ? "on" : "off", rect);
        }

        /// <summary>
        /// A click on the slider sets the value the host handed over, or else the value under the
        /// mouse; roundTo above 0 rounds to its steps.
        /// </summary>
        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment = false, string label = null, string leftAlignedLabel = null, string rightAlignedLabel = null, float roundTo = -1f)
        {
            if (Clicked(rect))
            {
                float? handed = GuiRecorder.TakePendingValue();
                value = handed ?? min + (Event.current.mousePosition.x - rect.x) / Math.Max(1f, rect.width) * (max - min);
                if (roundTo > 0f)
                {
                    value = Mathf.Round(value / roundTo) * roundTo;
                }

                value = Mathf.Clamp(value, Math.Min(min, max), Math.Max(min, max));
            }

            string name = label ?? GuiRecorder.LastLabel;
            GuiRecorder.Record("slider", name, GuiRecorder.Format(value) + " (" + GuiRecorder.Format(min) + ".." + GuiRecorder.Format(max) + ")", rect);
            return value;
        }

        public static void DrawBoxSolid(Rect rect, Color color)
        {
        }

        public static void DrawBoxSolidWithOutline(Rect rect, Color solidColor, Color outlineColor, int outlineThickness = 1)
        {
        }

        public static void DrawLineHorizontal(float x, float y, float length)
        {
            GuiRecorder.Record("line", "----", new Rect(x, y, length, 1f));
        }

        public static void DrawTextureFitted(Rect outerRect, Texture tex, float scale)
        {
            GuiRecorder.RecordTexture(tex, outerRect);
        }

        /// <summary>
        /// Opens a group at the view's scrolled origin; a scroll wheel over the view moves it,
        /// kept within the view's height.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            Event current = Event.current;
            float maxScroll = Math.Max(0f, viewRect.height - outRect.height);
            if (current != null && current.type == EventType.ScrollWheel && Mouse.IsOver(outRect))
            {
                scrollPosition.y += current.delta.y * 20f;
                current.Use();
            }

            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, maxScroll);
            GUI.BeginGroup(new Rect(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y, viewRect.width, viewRect.height));
        }

        public static void EndScrollView()
        {
            GUI.EndGroup();
        }

        private static bool Clicked(Rect rect)
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.MouseDown || current.button != 0 || !rect.Contains(current.mousePosition))
            {
                return false;
            }

            current.Use();
            return true;
        }
    }

    /// <summary>
    /// Rows stacked top to bottom: a label takes its text height plus 2, a checkbox 30, a button 38,
    /// a gap line 28, GetRect exactly what it is asked for.
    /// </summary>
    public partial class Listing_Standard
    {
        public float verticalSpacing = 2f;
        private Rect listingRect;
        private float curY;

        public float ColumnWidth => listingRect.width;

        public float CurHeight => curY;

        public void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
            GUI.BeginGroup(rect);
        }

        public void End()
        {
            GUI.EndGroup();
        }

        public Rect GetRect(float height)
        {
            var rect = new Rect(0f, curY, ColumnWidth, height);
            curY += height;
            return rect;
        }

        public void Gap(float gapHeight = 12f)
        {
            curY += gapHeight;
        }

        public void GapLine(float gapHeight = 12f)
        {
            Gap(gapHeight);
            Widgets.DrawLineHorizontal(0f, curY, ColumnWidth);
            Gap(28f - gapHeight);
        }

        public void Label(string label)
        {
            Rect rect = GetRect(Text.CalcHeight(label ?? string.Empty, ColumnWidth));
            Widgets.Label(rect, label);
            Gap(verticalSpacing);
        }

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            Rect rect = GetRect(30f - verticalSpacing);
            Widgets.CheckboxLabeled(rect, label, ref checkOn);
            Gap(verticalSpacing);
        }

        public bool ButtonText(string label)
        {
            Rect rect = GetRect(30f);
            bool clicked = Widgets.ButtonText(rect, label);
            Gap(8f);
            return clicked;
        }
    }
}
