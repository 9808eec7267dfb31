/*
 * Keeps a list of prop placements (terminal, vending machines, recycler and power cells) in the
 * prison level's local frame and stores it as a small JSON file. When a prison level spawns,
 * copies of props found in other level assets are instanced into it. A Harmony postfix on
 * M_Level.OnSpawn clears the live list, adds cell spots to the power-cell areas, then spawns the
 * machines if the pass has a shop or the editor is on. The console commands in Cmd and the
 * key-driven editor in Tick share the Placements list and the _live list of (placement, instance)
 * pairs. SyncLive rebuilds _live from the level's children whenever the two counts differ, and
 * every edit is written out at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Extra machines and power-cell spots for the endless run. The terminal,
    /// vending machines and recycler are copied from the endless safe area and
    /// instanced into the prison level; extra cells are added to the nearest
    /// power-cell area so its random activator can pick them.
    ///
    ///   ep_edit             toggle the editor (restart the level to apply)
    ///   ep_spawn KIND       spawn a copy ahead of you
    ///                       KIND = terminal|vending|recycler|cell
    ///   ep_list             placements in this level's frame
    ///   ep_select N         pick placement N
    ///   ep_delete           remove the selected placement
    ///   ep_clear            wipe all placements
    ///   ep_save             force a json write
    ///
    /// While editing: arrows move, PgUp/PgDn raise/lower, Home/End turn,
    /// Insert selects the next placement, Delete removes it; shift = coarse,
    /// ctrl = fine.
    ///
    /// Placements persist in endless_parasite_props.json next to the DLL.
    /// </summary>
    public static class EndlessProps
    {
        /// <summary>
        /// Level asset that the terminal, vending and recycler copies are taken from.
        /// </summary>
        public const string SourceLevel = "M1_Silos_SafeArea_Endless_01";
        /// <summary>
        /// Level asset that holds the power-cell source object; it is only read from, never
        /// spawned.
        /// </summary>
        const string PrisonLevelAsset = "MH_Extraction_Prison_01";
        /// <summary>
        /// Matched as a case-insensitive substring of the spawned level's name, so any level whose
        /// name contains it counts as the prison.
        /// </summary>
        const string PrisonLevel = "MH_Extraction_Prison";
        /// <summary>
        /// Path, relative to a level root, to the group whose children are power-cell areas; it is
        /// used on the level asset to find the cell source and on the live level in PlaceCells.
        /// </summary>
        const string HmLocators =
            "MH_Extraction_Gastric_01/Entities (1)/Powercell Locators/Powercells-HM";

        /// <summary>
        /// Maps each kind to the level asset and to the path of the object to copy below that
        /// level's root; its keys are also the only kinds ep_spawn accepts.
        /// </summary>
        static readonly Dictionary<string, (string lvlAsset, string rel)> SourcePaths =
            new Dictionary<string, (string, string)>
            {
                ["terminal"] = (SourceLevel,
                    "Entities (1)/Props/Prop_UpgradeConsole_Main_Endless"),
                ["vending"] = (SourceLevel,
                    "Entities (1)/Prop_VendingMachine.01"),
                ["recycler"] = (SourceLevel,
                    "Entities (1)/Props/UPG_Recycler/Prop_Recycler"),
                ["cell"] = (PrisonLevelAsset,
                    HmLocators + "/PC-Gastric/Item_Powercell.09"),
            };

        /// <summary>
        /// Used only when the json file is missing or yields no matching entries; positions are in
        /// the prison level's local frame and yaw is in degrees about local up.
        /// </summary>
        static readonly Placement[] Defaults =
        {
            new Placement { kind = "terminal", pos = new Vector3(24.85f, 14f, -23.19f), yaw = 3f },
            new Placement { kind = "vending", pos = new Vector3(26.58f, 14f, -23.01f), yaw = 0f },
            new Placement { kind = "vending", pos = new Vector3(31.99f, 13.82f, -62.26f), yaw = 278f },
            new Placement { kind = "recycler", pos = new Vector3(25.01f, 14f, -16.78f), yaw = 180f },
            new Placement { kind = "cell", pos = new Vector3(59.94f, -180.797f, -53.844f), yaw = 54.8f },
            new Placement { kind = "cell", pos = new Vector3(48.501f, -160.325f, -48.936f), yaw = 76.4f },
            new Placement { kind = "cell", pos = new Vector3(48.626f, -152.975f, -52.737f), yaw = 277.2f },
            new Placement { kind = "cell", pos = new Vector3(42.445f, -181.725f, -51.373f), yaw = 212.2f },
            new Placement { kind = "cell", pos = new Vector3(28.9f, -172.552f, -53.462f), yaw = 66.4f },
            new Placement { kind = "cell", pos = new Vector3(45.012f, -172.414f, -40.294f), yaw = 195.2f },
            new Placement { kind = "cell", pos = new Vector3(44.762f, -191.536f, -91.409f), yaw = 56.8f },
            new Placement { kind = "cell", pos = new Vector3(55.672f, -177.177f, -111.231f), yaw = 307f },
            new Placement { kind = "cell", pos = new Vector3(51.253f, -167.347f, -138.403f), yaw = 225.8f },
            new Placement { kind = "cell", pos = new Vector3(83.599f, -158.622f, -133.92f), yaw = 270.6f },
            new Placement { kind = "cell", pos = new Vector3(65.29f, -159.919f, -150.281f), yaw = 328.4f },
            new Placement { kind = "cell", pos = new Vector3(38.888f, -122.791f, -143.653f), yaw = 299.8f },
            new Placement { kind = "cell", pos = new Vector3(22.991f, -132.25f, -151.394f), yaw = 282.8f },
            new Placement { kind = "cell", pos = new Vector3(1.238f, -137.294f, -82.852f), yaw = 3.8f },
            new Placement { kind = "cell", pos = new Vector3(17.81f, -142.918f, -69.937f), yaw = 146f },
            new Placement { kind = "cell", pos = new Vector3(27.893f, -156.623f, -82.323f), yaw = 95f },
            new Placement { kind = "cell", pos = new Vector3(36.759f, -157.342f, -97.05f), yaw = 15f },
            new Placement { kind = "cell", pos = new Vector3(26.725f, -133.317f, -92.336f), yaw = 103f },
            new Placement { kind = "cell", pos = new Vector3(12.918f, -128.406f, -91.905f), yaw = 34.2f },
            new Placement { kind = "cell", pos = new Vector3(17.95f, -142.447f, -113.198f), yaw = 155.8f },
            new Placement { kind = "cell", pos = new Vector3(59.147f, -109.408f, -131.296f), yaw = 359.8f },
            new Placement { kind = "cell", pos = new Vector3(32.526f, -103.606f, -131.48f), yaw = 80.6f },
            new Placement { kind = "cell", pos = new Vector3(10.604f, -111.048f, -121.63f), yaw = 57.6f },
            new Placement { kind = "cell", pos = new Vector3(50.537f, -158.869f, -128.29f), yaw = 312.4f },
            new Placement { kind = "cell", pos = new Vector3(63.328f, -156.575f, -124.496f), yaw = 297.8f },
            new Placement { kind = "cell", pos = new Vector3(66.074f, -151.527f, -126.651f), yaw = 3.6f },
            new Placement { kind = "cell", pos = new Vector3(0.57f, -122.6f, -13.803f), yaw = 185f },
            new Placement { kind = "cell", pos = new Vector3(17.775f, -124.706f, -19.882f), yaw = 241f },
            new Placement { kind = "cell", pos = new Vector3(13.734f, -100.7f, -33.162f), yaw = 2.8f },
            new Placement { kind = "cell", pos = new Vector3(12.883f, -85.442f, -10.959f), yaw = 41.4f },
            new Placement { kind = "cell", pos = new Vector3(25.95f, -84.012f, 5.431f), yaw = 186f },
            new Placement { kind = "cell", pos = new Vector3(32.883f, -83.578f, 5.292f), yaw = 15.2f },
            new Placement { kind = "cell", pos = new Vector3(38.202f, -84.605f, -30.292f), yaw = 111f },
            new Placement { kind = "cell", pos = new Vector3(53.405f, -80.582f, -15.59f), yaw = 220.8f },
            new Placement { kind = "cell", pos = new Vector3(38.282f, -84.608f, -14.446f), yaw = 69.4f },
            new Placement { kind = "cell", pos = new Vector3(63.045f, -172.64f, -37.25f), yaw = 195.2f },
            new Placement { kind = "cell", pos = new Vector3(34.042f, -179.789f, -59.757f), yaw = 33f },
            new Placement { kind = "cell", pos = new Vector3(31.02f, -150.252f, -57.895f), yaw = 38.4f },
            new Placement { kind = "cell", pos = new Vector3(30.44f, -140.877f, -43.45f), yaw = 133.8f },
            new Placement { kind = "cell", pos = new Vector3(45.003f, -133.485f, -38.993f), yaw = 206.2f },
            new Placement { kind = "cell", pos = new Vector3(33.633f, -150.432f, -38.403f), yaw = 158.4f },
            new Placement { kind = "cell", pos = new Vector3(40.376f, -79.296f, -26.446f), yaw = 17.8f },
            new Placement { kind = "cell", pos = new Vector3(43.842f, -83.094f, 2.297f), yaw = 86.2f },
        };

        /// <summary>
        /// One saved prop: kind must be a SourcePaths key to spawn, pos is local to the level root,
        /// yaw is in degrees.
        /// </summary>
        public class Placement
        {
            public string kind;
            public Vector3 pos;
            public float yaw;
        }

        /// <summary>
        /// Null until the Placements getter first runs, then filled once and edited in place for
        /// the rest of the session.
        /// </summary>
        static List<Placement> _placements;

        // cells snap onto the floor below their stored spot, lifted slightly
        const float SnapRange = 6f;
        const float SnapLift = 0.08f;

        /// <summary>
        /// Read when the level spawns, so a toggle takes effect on the next level start; Tick does
        /// nothing while it is false, and ep_spawn forces it on.
        /// </summary>
        public static bool EditMode;

        /// <summary>
        /// Cache of source objects per kind; a destroyed entry compares equal to null under Unity's
        /// overloaded operator, so Source looks it up again.
        /// </summary>
        static readonly Dictionary<string, GameObject> _sources = new Dictionary<string, GameObject>();
        /// <summary>
        /// Rotation of each source relative to its own level root, filled together with _sources;
        /// WithYaw uses identity for kinds not yet looked up.
        /// </summary>
        static readonly Dictionary<string, Quaternion> _baseRot = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Pairs of placement and spawned instance in the current level; _selected, ep_select and
        /// Insert index this list, not Placements.
        /// </summary>
        static readonly List<(Placement p, GameObject go)> _live = new List<(Placement, GameObject)>();
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        static int _selected = -1;

        static string Path
        {
            get
            {
                // If no directory comes back, the empty string makes Combine return the bare file
                // name.
                string dir = System.IO.Path.GetDirectoryName(typeof(EndlessProps).Assembly.Location) ?? "";
                return System.IO.Path.Combine(dir, "endless_parasite_props.json");
            }
        }

        static List<Placement> Placements
        {
            get
            {
                // Loaded once per session; later changes go to this list and reach the file only
                // through Save.
                if (_placements != null) return _placements;
                _placements = new List<Placement>();
                // If a parse throws partway, entries added before the failure stay and the
                // defaults are skipped, and because _placements is already non-null the load is
                // not retried.
                try
                {
                    if (File.Exists(Path))
                    {
                        // Invariant culture so a decimal point parses the same way under every
                        // system locale.
                        var inv = CultureInfo.InvariantCulture;
                        // Not a general JSON parser: only objects with kind, x, y, z, yaw in
                        // exactly that order match, which is the layout Save writes, and anything
                        // else is skipped without a message;
                        // {"kind":"cell","x":1.5,"y":-2,"z":3,"yaw":90} gives a cell at (1.5, -2,
                        // 3) turned 90 degrees.
                        foreach (Match m in Regex.Matches(File.ReadAllText(Path),
                            "\\{\\s*\"kind\"\\s*:\\s*\"(\\w+)\"\\s*,\\s*\"x\"\\s*:\\s*([-\\d.eE+]+)\\s*,\\s*\"y\"\\s*:\\s*([-\\d.eE+]+)\\s*,\\s*\"z\"\\s*:\\s*([-\\d.eE+]+)\\s*,\\s*\"yaw\"\\s*:\\s*([-\\d.eE+]+)\\s*\\}"))
                        {
                            _placements.Add(new Placement
                            {
                                kind = m.Groups[1].Value,
                                pos = new Vector3(float.Parse(m.Groups[2].Value, inv),
                                    float.Parse(m.Groups[3].Value, inv),
                                    float.Parse(m.Groups[4].Value, inv)),
                                yaw = float.Parse(m.Groups[5].Value, inv),
                            });
                        }
                        Plugin.Log?.LogInfo($"[EndlessProps] {_placements.Count} placement(s) from {Path}");
                    }
                    // Defaults are copied into new objects so that edits made through the editor
                    // never change the Defaults array.
                    if (_placements.Count == 0)
                    {
                        foreach (Placement d in Defaults)
                            _placements.Add(new Placement { kind = d.kind, pos = d.pos, yaw = d.yaw });
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[EndlessProps] load failed: " + e.Message); }
                return _placements;
            }
        }

        /// <summary>
        /// Rewrites the whole file on every call, one object per line in the layout the loader's
        /// pattern expects; positions keep three decimals and yaw one, so 12.3456 is stored as
        /// 12.346 and a yaw of 12.34 as 12.3.
        /// </summary>
        static void Save()
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder("{\"placements\":[\n");
                for (int i = 0; i < Placements.Count; i++)
                {
                    Placement p = Placements[i];
                    sb.Append(string.Format(inv,
                        "  {{\"kind\":\"{0}\",\"x\":{1:0.###},\"y\":{2:0.###},\"z\":{3:0.###},\"yaw\":{4:0.#}}}{5}\n",
                        p.kind, p.pos.x, p.pos.y, p.pos.z, p.yaw, i < Placements.Count - 1 ? "," : ""));
                }
                sb.Append("]}\n");
                File.WriteAllText(Path, sb.ToString());
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[EndlessProps] save failed: " + e.Message); }
        }

        /// <summary>
        /// Returns the object to copy for a kind, which stays inside its level asset and is only
        /// instantiated. Unknown kinds, a missing level asset or a missing path give null. Failures
        /// are not cached, so each later call tries again.
        /// </summary>
        static GameObject Source(string kind)
        {
            if (_sources.TryGetValue(kind, out GameObject cached) && cached != null) return cached;
            if (!SourcePaths.TryGetValue(kind, out var src)) return null;
            var (lvlAsset, rel) = src;
            try
            {
                M_Level level = CL_AssetManager.GetLevelAsset(lvlAsset, "")?.GetLevel();
                if (level == null)
                {
                    Plugin.Log?.LogWarning("[EndlessProps] level asset '" + lvlAsset + "' not found");
                    return null;
                }
                Transform t = level.transform.Find(rel);
                if (t == null)
                {
                    Plugin.Log?.LogWarning("[EndlessProps] '" + rel + "' not in " + lvlAsset);
                    return null;
                }
                _sources[kind] = t.gameObject;
                // Rotation is stored relative to the source's level root, so WithYaw can apply it
                // inside whatever root the copy is parented to.
                _baseRot[kind] = Quaternion.Inverse(level.transform.rotation) * t.rotation;
                return t.gameObject;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[EndlessProps] source lookup failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a local rotation that keeps the source's tilt but swaps its heading for the
        /// requested one: the base yaw is taken off and the new yaw is put on. For example, a base
        /// heading of 90 and a requested yaw of 30 give Euler(0, -60, 0) times the base, which
        /// faces 30. Source(kind) must have run first, or the base is identity.
        /// </summary>
        static Quaternion WithYaw(string kind, float yaw)
        {
            Quaternion baseRot = _baseRot.TryGetValue(kind, out Quaternion r) ? r : Quaternion.identity;
            return Quaternion.Euler(0f, yaw - baseRot.eulerAngles.y, 0f) * baseRot;
        }

        static Transform LevelRoot()
        {
            // Root of the level whose bounds the player is in, or null if anything on the way is
            // missing or throws.
            try { return WorldLoader.GetCurrentLevelFromBounds()?.GetLevel()?.transform; }
            catch { return null; }
        }

        /// <summary>
        /// Instances a copy under levelRoot at the placement's local position and yaw. The name is
        /// the shared prefix plus the kind, which SyncLive relies on to find instances again.
        /// Returns null if there is no source or no root.
        /// </summary>
        static GameObject Spawn(Placement p, Transform levelRoot)
        {
            GameObject src = Source(p.kind);
            if (src == null || levelRoot == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(src, levelRoot);
            go.name = "GalnoZo_EP_" + p.kind;
            go.transform.localPosition = p.pos;
            go.transform.localRotation = WithYaw(p.kind, p.yaw);
            // Activates the copy whatever the active state it inherited from the source.
            go.SetActive(true);
            return go;
        }

        static Vector3 SnapDown(Vector3 world)
        {
            // Casts from 0.2 above the spot over 6.2 units, so floors up to 6 units below are
            // found; trigger colliders are ignored, and with no hit the spot is returned
            // unchanged.
            if (Physics.Raycast(world + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 6.2f, Physics.AllLayers,
                    QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * SnapLift;
            return world;
        }

        /// <summary>
        /// For each cell placement, adds an inactive cell copy under the power-cell area whose
        /// children's average position is nearest to it, then rerolls areas that already have an
        /// active child. Does nothing if there are no cell placements, no locator group, no areas
        /// with a UT_RandomChildActivator, or no cell source.
        /// </summary>
        static void PlaceCells(Transform levelRoot)
        {
            int wanted = 0;
            foreach (Placement p in Placements)
                if (p.kind == "cell") wanted++;
            if (wanted == 0) return;

            Transform hm = levelRoot.Find(HmLocators);
            if (hm == null)
            {
                Plugin.Log?.LogWarning("[EndlessProps] no Powercells-HM in this level");
                return;
            }
            var areas = new List<Transform>();
            // Only direct children of the locator group that carry UT_RandomChildActivator count
            // as areas.
            foreach (Transform t in hm)
                if (t.GetComponent<UT_RandomChildActivator>() != null) areas.Add(t);
            if (areas.Count == 0) return;

            GameObject src = Source("cell");
            if (src == null) return;

            int added = 0;
            foreach (Placement p in Placements)
            {
                if (p.kind != "cell") continue;
                Vector3 world = levelRoot.TransformPoint(p.pos);
                Transform best = null;
                float bestSq = float.MaxValue;
                foreach (Transform area in areas)
                {
                    // The centre is recomputed for each placement, so cell copies already added
                    // under an area are counted among its children and move its centre for the
                    // placements after them.
                    Vector3 sum = Vector3.zero;
                    int n = 0;
                    foreach (Transform child in area) { sum += child.position; n++; }
                    // Areas with no children have no centre and are skipped.
                    if (n == 0) continue;
                    float sq = (sum / n - world).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = area; }
                }
                if (best == null) continue;
                // Parented to the area so it counts as one of that area's children; the world
                // position is set after parenting, and the rotation is composed with the level
                // root's because WithYaw gives a rotation local to that root.
                GameObject spot = UnityEngine.Object.Instantiate(src, best);
                spot.name = "GalnoZo_EP_cellspot";
                spot.transform.position = SnapDown(world);
                spot.transform.rotation = levelRoot.rotation * WithYaw("cell", p.yaw);
                spot.SetActive(false);
                added++;
            }

            // areas whose activator already ran get re-rolled so the new spots take part
            foreach (Transform area in areas)
            {
                // An area with any active child is taken as already rolled; areas with none are
                // left as they are.
                bool rolled = false;
                foreach (Transform child in area)
                    if (child.gameObject.activeSelf) { rolled = true; break; }
                if (!rolled) continue;

                // Every child, old and new, is switched off and goes into the pool before the
                // roll.
                var pool = new List<Transform>();
                foreach (Transform child in area)
                {
                    child.gameObject.SetActive(false);
                    pool.Add(child);
                }
                var activator = area.GetComponent<UT_RandomChildActivator>();
                // Random.Range with ints excludes the upper bound, hence the +1; with minActive 1,
                // maxActive 3 and 5 children, 1 to 3 of them come on, capped at the pool size.
                int count = Mathf.Min(UnityEngine.Random.Range(activator.minActive, activator.maxActive + 1), pool.Count);
                for (int k = 0; k < count; k++)
                {
                    // Picked entries leave the pool, so no child is switched on twice.
                    int r = UnityEngine.Random.Range(0, pool.Count);
                    pool[r].gameObject.SetActive(true);
                    pool.RemoveAt(r);
                }
            }
            Plugin.Log?.LogInfo($"[EndlessProps] {added} extra cell spot(s) added to the organism's {areas.Count} areas");
        }

        /// <summary>
        /// Runs one console command and returns the text to show; a holds its arguments and is null
        /// when Tick calls it.
        /// </summary>
        public static string Cmd(string[] a, string cmd)
        {
            switch (cmd)
            {
                case "ep_edit":
                    EditMode = !EditMode;
                    return "editor " + (EditMode
                        ? "ON — restart the level to see every placement as a marker"
                        : "off — restart the level for a normal run");

                case "ep_spawn":
                {
                    EditMode = true;
                    // The kind is lowercased, and a missing argument becomes an empty string that
                    // fails the key check.
                    string kind = a != null && a.Length != 0 ? a[0].ToLowerInvariant() : "";
                    if (!SourcePaths.ContainsKey(kind)) return "usage: ep_spawn terminal|vending|recycler|cell";
                    Transform root = LevelRoot();
                    ENT_Player player = ENT_Player.GetPlayer();
                    if (root == null || player == null) return "no level / player";
                    // The view direction is flattened and the copy goes 2 units ahead of the
                    // player, dropped onto a floor found within 6 units below a point 1.5 units
                    // above that spot.
                    Vector3 fwd = player.cam.transform.forward;
                    fwd.y = 0f;
                    fwd.Normalize();
                    Vector3 at = player.transform.position + fwd * 2f;
                    if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f, Physics.AllLayers,
                            QueryTriggerInteraction.Ignore))
                        at = hit.point;
                    // Checked here so a missing source gives its own message before anything is
                    // added.
                    if (Source(kind) == null) return "source prop not found (see log)";
                    // LookRotation(-fwd) turns the prop to face the player, and the result is
                    // moved into the root's frame to get a local yaw; looking along +z under an
                    // unrotated root gives a yaw of 180.
                    Quaternion local = Quaternion.Inverse(root.rotation) * Quaternion.LookRotation(-fwd);
                    var p = new Placement { kind = kind, pos = root.InverseTransformPoint(at), yaw = local.eulerAngles.y };
                    GameObject go = Spawn(p, root);
                    if (go == null) return "spawn failed (see log)";
                    // Added to both lists together; SyncLive pairs by kind and spot, so it keeps
                    // this pairing.
                    Placements.Add(p);
                    _live.Add((p, go));
                    // The new instance is selected by its index in _live.
                    _selected = _live.Count - 1;
                    Save();
                    return $"spawned {kind} #{_selected} — arrows/PgUp/PgDn move, Home/End turn, Insert next, Delete remove";
                }

                case "ep_list":
                {
                    var sb = new StringBuilder();
                    for (int i = 0; i < Placements.Count; i++)
                    {
                        Placement p = Placements[i];
                        // The marker compares a Placements index with _selected, which indexes
                        // _live.
                        sb.Append(string.Format("{0}[{1}] {2} pos={3} yaw={4:0}\n",
                            i == _selected ? ">" : " ", i, p.kind, p.pos, p.yaw));
                    }
                    return sb.Length > 0 ? sb.ToString() : "no placements";
                }

                case "ep_select":
                {
                    // The valid range is the number of live instances in this level; with none,
                    // the usage text shows 0..-1.
                    if (a == null || a.Length == 0 || !int.TryParse(a[0], out int n) || n < 0 || n >= _live.Count)
                        return $"usage: ep_select <0..{_live.Count - 1}>";
                    _selected = n;
                    return $"selected #{n} {_live[n].p.kind}";
                }

                case "ep_delete":
                    // Destroys the instance and removes the placement by reference, then selects
                    // the last remaining entry, or -1 once none are left.
                    if (_selected < 0 || _selected >= _live.Count) return "nothing selected";
                    UnityEngine.Object.Destroy(_live[_selected].go);
                    Placements.Remove(_live[_selected].p);
                    _live.RemoveAt(_selected);
                    _selected = _live.Count - 1;
                    Save();
                    return "deleted";

                // Saves an empty list; in a later session the empty file matches nothing, so the
                // defaults are loaded again.
                case "ep_clear":
                    foreach (var l in _live)
                        if (l.go != null) UnityEngine.Object.Destroy(l.go);
                    _live.Clear();
                    Placements.Clear();
                    _selected = -1;
                    Save();
                    return "cleared";

                case "ep_save":
                    Save();
                    return $"{Placements.Count} placement(s) → {Path}";

                default:
                    return "?";
            }
        }

        /// <summary>
        /// Rebuilds _live only when its count differs from Placements, as it does after a level
        /// spawn clears it.
        /// </summary>
        static void SyncLive()
        {
            if (_live.Count == Placements.Count) return;
            _live.Clear();
            Transform root = LevelRoot();
            if (root == null) return;
            // Only direct children count, so cell spots under power-cell areas are not picked up.
            var spawned = new List<GameObject>();
            // Only direct children count, so cell spots under power-cell areas are not picked up.
            foreach (Transform t in root)
                if (t.name.StartsWith("GalnoZo_EP_")) spawned.Add(t.gameObject);
            // Each instance pairs with the unpaired placement of its kind at its spot, so
            // placements with no instance this pass (a non-shop pass, cells outside edit mode)
            // take no other's.
            foreach (GameObject go in spawned)
            {
                // An instance needs the kind's name and the same local position (Unity's Vector3
                // == allows a tiny tolerance), and placements already paired are skipped so two
                // equal copies take separate entries.
                Placement p = Placements.Find(q => go.name == "GalnoZo_EP_" + q.kind && q.pos == go.transform.localPosition
                                                   && !_live.Exists(l => l.p == q));
                if (p != null) _live.Add((p, go));
            }
            // Keeps the selection inside the rebuilt list, or -1 if it is empty.
            if (_selected >= _live.Count) _selected = _live.Count - 1;
        }

        /// <summary>
        /// One editor step: it acts only with the editor on and EndlessParasite.Active, and uses
        /// GetKeyDown so each key press makes exactly one step.
        /// </summary>
        public static void Tick()
        {
            if (!EditMode || !EndlessParasite.Active) return;
            if (Placements.Count == 0) return;
            SyncLive();

            if (Input.GetKeyDown(KeyCode.Insert) && _live.Count > 0)
            {
                // Wraps round, and from -1 it goes to 0.
                _selected = (_selected + 1) % _live.Count;
                Announce();
                return;
            }
            if (_selected < 0 || _selected >= _live.Count) return;
            if (Input.GetKeyDown(KeyCode.Delete))
            {
                // Delete reuses the console command, then shows the new selection.
                Cmd(null, "ep_delete");
                Announce();
                return;
            }

            var (p, go) = _live[_selected];
            if (go == null) return;
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) return;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Shift takes precedence over ctrl: 1, 0.01 or 0.1 units per press, and 45 or 5
            // degrees per turn.
            float step = shift ? 1f : ctrl ? 0.01f : 0.1f;
            float turn = shift ? 45f : 5f;

            Vector3 fwd = player.cam.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Up crossed with forward gives the right-hand direction in Unity's left-handed axes:
            // forward +z gives right +x.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 move = Vector3.zero;
            if (Input.GetKeyDown(KeyCode.UpArrow)) move += fwd;
            if (Input.GetKeyDown(KeyCode.DownArrow)) move -= fwd;
            if (Input.GetKeyDown(KeyCode.RightArrow)) move += right;
            if (Input.GetKeyDown(KeyCode.LeftArrow)) move -= right;
            if (Input.GetKeyDown(KeyCode.PageUp)) move += Vector3.up;
            if (Input.GetKeyDown(KeyCode.PageDown)) move -= Vector3.up;
            float rot = 0f;
            if (Input.GetKeyDown(KeyCode.Home)) rot -= turn;
            if (Input.GetKeyDown(KeyCode.End)) rot += turn;
            // With no key this frame nothing is moved or saved.
            if (move == Vector3.zero && rot == 0f) return;

            // The move is applied in world space and read back as a local position, so the stored
            // pos stays in the level frame even under a rotated root.
            go.transform.position += move * step;
            p.pos = go.transform.localPosition;
            // Repeat keeps yaw in 0..360: 358 + 5 gives 3 and 2 - 5 gives 357.
            p.yaw = Mathf.Repeat(p.yaw + rot, 360f);
            go.transform.localRotation = WithYaw(p.kind, p.yaw);
            Save();
            Announce();
        }

        /// <summary>
        /// Shows the selected placement on screen and in the log; any error from the on-screen text
        /// is ignored.
        /// </summary>
        static void Announce()
        {
            if (_selected < 0 || _selected >= _live.Count)
            {
                try { UT_TextScrawl.ShowTextOnScrawl("bottom-header", "EP: nothing selected"); } catch { }
                return;
            }
            Placement p = _live[_selected].p;
            string msg = string.Format("EP #{0} {1}  pos {2:0.00} {3:0.00} {4:0.00}  yaw {5:0}",
                _selected, p.kind, p.pos.x, p.pos.y, p.pos.z, p.yaw);
            try { UT_TextScrawl.ShowTextOnScrawl("bottom-header", msg); } catch { }
            Plugin.Log?.LogInfo("[EndlessProps] " + msg);
        }

        /// <summary>
        /// Runs after M_Level.OnSpawn for every level and only acts on prison levels while
        /// EndlessParasite.Active.
        /// </summary>
        [HarmonyPatch(typeof(M_Level), "OnSpawn")]
        static class LevelSpawnPatch
        {
            [HarmonyPostfix]
            static void Postfix(M_Level __instance)
            {
                if (__instance == null || !EndlessParasite.Active) return;
                // Falls back to the object name when levelName is null.
                if ((__instance.levelName ?? __instance.name ?? "").IndexOf(PrisonLevel, StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                // Old pairs belong to the previous level; SyncLive rebuilds them from the new
                // children.
                _live.Clear();
                _selected = -1;
                // Cell spots are added on every pass, before the shop check.
                try { PlaceCells(__instance.transform); }
                catch (Exception e) { Plugin.Log?.LogWarning("[EndlessProps] cell spots failed: " + e.Message); }

                // Machines are placed only on shop passes, or on any pass while editing.
                if (!EndlessParasite.ShopOnThisPass && !EditMode)
                {
                    Plugin.Log?.LogInfo($"[EndlessProps] pass {EndlessParasite.Pass}: no shop this pass");
                    return;
                }

                int placed = 0;
                foreach (Placement p in Placements)
                {
                    if (p.kind == "cell")
                    {
                        // Cells go directly under the root only while editing, as markers, and
                        // these are the only cell copies SyncLive can pair.
                        if (EditMode && Spawn(p, __instance.transform) != null) placed++;
                    }
                    else
                    {
                        GameObject go = Spawn(p, __instance.transform);
                        if (go == null) continue;
                        placed++;
                        // Errors from tinting are ignored, so the copy stays in place untinted.
                        try { SB12Anomaly.Tint(go); } catch { }
                    }
                }
                Plugin.Log?.LogInfo($"[EndlessProps] {placed} machine(s) placed in {__instance.levelName}");
            }
        }
    }
}
