/*
 * Smooths mouse-wheel scrolling of a ScrollRect. Update turns wheel input over the viewport into a
 * clamped target Y, and LateUpdate eases the content toward that target with SmoothDamp. When
 * something else moves the content, or the ScrollRect has its own velocity, the target is reset to
 * the current position instead of pulling back.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    public class SmoothScrollDriver : MonoBehaviour
    {
        public ScrollRect scrollRect;
        public float wheelStep = 40f;
        public float smoothTime = 0.25f;

        float _targetY;
        float _velocity;
        float _lastDrivenY;
        /// <summary>
        /// Null for overlay canvases, where screen-point tests use no camera.
        /// </summary>
        Camera _eventCam;
        bool _initialized;

        void OnEnable()
        {
            TryInit();
        }

        /// <summary>
        /// Retried each Update until the ScrollRect and its content exist; the target starts at the
        /// current content Y.
        /// </summary>
        void TryInit()
        {
            if (_initialized) return;
            if (scrollRect == null) scrollRect = GetComponent<ScrollRect>();
            if (scrollRect == null || scrollRect.content == null) return;

            _targetY = scrollRect.content.anchoredPosition.y;
            _lastDrivenY = _targetY;
            var canvas = scrollRect.GetComponentInParent<Canvas>();
            _eventCam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera : null;
            _initialized = true;
        }

        void Update()
        {
            if (!_initialized) TryInit();
            if (scrollRect == null || scrollRect.content == null || scrollRect.viewport == null) return;

            var viewport = scrollRect.viewport;
            if (viewport == null) return;

            if (!RectTransformUtility.RectangleContainsScreenPoint(
                viewport, Input.mousePosition, _eventCam)) return;

            float delta = Input.mouseScrollDelta.y;
            if (Mathf.Abs(delta) < 0.01f) return;

            // A positive wheel delta lowers the target Y, moving the content back toward its
            // start. One notch is 40 px by default.
            _targetY += -delta * wheelStep;
            ClampTarget();
        }

        void LateUpdate()
        {
            if (scrollRect == null || scrollRect.content == null) return;

            float actualY = scrollRect.content.anchoredPosition.y;
            // A change of more than half a pixel since this driver last set Y means another source
            // moved the content, so its position is adopted.
            if (Mathf.Abs(actualY - _lastDrivenY) > 0.5f)
            {
                _targetY = actualY;
                _velocity = 0f;
            }

            if (Mathf.Abs(scrollRect.velocity.y) > 0.5f)
            {
                _targetY = actualY;
                _velocity = 0f;
                _lastDrivenY = actualY;
                return;
            }

            if (Mathf.Approximately(actualY, _targetY) && Mathf.Approximately(_velocity, 0f))
            {
                _lastDrivenY = actualY;
                return;
            }

            float newY = Mathf.SmoothDamp(actualY, _targetY, ref _velocity, smoothTime);

            var p = scrollRect.content.anchoredPosition;
            p.y = newY;
            scrollRect.content.anchoredPosition = p;
            _lastDrivenY = newY;
        }

        void ClampTarget()
        {
            var viewport = scrollRect.viewport;
            if (viewport == null) return;
            float contentH = scrollRect.content.rect.height;
            float viewportH = viewport.rect.height;
            // Example: content 1000 and viewport 300 allow targets from 0 to 700. Content shorter
            // than the viewport allows only 0.
            float maxY = Mathf.Max(0f, contentH - viewportH);
            _targetY = Mathf.Clamp(_targetY, 0f, maxY);
        }
    }
}
