/*
 * Lets other mods register extra gamemode settings ("custom modes") and turns each one into a
 * GamemodeSetting asset that is added to, or removed from, the settings list of every gamemode
 * whose name the mode applies to. All state lives in static tables on CustomModeRegistry: modes,
 * combos, disabled locks, mutual links, gamemode scopes and aliases. The Harmony patches read
 * those tables to forward row toggles and game starts to each mode's OnToggle callback and to keep
 * disabled modes switched off, greyed and out of save data. They also tint linked rows and size
 * rows to fit their descriptions, while CustomModeCredit adds a per-panel credit label. Modes must
 * be registered before InjectIntoGamemode can scope them or InjectInto can build their assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Holds every registration table as static state, so registrations from all mods share one set
    /// and last for the whole process.
    /// </summary>
    public static class CustomModeRegistry
    {
        public enum Difficulty { Easy, Medium, Hard, Extreme }

        /// <summary>
        /// Wildcard entry for a scope set: it matches every gamemode name except those in
        /// _neverInject.
        /// </summary>
        public const string AllGamemodes = "*";

        /// <summary>
        /// One registered mode. Register fills most fields and leaves ColorOverride, RuntimeSetting
        /// and Gamemodes null.
        /// </summary>
        public class Mode
        {
            public string             Id;
            public string             DisplayName;
            public string             Description;
            public Difficulty         Difficulty;
            /// <summary>
            /// Called with true or false by the toggle and start-sync patches. It can be called
            /// with false many times in a row for disabled or out-of-scope modes, so it should
            /// tolerate repeats.
            /// </summary>
            public Action<bool>       OnToggle;
            public List<string>       ExclusiveSettingIds;
            public bool               DisablesLeaderboards;
            public string             HoverCreditText;
            public Color?             ColorOverride;
            /// <summary>
            /// Set once by EnsureBuilt and then reused, so one mode keeps the same asset in every
            /// gamemode list.
            /// </summary>
            internal GamemodeSetting  RuntimeSetting;
            public string             SourceMod;
            public string             SourceModGuid;
            /// <summary>
            /// Per-mode scope. Null means the mode falls back to the shared _injectedGamemodes set
            /// in AppliesTo.
            /// </summary>
            public HashSet<string>    Gamemodes;
        }

        /// <summary>
        /// The dictionary itself is read-only through this view, but each Mode object in it is
        /// still mutable.
        /// </summary>
        public static IReadOnlyDictionary<string, Mode> All => _modes;

        /// <summary>
        /// Registering an id again replaces the whole entry. The new Mode has a null RuntimeSetting
        /// and a null Gamemodes set, so per-mode scope is lost and EnsureBuilt creates a fresh
        /// asset. InjectInto then drops the old asset from gamemode lists.
        /// </summary>
        public static void Register(
            string              id,
            string              displayName,
            string              description,
            Difficulty          difficulty,
            Action<bool>        onToggle,
            string[]            exclusiveSettingIds  = null,
            bool                disablesLeaderboards = true,
            string              hoverCreditText      = null)
        {
            if (string.IsNullOrEmpty(id))
            {
                Plugin.Log?.LogWarning("[CustomModeRegistry] empty id, skipped");
                return;
            }
            // Records the calling mod's name and guid on the Mode. The log line only adds the
            // "from" suffix when a name was found.
            TrinketRegistry.DetectCallingMod(out var sourceModName, out var sourceModGuid);
            _modes[id] = new Mode
            {
                Id                   = id,
                DisplayName          = displayName ?? id,
                Description          = description ?? "",
                Difficulty           = difficulty,
                OnToggle             = onToggle,
                ExclusiveSettingIds  = exclusiveSettingIds != null ? new List<string>(exclusiveSettingIds) : new List<string>(),
                DisablesLeaderboards = disablesLeaderboards,
                HoverCreditText      = hoverCreditText,
                SourceMod            = sourceModName,
                SourceModGuid        = sourceModGuid,
            };
            Plugin.Log?.LogInfo($"[CustomModeRegistry] mode: {id}" + (sourceModName != null ? $" (from {sourceModName})" : ""));
        }

        /// <summary>
        /// Keys are compared ordinally, so ids are case-sensitive here, unlike gamemode names
        /// elsewhere.
        /// </summary>
        internal static readonly Dictionary<string, Mode> _modes =
            new Dictionary<string, Mode>(StringComparer.Ordinal);

        /// <summary>
        /// Each combo stores its ids in ordinal order, so the same set given in any order produces
        /// the same array.
        /// </summary>
        internal static readonly List<(string[] ids, string name)> _combos =
            new List<(string[], string)>();

        public static void RegisterCombo(string[] modeIds, string displayName)
        {
            // Fewer than two ids or an empty display name is ignored without a log line.
            if (modeIds == null || modeIds.Length < 2 || string.IsNullOrEmpty(displayName)) return;
            // The input is cloned before sorting so the caller's array is not reordered. For
            // example, {"b","a"} is stored as {"a","b"}.
            var sorted = (string[])modeIds.Clone();
            Array.Sort(sorted, StringComparer.Ordinal);
            _combos.Add((sorted, displayName));
        }

        /// <summary>
        /// Tint applied by CustomModeLinkColorPatch to a row while ShouldShowLinkColor is true for
        /// it.
        /// </summary>
        internal static Color LinkColor = new Color(1f, 0.55f, 0.1f, 1f);

        /// <summary>
        /// Marks a mode as locked. The lock text replaces the row's description, and a later call
        /// for the same id overwrites the text. Ids that are not registered can be locked too, and
        /// the cleanup patch skips them when calling OnToggle.
        /// </summary>
        public static void RegisterDisabledLock(string modeId, string lockText = "WIP")
        {
            if (string.IsNullOrEmpty(modeId)) return;
            _disabledLocks[modeId] = lockText ?? "WIP";
        }

        /// <summary>
        /// Links are stored as ordered pairs, and duplicates are kept. Tinting only looks at the
        /// second id of a pair, while RefreshLinkedSetting refreshes both directions.
        /// </summary>
        public static void RegisterMutualLink(string idA, string idB)
        {
            if (string.IsNullOrEmpty(idA) || string.IsNullOrEmpty(idB)) return;
            _mutualLinks.Add((idA, idB));
        }

        internal static readonly Dictionary<string, string> _disabledLocks =
            new Dictionary<string, string>(StringComparer.Ordinal);

        internal static readonly List<(string idA, string idB)> _mutualLinks =
            new List<(string, string)>();

        /// <summary>
        /// Shared scope for every mode whose own Gamemodes set is null. Names are trimmed on insert
        /// and compared case-insensitively.
        /// </summary>
        internal static readonly HashSet<string> _injectedGamemodes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These names are excluded only from the "*" wildcard. Naming one of them explicitly in a
        /// scope still makes a mode apply there.
        /// </summary>
        private static readonly HashSet<string> _neverInject =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Main Menu", "Tutorial", "Roach Mode - Escape" };

        public static void InjectIntoGamemode(string gamemodeName)
        {
            if (string.IsNullOrEmpty(gamemodeName)) return;
            _injectedGamemodes.Add(gamemodeName.Trim());
        }

        /// <summary>
        /// Gives the listed modes their own scope. Ids that are not registered yet are skipped
        /// silently, so Register must run first. Once a mode has its own set, the shared
        /// _injectedGamemodes set no longer applies to it.
        /// </summary>
        public static void InjectIntoGamemode(string gamemodeName, params string[] modeIds)
        {
            if (string.IsNullOrEmpty(gamemodeName) || modeIds == null) return;
            foreach (var modeId in modeIds)
            {
                if (string.IsNullOrEmpty(modeId)) continue;
                if (!_modes.TryGetValue(modeId, out var mode)) continue;
                if (mode.Gamemodes == null)
                    mode.Gamemodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                mode.Gamemodes.Add(gamemodeName.Trim());
            }
        }

        /// <summary>
        /// Example: the mode has no own set and the shared set is {"*"}. For " Tutorial " the name
        /// is trimmed to "Tutorial", which is not listed directly, and the wildcard is refused
        /// because "Tutorial" is in _neverInject, so the result is false. For "Tutorial" added
        /// explicitly, it returns true.
        /// </summary>
        internal static bool AppliesTo(Mode mode, string gamemodeName)
        {
            if (mode == null || string.IsNullOrEmpty(gamemodeName)) return false;
            string gm = gamemodeName.Trim();
            var scope = mode.Gamemodes ?? _injectedGamemodes;
            if (scope.Contains(gm)) return true;
            return scope.Contains(AllGamemodes) && !_neverInject.Contains(gm);
        }

        /// <summary>
        /// Maps an alias gamemode name to a source name. Only the start-sync patch reads it, to
        /// borrow the source's scope and active settings.
        /// </summary>
        internal static readonly Dictionary<string, string> _gamemodeAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterGamemodeAlias(string aliasGamemodeName, string sourceGamemodeName)
        {
            if (string.IsNullOrEmpty(aliasGamemodeName) ||
                string.IsNullOrEmpty(sourceGamemodeName)) return;
            _gamemodeAliases[aliasGamemodeName] = sourceGamemodeName;
        }

        /// <summary>
        /// Asks the gamemode currently reported by CL_GameManager. A missing gamemode or any
        /// exception from the check counts as inactive.
        /// </summary>
        public static bool IsActive(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            var gm = CL_GameManager.GetCurrentGamemode();
            if (gm == null) return false;
            try { return gm.HasActiveSetting(id); }
            catch { return false; }
        }

        /// <summary>
        /// Checks every registered id, including locked ones, and stops at the first active one.
        /// </summary>
        public static bool AnyActive()
        {
            var gm = CL_GameManager.GetCurrentGamemode();
            if (gm == null) return false;
            foreach (var id in _modes.Keys)
            {
                try { if (gm.HasActiveSetting(id)) return true; }
                catch { }
            }
            return false;
        }

        public static bool IsDisabled(string id)
            => !string.IsNullOrEmpty(id) && _disabledLocks.ContainsKey(id);

        /// <summary>
        /// Falls back to "WIP" for null or unlocked ids, which is the same default
        /// RegisterDisabledLock uses.
        /// </summary>
        public static string GetLockText(string id)
            => _disabledLocks.TryGetValue(id ?? "", out var t) ? t : "WIP";

        /// <summary>
        /// For a link (A, B), row B is tinted while A is active and B is not. Row A is never tinted
        /// by that pair, and a locked row is never tinted at all.
        /// </summary>
        internal static bool ShouldShowLinkColor(string id)
        {
            if (IsDisabled(id)) return false;
            foreach (var (a, b) in _mutualLinks)
            {
                if (id == b && IsActive(a) && !IsActive(b)) return true;
            }
            return false;
        }

        /// <summary>
        /// Default row color for a mode without ColorOverride. Any value outside the four enum
        /// members gets white.
        /// </summary>
        internal static Color DifficultyColor(Difficulty d) => d switch
        {
            Difficulty.Easy    => new Color(0.0f, 1.0f, 0.0f),
            Difficulty.Medium  => new Color(1.0f, 0.65f, 0.0f),
            Difficulty.Hard    => new Color(1.0f, 0.0f, 0.0f),
            Difficulty.Extreme => new Color(0.7f, 0.12f, 0.0f),
            _                  => Color.white,
        };
    }

    /// <summary>
    /// Builds one GamemodeSetting asset per mode and keeps each M_Gamemode's settings list in line
    /// with the modes' scopes.
    /// </summary>
    internal static class CustomModePickerIntegration
    {
        /// <summary>
        /// Shared by every custom asset. It is created once with an empty requirement list and
        /// state set to true.
        /// </summary>
        private static ProgressionUnlock _alwaysUnlocked;
        private static bool              _built;
        /// <summary>
        /// Mode count seen at the last build. A change in count, or any mode without an asset,
        /// triggers another pass.
        /// </summary>
        private static int               _builtModeCount;

        internal static void EnsureBuilt()
        {
            // Runs again when the number of registered modes changes or a re-registered mode has no
            // RuntimeSetting. Modes that already have one are skipped, so each mode keeps one
            // GamemodeSetting asset across calls.
            if (_built && _builtModeCount == CustomModeRegistry._modes.Count
                && CustomModeRegistry._modes.Values.All(m => m.RuntimeSetting != null)) return;
            // DontDestroyOnLoad keeps this object, and each asset below, alive across scene loads,
            // so they are built once per process.
            if (_alwaysUnlocked == null)
            {
                _alwaysUnlocked = ScriptableObject.CreateInstance<ProgressionUnlock>();
                _alwaysUnlocked.name               = "GalnoZo_CustomMode_AlwaysUnlocked";
                _alwaysUnlocked.unlockRequirements = new List<ProgressionUnlock.UnlockRequirement>();
                _alwaysUnlocked.state              = true;
                _alwaysUnlocked.unlockHint         = "";
                _alwaysUnlocked.progressionString  = "";
                UnityEngine.Object.DontDestroyOnLoad(_alwaysUnlocked);
            }
            foreach (var kvp in CustomModeRegistry._modes)
            {
                var mode = kvp.Value;
                if (mode.RuntimeSetting != null) continue;
                // Fields are copied from the Mode when the asset is created. Later edits to
                // DisplayName, Description or color do not reach an existing asset, because modes
                // that already have one are skipped.
                var gs = ScriptableObject.CreateInstance<GamemodeSetting>();
                // InjectInto relies on this name prefix to find assets left behind by replaced
                // modes.
                gs.name                = "GamemodeSetting_CustomMode_" + mode.Id;
                gs.id                  = mode.Id;
                gs.title               = mode.DisplayName;
                gs.description         = mode.Description;
                gs.color               = mode.ColorOverride ?? CustomModeRegistry.DifficultyColor(mode.Difficulty);
                gs.unlock              = _alwaysUnlocked;
                // The list is copied so later edits to the mode's list do not change the asset.
                gs.exclusiveSettings   = new List<string>(mode.ExclusiveSettingIds ?? new List<string>());
                gs.nameAppend          = "";
                gs.leaderboardAppendID = "";
                UnityEngine.Object.DontDestroyOnLoad(gs);
                mode.RuntimeSetting    = gs;
            }
            _built           = true;
            _builtModeCount  = CustomModeRegistry._modes.Count;
        }

        /// <summary>
        /// Builds assets on demand, then brings the gamemode's list in line with AppliesTo. Mode
        /// assets are added when missing and removed when out of scope, so repeated calls leave the
        /// list unchanged. Rows without an asset are skipped.
        /// </summary>
        internal static void InjectInto(M_Gamemode gm)
        {
            if (gm == null) return;
            EnsureBuilt();
            string gamemodeName = gm.gamemodeName ?? "";
            if (gm.gamemodeSettings == null)
                gm.gamemodeSettings = new List<GamemodeSetting>();
            // An asset left by a mode that was registered again belongs to no mode any more.
            gm.gamemodeSettings.RemoveAll(s => s != null && s.name.StartsWith("GamemodeSetting_CustomMode_")
                && !CustomModeRegistry._modes.Values.Any(m => m.RuntimeSetting == s));
            foreach (var mode in CustomModeRegistry._modes.Values)
            {
                if (mode.RuntimeSetting == null) continue;
                bool applies  = CustomModeRegistry.AppliesTo(mode, gamemodeName);
                bool hasIt    = gm.gamemodeSettings.Contains(mode.RuntimeSetting);
                if (applies && !hasIt)
                    gm.gamemodeSettings.Add(mode.RuntimeSetting);
                else if (!applies && hasIt)
                    gm.gamemodeSettings.Remove(mode.RuntimeSetting);
            }
        }
    }

    /// <summary>
    /// Runs after a setting row is toggled. It forwards the new state to the mode's callback, then
    /// refreshes leaderboard gating, warnings, linked rows and options texts.
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeSetting), nameof(UI_GamemodeSetting.ToggleSetting))]
    internal static class CustomModeToggleSyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix(UI_GamemodeSetting __instance, bool b)
        {
            var gs = __instance?.gamemodeSetting;
            if (gs == null || string.IsNullOrEmpty(gs.id)) return;
            if (!CustomModeRegistry._modes.TryGetValue(gs.id, out var mode)) return;
            // CustomModeDisabledToggleBlockPatch makes ToggleSetting skip its body for locked ids,
            // but Harmony still runs postfixes. This branch therefore forces the callback off,
            // clears the toggle and drops the id from save data.
            if (CustomModeRegistry.IsDisabled(gs.id))
            {
                try { mode.OnToggle?.Invoke(false); } catch { }
                if (__instance.toggle != null && __instance.toggle.isOn)
                {
                    // SetIsOnWithoutNotify avoids firing the toggle's listeners again. The
                    // fallback assignment to isOn would notify them.
                    try { __instance.toggle.SetIsOnWithoutNotify(false); }
                    catch { try { __instance.toggle.isOn = false; } catch { } }
                }
                var lockedPanel = GamemodeSettingUnlockBypass.GetPanel(__instance);
                M_Gamemode lockedGm = lockedPanel?.GetGamemode();
                var lockedSave = lockedGm != null
                    ? StatManager.saveData?.GetGameMode(lockedGm.gamemodeName) : null;
                if (lockedSave == null) return;
                // Removing the id from the saved active settings keeps a locked mode from coming
                // back on when the save is read.
                lockedSave.activeSettings?.Remove(gs.id);
                return;
            }
            // A throwing callback is logged but does not stop the refreshes below.
            try { mode.OnToggle?.Invoke(b); }
            catch (Exception ex)
            { Plugin.Log?.LogWarning($"[CustomMode] Toggle {gs.id} failed: {ex.Message}"); }
            var panel = GamemodeSettingUnlockBypass.GetPanel(__instance);
            var gm    = panel?.GetGamemode();
            // Leaderboards are re-evaluated only when the row's panel can report its gamemode.
            if (gm != null)
                LeaderboardGate.Apply(LeaderboardGate.ShouldDisableForGamemode(gm));
            LeaderboardWarning.RefreshAll();
            CustomModeLinks.RefreshLinkedSetting(__instance);
            // Every options text object found is refreshed, and a failure in one is ignored so the
            // rest still update.
            foreach (var optionsText in UnityEngine.Object.FindObjectsOfType<UI_GamemodeOptionsText>())
            {
                if (optionsText == null) continue;
                try { optionsText.Refresh(); } catch { }
            }
        }

    }

    /// <summary>
    /// Returning false for a locked id skips the original ToggleSetting. Any other id, including
    /// null, lets it run.
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeSetting), nameof(UI_GamemodeSetting.ToggleSetting))]
    internal static class CustomModeDisabledToggleBlockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(UI_GamemodeSetting __instance)
            => !CustomModeRegistry.IsDisabled(__instance?.gamemodeSetting?.id);
    }

    /// <summary>
    /// At the start of a fresh game, gives each registered mode one OnToggle call. It passes false
    /// for locked or out-of-scope modes, and otherwise passes whether the effective gamemode has
    /// the id active.
    /// </summary>
    [HarmonyPatch(typeof(M_Gamemode), nameof(M_Gamemode.StartFreshGamemode))]
    internal static class CustomModeStartSyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix(M_Gamemode __instance)
        {
            if (__instance == null || CustomModeRegistry._modes.Count == 0) return;
            string rawName       = __instance.gamemodeName ?? "";
            string effectiveName = rawName;
            // An alias takes both its scope and its active settings from the source gamemode. If
            // no gamemode with that name is found, settingsGm is null and every applicable mode is
            // started as off.
            if (CustomModeRegistry._gamemodeAliases.TryGetValue(rawName, out var aliasTarget))
                effectiveName = aliasTarget;
            // With no alias, the starting gamemode supplies its own active settings, and no search
            // is made.
            var settingsGm = effectiveName == rawName
                            ? __instance
                            : FindGamemodeByName(effectiveName);
            foreach (var kvp in CustomModeRegistry._modes)
            {
                if (CustomModeRegistry.IsDisabled(kvp.Key))
                {
                    try { kvp.Value.OnToggle?.Invoke(false); } catch { }
                    continue;
                }
                if (!CustomModeRegistry.AppliesTo(kvp.Value, effectiveName))
                {
                    try { kvp.Value.OnToggle?.Invoke(false); } catch { }
                    continue;
                }
                bool active = false;
                // A null settingsGm or a throwing check leaves the mode off.
                try { active = settingsGm?.HasActiveSetting(kvp.Key) ?? false; } catch { }
                try { kvp.Value.OnToggle?.Invoke(active); }
                catch (Exception ex)
                { Plugin.Log?.LogWarning($"[CustomMode] Start sync {kvp.Key} failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Searches all loaded M_Gamemode objects, including inactive ones, and returns the first
        /// whose name matches case-insensitively, or null.
        /// </summary>
        private static M_Gamemode FindGamemodeByName(string name)
        {
            var all = Resources.FindObjectsOfTypeAll<M_Gamemode>();
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                var g = all[i];
                if (g != null && string.Equals(g.gamemodeName, name, StringComparison.OrdinalIgnoreCase))
                    return g;
            }
            return null;
        }
    }

    /// <summary>
    /// When the gamemode screen initialises, removes locked ids from that gamemode's saved active
    /// settings and switches every locked registered mode off.
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeScreen), nameof(UI_GamemodeScreen.Initialize))]
    internal static class CustomModeSaveDataCleanupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(M_Gamemode mode)
        {
            if (mode == null || CustomModeRegistry._disabledLocks.Count == 0) return;
            var smData = StatManager.saveData?.GetGameMode(mode.gamemodeName);
            var active = smData?.activeSettings;
            if (active == null) return;
            // The loop walks backwards so RemoveAt does not shift unvisited entries and skip any.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (CustomModeRegistry.IsDisabled(active[i]))
                    active.RemoveAt(i);
            }
            foreach (var id in CustomModeRegistry._disabledLocks.Keys)
            {
                if (!CustomModeRegistry._modes.TryGetValue(id, out var lockedMode)) continue;
                try { lockedMode.OnToggle?.Invoke(false); } catch { }
            }
        }
    }

    /// <summary>
    /// Re-runs UpdateColor on rows linked to a toggled row, so the link tint follows the new state.
    /// </summary>
    internal static class CustomModeLinks
    {
        public static void RefreshLinkedSetting(UI_GamemodeSetting source)
        {
            string srcId = source?.gamemodeSetting?.id;
            if (string.IsNullOrEmpty(srcId)) return;
            // Both directions are collected because either end of a pair can change whether the
            // other end is tinted.
            var targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (a, b) in CustomModeRegistry._mutualLinks)
            {
                if (a == srcId) targets.Add(b);
                if (b == srcId) targets.Add(a);
            }
            if (targets.Count == 0) return;
            var panel = GamemodeSettingUnlockBypass.GetPanel(source);
            if (panel == null) return;
            // Includes inactive rows, so hidden linked rows are recolored as well.
            foreach (var row in panel.GetComponentsInChildren<UI_GamemodeSetting>(true))
            {
                string id = row?.gamemodeSetting?.id;
                if (id == null || !targets.Contains(id)) continue;
                try { _updateColorMethod?.Invoke(row, null); }
                catch (Exception ex)
                { Plugin.Log?.LogWarning($"[CustomModeLinks] Refresh {id} failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// UpdateColor is looked up by name. If it is not found this is null, and the
        /// null-conditional call does nothing. Invoking it also runs the color postfixes below.
        /// </summary>
        private static readonly MethodInfo _updateColorMethod =
            AccessTools.Method(typeof(UI_GamemodeSetting), "UpdateColor");
    }

    /// <summary>
    /// Grows a custom mode row so its wrapped description fits, and checks every frame in
    /// LateUpdate.
    /// </summary>
    public class CustomModeRowSizer : MonoBehaviour
    {
        /// <summary>
        /// Minimum row height. Padding is added below the description's preferred height.
        /// </summary>
        private const float BaseHeight = 48f;
        private const float Padding    = 10f;
        public UI_GamemodeSetting setting;
        /// <summary>
        /// Last applied height. The value -1 makes the first valid frame always apply.
        /// </summary>
        private int _applied = -1;

        /// <summary>
        /// Only rows whose id belongs to a registered mode get a sizer. An existing sizer is
        /// reused, so repeated calls do not stack components.
        /// </summary>
        public static void AttachTo(UI_GamemodeSetting setting)
        {
            if (setting == null || setting.gameObject == null) return;
            string id = setting.gamemodeSetting?.id;
            if (string.IsNullOrEmpty(id) || !CustomModeRegistry._modes.ContainsKey(id)) return;
            var sizer = setting.GetComponent<CustomModeRowSizer>() ?? setting.gameObject.AddComponent<CustomModeRowSizer>();
            sizer.setting = setting;
        }

        private void LateUpdate()
        {
            var desc = setting != null ? setting.descriptionText : null;
            var rt   = transform as RectTransform;
            if (desc == null || rt == null) return;
            // A text narrower than the padding is treated as not laid out yet, which avoids sizing
            // from a near-zero width.
            if (desc.rectTransform.rect.width < Padding) return;
            if (!desc.enableWordWrapping || desc.overflowMode != TextOverflowModes.Overflow)
            {
                desc.enableWordWrapping = true;
                desc.overflowMode       = TextOverflowModes.Overflow;
            }
            // Example: a preferred height of 60.3 gives CeilToInt(70.3) = 71, while a preferred
            // height of 20 gives 30, which is raised to the minimum of 48.
            int target = Mathf.Max((int)BaseHeight,
                                   Mathf.CeilToInt(desc.preferredHeight + Padding));
            // Work is skipped only when the height is unchanged and the RectTransform still has
            // it, so an external resize is corrected.
            if (target == _applied && Mathf.Approximately(rt.sizeDelta.y, target)) return;
            _applied = target;
            // Both heights are set so selecting or deselecting the row does not change its size.
            setting.selectedHeight   = target;
            setting.unselectedHeight = target;
            var sz = rt.sizeDelta; sz.y = target; rt.sizeDelta = sz;
            var parent = rt.parent as RectTransform;
            // The parent layout is marked for rebuild so sibling rows move to fit the new height.
            if (parent != null) LayoutRebuilder.MarkLayoutForRebuild(parent);
        }
    }

    /// <summary>
    /// Low priority makes this postfix run after default-priority postfixes on UpdateColor, so the
    /// link tint wins over them.
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeSetting), "UpdateColor")]
    [HarmonyPriority(Priority.Low)]
    internal static class CustomModeLinkColorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(UI_GamemodeSetting __instance)
        {
            if (!CustomModeRegistry.ShouldShowLinkColor(__instance?.gamemodeSetting?.id)) return;
            var c = CustomModeRegistry.LinkColor;
            if (__instance.outline   != null) __instance.outline.color   = c;
            if (__instance.titleText != null) __instance.titleText.color = c;
            if (__instance.descriptionText != null) __instance.descriptionText.color = c;
            if (__instance.toggle != null)
            {
                if (__instance.toggle.targetGraphic != null) __instance.toggle.targetGraphic.color = c;
                if (__instance.toggle.graphic       != null) __instance.toggle.graphic.color       = c;
            }
        }
    }

    /// <summary>
    /// Cannot clash with the link tint because ShouldShowLinkColor is false for locked ids. This
    /// postfix locks the row, shows the lock object, swaps the description for the lock text and
    /// greys every part.
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeSetting), "UpdateColor")]
    [HarmonyPriority(Priority.Low)]
    internal static class CustomModeDisabledLockColorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(UI_GamemodeSetting __instance)
        {
            string id = __instance?.gamemodeSetting?.id;
            if (!CustomModeRegistry.IsDisabled(id)) return;
            if (__instance.toggle != null) __instance.toggle.interactable = false;
            if (__instance.lockObject != null) __instance.lockObject.SetActive(true);
            if (__instance.descriptionText != null)
                __instance.descriptionText.text = CustomModeRegistry.GetLockText(id);
            var dim = Color.grey;
            if (__instance.outline         != null) __instance.outline.color         = dim;
            if (__instance.titleText       != null) __instance.titleText.color       = dim;
            if (__instance.descriptionText != null) __instance.descriptionText.color = dim;
            if (__instance.unlockHint      != null) __instance.unlockHint.color      = dim;
            if (__instance.toggle != null)
            {
                if (__instance.toggle.targetGraphic != null) __instance.toggle.targetGraphic.color = dim;
                if (__instance.toggle.graphic       != null) __instance.toggle.graphic.color       = dim;
            }
        }
    }

    /// <summary>
    /// Skips ForceUnlocked for locked ids so their lock object and non-interactable toggle stay in
    /// place.
    /// </summary>
    [HarmonyPatch(typeof(GamemodeSettingUnlockBypass), nameof(GamemodeSettingUnlockBypass.ForceUnlocked))]
    internal static class CustomModeSkipForceUnlockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(UI_GamemodeSetting inst)
            => !CustomModeRegistry.IsDisabled(inst?.gamemodeSetting?.id);
    }

    /// <summary>
    /// Keeps one hidden credit label per settings panel, which Show fills and reveals and Hide
    /// conceals.
    /// </summary>
    internal static class CustomModeCredit
    {
        private static readonly Dictionary<UI_GamemodeScreen_Panel, TextMeshProUGUI> _byPanel
            = new Dictionary<UI_GamemodeScreen_Panel, TextMeshProUGUI>();

        public static void EnsureForPanel(UI_GamemodeScreen_Panel panel)
        {
            if (panel == null) return;
            // The Unity null check means a destroyed label is created again.
            if (_byPanel.TryGetValue(panel, out var existing) && existing != null) return;
            var settingRoot = panel.settingRoot;
            if (settingRoot == null) return;
            var viewport = settingRoot.parent;
            // When the settings root sits under a viewport with this name, the label is attached
            // to that viewport's parent instead.
            if (viewport != null && viewport.name == "GalnoZo_SettingsScrollViewport") viewport = viewport.parent;
            var containerRT = viewport as RectTransform;
            if (containerRT == null) return;
            TMP_FontAsset font = null;
            // The font is borrowed from the first text found in the container, including inactive
            // ones. If none is found, the TextMeshPro default is kept.
            var existingLabel = containerRT.GetComponentInChildren<TextMeshProUGUI>(true);
            if (existingLabel != null) font = existingLabel.font;
            const string ObjectName = "GalnoZo_CustomModeCreditText";
            var go = new GameObject(ObjectName, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(containerRT, false);
            // Anchors form a strip across the container's bottom edge: 4 units above it, 22 high,
            // and 10 inset on each side, because sizeDelta.x of -20 is split evenly around the
            // centered pivot.
            rt.anchorMin        = new Vector2(0f, 0f);
            rt.anchorMax        = new Vector2(1f, 0f);
            rt.pivot            = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 4f);
            rt.sizeDelta        = new Vector2(-20f, 22f);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text          = "";
            label.fontSize      = 14f;
            label.alignment     = TextAlignmentOptions.Center;
            label.color         = new Color(0.72f, 0.72f, 0.72f, 0.95f);
            label.fontStyle     = FontStyles.Italic;
            label.raycastTarget = false;
            if (font != null) label.font = font;
            // Starts hidden. Show activates it only after EnsureForPanel has created it for that
            // panel.
            go.SetActive(false);
            _byPanel[panel] = label;
        }

        public static void Show(UI_GamemodeScreen_Panel panel, string text)
        {
            // Empty text is ignored rather than hiding the label, so callers must call Hide
            // themselves.
            if (panel == null || string.IsNullOrEmpty(text)) return;
            if (!_byPanel.TryGetValue(panel, out var label) || label == null) return;
            label.text = text;
            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }

        public static void Hide(UI_GamemodeScreen_Panel panel)
        {
            if (panel == null) return;
            if (!_byPanel.TryGetValue(panel, out var label) || label == null) return;
            if (label.gameObject.activeSelf) label.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns null for unknown ids, a null id, or a mode registered without credit text.
        /// </summary>
        public static string GetCreditFor(string modeId)
        {
            if (!CustomModeRegistry._modes.TryGetValue(modeId ?? "", out var m)) return null;
            return m.HoverCreditText;
        }
    }
}
