/*
 * When the asset manager finds no trinket for an id, falls back to registry runtimes. The id,
 * lower-cased, is first matched exactly against each entry's runtimeNameLower, then as a substring
 * of it. E.g. "foo" finds a runtime named "trinket_foo" only if no name equals "foo"; the first
 * match in registry order wins.
 */
using HarmonyLib;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(CL_AssetManager), nameof(CL_AssetManager.GetTrinketAsset))]
    public static class TrinketAssetLookupPatch
    {
        [HarmonyPostfix]
        public static void Postfix(string id, ref Trinket __result)
        {
            if (__result != null) return;
            if (string.IsNullOrEmpty(id)) return;
            string needle = id.ToLowerInvariant();
            foreach (var kvp in TrinketRegistry._registry)
            {
                var e = kvp.Value;
                if (e.runtime == null) continue;
                if (e.runtimeNameLower == needle) { __result = e.runtime; return; }
            }
            foreach (var kvp in TrinketRegistry._registry)
            {
                var e = kvp.Value;
                if (e.runtime == null) continue;
                if (e.runtimeNameLower != null && e.runtimeNameLower.Contains(needle)) { __result = e.runtime; return; }
            }
        }
    }
}
