/*
 * Exercises the trinket registry the way another mod would use it. Three throwaway plug-ins, each
 * in its own namespace, register trinkets and bindings in Awake. A test adds one to a new
 * GameObject, reads the registry's private entries by reflection, and builds a gamemode and a
 * trinket picker. It then checks source attribution, the order in which entries join the picker,
 * the runtime trinkets' grants, text and icons, visibility, and mutual exclusion. Every Unity
 * object a test makes passes through Made, so Dispose can destroy it after the scene is unloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using LanternWorks;
using MothWorks;
using TrinketAndBindingFramework;
using UnityEngine;
using WaspWorks;
using Xunit;
using Cat = TrinketAndBindingFramework.TrinketRegistry.Category;

namespace LanternWorks
{
    [BepInPlugin("com.example.lanternworks", "Lantern Works", "1.0")]
    class LanternPlugin : BaseUnityPlugin
    {
        internal static Sprite Icon;
        internal static int Runs;

        void Awake()
        {
            // Registrations made from the LanternWorks.Parts namespace are credited to the
            // component Parts; those made from LanternWorks itself get none.
            TrinketRegistry.RegisterSourceComponents("com.example.lanternworks", new Dictionary<string, string> { ["LanternWorks.Parts"] = "Parts" });
            // Each factory bumps Runs, so a test can count how many times activation calls them.
            TrinketRegistry.RegisterTrinket("lw_lamp", "Lamp", "Lights the way.", "Warm.", 3, icon: Icon,
                itemsToGrantFactory: () => { Runs++; return new List<Item_Object>(); },
                perksToGrantFactory: () => { Runs++; return new List<Perk> { ScriptableObject.CreateInstance<Perk>() }; });
            Parts.Wicks.Register();
            TrinketRegistry.SetCategory("lw_lamp", Cat.Tool);
            // This overrides the Parts component that lw_dark would otherwise get from
            // Wicks.Register.
            TrinketRegistry.SetSourceComponent("lw_dark", "Shadows");
            TrinketRegistry.SetSourceComponent("lw_ghost", "Ghosts");
            TrinketRegistry.SetDisablesLeaderboards("lw_lamp", false);
            // Lamp and wick may not be selected together.
            TrinketRegistry.RegisterMutexGroup("lw_flames", "lw_lamp", "lw_wick");
            TrinketRegistry.RegisterMutexHub("lw_dark", "lw_lamp", "lw_vanilla_b");
            // The predicate receives the picker, and because Picker names its GameObject "Picker",
            // the ghost is hidden there.
            TrinketRegistry.SetPickerVisibility("lw_ghost", p => p.name != "Picker");
        }
    }
}

namespace LanternWorks.Parts
{
    static class Wicks
    {
        internal static void Register()
        {
            TrinketRegistry.RegisterTrinket("lw_wick", "Wick", "Burns.");
            TrinketRegistry.RegisterTrinket("lw_ghost", "Ghost", "Unseen.");
            TrinketRegistry.RegisterBinding("lw_dark", "Dark", "No light.");
        }
    }
}

namespace MothWorks
{
    [BepInPlugin("com.example.mothworks", "Moth Works", "1.0")]
    class MothPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            // Several titles repeat, such as A and Zz, so only the other sort keys can separate
            // those entries.
            foreach (var (id, title) in new[] { ("fw", "A"), ("nest", "A"), ("pin", "Zz"), ("b", "Banana"), ("col", "Aa"), ("tier", "Aardvark"), ("a", "apple"), ("cons", "Zz") })
                TrinketRegistry.RegisterTrinket("mw_" + id, title, "");
            foreach (string id in new[] { "mw_cons", "mw_nest", "mw_fw" })
                TrinketRegistry.SetCategory(id, Cat.Consumable);
        }
    }
}

namespace WaspWorks
{
    [BepInPlugin("com.example.waspworks", "Wasp Works", "1.0")]
    class WaspPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            // The lower-case waspworks key does not match the WaspWorks namespace, so ww_nest ends
            // up with no component.
            TrinketRegistry.RegisterSourceComponents("com.example.waspworks", new Dictionary<string, string> { ["WaspWorks.Stings"] = "Stings", ["waspworks"] = "Lower" });
            // An empty id is logged and skipped rather than stored.
            TrinketRegistry.RegisterTrinket("", "Nothing", "");
            TrinketRegistry.RegisterBinding("ww_nest", "Nest", "");
            // Barb lives in WaspWorks.Stings.Deep, and the Stings prefix still credits it to
            // Stings.
            Stings.Deep.Barb.Register();
        }
    }
}

namespace WaspWorks.Stings.Deep
{
    static class Barb
    {
        internal static void Register() => TrinketRegistry.RegisterTrinket("ww_barb", "Barb", "");
    }
}

namespace Tests
{
    [Collection("plugin")]
    public class TrinketRegistryTests : IDisposable
    {
        readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();
        public TrinketRegistryTests(PluginHost host) { }

        // The public API hands out no entry; the plug-in's registrars set these fields directly.
        static object Entry(string id) =>
            ((IDictionary)typeof(TrinketRegistry).GetField("_registry", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[id];
        /// <summary>
        /// F and Set look the entry up afresh each time and read or write a public field by name; a
        /// name with no such field fails with a null reference.
        /// </summary>
        static object F(string id, string field) => Entry(id).GetType().GetField(field).GetValue(Entry(id));
        static void Set(string id, string field, object value) => Entry(id).GetType().GetField(field).SetValue(Entry(id), value);
        /// <summary>
        /// Returns the mod name, GUID and component, in that order, to match the arrays in the
        /// asserts.
        /// </summary>
        static string[] Source(string id) => new[] { "sourceMod", "sourceModGuid", "sourceComponent" }.Select(f => (string)F(id, f)).ToArray();

        /// <summary>
        /// Every object created here is recorded, so Dispose can destroy it.
        /// </summary>
        T Made<T>(T o) where T : UnityEngine.Object
        {
            made.Add(o);
            return o;
        }

        Trinket Vanilla(string name, bool binding = false)
        {
            var t = Made(ScriptableObject.CreateInstance<Trinket>());
            // Name and title are the same, so Names can match vanilla entries on the prefix.
            t.name = t.title = name;
            t.isBinding = binding;
            t.icon = Icon();
            return t;
        }

        Sprite Icon() => Made(Sprite.Create(Made(new Texture2D(1, 1)), new Rect(0, 0, 1, 1), Vector2.zero));

        M_Gamemode Mode(string name, params Trinket[] trinkets)
        {
            var list = Made(ScriptableObject.CreateInstance<TrinketList>());
            // Splits the trinkets by isBinding into the two lists the picker reads.
            list.trinkets = trinkets.Where(t => !t.isBinding).ToList();
            list.bindings = trinkets.Where(t => t.isBinding).ToList();
            var gm = Made(ScriptableObject.CreateInstance<M_Gamemode>());
            gm.gamemodeName = name;
            gm.availableTrinkets = list;
            return gm;
        }

        static UI_TrinketPicker Picker(M_Gamemode mode)
        {
            // Two 400 by 300 roots named Trinkets and Bindings give the picker somewhere to place
            // its icons.
            var go = new GameObject("Picker", typeof(RectTransform));
            var picker = go.AddComponent<UI_TrinketPicker>();
            foreach (string root in new[] { "Trinkets", "Bindings" })
            {
                var r = new GameObject(root, typeof(RectTransform));
                r.transform.SetParent(go.transform, false);
                ((RectTransform)r.transform).sizeDelta = new Vector2(400, 300);
            }
            picker.trinketIconRoot = go.transform.Find("Trinkets");
            picker.bindingIconRoot = go.transform.Find("Bindings");
            // Initialize runs with the given mode as the current gamemode, and the previous value
            // is put back afterwards.
            var before = CL_GameManager.currentGamemode;
            CL_GameManager.currentGamemode = mode;
            PluginHost.AsGame(picker.Initialize);
            CL_GameManager.currentGamemode = before;
            return picker;
        }

        /// <summary>
        /// Null entries are skipped, and framework entries are named Trinket_ plus their id.
        /// </summary>
        static string[] Names(List<Trinket> list, string prefix) =>
            list.Where(t => t != null && t.name.Contains(prefix)).Select(t => t.name).ToArray();

        [Fact]
        public void AnotherModsEntriesReachThePickerInOrderWithTheirGrantsAndRules()
        {
            var vA = Vanilla("lw_vanilla_a");
            var vB = Vanilla("lw_vanilla_b");
            var vC = Vanilla("lw_vanilla_c", true);
            var vD = Vanilla("lw_vanilla_d");
            vA.progressionUnlock = Made(ScriptableObject.CreateInstance<ProgressionUnlock>());
            // Campaign lists b before a, and the picker order asserted below follows it.
            Mode("Campaign", vB, vA, vC);
            var mode = Mode("Lantern Run", vA, vB, vC, vD);
            LanternPlugin.Icon = Icon();
            // AddComponent runs Awake, which performs all the registrations.
            new GameObject("LanternWorks").AddComponent<LanternPlugin>();

            // lw_lamp is registered directly from the LanternWorks namespace, so it gets no
            // component.
            Assert.Equal(new[] { "Lantern Works", "com.example.lanternworks", null }, Source("lw_lamp"));
            Assert.Equal(new[] { "Lantern Works", "com.example.lanternworks", "Parts" }, Source("lw_wick"));
            Assert.Equal("Shadows", F("lw_dark", "sourceComponent"));

            var picker = Picker(mode);
            var trinkets = mode.availableTrinkets.trinkets;
            // Vanilla entries come first as b, a, d, following Campaign rather than this mode's a,
            // b, d. Then comes lamp, then ghost before wick.
            Assert.Equal(new[] { "lw_vanilla_b", "lw_vanilla_a", "lw_vanilla_d", "Trinket_lw_lamp", "Trinket_lw_ghost", "Trinket_lw_wick" }, Names(trinkets, "lw_"));
            Assert.Equal(new[] { "lw_vanilla_c", "Trinket_lw_dark" }, Names(mode.availableTrinkets.bindings, "lw_"));
            var icons = picker.trinketIconRoot.GetComponentsInChildren<UI_TrinketPicker_Icon>(true);
            // Each non-null trinket is expected to have exactly one icon; both sides are sorted by
            // name, so order does not matter.
            Assert.Equal(trinkets.Where(t => t != null).OrderBy(t => t.name), icons.Select(i => i.trinket).OrderBy(t => t.name));

            var lamp = TrinketRegistry.GetRuntimeTrinket("lw_lamp");
            var wick = TrinketRegistry.GetRuntimeTrinket("lw_wick");
            var dark = TrinketRegistry.GetRuntimeTrinket("lw_dark");
            Assert.Equal(("Lamp", "Lights the way.", "Warm.", 3, LanternPlugin.Icon), (lamp.title, lamp.description, lamp.flavorText, lamp.cost, lamp.icon));
            // Wick and dark have no icon of their own and are expected to carry the icons of vA
            // and vC.
            Assert.Equal((vA.icon, vC.icon), (wick.icon, dark.icon));

            int runs = LanternPlugin.Runs;
            var perk = lamp.perksToGrant.Single();
            lamp.Activate();
            // Activate is expected to call both factories once, two runs in all, and to swap in a
            // fresh perk.
            Assert.Equal(runs + 2, LanternPlugin.Runs);
            Assert.NotSame(perk, lamp.perksToGrant.Single());

            // The colour is set straight on the entry, and the text below shows how it wraps the
            // title.
            Set("lw_wick", "titleColor", "#FFAA00");
            Assert.Equal("<color=grey>Trinket:</color> <color=#FFAA00><shimmer s=0.1>Wick</shimmer></color>. Burns.\n<color=grey></color>", wick.GetDescription());
            Assert.Equal("Trinket: Lamp. Lights the way.\nWarm.\n<color=grey>(Locked by current selection.)</color>", lamp.GetLockedDescription());
            // Asset lookup finds the runtime trinket both by an upper-case Trinket_ name and by
            // the bare id.
            Assert.Same(lamp, CL_AssetManager.GetTrinketAsset("TRINKET_LW_LAMP"));
            Assert.Same(wick, CL_AssetManager.GetTrinketAsset("lw_wick"));
            // vA carries a progression unlock, yet it is expected to count as unlocked.
            Assert.True(vA.IsUnlocked());

            var ghost = icons.Single(i => i.trinket.name == "Trinket_lw_ghost").transform;
            Assert.False(ghost.gameObject.activeSelf);
            // Both the ghost's icon and its parent are expected to be inactive.
            Assert.False(ghost.parent.gameObject.activeSelf);
            Assert.True(icons.Single(i => i.trinket == wick).gameObject.activeInHierarchy);

            // Group: lamp and wick exclude each other; hub: dark evicts lamp and lw_vanilla_b, and they evict dark.
            foreach (var t in new[] { vB, lamp, wick }) picker.SelectTrinket(t);
            // Wick evicted lamp through the group, leaving vB and wick.
            Assert.Equal(new[] { vB, wick }, picker.selectedTrinkets);
            picker.SelectTrinket(dark);
            // Dark evicts vB through the hub; wick is not in the hub, so it stays.
            Assert.Equal(new[] { wick, dark }, picker.selectedTrinkets);
            picker.SelectTrinket(lamp);
            // Lamp evicts wick through the group and dark through the hub.
            Assert.Equal(new[] { lamp }, picker.selectedTrinkets);
            picker.SelectTrinket(dark);
            picker.SelectTrinket(vB);
            // Dark evicted lamp, and then vB evicted dark.
            Assert.Equal(new[] { vB }, picker.selectedTrinkets);
        }

        [Fact]
        public void EntriesSortByFrameworkFlagBucketCategoryGreyTitleTierAndTitle()
        {
            var v = Vanilla("mw_vanilla");
            Mode("Campaign", v);
            var mode = Mode("Moth Run");
            new GameObject("MothWorks").AddComponent<MothPlugin>();
            // These flags are changed on the entries after Awake and before the picker sorts them.
            Set("mw_fw", "isFrameworkRegistered", true);
            Set("mw_nest", "bucket", TrinketRegistry.Bucket.Nest);
            Set("mw_pin", "pinToVanilla", true);
            Set("mw_pin", "isFrameworkRegistered", true);
            Set("mw_col", "titleColor", "#FF0000");
            Set("mw_tier", "titleColor", "#d3d3d3");
            Set("mw_tier", "tier", 1);

            Picker(mode);
            // Traced from the expected list: pin comes first despite its framework flag because it
            // is pinned to vanilla. fw is last on its framework flag, with nest just before it on
            // its Nest bucket, though both share cons's category. cons precedes a and b despite
            // its title Zz. apple before Banana shows that titles compare without case. tier, with
            // a grey title and tier 1, comes before the red-titled col although Aardvark follows
            // Aa.
            Assert.Equal(new[] { "mw_vanilla", "pin", "cons", "a", "b", "tier", "col", "nest", "fw" }.Select(n => n.StartsWith("mw_") ? n : "Trinket_mw_" + n),
                Names(mode.availableTrinkets.trinkets, "mw_"));
        }

        [Fact]
        public void CallerIsThePlugInWhoseNamespaceHoldsItAndAnEmptyIdIsSkipped()
        {
            // Only lines logged after this mark are checked.
            int mark = PluginHost.Log.Lines.Count;
            new GameObject("WaspWorks").AddComponent<WaspPlugin>();

            Assert.Equal(new[] { "Wasp Works", "com.example.waspworks", "Stings" }, Source("ww_barb"));
            Assert.Equal(new[] { "Wasp Works", "com.example.waspworks", null }, Source("ww_nest"));
            // Reading an absent key through the non-generic dictionary indexer gives null, so this
            // confirms nothing was stored under the empty id.
            Assert.Null(Entry(""));
            string[] lines = PluginHost.Log.Since(mark);
            Assert.Contains(lines, l => l.EndsWith("[Registry] empty id, skipped"));
            Assert.Contains(lines, l => l.EndsWith("[Registry] trinket: ww_barb (from Wasp Works / Stings)"));
        }

        public void Dispose()
        {
            // The scene is unloaded before the collected objects are destroyed.
            HostLoop.UnloadScene();
            foreach (var o in made) UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
