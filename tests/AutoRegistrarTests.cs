/*
 * Checks that a picker reload turns the game content present at that moment into trinkets and
 * bindings, both in TrinketRegistry and in the gamemode's availableTrinkets lists. Each test fakes
 * that content first, perks as ScriptableObjects and items as GameObjects keyed by name in
 * CL_AssetManager.assets, then calls Reload and looks trinkets up by id. The constructor runs
 * picker.Initialize while a fresh gamemode is current. xUnit builds a new instance for each test
 * and calls Dispose after it, which removes the assets, destroys what was built and unloads the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, which these tests need because
    /// they change static game state: CL_AssetManager.assets, CL_GameManager.currentGamemode and
    /// what TrinketRegistry returns.
    /// </summary>
    [Collection("plugin")]
    public class AutoRegistrarTests : IDisposable
    {
        /// <summary>
        /// Exactly ten names: the artifact test holds index 0 back, and uses index 0 and index 5
        /// for the pick check.
        /// </summary>
        static readonly string[] Artifacts =
        {
            "Item_Artifact_EVAGlove", "Item_Artifact_Remote", "Item_Artifact_Rebar_Return", "Item_Artifact_Timepiece",
            "Item_Artifact_Translocator", "Item_Artifact_Rapier", "Item_Cleaver", "Item_BarnacleHook", "Item_RhoStone", "Item_Floppy_Lost",
        };

        /// <summary>
        /// Every Unity object a test makes goes in here through Keep, so Dispose can destroy it.
        /// </summary>
        readonly List<Object> built = new List<Object>();
        /// <summary>
        /// Names that Load put in the static asset dictionary; Dispose removes them so a later test
        /// doesn't find them.
        /// </summary>
        readonly List<string> loaded = new List<string>();
        readonly M_Gamemode gm;
        readonly UI_TrinketPicker picker;

        public AutoRegistrarTests(PluginHost host)
        {
            gm = Keep(ScriptableObject.CreateInstance<M_Gamemode>());
            gm.gamemodeName = "AutoRegistrarTests";
            picker = new GameObject("Picker").AddComponent<UI_TrinketPicker>();
            // The previous gamemode is saved and put back afterwards, so gm is current only while
            // Initialize runs.
            M_Gamemode current = CL_GameManager.currentGamemode;
            CL_GameManager.currentGamemode = gm;
            PluginHost.AsGame(picker.Initialize);
            CL_GameManager.currentGamemode = current;
        }

        T Keep<T>(T o) where T : Object
        {
            built.Add(o);
            return o;
        }

        /// <summary>
        /// Fakes a loaded item prefab keyed by its name, with itemData naming that prefab and a
        /// kept sprite; tests compare itemsToGrant with the returned Item_Object and a trinket's
        /// icon with its sprite.
        /// </summary>
        Item_Object Load(string name)
        {
            var go = new GameObject(name);
            var io = go.AddComponent<Item_Object>();
            io.itemData = new Item { prefabName = name, normalSprite = Keep(Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero)) };
            CL_AssetManager.assets[name] = go;
            loaded.Add(name);
            return io;
        }

        /// <summary>
        /// The perk is only created and kept for Dispose; the test hands it to nothing, so the perk
        /// pass must find it on its own.
        /// </summary>
        Perk AddPerk(string id, string title, Perk.PerkType type = Perk.PerkType.Standard)
        {
            var p = Keep(ScriptableObject.CreateInstance<Perk>());
            (p.id, p.title, p.perkType) = (id, title, type);
            return p;
        }

        // The game loads its perks once; a pass that an earlier class ran over its own perks would leave these out.
        static void FreshPerkPass() =>
            typeof(PerkBindingAutoRegistrar).GetField("_done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        void Reload() => PluginHost.AsGame(picker.ReloadTrinkets);

        /// <summary>
        /// The tests expect null here for any id that was not registered.
        /// </summary>
        static Trinket R(string id) => TrinketRegistry.GetRuntimeTrinket(id);

        /// <summary>
        /// For example, Shows(id, "#D3D3D3", "Heavy Strike") requires
        /// &lt;color=#D3D3D3&gt;&lt;shimmer s=0.1&gt;Heavy Strike&lt;/shimmer&gt; in the
        /// description; text after the title isn't checked.
        /// </summary>
        static void Shows(string id, string color, string title) =>
            Assert.Contains($"<color={color}><shimmer s=0.1>{title}</shimmer>", R(id).GetDescription());

        /// <summary>
        /// Picking the ids in turn must leave only the last one selected, so each pick drops the
        /// one before; the last is then picked once more, and that result isn't checked.
        /// </summary>
        void PickEachThenOnlyLastIsHeld(params string[] ids)
        {
            foreach (string id in ids) picker.SelectTrinket(R(id));
            Assert.Equal(new[] { R(ids.Last()) }, picker.selectedTrinkets);
            picker.SelectTrinket(R(ids.Last()));
        }

        [Fact]
        public void ReloadTurnsLoadedGameContentIntoTrinketsAndBindings()
        {
            var heavy = AddPerk("Perk_AR_Heavy", "Heavy Strike");
            AddPerk("Perk_AR_Bleed", "Bleeding");
            // Keys are trinket ids and values the items loaded under the name after the prefix:
            // IndexOf("_Item_") in "cici_tool_Item_Flaregun" is 9, so Substring(10) loads
            // Item_Flaregun.
            var items = new[] { "cici_tool_Item_Flaregun", "cici_consumable_Item_Beans", "cici_climb_Item_Rubble", "cici_misc_Item_Floppy_T1" }
                .ToDictionary(id => id, id => Load(id.Substring(id.IndexOf("_Item_") + 1)));
            // Loaded under no trinket id of its own, yet it is expected below as
            // cici_tool_Item_Handgun.
            Load("Item_Handgun");
            int mark = PluginHost.Log.Lines.Count;
            FreshPerkPass();
            Reload();

            Assert.Contains(R("galnozo_perk_Perk_AR_Heavy"), gm.availableTrinkets.trinkets);
            Assert.Equal(new[] { heavy }, R("galnozo_perk_Perk_AR_Heavy").perksToGrant);
            Shows("galnozo_perk_Perk_AR_Heavy", "#D3D3D3", "Heavy Strike");
            Assert.Contains(R("galnozo_perk_Perk_AR_Bleed"), gm.availableTrinkets.bindings);
            Shows("galnozo_perk_Perk_AR_Bleed", "#C60000", "Bleeding");
            foreach (var (id, io) in items)
            {
                Assert.Contains(R(id), gm.availableTrinkets.trinkets);
                Assert.Equal(new[] { io }, R(id).itemsToGrant);
                // Same, not Equal: the icon must be the item's own sprite object.
                Assert.Same(io.itemData.normalSprite, R(id).icon);
            }
            Shows("cici_tool_Item_Flaregun", "#D3D3D3", "Flare Gun");
            Shows("cici_tool_Item_Handgun", "#8A7BFF", "Handgun");
            Trinket hammer = R("galnozo_binding_nohammer");
            Assert.Contains(hammer, gm.availableTrinkets.bindings);
            Assert.Equal(("No Hammer", "Start without a hammer."), (hammer.title, hammer.description));
            Assert.DoesNotContain(PluginHost.Log.Since(mark), l => l.Contains("[AutoUnused]"));
        }

        [Fact]
        public void PerksFollowTheTableIgnoringCaseAndLeaveOutDevAndClassPerks()
        {
            // Upper-case, padded and unlisted titles test the title matching, while the DevAction,
            // Class and Perk_Dev_ perks must give no trinket even though their title is listed.
            AddPerk("Perk_AR_Upper", "BULLETPROOF");
            AddPerk("Perk_AR_Nest", " Deep Pockets ");
            AddPerk("Perk_AR_Grey", "Heavy Strike");
            AddPerk("Perk_AR_New", "Unlisted Perk");
            AddPerk("Perk_AR_DevType", "Heavy Strike", Perk.PerkType.DevAction);
            AddPerk("Perk_AR_Class", "Heavy Strike", Perk.PerkType.Class);
            AddPerk("Perk_Dev_AR", "Heavy Strike");
            AddPerk("Perk_U_T1_EmployeeMotivator", "Employee Motivator");
            AddPerk("Perk_U_T1_EmployeeRetention", "Employee Retention");
            int mark = PluginHost.Log.Lines.Count;
            FreshPerkPass();
            Reload();

            var trinkets = gm.availableTrinkets.trinkets;
            Assert.Contains(R("galnozo_perk_Perk_AR_Upper"), trinkets);
            Shows("galnozo_perk_Perk_AR_Upper", "#E77BAA", "BULLETPROOF");
            // Both grey: only the nest bucket puts Deep Pockets after Heavy Strike.
            Assert.True(trinkets.IndexOf(R("galnozo_perk_Perk_AR_Grey")) < trinkets.IndexOf(R("galnozo_perk_Perk_AR_Nest")));
            Assert.Contains(R("galnozo_perk_Perk_AR_New"), gm.availableTrinkets.bindings);
            Assert.Contains(PluginHost.Log.Since(mark), l => l.Contains("[AutoPerks] No classification for title='Unlisted Perk'"));
            foreach (string id in new[] { "Perk_AR_DevType", "Perk_AR_Class", "Perk_Dev_AR" })
                Assert.Null(R("galnozo_perk_" + id));
            PickEachThenOnlyLastIsHeld("galnozo_perk_Perk_U_T1_EmployeeMotivator", "galnozo_perk_Perk_U_T1_EmployeeRetention");
        }

        [Fact]
        public void ArtifactsWaitForAllTenThenExcludeEachOther()
        {
            // A reload with nine of the ten loaded must register none of them.
            foreach (string name in Artifacts.Skip(1)) Load(name);
            Reload();
            Assert.All(Artifacts, a => Assert.Null(R("cici_artifact_" + a)));

            var glove = Load(Artifacts[0]);
            Reload();
            Assert.All(Artifacts, a => Assert.Contains(R("cici_artifact_" + a), gm.availableTrinkets.trinkets));
            Assert.Equal(new[] { glove }, R("cici_artifact_" + Artifacts[0]).itemsToGrant);
            PickEachThenOnlyLastIsHeld("cici_artifact_" + Artifacts[0], "cici_artifact_" + Artifacts[5]);
        }

        /// <summary>
        /// Only the first item is loaded at first, so only it is registered; the later one appears,
        /// with the given title and color, once it is loaded and another Reload runs.
        /// </summary>
        [Theory]
        [InlineData("cici_tool_", "Item_EntityScanner", "Item_Cryogun", "Cryogun", "#8DDDF5")]
        [InlineData("cici_consumable_", "Item_Milk", "Item_Bandage", "Bandage", "#8A7BFF")]
        [InlineData("cici_climb_", "Item_Rope", "Item_Piton_Holiday", "Holiday Piton", "#8DDDF5")]
        [InlineData("cici_misc_", "Item_Floppy_T2", "Item_Radio", "Radio", "#8A7BFF")]
        public void ItemsRegisterAsTheyResolveAndTheRestOnALaterReload(string prefix, string first, string later, string title, string color)
        {
            var a = Load(first);
            Reload();
            Assert.Equal(new[] { a }, R(prefix + first).itemsToGrant);
            Assert.Null(R(prefix + later));

            var b = Load(later);
            Reload();
            Assert.Equal(new[] { b }, R(prefix + later).itemsToGrant);
            Shows(prefix + later, color, title);
        }

        public void Dispose()
        {
            foreach (string name in loaded) CL_AssetManager.assets.Remove(name);
            // gm.availableTrinkets never went through Keep, so it is added here to be destroyed
            // along with the rest.
            built.Add(gm.availableTrinkets);
            foreach (Object o in built) Object.DestroyImmediate(o);
            HostLoop.UnloadScene();
        }
    }
}
