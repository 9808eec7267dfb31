/*
 * Exercises challenge records end to end. Each test starts from an empty save, a fresh gamemode
 * and game manager, and the magnet challenge registered. It then drives wins or level entries and
 * reads the outcome straight from the JSON file the plugin writes. Records are cached in static
 * fields of Challenges, so ForgetRecords clears that cache and both record files before and after
 * each test. Registrations are never undone here and accumulate across tests, so every id carries
 * its own prefix. Menu tests build a bare canvas, let one frame pass so the panel appears, then
 * click and hover its parts directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using TrinketAndBindingFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joining the plugin collection runs these tests one at a time against the shared PluginHost,
    /// since all of them touch static game and plugin state.
    /// </summary>
    [Collection("plugin")]
    public class ChallengeTests : IDisposable
    {
        /// <summary>
        /// Both record files sit beside the test binaries, where the plugin is expected to read and
        /// write them; the legacy name is only read, and the next save goes to challenges.json.
        /// </summary>
        static readonly string Dir = AppContext.BaseDirectory;
        static readonly string RecordsFile = Path.Combine(Dir, "challenges.json");
        static readonly string LegacyFile = Path.Combine(Dir, "cicis_challenges.json");

        readonly M_Gamemode mode;
        readonly CL_GameManager manager;

        public ChallengeTests(PluginHost host)
        {
            // Clearing first means a record or expanded flag left by an earlier test class cannot
            // leak into this one.
            ForgetRecords();
            StatManager.saveData = new StatManager.SaveData();
            mode = ScriptableObject.CreateInstance<M_Gamemode>();
            mode.gamemodeName = "Challenge Test Mode";
            manager = new GameObject("GameManager").AddComponent<CL_GameManager>();
            mode.StartFreshGamemode();
            // The registered gamemode "challenge test" differs in case and length from the mode
            // name, yet the tests below expect wins in this mode to count.
            Challenges.Register("t11_win", "Magnet Run", "Win with the magnet.", new[] { "Magnet" }, gamemode: "challenge test");
        }

        public void Dispose()
        {
            // Teardown reverses the constructor: drop the scene objects, unset the running
            // gamemode and save, then forget records again so files do not outlive the test.
            HostLoop.UnloadScene();
            CL_GameManager.currentGamemode = null;
            StatManager.saveData = null;
            ForgetRecords();
        }

        // The records are read once a session; a new session starts folded, with none read and no files.
        static void ForgetRecords()
        {
            AccessTools.Field(typeof(Challenges), "_store").SetValue(null, null);
            AccessTools.Field(typeof(Challenges), "_expanded").SetValue(null, false);
            File.Delete(RecordsFile);
            File.Delete(LegacyFile);
        }

        /// <summary>
        /// Writes into the save entry for whatever the mode is named at call time, so a test that
        /// renames the mode first saves its loadout under the new name.
        /// </summary>
        void Saved(params string[] trinkets) =>
            StatManager.saveData.GetOrAddGameMode(mode.gamemodeName).trinkets = trinkets.ToList();

        /// <summary>
        /// gametime must be set before Win, because the recorded seconds come from it.
        /// </summary>
        void WinAt(float seconds)
        {
            manager.gametime = seconds;
            manager.Win();
        }

        /// <summary>
        /// Returns the first record whose id matches, or null when no records file exists yet,
        /// which is how tests assert that a win did not count.
        /// </summary>
        static JObject Record(string id) =>
            File.Exists(RecordsFile)
                ? JObject.Parse(File.ReadAllText(RecordsFile))["records"].Children<JObject>().FirstOrDefault(r => (string)r["id"] == id)
                : null;

        /// <summary>
        /// Builds the least the plugin needs to attach its panel: a canvas holding a Menu object
        /// with a TextMeshPro label, whose font is given a placeholder font asset, plus a
        /// MenuManager pointing at that menu.
        /// </summary>
        static Transform BuildMenu()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            var menu = new GameObject("Menu", typeof(RectTransform));
            menu.transform.SetParent(canvas.transform, false);
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(menu.transform, false);
            label.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            new GameObject("MenuManager").AddComponent<MenuManager>().menu = menu;
            // One frame lets the MenuManager start, and the panel is expected to be added as a
            // child of the canvas.
            HostLoop.Frame();
            return canvas.transform;
        }

        /// <summary>
        /// A new event object on every read, so no state from one click or hover carries into the
        /// next.
        /// </summary>
        static PointerEventData Left => new PointerEventData(null) { button = PointerEventData.InputButton.Left };

        [Fact]
        public void MenuPanelShowsRecordsAndAWinIsRecorded()
        {
            Transform canvas = BuildMenu();
            Transform panel = canvas.Find("GalnoZo_Challenges");
            var header = panel.Find("Header/Text").GetComponent<TextMeshProUGUI>();
            // Folded state: zero done out of every registered challenge, with "+" as the fold
            // marker and the list hidden.
            Assert.Equal($"Challenges  <color=#AAAAAA>0/{Challenges.All.Count}</color>  +", header.text);
            Assert.False(panel.Find("List").gameObject.activeSelf);

            Saved("Trinket_Magnet");
            // 125 seconds is the time later shown as "2:05", that is 2 × 60 + 5.
            WinAt(125f);
            JObject record = Record("t11_win");
            Assert.True((bool)record["done"]);
            Assert.Equal(125f, (float)record["seconds"]);
            // The date is compared against the local date at the moment of the check, so the
            // record must use local time in year-month-day form.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)record["date"]);

            // Unfolding switches the marker to "–", counts the fresh win as 1 done, and builds one
            // row per registered challenge.
            panel.Find("Header").GetComponent<Button>().OnPointerClick(Left);
            Assert.StartsWith($"Challenges  <color=#AAAAAA>1/{Challenges.All.Count}</color>  –", header.text);
            Transform content = panel.Find("List/Viewport/Content");
            Assert.Equal(Challenges.All.Count, content.childCount);
            Transform row = content.Find("Row_t11_win");
            Assert.Contains("<color=#6CE26C>[•]</color>  Magnet Run   <color=#AAAAAA>2:05 · " + record["date"], row.GetComponentInChildren<TextMeshProUGUI>().text);
            // This row belongs to a challenge registered outside this class; it stays unchecked
            // because no record exists for it.
            Assert.Contains("<color=#888888>[ ]</color>  <color=#528F82>Meat Freezer</color>", content.Find("Row_meat_freezer").GetComponentInChildren<TextMeshProUGUI>().text);

            Transform tip = panel.Find("Tip");
            row.GetComponent<Challenges.RowHover>().OnPointerEnter(Left);
            Assert.True(tip.gameObject.activeSelf);
            string tipText = tip.GetComponentInChildren<TextMeshProUGUI>().text;
            Assert.Contains("Magnet Run", tipText);
            Assert.Contains("Win with the magnet.", tipText);
            Assert.Contains("Beat the run with only this active.", tipText);
            Assert.Contains("Done</color> — best 2:05", tipText);
            // Entering a second row replaces the tip text without an exit in between, and the
            // later exit from the first row still hides the tip.
            content.Find("Row_new_home").GetComponent<Challenges.RowHover>().OnPointerEnter(Left);
            Assert.Contains("Reach loop 51", tip.GetComponentInChildren<TextMeshProUGUI>().text);
            row.GetComponent<Challenges.RowHover>().OnPointerExit(Left);
            Assert.False(tip.gameObject.activeSelf);

            // Folding while a row is hovered must also hide the tip, since no exit event will
            // arrive once the list is gone.
            row.GetComponent<Challenges.RowHover>().OnPointerEnter(Left);
            panel.Find("Header").GetComponent<Button>().OnPointerClick(Left);
            Assert.EndsWith("+", header.text);
            Assert.False(tip.gameObject.activeSelf);
            Assert.False(panel.Find("List").gameObject.activeSelf);

            // A challenge registered after the build reads under its own row at the next unfold,
            // every row reading its own challenge; a second menu start replaces the panel.
            Challenges.Register("t11_late", "Late", "Registered late.", new string[0], gamemode: "nowhere");
            panel.Find("Header").GetComponent<Button>().OnPointerClick(Left);
            Assert.Equal(Challenges.All.Count, content.childCount);
            for (int i = 0; i < Challenges.All.Count; i++)
                Assert.Contains(Challenges.All[i].Title, content.GetChild(i).GetComponentInChildren<TextMeshProUGUI>().text);
            panel.Find("Header").GetComponent<Button>().OnPointerClick(Left);
            new GameObject("MenuManager").AddComponent<MenuManager>().menu = canvas.Find("Menu").gameObject;
            HostLoop.Frame();
            // Only one panel may exist under the canvas after the second MenuManager starts, and
            // the late row must appear in that panel.
            Assert.Single(canvas.Cast<Transform>(), t => t.name == "GalnoZo_Challenges");
            canvas.Find("GalnoZo_Challenges/Header").GetComponent<Button>().OnPointerClick(Left);
            Assert.NotNull(canvas.Find("GalnoZo_Challenges/List/Viewport/Content/Row_t11_late"));
        }

        [Theory]
        [InlineData("Magnet", "mymod_magnet", true)]
        [InlineData("Magnet", "magnetic", false)]
        [InlineData("Lamp|Magnet", "Trinket_Magnet", true)]
        [InlineData("magn*", "x_magnetic", true)]
        [InlineData("magn*", "amagnet", false)]
        public void TrinketIdsMatchBySuffixAlternativeAndFamily(string wanted, string saved, bool clears)
        {
            // Separators are replaced so each case gets a distinct id; for example "Lamp|Magnet"
            // with "Trinket_Magnet" gives t11_match_Lamp_Magnet_Trinket_Magnet.
            string id = "t11_match_" + wanted.Replace("|", "_").Replace("*", "_") + "_" + saved;
            mode.gamemodeName = "Match Mode";
            // Each case renames the mode and registers under a lower-case variant of that name.
            Challenges.Register(id, "Match", "", new[] { wanted }, gamemode: "match mode");
            Saved(saved);
            WinAt(10f);
            Assert.Equal(clears, Record(id) != null);
        }

        [Fact]
        public void OnlyTheExactLoadoutInTheRightGamemodeClears()
        {
            // An extra trinket beside the wanted one leaves no record, so the loadout must match
            // exactly.
            Saved("Trinket_Magnet", "Trinket_Lamp");
            WinAt(10f);
            Assert.Null(Record("t11_win"));

            // A custom mode the challenge does not name is on.
            Saved("Trinket_Magnet");
            // A custom mode the challenge does not list blocks it even with the right trinkets.
            StatManager.saveData.GetOrAddGameMode(mode.gamemodeName).activeSettings.Add(MasslessMode.ModeId);
            WinAt(10f);
            Assert.Null(Record("t11_win"));

            StatManager.saveData.GetOrAddGameMode(mode.gamemodeName).activeSettings.Clear();
            // The loadout is right but saved under a mode the challenge does not name, so again
            // nothing is recorded.
            mode.gamemodeName = "Other Mode";
            StatManager.saveData.GetOrAddGameMode("Other Mode").trinkets = new List<string> { "Trinket_Magnet" };
            WinAt(10f);
            Assert.Null(Record("t11_win"));
        }

        [Fact]
        public void OnlyAFasterWinReplacesTheRecord()
        {
            Saved("Trinket_Magnet");
            WinAt(100f);
            // 150 s is slower than the stored 100 s and is ignored; 80 s is faster and overwrites
            // it.
            WinAt(150f);
            Assert.Equal(100f, (float)Record("t11_win")["seconds"]);
            WinAt(80f);
            Assert.Equal(80f, (float)Record("t11_win")["seconds"]);
        }

        [Fact]
        public void LoopChallengeClearsOnTheFirstNewLevelAfterItsRoom()
        {
            // The loop room name only has to appear inside a level name, as in "M_LoopRoom_01"
            // below.
            Challenges.Register("t11_loop", "Loop", "", new string[0], gamemode: "challenge test", loopRoom: "LoopRoom");
            M_Level Level(string name) => new GameObject(name).AddComponent<M_Level>();

            Level("M_Start").OnEnter();
            M_Level room = Level("M_LoopRoom_01");
            room.OnEnter();
            Assert.Null(Record("t11_loop"));
            // Entering the room again is not yet "after" it; only a different level entered later
            // clears the challenge.
            room.OnEnter();
            Assert.Null(Record("t11_loop"));
            manager.gametime = 42f;
            // The clear time is the gametime at the moment the next level is entered, here 42.
            Level("M_After").OnEnter();
            Assert.Equal(42f, (float)Record("t11_loop")["seconds"]);

            // With no gamemode named, any run's mode will do.
            Challenges.Register("t11_loop_any", "Loop anywhere", "", new string[0], loopRoom: "T11AnyRoom");
            Level("M_T11AnyRoom").OnEnter();
            Level("M_Beyond").OnEnter();
            Assert.Equal(42f, (float)Record("t11_loop_any")["seconds"]);
        }

        [Fact]
        public void PassChallengeClearsWhenEndlessParasiteReachesItsPass()
        {
            // The pass challenge needs Endless Parasite among the active settings and is recorded
            // on reaching pass 2.
            Challenges.RegisterPass("t11_pass", "Pass", "", 2, new[] { EndlessParasite.ModeId });
            mode.gamemodeName = "Parasite";
            StatManager.saveData.GetOrAddGameMode("Parasite").activeSettings.Add(EndlessParasite.ModeId);
            // Restarting the mode after turning the setting on lets the plugin see Endless
            // Parasite active, and the player object is needed before the win.
            mode.StartFreshGamemode();
            new GameObject("Player").AddComponent<ENT_Player>();
            WinAt(30f);
            Assert.Equal(30f, (float)Record("t11_pass")["seconds"]);

            // The game's part of the loop: the scene restarts, a new player, a fresh start; then
            // the mode goes off so nothing stays pending.
            HostLoop.Frames(60);
            new GameObject("GameManager").AddComponent<CL_GameManager>();
            new GameObject("Player").AddComponent<ENT_Player>();
            mode.StartFreshGamemode();
            HostLoop.Frames(3);
            StatManager.saveData.GetOrAddGameMode("Parasite").activeSettings.Clear();
            mode.StartFreshGamemode();
        }

        [Fact]
        public void LegacyRecordsAreReadAndTheNextSaveWritesChallengesJson()
        {
            // Only the legacy file exists here, so the panel must take its record from it, shown
            // as 0:05 for 5 seconds.
            File.WriteAllText(LegacyFile, "{\"records\":[{\"id\":\"t11_old\",\"done\":true,\"seconds\":5,\"date\":\"2020-01-02\"}]}");
            Challenges.Register("t11_old", "Old", "", new string[0], gamemode: "nowhere");
            Transform panel = BuildMenu().Find("GalnoZo_Challenges");
            panel.Find("Header").GetComponent<Button>().OnPointerClick(Left);
            Assert.Contains("0:05 · 2020-01-02", panel.Find("List/Viewport/Content/Row_t11_old").GetComponentInChildren<TextMeshProUGUI>().text);

            Saved("Trinket_Magnet");
            // The first save after reading writes both the old record and the new win into
            // challenges.json.
            WinAt(10f);
            Assert.NotNull(Record("t11_old"));
            Assert.NotNull(Record("t11_win"));
        }
    }
}
