// =============================================================================
// TrinketAndBindingFramework.ItemTrinketAutoRegistrar
//
// Auto-registration for the game's tools: flare gun, handgun, cryogun and the
// entity scanner, the tool prefabs that no other registrar lists.
// =============================================================================

using UnityEngine;

namespace TrinketAndBindingFramework;

/// <summary>
/// Registers each listed tool as a stackable trinket in the Tool category once its prefab resolves,
/// with the same retry, icon, stacking and flags as the climbing registrar.
/// </summary>
public static class ItemTrinketAutoRegistrar
{
    private static bool _done;
    private struct ToolDef
    {
        public string title;
        public string prefabName;
        public string color;
        public string description;
    }

    private static readonly ToolDef[] _items = new[]
    {
        new ToolDef { title = "Flare Gun",      prefabName = "Item_Flaregun",      color = "#D3D3D3", description = "Start with a flare gun." },
        // Coloured like its 10mm ammo.
        new ToolDef { title = "Handgun",        prefabName = "Item_Handgun",       color = "#8A7BFF", description = "Start with a handgun." },
        // A cold kind, coloured like the holiday climbing items.
        new ToolDef { title = "Cryogun",        prefabName = "Item_Cryogun",       color = "#8DDDF5", description = "Start with a cryogun." },
        new ToolDef { title = "Entity Scanner", prefabName = "Item_EntityScanner", color = "#D3D3D3", description = "Start with an entity scanner." },
    };

    private const int MaxStacks = 12;

    internal static void TryRun()
    {
        if (_done) return;
        var contortionIcon = ContortionIconCache.Get();

        bool anyRegistered = false;
        bool allResolved = true;

        foreach (var def in _items)
        {
            string id = "cici_tool_" + def.prefabName;
            if (TrinketRegistry._registry.ContainsKey(id)) { anyRegistered = true; continue; }

            Item_Object io = null;
            try
            {
                var go = CL_AssetManager.GetAssetGameObject(def.prefabName);
                io = go != null ? go.GetComponent<Item_Object>() : null;
            }
            catch { /* asset not yet loaded */ }

            if (io == null)
            {
                Plugin.Log?.LogInfo($"[AutoTool] '{def.prefabName}' not yet loaded — skipping");
                allResolved = false;
                continue;
            }

            anyRegistered = true;
            var icon = contortionIcon ?? io.itemData?.normalSprite;
            TrinketRegistry.RegisterTrinket(
                id, def.title, def.description, flavorText: "",
                cost: 1, scoreMultiplierBonus: 0f, scoreBonus: 0, icon: icon,
                itemsToGrantFactory: () =>
                {
                    // max(1, stackCount) references to the one Item_Object, read at grant time.
                    int n = TrinketRegistry._registry.TryGetValue(id, out var e)
                             ? Mathf.Max(1, e.stackCount) : 1;
                    var list = new System.Collections.Generic.List<Item_Object>(n);
                    for (int i = 0; i < n; i++) list.Add(io);
                    return list;
                });
            if (TrinketRegistry._registry.TryGetValue(id, out var entry))
            {
                entry.titleColor = def.color;
                entry.maxStacks = MaxStacks;
                entry.stackCount = 1;
                entry.category = TrinketRegistry.Category.Tool;
                entry.bucket   = TrinketRegistry.BucketFromColor(def.color);
                entry.isFrameworkRegistered = true;
                entry.isVanillaContent      = true;
            }
        }

        if (allResolved) _done = true;
        if (anyRegistered)
            Plugin.Log?.LogInfo($"[AutoTool] Pass complete — allResolved={allResolved}");
    }
}
