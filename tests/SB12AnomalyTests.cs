/*
 * Checks a custom mode, SB12Anomaly, that recolours the world by shifting green hues, mostly to
 * 210 degrees, while leaving chosen objects alone. Each test builds scene objects, fires a game
 * entry point such as level spawn, OnEnable, scanner Initialize, lightmap refresh, world load or a
 * console command, and then reads the colours back. Most tints land in per-slot
 * MaterialPropertyBlocks and not in the shared materials, so Hue reports -1 for a slot whose block
 * has no colour. The constructor clears the mode's cached chimney materials, adds a game manager
 * and switches the mode on. Dispose switches it off, unloads the scene and restores every static
 * the tests touch.
 */
using System;
using System.Linq;
using System.Reflection;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;
using O = UnityEngine.Object;

namespace Tests
{
    [Collection("plugin")]
    public class SB12AnomalyTests : IDisposable
    {
        /// <summary>
        /// Hue about 129 degrees (0.2, 0.9, 0.3 gives 60 × 0.1/0.7 + 120); the tests expect most
        /// places to move it to 210.
        /// </summary>
        static readonly Color Green = new Color(0.2f, 0.9f, 0.3f);
        readonly PluginHost host;
        readonly M_Gamemode gamemode = CL_GameManager.currentGamemode;

        public SB12AnomalyTests(PluginHost host)
        {
            this.host = host;
            // The chimney materials are cached once per process; each test starts without them.
            typeof(SB12Anomaly).GetField("_chimneyMats", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Tinting depends on a game manager existing; one test destroys it to show entities
            // are then left alone.
            Add<CL_GameManager>("GM");
            Toggle(true);
        }

        public void Dispose()
        {
            // The mode is switched off before the scene unloads, then statics set by tests are put
            // back and the asset and level entries they added are removed.
            Toggle(false);
            HostLoop.UnloadScene();
            CL_GameManager.currentGamemode = gamemode;
            Event_Cold.eventActive = false;
            LightmapSettings.lightmaps = null;
            CL_AssetManager.assets.Remove("Item_Cocoa_Full");
            CL_AssetManager.levels.Remove("MX_Chimney_Frigid_01");
        }

        /// <summary>
        /// Looks up the mode's registry entry by its id and calls its toggle handler, the same
        /// handler the mode uses when it is switched from its setting.
        /// </summary>
        static void Toggle(bool on) => CustomModeRegistry.All[SB12Anomaly.ModeId].OnToggle(on);

        static GameObject Go(string name, object parent = null, bool active = true)
        {
            var go = new GameObject(name);
            // A GameObject or a Component becomes the parent; null or any other value leaves the
            // object at the scene root.
            go.transform.SetParent(parent is GameObject g ? g.transform : (parent as Component)?.transform, false);
            // Creating it inactive lets a caller add components before OnEnable runs; levels stay
            // inactive so the test can call OnSpawn itself.
            go.SetActive(active);
            return go;
        }

        static T Add<T>(string name, object parent = null) where T : Component => Go(name, parent).AddComponent<T>();

        static Color32 C(byte r, byte g, byte b, byte a = 255) => new Color32(r, g, b, a);

        static MeshRenderer R(string name, object parent, params Material[] mats)
        {
            var r = Add<MeshRenderer>(name, parent);
            r.sharedMaterials = mats;
            return r;
        }

        static Material M(string name, Color? c = null, Texture tex = null, string shader = "Standard")
        {
            var m = new Material(Shader.Find(shader)) { name = name };
            // Every material gets a colour, green unless one is given, so a shifted colour always
            // shows in the block.
            m.SetColor("_Color", c ?? Green);
            if (tex != null) m.SetTexture("_MainTex", tex);
            return m;
        }

        static M_Level Level(string name) => Go(name, null, false).AddComponent<M_Level>();

        static Texture2D Tex(string name, params Color32[] px)
        {
            // A single row with one pixel per colour given, read back in the same order by Px.
            var t = new Texture2D(px.Length, 1) { name = name };
            t.SetPixels32(px);
            return t;
        }

        // Copies are left unreadable, so they are read back through a render target.
        static Color[] Px(Texture t)
        {
            var rt = new RenderTexture(t.width, 1, 0, RenderTextureFormat.ARGBFloat);
            // Blit leaves the float render target active, and ReadPixels reads from the active
            // target; it is cleared afterwards so later rendering isn't redirected.
            Graphics.Blit(t, rt);
            var c = new Texture2D(t.width, 1, TextureFormat.RGBAFloat, false);
            c.ReadPixels(new Rect(0, 0, t.width, 1), 0, 0);
            RenderTexture.active = null;
            return c.GetPixels();
        }

        static MaterialPropertyBlock Blk(Renderer r, int slot = 0)
        {
            var b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b, slot);
            return b;
        }

