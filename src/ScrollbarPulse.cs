/*
 * Pulses a scrollbar handle's colour between two colours along a sine wave in unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    public class ScrollbarPulse : MonoBehaviour
    {
        public Image handleImage;
        public Color colorA = Color.black;
        public Color colorB = Color.white;
        public float period = 1.6f;

        void Update()
        {
            if (handleImage == null) return;
            // t swings between 0 and 1 once per period. With the 1.6 s default, t is 0.5 at time 0
            // and 1 at 0.4 s.
            float t = (Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / period) + 1f) * 0.5f;
            handleImage.color = Color.Lerp(colorA, colorB, t);
        }
    }
}
