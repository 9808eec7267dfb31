/*
 * Just before a registered trinket activates, rebuilds its item and perk grant lists from the
 * entry's factories, so each activation starts from fresh lists. A factory that returns null
 * yields an empty list. One that throws is logged and leaves the previous list in place. Trinkets
 * without an entry or a built runtime are untouched.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(Trinket), nameof(Trinket.Activate))]
    public static class StackableActivateRebuildPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Trinket __instance)
        {
            if (__instance == null) return;
            var entry = TrinketRegistry.FindEntryForTrinket(__instance);
            if (entry == null || entry.runtime == null) return;

            if (entry.itemsToGrantFactory != null)
            {
                try { entry.runtime.itemsToGrant = entry.itemsToGrantFactory() ?? new List<Item_Object>(); }
                catch (System.Exception ex) { Plugin.Log?.LogWarning("[ActivateRebuild] " + entry.id + " items: " + ex.Message); }
            }
            if (entry.perksToGrantFactory != null)
            {
                try { entry.runtime.perksToGrant = entry.perksToGrantFactory() ?? new List<Perk>(); }
                catch (System.Exception ex) { Plugin.Log?.LogWarning("[ActivateRebuild] " + entry.id + " perks: " + ex.Message); }
            }
        }
    }
}