        static float Hue(Color c)
        {
            Color.RGBToHSV(c, out float h, out _, out _);
            // Rounded to whole degrees, so a hue of 0.5833 becomes 210.
            return MathF.Round(h * 360f);
        }

        // -1 when the slot's colour was left to the material.
        static float Hue(Renderer r, int slot = 0) => Blk(r, slot).HasColor("_Color") ? Hue(Blk(r, slot).GetColor("_Color")) : -1;

        [Fact]
        public void LevelSpawnTintsEachPlaceAndLeavesOthersAlone()
        {
            // The chimney level supplies the snowy rock material that the mode swaps in for
            // SB12T_Rock in other levels.
            var ch = Level("MX_Chimney_Frigid_01");
            R("Snow", ch, M("SB12T_Rock_Snowy", Color.white));
            CL_AssetManager.levels["MX_Chimney_Frigid_01"] = new LevelData { level = ch };
            var stone = Tex("Stone", C(0, 255, 0));
            var lv = Level("Level");
            var wall = R("Wall", lv, M("Stone", new Color(0.2f, 0.9f, 0.3f, 0.25f), stone), M("Gore"), M("Flesh"), M("Bone"),
                M("Grey", new Color(0.5f, 0.5f, 0.52f)), M("SB12T_Rock"));
            var gut = R("Gut", Go("MH_Extraction_Gastric_T", lv), M("Meat"), M("Bone"), M("Pool", null, null, "Water"));
            var phage = R("Skin", Add<DEN_Phage>("Phage", lv), M("Skin"));
            var panel = R("Panel", Go("Terminal", lv), M("Gore"));
            var line = Add<LineRenderer>("Beam", lv);
            line.sharedMaterial = M("Beam");
            var gun = Add<Item_Object>("Gun", lv);
            var kept = new Renderer[] { line, R("Body", gun, M("Gun")), R("LidarMod_Dot", lv, M("Dot")) };
            var torch = Add<CL_Lamp>("Torch", gun);
            var lamp = Add<CL_Lamp>("Lamp", lv);
            torch.startColor = lamp.startColor = Green;
            var bulb = Add<Light>("Bulb", lv);
            bulb.color = Green;
            var ps = Add<ParticleSystem>("Dust", lv);
            var main = ps.main;
            main.startColor = Green;
            var zone = Add<FX_Zone>("Zone", lv);
            zone.fxData.fog = Green;
            lv.OnSpawn();

            // Per slot: stone, gore and bone go to 210, flesh to 358, and the greyish slot keeps
            // the material's own colour.
            Assert.Equal(new[] { 210f, 345, 358, 210, -1 }, Enumerable.Range(0, 5).Select(i => Hue(wall, i)));
            // Only the hue moves; the 0.25 alpha of the stone colour is kept.
            Assert.Equal(0.25f, Blk(wall).GetColor("_Color").a);
            Texture copy = Blk(wall).GetTexture("_MainTex");
            Assert.Equal("Stone_SB12_210", copy.name);
            // The texture is copied with the look appended to its name; its pure green pixel
            // becomes (0, 128, 255).
            Assert.Equal(C(0, 128, 255), (Color32)Px(copy)[0]);
            Assert.Equal("SB12T_Rock_Snowy", wall.sharedMaterials[5].name);
            // Inside the gastric extraction object, meat goes to 358 and bone is left alone, the
            // phage skin goes to 348, and gore on a terminal panel goes to 210.
            Assert.Equal(new[] { 358f, -1, 348, 210 }, new[] { Hue(gut), Hue(gut, 1), Hue(phage), Hue(panel) });
            // The Water-shader slot in the gut gets this fixed colour, not a shifted one.
            Assert.Equal(new Color(0.36f, 0.01f, 0.02f), Blk(gut, 2).GetColor("_Color"));
            Assert.All(kept, r => Assert.Equal(-1, Hue(r)));
            // A lamp under an item keeps its green, while the level's own lamp, light, particles
            // and fog zone all shift.
            Assert.Equal(Green, torch.color);
            Assert.All(new[] { ps.main.startColor.color, lamp.color, bulb.color, zone.fxData.fog }, c => Assert.Equal(210, Hue(c)));
        }

