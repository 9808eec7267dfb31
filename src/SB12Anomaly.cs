/*
 * Recolours the running world into a cold palette while a custom mode is active, swaps listed
 * starting items and creatures for holiday variants, and places and relinks a cold event. Harmony
 * patches on level spawn, entity enable, scanner setup and lightmap refresh call Tint, Scanner or
 * the lightmap recolour, and each is gated by Active. Tint and Scanner pass renderers to Apply,
 * which writes shifted colours into per-slot property blocks at once and queues texture slots.
 * Work then drains that queue through Recoloured, which caches one copy per source texture and
 * look key. Region fog and tint stay shifted until a fresh gamemode starts with the mode off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    // SB12 Anomaly: a custom mode that recolours the world into a cold palette,
    // swaps some items and creatures for their holiday variants and places the
    // blizzard event.
    public static class SB12Anomaly
    {
        // --- Gamemode registration --------------------------------------------

        public const string ModeId = "galnozo_sb12_anomaly";
        public const string Title = "SB12 Anomaly";

        /// <summary>
        /// Written only by the registry callback set up in Register, and read by Active.
        /// </summary>
        public static bool Enabled;

        /// <summary>
        /// Hues in degrees. The two Xmas hues are the targets for looks with Christmas set: reds go
        /// to 0 and every other coloured hue goes to 215.
        /// </summary>
        public const float XmasRedHue = 0f;
        public const float XmasBlueHue = 215f;
        /// <summary>
        /// The green band runs from 60 to 175 inclusive. Shift, IsGreen and Recoloured treat a
        /// colour as green only when its hue is in this band and its saturation clears their
        /// threshold.
        /// </summary>
        public const float GreenBandLo = 60f;
        public const float GreenBandHi = 175f;

        /// <summary>
        /// Name prefix of the organism's root transform. Any renderer, lamp, light, FX zone,
        /// lightmap storage or landing spot with an ancestor whose name starts with it gets the
        /// organism look or the blood splash.
        /// </summary>
        const string OrganismRoot = "MH_Extraction_Gastric";
        // The level whose snowy materials replace their plain counterparts.
        const string ChimneySource = "MX_Chimney_Frigid_01";
        /// <summary>
        /// Filled on first use by ChimneyMats and then kept. Null means not yet built; an empty
        /// dictionary means the load found nothing, and SnowyVersion then returns null for
        /// everything.
        /// </summary>
        static Dictionary<string, Material> _chimneyMats;

        /// <summary>
        /// Ordered by brightness: the largest channel of each entry rises 42, 59, 83, 99, 127, 143,
        /// 176. OnRamp relies on that rising order when it searches adjacent pairs.
        /// </summary>
        public static readonly Color32[] ChimneyPitonRamp =
        {
            new Color32(42, 14, 14, 255),
            new Color32(59, 31, 35, 255),
            new Color32(83, 43, 55, 255),
            new Color32(99, 47, 31, 255),
            new Color32(127, 59, 43, 255),
            new Color32(143, 67, 51, 255),
            new Color32(176, 47, 14, 255),
        };
        // Grey levels that near-colourless pixels snap to on ramp recolours.
        public static readonly byte[] GreySteps = { 20, 50, 78, 112, 143, 178, 209, 255 };

        /// <summary>
        /// World look: hue 210, saturation floor 0.45, value curve 0.2 + 0.8·v^0.75, so black
        /// texels come out at about 0.2 and mid grey 0.5 at about 0.68. Apply also uses this hue as
        /// an identity test, so changing it changes which renderers get the snowy material swap.
        /// </summary>
        public static Look WorldLook = new Look(210f, 0.45f, 0.2f, 0.75f);
        /// <summary>
        /// Organism look, hue 358. Apply compares against this hue to keep bones, pick blood water
        /// and skip the per-material choice, so any other look with hue 358 would be treated as
        /// this one.
        /// </summary>
        public static Look OrganismLook = new Look(358f, 0.55f, 0.16f, 0.7f);
        /// <summary>
        /// Phage look, hue 348. Apply passes any look with this hue through unchanged for every
        /// material.
        /// </summary>
        public static Look PhageLook = new Look(348f, 0.55f, 0.16f, 0.7f);
        // The scanner's lens and flares shift only their green.
        public static Look ScannerLook = new Look(210f, 0f, 0f, 1f, greenOnly: true);
        // The scanner's body maps onto the piton ramp; its green goes blue.
        public static Look ScannerBodyLook = new Look(4f, 0f, 0f, 1f, greenTo: 210f, ramp: ChimneyPitonRamp);
        /// <summary>
        /// No lift and a gamma of 1.15 darken the midtones: brightness 0.5 maps to about 0.45.
        /// </summary>
        public static Look BloodLook = new Look(345f, 0.4f, 0f, 1.15f);       // blood, gibs
        public static Look MachineXmas = new Look(210f, 0.45f, 0.2f, 0.75f) { Machine = true };
        /// <summary>
        /// Look for terminals and machines. The initializer sets Machine after the constructor has
        /// cleared it. Machine makes Apply use this look for every material instead of choosing by
        /// material name, and the hue of 210 still lets the snowy swap run.
        /// </summary>
        public static Look MachineBlue = new Look(210f, 0.45f, 0.2f, 0.75f) { Machine = true };
        /// <summary>
        /// Compared with the exact short type name of each MonoBehaviour on a transform, so a
        /// subclass with another name does not match.
        /// </summary>
        static readonly string[] MachineTypes = { "ENV_VendingMachine", "ENV_Recycler", "ENV_ATM", "ENV_RoachTrader",
            "ENV_RationVendor", "ENV_EquipmentLocker", "ENV_Barterer", "ENV_Vendor_Disk", "ENV_Vendor_Event" };
        /// <summary>
        /// Matched case-insensitively anywhere in a transform's name.
        /// </summary>
        static readonly string[] TerminalNames = { "Console", "Terminal", "Computer" };
        /// <summary>
        /// Has lowercases the material name before a substring test, so these words must stay
        /// lowercase. Any name that merely contains one, such as "organ" inside a longer word,
        /// matches too.
        /// </summary>
        static readonly string[] OrganicWords = { "giger", "cilium", "screecher", "phage", "veins", "cave", "tendril",
            "tentacle", "flesh", "organ", "gastric", "breath", "artery", "lung" };
        static readonly string[] BoneWords = { "bone", "skeleton", "skull" };
        static readonly string[] BloodWords = { "blood", "gore", "gib" };
        /// <summary>
        /// Texture slots queued for recolouring on ordinary renderers. _MainTex gets the full look
        /// and every other slot gets the reduced ForEmission look.
        /// </summary>
        static readonly string[] TexProps = { "_MainTex", "_Emission" };
        /// <summary>
        /// Used instead of TexProps when Apply is asked for sprite art and the renderer has a
        /// sprite.
        /// </summary>
        static readonly string[] SpriteTexProps = { "_MainTex", "_OverlayAdd" };
        static readonly string[] ColorProps = { "_Color", "_EmissionColor", "_TintColor", "_ShimmerColor" };
        /// <summary>
        /// Colour properties read for water materials in place of ColorProps.
        /// </summary>
        static readonly string[] WaterColorProps = { "_Color", "_EmissionColor", "_DepthColor", "_EdgeColor" };
        // Water inside the organism turns to blood with these fixed colours.
        static readonly Dictionary<string, Color> BloodWater = new Dictionary<string, Color>
        {
            { "_Color", new Color(0.36f, 0.01f, 0.02f) },
            { "_DepthColor", new Color(0.12f, 0f, 0f) },
            { "_EdgeColor", new Color(0.45f, 0.03f, 0.03f) },
        };

        /// <summary>
        /// One block reused by every method here. Each use first loads the renderer's current
        /// block, so the colours set by Apply survive when Work later adds the texture to the same
        /// slot.
        /// </summary>
        static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        /// <summary>
        /// Recoloured copies keyed by source instance id, a packed code of the look's hue and
        /// flags, and GreenOnly. The copies are built in Recoloured.
        /// </summary>
        static readonly Dictionary<(int, int, bool), Texture2D> _cache = new Dictionary<(int, int, bool), Texture2D>();
        /// <summary>
        /// Texture slots waiting for recolouring: renderer, material index, property name, source
        /// texture and look. Apply fills the queue and Work empties it.
        /// </summary>
        static readonly Queue<(Renderer, int, string, Texture, Look)> _work = new Queue<(Renderer, int, string, Texture, Look)>();
        /// <summary>
        /// A copy of each region's FX values, taken before its first shift. It also records which
        /// regions are already shifted, so a region shared by many levels is shifted only once.
        /// </summary>
        static readonly Dictionary<M_Region, FXManager.FXData> _regionOriginals = new Dictionary<M_Region, FXManager.FXData>();
        /// <summary>
        /// Recoloured lightmaps keyed by source instance id and the look's hue in whole degrees.
        /// </summary>
        static readonly Dictionary<(int, int), Texture2D> _lmCache = new Dictionary<(int, int), Texture2D>();
        /// <summary>
        /// Average colours for the Green report, keyed by texture instance id and never cleared.
        /// </summary>
        static readonly Dictionary<int, Color> _avgCache = new Dictionary<int, Color>();

        public static void Register()
        {
            // Registers the mode with its description and difficulty, and turns leaderboards off
            // for it. The callback is the only writer of Enabled.
            CustomModeRegistry.Register(ModeId, Title, "It's oddly chilly in here.",
                CustomModeRegistry.Difficulty.Medium, v => Enabled = v, null, disablesLeaderboards: true);
            // The registry entry is looked up after registration; if the id is missing, the header
            // colour is simply not set.
            if (CustomModeRegistry._modes.TryGetValue(ModeId, out var sb12))
                sb12.ColorOverride = TrinketPickerSectionPatch.GalnoZoHeaderColor;
            // Also makes the mode available inside the Parasite gamemode.
            CustomModeRegistry.InjectIntoGamemode("Parasite", ModeId);
        }

        // --- The cold ----------------------------------------------------------

        public static bool Active
        {
            get
            {
                // With no game manager the mode counts as inactive, even when it is toggled on.
                if (CL_GameManager.gMan == null) return false;
                if (Enabled) return true;
                // A save that banked the mode keeps it even when the toggle is off.
                try
                {
                    // With the toggle off, the current gamemode's stored settings decide.
                    M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                    return gm != null && gm.HasActiveSetting(ModeId);
                }
                catch { /* before the toggle object exists */ return false; }
            }
        }

        // Places the blizzard event once per world load unless one is already live.
        [HarmonyPatch(typeof(WorldLoader), "Initialize")]
        static class BlizzardPatch
        {
            /// <summary>
            /// Runs after world loading starts. It returns when the mode is off, when Event_Cold's
            /// private static instance already holds a live event, or when the asset is missing.
            /// Otherwise it spawns the asset and switches the event on; any exception is logged and
            /// the load goes on.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix()
            {
                if (!Active) return;
                try
                {
                    // The second null test uses Unity's null check, so a destroyed event counts as
                    // absent and a new one is placed.
                    if (AccessTools.Field(typeof(Event_Cold), "instance")
                        ?.GetValue(null) is Event_Cold existing && existing != null) return;
                    GameObject asset = BelvonorMutators.MutatorAssets.EventCold;
                    if (asset == null) { Plugin.Log?.LogWarning("[SB12] Event_Cold asset missing — no blizzard"); return; }
                    // The name starts with "GalnoZo_", so Skip keeps the tint off the blizzard
                    // object.
                    UnityEngine.Object.Instantiate(asset).name = "GalnoZo_SB12_Blizzard";
                    Event_Cold.SetEventStatus(true);
                    Plugin.Log?.LogInfo("[SB12] blizzard event placed");
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] blizzard failed: {ex.Message}"); }
            }
        }

        // Drops buff containers left over from a previous cold event before a new
        // one starts.
        [HarmonyPatch(typeof(Event_Cold), "Start")]
        static class ColdResetPatch
        {
            /// <summary>
            /// Runs before Event_Cold.Start, while ColdStartPatch runs after it, so stale
            /// containers are gone before RelinkCold adds the live ones. A missing player or buff
            /// list means there is nothing to clear.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix(Event_Cold __instance)
            {
                try
                {
                    ENT_Player player = ENT_Player.GetPlayer();
                    if (player == null || player.curBuffs == null) return;
                    if (player.curBuffs.HasBuffContainer("freezing"))
                    {
                        player.curBuffs.RemoveBuffContainer("freezing");
                        Plugin.Log?.LogInfo("[SB12] stale freezing container dropped");
                    }
                    // The blizzard container is cleared only when the event supplies one with a
                    // non-empty id that the player already carries.
                    BuffContainer coldBuff = __instance != null ? __instance.blizzardDebuff : null;
                    if (coldBuff != null && !string.IsNullOrEmpty(coldBuff.id) && player.curBuffs.HasBuffContainer(coldBuff.id))
                        player.curBuffs.RemoveBuffContainer(coldBuff.id);
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] cold reset: {ex.Message}"); }
            }
        }

        /// <summary>
        /// A second patch on the same Start. Its postfix runs after the original body, and so after
        /// ColdResetPatch's prefix.
        /// </summary>
        [HarmonyPatch(typeof(Event_Cold), "Start")]
        static class ColdStartPatch
        {
            [HarmonyPostfix]
            static void Postfix() => RelinkCold();
        }

        // Points the player's cold buffs at the live event's own containers.
        public static void RelinkCold()
        {
            try
            {
                // The event instance and its coldDebuff field are private, so both are read by
                // reflection. A null result skips the relink for that container.
                Event_Cold ev = AccessTools.Field(typeof(Event_Cold), "instance")?.GetValue(null) as Event_Cold;
                if (ev == null) return;
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null || player.curBuffs == null) return;
                Relink(player, AccessTools.Field(typeof(Event_Cold), "coldDebuff")?.GetValue(ev) as BuffContainer);
                Relink(player, ev.blizzardDebuff);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] cold relink: {ex.Message}"); }
        }

        /// <summary>
        /// Makes the player's container with the live container's id be that very object. Example:
        /// the player holds a separate container with the same id at multiplier 0.6; the live one
        /// is set to 0.6, the old one is removed and the live one is added. With no existing
        /// container the live one is added at its own multiplier.
        /// </summary>
        static void Relink(ENT_Player player, BuffContainer live)
        {
            if (live == null || string.IsNullOrEmpty(live.id)) return;
            BuffContainer mine = player.curBuffs.GetBuffContainer(live.id);
            // Already the same object, so nothing changes.
            if (ReferenceEquals(mine, live)) return;
            if (mine != null)
            {
                // Keep the strength the existing container reached, then drop it.
                live.SetMultiplier(mine.GetMultiplier());
                player.curBuffs.RemoveBuffContainer(mine);
            }
            player.curBuffs.AddBuff(live);
            Plugin.Log?.LogInfo($"[SB12] '{live.id}' relinked to the live cold event (at {live.GetMultiplier():0.00})");
        }

        // --- The entity swaps --------------------------------------------------

        static readonly Dictionary<string, string[]> Swaps = new Dictionary<string, string[]>
        {
            { "Item_Beans", new[] { "Item_Cocoa_Full" } },
            { "Denizen_Bloodbug", new[] { "Denizen_Bloodbug_Christmas", "Denizen_Bloodbug_Rudolph" } },
            { "Denizen_Barnacle_Small", new[] { "Denizen_Barnacle_Small_Icy" } },
            { "Denizen_SlugGrub", new[] { "Denizen_SlugGrub_Christmas" } },
            { "Item_Piton", new[] { "Item_Piton_Holiday" } },
            { "Item_Rebar", new[] { "Item_Rebar_Holiday" } },
            { "Item_RebarRope", new[] { "Item_RebarRope_Holiday" } },
        };

        /// <summary>
        /// Adds OnEntityStart to each game manager's entity start list when the manager wakes. The
        /// Active check happens per entity, so the hook exists even when the mode is off. Swaps
        /// maps an entity prefab id to its holiday variants, and only ids listed there are touched.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "Awake")]
        static class HookPatch
        {
            [HarmonyPostfix]
            static void Postfix(CL_GameManager __instance)
            {
                try
                {
                    __instance.gameEntityOnStart.Add(OnEntityStart);
                }
                catch { }
            }
        }

        // Replaces a starting entity with one of its holiday variants; the
        // "Replaced" tag keeps the replacement from being swapped again.
        static void OnEntityStart(GameEntity e)
        {
            if (e == null || !Active) return;
            string name = e.entityPrefabID;
            // Only entities whose prefab id is a key of Swaps go further.
            if (string.IsNullOrEmpty(name) || !Swaps.TryGetValue(name, out string[] variants)) return;
            try
            {
                ObjectTagger tg = e.GetTagger();
                // A tagged entity is either already a replacement or an original that has been
                // swapped.
                if (tg != null && tg.HasTag("Replaced")) return;
                // Player inventory keeps its own items.
                if (e.gameObject.layer == LayerMask.NameToLayer("Inventory")) return;
                Item_Object item = e.GetComponent<Item_Object>();
                if (item != null && item.itemData != null)
                {
                    // Bagged and unpaid items stay as they are.
                    if (item.itemData.InBag() || item.itemData.HasTag("unpurchased"))
                        return;
                }
                // Random.Range with ints excludes the upper bound. With two variants, index 0 or 1
                // each has an even chance; a single variant is always chosen.
                string pick = variants[UnityEngine.Random.Range(0, variants.Length)];
                GameObject asset = CL_AssetManager.GetAssetGameObject(pick);
                GameEntity replacement = asset != null ? asset.GetComponent<GameEntity>() : null;
                // A variant with no asset or no GameEntity leaves the original in place and
                // untagged.
                if (replacement == null) return;
                // The original is tagged before the replacement is made and the replacement after,
                // so neither passes the Replaced check later.
                tg?.AddTag("Replaced");
                // A kinematic source stays kinematic after ReplaceWith.
                Rigidbody rg = e.GetComponent<Rigidbody>();
                bool wasKinematic = rg != null && rg.isKinematic;
                if (wasKinematic) rg.isKinematic = false;
                GameEntity made = e.ReplaceWith(replacement);
                // If the replacement has no Rigidbody, nothing is restored on it.
                if (wasKinematic && made != null && made.GetComponent<Rigidbody>() is Rigidbody nrg)
                    nrg.isKinematic = true;
                made?.GetTagger()?.AddTag("Replaced");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] swap of {name} failed: {ex.Message}"); }
        }

        /// <summary>
        /// Before perk cards are generated in an active run, adds the "chimney" tag to the page's
        /// required tags. When the list is null it is created with "standard" first. The Contains
        /// check keeps repeated generation from adding the tag twice.
        /// </summary>
        [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
        static class ChimneyPerksPatch
        {
            [HarmonyPrefix]
            static void Prefix(App_PerkPage __instance)
            {
                if (__instance == null || !Active) return;
                List<string> tags = __instance.requiredPerkTags;
                if (tags == null)
                {
                    tags = new List<string> { "standard" };
                    __instance.requiredPerkTags = tags;
                }
                if (!tags.Contains("chimney")) tags.Add("chimney");
            }
        }

        // --- Colour helpers ----------------------------------------------------

        static bool Has(Material m, string[] words)
        {
            if (m == null) return false;
            // Substring test on the lowercased material name; a null material matches nothing.
            string name = m.name.ToLowerInvariant();
            foreach (string w in words)
                if (name.Contains(w)) return true;
            return false;
        }

        static bool IsOrganic(Material m) => Has(m, OrganicWords);

        // Emission keeps its hue and saturation floor but no value curve; ramp
        // looks map only green onto the ramp's target hue.
        static Look ForEmission(Look l)
        {
            // For a plain look, lift 0 and gamma 1 make Value the identity, so emission keeps its
            // brightness. WorldLook becomes hue 210 with saturation floor 0.45 and no curve.
            if (l.Ramp == null) return new Look(l.Hue, l.MinSat, 0f, 1f, l.GreenOnly, l.Christmas, l.GreenTo);
            // For a ramp look, emission becomes a green-only shift to GreenTo, or to Hue when
            // GreenTo is off. ScannerBodyLook thus yields a green-only look at 210.
            return new Look(l.GreenTo >= 0f ? l.GreenTo : l.Hue, 0f, 0f, 1f, greenOnly: true);
        }

        static bool IsWater(Material m)
        {
            // Water is recognised by the shader name containing "Water" in any case.
            return m != null && m.shader != null
                && m.shader.name.IndexOf("Water", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool IsGreen(Color c)
        {
            // Green means saturation above 0.12 and a hue within the band. Example: (0.2, 0.8,
            // 0.2) has hue 120 and saturation 0.75, so it is green.
            Color.RGBToHSV(c, out var h, out var s, out _);
            return s > 0.12f && h * 360f >= GreenBandLo && h * 360f <= GreenBandHi;
        }

        // Near-grey colours keep their own values.
        static Color Shift(Color c, Look look)
        {
            // Unlike Recoloured, Shift never applies the saturation floor or the value curve. A
            // coloured input keeps its own saturation and brightness, and only its hue moves.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (s < 0.12f) return c;
            bool g = h * 360f >= GreenBandLo && h * 360f <= GreenBandHi;
            if (look.GreenOnly && !g) return c;
            // Ramp looks map non-green colours onto the ramp by brightness alone, dropping their
            // hue and saturation; alpha is kept.
            if (look.Ramp != null && !g)
            {
                Color rl = look.OnRamp(v);
                rl.a = c.a;
                return rl;
            }
            float hue = look.Hue;
            // Christmas looks send hues from 330 up, and those below 60, to red, and all others to
            // the Xmas blue.
            if (look.Christmas) hue = (h * 360f >= 330f || h * 360f < GreenBandLo) ? XmasRedHue : XmasBlueHue;
            // GreenTo, when set, wins over both for green hues.
            if (look.GreenTo >= 0f && g) hue = look.GreenTo;
            // Example with WorldLook: pure green (0, 1, 0) has hue 120, saturation 1 and value 1,
            // and comes out as (0, 0.5, 1).
            Color o = Color.HSVToRGB(hue / 360f, s, v);
            o.a = c.a;
            return o;
        }

        static Dictionary<string, Material> ChimneyMats()
        {
            // Built once. Later calls return the same dictionary whether or not the load
            // succeeded.
            if (_chimneyMats != null) return _chimneyMats;
            _chimneyMats = new Dictionary<string, Material>();
            try
            {
                // Loads the chimney level asset and collects the materials from every renderer in
                // it, inactive ones included. The first material seen under a name is kept.
                M_Level level = CL_AssetManager.GetLevelAsset(ChimneySource, "")?.GetLevel();
                if (level != null)
                {
                    foreach (Renderer r in level.GetComponentsInChildren<Renderer>(true))
                        foreach (Material m in r.sharedMaterials)
                            if (m != null && !_chimneyMats.ContainsKey(m.name))
                                _chimneyMats[m.name] = m;
                }
                Plugin.Log?.LogInfo($"[SB12] {_chimneyMats.Count} Chimney materials available for swaps");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] Chimney materials: {ex.Message}"); }
            return _chimneyMats;
        }

        static Material SnowyVersion(Material m)
        {
            if (m == null) return null;
            Dictionary<string, Material> mats = ChimneyMats();
            if (mats.Count == 0) return null;
            string name = m.name;
            // Names already ending in a snowy suffix are not swapped again, so repeated tints do
            // not chain suffixes.
            if (name.EndsWith("_Snowy") || name.EndsWith("_Snow") || name.EndsWith("_Ice")) return null;
            // For a material named Wall the lookup tries Wall_Snowy, then Wall_Snow, then
            // Wall_Ice, and the first one found wins.
            if (mats.TryGetValue(name + "_Snowy", out Material snowy)
                || mats.TryGetValue(name + "_Snow", out snowy)
                || mats.TryGetValue(name + "_Ice", out snowy))
                return snowy;
            return null;
        }

        static bool IsScanner(Transform start)
        {
            // Walks up from the start. A hand-scanner component on the way returns true. The first
            // Item_Object found settles the answer by its prefab name, so ancestors above that
            // item are never examined.
            for (Transform t = start; t != null; t = t.parent)
            {
                if (t.GetComponent<HandItem_HandScanner>() != null) return true;
                Item_Object item = t.GetComponent<Item_Object>();
                if (item != null) return item.itemData != null && item.itemData.prefabName == "Item_EntityScanner";
            }
            return false;
        }

        // Lines, trails, other mods' objects, items and the player keep their colours.
        static bool Skip(Renderer r)
        {
            // Line and trail renderers are never tinted.
            if (r is LineRenderer || r is TrailRenderer) return true;
            string name = r.gameObject.name;
            // "GalnoZo_EP_" objects are still tinted; all other "GalnoZo_" objects are not.
            if (name.StartsWith("LidarMod_") || name.StartsWith("ShotgunMod_") || (name.StartsWith("GalnoZo_") && !name.StartsWith("GalnoZo_EP_")))
                return true;
            // Anything under an item or the player is left alone; the scanner is handled
            // separately by Scanner.
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Item_Object>() != null) return true;
                if (t.GetComponent<ENT_Player>() != null) return true;
            }
            return false;
        }

        static Look LookFor(Renderer r)
        {
            bool machine = false;
            // Walks from the renderer to the root. A phage or organism ancestor returns at once,
            // and the nearer one wins. A terminal or machine only marks the walk, so a renderer
            // under a Console under the organism root still gets OrganismLook.
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<DEN_Phage>() != null) return PhageLook;
                if (IsTerminal(t) || IsMachine(t)) machine = true;
                if (t.name.StartsWith(OrganismRoot)) return OrganismLook;
            }
            return machine ? MachineBlue : WorldLook;
        }

        static bool IsMachine(Transform t)
        {
            foreach (MonoBehaviour c in t.GetComponents<MonoBehaviour>())
            {
                // Null entries in the component list are skipped.
                if (c == null) continue;
                string type = c.GetType().Name;
                foreach (string m in MachineTypes)
                    if (type == m) return true;
            }
            return false;
        }

        static bool IsTerminal(Transform t)
        {
            string name = t.name;
            foreach (string n in TerminalNames)
                if (name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        static Look LookForLamp(Transform start)
        {
            // Lamps, lights and FX zones only choose between the organism and the world; the phage
            // and machine looks do not apply to them.
            for (Transform t = start; t != null; t = t.parent)
                if (t.name.StartsWith(OrganismRoot)) return OrganismLook;
            return WorldLook;
        }

        // Shifts a renderer's colours through property blocks and queues its
        // textures for recolouring. Returns the number of queued texture slots.
        static int Apply(Renderer r, Look context, bool spriteArt = false)
        {
            // Colour changes go only into per-slot property blocks, so the shared materials are
            // never edited. They are only replaced, and only by the snowy swap.
            Material[] mats = r.sharedMaterials;
            if (mats == null) return 0;
            Sprite sprite = spriteArt && r is SpriteRenderer sr ? sr.sprite : null;
            // The world look first swaps in the chimney's snowy materials.
            if (!context.GreenOnly && context.Hue == WorldLook.Hue)
            {
                // The test matches any non-green-only look with hue 210, MachineBlue included. The
                // snowy materials then become the renderer's shared materials, and the loop below
                // reads their colours and textures instead of the originals'.
                bool swapped = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material snowy = SnowyVersion(mats[i]);
                    if (snowy != null)
                    {
                        mats[i] = snowy;
                        swapped = true;
                    }
                }
                // The array is written back only when at least one slot was swapped.
                if (swapped) r.sharedMaterials = mats;
            }
            int queued = 0;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) continue;
                // Christmas and machine looks are fixed: every material gets the context look.
                bool fixedLook = context.Christmas || context.Machine;
                // Bones inside the organism keep their own colour.
                if (!context.GreenOnly && context.GreenTo < 0f && !fixedLook && context.Hue == OrganismLook.Hue && Has(m, BoneWords))
                    continue;
                // Scanner looks, the phage look, fixed looks and the organism look pass through.
                // For any other context the material name decides: bones first, then blood, then
                // organic words, else the world look. Example: in the world context, Gastric_Blood
                // gets BloodLook and Flesh_Wall gets OrganismLook.
                Look look = context.GreenOnly || context.GreenTo >= 0f || context.Hue == PhageLook.Hue || fixedLook ? context
                    : context.Hue == OrganismLook.Hue ? context
                    : Has(m, BoneWords) ? WorldLook
                    : Has(m, BloodWords) ? BloodLook
                    : IsOrganic(m) ? OrganismLook
                    : WorldLook;
                // Loads this slot's current overrides so that ones already set stay in place.
                r.GetPropertyBlock(_mpb, i);
                bool changed = false;
                bool water = IsWater(m);
                // Water counts as blood water when its chosen look has the organism hue.
                bool bloodWater = water && look.Hue == OrganismLook.Hue;
                foreach (string prop in water ? WaterColorProps : ColorProps)
                {
                    if (!m.HasProperty(prop)) continue;
                    Color was = m.GetColor(prop);
                    // Blood water takes fixed colours with the original alpha. _EmissionColor is
                    // absent from BloodWater, so it still goes through Shift.
                    Color now = bloodWater && BloodWater.TryGetValue(prop, out Color blood)
                        ? new Color(blood.r, blood.g, blood.b, was.a)
                        : Shift(was, look);
                    // Only colours that actually change are written, and the block is set back
                    // only if one did.
                    if (now != was)
                    {
                        _mpb.SetColor(prop, now);
                        changed = true;
                    }
                }
                if (changed) r.SetPropertyBlock(_mpb, i);
                // Sprite art reads _MainTex and _OverlayAdd instead of _MainTex and _Emission.
                foreach (string prop in sprite != null ? SpriteTexProps : TexProps)
                {
                    if (!m.HasProperty(prop)) continue;
                    Texture tex = m.GetTexture(prop);
                    // When the material has no _MainTex texture, the sprite's own texture is used
                    // for that slot.
                    if (tex == null && prop == "_MainTex" && sprite != null) tex = sprite.texture;
                    // Empty slots and render textures are not queued.
                    if (tex == null || tex is RenderTexture) continue;
                    // The slot is only queued here; the texture changes when Work runs.
                    _work.Enqueue((r, i, prop, tex, prop == "_MainTex" ? look : ForEmission(look)));
                    queued++;
                }
            }
            // A sprite renderer's own colour is shifted with the context look, whether or not it
            // was treated as sprite art.
            if (r is SpriteRenderer spr) spr.color = Shift(spr.color, context);
            return queued;
        }

        static void Particles(ParticleSystem ps, Look look)
        {
            // ParticleSystem module structs write straight through to the system, so assigning
            // startColor changes it.
            ParticleSystem.MainModule main = ps.main;
            main.startColor = ShiftGradient(main.startColor, look);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            // Colour over lifetime is touched only when it is enabled.
            if (col.enabled) col.color = ShiftGradient(col.color, look);
        }

        static ParticleSystem.MinMaxGradient ShiftGradient(ParticleSystem.MinMaxGradient g, Look look)
        {
            // Each colour or gradient in the current mode is shifted. Modes not listed, such as
            // random colour, are returned unchanged.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    g.color = Shift(g.color, look);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    g.colorMin = Shift(g.colorMin, look);
                    g.colorMax = Shift(g.colorMax, look);
                    break;
                case ParticleSystemGradientMode.Gradient:
                    g.gradient = ShiftGradient(g.gradient, look);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    g.gradientMin = ShiftGradient(g.gradientMin, look);
                    g.gradientMax = ShiftGradient(g.gradientMax, look);
                    break;
            }
            return g;
        }

        static Gradient ShiftGradient(Gradient g, Look look)
        {
            if (g == null) return null;
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++)
                keys[i].color = Shift(keys[i].color, look);
            // Keys are shifted in a copied array and set on a new Gradient, which keeps the
            // source's alpha keys and blend mode.
            Gradient copy = new Gradient();
            copy.SetKeys(keys, g.alphaKeys);
            copy.mode = g.mode;
            return copy;
        }

        // --- Level and entity tint ---------------------------------------------

        public static void Tint(GameObject root)
        {
            if (root == null || !Active) return;
            // Colours are set and texture slots queued first, FX zones come next, and Work runs
            // last, so one pass recolours every slot this root queued.
            int slots = 0;
            int lamps = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Each renderer that is not skipped gets the look from its ancestry.
                if (r != null && !Skip(r))
                    slots += Apply(r, LookFor(r));
            }
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                // A particle system with a skipped renderer is left alone; one with no renderer
                // gets the world look.
                if (pr != null && Skip(pr)) continue;
                // A failure on one particle system is ignored so the rest still shift.
                try { Particles(ps, pr != null ? LookFor(pr) : WorldLook); }
                catch { }
            }
            foreach (CL_Lamp lamp in root.GetComponentsInChildren<CL_Lamp>(true))
            {
                // Scanner lamps are left for Scanner.
                if (lamp == null || IsScanner(lamp.transform)) continue;
                bool carried = false;
                // Lamps carried by an item or the player keep their colour, by the same ancestry
                // test Skip uses for renderers.
                for (Transform t = lamp.transform; t != null; t = t.parent)
                {
                    if (t.GetComponent<Item_Object>() != null || t.GetComponent<ENT_Player>() != null)
                    {
                        carried = true;
                        break;
                    }
                }
                if (carried) continue;
                // The lamp is changed and counted only when the shifted start colour differs; a
                // near-grey lamp, for example, stays as it is.
                Color shifted = Shift(lamp.startColor, LookForLamp(lamp.transform));
                if (shifted != lamp.startColor)
                {
                    lamp.SetColor(shifted);
                    lamps++;
                }
            }
            // Lights skip only scanner lights, so a carried light is shifted too.
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                if (light != null && !IsScanner(light.transform))
                    light.color = Shift(light.color, LookForLamp(light.transform));
            }
            // A zone failure is logged without stopping the texture pass.
            try { Zones(root); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] zones: {ex.Message}"); }
            // Work runs when this root queued slots or shifted lamps. The log reports the root's
            // slots, new copies and elapsed time.
            if (slots > 0 || lamps > 0)
            {
                Stopwatch sw = Stopwatch.StartNew();
                int made = Work();
                Plugin.Log?.LogInfo($"[SB12] {root.name}: {slots} texture slots ({made} new copies, {sw.ElapsedMilliseconds} ms), {lamps} lamps shifted");
            }
        }

        static void ShiftFx(FXManager.FXData d, Look look)
        {
            if (d == null) return;
            // Each colour is shifted in place on the data passed in.
            d.fog = Shift(d.fog, look);
            d.fogTop = Shift(d.fogTop, look);
            d.worldTint = Shift(d.worldTint, look);
            d.brightCol = Shift(d.brightCol, look);
            d.minCol = Shift(d.minCol, look);
            d.dustColor = Shift(d.dustColor, look);
            // A non-zero hue offset in hsv is set to 0 and logged; the other hsv components stay.
            if (d.hsv.x != 0f)
            {
                Plugin.Log?.LogInfo($"[SB12] zone hsv hue offset {d.hsv.x} cleared");
                d.hsv.x = 0f;
            }
        }

        /// <summary>
        /// Copies exactly the seven fields that ShiftFx changes, which are the ones RestoreRegions
        /// writes back.
        /// </summary>
        static FXManager.FXData CopyFx(FXManager.FXData d)
        {
            return new FXManager.FXData
            {
                fog = d.fog,
                fogTop = d.fogTop,
                worldTint = d.worldTint,
                brightCol = d.brightCol,
                minCol = d.minCol,
                dustColor = d.dustColor,
                hsv = d.hsv,
            };
        }

        // Region FX data is shared, so its originals are kept for RestoreRegions.
        static void Zones(GameObject root)
        {
            int zones = 0;
            // Zone data is shifted each time a root containing it is tinted, and no original is
            // kept.
            foreach (FX_Zone zone in root.GetComponentsInChildren<FX_Zone>(true))
            {
                if (zone == null || zone.fxData == null) continue;
                ShiftFx(zone.fxData, LookForLamp(zone.transform));
                zones++;
            }
            // Only an M_Level on the root itself is found, not one on a child.
            M_Level level = root.GetComponent<M_Level>();
            M_Region region = level != null ? level.region : null;
            // A region is copied and shifted once. Later levels of the same region find it in
            // _regionOriginals and leave it alone.
            if (region != null && region.fxData != null && !_regionOriginals.ContainsKey(region))
            {
                _regionOriginals[region] = CopyFx(region.fxData);
                ShiftFx(region.fxData, WorldLook);
                Plugin.Log?.LogInfo($"[SB12] region '{region.name}' fog/tint shifted");
            }
            if (zones > 0)
                Plugin.Log?.LogInfo($"[SB12] {zones} FX zones shifted");
        }

        internal static void RestoreRegions()
        {
            // Writes every saved region back and then clears the record, so the next active run
            // shifts the regions afresh.
            foreach (KeyValuePair<M_Region, FXManager.FXData> pair in _regionOriginals)
            {
                // A destroyed region compares equal to null and is skipped.
                if (pair.Key == null) continue;
                FXManager.FXData orig = pair.Value;
                FXManager.FXData d = pair.Key.fxData;
                d.fog = orig.fog;
                d.fogTop = orig.fogTop;
                d.worldTint = orig.worldTint;
                d.brightCol = orig.brightCol;
                d.minCol = orig.minCol;
                d.dustColor = orig.dustColor;
                d.hsv = orig.hsv;
            }
            _regionOriginals.Clear();
        }

        // --- The scanner -------------------------------------------------------

        public static void Scanner(GameObject root)
        {
            if (root == null || !Active) return;
            // Lens parts take the green-only scanner look, the body maps onto the piton ramp, and
            // lamps, lights and particles take the scanner look. Every ScannerSphere renderer in
            // the scene is treated as a lens, and Work then recolours the queue.
            int slots = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is LineRenderer || r is TrailRenderer) continue;
                // The hands holding it keep their own colours.
                if (r is SpriteRenderer sr
                    && ((sr.sharedMaterial != null && sr.sharedMaterial.name.StartsWith("Item_Hand_Material"))
                        || (sr.sprite != null && sr.sprite.texture != null && sr.sprite.texture.name.StartsWith("Hands_"))))
                    continue;
                // Hand sprites were recognised above by material or sprite texture name prefix. A
                // renderer counts as a lens when it is not a sprite and its name contains Screen,
                // or when its name contains Flare, in any case. Everything else is body and is
                // treated as sprite art.
                string name = r.gameObject.name;
                bool lens = (!(r is SpriteRenderer) && name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
                    || name.IndexOf("Flare", StringComparison.OrdinalIgnoreCase) >= 0;
                slots += Apply(r, lens ? ScannerLook : ScannerBodyLook, !lens);
            }
            foreach (CL_Lamp lamp in root.GetComponentsInChildren<CL_Lamp>(true))
            {
                // All lamps under the scanner take the scanner look, with no carried check, unlike
                // Tint.
                Color shifted = Shift(lamp.startColor, ScannerLook);
                if (shifted != lamp.startColor) lamp.SetColor(shifted);
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                light.color = Shift(light.color, ScannerLook);
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                try { Particles(ps, ScannerLook); }
                catch { }
            }
            // Searches the whole scene, inactive objects included, on each call.
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (r != null && r.gameObject.name.IndexOf("ScannerSphere", StringComparison.OrdinalIgnoreCase) >= 0)
                    slots += Apply(r, ScannerLook);
            }
            // Work runs only when something was queued here.
            int made = slots > 0 ? Work() : 0;
            Plugin.Log?.LogInfo($"[SB12] scanner '{root.name}': {slots} texture slots ({made} new copies)");
        }

        // --- Texture recolouring -----------------------------------------------

        // HDR lightmaps: each coloured pixel takes the look's hue at its own
        // saturation and brightness.
        static Texture2D RecolouredHdr(Texture2D src, Look look)
        {
            // Cached per source lightmap and whole hue, so the organism and world versions of one
            // lightmap are kept apart.
            var key = (src.GetInstanceID(), (int)look.Hue);
            if (_lmCache.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int w = src.width;
            int h = src.height;
            // A half-float, linear target keeps lightmap values above 1.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            // The previous active target is restored and the temporary one released after the
            // read-back.
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBAHalf, false, true);
            tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color[] px = tex.GetPixels();
            float hue = look.Hue / 360f;
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                // Black and low-saturation pixels keep their values.
                if (max <= 0f) continue;
                float sat = (max - min) / max;
                if (sat < 0.12f) continue;
                // The pixel keeps its largest channel as brightness and keeps its saturation; only
                // the hue changes. Example at hue 210: (2.0, 1.0, 0.5) has max 2 and saturation
                // 0.75, the unit tint is (0.25, 0.625, 1), and the result is (0.5, 1.25, 2).
                Color tint = Color.HSVToRGB(hue, sat, 1f, true);
                px[i] = new Color(tint.r * max, tint.g * max, tint.b * max, c.a);
            }
            tex.SetPixels(px);
            // No mipmaps, and the CPU copy is released, so the result cannot be read back again.
            tex.Apply(false, true);
            tex.filterMode = src.filterMode;
            tex.wrapMode = src.wrapMode;
            // The _SB12 suffix lets LightmapPatch recognise maps it has already replaced.
            tex.name = src.name + "_SB12";
            _lmCache[key] = tex;
            return tex;
        }

        // Debug report: everything green within the given radius of the player.
        public static string Green(string[] args)
        {
            // Builds a path of at most four names ending at the start, root-most first.
            string Path(Transform start)
            {
                List<string> parts = new List<string>();
                for (Transform t = start; t != null && parts.Count < 4; t = t.parent)
                    parts.Add(t.name);
                parts.Reverse();
                return string.Join("/", parts);
            }

            // The radius defaults to 25. TryParse leaves 0 on failure, so an unparsable argument
            // is reset to 25.
            float radius = 25f;
            if (args != null && args.Length != 0
                && !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
                radius = 25f;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return "no player";
            Vector3 pos = player.transform.position;
            StringBuilder sb = new StringBuilder();
            int found = 0;
            // This overload finds only active objects, and disabled renderers are filtered out as
            // well.
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Distances are compared squared: a radius of 25 accepts squared distances up to
                // 625.
                if ((r.bounds.center - pos).sqrMagnitude > radius * radius) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    List<string> hits = new List<string>();
                    // Property block values win over material values, so the report shows colours
                    // after the mode's overrides.
                    r.GetPropertyBlock(_mpb, i);
                    foreach (string prop in ColorProps)
                    {
                        if (!m.HasProperty(prop)) continue;
                        Color c = _mpb.HasColor(prop) ? _mpb.GetColor(prop) : m.GetColor(prop);
                        if (IsGreen(c)) hits.Add($"{prop}={c}");
                    }
                    if (m.HasProperty("_MainTex"))
                    {
                        // A texture override, such as a recoloured copy set by Work, is checked
                        // instead of the material's own texture.
                        Texture tex = _mpb.HasTexture("_MainTex") ? _mpb.GetTexture("_MainTex") : m.GetTexture("_MainTex");
                        if (tex != null && !(tex is RenderTexture))
                        {
                            Color avg = Average(tex);
                            if (IsGreen(avg)) hits.Add($"tex '{tex.name}' avg={avg}");
                        }
                    }
                    if (hits.Count > 0)
                    {
                        sb.Append($"{r.GetType().Name} {Path(r.transform)} [{i}] '{m.name}' sh='{m.shader.name}': {string.Join(", ", hits)}\n");
                        found++;
                    }
                }
                // Line renderers are also checked by their start and end colours, which Tint never
                // changes.
                if (r is LineRenderer line && (IsGreen(line.startColor) || IsGreen(line.endColor)))
                {
                    sb.Append($"LineRenderer {Path(r.transform)} colors {line.startColor}/{line.endColor}\n");
                    found++;
                }
            }
            foreach (CL_Lamp lamp in UnityEngine.Object.FindObjectsByType<CL_Lamp>(FindObjectsSortMode.None))
            {
                if (lamp == null) continue;
                // A lamp is reported if either its current colour or its start colour is green.
                if ((lamp.transform.position - pos).sqrMagnitude <= radius * radius
                    && (IsGreen(lamp.color) || IsGreen(lamp.startColor)))
                {
                    sb.Append($"CL_Lamp {Path(lamp.transform)} color={lamp.color} start={lamp.startColor}\n");
                    found++;
                }
            }
            foreach (Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light == null) continue;
                if ((light.transform.position - pos).sqrMagnitude <= radius * radius && IsGreen(light.color))
                {
                    sb.Append($"Light {Path(light.transform)} color={light.color}\n");
                    found++;
                }
            }
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (ps == null) continue;
                if ((ps.transform.position - pos).sqrMagnitude > radius * radius) continue;
                // Only the single colour of the start setting is tested, whatever its mode.
                Color start = ps.main.startColor.color;
                if (IsGreen(start))
                {
                    sb.Append($"ParticleSystem {Path(ps.transform)} startColor={start} mode={ps.main.startColor.mode}\n");
                    found++;
                }
            }
            // FX and render settings are appended whether or not anything green was found;
            // failures here are ignored.
            try
            {
                FXManager.FXData fx = FXManager.fxData;
                if (fx != null)
                    sb.Append($"FX now: fog={fx.fog} fogTop={fx.fogTop} worldTint={fx.worldTint} bright={fx.brightCol} min={fx.minCol} hsv={fx.hsv} dust={fx.dustColor}\n");
                sb.Append($"RenderSettings: fog={RenderSettings.fogColor} ambient={RenderSettings.ambientLight}\n");
            }
            catch { }
            // The count line comes first, then the entries; the same report is logged and
            // returned.
            string report = $"{found} green thing(s) within {radius:0} m\n" + sb;
            Plugin.Log?.LogInfo("[SB12 green]\n" + report);
            return report;
        }

        // Average colour of a texture's visible pixels, sampled at 16x16.
        static Color Average(Texture tex)
        {
            // Each texture is averaged once, and the result, black on failure, is cached by
            // instance id.
            int id = tex.GetInstanceID();
            if (_avgCache.TryGetValue(id, out Color avg)) return avg;
            try
            {
                // Blitting into a 16x16 target downsamples the texture before its pixels are read.
                RenderTexture rt = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D small = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                small.ReadPixels(new Rect(0f, 0f, 16f, 16f), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Color32[] px = small.GetPixels32();
                float r = 0f, g = 0f, b = 0f;
                int count = 0;
                foreach (Color32 p in px)
                {
                    // Pixels with alpha under 16 are left out of the average; with none left, the
                    // average is black.
                    if (p.a < 16) continue;
                    r += p.r;
                    g += p.g;
                    b += p.b;
                    count++;
                }
                // The small read-back texture is destroyed once its pixels are summed.
                UnityEngine.Object.Destroy(small);
                avg = count > 0 ? new Color(r / count / 255f, g / count / 255f, b / count / 255f) : Color.black;
            }
            catch { avg = Color.black; }
            _avgCache[id] = avg;
            return avg;
        }

        // Recolours every queued texture slot; returns how many new copies were made.
        static int Work()
        {
            // Drains the whole queue. Slots whose renderer was destroyed are dropped, a failed
            // recolour is logged and skipped, and each success becomes a texture override on that
            // material slot.
            int made = 0;
            while (_work.Count > 0)
            {
                var (r, index, prop, src, look) = _work.Dequeue();
                if (r == null) continue;
                Texture2D tex = null;
                try
                {
                    // Many slots share a source. Only the first request for a cache key makes a
                    // copy, and only those requests are counted.
                    tex = Recoloured(src, look, out bool fresh);
                    if (fresh) made++;
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] recolour of '{src.name}' failed: {ex.Message}"); }
                if (tex == null) continue;
                try
                {
                    // The current block is loaded first so the colours Apply set stay with the new
                    // texture.
                    r.GetPropertyBlock(_mpb, index);
                    _mpb.SetTexture(prop, tex);
                    r.SetPropertyBlock(_mpb, index);
                }
                catch { }
            }
            return made;
        }

        static Texture2D Recoloured(Texture src, Look look, out bool fresh)
        {
            fresh = false;
            // The cache key packs the whole hue times 16 plus bits for lift, Christmas, GreenTo
            // and ramp. Example: WorldLook gives 210·16 + 1 = 3361, and its ForEmission look gives
            // 3360. Looks that differ only in saturation floor, gamma, GreenTo hue or ramp colours
            // share a key, and so share a copy.
            var key = (src.GetInstanceID(),
                (int)look.Hue * 16 + (look.Lift > 0f ? 1 : 0) + (look.Christmas ? 2 : 0)
                    + (look.GreenTo >= 0f ? 4 : 0) + (look.Ramp != null ? 8 : 0),
                look.GreenOnly);
            if (_cache.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            // Sizes are clamped to at least one pixel for the blit and the read-back.
            int w = Mathf.Max(1, src.width);
            int h = Mathf.Max(1, src.height);
            // The source is drawn into a temporary target and read back into a new texture, so the
            // source itself is left untouched.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            // Value curve, once per texture.
            byte[] values = new byte[256];
            // A lookup of the value curve for every byte brightness. With WorldLook, 0 maps to 51,
            // 128 to about 173 and 255 to 255.
            for (int i = 0; i < 256; i++)
                values[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(look.Value(i / 255f)) * 255f);

            // Hue sectors (0..5) and fractions for the HSV-to-RGB step.
            float hueSix = look.Hue % 360f / 60f;
            // The hue is split into sector and fraction for the HSV formula below. 210 gives 3.5,
            // so sector 3 and fraction 0.5; the Christmas blue 215 gives sector 3 with fraction
            // about 0.583; red 0 gives sector 0 with fraction 0.
            int sector = (int)hueSix % 6;
            float frac = hueSix - Mathf.Floor(hueSix);
            float minSat = look.MinSat;
            bool greenOnly = look.GreenOnly;
            bool christmas = look.Christmas;
            float redSix = XmasRedHue / 60f;
            int redSector = (int)redSix % 6;
            float redFrac = redSix - Mathf.Floor(redSix);
            float blueSix = XmasBlueHue / 60f;
            int blueSector = (int)blueSix % 6;
            float blueFrac = blueSix - Mathf.Floor(blueSix);
            bool greenTo = look.GreenTo >= 0f;
            // Without GreenTo the green sector is computed from 0 and goes unused.
            float greenSix = (greenTo ? look.GreenTo : 0f) % 360f / 60f;
            int greenSector = (int)greenSix % 6;
            float greenFrac = greenSix - Mathf.Floor(greenSix);
            bool ramp = look.Ramp != null;

            Color32[] px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // Brightness and saturation come from the byte channels; max also indexes the
                // value lookup.
                int max = Math.Max(c.r, Math.Max(c.g, c.b));
                int min = Math.Min(c.r, Math.Min(c.g, c.b));
                float sat = max == 0 ? 0f : (float)(max - min) / max;
                int sec = sector;
                float f = frac;
                if (ramp)
                {
                    // Ramp looks leave fully transparent pixels as they are.
                    if (c.a == 0) continue;
                    // Greys are pixels with saturation under 0.15, matched by their largest
                    // channel. Example: 100 becomes 112, a distance of 12 against 22. On a tie
                    // such as 64, the lower step 50 is kept, because only a strictly smaller
                    // distance replaces it.
                    if (sat < 0.15f)
                    {
                        // Greys snap to the nearest step.
                        byte best = GreySteps[0];
                        int bestDist = 256;
                        foreach (byte step in GreySteps)
                        {
                            int dist = Mathf.Abs(step - max);
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                best = step;
                            }
                        }
                        px[i] = new Color32(best, best, best, c.a);
                        continue;
                    }
                    float rampHue;
                    // Standard hue from RGB. The remainder of a negative term stays negative,
                    // hence the +360. Example: (200, 50, 100) gives -20, stored as 340.
                    if (max == c.r) rampHue = 60f * ((float)(c.g - c.b) / (max - min) % 6f);
                    else if (max == c.g) rampHue = 60f * ((float)(c.b - c.r) / (max - min) + 2f);
                    else rampHue = 60f * ((float)(c.r - c.g) / (max - min) + 4f);
                    if (rampHue < 0f) rampHue += 360f;
                    // On ramp looks, green pixels take the GreenTo hue with their own saturation
                    // and brightness. All other coloured pixels take the ramp colour for their
                    // brightness and lose their hue and saturation.
                    if (greenTo && rampHue >= GreenBandLo && rampHue <= GreenBandHi)
                    {
                        Color gc = Color.HSVToRGB(look.GreenTo / 360f, sat, max / 255f);
                        px[i] = new Color32((byte)(gc.r * 255f + 0.5f), (byte)(gc.g * 255f + 0.5f), (byte)(gc.b * 255f + 0.5f), c.a);
                    }
                    else
                    {
                        Color32 onRamp = look.OnRamp(max / 255f);
                        onRamp.a = c.a;
                        px[i] = onRamp;
                    }
                    continue;
                }
                // Selective looks work out each pixel's hue. Greys, and pixels with saturation of
                // 0.12 or less, keep hue -1, which counts as not green.
                if (greenOnly || christmas || greenTo)
                {
                    float hue = -1f;
                    if (sat > 0.12f && max != min)
                    {
                        if (max == c.r) hue = 60f * ((float)(c.g - c.b) / (max - min) % 6f);
                        else if (max == c.g) hue = 60f * ((float)(c.b - c.r) / (max - min) + 2f);
                        else hue = 60f * ((float)(c.r - c.g) / (max - min) + 4f);
                        if (hue < 0f) hue += 360f;
                    }
                    if (greenOnly)
                    {
                        // Green-only looks leave every non-green pixel untouched, greys included.
                        if (hue < GreenBandLo || hue > GreenBandHi) continue;
                    }
                    else if (greenTo)
                    {
                        // With GreenTo on a non-ramp look, green pixels move to GreenTo and the
                        // rest move to the look's hue.
                        if (hue >= GreenBandLo && hue <= GreenBandHi)
                        {
                            sec = greenSector;
                            f = greenFrac;
                        }
                    }
                    else if (sat >= 0.18f && hue >= 0f)
                    {
                        // Christmas looks split only pixels with saturation of 0.18 or more into
                        // red and blue; weaker ones keep the look's own hue sector.
                        if (hue >= 330f || hue < GreenBandLo)
                        {
                            sec = redSector;
                            f = redFrac;
                        }
                        else
                        {
                            sec = blueSector;
                            f = blueFrac;
                        }
                    }
                }
                // The floor applies to every pixel that reaches here, greys included, so a plain
                // look tints greys. Example with WorldLook: grey 128 gets value 173/255,
                // saturation 0.45 and sector 3, and ends as (95, 134, 173).
                if (sat < minSat) sat = minSat;
                float v = values[max] / 255f;
                // Standard HSV to RGB, with p, q and t as the three intermediate channel levels
                // for the sector.
                float p = v * (1f - sat);
                float q = v * (1f - sat * f);
                float t = v * (1f - sat * (1f - f));
                float rr, gg, bb;
                switch (sec)
                {
                    case 0: rr = v; gg = t; bb = p; break;
                    case 1: rr = q; gg = v; bb = p; break;
                    case 2: rr = p; gg = v; bb = t; break;
                    case 3: rr = p; gg = q; bb = v; break;
                    case 4: rr = t; gg = p; bb = v; break;
                    default: rr = v; gg = p; bb = q; break;
                }
                // Adding 0.5 before the byte cast rounds to nearest. With v and sat at most 1,
                // every channel stays within 0 to 255.
                px[i] = new Color32((byte)(rr * 255f + 0.5f), (byte)(gg * 255f + 0.5f), (byte)(bb * 255f + 0.5f), c.a);
            }
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released once uploaded.
            tex.Apply(false, true);
            tex.filterMode = src.filterMode;
            tex.wrapMode = src.wrapMode;
            // The name carries the hue, or "ramp", plus a "g" for green-only looks.
            tex.name = src.name + "_SB12_" + (look.Ramp == null ? ((int)look.Hue).ToString() : "ramp") + (look.GreenOnly ? "g" : "");
            _cache[key] = tex;
            fresh = true;
            return tex;
        }

        // --- The look ----------------------------------------------------------

        public struct Look
        {
            /// <summary>
            /// Target hue in degrees. Apply also compares it against the named looks to tell them
            /// apart.
            /// </summary>
            public float Hue;
            /// <summary>
            /// Saturation floor, used only by Recoloured.
            /// </summary>
            public float MinSat;
            /// <summary>
            /// Lift and Gamma shape the value curve in Value. A positive Lift also sets one bit of
            /// the texture cache key.
            /// </summary>
            public float Lift;
            public float Gamma;
            /// <summary>
            /// When set, only green colours and texels change.
            /// </summary>
            public bool GreenOnly;
            /// <summary>
            /// When set, colours split into the Xmas red and blue instead of taking the single hue.
            /// </summary>
            public bool Christmas;
            /// <summary>
            /// Hue for green colours; any negative value, -1 by default, means off.
            /// </summary>
            public float GreenTo;
            /// <summary>
            /// A brightness-ordered colour ramp that replaces non-green colours when set.
            /// </summary>
            public Color32[] Ramp;
            /// <summary>
            /// Marks machine looks. Only an object initializer sets it, because the constructor
            /// clears it.
            /// </summary>
            public bool Machine;

            public Look(float h, float s, float lift, float gamma, bool greenOnly = false, bool christmas = false,
                float greenTo = -1f, Color32[] ramp = null)
            {
                // A struct constructor must assign every field, so Machine is cleared here too.
                Machine = false;
                Hue = h;
                MinSat = s;
                Lift = lift;
                Gamma = gamma;
                GreenOnly = greenOnly;
                Christmas = christmas;
                GreenTo = greenTo;
                Ramp = ramp;
            }

            /// <summary>
            /// Example with WorldLook: Value(0) is 0.2, Value(0.5) is about 0.68 and Value(1) is 1.
            /// </summary>
            public float Value(float v) => Lift + (1f - Lift) * Mathf.Pow(v, Gamma);

            // Maps a brightness onto the ramp; outside its ends the end colours scale.
            public Color32 OnRamp(float v)
            {
                // An entry's brightness is its largest channel.
                float V(Color32 c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b)) / 255f;

                Color32[] ramp = Ramp;
                int count = ramp.Length;
                // For the piton ramp, lo is 42/255 and hi is 176/255.
                float lo = V(ramp[0]);
                float hi = V(ramp[count - 1]);
                if (v <= lo)
                {
                    // Below lo the first colour is scaled down: v = 0.08 gives k of about 0.49 and
                    // roughly (20, 6, 6).
                    float k = lo > 0f ? v / lo : 0f;
                    return new Color32((byte)(ramp[0].r * k), (byte)(ramp[0].g * k), (byte)(ramp[0].b * k), 255);
                }
                if (v >= hi)
                {
                    // Above hi the last colour is scaled up and clamped at 255: v = 1 gives k of
                    // about 1.45 and (255, 68, 20).
                    float k = hi > 0f ? v / hi : 1f;
                    return new Color32((byte)Mathf.Min(255f, ramp[count - 1].r * k), (byte)Mathf.Min(255f, ramp[count - 1].g * k),
                        (byte)Mathf.Min(255f, ramp[count - 1].b * k), 255);
                }
                // Inside the ramp, the surrounding pair is interpolated. v = 0.3 lies between
                // brightness 59 and 83 at t of about 0.73, which gives about (76, 39, 49).
                for (int i = 0; i < count - 1; i++)
                {
                    float a = V(ramp[i]);
                    float b = V(ramp[i + 1]);
                    if (v >= a && v <= b)
                    {
                        // Equal neighbouring brightness gives t = 0 instead of a division by zero.
                        float t = b > a ? (v - a) / (b - a) : 0f;
                        return Color32.Lerp(ramp[i], ramp[i + 1], t);
                    }
                }
                // Fallback when no adjacent pair brackets v.
                return ramp[count - 1];
            }
        }

        // --- Patches -----------------------------------------------------------

        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        static class RegionRestorePatch
        {
            [HarmonyPrefix]
            static void Prefix()
            {
                // Before a fresh gamemode starts with the mode off, the regions are restored. With
                // the mode on they stay shifted, and _regionOriginals keeps them from being
                // shifted twice.
                if (!Active) RestoreRegions();
            }
        }

        [HarmonyPatch(typeof(Item_Object_Flashlight), "Start")]
        static class WorldScannerPatch
        {
            [HarmonyPostfix]
            static void Postfix(Item_Object_Flashlight __instance)
            {
                // Scanners lying in the world are flashlight items with the scanner prefab name,
                // and only those are tinted here.
                if (__instance == null || !Active) return;
                if (__instance.itemData == null || __instance.itemData.prefabName != "Item_EntityScanner") return;
                try { Scanner(__instance.gameObject); }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] world scanner: {ex.Message}"); }
            }
        }

        // Landing splashes take the look of the ground: blood on the organism,
        // the world look elsewhere.
        [HarmonyPatch(typeof(ENT_Player), "LandingAudio")]
        static class LandingSplashPatch
        {
            /// <summary>
            /// The start colours of each splash system as first seen, keyed by instance id, so
            /// every landing shifts from the original values and never compounds.
            /// </summary>
            static readonly Dictionary<int, (Color, Color)> _orig = new Dictionary<int, (Color, Color)>();
            /// <summary>
            /// Fixed start colour range for splashes on the organism.
            /// </summary>
            static readonly Color BloodMin = new Color(0.75f, 0.06f, 0.08f);
            static readonly Color BloodMax = new Color(1f, 0.55f, 0.55f);

            [HarmonyPrefix]
            static void Prefix(ENT_Player __instance)
            {
                if (__instance == null || !Active) return;
                try
                {
                    // playerEffects is private and is read through Traverse.
                    Dictionary<string, ParticleSystem> effects = Traverse.Create(__instance).Field("playerEffects")
                        .GetValue<Dictionary<string, ParticleSystem>>();
                    if (effects == null) return;
                    // Splash landing effects not yet in the dictionary are instantiated under
                    // effectsRoot and added under the prefab's name, so they can be recoloured
                    // below. The key check limits this to one instance per name.
                    if (__instance.footsteps != null && __instance.effectsRoot != null)
                    {
                        foreach (ENT_Player.Footsteps step in __instance.footsteps)
                        {
                            ParticleSystem fx = step != null ? step.landingEffect : null;
                            if (fx != null && IsSplash(fx.name) && !effects.ContainsKey(fx.name))
                                effects.Add(fx.name, UnityEngine.Object.Instantiate(fx, __instance.transform.position,
                                    Quaternion.identity, __instance.effectsRoot));
                        }
                    }
                    bool organic = false;
                    // A 4-unit ray down the player's own up axis, against all layers and ignoring
                    // triggers, decides the ground; no hit means the world look.
                    if (Physics.Raycast(__instance.transform.position, -__instance.transform.up, out RaycastHit hit, 4f, Physics.AllLayers,
                        QueryTriggerInteraction.Ignore))
                    {
                        for (Transform t = hit.collider.transform; t != null; t = t.parent)
                        {
                            if (t.name.StartsWith(OrganismRoot))
                            {
                                organic = true;
                                break;
                            }
                        }
                    }
                    Look look = organic ? OrganismLook : WorldLook;
                    foreach (ParticleSystem ps in effects.Values)
                    {
                        if (ps == null || !IsSplash(ps.name)) continue;
                        ParticleSystem.MainModule main = ps.main;
                        int id = ps.GetInstanceID();
                        if (!_orig.TryGetValue(id, out (Color, Color) orig))
                        {
                            ParticleSystem.MinMaxGradient start = main.startColor;
                            // A two-colour start keeps both ends; any other mode uses its single
                            // colour for both.
                            orig = start.mode == ParticleSystemGradientMode.TwoColors
                                ? (start.colorMin, start.colorMax)
                                : (start.color, start.color);
                            _orig[id] = orig;
                        }
                        // On the organism, splashes get the fixed blood range; elsewhere the saved
                        // colours are shifted. Alpha always comes from the originals.
                        Color min = organic ? BloodMin : Shift(orig.Item1, look);
                        Color max = organic ? BloodMax : Shift(orig.Item2, look);
                        min.a = orig.Item1.a;
                        max.a = orig.Item2.a;
                        main.startColor = new ParticleSystem.MinMaxGradient(min, max);
                        ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                        Material m = pr != null ? pr.sharedMaterial : null;
                        if (m == null) continue;
                        // Material colours are shifted from the shared material each time and
                        // written only into the renderer's property block, so they do not compound
                        // either.
                        pr.GetPropertyBlock(_mpb);
                        foreach (string prop in WaterColorProps)
                        {
                            if (m.HasProperty(prop))
                                _mpb.SetColor(prop, Shift(m.GetColor(prop), look));
                        }
                        pr.SetPropertyBlock(_mpb);
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] splash: {ex.Message}"); }
            }

            static bool IsSplash(string name)
            {
                // A case-insensitive match on "Splash"; Unity's "(Clone)" suffix on copies keeps
                // the word in their names.
                return name != null && name.IndexOf("Splash", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        // Baked lightmaps are recoloured after the lightmapper refreshes a scene.
        [HarmonyPatch]
        static class LightmapPatch
        {
            static MethodBase TargetMethod()
            {
                // The lightmap type is looked up by name when patching, and its RefreshScene
                // method is the target.
                Type type = AccessTools.TypeByName("ftLightmaps");
                if (type == null) return null;
                return AccessTools.Method(type, "RefreshScene");
            }

            [HarmonyPostfix]
            static void Postfix(object storage)
            {
                if (storage == null || !Active) return;
                try
                {
                    Component comp = storage as Component;
                    // idremap and maps are private fields of the storage object, read through
                    // Traverse; if either is missing, the postfix ends.
                    int[] idremap = Traverse.Create(storage).Field("idremap").GetValue<int[]>();
                    List<Texture2D> maps = Traverse.Create(storage).Field("maps").GetValue<List<Texture2D>>();
                    if (idremap == null || maps == null) return;
                    // A storage under the organism root gets the organism look; anything else gets
                    // the world look.
                    bool organic = false;
                    if (comp != null)
                    {
                        for (Transform t = comp.transform; t != null; t = t.parent)
                        {
                            if (t.name.StartsWith(OrganismRoot))
                            {
                                organic = true;
                                break;
                            }
                        }
                    }
                    Look look = organic ? OrganismLook : WorldLook;
                    LightmapData[] lightmaps = LightmapSettings.lightmaps;
                    int shifted = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    // Walks only as far as both lists go. idremap turns each storage index into a
                    // slot of the global lightmap array, and out-of-range or empty slots are
                    // skipped.
                    for (int i = 0; i < maps.Count && i < idremap.Length; i++)
                    {
                        int index = idremap[i];
                        if (index < 0 || index >= lightmaps.Length || lightmaps[index] == null || lightmaps[index].lightmapColor == null)
                            continue;
                        Texture2D map = lightmaps[index].lightmapColor;
                        // Maps already replaced, named with the _SB12 suffix, are not recoloured
                        // again.
                        if (map.name.EndsWith("_SB12")) continue;
                        Texture2D recoloured = RecolouredHdr(map, look);
                        if (recoloured == null) continue;
                        lightmaps[index].lightmapColor = recoloured;
                        shifted++;
                    }
                    if (shifted > 0)
                    {
                        // The array is assigned back so the engine takes the replaced maps.
                        LightmapSettings.lightmaps = lightmaps;
                        Plugin.Log?.LogInfo($"[SB12] {(comp != null ? comp.name : "?")}: {shifted} lightmap(s) shifted to {(organic ? "red" : "blue")} ({sw.ElapsedMilliseconds} ms)");
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] lightmaps: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(HandItem_HandScanner), "Initialize")]
        static class HeldScannerPatch
        {
            [HarmonyPostfix]
            static void Postfix(HandItem_HandScanner __instance)
            {
                // A held scanner is tinted once its hand item initialises.
                if (__instance == null || !Active) return;
                try { Scanner(__instance.gameObject); }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] scanner: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(M_Level), "OnSpawn")]
        static class LevelTintPatch
        {
            [HarmonyPostfix]
            static void Postfix(M_Level __instance)
            {
                // Each spawned level is tinted as a whole.
                if (__instance == null || !Active) return;
                try { Tint(__instance.gameObject); }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[SB12] tint failed: {ex.Message}"); }
            }
        }

        [HarmonyPatch(typeof(GameEntity), "OnEnable")]
        static class EntityTintPatch
        {
            [HarmonyPostfix]
            static void Postfix(GameEntity __instance)
            {
                // The player is never tinted here.
                if (__instance == null || !Active || __instance is ENT_Player) return;
                // Items are not tinted, except the scanner item, which goes to Scanner; other
                // entities go through Tint. Failures are ignored.
                Item_Object item = __instance.GetComponent<Item_Object>();
                if (item != null)
                {
                    if (item.itemData != null && item.itemData.prefabName == "Item_EntityScanner")
                    {
                        try { Scanner(__instance.gameObject); }
                        catch { }
                    }
                    return;
                }
                // Re-enabling an entity tints it again. Colours are always shifted from the shared
                // material's values and textures come from the cache, so the result repeats rather
                // than compounds.
                try { Tint(__instance.gameObject); }
                catch { }
            }
        }
    }
}
