/*
 * Checks three small features with the plug-in loaded: the colour each log line gets on the
 * console, how a rigidbody's velocity behaves while kinematic, and the Akimbo switch on the
 * gamemode screen. These tests change process-wide state such as log sources and listeners, the
 * console stream, the save data and the current gamemode. So each test either undoes its own
 * changes in a finally block or relies on Dispose, which xUnit calls after every test, to restore
 * the values captured at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;
using Logger = BepInEx.Logging.Logger;

namespace Tests
{
    /// <summary>
    /// Sharing the plugin collection keeps these tests from running alongside the other classes
    /// that touch the same statics, and it supplies the PluginHost fixture.
    /// </summary>
    [Collection("plugin")]
    public class SmallJobsTests : IDisposable
    {
        /// <summary>
        /// Captured when xUnit builds a fresh instance for each test, so Dispose can restore
        /// whatever the Akimbo test replaces.
        /// </summary>
        readonly StatManager.SaveData savedData = StatManager.saveData;
        readonly M_Gamemode savedCurrent = CL_GameManager.currentGamemode;
        /// <summary>
        /// Only the Akimbo test sets this, and Dispose destroys it together with its trinket list
        /// when it is set.
        /// </summary>
        M_Gamemode gm;

        public SmallJobsTests(PluginHost host) { }

        // Keeps the colour the console had when each piece of text was written.
        sealed class ColourWriter : StringWriter
        {
            public readonly List<(ConsoleColor colour, string text)> Parts = new List<(ConsoleColor, string)>();
            public override void Write(string value) => Parts.Add((ConsoleManager.LastColor, value));
        }

        [Fact]
        public void FrameworkLinesAreColouredOnTheConsole()
        {
            var writer = new ColourWriter();
            var listener = new ConsoleLogListener();
            var ours = Logger.CreateLogSource("GalnoZo's Small Jobs");
            var claimed = Logger.CreateLogSource("SmallJobsClaimed");
            var other = Logger.CreateLogSource("SmallJobsOther");
            var unity = new UnityLogSource();
            Logger.Sources.Add(unity);
            // Lines from a claimed source are expected to take the purple colour, just like those
            // from the plug-in's own source.
            PurpleLog.Claim(claimed.SourceName);
            // Claimed too, yet the engine's own lines keep their normal colour.
            PurpleLog.Claim(unity.SourceName);
            ConsoleManager.SetConsoleStream(writer);
            Logger.Listeners.Add(listener);
            try
            {
                ours.LogInfo("one");
                claimed.LogMessage("two");
                other.LogInfo("three");
                ours.LogError("four");
                // Debug lines are not expected to reach the console listener, which is why the
                // asserts count six parts, not seven.
                ours.LogDebug("hidden");
                UnityEngine.Debug.Log("five");
                // With this off, the fatal line below is expected in the plug-in colour instead of
                // red.
                PurpleLog.KeepErrorsRed = false;
                ours.LogFatal("six");
            }
            finally
            {
                // The static switch is reset first, so later tests see errors in red again even if
                // a log call above threw.
                PurpleLog.KeepErrorsRed = true;
                Logger.Listeners.Remove(listener);
                ConsoleManager.SetConsoleStream(null);
                foreach (var s in new ILogSource[] { ours, claimed, other, unity })
                {
                    Logger.Sources.Remove(s);
                    s.Dispose();
                }
            }
            // Each console line ends in its message, so the last space-separated word tells which
            // call produced a part.
            Assert.Equal(new[] { "one", "two", "three", "four", "five", "six" }, writer.Parts.Select(p => p.text.Split(' ').Last().Trim()));
            var m = PurpleLog.Color;
            // Traced: one and two are plug-in coloured; three comes from an unclaimed source and
            // stays grey; four is an error kept red; five comes from the engine and stays grey
            // although its source was claimed; six is fatal but uses the plug-in colour because
            // KeepErrorsRed is off.
            Assert.Equal(new[] { m, m, ConsoleColor.Gray, ConsoleColor.Red, ConsoleColor.Gray, m }, writer.Parts.Select(p => p.colour));
            // After the last coloured line, the console is expected to be back to grey.
            Assert.Equal(ConsoleColor.Gray, ConsoleManager.LastColor);
        }

        [Fact]
        public void VelocityIsKeptOnKinematicBodies()
        {
            var body = new GameObject("Body").AddComponent<Rigidbody>();
            body.velocity = Vector3.up;
            body.isKinematic = true;
            body.velocity = Vector3.right;
            // Assigning a velocity while the body is kinematic is expected to leave the earlier
            // value, up, in place.
            Assert.Equal(Vector3.up, body.velocity);
            body.isKinematic = false;
            body.velocity = Vector3.right;
            Assert.Equal(Vector3.right, body.velocity);
        }

        [Fact]
        public void AkimboRowAppearsAndToggles()
        {
            // Fresh save data makes the setting start off, and the captured original comes back in
            // Dispose.
            StatManager.saveData = new StatManager.SaveData();
            gm = ScriptableObject.CreateInstance<M_Gamemode>();
            gm.gamemodeName = "SmallJobs Mode";
            var screen = new GameObject("Screen", typeof(RectTransform)).AddComponent<UI_GamemodeScreen>();
            var panel = new GameObject("Panel", typeof(RectTransform)).AddComponent<UI_GamemodeScreen_Panel>();
            panel.transform.SetParent(screen.transform, false);
            // The panel's settingRoot is where the screen is expected to place setting rows,
            // including the Akimbo row.
            panel.settingRoot = new GameObject("Settings", typeof(RectTransform)).transform;
            panel.settingRoot.SetParent(panel.transform, false);
            PluginHost.AsGame(() => screen.Initialize(gm));

            // Single fails the test if the screen built no Akimbo row or built it more than once.
            var row = screen.GetComponentsInChildren<UI_GamemodeSetting>(true).Single(r => r.gamemodeSetting.id == AkimboMode.ModeId);
            Assert.Equal("Akimbo", row.titleText.text);
            Assert.Equal(new Color(0f, 1f, 0f), row.gamemodeSetting.color);
            row.toggle.isOn = true;
            Assert.True(CustomModeRegistry.IsActive(AkimboMode.ModeId));
            // Turning the mode on also turns leaderboards off, and turning it off brings them
            // back.
            Assert.True(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards);
            row.toggle.isOn = false;
            Assert.False(CustomModeRegistry.IsActive(AkimboMode.ModeId));
            Assert.False(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards);
        }

        public void Dispose()
        {
            HostLoop.UnloadScene();
            if (gm != null)
            {
                if (gm.availableTrinkets != null) UnityEngine.Object.DestroyImmediate(gm.availableTrinkets);
                UnityEngine.Object.DestroyImmediate(gm);
            }
            StatManager.saveData = savedData;
            CL_GameManager.currentGamemode = savedCurrent;
        }
    }
}