        [Fact]
        public void EntitiesTintOnEnableAndScannersTakeScannerLooks()
        {
            // The entity is built inactive with a lens slot, a red slot and a green light. Item
            // data is set before activation, so OnEnable sees the final setup.
            MeshRenderer Made<T>(Item data = null) where T : GameEntity
            {
                var go = Go("Entity", null, false);
                var r = R("Screen", go, M("Lens"), M("Red", Color.red));
                go.AddComponent<Light>().color = Green;
                if (go.AddComponent<T>() is Item_Object i) i.itemData = data;
                go.SetActive(true);
                return r;
            }
            var scan = new Item { prefabName = "Item_EntityScanner" };
            var sphere = R("ScannerSphere", null, M("Sphere"));
            var crate = Made<GameEntity>();
            var item = Made<Item_Object>();
            var player = Made<ENT_Player>();
            var lens = Made<Item_Object_Flashlight>();
            // A plain entity is tinted in both slots, even the red one, while items, the player,
            // flashlights and the free scanner sphere are left alone.
            Assert.Equal(new[] { 210f, 210, -1, -1, -1, -1 }, new[] { Hue(crate), Hue(crate, 1), Hue(item), Hue(player), Hue(lens), Hue(sphere) });
            Assert.Equal(Green, player.GetComponentInParent<Light>().color);
            var carried = Made<Item_Object>(scan);
            // An item carrying the entity scanner's data takes the scanner look: only its first
            // slot moves, and the scanner sphere shifts as well.
            Assert.Equal(new[] { 210f, -1, 210 }, new[] { Hue(carried), Hue(carried, 1), Hue(sphere) });
            lens.GetComponentInParent<Item_Object>().itemData = scan;
            // Giving the flashlight scanner data does nothing until the next frame.
            HostLoop.Frame();
            Assert.Equal(new[] { 210f, -1 }, new[] { Hue(lens), Hue(lens, 1) });
            O.DestroyImmediate(CL_GameManager.gMan.gameObject);
            // With no game manager, a newly enabled entity gets no tint at all.
            Assert.Equal(-1, Hue(Made<GameEntity>()));
        }

        [Fact]
        public void ScannerLooksShiftOnlyTheGreenBandAndRampTheRest()
        {
            var held = Go("Held");
            // No float colour lands on exactly 175 degrees; this one comes out at 174.99998.
            var flare = R("Flare", held, new[] { 59f, 60, 175, 176 }.Select(h => M("F", Color.HSVToRGB(h / 360f, 1, 1))).ToArray());
            // Two greys, a dark red, a green and a fully transparent green, each traced through
            // the ramp in the assertion below.
            var tex = Tex("Body", C(64, 64, 64), C(100, 100, 100), C(127, 0, 0), C(0, 200, 0), C(0, 255, 0, 0));
            var body = Add<SpriteRenderer>("Body", held);
            body.sharedMaterial = M("Body", C(127, 0, 0), tex);
            var hands = Add<SpriteRenderer>("Hands", held);
            hands.sharedMaterial = M("Item_Hand_Material_T");
            var lamp = Add<CL_Lamp>("Lamp", held);
            lamp.startColor = Green;
            held.AddComponent<HandItem_HandScanner>().Initialize();

            Assert.Equal(new[] { -1f, 210, 210, -1, -1 }, new[] { Hue(flare), Hue(flare, 1), Hue(flare, 2), Hue(flare, 3), Hue(hands) });
            Assert.Equal(210, Hue(lamp.color));
            Assert.Equal((Color)C(127, 59, 43), Blk(body).GetColor("_Color"));
            Texture copy = Blk(body).GetTexture("_MainTex");
            Assert.Equal("Body_SB12_ramp", copy.name);
            // Greys 64 and 100 become 50 and 112, dark red becomes (127, 59, 43), green (0, 200,
            // 0) becomes (0, 100, 200), and the transparent pixel is unchanged.
            Assert.Equal(new[] { C(50, 50, 50), C(112, 112, 112), C(127, 59, 43), C(0, 100, 200), C(0, 255, 0, 0) },
                Px(copy).Select(c => (Color32)c));
        }

