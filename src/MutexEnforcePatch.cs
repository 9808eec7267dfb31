/*
 * Before a trinket is selected in the picker, removes already-selected trinkets that conflict with
 * it under the registry's mutual-exclusion rules. Hub rules come first, for every hub the new pick
 * matches. Then comes the first exclusion group containing the pick's registry id. Re-selecting a
 * trinket that is already selected, or running with no rules, changes nothing.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.SelectTrinket))]
    public static class MutexEnforcePatch
    {
        private static bool TrinketMatches(Trinket t, string id)
        {
            if (t == null || string.IsNullOrEmpty(id)) return false;
            // A trinket matches an id through its registry entry's id. Failing that, it matches
            // when its asset name contains the id ignoring case, so trinkets with no entry can
            // take part; e.g. id "totem" matches an asset named "Trinket_Totem".
            var entry = TrinketRegistry.FindEntryForTrinket(t);
            if (entry != null && entry.id == id) return true;
            string n = t.name;
            return !string.IsNullOrEmpty(n) && n.IndexOf(id, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsAnySpoke(Trinket t, List<string> spokes)
        {
            foreach (var s in spokes)
                if (TrinketMatches(t, s)) return true;
            return false;
        }

        [HarmonyPrefix]
        public static void Prefix(UI_TrinketPicker __instance, Trinket t)
        {
            if (__instance == null || __instance.selectedTrinkets == null || t == null) return;
            if (TrinketRegistry._mutexGroups.Count == 0 && TrinketRegistry._mutexHubs.Count == 0) return;
            if (__instance.selectedTrinkets.Contains(t)) return;

            // Hub-and-spoke: new pick is the hub → evict all spokes.
            // Hub already selected and a spoke is being added → evict the hub.
            foreach (var hub in TrinketRegistry._mutexHubs)
            {
                // If the new pick is the hub, every selected spoke is evicted; if it is a spoke,
                // the selected hub is evicted.
                bool newIsHub = TrinketMatches(t, hub.Key);
                bool newIsSpoke = false;
                if (!newIsHub)
                {
                    foreach (var s in hub.Value)
                        if (TrinketMatches(t, s)) { newIsSpoke = true; break; }
                }
                if (!newIsHub && !newIsSpoke) continue;

                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = __instance.selectedTrinkets.Count - 1; i >= 0; i--)
                {
                    var other = __instance.selectedTrinkets[i];
                    if (other == null) continue;
                    if (newIsHub ? IsAnySpoke(other, hub.Value) : TrinketMatches(other, hub.Key))
                        __instance.selectedTrinkets.RemoveAt(i);
                }
            }

            var entry = TrinketRegistry.FindEntryForTrinket(t);
            if (entry == null) return;
            List<string> groupIds = null;
            foreach (var g in TrinketRegistry._mutexGroups)
            {
                if (g.Value.Contains(entry.id)) { groupIds = g.Value; break; }
            }
            if (groupIds == null) return;
            // Every selected trinket whose registry id is in the group is removed; only trinkets
            // with a registry entry can match in this step.
            for (int i = __instance.selectedTrinkets.Count - 1; i >= 0; i--)
            {
                var other = __instance.selectedTrinkets[i];
                var e = TrinketRegistry.FindEntryForTrinket(other);
                if (e != null && groupIds.Contains(e.id))
                    __instance.selectedTrinkets.RemoveAt(i);
            }
        }
    }
}
