/*
 * Shows a dial window where the player picks a form for one pawn, then transforms into it or
 * reverts. The constructor builds the form list and starts on the pawn's active form if it has
 * one. Each GUI pass handles right-click dismiss and scroll input first, then settles any finished
 * slide, then draws the dial layers, arrows, center button, status line and info panel in that
 * order. Selection changes go through CycleSelection, which sets the index pair and timestamp that
 * GetTransitionProgress and ResolveFinishedTransition read to animate the carousel. A center click
 * acts only when GetDisabledReason returns nothing, and closes the window afterward.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    public sealed class Dialog_OmnitrixSelector : Window
    {
        /// <summary>
        /// Panel fill and outline used in place of the dial art when the layered textures are not
        /// available.
        /// </summary>
        private static readonly Color FallbackPanelColor = new Color(0.06f, 0.07f, 0.06f, 0.96f);
        private static readonly Color FallbackOutlineColor = new Color(0.24f, 0.29f, 0.24f);
        private static readonly Color OmnitrixGreen = new Color(0.67f, 1f, 0.14f);
        private static readonly Color OmnitrixGreenHover = new Color(0.80f, 1f, 0.34f);
        private static readonly Color DisabledColor = new Color(0.40f, 0.42f, 0.40f, 0.95f);
        /// <summary>
        /// Side length of the square dial, which is centered horizontally near the top of the
        /// window.
        /// </summary>
        private const float SelectorSize = 320f;
        /// <summary>
        /// Slide length in seconds of real time, measured with Time.realtimeSinceStartup so game
        /// speed does not change it.
        /// </summary>
        private const float TransitionDuration = 0.2f;
        /// <summary>
        /// Horizontal gap between neighboring silhouettes, and also how far the strip moves for
        /// each step.
        /// </summary>
        private const float CarouselSpacing = 92f;
        private const float CarouselBaseSize = 96f;

        private readonly Pawn pawn;
        private readonly List<FormDef> forms;
        /// <summary>
        /// Index of the selected form in forms; it may be out of range when the list is empty,
        /// which CurrentForm handles.
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// Index the carousel is still laid out around during a slide; when it equals currentIndex,
        /// no slide is running.
        /// </summary>
        private int previousIndex;
        private float transitionStartRealtime;
        /// <summary>
        /// Plus one or minus one while a slide runs, and zero once ResolveFinishedTransition ends
        /// it.
        /// </summary>
        private int transitionDirection;

        public Dialog_OmnitrixSelector(Pawn pawn)
        {
            this.pawn = pawn;
            this.forms = TransformationUtility.GetAvailableForms(pawn);

            var transformation = TransformationUtility.GetActiveTransformation(pawn);
            // The active form can be missing from the available list, so it is put first to keep
            // it visible and selectable on open.
            if (transformation?.ActiveForm != null && !this.forms.Contains(transformation.ActiveForm))
            {
                this.forms.Insert(0, transformation.ActiveForm);
            }

            this.currentIndex = GetInitialIndex(transformation?.ActiveForm);
            // Making both indices equal means the window opens with no slide in progress.
            this.previousIndex = this.currentIndex;

            // The window does not pause the game, leaves input outside it free, closes on Escape
            // or an outside click, and draws no background of its own so the dial art stands
            // alone.
            this.layer = WindowLayer.GameUI;
            this.doCloseX = false;
            this.doCloseButton = false;
            this.closeOnAccept = false;
            this.closeOnCancel = true;
            this.closeOnClickedOutside = true;
            this.forcePause = false;
            this.preventCameraMotion = false;
            this.onlyOneOfTypeAllowed = false;
            this.absorbInputAroundWindow = false;
            this.resizeable = false;
            this.draggable = false;
            this.drawShadow = false;
            this.doWindowBackground = false;
            this.focusWhenOpened = true;
        }

        public override Vector2 InitialSize => new Vector2(420f, 420f);

        /// <summary>
        /// Returns null for an empty list or an out-of-range index, and every caller must handle
        /// that null.
        /// </summary>
        private FormDef CurrentForm => this.forms.Count == 0 || this.currentIndex < 0 || this.currentIndex >= this.forms.Count ? null : this.forms[this.currentIndex];

        /// <summary>
        /// Looked up again on every access, so status and tooltips follow a transform or revert
        /// made while the window is open.
        /// </summary>
        private Hediff_TransformationState ActiveTransformation => TransformationUtility.GetActiveTransformation(this.pawn);

        private bool IsTransformed => this.ActiveTransformation != null;

        private static string GetSelectorDisplayLabel(FormDef form)
        {
            // The Alien X form always shows "????" instead of its label, and a null form shows the
            // translated unavailable text.
            return form?.IsAlienXForm == true ? "????" : form != null ? form.LabelCap.ToString() : "Belritec_Ben10_SelectorUnavailable".Translate().ToString();
        }

        private static string GetSelectorDisplayDescription(FormDef form, string fallback = null)
        {
            // The fallback is used when the form is null or has no description. DrawInfoPanel
            // passes the disabled reason here, so an empty list shows why nothing can be chosen.
            return form?.IsAlienXForm == true ? "????" : form?.description ?? fallback;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Closes as soon as the pawn is gone or dead, so nothing below runs against a dead
            // pawn.
            if (this.pawn == null || this.pawn.Dead)
            {
                this.Close();
                return;
            }

            // Input is handled before drawing, so a scroll step already appears in this frame's
            // carousel.
            this.HandleDismissInput(inRect);
            this.HandleScrollInput(inRect);
            this.ResolveFinishedTransition();

            Rect drawRegion = inRect.ContractedBy(4f);
            if (!OmnitrixSelectorTextures.HasLayeredArt)
            {
                Widgets.DrawBoxSolidWithOutline(drawRegion, FallbackPanelColor, FallbackOutlineColor, 2);
            }

            Rect dialRect = new Rect((inRect.width - SelectorSize) * 0.5f, 4f, SelectorSize, SelectorSize);
            Rect centerRect = OmnitrixSelectorTextures.GetWindowRect(dialRect);
            float arrowSize = 50f;
            Rect leftArrowRect = new Rect(dialRect.x + 10f, dialRect.center.y - arrowSize * 0.5f, arrowSize, arrowSize);
            Rect rightArrowRect = new Rect(dialRect.xMax - arrowSize - 10f, dialRect.center.y - arrowSize * 0.5f, arrowSize, arrowSize);
            // The status strip starts 12 pixels above the bottom edge of the dial, so it overlaps
            // the dial's lower rim.
            Rect statusRect = new Rect(18f, dialRect.yMax - 12f, inRect.width - 36f, 30f);
            Rect infoRect = new Rect(20f, inRect.height - 95f, inRect.width - 40f, 78f);

            // Draw order sets stacking: the arrows and the invisible center button are drawn over
            // the dial art.
            this.DrawDial(dialRect, centerRect);
            this.DrawArrow(leftArrowRect, left: true);
            this.DrawArrow(rightArrowRect, left: false);
            this.DrawCenterAction(centerRect);
            this.DrawStatus(statusRect);
            this.DrawInfoPanel(infoRect);
        }

        private int GetInitialIndex(FormDef activeForm)
        {
            // Falls back to the first entry when no form is active or the active form is not in
            // the list.
            if (activeForm == null)
            {
                return 0;
            }

            int activeIndex = this.forms.IndexOf(activeForm);
            return activeIndex >= 0 ? activeIndex : 0;
        }

        private void HandleDismissInput(Rect inRect)
        {
            Event currentEvent = Event.current;
            // Mouse button 1 is the right button; the event is consumed so the click does not
            // reach the map underneath.
            if (currentEvent.type == EventType.MouseDown && currentEvent.button == 1 && inRect.Contains(currentEvent.mousePosition))
            {
                this.Close();
                currentEvent.Use();
            }
        }

        private void HandleScrollInput(Rect inRect)
        {
            Event currentEvent = Event.current;
            // Scrolling does nothing outside the window or when there is nothing to cycle to.
            if (currentEvent.type != EventType.ScrollWheel || !inRect.Contains(currentEvent.mousePosition) || this.forms.Count <= 1)
            {
                return;
            }

            // Scrolling down (positive delta) moves to the next form, and scrolling up moves to
            // the previous one.
            int direction = currentEvent.delta.y > 0f ? 1 : -1;
            this.CycleSelection(direction);
            currentEvent.Use();
        }

        /// <summary>
        /// Layers are drawn base, window back, silhouettes, mask, then overlay, so the mask and
        /// overlay can cover silhouettes that fall outside the dial's window.
        /// </summary>
        private void DrawDial(Rect dialRect, Rect centerRect)
        {
            if (OmnitrixSelectorTextures.DialBase != null)
            {
                GUI.DrawTexture(dialRect, OmnitrixSelectorTextures.DialBase, ScaleMode.ScaleToFit, true);
            }
            else
            {
                Widgets.DrawBoxSolidWithOutline(dialRect, FallbackPanelColor, FallbackOutlineColor, 2);
            }

            if (OmnitrixSelectorTextures.WindowBack != null)
            {
                GUI.DrawTexture(dialRect, OmnitrixSelectorTextures.WindowBack, ScaleMode.ScaleToFit, true);
            }
            else
            {
                Widgets.DrawBoxSolid(centerRect, new Color(0.67f, 1f, 0.14f, 0.95f));
            }

            this.DrawSilhouetteCarousel(centerRect);

            if (OmnitrixSelectorTextures.WindowMask != null)
            {
                GUI.DrawTexture(dialRect, OmnitrixSelectorTextures.WindowMask, ScaleMode.ScaleToFit, true);
            }

            if (OmnitrixSelectorTextures.DialOverlay != null)
            {
                GUI.DrawTexture(dialRect, OmnitrixSelectorTextures.DialOverlay, ScaleMode.ScaleToFit, true);
            }

        }

        private void DrawSilhouetteCarousel(Rect centerRect)
        {
            // The group makes coordinates relative to centerRect and clips drawing to it, so both
            // return paths must call EndGroup.
            GUI.BeginGroup(centerRect);

            if (this.forms.Count == 0)
            {
                Rect errorRect = new Rect(6f, centerRect.height * 0.5f - 10f, centerRect.width - 12f, 24f);
                // Text anchor, font and GUI color are shared global state, so they are reset after
                // the label.
                Text.Anchor = TextAnchor.MiddleCenter;
                Text.Font = GameFont.Tiny;
                GUI.color = Color.black;
                Widgets.Label(errorRect, "Belritec_Ben10_SelectorUnavailable".Translate());
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                Text.Font = GameFont.Small;
                GUI.EndGroup();
                return;
            }

            float progress = this.GetTransitionProgress();
            // Slots are placed around previousIndex and the whole strip moves against the
            // direction of travel. Stepping right: the new form starts at +92, sits at +46 halfway
            // through, and reaches 0 when the slide ends. Once the indices match, its offset is 0
            // again, so the position does not jump.
            float horizontalOffset = (this.previousIndex == this.currentIndex) ? 0f : (-this.transitionDirection * progress * CarouselSpacing);
            float centerX = centerRect.width * 0.5f;
            float centerY = centerRect.height * 0.5f;

            for (int i = 0; i < this.forms.Count; i++)
            {
                // Uses the shortest signed distance around the list, so the last form appears
                // directly left of the first.
                int offset = WrappedDistance(this.previousIndex, i, this.forms.Count);
                float slotOffset = (offset * CarouselSpacing) + horizontalOffset;

                // Slots far outside the visible width are skipped, which saves drawing them.
                if (Mathf.Abs(slotOffset) > centerRect.width + CarouselSpacing)
                {
                    continue;
                }

                // Emphasis falls from 1 at the center to 0 at 1.75 spacings (161 px). A neighbor
                // at 92 px gets about 0.43, so its scale is about 0.84 (size about 80 px) and its
                // alpha is about 0.53.
                float emphasis = Mathf.Clamp01(1f - Mathf.Abs(slotOffset) / (CarouselSpacing * 1.75f));
                float scale = Mathf.Lerp(0.7f, 1.02f, emphasis);
                float alpha = Mathf.Lerp(0.18f, 1f, emphasis);
                float size = CarouselBaseSize * scale;
                Rect rect = new Rect(centerX + slotOffset - size * 0.5f, centerY - size * 0.5f, size, size);
                Texture2D tex = OmnitrixSelectorTextures.GetSilhouette(this.forms[i]);

                // The alpha tint is restored so later drawing is not faded.
                Color previousColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                Widgets.DrawTextureFitted(rect, tex, 1f);
                GUI.color = previousColor;
            }

            GUI.EndGroup();
        }

        private void DrawArrow(Rect rect, bool left)
        {
            // With one form or none, both arrows are drawn grey with the unavailable tooltip and
            // do not respond to clicks.
            bool enabled = this.forms.Count > 1;
            Texture2D texture = left ? OmnitrixSelectorTextures.ArrowLeft : OmnitrixSelectorTextures.ArrowRight;
            if (texture == null)
            {
                // BadTex takes the place of a missing arrow texture, so the button stays visible
                // and clickable.
                texture = BaseContent.BadTex;
            }

            if (!enabled)
            {
                Widgets.ButtonImageFitted(rect, texture, DisabledColor, DisabledColor);
                TooltipHandler.TipRegion(rect, "Belritec_Ben10_SelectorUnavailable".Translate());
                return;
            }

            if (Widgets.ButtonImageFitted(rect, texture, OmnitrixGreen, OmnitrixGreenHover))
            {
                this.CycleSelection(left ? -1 : 1);
            }

            TooltipHandler.TipRegion(rect, left ? "Belritec_Ben10_SelectorPreviousForm".Translate() : "Belritec_Ben10_SelectorNextForm".Translate());
        }

        private void DrawCenterAction(Rect rect)
        {
            // Computed once per frame and shared by the hover tint, the click check and the
            // tooltip, so all three agree.
            string disabledReason = this.GetDisabledReason();
            bool hovered = rect.Contains(Event.current.mousePosition);
            if (hovered)
            {
                // The hover highlight is dimmer when the action is disabled.
                Widgets.DrawBoxSolid(rect, new Color(1f, 1f, 1f, string.IsNullOrEmpty(disabledReason) ? 0.06f : 0.03f));
            }

            if (Widgets.ButtonInvisible(rect))
            {
                if (string.IsNullOrEmpty(disabledReason))
                {
                    // While transformed, a click always reverts, whatever form the carousel shows.
                    if (this.IsTransformed)
                    {
                        TransformationUtility.Revert(this.pawn);
                    }
                    else if (this.CurrentForm != null)
                    {
                        TransformationUtility.Transform(this.pawn, this.CurrentForm);
                    }

                    // The window closes after a transform or revert, but stays open after a click
                    // while disabled.
                    this.Close();
                }
            }

            TooltipHandler.TipRegion(rect, this.GetCenterTooltip(disabledReason));
        }

        private void DrawStatus(Rect rect)
        {
            Text.Anchor = TextAnchor.MiddleCenter;
            Text.Font = GameFont.Small;
            GUI.color = Color.white;
            Widgets.Label(rect, this.GetStatusText());
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// The panel shows the selected form's label above its description. Alien X is masked in
        /// both, and when no form is selected the disabled reason is shown instead.
        /// </summary>
        private void DrawInfoPanel(Rect rect)
        {
            Widgets.DrawBoxSolidWithOutline(rect, new Color(0.05f, 0.06f, 0.05f, 0.88f), new Color(0.23f, 0.26f, 0.23f));

            FormDef displayedForm = this.CurrentForm;
            Rect labelRect = new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, 22f);
            Rect bodyRect = new Rect(rect.x + 10f, rect.y + 30f, rect.width - 20f, rect.height - 38f);
            string description = GetSelectorDisplayDescription(displayedForm, this.GetDisabledReason());

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperCenter;
            Widgets.Label(labelRect, GetSelectorDisplayLabel(displayedForm));

            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Tiny;
            Widgets.Label(bodyRect, description);

            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Follows the same branches as the center click, so the tooltip names what a click will do
        /// or why it will not.
        /// </summary>
        private string GetCenterTooltip(string disabledReason)
        {
            if (!string.IsNullOrEmpty(disabledReason))
            {
                return disabledReason;
            }

            if (this.IsTransformed)
            {
                return "Belritec_Ben10_SelectorRevert".Translate();
            }

            return this.CurrentForm == null ? "Belritec_Ben10_SelectorUnavailable".Translate() : "Belritec_Ben10_SelectorTransformInto".Translate(GetSelectorDisplayLabel(this.CurrentForm));
        }

        /// <summary>
        /// Priority is remaining duration while transformed, then cooldown, then the selected
        /// form's transform prompt.
        /// </summary>
        private string GetStatusText()
        {
            if (this.IsTransformed)
            {
                string duration = this.ActiveTransformation.IsDurationInfinite
                    ? "Belritec_Ben10_Infinite".Translate().ToString()
                    : this.ActiveTransformation.TicksRemaining.ToStringTicksToPeriod();
                return "Belritec_Ben10_SelectorDurationRemaining".Translate(duration);
            }

            if (TransformationUtility.IsOnCooldown(this.pawn))
            {
                return "Belritec_Ben10_SelectorCooldownRemaining".Translate(Ben10TuningUtility.FormatCooldownLabel(TransformationUtility.GetCooldownTicksRemaining(this.pawn)));
            }

            return this.CurrentForm != null
                ? "Belritec_Ben10_SelectorTransformInto".Translate(GetSelectorDisplayLabel(this.CurrentForm))
                : "Belritec_Ben10_SelectorUnavailable".Translate();
        }

        /// <summary>
        /// Null means the center action is allowed. Reverting is never blocked here. Otherwise the
        /// checks run in order: no forms, then cooldown, then downed, and the first match is
        /// returned.
        /// </summary>
        private string GetDisabledReason()
        {
            if (this.IsTransformed)
            {
                return null;
            }

            if (this.forms.Count == 0)
            {
                return "Belritec_Ben10_SelectorNoForms".Translate();
            }

            if (TransformationUtility.IsOnCooldown(this.pawn))
            {
                return "Belritec_Ben10_SelectorCooldownRemaining".Translate(Ben10TuningUtility.FormatCooldownLabel(TransformationUtility.GetCooldownTicksRemaining(this.pawn)));
            }

            if (this.pawn.Downed)
            {
                return "Belritec_Ben10_SelectorDowned".Translate();
            }

            return null;
        }

        /// <summary>
        /// Does nothing with one form or none. Otherwise it starts a new slide from the last
        /// selected form and plays the change sound.
        /// </summary>
        private void CycleSelection(int direction)
        {
            if (this.forms.Count <= 1)
            {
                return;
            }

            direction = direction >= 0 ? 1 : -1;
            this.previousIndex = this.currentIndex;
            // Adding Count before the modulo keeps the result non-negative: index 0, step -1, five
            // forms gives (0 - 1 + 5) % 5 = 4.
            this.currentIndex = (this.currentIndex + direction + this.forms.Count) % this.forms.Count;
            this.transitionDirection = direction;
            this.transitionStartRealtime = Time.realtimeSinceStartup;
            Ben10SoundUtility.PlayChange(this.pawn);
        }

        /// <summary>
        /// Returns 1 when no slide is running. Otherwise it eases elapsed time over 0.2 s with
        /// SmoothStep, so 0.1 s gives 0.5.
        /// </summary>
        private float GetTransitionProgress()
        {
            if (this.previousIndex == this.currentIndex)
            {
                return 1f;
            }

            float elapsed = Time.realtimeSinceStartup - this.transitionStartRealtime;
            float t = Mathf.Clamp01(elapsed / TransitionDuration);
            return Mathf.SmoothStep(0f, 1f, t);
        }

        /// <summary>
        /// After 0.2 s, previousIndex catches up to currentIndex, which ends the slide and resets
        /// the direction.
        /// </summary>
        private void ResolveFinishedTransition()
        {
            if (this.previousIndex == this.currentIndex)
            {
                return;
            }

            float elapsed = Time.realtimeSinceStartup - this.transitionStartRealtime;
            if (elapsed >= TransitionDuration)
            {
                this.previousIndex = this.currentIndex;
                this.transitionDirection = 0;
            }
        }

        /// <summary>
        /// Returns the signed step count from origin to target around a ring of count items, or 0
        /// when the ring is empty. Example: origin 0, target 4, count 5 gives forward 4 and
        /// backward -1, so the result is -1. On a tie (count 4, target 2), the forward value 2 is
        /// kept.
        /// </summary>
        private static int WrappedDistance(int origin, int target, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            int forward = (target - origin + count) % count;
            int backward = forward - count;
            return Mathf.Abs(forward) <= Mathf.Abs(backward) ? forward : backward;
        }
    }
}
