// =============================================================================
// TrinketAndBindingFramework.MiscTrinketAutoRegistrar
//
// Runtime auto-registration for miscellaneous trinkets that don't fit the
// other category files: flares, roaches, tiered floppy disks, ammo,
// powercells and the radio. All are registered in the Other category.
// =============================================================================

using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework;

/// <summary>
/// Registers a mixed set of items as stackable cost-1 trinkets in the Other category, one row at a
/// time as their prefabs resolve. It also copies a tier number onto each entry.
/// </summary>
public static class MiscTrinketAutoRegistrar
{
    /// <summary>
    /// Set only after a pass in which no row failed to resolve.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Holds the title, the asset name used for lookup and id, a hex title color, a tier, and a
    /// description.
    /// </summary>
    private struct MiscDef
    {
        public string title;
        public string prefabName;
        public string color;
        public int    tier;   // 0 = no Tier badge, 1/2/3 = Tier badge
        public string description;
    }

    /// <summary>
    /// Only the three floppy disk rows have a nonzero tier. All other rows use 0.
    /// </summary>
    private static readonly MiscDef[] _items = new[]
    {
        new MiscDef { title = "Flare",            prefabName = "Item_Flaregun_Ammo",     color = LightGrey, tier = 0, description = "Start with flare(s)." },
        new MiscDef { title = "Gold Roach",       prefabName = "Denizen_Roach_Gold",     color = "#FFD700", tier = 0, description = "Start with gold roaches." },
        new MiscDef { title = "Platinum Roach",   prefabName = "Denizen_Roach_Platinum", color = "#C0C0C0", tier = 0, description = "Start with platinum roaches." },
        new MiscDef { title = "Ruby Roach",       prefabName = "Denizen_Roach_Flying_Ruby", color = "#ED4040", tier = 0, description = "Start with ruby roaches." },
        new MiscDef { title = "Tier 1 Floppy Disk", prefabName = "Item_Floppy_T1",        color = LightGrey, tier = 1, description = "Start with tier 1 floppy disks." },
        new MiscDef { title = "Tier 2 Floppy Disk", prefabName = "Item_Floppy_T2",        color = "#662E1C", tier = 2, description = "Start with tier 2 floppy disks." },
        new MiscDef { title = "Tier 3 Floppy Disk", prefabName = "Item_Floppy_T3",        color = "#493D06", tier = 3, description = "Start with tier 3 floppy disks." },
        new MiscDef { title = "10mm Ammo",        prefabName = "Item_10mm_Ammo",         color = "#8A7BFF", tier = 0, description = "Start with 10mm ammo for the handgun." },
        new MiscDef { title = "Powercell",        prefabName = "Item_Powercell",         color = "#8A7BFF", tier = 0, description = "Start with powercells." },
        new MiscDef { title = "Radio",            prefabName = "Item_Radio",             color = "#8A7BFF", tier = 0, description = "Start with a radio." },
    };

    private const string LightGrey = "#D3D3D3";

    // Stack cap applied to every entry registered here.
    private const int MaxStacks = 12;

    /// <summary>
    /// Follows the same per-row steps as the climbing and consumable registrars, and also writes
    /// the tier.
    /// </summary>
    internal static void TryRun()
    {
        if (_done) return;
        // Fetched once per pass. When non-null, it replaces each item's own normal sprite as the
        // icon.
        var contortionIcon = ContortionIconCache.Get();

        bool anyRegistered = false;
        bool allResolved = true;

        foreach (var def in _items)
        {
            string id = "cici_misc_" + def.prefabName;
            // An id already present counts toward anyRegistered without being registered again.
            if (TrinketRegistry._registry.ContainsKey(id)) { anyRegistered = true; continue; }

            Item_Object? io = null;
            try
            {
                var go = CL_AssetManager.GetAssetGameObject(def.prefabName);
                // GetComponent returns null when the GameObject has no Item_Object. That case is
                // handled the same as an asset that was not found.
                io = go != null ? go.GetComponent<Item_Object>() : null;
            }
            catch { /* asset not yet loaded */ }

            if (io == null)
            {
                Plugin.Log?.LogInfo($"[AutoMisc] '{def.prefabName}' not yet loaded — skipping");
                allResolved = false;
                // Skips only this row. The rest of the table is still processed in this pass.
                continue;
            }

            anyRegistered = true;
            var icon = contortionIcon ?? io.itemData?.normalSprite;
            TrinketRegistry.RegisterTrinket(
                id, def.title, def.description, flavorText: "",
                cost: 1, scoreMultiplierBonus: 0f, scoreBonus: 0, icon: icon,
                itemsToGrantFactory: () =>
                {
                    // The count is read from the registry when items are granted. stackCount 2
                    // gives the same io twice, while stackCount 0 or a missing entry gives one.
                    int n = TrinketRegistry._registry.TryGetValue(id, out var e)
                             ? Mathf.Max(1, e.stackCount) : 1;
                    var list = new System.Collections.Generic.List<Item_Object>(n);
                    for (int i = 0; i < n; i++) list.Add(io);
                    return list;
                });
            // The extra fields, including the tier, are written only if an entry exists under the
            // id.
            if (TrinketRegistry._registry.TryGetValue(id, out var entry))
            {
                entry.titleColor = def.color;
                entry.maxStacks = MaxStacks;
                entry.stackCount = 1;
                entry.category = TrinketRegistry.Category.Other;
                entry.bucket   = TrinketRegistry.BucketFromColor(def.color);
                // Copied unchanged from the row: 0 for most rows and 1 to 3 for the floppy disks.
                entry.tier     = def.tier;
                entry.isFrameworkRegistered = true;
                entry.isVanillaContent      = true;
            }
        }

        // _done stays false while any row is unresolved, so the next call walks the table again.
        if (allResolved) _done = true;
        if (anyRegistered)
            Plugin.Log?.LogInfo($"[AutoMisc] Pass complete — allResolved={allResolved}");
    }
}
