// =============================================================================
// TrinketAndBindingFramework.ClimbingItemTrinketAutoRegistrar
//
// Auto-registration for climbing tools: rebar variants, pitons, rope and
// bricks, including the bone and holiday variants.
//
// Note: prefab names don't follow a uniform pattern, so they are listed
// directly.
// =============================================================================

using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework;

/// <summary>
/// Unlike the artifact registrar, each climbing item is registered as soon as its own prefab
/// resolves. One pass can therefore register some rows and leave the rest for later calls, and no
/// mutex group is formed.
/// </summary>
public static class ClimbingItemTrinketAutoRegistrar
{
    /// <summary>
    /// Becomes true only after a pass in which every row was either already registered or resolved.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Holds the title, the asset name used for lookup and id, a hex title color, and a
    /// description. Flavor text is always empty.
    /// </summary>
    private struct ClimbingItemDef
    {
        public string title;
        public string prefabName;
        public string color;
        public string description;
    }

    /// <summary>
    /// LightGrey is a const, so these initializers can use it even though it is declared below the
    /// array.
    /// </summary>
    private static readonly ClimbingItemDef[] _items = new[]
    {
        new ClimbingItemDef { title = "Rope Rebar",      prefabName = "Item_RebarRope",       color = LightGrey, description = "Start with rope rebar." },
        new ClimbingItemDef { title = "Explosive Rebar", prefabName = "Item_Rebar_Explosive", color = LightGrey, description = "Start with explosive rebar." },
        new ClimbingItemDef { title = "Rope",            prefabName = "Item_Rope",            color = LightGrey, description = "Start with rope." },
        new ClimbingItemDef { title = "Auto Piton",      prefabName = "Item_AutoPiton",       color = LightGrey, description = "Start with auto pitons." },
        new ClimbingItemDef { title = "Brick",           prefabName = "Item_Rubble",          color = LightGrey, description = "Start with bricks." },
        new ClimbingItemDef { title = "Piton",           prefabName = "Item_Piton",           color = LightGrey, description = "Start with pitons." },
        new ClimbingItemDef { title = "Rebar",           prefabName = "Item_Rebar",           color = LightGrey, description = "Start with rebar." },
        new ClimbingItemDef { title = "Bone Rebar",      prefabName = "Item_Rebar_Bone",      color = "#8A7BFF", description = "Start with bone rebar. Replenishes." },
        new ClimbingItemDef { title = "Holiday Piton",   prefabName = "Item_Piton_Holiday",   color = "#8DDDF5", description = "Start with holiday pitons." },
        new ClimbingItemDef { title = "Holiday Rebar",   prefabName = "Item_Rebar_Holiday",   color = "#8DDDF5", description = "Start with holiday rebar." },
        new ClimbingItemDef { title = "Holiday Rope Rebar", prefabName = "Item_RebarRope_Holiday", color = "#8DDDF5", description = "Start with holiday rope rebar." },
    };

    private const string LightGrey = "#D3D3D3";

    // Stack cap applied to every entry registered here.
    private const int MaxStacks = 12;

    /// <summary>
    /// Each row is handled on its own. Ids already present are skipped, missing prefabs clear
    /// allResolved, and resolved items are registered as stackable grants.
    /// </summary>
    internal static void TryRun()
    {
        if (_done) return;
        // Fetched once per pass. When non-null, it overrides every item's own normal sprite.
        var contortionIcon = ContortionIconCache.Get();

        bool anyRegistered = false;
        bool allResolved = true;

        foreach (var def in _items)
        {
            string id = "cici_climb_" + def.prefabName;
            // Ids that already exist still count toward anyRegistered, so the summary is logged
            // even on a pass that added nothing new.
            if (TrinketRegistry._registry.ContainsKey(id)) { anyRegistered = true; continue; }

            Item_Object? io = null;
            try
            {
                var go = CL_AssetManager.GetAssetGameObject(def.prefabName);
                io = go != null ? go.GetComponent<Item_Object>() : null;
            }
            catch { /* asset not yet loaded */ }

            if (io == null)
            {
                Plugin.Log?.LogInfo($"[AutoClimb] '{def.prefabName}' not yet loaded — skipping");
                allResolved = false;
                // Uses continue rather than return, so the remaining rows are still tried in this
                // pass.
                continue;
            }

            anyRegistered = true;
            var icon = contortionIcon ?? io.itemData?.normalSprite;
            TrinketRegistry.RegisterTrinket(
                id, def.title, def.description, flavorText: "",
                cost: 1, scoreMultiplierBonus: 0f, scoreBonus: 0, icon: icon,
                itemsToGrantFactory: () =>
                {
                    // Read when items are granted, not at registration, so later changes to
                    // stackCount change the grant. With stackCount 3, the list holds the same io
                    // three times. A stackCount of 0 or below, or a missing entry, yields one
                    // copy.
                    int n = TrinketRegistry._registry.TryGetValue(id, out var e)
                             ? Mathf.Max(1, e.stackCount) : 1;
                    var list = new System.Collections.Generic.List<Item_Object>(n);
                    for (int i = 0; i < n; i++) list.Add(io);
                    return list;
                });
            // Each entry starts at one stack, and its count is capped at MaxStacks.
            if (TrinketRegistry._registry.TryGetValue(id, out var entry))
            {
                entry.titleColor = def.color;
                entry.maxStacks = MaxStacks;
                entry.stackCount = 1;
                entry.category = TrinketRegistry.Category.Other;
                entry.bucket   = TrinketRegistry.BucketFromColor(def.color);
                entry.isFrameworkRegistered = true;
                entry.isVanillaContent      = true;
            }
        }

        // Any unresolved row keeps _done false. The next call walks the whole table again, and
        // rows already registered are skipped by the ContainsKey check.
        if (allResolved) _done = true;
        if (anyRegistered)
            Plugin.Log?.LogInfo($"[AutoClimb] Pass complete — allResolved={allResolved}");
    }
}
