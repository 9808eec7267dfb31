using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Wraps the list-area of a <c>UI_GamemodeScreen_Panel</c>'s settings list in
    /// a clipping viewport + scrollbar. Same shape as <see cref="TrinketPickerScrollPatch"/>
    /// (which wraps the trinket-picker icons list): a clipping container with a
    /// ScrollRect around the content root, plus a child Scrollbar. Uses
    /// <see cref="SmoothScrollDriver"/> for wheel smoothing and a
    /// <see cref="ScrollbarPulse"/> for the handle color cycle.
    /// <para>
    /// Patches <c>FillSettings</c> so every settings panel gets wrapped at the
    /// end of build. Most settings lists are short, so the scroll machinery
    /// often stays inert.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeScreen_Panel), "FillSettings")]
    public static class SettingsPanelScrollPatch
    {
        private const string    ScrollViewportName       = "GalnoZo_SettingsScrollViewport";
        private const float     ViewportTopInset         = 0f;
        private const float     ViewportBottomInset      = 30f;
        private const float     SmoothWheelStep          = 20f;
        private const float     SmoothTime               = 0.25f;
        private const float     ScrollbarWidth           = 6f;
        private const float     ScrollbarHandleWidth     = 6f;

        private static readonly Color SettingsPulseColor = new Color(0.25f, 1f, 0.35f, 1f);

        [HarmonyPostfix]
        public static void Postfix(UI_GamemodeScreen_Panel __instance)
        {
            if (__instance == null) return;
            // Runs after SettingsRootRedirectPatch's prefix on the same method, so this wraps the
            // redirected root.
            EnsureScroll(__instance.settingRoot, SettingsPulseColor);
            CustomModeCredit.EnsureForPanel(__instance);
        }

        private static void EnsureScroll(Transform settingRoot, Color pulseColor)
        {
            if (settingRoot == null) return;

            var settingRootRt = settingRoot as RectTransform;
            if (settingRootRt == null) return;

            // Already wrapped — nothing to do.
            if (settingRoot.parent != null && settingRoot.parent.name == ScrollViewportName) return;

            // The viewport is created as a sibling of the content root, so that parent must be a
            // RectTransform.
            var parent = settingRoot.parent as RectTransform;
            if (parent == null) return;

            // Flushes pending layout so rect.size below reflects the current list size before
            // anything is reparented.
            Canvas.ForceUpdateCanvases();

            var originalSize   = settingRootRt.rect.size;
            var originalAnchor = settingRootRt.anchorMin;
            var originalPivot  = settingRootRt.pivot;
            var originalPos    = settingRootRt.anchoredPosition;
            var originalSD     = settingRootRt.sizeDelta;

            // ── 1. Build the clipping viewport ──
            // Anchored like the content root's original footprint, then pulled
            // in by ViewportTopInset at the top and ViewportBottomInset at the bottom.
            var vpGo = new GameObject(ScrollViewportName, typeof(RectTransform));
            var vpRt = (RectTransform)vpGo.transform;
            vpRt.SetParent(parent, false);
            vpRt.anchorMin = originalAnchor;
            vpRt.anchorMax = settingRootRt.anchorMax;
            vpRt.pivot     = originalPivot;
            // With a centre pivot, this keeps the top edge fixed and lifts the bottom edge. With
            // insets 0 and 30: the centre moves up 15 and the height shrinks by 30, so the bottom
            // rises 30.
            float posOffset = ViewportBottomInset - ViewportTopInset;
            vpRt.anchoredPosition = originalPos + new Vector2(0f, posOffset / 2f);
            vpRt.sizeDelta = originalSD + new Vector2(0f, -(ViewportTopInset + ViewportBottomInset));
            // Read before the reparent below so the viewport takes the content root's slot and
            // draw order.
            vpRt.SetSiblingIndex(settingRootRt.GetSiblingIndex());

            // worldPositionStays is false, so the old local layout is carried over. It is replaced
            // immediately below.
            settingRootRt.SetParent(vpRt, false);

            // ── 2. Reparent content root into viewport ──
            // Top-anchored so the content drops downward as it grows.
            settingRootRt.anchorMin = new Vector2(0f, 1f);
            settingRootRt.anchorMax = new Vector2(1f, 1f);
            settingRootRt.pivot     = new Vector2(0.5f, 1f);
            settingRootRt.anchoredPosition = Vector2.zero;
            // Width 0 with stretched anchors means full viewport width. The height starts at the
            // pre-wrap height until the fitter resizes it.
            settingRootRt.sizeDelta = new Vector2(0f, originalSize.y);

            // ── 3. Clipping mask + ScrollRect ──
            vpGo.AddComponent<RectMask2D>();
            var vpImage = vpGo.AddComponent<Image>();
            // The image is invisible, but as a raycast target it lets drag and wheel events reach
            // the ScrollRect over empty gaps between rows.
            vpImage.color = new Color(0f, 0f, 0f, 0f);
            vpImage.raycastTarget = true;

            // Reuse an existing ContentSizeFitter or add one. Vertical
            // PreferredSize keeps sizeDelta.y in sync with the rows' preferred
            // heights; horizontal stays Unconstrained.
            var csf = settingRootRt.GetComponent<ContentSizeFitter>()
                      ?? settingRootRt.gameObject.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Without a vertical fitter the content height would stay fixed at originalSize.y, and
            // longer lists would not scroll.
            csf.verticalFit   = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = vpGo.AddComponent<ScrollRect>();
            scroll.content           = settingRootRt;
            scroll.viewport          = vpRt;
            scroll.horizontal        = false;
            scroll.vertical          = true;
            scroll.movementType      = ScrollRect.MovementType.Clamped;
            scroll.elasticity        = 0.2f;
            // Zero disables the ScrollRect's own wheel handling. Wheel input goes through
            // SmoothScrollDriver instead.
            scroll.scrollSensitivity = 0f;
            scroll.inertia           = true;
            // Applied per second while inertia is on: about 93% of the drag velocity remains after
            // one second.
            scroll.decelerationRate  = 0.93f;

            // ── 4. Build the right-edge scrollbar ──
            BuildScrollbar(vpRt, scroll, pulseColor);

            // ── 5. Smooth-scroll driver ──
            var driver = vpGo.AddComponent<SmoothScrollDriver>();
            driver.scrollRect  = scroll;
            driver.wheelStep   = SmoothWheelStep;
            driver.smoothTime  = SmoothTime;
        }

        /// <summary>
        /// Builds the right-edge scrollbar with the same shape as the picker's:
        /// a full-height track holding a Scrollbar, a Handle child filled with
        /// the panel's pulse color, and <see cref="ScrollbarPulse"/> cycling the
        /// handle's color between black and the pulse color. The scrollbar is
        /// hooked up as the ScrollRect's vertical scrollbar.
        /// </summary>
        private static void BuildScrollbar(RectTransform viewportRt, ScrollRect scroll, Color pulseColor)
        {
            var sb = new GameObject("GalnoZo_SettingsScrollbar", typeof(RectTransform));
            var sbRt = (RectTransform)sb.transform;
            sbRt.SetParent(viewportRt, false);
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 1f);
            sbRt.pivot     = new Vector2(1f, 0.5f);
            // With the right-edge pivot, -(6 * 0.5) - 1 = -4 places the bar's right edge 4 units
            // in from the viewport edge. This is the same inset the picker uses.
            sbRt.anchoredPosition = new Vector2(-ScrollbarWidth * 0.5f - 1f, 0f);
            sbRt.sizeDelta = new Vector2(ScrollbarWidth, 0f);
            // Drawn after the content, so the bar stays on top of the rows.
            sbRt.SetAsLastSibling();

            var track = sb.AddComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.35f);
            track.raycastTarget = true;

            var slidingArea = new GameObject("SlidingArea", typeof(RectTransform));
            var saRt = (RectTransform)slidingArea.transform;
            saRt.SetParent(sbRt, false);
            saRt.anchorMin        = Vector2.zero;
            saRt.anchorMax        = Vector2.one;
            saRt.pivot            = new Vector2(0.5f, 0.5f);
            saRt.anchoredPosition = Vector2.zero;
            saRt.sizeDelta        = Vector2.zero;

            var handle = new GameObject("Handle", typeof(RectTransform));
            var hRt = (RectTransform)handle.transform;
            hRt.SetParent(saRt, false);
            hRt.anchorMin        = Vector2.zero;
            hRt.anchorMax        = Vector2.one;
            hRt.pivot            = new Vector2(0.5f, 0.5f);
            hRt.anchoredPosition = Vector2.zero;
            // The Scrollbar drives the handle's anchors along its axis from size and value. The
            // zero sizeDelta just makes the handle fill those anchors.
            hRt.sizeDelta        = new Vector2(0f, 0f);

            var handleImg = handle.AddComponent<Image>();
            handleImg.color        = pulseColor;
            handleImg.raycastTarget = true;

            var sbComp = sb.AddComponent<Scrollbar>();
            sbComp.handleRect  = hRt;
            sbComp.targetGraphic = handleImg;
            // BottomToTop matches the ScrollRect, where a vertical position of 1 means the top.
            sbComp.direction   = Scrollbar.Direction.BottomToTop;
            // No transition, so Selectable tinting never overrides the colour that ScrollbarPulse
            // sets.
            sbComp.transition  = Selectable.Transition.None;

            var pulse = handle.AddComponent<ScrollbarPulse>();
            pulse.handleImage = handleImg;
            pulse.colorA      = Color.black;
            pulse.colorB      = pulseColor;
            pulse.period      = 1.6f;

            scroll.verticalScrollbar           = sbComp;
            // Permanent keeps the track visible even when the list fits without scrolling.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
    }
}
