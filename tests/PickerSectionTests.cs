/*
 * Checks how the framework's changes to the game's trinket picker sort icons into nested, tinted
 * sections that fold open and shut. PickerRig swaps in a fresh gamemode with an empty trinket list
 * and builds a picker whose two icon roots start as grids. SectionRig is built once and shared by
 * every test in the class, and it adds item prefabs and registry entries. Each test builds its own
 * picker, finds headers and containers by their generated names, and drives clicks and hover by
 * calling the handlers on them directly. Fold states are read back from the sections config file,
 * which only scene unloading between tests leaves untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using TMPro;
using TrinketAndBindingFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Button = UnityEngine.EventSystems.PointerEventData.InputButton;
using Object = UnityEngine.Object;

namespace EmberWorks
{
    [BepInPlugin("com.cicismods.emberworks", "Ember Works", "1.0")]
    class EmberPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs as soon as the component is added, so the entry is registered from this plugin's
        /// assembly before the test builds a picker.
        /// </summary>
        void Awake() => TrinketRegistry.RegisterTrinket("sec5_ember", "Ember", "d");
    }
}

namespace Tests
{
    // The current gamemode and the game's picker in its panel, with both icon roots' grids and a description.
    public class PickerRig : IDisposable
    {
        public readonly M_Gamemode Mode = ScriptableObject.CreateInstance<M_Gamemode>();
        /// <summary>
        /// Captured when the rig is constructed, so Dispose can put back whatever gamemode was
        /// current before the rig replaced it.
        /// </summary>
        readonly M_Gamemode previous = CL_GameManager.currentGamemode;

        public PickerRig()
        {
            // The list starts empty; a rebuilt picker later shows exactly as many icons as this
            // list ends up holding.
            Mode.availableTrinkets = ScriptableObject.CreateInstance<TrinketList>();
            CL_GameManager.currentGamemode = Mode;
        }

        public UI_TrinketPicker Picker()
        {
            RectTransform panel = Rect("Panel", null, 800f, 600f);
            var picker = Rect("Picker", panel, 800f, 600f).gameObject.AddComponent<UI_TrinketPicker>();
            picker.parentPanel = panel.gameObject;
            // Both roots get the same name and a GridLayoutGroup, matching the game's layout; the
            // framework is expected to swap the grid for a vertical layout when it builds
            // sections.
            picker.trinketIconRoot = Rect("Icons", picker.transform, 300f, 400f);
            picker.bindingIconRoot = Rect("Icons", picker.transform, 300f, 400f);
            picker.trinketIconRoot.gameObject.AddComponent<GridLayoutGroup>();
            picker.bindingIconRoot.gameObject.AddComponent<GridLayoutGroup>();
            picker.descriptionText = Rect("Text", picker.transform, 300f, 100f).gameObject.AddComponent<TextMeshProUGUI>();
            // Initialize is run through PluginHost.AsGame, and it must come after every field
            // above is set.
            PluginHost.AsGame(picker.Initialize);
            return picker;
        }

        static RectTransform Rect(string name, Transform parent, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // Passing false keeps the local size and position; a null parent leaves the object at
            // the scene root.
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        public virtual void Dispose()
        {
            // The gamemode is restored before the objects it points to are destroyed.
            CL_GameManager.currentGamemode = previous;
            Object.DestroyImmediate(Mode.availableTrinkets);
            Object.DestroyImmediate(Mode);
        }
    }

    // Adds vanilla trinkets, the game's item prefabs the framework registers, and another mod's entries.
    public sealed class SectionRig : PickerRig
    {
        /// <summary>
        /// Static because the visibility predicate registered below reads it each time the picker
        /// asks. Dispose resets it to true so a test that hides the perk cannot leak that into
        /// later tests.
        /// </summary>
        public static bool PerkShown = true;
        public readonly Trinket Lamp = ScriptableObject.CreateInstance<Trinket>(), Chain = ScriptableObject.CreateInstance<Trinket>();
        static readonly string[] Prefabs = { "Item_Handgun", "Item_Inoculator" };

        public SectionRig()
        {
            Lamp.name = "Sec5_Lamp";
            Chain.name = "Sec5_Chain";
            // Marking it a binding is what sends its icon to the binding root rather than the
            // trinket root.
            Chain.isBinding = true;
            foreach (string p in Prefabs)
            {
                var go = new GameObject(p);
                // Kept inactive with DontDestroyOnLoad, so scene unloads between tests leave these
                // fake prefabs in the asset table for the class fixture's whole life.
                go.SetActive(false);
                go.AddComponent<Item_Object>();
                Object.DontDestroyOnLoad(go);
                CL_AssetManager.assets[p] = go;
            }
            // Called from this assembly, which the registry takes for the registering mod.
            TrinketRegistry.RegisterTrinket("sec5_plain", "Sec5 Plain", "d");
            // This entry has a category but no source component, so the tests expect it outside
            // the kit's sections.
            TrinketRegistry.SetCategory("sec5_plain", TrinketRegistry.Category.Trinket);
            foreach (string id in new[] { "sec5_gear", "sec5_perk" })
            {
                TrinketRegistry.RegisterTrinket(id, id, "d");
                // Both entries share one source component, which groups them under headers ending
                // in sec5kit.
                TrinketRegistry.SetSourceComponent(id, "Sec5 Kit");
            }
            TrinketRegistry.SetCategory("sec5_perk", TrinketRegistry.Category.Perk);
            TrinketRegistry.SetPickerVisibility("sec5_perk", p => PerkShown);
        }

        public override void Dispose()
        {
            PerkShown = true;
            foreach (string p in Prefabs)
            {
                // Destroyed before being removed so the asset table never keeps a destroyed
                // prefab.
                Object.DestroyImmediate(CL_AssetManager.assets[p]);
                CL_AssetManager.assets.Remove(p);
            }
            Object.DestroyImmediate(Lamp);
            Object.DestroyImmediate(Chain);
            base.Dispose();
        }
    }

    /// <summary>
    /// Shares the plugin collection with the SB12 tests, so they run one at a time against one
    /// PluginHost.
    /// </summary>
    [Collection("plugin")]
    public sealed class PickerSectionTests : IClassFixture<SectionRig>, IDisposable
    {
        readonly PluginHost host;
        readonly SectionRig rig;
        public PickerSectionTests(PluginHost host, SectionRig rig) { this.host = host; this.rig = rig; }
        /// <summary>
        /// Unloading after each test removes that test's picker, so Part's Single calls see only
        /// one picker's sections.
        /// </summary>
        public void Dispose() => HostLoop.UnloadScene();

        // Single, so a section built twice fails here.
        static Transform Part(Transform root, string kind, string idEnd) =>
            root.GetComponentsInChildren<Transform>(true).Single(t => t.name.StartsWith("GalnoZo_Section_" + kind) && t.name.EndsWith(idEnd));

        /// <summary>
        /// activeSelf reports the object's own flag, so a container still shows its own fold state
        /// even when an ancestor is folded.
        /// </summary>
        static bool Shown(Transform root, string kind, string idEnd) => Part(root, kind, idEnd).gameObject.activeSelf;

        static TextMeshProUGUI Text(Transform root, string header) => Part(root, "Header", header).GetComponentInChildren<TextMeshProUGUI>(true);

        /// <summary>
        /// The event has no EventSystem; only its button is set, and the router gets it without any
        /// raycast.
        /// </summary>
        static void Click(Transform root, string header, Button button) =>
            Part(root, "Header", header).GetComponent<HeaderClickRouter>().OnPointerClick(new PointerEventData(null) { button = button });

        // The section containers from the icon up to the "All" one.
        static string Chain(Transform root, Trinket t)
        {
            Transform at = root.GetComponentsInChildren<UI_TrinketPicker_Icon>(true).Single(i => i.trinket == t).transform.parent;
            var names = new List<string>();
            for (; !at.name.Contains("_outer_"); at = at.parent) names.Add(at.name.Replace("GalnoZo_Section_Container_", ""));
            return string.Join("/", names);
        }

        static string Chain(Transform root, string id) => Chain(root, TrinketRegistry.GetRuntimeTrinket(id));

        /// <summary>
        /// Six hex digits with no alpha, taken from the header label's colour.
        /// </summary>
        static string Tint(Transform root, string header) => ColorUtility.ToHtmlStringRGB(Text(root, header).color);

        /// <summary>
        /// Rereads the file on every call, and indexing throws if the key was never written, so
        /// each key checked must have been saved already.
        /// </summary>
        bool Saved(string key) => JsonConvert.DeserializeObject<Dictionary<string, bool>>(
            File.ReadAllText(Path.Combine(host.ConfigDir, "cici_framework_sections.json")))[key];

        [Fact]
        public void ReloadSortsIconsIntoTintedCollapsibleSections()
        {
            UI_TrinketPicker picker = rig.Picker();
            Transform tr = picker.trinketIconRoot, br = picker.bindingIconRoot;
            // The grid on the trinket root must be gone and a vertical layout in its place.
            Assert.True(tr.GetComponent<GridLayoutGroup>() == null && tr.GetComponent<VerticalLayoutGroup>() != null);

            Assert.Equal("sub_wk_vanilla_trinkets_trinkets/group_wk_vanilla_trinkets/group_wk_trinkets", Chain(tr, rig.Lamp));
            Assert.Equal("sub_wk_nest_items_trinkets/group_wk_nest_trinkets/group_wk_trinkets", Chain(tr, "cici_tool_Item_Handgun"));
            Assert.Equal("sub_wk_parasite_trinkets/group_wk_trinkets", Chain(tr, "cici_consumable_Item_Inoculator"));
            // Each \w+ segment is matched loosely; the regex pins only the nesting order from the
            // kit's items section up to the modded root.
            Assert.Matches("^sub_modded_\\w+_sec5kit_items/group_modded_\\w+_sec5kit/group_modded_\\w+/group_modded_trinkets$", Chain(tr, "sec5_gear"));
            // The lookahead rejects any chain that mentions sec5kit, so the plain entry must reach
            // the modded group without passing through the kit's sections.
            Assert.Matches("^(?!.*sec5kit).*/group_modded_trinkets$", Chain(tr, "sec5_plain"));
            Assert.Equal("sub_wk_vanilla_trinkets_bindings/group_wk_vanilla_bindings/group_wk_bindings", Chain(br, rig.Chain));
            Assert.EndsWith("/group_galnozo_bindings", Chain(br, "galnozo_binding_nohammer"));

            const string vanilla = "group_wk_vanilla_trinkets", nest = "sub_wk_nest_items_trinkets";
            Assert.Equal(("FD44FF", "8A7BFF", "18420F", "E03434"),
                (Tint(tr, vanilla), Tint(tr, nest), Tint(tr, "sub_wk_parasite_trinkets"), Tint(br, "group_wk_vanilla_bindings")));

            // A left click folds a single section: both containers go inactive, the header arrow
            // becomes ">" and false is saved under the dotted key.
            Click(tr, vanilla, Button.Left);
            Click(tr, nest, Button.Left);
            Assert.False(Shown(tr, "Container", vanilla));
            Assert.Equal("> Vanilla", Text(tr, vanilla).text);
            Assert.False(Saved("trinkets.sub.wk.vanilla") || Saved("trinkets.sub.wk.nest.items"));
            // A right click on the outer header unfolds every section beneath it at once, flipping
            // arrows to "v" and saving true for each.
            Click(tr, "outer_trinkets", Button.Right);
            Assert.True(Shown(tr, "Container", vanilla) && Shown(tr, "Container", nest));
            Assert.Equal(("v Vanilla", "v Items"), (Text(tr, vanilla).text, Text(tr, nest).text));
            Assert.True(Saved("trinkets.sub.wk.vanilla") && Saved("trinkets.sub.wk.nest.items"));

            Transform label = Text(tr, vanilla).transform;
            var hover = label.parent.GetComponent<HeaderHoverFX>();
            float rest = label.localPosition.x;
            var pointer = new PointerEventData(null);
            hover.OnPointerEnter(pointer);
            // Hover moves the label 4 units right, and leaving puts it back at the same x within
            // three decimals.
            Assert.Equal(rest + 4f, label.localPosition.x, 3);
            hover.OnPointerExit(pointer);
            Assert.Equal(rest, label.localPosition.x, 3);

            var alphas = new HashSet<float>();
            // Six 0.3-second frames cover 1.8 seconds; the label's alpha must change at least once
            // and stay within 0.699 to 1.
            for (int i = 0; i < 6; i++)
            {
                HostLoop.Frame(0.3f);
                alphas.Add(label.GetComponent<TextMeshProUGUI>().color.a);
            }
            Assert.True(alphas.Count > 1 && alphas.All(a => a >= 0.699f && a <= 1f));

            var credit = picker.parentPanel.transform.Find("GalnoZo_FrameworkCreditLabel").GetComponent<CanvasGroup>();
            Assert.Equal(1f, credit.alpha);
            // Deactivating the picker alone, with one frame passed, must fade the credit label on
            // the panel to zero.
            picker.gameObject.SetActive(false);
            HostLoop.Frame();
            Assert.Equal(0f, credit.alpha);
        }

        [Fact]
        public void AModWithTheFrameworksGuidPrefixGoesUnderTheFrameworksGroup()
        {
            // Registers sec5_ember through the plugin's Awake before the picker is built.
            new GameObject("EmberWorks").AddComponent<EmberWorks.EmberPlugin>();
            Assert.EndsWith("/group_galnozo_trinkets", Chain(rig.Picker().trinketIconRoot, "sec5_ember"));
        }

        [Fact]
        public void RebuildKeepsSavedStatesOnceOverAndHidesLeavesWithNoShownIcon()
        {
            UI_TrinketPicker picker = rig.Picker();
            Transform tr = picker.trinketIconRoot;
            // Folds the kit's items section before the rebuild so the test can see the state
            // survive it.
            Click(tr, "sec5kit_items", Button.Left);
            // The perk's predicate now returns false, so the kit's perks section has no icon left
            // to show.
            SectionRig.PerkShown = false;
            PluginHost.AsGame(picker.ReloadTrinkets);

            Assert.Equal("> Items", Text(tr, "sec5kit_items").text);
            // After the rebuild the items header is still shown but its container stays folded.
            Assert.Equal((true, false), (Shown(tr, "Header", "sec5kit_items"), Shown(tr, "Container", "sec5kit_items")));
            Assert.Equal((false, false), (Shown(tr, "Header", "sec5kit_perks"), Shown(tr, "Container", "sec5kit_perks")));
            // One icon per gamemode trinket means the rebuild did not leave copies of the previous
            // icons behind.
            Assert.Equal(rig.Mode.availableTrinkets.trinkets.Count, tr.GetComponentsInChildren<UI_TrinketPicker_Icon>(true).Length);
            Assert.Single(picker.parentPanel.transform.Cast<Transform>(), t => t.name == "GalnoZo_FrameworkCreditLabel");

            SectionRig.PerkShown = true;
            PluginHost.AsGame(picker.ReloadTrinkets);
            Assert.True(Shown(tr, "Header", "sec5kit_perks") && Shown(tr, "Container", "sec5kit_perks"));
            // Unfolds the items section again, because the fold state saved to the config file
            // would otherwise carry into later tests.
            Click(tr, "sec5kit_items", Button.Left);
        }
    }
}
