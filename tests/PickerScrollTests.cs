/*
 * Checks the scrolling added to a trinket picker built by the shared PickerRig fixture:
 * mouse-wheel scrolling of the icon list inside its viewport, a scrollbar handle whose colour
 * pulses, and an auto-scroll that moves a long description down and back. Tests set Input's mouse
 * position and wheel delta, advance the host loop by frames and read anchored positions; Dispose
 * resets the mouse and unloads the scene.
 */
using System.Collections.Generic;
using System.Linq;
using TrinketAndBindingFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public sealed class PickerScrollTests : IClassFixture<PickerRig>, System.IDisposable
    {
        readonly PickerRig rig;
        public PickerScrollTests(PluginHost host, PickerRig rig) { this.rig = rig; }

        public void Dispose()
        {
            Input.mousePosition = Vector3.zero;
            HostLoop.UnloadScene();
        }

        static float Wheel(RectTransform content, float delta, int frames)
        {
            Input.mouseScrollDelta = new Vector2(0f, delta);
            HostLoop.Frames(frames);
            return content.anchoredPosition.y;
        }

        static float Run(RectTransform text, int frames)
        {
            HostLoop.Frames(frames, 0.1f);
            return text.anchoredPosition.y;
        }

        [Fact]
        public void WheelOverTheViewportEasesContentWithinItsHeightUnderAPulsingBar()
        {
            UI_TrinketPicker picker = rig.Picker();
            PluginHost.AsGame(picker.ReloadTrinkets);
            var content = (RectTransform)picker.trinketIconRoot;
            var viewport = (RectTransform)content.parent;
            Assert.Equal("GalnoZo_ScrollViewport", viewport.name);
            Assert.Same(picker.transform, viewport.parent);
            Assert.Same(content, viewport.GetComponent<ScrollRect>().content);

            // The fitter would make the content 1000 high; the viewport is 400 - 25 - 70 high.
            content.sizeDelta = new Vector2(0f, 1000f);
            // With the mouse outside the viewport, thirty frames of wheel leave the content at 0.
            Input.mousePosition = new Vector3(2000f, 0f);
            Assert.Equal(0f, Wheel(content, -1f, 30));
            Input.mousePosition = viewport.TransformPoint(viewport.rect.center);
            // One notch over the viewport eases toward 20: part of the way after one frame, all of
            // it once the delta is zeroed and 120 frames pass.
            Assert.InRange(Wheel(content, -1f, 1), 0.01f, 19.9f);
            Assert.Equal(20f, Wheel(content, 0f, 120), 1);
            // Scrolling is clamped to the content height less the viewport, 1000 - 305 = 695, and
            // back to 0 the other way.
            Assert.Equal(695f, Wheel(content, -100f, 180), 1);
            Assert.Equal(0f, Wheel(content, 100f, 180), 1);
            // A position set by hand is kept, and the next notch adds 20 to it, giving 320.
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 300f);
            Assert.Equal(300f, Wheel(content, 0f, 30), 1);
            Assert.Equal(320f, Wheel(content, -1f, 120), 1);

            var handle = viewport.GetComponent<ScrollRect>().verticalScrollbar.handleRect.GetComponent<Image>();
            var seen = new List<Color>();
            for (int i = 0; i < 100; i++)
            {
                HostLoop.Frame();
                seen.Add(handle.color);
            }
            ColorUtility.TryParseHtmlString("#FD44FF", out Color tint);
            // Over 100 frames the handle must come close to both black and the parsed tint.
            foreach (Color end in new[] { Color.black, tint })
                Assert.Contains(seen, c => Mathf.Abs(c.r - end.r) + Mathf.Abs(c.g - end.g) + Mathf.Abs(c.b - end.b) < 0.01f);
        }

        [Fact]
        public void LongDescriptionLoopsDownAndBackAndShortOneStaysPut()
        {
            UI_TrinketPicker picker = rig.Picker();
            PluginHost.AsGame(picker.Initialize);
            RectTransform text = picker.descriptionText.rectTransform;
            var viewport = (RectTransform)text.parent;
            Assert.Equal("GalnoZo_DescAutoScrollViewport", viewport.name);
            Assert.Same(picker.transform, viewport.parent);

            picker.descriptionText.text = "long";
            // The fitter would make it 200 high; it was 100.
            text.sizeDelta = new Vector2(0f, 200f);
            // Ten 0.1 s frames leave the text held at 10 while the scrolling viewport is 82 high.
            Assert.Equal(10f, Run(text, 10), 2);
            Assert.Equal(82f, viewport.rect.height);
            // The text travels from 10 to 118, which is 200 - 82, then back to 10, and starts
            // again.
            Assert.InRange(Run(text, 50), 11f, 117f);
            Assert.Equal(118f, Run(text, 53), 2);
            Assert.InRange(Run(text, 47), 11f, 117f);
            Assert.Equal(10f, Run(text, 56), 2);
            float again = Run(text, 40);
            Assert.InRange(again, 11f, 117f);

            // New text sends the description back toward 10 at once, within two frames.
            picker.descriptionText.text = "other";
            Assert.InRange(Run(text, 1), 10.5f, again - 0.5f);
            Assert.Equal(10f, Run(text, 1), 2);

            // Text 60 high fits, so it rests at 0 and the viewport keeps its full 100 height.
            text.sizeDelta = new Vector2(0f, 60f);
            Assert.Equal(0f, Run(text, 30));
            Assert.Equal(100f, viewport.rect.height);
        }

        [Fact]
        public void DescriptionCallsWithoutTextOrTrinketAndStrayHoversAreSkipped()
        {
            UI_TrinketPicker picker = rig.Picker();
            UI_TrinketPicker_Icon[] icons = picker.GetComponentsInChildren<UI_TrinketPicker_Icon>(true);
            UI_TrinketPicker_Icon shown = icons.First(i => !string.IsNullOrEmpty(i.trinket.title)), blank = icons.Last();
            var hover = new PointerEventData(null);
            // A picker and an icon built bare, without the rig's parts, must take these calls
            // without throwing.
            var bare = new GameObject("Bare").AddComponent<UI_TrinketPicker>();
            bare.ShowDescription();
            bare.HideDescription();
            bare.ShowTrinketDescription(shown.trinket);
            var stray = new GameObject("Stray").AddComponent<UI_TrinketPicker_Icon>();
            stray.trinket = shown.trinket;
            stray.OnPointerEnter(hover);

            shown.OnPointerEnter(hover);
            Assert.Contains(shown.trinket.title, picker.descriptionText.text);
            picker.HideDescription();
            picker.descriptionText.text = "before";
            // A null trinket and an icon without one must not change the text or re-enable it.
            picker.ShowTrinketDescription(null);
            blank.trinket = null;
            blank.OnPointerEnter(hover);
            Assert.Equal("before", picker.descriptionText.text);
            Assert.False(picker.descriptionText.enabled);
        }
    }
}
