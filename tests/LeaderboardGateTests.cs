/*
 * Checks the leaderboard gate, where trinket picks, fresh starts from saved picks and an injected
 * custom mode each set CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards and show or hide a
 * warning banner under every picker. Each test builds a gamemode screen with two pickers, drives
 * picks or the mode's setting row, then reads the static flag and the banner's active state.
 * Shared save data and the current gamemode are swapped per test and restored in Dispose, which
 * also destroys tracked assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("plugin")]
    public class LeaderboardGateTests : IDisposable
    {
        const string Banner = "GalnoZo_LeaderboardWarning", ModeId = "lbg_gate_mode";
        /// <summary>
        /// Registries are static while xUnit builds a new instance per test, so this keeps the
        /// trinkets and the mode from being registered more than once in a run.
        /// </summary>
        static bool registered;
        readonly List<Object> made = new List<Object>();
        /// <summary>
        /// Captured before the constructor replaces them, so Dispose can put the real save data and
        /// current gamemode back.
        /// </summary>
        readonly StatManager.SaveData savedData = StatManager.saveData;
        readonly M_Gamemode savedCurrent = CL_GameManager.currentGamemode;

        public LeaderboardGateTests(PluginHost host)
        {
            StatManager.saveData = new StatManager.SaveData();
            if (registered) return;
            registered = true;
            TrinketRegistry.RegisterTrinket("lbg_gate_on", "Gate On", "Counts against leaderboards.");
            TrinketRegistry.RegisterTrinket("lbg_gate_off", "Gate Off", "Opts out.");
            // lbg_gate_on is left as registered and counts; lbg_gate_off is set to opt out, which
            // the theory rows below check per gamemode.
            TrinketRegistry.SetDisablesLeaderboards("lbg_gate_off", false);
            CustomModeRegistry.Register(ModeId, "Gate Mode", "Disables leaderboards.", CustomModeRegistry.Difficulty.Hard, null);
            CustomModeRegistry.InjectIntoGamemode("LBG Arena", ModeId);
        }

        static bool Flag => CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards;

        static bool Shown(UI_TrinketPicker p) => p.transform.Find(Banner).gameObject.activeSelf;

        T Keep<T>(T o) where T : Object
        {
            made.Add(o);
            return o;
        }

        static T Part<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        // A gamemode screen with two panels, each holding a picker, initialised as the game does.
        (M_Gamemode, UI_GamemodeScreen, UI_TrinketPicker[]) Screen(string name, bool endless = false)
        {
            var gm = Keep(ScriptableObject.CreateInstance<M_Gamemode>());
            gm.gamemodeName = name;
            gm.isEndless = endless;
            gm.useGamemodeSettings = true;
            var screen = new GameObject("Screen", typeof(RectTransform)).AddComponent<UI_GamemodeScreen>();
            var pickers = new UI_TrinketPicker[2];
            for (int i = 0; i < 2; i++)
            {
                var panel = Part<UI_GamemodeScreen_Panel>("Panel" + i, screen.transform);
                panel.settingRoot = new GameObject("Settings", typeof(RectTransform)).transform;
                panel.settingRoot.SetParent(panel.transform, false);
                pickers[i] = Part<UI_TrinketPicker>("Picker", panel.transform);
            }
            PluginHost.AsGame(() => screen.Initialize(gm));
            return (gm, screen, pickers);
        }

        Trinket Pick(string name)
        {
            // Registered ids resolve to their runtime trinket; any other name becomes a fresh
            // Trinket asset, kept for Dispose to destroy.
            if (name.StartsWith("lbg_")) return TrinketRegistry.GetRuntimeTrinket(name);
            var t = Keep(ScriptableObject.CreateInstance<Trinket>());
            t.name = name;
            return t;
        }

        [Fact]
        public void PicksAndModesSwitchTheFlagAndEveryBanner()
        {
            var (gm, screen, pickers) = Screen("LBG Arena");
            int mark = PluginHost.Log.Lines.Count;
            var picker = pickers[0];
            // Exactly one banner child is expected, so initialising the screen must not add
            // duplicates.
            var banners = picker.transform.Cast<Transform>().Where(c => c.name == Banner).ToArray();
            Assert.Single(banners);
            Assert.Equal("LEADERBOARDS DISABLED", banners[0].GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.False(Shown(picker));
            Assert.False(Flag);

            var plain = Pick("Trinket_LbgPlain");
            picker.SelectTrinket(plain);
            Assert.True(Flag);
            Assert.True(Shown(picker));
            picker.SelectTrinket(Pick("Trinket_LbgOther"));
            // The banner must survive a reload of the picker's icons while a pick is still active.
            PluginHost.AsGame(picker.ReloadTrinkets);
            Assert.True(Shown(picker));
            picker.SelectTrinket(plain);
            // Selecting a chosen trinket again drops it: plain is dropped, then the remaining
            // pick, so nothing is left and the flag falls.
            picker.SelectTrinket(picker.selectedTrinkets[0]);
            Assert.False(Flag);
            Assert.False(Shown(picker));
            // Only transitions are logged: the first pick gives True, the second pick and the
            // reload leave the flag True and log nothing, and the final drop gives False, so
            // exactly two lines.
            string[] changes = PluginHost.Log.Since(mark).Where(l => l.Contains("[LeaderboardGate] disableLeaderboards -> ")).ToArray();
            Assert.Equal(2, changes.Length);
            Assert.EndsWith("True", changes[0]);
            Assert.EndsWith("False", changes[1]);

            // A fresh start reads the saved selection, not the picker.
            StatManager.saveData.GetOrAddGameMode("LBG Arena").trinkets.Add("Trinket_LbgPlain");
            gm.StartFreshGamemode();
            Assert.True(Flag);
            StatManager.saveData.GetOrAddGameMode("LBG Arena").trinkets.Clear();
            gm.StartFreshGamemode();
            Assert.False(Flag);

            var row = screen.GetComponentsInChildren<UI_GamemodeSetting>(true).First(r => r.gamemodeSetting.id == ModeId);
            row.toggle.isOn = true;
            Assert.True(Flag);
            // Turning the mode on shows the banner under both pickers, not only the one that was
            // used.
            Assert.All(pickers, p => Assert.True(Shown(p)));
            row.toggle.isOn = false;
            Assert.False(Flag);
            Assert.DoesNotContain(pickers, Shown);
        }

        /// <summary>
        /// Each row gives a gamemode, a pick and the expected flag: lbg_gate_off still flags LBG
        /// Arena but not Campaign, and Trinket_MassDamper flags only the endless mode.
        /// </summary>
        [Theory]
        [InlineData("LBG Arena", false, "lbg_gate_off", true)]
        [InlineData("Campaign", false, "Trinket_LbgPlain", false)]
        [InlineData("Campaign", false, "Trinket_Totem", true)]
        [InlineData("LBG Chimney", false, "Trinket_MassDamper", false)]
        [InlineData("LBG Endless", true, "Trinket_MassDamper", true)]
        [InlineData("LBG Chimney", false, "lbg_gate_on", true)]
        [InlineData("Campaign", false, "lbg_gate_off", false)]
        public void RulesHoldForPicksAndForFreshStarts(string gamemode, bool endless, string pick, bool disables)
        {
            var (gm, _, pickers) = Screen(gamemode, endless);
            pickers[0].SelectTrinket(Pick(pick));
            Assert.Equal(disables, Flag);
            Assert.Equal(disables, Shown(pickers[0]));

            // Setting the flag to the opposite value makes the fresh start prove it writes the
            // flag rather than leaving the pick's value in place.
            CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = !disables;
            gm.StartFreshGamemode();
            Assert.Equal(disables, Flag);
            pickers[0].SelectTrinket(pickers[0].selectedTrinkets[0]);
        }

        [Fact]
        public void FailingSaveLookupCountsAsNotDisabling()
        {
            var (gm, _, pickers) = Screen("LBG Arena");
            pickers[0].SelectTrinket(Pick("Trinket_LbgPlain"));
            Assert.True(Flag);
            // With the gamemodes list gone the saved selection can't be read, and the fresh start
            // is expected to clear the flag the pick had set.
            StatManager.saveData.gamemodes = null;
            gm.StartFreshGamemode();
            Assert.False(Flag);
        }

        public void Dispose()
        {
            // Scene objects go with the unloaded scene; assets from CreateInstance are not in a
            // scene and are destroyed by hand, a mode's availableTrinkets along with it.
            HostLoop.UnloadScene();
            foreach (var o in made)
            {
                if (o is M_Gamemode gm && gm.availableTrinkets != null) Object.DestroyImmediate(gm.availableTrinkets);
                Object.DestroyImmediate(o);
            }
            StatManager.saveData = savedData;
            CL_GameManager.currentGamemode = savedCurrent;
        }
    }
}
