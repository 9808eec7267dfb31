/*
 * Wraps a trinket picker's description text in a masked viewport and, while the text is taller
 * than the space it first had, scrolls it down and back up in a loop. A Harmony postfix on the
 * picker's Initialize calls Ensure. Ensure reparents the text under a new RectMask2D object that
 * copies the text's old layout, adds a ContentSizeFitter so the text grows to its preferred
 * height, and attaches a driver holding the original geometry. Each frame the driver re-measures
 * the text. It shrinks the viewport and enables the mask only while the text overflows, and steps
 * a pause, scroll, pause, scroll cycle on unscaled time.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    internal static class DescriptionAutoScroll
    {
        /// <summary>
        /// Ensure checks the text's parent for this name, so a second call finds the existing
        /// wrapper instead of wrapping the text again.
        /// </summary>
        const string ViewportName = "GalnoZo_DescAutoScrollViewport";
        /// <summary>
        /// While the text overflows, ApplyMode shrinks the viewport's height by this many pixels.
        /// </summary>
        const float WrapperTopInset = 18f;
        /// <summary>
        /// Anchored Y the text rests at during the top pause, so scrolling starts this many pixels
        /// in.
        /// </summary>
        const float ContentTopOffset = 10f;

        /// <summary>
        /// Returns without changes when the picker, its description text, the text's RectTransform
        /// or its parent is missing. If the text already sits in a wrapper, it only re-adds a
        /// driver when none exists, taking the wrapper's current geometry as the original.
        /// </summary>
        public static void Ensure(UI_TrinketPicker picker)
        {
            if (picker == null) return;
            var text = PickerReflection.DescriptionTextField.Get(picker) as TMP_Text;
            if (text == null) return;

            var content = text.rectTransform;
            if (content == null) return;

            var parent = content.parent as RectTransform;
            if (parent == null) return;

            if (parent.name == ViewportName)
            {
                if (parent.GetComponent<DescriptionAutoScrollDriver>() == null)
                    AttachDriver(parent, content, text,
                        parent.GetComponent<RectMask2D>(),
                        parent.anchoredPosition, parent.sizeDelta,
                        parent.rect.height, parent.pivot.y);
                return;
            }

            // Forces a layout pass so rect.size reflects the laid-out height. The captured height
            // becomes the driver's overflow threshold.
            Canvas.ForceUpdateCanvases();
            Vector2 origSize = content.rect.size;
            Vector2 origAnchorMin = content.anchorMin;
            Vector2 origAnchorMax = content.anchorMax;
            Vector2 origPivot = content.pivot;
            Vector2 origAnchoredPos = content.anchoredPosition;
            Vector2 origSizeDelta = content.sizeDelta;
            int origSibling = content.GetSiblingIndex();

            // The wrapper copies the text's anchors, pivot, position, size and sibling index, so
            // it takes the exact slot the text held in its parent.
            var wrapperGo = new GameObject(ViewportName, typeof(RectTransform));
            var viewport = (RectTransform)wrapperGo.transform;
            viewport.SetParent(parent, false);
            viewport.anchorMin = origAnchorMin;
            viewport.anchorMax = origAnchorMax;
            viewport.pivot = origPivot;
            viewport.anchoredPosition = origAnchoredPos;
            viewport.sizeDelta = origSizeDelta;
            viewport.SetSiblingIndex(origSibling);

            // The mask starts enabled. The driver's first ApplyMode turns it off if the text fits.
            var mask = wrapperGo.AddComponent<RectMask2D>();

            // Reparenting with worldPositionStays false makes the values set next relative to the
            // viewport. The text is stretched across the width, pinned to the top edge with a top
            // pivot, and keeps its original height until the fitter resizes it.
            content.SetParent(viewport, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, origSize.y);

            // An existing fitter is reused. Vertical PreferredSize makes the text's height follow
            // its content, and that height is what the driver compares with the original.
            var csf = content.GetComponent<ContentSizeFitter>()
                ?? content.gameObject.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The text's pre-wrap geometry now also describes the viewport, so these are the
            // values ApplyMode restores when the text fits.
            AttachDriver(viewport, content, text, mask,
                origAnchoredPos, origSizeDelta, origSize.y, origPivot.y);
        }

        /// <summary>
        /// Adds the driver to the viewport and copies the geometry and both inset constants into
        /// its public fields. It does not check for an existing driver, so Ensure does that before
        /// calling it.
        /// </summary>
        static void AttachDriver(RectTransform viewport, RectTransform content, TMP_Text text,
            RectMask2D mask, Vector2 originalAnchoredPos, Vector2 originalSizeDelta,
            float originalHeight, float pivotY)
        {
            var driver = viewport.gameObject.AddComponent<DescriptionAutoScrollDriver>();
            driver.viewport = viewport;
            driver.content = content;
            driver.text = text;
            driver.mask = mask;
            driver.originalViewportAnchoredPos = originalAnchoredPos;
            driver.originalViewportSizeDelta = originalSizeDelta;
            driver.originalHeight = originalHeight;
            driver.viewportPivotY = pivotY;
            driver.wrapperTopInset = WrapperTopInset;
            driver.contentTopOffset = ContentTopOffset;
        }
    }

    /// <summary>
    /// Public fields are filled by AttachDriver or are tuning values in pixels and seconds. The
    /// private fields hold the cycle state between frames.
    /// </summary>
    public class DescriptionAutoScrollDriver : MonoBehaviour
    {
        /// <summary>
        /// The cycle runs PauseTop, ScrollDown, PauseBottom, ScrollUp, then back to PauseTop. Reset
        /// is entered only when the text changes; it eases to the top and then goes to PauseTop.
        /// </summary>
        private enum Phase { PauseTop, ScrollDown, PauseBottom, ScrollUp, Reset }

        public RectTransform viewport;
        public RectTransform content;
        public TMP_Text text;
        public RectMask2D mask;
        public Vector2 originalViewportAnchoredPos;
        public Vector2 originalViewportSizeDelta;
        /// <summary>
        /// Height of the text before wrapping. Content taller than this by more than half a pixel
        /// counts as overflowing.
        /// </summary>
        public float originalHeight;
        /// <summary>
        /// Multiplies how far ApplyMode moves the viewport down when the top inset is applied.
        /// </summary>
        public float viewportPivotY = 1f;
        public float wrapperTopInset = 18f;
        public float contentTopOffset = 10f;
        public float pauseTopSeconds = 1.5f;
        public float pauseBottomSeconds = 1.0f;
        public float scrollPixelsPerSecond = 12f;
        public float scrollSeconds = 3f;
        public float resetLerpSeconds = 0.2f;

        /// <summary>
        /// Null means no mode has been applied yet, so the first Update always calls ApplyMode.
        /// </summary>
        private bool? _wrapperActiveLast;
        private Phase _phase = Phase.PauseTop;
        private float _phaseT;
        private float _resetFromY;
        /// <summary>
        /// A difference from the current string triggers a relayout and a Reset ease back to the
        /// top.
        /// </summary>
        private string _lastText;

        /// <summary>
        /// Restarts the cycle at the top and makes the next Update apply the mode again.
        /// </summary>
        void OnEnable()
        {
            _phase = Phase.PauseTop;
            _phaseT = 0f;
            _wrapperActiveLast = null;
        }

        void Update()
        {
            if (viewport == null || content == null || text == null) return;

            bool textChanged = text.text != _lastText;
            if (textChanged)
            {
                _lastText = text.text;
                // Relayout so the fitter's new height shows in content.rect this same frame.
                Canvas.ForceUpdateCanvases();
            }

            float contentHeight = content.rect.height;
            // The half-pixel margin keeps small layout rounding from switching the mode back and
            // forth.
            bool needsWrapper = contentHeight > originalHeight + 0.5f;

            if (_wrapperActiveLast != needsWrapper)
            {
                ApplyMode(needsWrapper);
                _wrapperActiveLast = needsWrapper;
            }

            // When the text fits, the cycle is held at its start so the next overflow begins with
            // the top pause. ApplyMode has already put Y back to 0.
            if (!needsWrapper)
            {
                _phase = Phase.PauseTop;
                _phaseT = 0f;
                return;
            }

            // Example: originalHeight 100 and content height 160 give viewportH 82, overflow 78,
            // bottomY 78 and distance 68, so duration is max(3, 68/12 ≈ 5.67) = 5.67 s. bottomY
            // never drops below topY, so a small overflow gives zero distance and a 3 s scroll
            // that does not move.
            float viewportH = Mathf.Max(1f, originalHeight - wrapperTopInset);
            float overflow = contentHeight - viewportH;
            float topY = contentTopOffset;
            float bottomY = Mathf.Max(topY, overflow);
            float distance = Mathf.Max(0f, bottomY - topY);
            float duration = Mathf.Max(scrollSeconds, distance / Mathf.Max(1f, scrollPixelsPerSecond));

            // A text change while overflowing starts an ease from wherever the text is now back to
            // topY, interrupting any phase.
            if (textChanged)
            {
                _resetFromY = content.anchoredPosition.y;
                _phase = Phase.Reset;
                _phaseT = 0f;
            }

            // Unscaled time keeps the cycle running even when the game's time scale is zero.
            _phaseT += Time.unscaledDeltaTime;

            switch (_phase)
            {
                case Phase.Reset:
                {
                    // The 0.01 s floor avoids dividing by zero if resetLerpSeconds is set to zero
                    // or below.
                    float t = Mathf.Clamp01(_phaseT / Mathf.Max(0.01f, resetLerpSeconds));
                    SetY(Mathf.Lerp(_resetFromY, topY, t));
                    if (t >= 1f)
                    {
                        _phase = Phase.PauseTop;
                        _phaseT = 0f;
                    }
                    break;
                }
                case Phase.PauseTop:
                    SetY(topY);
                    if (_phaseT >= pauseTopSeconds)
                    {
                        _phase = Phase.ScrollDown;
                        _phaseT = 0f;
                    }
                    break;
                case Phase.ScrollDown:
                {
                    float t = Mathf.Clamp01(_phaseT / Mathf.Max(0.01f, duration));
                    // SmoothStep eases in and out. A larger Y moves the top-anchored text upward,
                    // bringing lower lines into view.
                    SetY(Mathf.SmoothStep(topY, bottomY, t));
                    if (t >= 1f)
                    {
                        _phase = Phase.PauseBottom;
                        _phaseT = 0f;
                    }
                    break;
                }
                case Phase.PauseBottom:
                    SetY(bottomY);
                    if (_phaseT >= pauseBottomSeconds)
                    {
                        _phase = Phase.ScrollUp;
                        _phaseT = 0f;
                    }
                    break;
                case Phase.ScrollUp:
                {
                    float t = Mathf.Clamp01(_phaseT / Mathf.Max(0.01f, duration));
                    SetY(Mathf.SmoothStep(bottomY, topY, t));
                    if (t >= 1f)
                    {
                        _phase = Phase.PauseTop;
                        _phaseT = 0f;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// The viewport moves down by wrapperTopInset × (1 − pivotY) and loses wrapperTopInset of
        /// height. With pivot Y 1 it does not move and only shrinks by 18; with pivot Y 0 it also
        /// moves down 18.
        /// </summary>
        void ApplyMode(bool useWrapper)
        {
            if (useWrapper)
            {
                float anchorShift = -wrapperTopInset * (1f - viewportPivotY);
                viewport.anchoredPosition = originalViewportAnchoredPos
                    + new Vector2(0f, anchorShift);
                viewport.sizeDelta = originalViewportSizeDelta
                    + new Vector2(0f, -wrapperTopInset);
                if (mask != null && !mask.enabled) mask.enabled = true;
            }
            else
            {
                viewport.anchoredPosition = originalViewportAnchoredPos;
                viewport.sizeDelta = originalViewportSizeDelta;
                if (mask != null && mask.enabled) mask.enabled = false;
                // Switching back to fit mode puts the text's Y at 0, where Ensure placed it when
                // wrapping.
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
            }
        }

        /// <summary>
        /// Writes only when Y differs by more than 0.001, so pauses do not rewrite an unchanged
        /// position every frame.
        /// </summary>
        void SetY(float y)
        {
            var a = content.anchoredPosition;
            if (Mathf.Abs(a.y - y) > 0.001f)
                content.anchoredPosition = new Vector2(a.x, y);
        }
    }

    /// <summary>
    /// Runs after the picker's Initialize. Any exception is logged as a warning with its message
    /// and not rethrown, so picker setup carries on.
    /// </summary>
    [HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.Initialize))]
    public static class DescriptionAutoScrollEnsurePatch
    {
        [HarmonyPostfix]
        public static void Postfix(UI_TrinketPicker __instance)
        {
            try { DescriptionAutoScroll.Ensure(__instance); }
            catch (Exception ex) { Plugin.Log?.LogWarning("DescriptionAutoScroll.Ensure failed: " + ex.Message); }
        }
    }
}
