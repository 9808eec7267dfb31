using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Wraps the trinket picker's icon grid in a clipping viewport + scrollbar.
    /// Each of the two pickers (trinkets + bindings) gets its own wrap — the
    /// viewport stays where iconRoot was, so sibling UI elements aren't
    /// disturbed. A ScrollRect on the viewport holds the content and a
    /// right-edge Scrollbar; SmoothScrollDriver handles wheel smoothing.
    ///
    /// Postfixes ReloadTrinkets because that's where the game populates the
    /// grid, so our wrap happens after every icon is in place.
    /// </summary>
    [HarmonyPatch(typeof(UI_TrinketPicker), "ReloadTrinkets")]
    public static class TrinketPickerScrollPatch
    {
        private const string    ScrollViewportName   = "GalnoZo_ScrollViewport";
        // The viewport is pulled in from iconRoot by these amounts at the top
        // and at the bottom.
        private const float     ViewportTopInset     = 25f;
        private const float     ViewportBottomInset  = 70f;
        private const float     SmoothWheelStep     = 20f;
        private const float     SmoothTime          = 0.25f;
        private const float     ScrollbarWidth      = 6f;
        private const float     ScrollbarHandleWidth = 6f;

        // Scrollbar pulse tints — alternate between black and the picker's highlight color.
        private static readonly Color TrinketPulseColor = HexToColor("#FD44FF");
        private static readonly Color BindingPulseColor = HexToColor("#E03434");

        [HarmonyPostfix]
        public static void Postfix(UI_TrinketPicker __instance)
        {
            // Each root is wrapped on its own. A null or already-wrapped root is skipped, so
            // repeated ReloadTrinkets calls add no second viewport.
            EnsureScroll(__instance.trinketIconRoot, TrinketPulseColor);
            EnsureScroll(__instance.bindingIconRoot, BindingPulseColor);
        }

        private static Color HexToColor(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            return c;
        }

        private static void EnsureScroll(Transform iconRoot, Color pulseColor)
        {
            if (iconRoot == null) return;

            var iconRootRt = iconRoot as RectTransform;
            if (iconRootRt == null) return;

            // Already wrapped — nothing to do.
            if (iconRoot.parent != null && iconRoot.parent.name == ScrollViewportName) return;

            // The viewport replaces iconRoot inside this parent, so the parent must be a
            // RectTransform.
            var parent = iconRoot.parent as RectTransform;
            if (parent == null) return;

            // Force layout settle so iconRoot.rect.size reflects the grid's
            // configured size.
            Canvas.ForceUpdateCanvases();

            var originalSize   = iconRootRt.rect.size;
            var originalAnchor = iconRootRt.anchorMin;
            var originalPivot  = iconRootRt.pivot;
            var originalPos    = iconRootRt.anchoredPosition;
            var originalSD     = iconRootRt.sizeDelta;

            // ── 1. Build the clipping viewport where iconRoot was ──
            // Anchored like iconRoot's footprint, then pulled in by
            // ViewportTopInset at the top and ViewportBottomInset at the bottom.
            var vpGo = new GameObject(ScrollViewportName, typeof(RectTransform));
            var vpRt = (RectTransform)vpGo.transform;
            vpRt.SetParent(parent, false);
            vpRt.anchorMin = originalAnchor;
            vpRt.anchorMax = iconRootRt.anchorMax;
            vpRt.pivot     = originalPivot;
            // Worked numbers with a centre pivot: top 25 and bottom 70 give an offset of 45. The
            // centre rises 22.5 and the height shrinks by 95, so the top edge drops 25 and the
            // bottom edge rises 70.
            float posOffset = ViewportBottomInset - ViewportTopInset;
            vpRt.anchoredPosition = originalPos + new Vector2(0f, posOffset / 2);
            vpRt.sizeDelta = originalSD + new Vector2(0f, -(ViewportTopInset + ViewportBottomInset));
            // Read before reparenting so the viewport takes iconRoot's place among its siblings
            // and sibling layout is unchanged.
            vpRt.SetSiblingIndex(iconRootRt.GetSiblingIndex());

            // Reparent iconRoot into the viewport.
            iconRootRt.SetParent(vpRt, false);

            // ── 2. Move iconRoot's anchors to top-stretch within viewport ──
            // Top-anchoring lets content drop downward as it grows
            // (instead of growing both ways).
            iconRootRt.anchorMin = new Vector2(0f, 1f);
            iconRootRt.anchorMax = new Vector2(1f, 1f);
            iconRootRt.pivot     = new Vector2(0.5f, 1f);
            iconRootRt.anchoredPosition = Vector2.zero;
            // Width 0 with stretched anchors means full viewport width. The starting height is the
            // grid's height before wrapping.
            iconRootRt.sizeDelta = new Vector2(0f, originalSize.y);

            // ── 3. Clipping mask + ScrollRect ──
            vpGo.AddComponent<RectMask2D>();
            var vpImage = vpGo.AddComponent<Image>();
            vpImage.color = new Color(0, 0, 0, 0);
            // The image is invisible, but raycasts on it let drags and wheel input over gaps
            // between icons reach the ScrollRect.
            vpImage.raycastTarget = true;

            // ContentSizeFitter on iconRoot so its sizeDelta.y tracks the
            // grid's preferred height. Horizontal axis is kept unconstrained.
            var csf = iconRootRt.GetComponent<ContentSizeFitter>();
            if (csf == null)
                csf = iconRootRt.gameObject.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Only vertical is fitted. The grid's width stays tied to the viewport through the
            // stretched anchors.
            csf.verticalFit   = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = vpGo.AddComponent<ScrollRect>();
            scroll.content           = iconRootRt;
            scroll.viewport          = vpRt;
            scroll.horizontal        = false;
            scroll.vertical          = true;
            // Clamped stops the content at its ends with no overshoot.
            scroll.movementType      = ScrollRect.MovementType.Clamped;
            scroll.elasticity        = 0.2f;
            scroll.scrollSensitivity = 0f;
            scroll.inertia           = true;
            // Applied per second while inertia is on: about 93% of the fling velocity remains
            // after one second.
            scroll.decelerationRate  = 0.93f;

            // ── 4. Build a right-edge scrollbar inside the viewport ──
            BuildScrollbar(vpRt, scroll, pulseColor);

            // ── 5. Smooth-scroll driver ──
            // The ScrollRect's scrollSensitivity is zeroed, so this component
            // owns wheel scrolling + smoothing.
            var driver = vpGo.AddComponent<SmoothScrollDriver>();
            driver.scrollRect  = scroll;
            driver.wheelStep   = SmoothWheelStep;
            driver.smoothTime  = SmoothTime;
        }

        private static void BuildScrollbar(RectTransform viewportRt, ScrollRect scroll, Color pulseColor)
        {
            // Track is a thin full-height strip inset from the right edge of the
            // viewport; the handle is a child of the track's sliding area.
            const float scrollbarInset = 4f;
            var sb = new GameObject("GalnoZo_Scrollbar", typeof(RectTransform));
            var sbRt = (RectTransform)sb.transform;
            sbRt.SetParent(viewportRt, false);
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 1f);
            sbRt.pivot     = new Vector2(1f, 0.5f);
            // With the right-edge pivot, the bar's right edge sits scrollbarInset units in from
            // the viewport's right edge.
            sbRt.anchoredPosition = new Vector2(-scrollbarInset, 0f);
            sbRt.sizeDelta = new Vector2(ScrollbarWidth, 0f);
            // Drawn after iconRoot, so the bar stays above the icons.
            sbRt.SetAsLastSibling();

            var track = sb.AddComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.35f);
            track.raycastTarget = true;

            var slidingArea = new GameObject("SlidingArea", typeof(RectTransform));
            var saRt = (RectTransform)slidingArea.transform;
            saRt.SetParent(sbRt, false);
            saRt.anchorMin = Vector2.zero;
            saRt.anchorMax = Vector2.one;
            saRt.pivot     = new Vector2(0.5f, 0.5f);
            saRt.anchoredPosition = Vector2.zero;
            saRt.sizeDelta = Vector2.zero;

            var handle = new GameObject("Handle", typeof(RectTransform));
            var hRt = (RectTransform)handle.transform;
            hRt.SetParent(saRt, false);
            hRt.anchorMin = Vector2.zero;
            hRt.anchorMax = Vector2.one;
            hRt.pivot     = new Vector2(0.5f, 0.5f);
            hRt.anchoredPosition = Vector2.zero;
            hRt.sizeDelta = new Vector2(0f, 0f); // horizontal stretch to slidingArea; vertical set by Scrollbar

            var handleImg = handle.AddComponent<Image>();
            handleImg.color = pulseColor;
            handleImg.raycastTarget = true;

            var sbComp = sb.AddComponent<Scrollbar>();
            sbComp.handleRect     = hRt;
            sbComp.targetGraphic  = handleImg;
            // BottomToTop matches the ScrollRect, where a vertical position of 1 is the top of the
            // grid.
            sbComp.direction      = Scrollbar.Direction.BottomToTop;
            // No transition, so Selectable colour tints never override the pulse colour.
            sbComp.transition     = Selectable.Transition.None;

            // Pulse the handle color between black and the picker's highlight color.
            var pulse = handle.AddComponent<ScrollbarPulse>();
            pulse.handleImage = handleImg;
            pulse.colorA      = Color.black;
            pulse.colorB      = pulseColor;
            pulse.period      = 1.6f;

            scroll.verticalScrollbar           = sbComp;
            // Permanent keeps the track shown even when every icon fits in the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
    }
}
