// =============================================================================
// TrinketAndBindingFramework.UnusedVanillaTrinketAutoRegistrar
//
// Registers vanilla gear that is carried but not actively used. Entries are
// pinned to the vanilla section and supply a single copy of their item.
// =============================================================================

using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework;

/// <summary>
/// Registers rows as single-copy trinkets pinned to the vanilla section. With _items empty, the
/// first call loops over nothing, leaves allResolved true, sets _done, and logs nothing, so every
/// later call returns at once.
/// </summary>
public static class UnusedVanillaTrinketAutoRegistrar
{
    private static bool _done;
    private struct UnusedDef
    {
        public string title;
        public string prefabName;
        /// <summary>
        /// Unlike the other registrars, a row has no color, so no title color or bucket is set.
        /// </summary>
        public string description;
    }

    // Currently empty.
    private static readonly UnusedDef[] _items = Array.Empty<UnusedDef>();

    internal static void TryRun()
    {
        if (_done) return;

        bool anyRegistered = false;
        bool allResolved = true;

        // Each row is handled independently. Missing prefabs clear allResolved and are retried on
        // the next call.
        foreach (var def in _items)
        {
            string id = "cici_unused_" + def.prefabName;
            if (TrinketRegistry._registry.ContainsKey(id)) { anyRegistered = true; continue; }

            Item_Object? io = null;
            try
            {
                var go = CL_AssetManager.GetAssetGameObject(def.prefabName);
                io = go != null ? go.GetComponent<Item_Object>() : null;
            }
            catch { /* asset not loaded yet */ }

            if (io == null)
            {
                Plugin.Log?.LogInfo($"[AutoUnused] '{def.prefabName}' not yet loaded — skipping");
                allResolved = false;
                continue;
            }

            anyRegistered = true;
            // Uses only the item's own sprite. No shared icon is consulted here.
            var sprite = io.itemData?.normalSprite;
            // The factory always returns a one-element list, so any stack count on the entry has
            // no effect. No perks or pouches are granted.
            TrinketRegistry.RegisterTrinket(
                id, def.title, def.description, flavorText: "",
                cost: 1, scoreMultiplierBonus: 0f, scoreBonus: 0, icon: sprite,
                itemsToGrantFactory: () => new System.Collections.Generic.List<Item_Object> { io },
                perksToGrantFactory: null, pouchesToGrant: 0);
            if (TrinketRegistry._registry.TryGetValue(id, out var entry))
            {
                // Only these three fields are set. Category, stack cap, and stack count are left
                // as the registry set them.
                entry.pinToVanilla = true;
                entry.isFrameworkRegistered = true;
                entry.isVanillaContent      = true;
            }
        }

        // Any unresolved row keeps _done false for a later retry.
        if (allResolved) _done = true;
        if (anyRegistered)
            Plugin.Log?.LogInfo($"[AutoUnused] Pass complete — allResolved={allResolved}");
    }
}