        [Fact]
        public void RecolouredTexturesAreCachedPerSourceAndLook()
        {
            var moss = Tex("Moss", C(40, 200, 60));
            Material W()
            {
                var m = M("W", Color.white, moss);
                m.SetTexture("_Emission", moss);
                return m;
            }
            var a = Level("A");
            var ra = R("W", a, W());
            var gut = R("Gut", Go("MH_Extraction_Gastric_C", a), W());
            var b = Level("B");
            var rb = R("W", b, W());
            var lens = R("Screen", Go("Held"), W());
            a.OnSpawn();
            b.OnSpawn();
            lens.transform.parent.gameObject.AddComponent<HandItem_HandScanner>().Initialize();

            Texture T(Renderer r, string p = "_MainTex") => Blk(r).GetTexture(p);
            // Both levels share one copy for the same source and look.
            Assert.Same(T(ra), T(rb));
            // The emission slot gets its own object even though it shares the main texture's name.
            Assert.NotSame(T(ra), T(ra, "_Emission"));
            // The gut copy carries the 358 look and the scanner copy the "210g" look, each under
            // its own name.
            Assert.Equal(new[] { "Moss_SB12_210", "Moss_SB12_210", "Moss_SB12_358", "Moss_SB12_210g" },
                new[] { T(ra), T(ra, "_Emission"), T(gut), T(lens) }.Select(t => t.name));
        }

        [Fact]
        public void RegionShiftsOnceAndIsRestoredOnAFreshRunWithoutTheMode()
        {
            var region = ScriptableObject.CreateInstance<M_Region>();
            region.fxData.fog = Green;
            region.fxData.hsv = new Vector3(0.3f, 0f, 0f);
            var run = ScriptableObject.CreateInstance<M_Gamemode>();
            foreach (string name in new[] { "A", "B" })
            {
                var lv = Level(name);
                lv.region = region;
                lv.OnSpawn();
            }
            // Two levels spawned with one region still give 210, so the fog was shifted once and
            // not once per level.
            Assert.Equal(210, Hue(region.fxData.fog));
            run.StartFreshGamemode();
            Assert.Equal(210, Hue(region.fxData.fog));
            Toggle(false);
            // A fresh run with the mode off restores the region's fog and its hsv x value.
            run.StartFreshGamemode();
            O.DestroyImmediate(run);
            O.DestroyImmediate(region);
            Assert.Equal(Green, region.fxData.fog);
            Assert.Equal(0.3f, region.fxData.hsv.x);
        }

        [Fact]
        public void LightmapRefreshMakesHdrCopiesOnce()
        {
            var store = Add<ftLightmapsStorage>("Lightmaps", Go("MH_Extraction_Gastric_L"));
            var map = new Texture2D(1, 1, TextureFormat.RGBAHalf, false) { name = "Lm" };
            map.SetPixels(new[] { new Color(1f, 2f, 1f) });
            store.maps.Add(map);
            ftLightmaps.RefreshScene(store);
            // The shifted copy is found through the storage's id remap.
            Texture2D copy = LightmapSettings.lightmaps[store.idremap[0]].lightmapColor;
            // A refresh naming the copy itself leaves it alone.
            store.maps[0] = copy;
            ftLightmaps.RefreshScene(store);

            // The second refresh must keep the existing copy rather than make a copy of it.
            Assert.Same(copy, LightmapSettings.lightmaps[store.idremap[0]].lightmapColor);
            Assert.Equal("Lm_SB12", copy.name);
            Assert.Equal(358, Hue(Px(copy)[0]));
            // The half-float map keeps its value of 2 in the red channel after the shift to 358.
            Assert.Equal(2f, Px(copy)[0].r, 3);
        }

