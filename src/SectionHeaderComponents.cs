using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TrinketAndBindingFramework
{
    // The components that TrinketPickerSectionPatch puts on its section headers and credit label.

    /// <summary>Routes a left click on a header to onLeft and a right click to onRight.</summary>
    public class HeaderClickRouter : MonoBehaviour, IPointerClickHandler
    {
        public Action onLeft;
        public Action onRight;

        public void OnPointerClick(PointerEventData eventData)
        {
            Action action = eventData.button == PointerEventData.InputButton.Left ? onLeft
                : eventData.button == PointerEventData.InputButton.Right ? onRight : null;
            if (action == null) return;
            TrinketPickerSectionPatch.EnsureVanillaClips();
            HeaderSound.Play(gameObject, TrinketPickerSectionPatch._vanillaClickClip);
            action();
        }
    }

    /// <summary>Nudges the header's label right while the pointer is over the header.</summary>
    public class HeaderHoverFX : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        const float Nudge = 4f;
        public Transform labelTransform;
        Vector3 _restPosition;
        bool _hovered;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (labelTransform == null || _hovered) return;
            _hovered = true;
            _restPosition = labelTransform.localPosition;
            labelTransform.localPosition = _restPosition + new Vector3(Nudge, 0f, 0f);
            TrinketPickerSectionPatch.EnsureVanillaClips();
            HeaderSound.Play(gameObject, TrinketPickerSectionPatch._vanillaHoverClip);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (labelTransform == null || !_hovered) return;
            _hovered = false;
            labelTransform.localPosition = _restPosition;
        }
    }

    /// <summary>Lets the label's alpha drift on a sine of unscaled time, offset by its phase.</summary>
    public class HeaderPulse : MonoBehaviour
    {
        const float Speed = 2f;
        TextMeshProUGUI _text;
        Color _baseColor;
        float _phase;

        public void Init(TextMeshProUGUI text, Color baseColor, float phase)
        {
            _text = text;
            _baseColor = baseColor;
            _phase = phase;
        }

        void Update()
        {
            if (_text == null) return;
            // Between 70 % and 100 % of the alpha the header was tinted with.
            Color c = _baseColor;
            c.a = _baseColor.a * (0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * Speed + _phase));
            _text.color = c;
        }
    }

    /// <summary>Shows the credit label only while its picker is active in the hierarchy.</summary>
    public class CreditLabelVisibility : MonoBehaviour
    {
        public CanvasGroup target;
        public GameObject picker;

        void Update()
        {
            if (target == null) return;
            target.alpha = picker != null && picker.activeInHierarchy ? 1f : 0f;
        }
    }

    static class HeaderSound
    {
        // Played on the header's own AudioSource, so no clip means no sound.
        internal static void Play(GameObject go, AudioClip clip)
        {
            if (clip == null) return;
            AudioSource source = go.GetComponent<AudioSource>();
            if (source == null)
            {
                source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
            }
            source.PlayOneShot(clip);
        }
    }
}
