/*
 * Keeps the table of trinket and binding entries keyed by id, with maps from live Trinket objects
 * to entries, mutual-exclusion groups and hubs, and per-plugin maps from namespace to component
 * label. RegisterTrinket and RegisterBinding build an entry, store it, then walk the call stack to
 * record which plugin and component registered it. The Set* methods edit stored entries, so each
 * must run after Register for the same id. Id lookups are exact and case-sensitive, while picker
 * selection matches names ignoring case; plugin metadata found by reflection is cached per
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using BepInEx;

namespace TrinketAndBindingFramework
{
    public static class TrinketRegistry
    {
        /// <summary>
        /// The same value the Nest case in BucketFromColor matches once '#' is trimmed.
        /// </summary>
        public const string NestColor = "#8A7BFF";

        /// <summary>
        /// Leading '#' characters are trimmed and case is ignored: "#8a7bff" becomes "8A7BFF" and
        /// yields Nest. Only the bare six digits are recognised, so "#8A7BFFFF", null, empty or any
        /// other value gives Vanilla.
        /// </summary>
        internal static Bucket BucketFromColor(string colorHex)
        {
            if (string.IsNullOrEmpty(colorHex)) return Bucket.Vanilla;
            switch (colorHex.TrimStart('#').ToUpperInvariant())
            {
                case "18420F": return Bucket.Parasite;
                case "8DDDF5": return Bucket.Chimney;
                case "8A7BFF": return Bucket.Nest;
                default: return Bucket.Vanilla;
            }
        }

        /// <summary>
        /// Null or empty counts as grey, as does the listed value in any case, with or without '#'.
        /// </summary>
        internal static bool IsGrey(string colorHex) =>
            string.IsNullOrEmpty(colorHex) || colorHex.TrimStart('#').ToUpperInvariant() == "D3D3D3";

        internal static Entry FindEntryForTrinket(Trinket t)
        {
            if (t == null) return null;
            // Only trinkets passed to RegisterRuntime are found; any other gives null.
            return _byRuntime.TryGetValue(t, out var entry) ? entry : null;
        }

        internal static void RegisterRuntime(Trinket runtime, Entry entry)
        {
            if (runtime == null || entry == null) return;
            // A later call for the same runtime replaces its entry; entry.runtime is not written
            // here.
            _byRuntime[runtime] = entry;
            entry.runtimeNameLower = runtime.name?.ToLowerInvariant() ?? "";
        }

        /// <summary>
        /// Replaces any earlier group with the same id by a copy of the given ids; ids are not
        /// checked against registered entries, and an empty array stores an empty group.
        /// </summary>
        public static void RegisterMutexGroup(string groupId, params string[] entryIds)
        {
            if (string.IsNullOrEmpty(groupId) || entryIds == null) return;
            _mutexGroups[groupId] = new List<string>(entryIds);
        }

        public static void RegisterMutexHub(string hubId, params string[] spokeIds)
        {
            if (string.IsNullOrEmpty(hubId) || spokeIds == null) return;
            // Same replace-and-copy rule as RegisterMutexGroup, keyed by hub id.
            _mutexHubs[hubId] = new List<string>(spokeIds);
        }

        public static void SetCategory(string id, Category category)
        {
            if (string.IsNullOrEmpty(id)) return;
            // An unknown id only logs a warning, and the same holds for the other per-id setters.
            if (_registry.TryGetValue(id, out var entry)) { entry.category = category; return; }
            Plugin.Log?.LogWarning($"[Registry] SetCategory: unknown id '{id}'");
        }

        public static void SetPickerVisibility(string id, Func<UI_TrinketPicker, bool> visible)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (_registry.TryGetValue(id, out var entry)) { entry.pickerVisible = visible; return; }
            Plugin.Log?.LogWarning($"[Registry] SetPickerVisibility: unknown id '{id}'");
        }

        public static bool IsSelected(UI_TrinketPicker picker, string id)
        {
            if (picker?.selectedTrinkets == null || string.IsNullOrEmpty(id)) return false;
            string wanted = id.ToLowerInvariant();
            foreach (var trinket in picker.selectedTrinkets)
            {
                if (trinket == null || trinket.name == null) continue;
                string name = trinket.name.ToLowerInvariant();
                // Matching ignores case and accepts an optional "trinket_" prefix: id "Lantern"
                // matches "lantern" and "Trinket_Lantern" but not "Lantern(Clone)".
                if (name == wanted || name == "trinket_" + wanted) return true;
            }
            return false;
        }

        public static void SetSourceComponent(string id, string componentLabel)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (_registry.TryGetValue(id, out var entry))
            {
                // An empty label is stored as null, which leaves the entry open to
                // SetSourceComponentForAll.
                entry.sourceComponent = string.IsNullOrEmpty(componentLabel) ? null : componentLabel;
                return;
            }
            Plugin.Log?.LogWarning($"[Registry] SetSourceComponent: unknown id '{id}'");
        }

        // Only entries still on the default category are touched.
        public static void SetCategoryForAll(string pluginGuid, bool bindings, Category category)
        {
            if (string.IsNullOrEmpty(pluginGuid)) return;
            int changed = 0;
            foreach (var entry in _registry.Values)
            {
                // An entry explicitly set to Other cannot be told from one never set and is
                // changed too; entries with no detected plugin guid never match.
                if (entry.isBinding != bindings || entry.sourceModGuid != pluginGuid || entry.category != Category.Other) continue;
                entry.category = category;
                changed++;
            }
            Plugin.Log?.LogInfo($"[Registry] SetCategoryForAll: {changed} {(bindings ? "bindings" : "trinkets")} of '{pluginGuid}' -> {category}");
        }

        // Only entries without a component label are touched.
        public static void SetSourceComponentForAll(string pluginGuid, bool bindings, string componentLabel)
        {
            if (string.IsNullOrEmpty(pluginGuid)) return;
            int changed = 0;
            foreach (var entry in _registry.Values)
            {
                if (entry.isBinding != bindings || entry.sourceModGuid != pluginGuid || !string.IsNullOrEmpty(entry.sourceComponent)) continue;
                // The label is stored as given, so a null or empty one leaves these entries open
                // to a later call.
                entry.sourceComponent = componentLabel;
                changed++;
            }
            Plugin.Log?.LogInfo($"[Registry] SetSourceComponentForAll: {changed} {(bindings ? "bindings" : "trinkets")} of '{pluginGuid}' -> '{componentLabel}'");
        }

        public static void SetDisablesLeaderboards(string id, bool value)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (_registry.TryGetValue(id, out var entry))
            {
                // Entries start with this flag true, so a call is needed only to clear it.
                entry.disablesLeaderboards = value;
                Plugin.Log?.LogInfo($"[Registry] SetDisablesLeaderboards: '{id}' -> {value}");
                return;
            }
            Plugin.Log?.LogWarning($"[Registry] SetDisablesLeaderboards: no entry '{id}' (call it after Register)");
        }

        public static Trinket GetRuntimeTrinket(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return _registry.TryGetValue(id, out var entry) ? entry.runtime : null;
        }

        public static void RegisterTrinket(string id, string title, string description, string flavorText = "", int cost = 1,
            float scoreMultiplierBonus = 0f, float scoreBonus = 0f, Sprite icon = null,
            Func<List<Item_Object>> itemsToGrantFactory = null, Func<List<Perk>> perksToGrantFactory = null, int pouchesToGrant = 0)
        {
            // Trinkets and bindings differ only in the isBinding flag passed on.
            Register(id, title, description, flavorText, false, cost, scoreMultiplierBonus, scoreBonus, icon,
                itemsToGrantFactory, perksToGrantFactory, pouchesToGrant);
        }

        public static void RegisterBinding(string id, string title, string description, string flavorText = "", int cost = 1,
            float scoreMultiplierBonus = 0f, float scoreBonus = 0f, Sprite icon = null,
            Func<List<Item_Object>> itemsToGrantFactory = null, Func<List<Perk>> perksToGrantFactory = null, int pouchesToGrant = 0)
        {
            Register(id, title, description, flavorText, true, cost, scoreMultiplierBonus, scoreBonus, icon,
                itemsToGrantFactory, perksToGrantFactory, pouchesToGrant);
        }

        static void Register(string id, string title, string description, string flavorText, bool isBinding, int cost,
            float scoreMultiplierBonus, float scoreBonus, Sprite icon,
            Func<List<Item_Object>> itemsToGrantFactory, Func<List<Perk>> perksToGrantFactory, int pouchesToGrant)
        {
            if (string.IsNullOrEmpty(id))
            {
                Plugin.Log?.LogWarning("[Registry] empty id, skipped");
                return;
            }
            // A repeated id builds a fresh entry that replaces the old one outright, so settings
            // made on the old one through the Set* methods are not carried over.
            var entry = new Entry
            {
                id = id,
                idLower = id.ToLowerInvariant(),
                title = title,
                description = description,
                flavorText = flavorText ?? "",
                isBinding = isBinding,
                cost = cost,
                scoreMultiplierBonus = scoreMultiplierBonus,
                scoreBonus = scoreBonus,
                icon = icon,
                itemsToGrantFactory = itemsToGrantFactory,
                perksToGrantFactory = perksToGrantFactory,
                pouchesToGrant = pouchesToGrant,
            };
            _registry[id] = entry;

            // Detection runs after the entry is stored, so if it fails the entry stays registered
            // with null source fields.
            DetectCallingMod(out var modName, out var modGuid, out var component);
            entry.sourceMod = modName;
            entry.sourceModGuid = modGuid;
            entry.sourceComponent = component;

            // The suffix is left out when no mod was detected; with one it reads "(from Mod /
            // Items)", or "(from Mod)" with no component.
            string from = modName == null ? "" : $" (from {modName}{(component != null ? " / " + component : "")})";
            Plugin.Log?.LogInfo($"[Registry] {(isBinding ? "binding" : "trinket")}: {id}{from}");
        }

        public static void RegisterSourceComponents(string pluginGuid, IDictionary<string, string> namespaceToComponent)
        {
            if (string.IsNullOrEmpty(pluginGuid) || namespaceToComponent == null) return;
            // The map is copied with ordinal keys and replaces any earlier map for the guid, so
            // later edits to the caller's dictionary have no effect.
            _componentsByGuid[pluginGuid] = new Dictionary<string, string>(namespaceToComponent, StringComparer.Ordinal);
        }

        // Walks the namespace outward ("A.B.C", "A.B", "A") until a registered label is found.
        static string LookupComponent(string pluginGuid, string callerNamespace)
        {
            if (pluginGuid == null || callerNamespace == null) return null;
            if (!_componentsByGuid.TryGetValue(pluginGuid, out var map)) return null;
            // The innermost registered namespace wins; keys are compared ordinally, so case must
            // match exactly.
            for (string ns = callerNamespace; !string.IsNullOrEmpty(ns); )
            {
                if (map.TryGetValue(ns, out var label)) return label;
                int dot = ns.LastIndexOf('.');
                ns = dot < 0 ? null : ns.Substring(0, dot);
            }
            return null;
        }

        internal static void DetectCallingMod(out string name, out string guid)
        {
            // Same detection with the component label discarded.
            DetectCallingMod(out name, out guid, out _);
        }

        // The first stack frame outside this assembly, the game and the runtime names the registering mod.
        internal static void DetectCallingMod(out string name, out string guid, out string component)
        {
            name = null;
            guid = null;
            component = null;
            try
            {
                var self = typeof(TrinketRegistry).Assembly;
                // Frame 0 is this method; frames of this assembly are skipped, so the walk passes
                // RegisterTrinket and similar entry points to reach the mod's own call.
                var trace = new StackTrace(0, false);
                for (int i = 0; i < trace.FrameCount; i++)
                {
                    var method = trace.GetFrame(i)?.GetMethod();
                    var asm = method?.DeclaringType?.Assembly;
                    if (asm == null || asm == self) continue;

                    string asmName = asm.GetName().Name;
                    // Only the first frame that passes both filters is examined; it ends the walk
                    // whether or not its assembly declares a plugin.
                    if (string.IsNullOrEmpty(asmName) || IsFrameworkAssembly(asmName)) continue;

                    string ns = method.DeclaringType.Namespace;
                    if (TryGetBepInPluginInfo(asm, ns, out var pluginName, out var pluginGuid))
                    {
                        // A plugin with an empty name falls back to the assembly name; the
                        // component label is looked up only here, where a plugin guid exists.
                        name = string.IsNullOrEmpty(pluginName) ? asmName : pluginName;
                        guid = pluginGuid;
                        component = LookupComponent(pluginGuid, ns);
                        return;
                    }
                    // An assembly without a plugin attribute still names the mod, but guid and
                    // component stay null.
                    name = asmName;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Outputs keep whatever was assigned before the failure.
                Plugin.Log?.LogWarning($"[Registry] DetectCallingMod failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefix tests skip whole families, so any assembly whose name begins with "System",
        /// "Unity." or "BepInEx" is passed over.
        /// </summary>
        static bool IsFrameworkAssembly(string asmName) =>
            asmName.StartsWith("UnityEngine") || asmName.StartsWith("Unity.") || asmName.StartsWith("System")
            || asmName == "mscorlib" || asmName == "netstandard"
            || asmName == "Assembly-CSharp" || asmName == "Assembly-CSharp-firstpass"
            || asmName.StartsWith("BepInEx") || asmName == "0Harmony";

        // Plugins per assembly are cached; with several, the one whose namespace holds the caller wins.
        static bool TryGetBepInPluginInfo(Assembly asm, string callerNamespace, out string name, out string guid)
        {
            name = null;
            guid = null;
            try
            {
                // Each assembly is scanned once; an empty list is cached too, so assemblies
                // without plugins are not scanned again.
                if (!_pluginsByAsm.TryGetValue(asm, out var plugins))
                {
                    plugins = new List<(string ns, string name, string guid)>();
                    // A type that cannot load (a missing soft dependency) leaves a null; the rest
                    // are still scanned.
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (var type in types)
                    {
                        var attrs = type?.GetCustomAttributes(typeof(BepInPlugin), false);
                        // Only the first plugin attribute of a type is read; a plugin in the
                        // global namespace is recorded with namespace "".
                        if (attrs != null && attrs.Length > 0 && attrs[0] is BepInPlugin info)
                            plugins.Add((type.Namespace ?? "", info.Name, info.GUID));
                    }
                    _pluginsByAsm[asm] = plugins;
                }
                if (plugins.Count == 0) return false;

                // The fallback is the first plugin found. Matching takes the first plugin in scan
                // order whose namespace equals the caller's or is a dotted prefix of it: with
                // "Mod" scanned before "Mod.Extra", caller "Mod.Extra.Items" resolves to "Mod". A
                // plugin recorded with "" never matches and is chosen only as the fallback.
                var chosen = plugins[0];
                if (plugins.Count > 1 && !string.IsNullOrEmpty(callerNamespace))
                {
                    foreach (var p in plugins)
                    {
                        if (p.ns == callerNamespace || callerNamespace.StartsWith(p.ns + "."))
                        {
                            chosen = p;
                            break;
                        }
                    }
                }
                name = chosen.name;
                guid = chosen.guid;
                return true;
            }
            catch {}
            // Any reflection failure reports no plugin; if the scan itself threw, nothing is
            // cached for the assembly.
            return false;
        }

        /// <summary>
        /// Keyed with the default case-sensitive comparer, so "Foo" and "foo" are separate entries.
        /// </summary>
        internal static readonly Dictionary<string, Entry> _registry = new Dictionary<string, Entry>();
        internal static readonly Dictionary<Trinket, Entry> _byRuntime = new Dictionary<Trinket, Entry>();
        /// <summary>
        /// Group or hub id to member entry ids, each list a copy made at registration.
        /// </summary>
        internal static readonly Dictionary<string, List<string>> _mutexGroups = new Dictionary<string, List<string>>();
        internal static readonly Dictionary<string, List<string>> _mutexHubs = new Dictionary<string, List<string>>();
        /// <summary>
        /// Plugin guid to namespace-to-label map, both compared ordinally; read by LookupComponent.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> _componentsByGuid =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Per-assembly list of (namespace, name, guid) for each BepInPlugin type, filled lazily by
        /// TryGetBepInPluginInfo.
        /// </summary>
        static readonly Dictionary<Assembly, List<(string ns, string name, string guid)>> _pluginsByAsm =
            new Dictionary<Assembly, List<(string ns, string name, string guid)>>();

        internal class Entry
        {
            public string id;
            public string title;
            public string description;
            public string flavorText;
            public bool isBinding;
            public int cost;
            public float scoreMultiplierBonus;
            public float scoreBonus;
            public Sprite icon;
            public Func<List<Item_Object>> itemsToGrantFactory;
            public Func<List<Perk>> perksToGrantFactory;
            public int pouchesToGrant;
            public Trinket runtime;
            /// <summary>
            /// Lowercase copy of id made at Register.
            /// </summary>
            public string idLower;
            /// <summary>
            /// Lowercase runtime name cached by RegisterRuntime; empty when that name is null.
            /// </summary>
            public string runtimeNameLower;
            public string titleColor;
            public Bucket bucket;
            public Func<UI_TrinketPicker, bool> pickerVisible;
            public int tier;
            public bool isFrameworkRegistered;
            public bool pinToVanilla;
            public bool isVanillaContent;
            /// <summary>
            /// The three source fields are filled by DetectCallingMod at registration;
            /// sourceModGuid stays null unless the calling assembly declares a BepInPlugin.
            /// </summary>
            public string sourceMod;
            public string sourceModGuid;
            public string sourceComponent;
            public int stackCount = 1;
            public int maxStacks = 1;
            /// <summary>
            /// Other is the value SetCategoryForAll treats as unset.
            /// </summary>
            public Category category = Category.Other;
            public bool disablesLeaderboards = true;
        }

        public enum Bucket
        {
            /// <summary>
            /// Each member's number is fixed explicitly rather than by its position.
            /// </summary>
            Vanilla = 0,
            Parasite = 1,
            Chimney = 2,
            Nest = 3,
        }

        public enum Category
        {
            Consumable = 0,
            Tool = 1,
            /// <summary>
            /// Other (2) is the Entry default and the unset marker for SetCategoryForAll.
            /// </summary>
            Other = 2,
            Artifact = 3,
            Perk = 4,
            Trinket = 5,
        }
    }
}
