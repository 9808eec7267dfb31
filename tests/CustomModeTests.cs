/*
 * Checks how registered custom modes reach gamemode setting screens and run starts. Each test
 * builds a bare UI_GamemodeScreen with one panel and a settings root, registers modes whose
 * callback appends (id, on) to the calls list, then opens the screen for a gamemode through
 * PluginHost.AsGame and inspects the rows. Saved settings live in a fresh StatManager save that is
 * swapped back in Dispose, together with the previous current gamemode. Every ScriptableObject
 * made here goes through Asset, so Dispose can destroy it. Registrations stay in the static
 * registry between tests, so ids carry a "cmt_" prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TrinketAndBindingFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Difficulty = TrinketAndBindingFramework.CustomModeRegistry.Difficulty;

namespace Tests
{
    [Collection("plugin")]
    public class CustomModeTests : IDisposable
    {
        static readonly Color Green = new Color(0f, 1f, 0f);
        readonly PluginHost host;
        /// <summary>
        /// These initialisers run before the constructor replaces the save, so they hold the
        /// previous save and gamemode for Dispose to restore.
        /// </summary>
        readonly StatManager.SaveData oldSave = StatManager.saveData;
        readonly M_Gamemode oldMode = CL_GameManager.currentGamemode;
        readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        /// <summary>
        /// Every callback of a mode registered through Mode or directly in a test lands here as
        /// (id, on), in call order.
        /// </summary>
        readonly List<(string, bool)> calls = new List<(string, bool)>();

        public CustomModeTests(PluginHost host)
        {
            this.host = host;
            StatManager.saveData = new StatManager.SaveData();
        }

        public void Dispose()
        {
            HostLoop.UnloadScene();
            // Modes stay registered, so the "*" one is shut out of other classes' gamemodes.
            if (CustomModeRegistry.All.TryGetValue("cmt_star", out CustomModeRegistry.Mode star)) star.Gamemodes.Clear();
            foreach (UnityEngine.Object a in assets) UnityEngine.Object.DestroyImmediate(a);
            StatManager.saveData = oldSave;
            CL_GameManager.currentGamemode = oldMode;
        }

        [Fact]
        public void ScreenShowsCustomRowsThatToggleAndStartTheMode()
        {
            // These settings are only created as assets, never added to the gamemode, yet the test
            // expects the opened screen to list them.
            Setting("hardmode");
            Setting("ironknuckle");
            Setting("unlimited");
            GamemodeSetting vanilla = Setting("cmt_vanilla", Color.blue);
            // A vanilla setting with an unlock asset is still expected to stay interactable and
            // show no lock.
            vanilla.unlock = Asset(ScriptableObject.CreateInstance<ProgressionUnlock>());
            // A Hard mode that requires "hardmode", whose callback records its own id, with a
            // credit line shown on hover.
            CustomModeRegistry.Register("cmt_job", "CMT Job", "One\nTwo", Difficulty.Hard, b => calls.Add(("cmt_job", b)),
                new[] { "hardmode" }, false, "Made by CMT");
            // Passing the mode id adds it to this gamemode by name; the gamemode is created only
            // afterwards.
            CustomModeRegistry.InjectIntoGamemode("CMT Parasite", "cmt_job");
            M_Gamemode gm = Gamemode("CMT Parasite");
            gm.gamemodeSettings.Add(vanilla);
            TextMeshProUGUI options = OptionsText();
            UI_GamemodeScreen_Panel panel = Panel();
            Open(panel, gm);

            Assert.Superset(new HashSet<string> { "cmt_vanilla", "cmt_job", "hardmode", "ironknuckle", "unlimited" }, Ids(gm));
            // Exactly one row per setting in the gamemode, so no duplicates after the plugin adds
            // its own.
            Assert.Equal(gm.gamemodeSettings.Count, panel.settingRoot.childCount);
            UI_GamemodeSetting v = Row(panel, "cmt_vanilla");
            Assert.True(v.toggle.interactable);
            Assert.False(v.lockObject.activeSelf);
            // Rows that are off show their colour times grey; the Hard mode is expected to use
            // red.
            Assert.Equal(Color.blue * Color.grey, v.outline.color);
            UI_GamemodeSetting row = Row(panel, "cmt_job");
            Assert.Equal(Color.red * Color.grey, row.outline.color);

            TextMeshProUGUI credit = panel.transform.Find("GalnoZo_CustomModeCreditText").GetComponent<TextMeshProUGUI>();
            CustomModeCreditHover hover = row.GetComponent<CustomModeCreditHover>();
            hover.OnPointerEnter(new PointerEventData(null));
            Assert.True(credit.gameObject.activeSelf);
            Assert.Equal("Made by CMT", credit.text);
            hover.OnPointerExit(new PointerEventData(null));
            Assert.False(credit.gameObject.activeSelf);

            // The layout would give the description its width.
            row.descriptionText.rectTransform.sizeDelta = new Vector2(300f, 0f);
            row.descriptionText.fontSize = 10f;
            HostLoop.Frame();
            Assert.Equal(48f, ((RectTransform)row.transform).sizeDelta.y);
            row.descriptionText.fontSize = 36f;
            HostLoop.Frame();
            Assert.Equal(97f, ((RectTransform)row.transform).sizeDelta.y);

            // Turning the row on calls the mode's callback, adds its id to the saved active list,
            // names it in the options text and shows the full colour.
            row.ToggleSetting(true);
            Assert.Equal(("cmt_job", true), calls.Last());
            Assert.Equal(new[] { "cmt_job" }, Active(gm));
            Assert.Equal("CMT Job", options.text);
            Assert.Equal(Color.red, row.outline.color);
            calls.Clear();
            // A fresh start replays the callback for the active mode, and only that once.
            gm.StartFreshGamemode();
            Assert.Equal(new[] { ("cmt_job", true) }, calls);
            row.ToggleSetting(false);
            Assert.Equal(("cmt_job", false), calls.Last());
            Assert.Empty(Active(gm));
            Assert.Equal("", options.text);
        }

        [Fact]
        public void ScopeFollowsStarOwnListGlobalListAndNeverInjectNames()
        {
            Setting("hardmode");
            Setting("unlimited");
            // "*" adds the mode to every gamemode, a name adds it to that one only, and null
            // leaves it to gamemodes injected without ids, like "CMT Global" below.
            Mode("cmt_star", "*");
            Mode("cmt_own", "CMT Own");
            Mode("cmt_global", null);
            CustomModeRegistry.All["cmt_own"].ColorOverride = Color.cyan;
            // Injecting with no ids marks this gamemode to receive every mode registered without a
            // scope.
            CustomModeRegistry.InjectIntoGamemode("CMT Global");
            M_Gamemode global = Gamemode("CMT Global"), own = Gamemode("CMT Own"), chimney = Gamemode("CMT Chimney");
            UI_GamemodeScreen_Panel panel = Panel();
            foreach (M_Gamemode gm in new[] { global, own, chimney }) Open(panel, gm);

            Assert.Superset(new HashSet<string> { "cmt_star", "cmt_global" }, Ids(global));
            Assert.DoesNotContain("cmt_own", Ids(global));
            Assert.Superset(new HashSet<string> { "cmt_star", "cmt_own" }, Ids(own));
            Assert.DoesNotContain("cmt_global", Ids(own));
            Assert.Superset(new HashSet<string> { "cmt_star", "unlimited" }, Ids(chimney));
            // The chimney gamemode gets the "*" mode and "unlimited" but must not get "hardmode".
            Assert.DoesNotContain("hardmode", Ids(chimney));
            // The "*" mode is one shared setting object in every gamemode, with the Easy colour
            // unless overridden, as cmt_own is with cyan.
            Assert.Same(Find(global, "cmt_star"), Find(chimney, "cmt_star"));
            Assert.Equal(Green, Find(global, "cmt_star").color);
            Assert.Equal(Color.cyan, Find(own, "cmt_own").color);
            // These gamemode names never receive custom modes, even "*" ones or ones injected
            // under that very name.
            foreach (string name in new[] { "Main Menu", "Tutorial", "Roach Mode - Escape" })
            {
                own.gamemodeName = name;
                Open(panel, own);
                Assert.DoesNotContain("cmt_star", Ids(own));
                Assert.DoesNotContain("cmt_own", Ids(own));
            }
        }

        [Fact]
        public void RunStartSyncsEveryModeFromTheAliasSource()
        {
            Mode("cmt_src_on", "CMT Source");
            Mode("cmt_src_off", "CMT Source");
            Mode("cmt_src_locked", "CMT Source");
            Mode("cmt_elsewhere", "CMT Elsewhere");
            // A locked mode stays off even though it is saved active in the source gamemode.
            CustomModeRegistry.RegisterDisabledLock("cmt_src_locked");
            // The alias reads its active settings from "CMT Source", so starting "CMT Alias" uses
            // that list.
            CustomModeRegistry.RegisterGamemodeAlias("CMT Alias", "CMT Source");
            Gamemode("CMT Source", "cmt_src_on", "cmt_src_locked", "cmt_elsewhere");

            // Every mode gets exactly one callback: on when active in the source and not locked,
            // off otherwise, including modes scoped to other gamemodes; sorting makes the order
            // irrelevant.
            Gamemode("CMT Alias").StartFreshGamemode();
            Assert.Equal(new[] { ("cmt_elsewhere", false), ("cmt_src_locked", false), ("cmt_src_off", false), ("cmt_src_on", true) },
                calls.OrderBy(c => c.Item1, StringComparer.Ordinal));
        }

        [Fact]
        public void LockedModeIsBlockedForcedOffAndShownWithItsLockText()
        {
            Mode("cmt_wip", "CMT Locks");
            Mode("cmt_soon", "CMT Locks");
            CustomModeRegistry.RegisterDisabledLock("cmt_wip");
            // Without a text the lock shows "WIP", with one it shows that text.
            CustomModeRegistry.RegisterDisabledLock("cmt_soon", "Soon");
            M_Gamemode gm = Gamemode("CMT Locks", "cmt_wip");
            UI_GamemodeScreen_Panel panel = Panel();
            // Opening the screen already forces the saved-active locked mode off, removes it from
            // the list and reports it off.
            Open(panel, gm);
            Assert.Empty(Active(gm));
            Assert.Contains(("cmt_wip", false), calls);

            UI_GamemodeSetting row = Row(panel, "cmt_wip");
            // The mode is put back in the saved list to check that a click removes it again.
            Active(gm).Add("cmt_wip");
            calls.Clear();
            // A click flips the toggle, then the row hears of it.
            row.toggle.SetIsOnWithoutNotify(true);
            row.ToggleSetting(true);
            // The click is undone: one off callback, toggle back off, id gone, and the row shown
            // locked with its lock text in grey.
            Assert.Equal(new[] { ("cmt_wip", false) }, calls);
            Assert.False(row.toggle.isOn);
            Assert.Empty(Active(gm));
            Assert.False(row.toggle.interactable);
            Assert.True(row.lockObject.activeSelf);
            Assert.Equal("WIP", row.descriptionText.text);
            Assert.Equal(Color.grey, row.outline.color);
            Assert.Equal("Soon", Row(panel, "cmt_soon").descriptionText.text);
        }

        [Fact]
        public void LinkColourShowsOnlyOnTheSecondModeWhileTheFirstIsOn()
        {
            Color orange = new Color(1f, 0.55f, 0.1f, 1f);
            Mode("cmt_link_a", "CMT Links");
            Mode("cmt_link_b", "CMT Links");
            CustomModeRegistry.RegisterMutualLink("cmt_link_a", "cmt_link_b");
            UI_GamemodeScreen_Panel panel = Panel();
            Open(panel, Gamemode("CMT Links"));
            UI_GamemodeSetting a = Row(panel, "cmt_link_a"), b = Row(panel, "cmt_link_b");

            // Turning the second mode on leaves the first in its plain off colour.
            b.ToggleSetting(true);
            Assert.Equal(Green * Color.grey, a.outline.color);
            b.ToggleSetting(false);
            // While the first mode is on, the second shows the link colour even when off; once on,
            // it returns to its own green.
            a.ToggleSetting(true);
            Assert.Equal(orange, b.outline.color);
            b.ToggleSetting(true);
            Assert.Equal(Green, b.outline.color);
        }

        [Fact]
        public void ComboNameShowsOnlyForItsExactSet()
        {
            Mode("cmt_combo_a", "CMT Combo");
            Mode("cmt_combo_b", "CMT Combo");
            Mode("cmt_combo_c", "CMT Combo");
            // The combo is given in reverse order, so the match does not depend on order.
            CustomModeRegistry.RegisterCombo(new[] { "cmt_combo_b", "cmt_combo_a" }, "CMT Pair");
            TextMeshProUGUI options = OptionsText();
            UI_GamemodeScreen_Panel panel = Panel();
            Open(panel, Gamemode("CMT Combo"));
            UI_GamemodeSetting a = Row(panel, "cmt_combo_a"), b = Row(panel, "cmt_combo_b"), c = Row(panel, "cmt_combo_c");

            a.ToggleSetting(true);
            // Without a combo name the options text lists the active ids joined by ", ".
            Assert.Equal("cmt_combo_a", options.text);
            b.ToggleSetting(true);
            Assert.Equal("CMT Pair", options.text);
            c.ToggleSetting(true);
            // A third mode breaks the exact set, so the combo name gives way to the plain list.
            Assert.Equal("cmt_combo_a, cmt_combo_b, cmt_combo_c", options.text);
            b.ToggleSetting(false);
            Assert.Equal("cmt_combo_a, cmt_combo_c", options.text);
        }

        [Fact]
        public void InfoScreenRootMovesToTheSettingsTabAndIsWrappedOnce()
        {
            M_Gamemode gm = Gamemode("CMT Redirect");
            gm.gamemodeSettings.Add(Setting("cmt_plain"));
            // The root is placed at the info screen's settings, which the plugin is expected to
            // move to the settings tab.
            UI_GamemodeScreen_Panel panel = Panel("Gamemode_Info_Screen/Settings");
            // A stale row in the old root is expected to be destroyed when the root moves.
            GameObject old = Part("OldRow", panel.settingRoot);
            Transform tab = Path(panel.transform, "Pages/Gamemode_NewGame_Screen/NewGame_Settings_Page/PickerTab_Settings/Setting Panel Info");
            Open(panel, gm);
            // Opening twice must not wrap the tab a second time; Single below fails on a second
            // ScrollRect.
            Open(panel, gm);
            HostLoop.Frame();

            Assert.Same(tab, panel.settingRoot);
            // A destroyed Unity object compares equal to null, which is what this checks.
            Assert.True(old == null);
            Assert.NotNull(Row(panel, "cmt_plain"));
            Transform viewport = tab.parent;
            Assert.Equal("GalnoZo_SettingsScrollViewport", viewport.name);
            ScrollRect scroll = Assert.Single(panel.GetComponentsInChildren<ScrollRect>(true));
            Assert.Same(tab, scroll.content);
            Assert.NotNull(scroll.verticalScrollbar);
            // The tab is wrapped in a named viewport with a ScrollRect and scrollbar, a smooth
            // scroll driver bound to that ScrollRect, and the credit text beside the viewport.
            Assert.Same(scroll, viewport.GetComponent<SmoothScrollDriver>().scrollRect);
            Assert.NotNull(viewport.parent.Find("GalnoZo_CustomModeCreditText"));
        }

        /// <summary>
        /// Registers an Easy mode titled with its own id that logs each callback to this instance's
        /// calls list; a null scope leaves it unscoped.
        /// </summary>
        void Mode(string id, string scope)
        {
            CustomModeRegistry.Register(id, id, "", Difficulty.Easy, b => calls.Add((id, b)), null, false);
            if (scope != null) CustomModeRegistry.InjectIntoGamemode(scope, id);
        }

        /// <summary>
        /// Records the asset so Dispose destroys it, then returns it unchanged for inline use.
        /// </summary>
        T Asset<T>(T asset) where T : UnityEngine.Object
        {
            assets.Add(asset);
            return asset;
        }

        GamemodeSetting Setting(string id, Color? color = null)
        {
            GamemodeSetting s = Asset(ScriptableObject.CreateInstance<GamemodeSetting>());
            // Id and title are the same, which is why option texts and rows show ids.
            s.id = s.title = id;
            s.color = color ?? Color.white;
            return s;
        }

        /// <summary>
        /// Seeds the saved active list for the gamemode with any given ids.
        /// </summary>
        M_Gamemode Gamemode(string name, params string[] active)
        {
            M_Gamemode gm = Asset(ScriptableObject.CreateInstance<M_Gamemode>());
            gm.gamemodeName = name;
            StatManager.saveData.GetOrAddGameMode(name).activeSettings.AddRange(active);
            return gm;
        }

        static List<string> Active(M_Gamemode gm) => StatManager.saveData.GetOrAddGameMode(gm.gamemodeName).activeSettings;
        static HashSet<string> Ids(M_Gamemode gm) => new HashSet<string>(gm.gamemodeSettings.Select(s => s.id));
        static GamemodeSetting Find(M_Gamemode gm, string id) => gm.gamemodeSettings.Single(s => s.id == id);
        /// <summary>
        /// Fails unless exactly one row under the root shows the setting.
        /// </summary>
        static UI_GamemodeSetting Row(UI_GamemodeScreen_Panel p, string id) =>
            p.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>().Single(r => r.gamemodeSetting.id == id);

        static TextMeshProUGUI OptionsText()
        {
            GameObject go = new GameObject("OptionsText", typeof(RectTransform));
            // The options text component is added before the TextMeshPro text it presumably writes
            // to, and the test reads that text.
            go.AddComponent<UI_GamemodeOptionsText>();
            return go.AddComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// Builds GamemodeScreen, then a Panel child holding UI_GamemodeScreen_Panel, then the
        /// settings root at the given path below it.
        /// </summary>
        static UI_GamemodeScreen_Panel Panel(string rootPath = "Settings")
        {
            UI_GamemodeScreen_Panel panel = Part("Panel", new GameObject("GamemodeScreen").AddComponent<UI_GamemodeScreen>().transform)
                .AddComponent<UI_GamemodeScreen_Panel>();
            panel.settingRoot = Path(panel.transform, rootPath);
            return panel;
        }

        /// <summary>
        /// Opens the screen that owns the panel, run through PluginHost.AsGame.
        /// </summary>
        static void Open(UI_GamemodeScreen_Panel panel, M_Gamemode gm) =>
            PluginHost.AsGame(() => panel.GetComponentInParent<UI_GamemodeScreen>().Initialize(gm));

        static Transform Path(Transform t, string path)
        {
            // Finds each path segment or creates it, so repeated calls reuse existing parts.
            foreach (string name in path.Split('/')) t = t.Find(name) ?? Part(name, t).transform;
            return t;
        }

        static GameObject Part(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local values instead of world position, as for UI objects.
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
