/*
 * Decides the value of the leaderboard core's disableLeaderboards flag and shows a red warning
 * label on the trinket picker when leaderboards would be off. Harmony postfixes drive it. Starting
 * a gamemode fresh checks the trinket names saved for that mode, and picker Initialize and
 * SelectTrinket check the live selection. Initialize, SelectTrinket and ReloadTrinkets also create
 * or refresh the label. Both checks apply the same rules in order: any active registered custom
 * mode that disables leaderboards; any selection at all in a gamemode outside the trinket-native
 * set; then vanilla disabling names, endless-only names and flagged registry entries.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrinketAndBindingFramework
{
    public static class LeaderboardGate
    {
        /// <summary>
        /// Cached accessor for the picker's currentGamemode field, read by GetPickerGamemode.
        /// </summary>
        private static readonly FieldInfoCache PickerCurrentGamemodeField =
            new FieldInfoCache(typeof(UI_TrinketPicker), "currentGamemode");

        /// <summary>
        /// Both arrays are matched as lowercase substrings of trinket names. Entries here disable
        /// leaderboards in every trinket-native gamemode; those in EndlessOnlyDisablingNames do so
        /// only when the gamemode is endless.
        /// </summary>
        private static readonly string[] VanillaDisablingNames = { "Trinket_Totem" };
        private static readonly string[] EndlessOnlyDisablingNames = { "Trinket_MassDamper" };

        // Gamemodes that process native trinkets: endless modes, "Campaign",
        // and any gamemode whose name contains "Chimney".
        public static bool IsTrinketNativeGamemode(M_Gamemode gm)
        {
            if (gm == null) return false;
            if (gm.isEndless) return true;
            string name = gm.gamemodeName ?? "";
            if (name == "Campaign") return true;
            if (name.IndexOf("Chimney", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Falls back to CL_GameManager.GetBaseGamemode when the field is unset or does not hold an
        /// M_Gamemode.
        /// </summary>
        private static M_Gamemode GetPickerGamemode(UI_TrinketPicker picker)
        {
            if (picker == null) return null;
            var raw = PickerCurrentGamemodeField.Get(picker);
            return raw as M_Gamemode ?? CL_GameManager.GetBaseGamemode();
        }

        private static bool IsEndless(M_Gamemode gm) => gm != null && gm.isEndless;

        /// <summary>
        /// The Matches helpers take a saved name that is already lowercased. The Is helpers
        /// lowercase a Trinket's object name themselves, so both paths compare in lowercase.
        /// </summary>
        private static bool MatchesEndlessOnlyDisabling(string savedNameLower)
        {
            if (string.IsNullOrEmpty(savedNameLower)) return false;
            foreach (var known in EndlessOnlyDisablingNames)
                if (savedNameLower.Contains(known.ToLowerInvariant())) return true;
            return false;
        }

        private static bool IsEndlessOnlyDisablingTrinket(Trinket t)
        {
            if (t == null || string.IsNullOrEmpty(t.name)) return false;
            string nameLower = t.name.ToLowerInvariant();
            foreach (var known in EndlessOnlyDisablingNames)
                if (nameLower.Contains(known.ToLowerInvariant())) return true;
            return false;
        }

        private static bool MatchesVanillaDisabling(string savedNameLower)
        {
            if (string.IsNullOrEmpty(savedNameLower)) return false;
            foreach (var known in VanillaDisablingNames)
                if (savedNameLower.Contains(known.ToLowerInvariant())) return true;
            return false;
        }

        private static bool IsVanillaDisablingTrinket(Trinket t)
        {
            if (t == null || string.IsNullOrEmpty(t.name)) return false;
            string nameLower = t.name.ToLowerInvariant();
            foreach (var known in VanillaDisablingNames)
                if (nameLower.Contains(known.ToLowerInvariant())) return true;
            return false;
        }

        /// <summary>
        /// These hold the last value Apply wrote and the last diagnostic line, and serve only to
        /// suppress repeated log lines. _lastApplied starts false, so the first false write is not
        /// logged.
        /// </summary>
        private static bool _lastApplied;
        private static string _lastDbg;

        /// <summary>
        /// True when any registered custom mode flagged DisablesLeaderboards is an active setting
        /// on the gamemode. If HasActiveSetting throws for one key, that key is skipped and the
        /// loop continues.
        /// </summary>
        private static bool AnyMutatorActiveOnGamemode(M_Gamemode gm)
        {
            if (gm == null) return false;
            foreach (var kv in CustomModeRegistry._modes)
            {
                if (!kv.Value.DisablesLeaderboards) continue;
                try
                {
                    if (gm.HasActiveSetting(kv.Key)) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Run-start check based on the selection saved under this gamemode's name. Returns false
        /// when the gamemode is null, when save data or the saved list is missing or empty, or when
        /// reading the list throws.
        /// </summary>
        public static bool ShouldDisableForGamemode(M_Gamemode gm)
        {
            if (gm == null) return false;
            if (AnyMutatorActiveOnGamemode(gm)) return true;

            List<string> saved;
            try { saved = StatManager.saveData?.GetGamemodeTrinkets(gm.GetGamemodeName(true)); }
            catch { return false; }
            if (saved == null || saved.Count == 0) return false;

            // Outside trinket-native gamemodes any non-empty saved selection
            // disables leaderboards.
            if (!IsTrinketNativeGamemode(gm))
            {
                foreach (string t in saved) if (!string.IsNullOrEmpty(t)) return true;
                return false;
            }

            // Saved names match by substring. For example, 'Trinket_Totem' lowercases to
            // 'trinket_totem' and contains the vanilla entry, so it returns true in any native
            // gamemode.
            bool isEndless = IsEndless(gm);
            foreach (string savedName in saved)
            {
                if (string.IsNullOrEmpty(savedName)) continue;
                string lower = savedName.ToLowerInvariant();
                if (MatchesVanillaDisabling(lower)) return true;
                if (isEndless && MatchesEndlessOnlyDisabling(lower)) return true;
                // Only registry entries with disablesLeaderboards set are checked. Empty idLower
                // or runtimeNameLower values are skipped, because an empty string would be
                // contained in every name.
                foreach (var kvp in TrinketRegistry._registry)
                {
                    var entry = kvp.Value;
                    if (!entry.disablesLeaderboards) continue;
                    if (!string.IsNullOrEmpty(entry.idLower) && lower.Contains(entry.idLower)) return true;
                    if (!string.IsNullOrEmpty(entry.runtimeNameLower) && lower.Contains(entry.runtimeNameLower)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Live check on the picker's current selection. It follows the same order as
        /// ShouldDisableForGamemode but matches Trinket objects and finds registry entries with
        /// FindEntryForTrinket. Every exit path logs its reason through DbgPicker.
        /// </summary>
        public static bool ShouldDisableForPicker(UI_TrinketPicker picker)
        {
            if (picker == null || picker.selectedTrinkets == null) return false;

            M_Gamemode gm = GetPickerGamemode(picker);
            if (AnyMutatorActiveOnGamemode(gm))
            {
                DbgPicker(gm, picker, "mutator-active", true);
                return true;
            }

            // Outside trinket-native gamemodes any selection disables
            // leaderboards.
            if (!IsTrinketNativeGamemode(gm))
            {
                // Null slots count toward this total, whereas the saved-name path skips empty
                // names.
                bool anyPick = picker.selectedTrinkets.Count > 0;
                DbgPicker(gm, picker, "non-native:any-selection", anyPick);
                return anyPick;
            }

            bool isEndless = IsEndless(gm);
            // The first disabling trinket decides the result. Each trinket is tested against
            // vanilla names, then endless-only names, then its registry entry.
            foreach (var t in picker.selectedTrinkets)
            {
                if (IsVanillaDisablingTrinket(t))
                {
                    DbgPicker(gm, picker, "vanilla-disabling:" + (t != null ? t.name : "?"), true);
                    return true;
                }
                if (isEndless && IsEndlessOnlyDisablingTrinket(t))
                {
                    DbgPicker(gm, picker, "endless-only:" + (t != null ? t.name : "?"), true);
                    return true;
                }
                var entry = TrinketRegistry.FindEntryForTrinket(t);
                if (entry != null && entry.disablesLeaderboards)
                {
                    DbgPicker(gm, picker, "entry-disabling:" + entry.id, true);
                    return true;
                }
            }
            DbgPicker(gm, picker, "no-disabling-selection", false);
            return false;
        }

        /// <summary>
        /// Builds one line with the gamemode name, native and endless flags, selected names, reason
        /// and result. It logs the line only when it differs from the previous one, so repeated
        /// identical checks log once. Any exception is swallowed.
        /// </summary>
        private static void DbgPicker(M_Gamemode gm, UI_TrinketPicker picker, string reason, bool result)
        {
            try
            {
                string gmName = gm != null ? (gm.gamemodeName ?? "<null-name>") : "<null-gm>";
                var names = new List<string>();
                if (picker != null && picker.selectedTrinkets != null)
                    foreach (var t in picker.selectedTrinkets)
                        names.Add(t != null ? t.name : "<null>");
                string line =
                    "gm=" + gmName
                    + " native=" + IsTrinketNativeGamemode(gm).ToString()
                    + " endless=" + (gm != null && gm.isEndless).ToString()
                    + " sel=[" + string.Join(",", names.ToArray()) + "]"
                    + " reason=" + reason
                    + " result=" + result.ToString();
                if (line != _lastDbg)
                {
                    _lastDbg = line;
                    Plugin.Log?.LogInfo("[LBDiag] " + line);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the flag on every call, even when unchanged, but logs only transitions. A failure
        /// is logged as a warning and not thrown.
        /// </summary>
        public static void Apply(bool disable)
        {
            try
            {
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = disable;
                if (disable != _lastApplied)
                {
                    _lastApplied = disable;
                    Plugin.Log?.LogInfo(
                        $"[LeaderboardGate] disableLeaderboards -> {disable}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[LeaderboardGate] apply failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// After a gamemode starts fresh, sets the flag from the selection saved for that mode.
    /// </summary>
    [HarmonyPatch(typeof(M_Gamemode), nameof(M_Gamemode.StartFreshGamemode))]
    public static class LeaderboardGateStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(M_Gamemode __instance)
        {
            LeaderboardGate.Apply(LeaderboardGate.ShouldDisableForGamemode(__instance));
        }
    }

    /// <summary>
    /// After each pick, updates the flag and then the label. Refresh evaluates
    /// ShouldDisableForPicker again for the label's visibility.
    /// </summary>
    [HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.SelectTrinket))]
    public static class LeaderboardGateSelectPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UI_TrinketPicker __instance)
        {
            LeaderboardGate.Apply(LeaderboardGate.ShouldDisableForPicker(__instance));
            LeaderboardWarning.Refresh(__instance);
        }
    }

    /// <summary>
    /// Ensure runs first so that Refresh finds a cached label.
    /// </summary>
    [HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.Initialize))]
    public static class LeaderboardGateInitPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UI_TrinketPicker __instance)
        {
            LeaderboardWarning.Ensure(__instance);
            LeaderboardGate.Apply(LeaderboardGate.ShouldDisableForPicker(__instance));
            LeaderboardWarning.Refresh(__instance);
        }
    }

    /// <summary>
    /// On reload only the label is updated; the flag keeps whatever value was last applied.
    /// </summary>
    [HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.ReloadTrinkets))]
    public static class LeaderboardGateReloadPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UI_TrinketPicker __instance)
        {
            LeaderboardWarning.Ensure(__instance);
            LeaderboardWarning.Refresh(__instance);
        }
    }

    /// <summary>
    /// Keeps one warning label per picker, created as a child of the picker's RectTransform and
    /// cached by picker instance.
    /// </summary>
    internal static class LeaderboardWarning
    {
        private const string ObjectName = "GalnoZo_LeaderboardWarning";
        private static readonly Dictionary<UI_TrinketPicker, TextMeshProUGUI> _byPicker =
            new Dictionary<UI_TrinketPicker, TextMeshProUGUI>();

        /// <summary>
        /// Does nothing when a live label is already cached. Otherwise it reuses a child with the
        /// label's name if one exists, or creates one hidden at top centre: 16 px left, 10 px down,
        /// 560 by 28 px, drawn last so it sits on top. It copies the picker's cost text font when
        /// available and caches the label only if it has a TextMeshProUGUI.
        /// </summary>
        public static void Ensure(UI_TrinketPicker picker)
        {
            if (picker == null) return;
            if (_byPicker.TryGetValue(picker, out var cached) && cached != null) return;

            RectTransform pickerRect = picker.transform as RectTransform;
            if (pickerRect == null) return;

            RectTransform label = pickerRect.Find(ObjectName) as RectTransform;
            TextMeshProUGUI text;

            if (label != null)
            {
                text = label.GetComponent<TextMeshProUGUI>();
            }
            else
            {
                var go = new GameObject(ObjectName, typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(pickerRect, false);
                rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(-16f, -10f);
                rt.sizeDelta = new Vector2(560f, 28f);

                text = go.AddComponent<TextMeshProUGUI>();
                text.text = "LEADERBOARDS DISABLED";
                text.fontSize = 22f;
                text.alignment = TextAlignmentOptions.Center;
                text.color = new Color(1f, 0.25f, 0.25f, 1f);
                text.fontStyle = FontStyles.Bold;
                // The label does not receive raycasts, so clicks pass through to controls under
                // it.
                text.raycastTarget = false;

                rt.SetAsLastSibling();
                go.SetActive(false);
            }

            if (text != null && picker.costText != null && picker.costText.font != null)
                text.font = picker.costText.font;

            if (text != null) _byPicker[picker] = text;
        }

        /// <summary>
        /// Creates the label on demand when it is uncached or destroyed, then shows it exactly when
        /// ShouldDisableForPicker is true. The active state is toggled only on a change.
        /// </summary>
        public static void Refresh(UI_TrinketPicker picker)
        {
            if (picker == null) return;
            if (!_byPicker.TryGetValue(picker, out var text) || text == null)
            {
                Ensure(picker);
                _byPicker.TryGetValue(picker, out text);
                if (text == null) return;
            }
            bool show = LeaderboardGate.ShouldDisableForPicker(picker);
            if (text.gameObject.activeSelf != show) text.gameObject.SetActive(show);
        }

        public static void RefreshAll()
        {
            // Snapshot picker list to avoid mutating a dictionary while iterating it.
            foreach (var picker in System.Linq.Enumerable.ToList(_byPicker.Keys))
                if (picker != null) Refresh(picker);
        }
    }
}