        [Fact]
        public void HolidaySwapReplacesStartingEntitiesUnlessGuarded()
        {
            // The cocoa prefab sits under an inactive parent, so the registered prefab never wakes
            // up itself.
            var cocoa = Add<Item_Object>("Item_Cocoa_Full", Go("Assets", null, false)).gameObject;
            cocoa.AddComponent<Rigidbody>();
            CL_AssetManager.assets["Item_Cocoa_Full"] = cocoa;
            var root = Go("Swaps");
            Item_Object Beans()
            {
                var go = Go("Beans", root);
                go.AddComponent<ObjectTagger>();
                var i = go.AddComponent<Item_Object>();
                i.entityPrefabID = "Item_Beans";
                i.itemData = new Item();
                return i;
            }
            var swapped = Beans();
            swapped.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            var bagged = Beans();
            bagged.itemData.inBag = true;
            var unpaid = Beans();
            unpaid.itemData.tags.Add("unpurchased");
            var held = Beans();
            held.gameObject.layer = LayerMask.NameToLayer("Inventory");
            var tagged = Beans();
            tagged.GetTagger().AddTag("Replaced");
            HostLoop.Frame();

            // Unity's overloaded == reports the destroyed swapped beans as null.
            Assert.True(swapped == null);
            // Beans that are bagged, unpurchased, on the Inventory layer or already tagged
            // Replaced are left in place.
            Assert.All(new[] { bagged, unpaid, held, tagged }, i => Assert.True(i != null));
            // The cocoa clone takes the beans' place under the same parent and keeps their
            // kinematic flag.
            Assert.True(root.transform.Find("Item_Cocoa_Full(Clone)").GetComponent<Rigidbody>().isKinematic);
            Toggle(false);
            var off = Beans();
            HostLoop.Frame();
            Assert.True(off != null);
        }

        [Fact]
        public void WorldLoadPlacesOneBlizzardAndBuffsFollowTheLiveEvent()
        {
            var player = Add<ENT_Player>("Player");
            var stale = new[] { new BuffContainer { id = "freezing" }, new BuffContainer { id = "blizzard" } };
            // Buffs that look carried over from an earlier run, which the world load should drop.
            stale.ToList().ForEach(player.curBuffs.AddBuff);
            Add<Event_Cold>("Event_Cold", Go("Assets", null, false));
            var loader = Add<WorldLoader>("World");
            HostLoop.Frame();
            // The first frame lets the loader start before Initialize is called; the second frame
            // lets the load finish.
            loader.Initialize();
            HostLoop.Frame();

            // Exactly one cold event must exist after loading; the inactive template under Assets
            // is not returned by the search.
            var ev = Assert.Single(O.FindObjectsByType<Event_Cold>(FindObjectsSortMode.None));
            Assert.Equal("GalnoZo_SB12_Blizzard", ev.name);
            Assert.True(Event_Cold.eventActive);
            var buffs = player.curBuffs.containers;
            Assert.Empty(stale.Intersect(buffs));
            Assert.Contains(ev.blizzardDebuff, buffs);
            BuffContainer live = player.curBuffs.GetBuffContainer("freezing");
            var carried = new BuffContainer { id = "freezing" };
            carried.SetMultiplier(2.5f);
            // Swaps the live freezing buff for a look-alike holding a 2.5 multiplier.
            buffs[buffs.IndexOf(live)] = carried;
            SB12Anomaly.RelinkCold();
            Assert.Equal(2, buffs.Count);
            // RelinkCold puts back the live container, copying the multiplier over, and keeps the
            // buff count at 2.
            Assert.Same(live, player.curBuffs.GetBuffContainer("freezing"));
            Assert.Equal(2.5f, live.GetMultiplier());

            var page = Add<App_PerkPage>("Perks");
            page.requiredPerkTags.Add("standard");
            HostLoop.Frame();
            page.GenerateCards();
            // Generating cards appends "chimney" after the tags the page already required.
            Assert.Equal(new[] { "standard", "chimney" }, page.requiredPerkTags);
        }

        [Fact]
        public void GreenReportListsGreenThingsNearThePlayer()
        {
            // Type runs the console command and returns its output lines.
            Assert.Equal(new[] { "no player" }, host.Type("sb12_green"));
            Add<ENT_Player>("Player");
            R("Near", null, M("Leaf")).transform.position = Vector3.forward * 10f;
            R("Far", null, M("Leaf")).transform.position = Vector3.forward * 30f;
            // The material's colour is grey; only its texture is green.
            R("Moss", null, M("Moss", Color.grey, Tex("MossTex", C(40, 200, 60))));
            Add<CL_Lamp>("Lamp").SetColor(Green);
            Add<Light>("Bulb").color = Green;
            var main = Add<ParticleSystem>("Dust").main;
            main.startColor = Green;

            string[] near = host.Type("sb12_green");
            Assert.StartsWith("5 green thing(s) within 25 m", near[0]);
            // A radius that isn't a number gives the same report as the default.
            Assert.Equal(near, host.Type("sb12_green x"));
            // At 40 m the count goes up by one, as Far at 30 m comes into range.
            Assert.StartsWith("6 green thing(s) within 40 m", host.Type("sb12_green 40")[0]);
        }
    }
}
