/*
 * Plays Parasite runs with Endless Parasite turned on, taking the game's part by hand. NewScene
 * builds a game manager, a player and a camera and starts the mode afresh, and NextPass wins,
 * waits out the restart, then builds the next scene. Prefabs live in an inactive store kept across
 * loads, and CL_AssetManager maps names to them. Prop placements are read once per session from a
 * JSON file, so Reload clears their cache. Dispose clears placements, deletes the file, turns the
 * mode off and restores the previous save. It then waits out any phage settle still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

// Parasite with Endless Parasite on; each test plays the game's part of every new scene.
[Collection("plugin")]
public class EndlessParasiteTests : IDisposable
{
    /// <summary>
    /// Path, inside the extraction level, of the parent holding the powercell areas used by the
    /// prison tests.
    /// </summary>
    const string HM = "MH_Extraction_Gastric_01/Entities (1)/Powercell Locators/Powercells-HM/";
    static readonly string PropsFile = Path.Combine(AppContext.BaseDirectory, "endless_parasite_props.json");
    /// <summary>
    /// Piton and rebar families: rolled items are expected to stay in their own family.
    /// </summary>
    static readonly string[] Pitons = { "Item_Piton", "Item_AutoPiton" };
    static readonly string[] Rebars = { "Item_RebarRope", "Item_Rebar", "Item_Rebar_Explosive", "Item_Rebar_Bone" };
    readonly PluginHost host;
    readonly M_Gamemode mode = ScriptableObject.CreateInstance<M_Gamemode>();
    // Assets stay outside the scene, inactive.
    readonly GameObject store = new GameObject("Assets");
    /// <summary>
    /// Holds the save that was current before the test, for Dispose to restore.
    /// </summary>
    readonly StatManager.SaveData save = StatManager.saveData;
    ENT_Player player;

    public EndlessParasiteTests(PluginHost host)
    {
        this.host = host;
        Object.DontDestroyOnLoad(store);
        store.SetActive(false);
        // Editor mode is static and would otherwise leak in from an earlier test.
        EndlessProps.EditMode = false;
        mode.gamemodeName = "Parasite";
        StatManager.saveData = new StatManager.SaveData();
        // The setting is added before the first fresh start, so the mode is on from the first
        // scene.
        Settings.Add(EndlessParasite.ModeId);
        NewScene();
    }

    List<string> Settings => StatManager.saveData.GetOrAddGameMode("Parasite").activeSettings;

    public void Dispose()
    {
        // Typing ep_clear leaves an empty placements file, which is then deleted, and Reload makes
        // the next read start over.
        host.Type("ep_clear");
        File.Delete(PropsFile);
        Reload();
        Settings.Clear();
        // A fresh start with the setting cleared turns the mode off, so no pass state carries into
        // other classes.
        mode.StartFreshGamemode();
        HostLoop.UnloadScene();
        Object.DestroyImmediate(store);
        Object.DestroyImmediate(mode);
        CL_AssetManager.assets.Clear();
        CL_AssetManager.levels.Clear();
        CL_GameManager.currentGamemode = null;
        StatManager.saveData = save;
        EndlessProps.EditMode = false;
        UI_ObjectiveViewer.objectives.Clear();
        UT_TextScrawl.shown.Clear();
        // A phage settle still waiting sees the run is over and ends.
        HostLoop.Frames(190);
    }

    void NewScene()
    {
        // The UI manager sits beside the game manager because a win drives the fade shown by
        // uiMan.
        new GameObject("GameManager", typeof(CL_UIManager), typeof(CL_GameManager));
        player = new GameObject("Player", typeof(Inventory)).AddComponent<ENT_Player>();
        player.cam = new GameObject("Camera").AddComponent<Camera>();
        // Starting afresh here stands in for the game starting each new scene.
        mode.StartFreshGamemode();
    }

    void NextPass()
    {
        // 60 frames cover the restart after a win, and 2 frames after the new scene let the plugin
        // set it up.
        CL_GameManager.gMan.Win();
        HostLoop.Frames(60);
        NewScene();
        HostLoop.Frames(2);
    }

    /// <summary>
    /// Joins all output lines of a console command into one string.
    /// </summary>
    string Say(string line) => string.Join("\n", host.Type(line));

    static Transform Child(Transform parent, string name)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }

    /// <summary>
    /// Walks the slash path, reusing any existing child of each name and adding the missing ones.
    /// </summary>
    static Transform Make(Transform root, string path)
    {
        foreach (string part in path.Split('/'))
            root = root.Find(part) ?? Child(root, part);
        return root;
    }

    // Placements are read once a session; this starts a new one.
    static void Reload() => typeof(EndlessProps).GetField("_placements", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    static DEN_Phage Phage(string name) => new GameObject(name).AddComponent<DEN_Phage>();
    /// <summary>
    /// This lookup skips inactive phages, so a hidden phage is not counted.
    /// </summary>
    static DEN_Phage[] Live() => Object.FindObjectsByType<DEN_Phage>(FindObjectsSortMode.None);
    static string[] Kinds(Item_Object[] items) => items.Select(i => i.itemData.prefabName).ToArray();
    /// <summary>
    /// Only direct children of the level whose names carry the prop prefix count as placed props.
    /// </summary>
    static Transform[] Props(Component level) => level.transform.Cast<Transform>().Where(t => t.name.StartsWith("GalnoZo_EP_")).ToArray();
    /// <summary>
    /// Each child as "name:active", in child order.
    /// </summary>
    static string[] States(Transform t) => t.Cast<Transform>().Select(c => c.name + ":" + c.gameObject.activeSelf).ToArray();

    static Item_Object Drop(string kind, Transform parent = null)
    {
        // With no parent the item becomes a root object, as the powercells in the cell test are.
        var io = Child(parent, kind).gameObject.AddComponent<Item_Object>();
        io.itemData = new Item { prefabName = kind };
        return io;
    }

    static void DropAll(Transform level, int n, params string[] kinds)
    {
        foreach (string k in kinds)
            for (int i = 0; i < n; i++) Drop(k, level);
    }

    /// <summary>
    /// Naming the level before OnSpawn lets the plugin treat it as the extraction level.
    /// </summary>
    static Transform Extraction()
    {
        var level = new GameObject().AddComponent<M_Level>();
        level.levelName = "MH_Extraction_Gastric_01";
        level.OnSpawn();
        return level.transform;
    }

    static CH_ChallengeCounter Counter(string title)
    {
        var c = new GameObject().AddComponent<CH_ChallengeCounter>();
        // Both headers are set, so a test can see which ones the plugin blanks.
        c.objectives.Add(new CH_ChallengeCounter.ObjectiveCounter { objectiveTitle = title, objectiveDesc = title, progressHeaderDesc = "GO", finishedHeaderDesc = "DONE" });
        return c;
    }

    /// <summary>
    /// The safe area is the level placed props are copied from; it is filed under SourceLevel and
    /// kept inside the inactive store.
    /// </summary>
    void SafeArea()
    {
        var safe = Child(store.transform, "SafeArea").gameObject.AddComponent<M_Level>();
        foreach (string p in new[] { "Props/Prop_UpgradeConsole_Main_Endless", "Prop_VendingMachine.01", "Props/UPG_Recycler/Prop_Recycler" })
            Make(safe.transform, "Entities (1)/" + p);
        CL_AssetManager.levels[EndlessProps.SourceLevel] = new LevelData { level = safe };
    }

    // Two cell areas: the gastric one has rolled already, the other not yet.
    static M_Level Prison()
    {
        var prison = new GameObject().AddComponent<M_Level>();
        prison.levelName = "MH_Extraction_Prison_01";
        // The prison is turned 90°, so a placement must be converted from local to world points to
        // be checked.
        prison.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Make(prison.transform, HM + "PC-Gastric/Item_Powercell.09").localPosition = new Vector3(9f, 0f, 0f);
        Transform other = Make(prison.transform, HM + "PC-Other/Item_Powercell.01");
        other.localPosition = new Vector3(-9f, 0f, 0f);
        other.gameObject.SetActive(false);
        foreach (string area in new[] { "PC-Gastric", "PC-Other" })
        {
            var activator = Make(prison.transform, HM + area).gameObject.AddComponent<UT_RandomChildActivator>();
            // Each activator is set to exactly 2, and the test expects a cell spot to copy the
            // active state of its area's powercell.
            activator.minActive = activator.maxActive = 2;
        }
        CL_AssetManager.levels[prison.levelName] = new LevelData { level = prison };
        prison.OnSpawn();
        return prison;
    }

    static void Press(params KeyCode[] keys)
    {
        // Keys stay held for exactly one frame, enough for one editor step per call.
        foreach (KeyCode k in keys) Input.SetKey(k, true);
        HostLoop.Frame();
        foreach (KeyCode k in keys) Input.SetKey(k, false);
    }

    [Fact]
    public void WinLoopsTheRun()
    {
        // A pass-3 challenge is used, so it must not clear on pass 2 and must clear on pass 3.
        Challenges.RegisterPass("ep_tests_pass3", "EP Pass 3", "", 3, new[] { EndlessParasite.ModeId });
        int mark = PluginHost.Log.Lines.Count;
        var gm = CL_GameManager.gMan;
        var rope = new Item();
        Inventory.instance.bagItems.Add(rope);
        player.maxHealth = 300f;
        player.health = 250f;
        gm.roaches = 7;
        gm.gametime = 65f;

        gm.Win();
        // The first win only starts the loop: the run is not won, "LOOP 2" is shown and the screen
        // fades out.
        Assert.Equal((false, "LOOP 2", 1f), (gm.won, UT_TextScrawl.shown["bottom-header"], gm.uiMan.fadeTarget));
        HostLoop.Frames(50);
        Assert.True(player != null);
        // A second win after 50 frames marks the run won at pass 2, and the player is gone 10
        // frames later.
        gm.Win();
        Assert.Equal((true, 2), (gm.won, EndlessParasite.Pass));
        HostLoop.Frames(10);
        Assert.True(player == null);

        NewScene();
        // Health set low before setup is expected back at 100, while the bag and the 7 roaches
        // carry over.
        player.health = 5f;
        HostLoop.Frames(2);
        Assert.Equal(new[] { rope }, Inventory.instance.bagItems);
        Assert.Equal((100f, 7), (player.health, CL_GameManager.GetRoaches(false)));
        Assert.DoesNotContain(PluginHost.Log.Since(mark), l => l.Contains("EP Pass 3"));

        player.health = 0f;
        CL_GameManager.gMan.gametime = 70f;
        NextPass();
        Assert.Equal((1f, 3), (player.health, EndlessParasite.Pass));
        // Zero health becomes 1 on the next pass, and the challenge time sums the passes: 65 + 70
        // = 135 s, shown as 2:15.
        Assert.Contains(PluginHost.Log.Since(mark), l => l.Contains("completed 'EP Pass 3' in 2:15"));
        mode.StartFreshGamemode();
        // A fresh start outside the loop resets the pass to 1 and the total time to 0.
        Assert.Equal((1, 0f), (EndlessParasite.Pass, EndlessParasite.TotalTime));
    }

    [Theory]
    [InlineData(false, new[] { 0, 1, 2, 2, 2, 3 })]
    [InlineData(true, new[] { 2, 3, 4, 4, 4, 5 })]
    public void FirstPassPhagesSleep(bool hard, int[] byLoop)
    {
        if (hard) Settings.Add("hardmode");
        Assert.Equal(hard, Phage("Phage").gameObject.activeSelf);
        // Phage count by loop, as the theory lists it: loop 5 gives 3 normally and 5 on hard mode,
        // which adds 2 at every loop.
        Assert.Equal(byLoop, Enumerable.Range(0, 6).Select(EndlessParasite.PhagesFor));
    }

    [Fact]
    public void LaterPassesSettlePhages()
    {
        // Two passes reach pass 3, where phages are expected to settle instead of sleep.
        NextPass();
        NextPass();
        DEN_Phage a = Phage("PhageA");
        // After 170 frames the original is still alone; 20 frames later it has a clone named after
        // it.
        HostLoop.Frames(170);
        Assert.Single(Live());
        HostLoop.Frames(20);
        DEN_Phage clone = Assert.Single(Live(), p => p != a);
        Assert.StartsWith("PhageA_EPClone", clone.name);

        DEN_Phage b = Phage("PhageB");
        // A second phage 190 frames later is expected to hide the clone, leaving the two originals
        // live.
        HostLoop.Frames(190);
        Assert.Equal((false, 2), (clone.gameObject.activeSelf, Live().Length));

        a.gameObject.SetActive(false);
        b.gameObject.SetActive(false);
        // With both originals hidden, two clones are expected to be live after 190 frames.
        HostLoop.Frames(190);
        Assert.Equal(new[] { true, true }, Live().Select(p => p.name.Contains("_EPClone")));
    }

    [Fact]
    public void ExtractionItemsRoll()
    {
        foreach (string k in Pitons.Concat(Rebars).Concat(new[] { "Item_Flaregun", "Item_Handgun", "Item_Injector" }))
            CL_AssetManager.assets[k] = Drop(k, store.transform).gameObject;
        int mark = PluginHost.Log.Lines.Count;
        Transform level = Extraction();
        DropAll(level, 16, "Item_Piton", "Item_Rebar");
        // Spared items: two kinds not rolled on the first pass, a piton already in the bag and a
        // rebar held by the player.
        Item_Object[] spared = { Drop("Item_EntityScanner", level), Drop("Item_Inoculator", level), Drop("Item_Piton", level), Drop("Item_Rebar", player.transform) };
        spared[2].itemData.inBag = true;
        HostLoop.Frames(2);

        Item_Object[] rolled = level.GetComponentsInChildren<Item_Object>(true).Except(spared).ToArray();
        string[] kinds = Kinds(rolled);
        // Rolling keeps each family's count, 16 and 16, and at least one auto piton comes up.
        Assert.Equal((16, 16), (kinds.Count(Pitons.Contains), kinds.Count(Rebars.Contains)));
        Assert.Contains("Item_AutoPiton", kinds);
        // Each replaced item is a "(Clone)" instance with one log line naming its new kind.
        Assert.Equal(rolled.Count(i => i.name.EndsWith("(Clone)")), PluginHost.Log.Since(mark).Count(l => l.Contains(" → Item_")));
        Assert.All(spared, i => Assert.Empty(i.itemData.data));

        // After 300 frames the rolling is over, so a later drop keeps its data empty.
        HostLoop.Frames(300);
        Item_Object late = Drop("Item_Piton", level);
        HostLoop.Frame();
        Assert.Empty(late.itemData.data);

        NextPass();
        level = Extraction();
        // On a later pass, scanners and inoculators are also rolled, limited to these four kinds
        // with the injector among them.
        DropAll(level, 24, "Item_EntityScanner", "Item_Inoculator");
        HostLoop.Frames(2);
        kinds = Kinds(level.GetComponentsInChildren<Item_Object>(true));
        Assert.Contains("Item_Injector", kinds);
        Assert.Empty(kinds.Except(new[] { "Item_Inoculator", "Item_Injector", "Item_Flaregun", "Item_Handgun" }));
    }

    [Fact]
    public void CellLineVolumesAndAnnouncer()
    {
        CH_ChallengeCounter cells = Counter("Fuel Cells"), exit = Counter("Escape");
        var lines = UI_ObjectiveViewer.objectives;
        lines.Clear();
        UI_ObjectiveViewer.title = null;
        var volumes = new[] { "Powercells-A", "Powercells-B", "Lights" }.Select(n => new GameObject(n).AddComponent<UT_HardModeEnable>()).ToArray();
        // The disable flag is set before the frames, and after them only the first volume stays
        // active.
        volumes[1].disable = true;
        var announcer = new GameObject().AddComponent<AnnouncementSource>();
        HostLoop.Frames(2);

        // The cell line shows a count in yellow and blanks the cell headers, while the escape
        // header keeps "GO".
        Assert.Equal("<color=yellow>0 Fuel Cells Found</color>", lines["Fuel Cells"].text);
        Assert.Equal((null, "", "", "GO"), (UI_ObjectiveViewer.title, cells.objectives[0].progressHeaderDesc, cells.objectives[0].finishedHeaderDesc, exit.objectives[0].progressHeaderDesc));
        // The line cannot be removed and stays the only objective.
        UI_ObjectiveViewer.RemoveObjective("Fuel Cells");
        Assert.Equal(new[] { "Fuel Cells" }, lines.Keys);
        Assert.Equal(new[] { true, false, false }, volumes.Select(v => v.gameObject.activeSelf));

        Item_Object cell = Drop("Item_Powercell");
        cell.Pickup();
        // Picking up the same cell twice counts once.
        cell.Pickup();
        Assert.Equal("<color=yellow>1 Fuel Cells Found</color>", lines["Fuel Cells"].text);
        cells.AddProgress(0, 1);
        Drop("Item_Powercell").Pickup();
        // With progress added and a second cell picked up, the line turns green.
        Assert.Equal("<color=green>2 Fuel Cells Found</color>", lines["Fuel Cells"].text);
        announcer.PlayAnnouncement();
        Assert.Equal(1, announcer.played);

        NextPass();
        // On the next pass the line moves to "Recover Fuel Cells" and keeps the count, and an
        // announcer neither plays nor can be forced.
        Assert.Equal("<color=yellow>2 Fuel Cells Found</color>", lines["Recover Fuel Cells"].text);
        announcer = new GameObject().AddComponent<AnnouncementSource>();
        announcer.PlayAnnouncement();
        announcer.ForceAnnouncement();
        Assert.Equal(0, announcer.played);
    }

    [Fact]
    public void PrisonGetsCellSpotsAndMachines()
    {
        SafeArea();
        // One terminal and two cells; the gastric powercell sits at x 9, next to the cell at x 10.
        File.WriteAllText(PropsFile, """
            {"placements":[{"kind":"terminal","x":1,"y":2,"z":3,"yaw":90},
            {"kind":"cell","x":10,"y":0,"z":1,"yaw":30},{"kind":"cell","x":-10,"y":0,"z":1,"yaw":0}]}
            """);
        Reload();
        M_Level prison = Prison();
        Transform hm = prison.transform.Find(HM.TrimEnd('/'));
        // Each area gets one spot, active only where its powercell is active.
        Assert.Equal(new[] { "Item_Powercell.09:True", "GalnoZo_EP_cellspot:True" }, States(hm.Find("PC-Gastric")));
        Assert.Equal(new[] { "Item_Powercell.01:False", "GalnoZo_EP_cellspot:False" }, States(hm.Find("PC-Other")));
        Vector3 spot = hm.Find("PC-Gastric/GalnoZo_EP_cellspot").position;
        Assert.InRange(Vector3.Distance(prison.transform.TransformPoint(new Vector3(10f, 0f, 1f)), spot), 0f, 1e-3f);
        // On the first pass no prop is placed in the prison.
        Assert.Empty(Props(prison));

        Assert.StartsWith("editor ON", Say("ep_edit"));
        // In editor mode every placement appears, read here without the 11-character prefix.
        Assert.Equal(new[] { "terminal", "cell", "cell" }, Props(Prison()).Select(t => t.name.Substring(11)));
        Assert.StartsWith("editor off", Say("ep_edit"));

        NextPass();
        NextPass();
        // Two passes later only the terminal appears, at its file position and 90° yaw.
        Transform terminal = Assert.Single(Props(Prison()));
        Assert.Equal(("GalnoZo_EP_terminal", new Vector3(1f, 2f, 3f)), (terminal.name, terminal.localPosition));
        Assert.Equal(90f, terminal.localEulerAngles.y, 3);
    }

    [Fact]
    public void ConsoleCommandsEditPlacements()
    {
        SafeArea();
        Assert.Equal("cleared", Say("ep_clear"));
        Assert.Equal("no placements", Say("ep_list"));
        Assert.Equal("nothing selected", Say("ep_delete"));
        // Spawning needs a level from a WorldLoader and a player; the room below provides the
        // level.
        Assert.Equal("no level / player", Say("ep_spawn vending"));
        var room = new GameObject().AddComponent<M_Level>();
        new GameObject().AddComponent<WorldLoader>().levels.Add(new LevelData { level = room, bounds = new Bounds(Vector3.zero, Vector3.one) });
        Assert.StartsWith("spawned vending #0", Say("ep_spawn vending"));
        // The kind name is case-insensitive, and the new prop becomes the selection.
        Assert.StartsWith("spawned recycler #1", Say("ep_spawn RECYCLER"));
        string[] list = Say("ep_list").Split('\n');
        // The list marks the selected row with ">" and the others with a space, so the recycler
        // row starts ">[1] recycler".
        Assert.Equal((" [0] vending pos=(0.00, 0.00, 2.00) yaw=180", ">[1] recycler"), (list[0], list[1].Substring(0, 13)));
        Assert.Equal("usage: ep_select <0..1>", Say("ep_select 2"));
        Assert.Equal("selected #0 vending", Say("ep_select 0"));

        Transform vending = Props(room)[0];
        // Up moves z by 0.1, Shift+PageUp moves y by 1 and Ctrl+Right moves x by 0.01; the two
        // rotation presses together take yaw from 180 to 140.
        Press(KeyCode.UpArrow);
        Press(KeyCode.LeftShift, KeyCode.PageUp);
        Press(KeyCode.LeftControl, KeyCode.RightArrow);
        Press(KeyCode.End);
        Press(KeyCode.RightShift, KeyCode.Home);
        Assert.True(vending.localPosition == new Vector3(0.01f, 1f, 2.1f));
        Assert.Equal(140f, vending.localEulerAngles.y, 3);
        // Each edit is saved to the file at once, with the new values.
        Assert.Contains("""{"kind":"vending","x":0.01,"y":1,"z":2.1,"yaw":140},""", File.ReadAllText(PropsFile));
        // Insert selects the next placement and shows it on screen; Delete then removes that
        // recycler.
        Press(KeyCode.Insert);
        Assert.StartsWith("EP #1 recycler", UT_TextScrawl.shown["bottom-header"]);
        Press(KeyCode.Delete);
        Assert.Equal(new[] { vending }, Props(room));

        Assert.Equal("1 placement(s) → " + PropsFile, Say("ep_save"));
        string saved = Say("ep_list");
        Reload();
        Assert.Equal(saved, Say("ep_list"));
        // An empty file reads as no file: the defaults come back.
        host.Type("ep_clear");
        Reload();
        Assert.Contains("[0] terminal pos=(24.85, 14.00, -23.19) yaw=3", Say("ep_list"));
        // None of the defaults is live here: the new prop still moves its own placement alone.
        Assert.StartsWith("spawned vending #0", Say("ep_spawn vending"));
        Press(KeyCode.UpArrow);
        string[] rows = Say("ep_list").Split('\n');
        // The 47 defaults take indexes 0 to 46, so the new vending is [47] and only its z moved,
        // from 2 to 2.1.
        Assert.Equal(("[0] terminal pos=(24.85, 14.00, -23.19) yaw=3", "[47] vending pos=(0.00, 0.00, 2.10) yaw=180"), (rows[0][1..], rows[47][1..]));
    }
}
