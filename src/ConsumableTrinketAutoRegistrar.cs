// =============================================================================
// TrinketAndBindingFramework.ConsumableTrinketAutoRegistrar
//
// Runtime auto-registration for consumables (food, drinks, healing items,
// disposable tools).
//
// Pattern:
//   For each hand-authored prefab record, resolve the Item_Object via
//   CL_AssetManager, capture it in a lambda, and supply one copy per
//   stack when queried.
//
// Dedupe prefix: "cici_consumable_<prefab>".
// =============================================================================

using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework;

/// <summary>
/// Registers consumables one row at a time as their prefabs resolve. Each becomes a cost-1 trinket
/// in the Consumable category that can stack up to MaxStacks copies of its item.
/// </summary>
public static class ConsumableTrinketAutoRegistrar
{
    /// <summary>
    /// Stays false while any row has failed to resolve, so TryRun keeps revisiting the table on
    /// later calls.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Holds the title, the asset name used for lookup and id, a hex title color, and a
    /// description. Flavor text is always passed as empty.
    /// </summary>
    private struct ConsumableDef
    {
        public string title;
        public string prefabName;
        public string color;
        public string description;
    }

    /// <summary>
    /// Two rows name Denizen_ prefabs rather than Item_ ones. The lookup treats them the same and
    /// only requires an Item_Object component on the GameObject. Each prefabName must be unique
    /// because it forms the id.
    /// </summary>
    private static readonly ConsumableDef[] _items = new[]
    {
        new ConsumableDef { title = "Blink Eye",             prefabName = "Item_BlinkEye",              color = "#ED4040", description = "Start with Blink Eye(s)." },
        new ConsumableDef { title = "Canned Food",           prefabName = "Item_Beans",                color = LightGrey, description = "Start with canned food." },
        new ConsumableDef { title = "Delta-0052",            prefabName = "Item_Beans_Periphery",       color = "#8EF6DD", description = "Start with Delta-0052." },
        new ConsumableDef { title = "Food Bar",              prefabName = "Item_Food_Bar",             color = LightGrey, description = "Start with food bars." },
        new ConsumableDef { title = "Grub",                  prefabName = "Denizen_SlugGrub",          color = LightGrey, description = "Start with grubs." },
        new ConsumableDef { title = "Injector",              prefabName = "Item_Injector",             color = LightGrey, description = "Start with injectors." },
        new ConsumableDef { title = "Inoculator",            prefabName = "Item_Inoculator",           color = "#18420F", description = "Start with inoculators." },
        new ConsumableDef { title = "Lemon Roach",           prefabName = "Denizen_Roach_Lemon",       color = "#FDED56", description = "Start with lemon roaches." },
        new ConsumableDef { title = "Milk",                  prefabName = "Item_Milk",                 color = "#8DDDF5", description = "Start with milk cartons." },
        new ConsumableDef { title = "Pills",                 prefabName = "Item_Pillbottle",          color = LightGrey, description = "Start with pill bottles." },
        new ConsumableDef { title = "Hot Cocoa",             prefabName = "Item_Cocoa_Full",          color = "#8DDDF5", description = "Start with hot cocoa." },
        new ConsumableDef { title = "Cookie",                prefabName = "Item_Food_Cookie",          color = "#8DDDF5", description = "Start with cookies." },
        new ConsumableDef { title = "Candy Cauldron",        prefabName = "Item_CandyCauldron",       color = "#FFD454", description = "Start with candy cauldrons." },
        new ConsumableDef { title = "Bandage",               prefabName = "Item_Bandage",              color = "#8A7BFF", description = "Start with bandages. Treats injuries." },
        new ConsumableDef { title = "Fruit",                 prefabName = "Item_Food_Fruit",          color = "#8A7BFF", description = "Start with fruit." },
        new ConsumableDef { title = "Meat",                  prefabName = "Item_Food_Meat",           color = "#8A7BFF", description = "Start with meat." },
        new ConsumableDef { title = "Wine",                  prefabName = "Item_Wine",                 color = "#8A7BFF", description = "Start with wine." },
        new ConsumableDef { title = "Rho Milk",               prefabName = "Item_Milk_Rho",             color = "#8A7BFF", description = "Start with Rho milk." },
    };

    private const string LightGrey = "#D3D3D3";

    // Stack cap applied to every entry registered here.
    private const int MaxStacks = 12;

    /// <summary>
    /// Lookup, skip, and registration follow the same steps as the climbing registrar. Only the id
    /// prefix, log tag, category, and row table differ.
    /// </summary>
    internal static void TryRun()
    {
        if (_done) return;
        // Fetched once per pass. When it is non-null, every entry registered in this pass uses it
        // instead of the item's own sprite.
        var contortionIcon = ContortionIconCache.Get();

        bool anyRegistered = false;
        bool allResolved = true;

        foreach (var def in _items)
        {
            // The prefix keeps these ids apart from the climbing and misc registrars, even for a
            // prefab name that might appear in more than one table.
            string id = "cici_consumable_" + def.prefabName;
            // A row registered on an earlier pass is skipped without a new lookup, but it still
            // counts toward the summary log.
            if (TrinketRegistry._registry.ContainsKey(id)) { anyRegistered = true; continue; }

            Item_Object? io = null;
            // A throw from the lookup is handled the same as a null result or a GameObject with no
            // Item_Object.
            try
            {
                var go = CL_AssetManager.GetAssetGameObject(def.prefabName);
                io = go != null ? go.GetComponent<Item_Object>() : null;
            }
            catch { /* asset not yet loaded */ }

            if (io == null)
            {
                Plugin.Log?.LogInfo($"[AutoConsumables] '{def.prefabName}' not yet loaded — skipping");
                allResolved = false;
                // Leaves the row for a later call while still trying the rows after it.
                continue;
            }

            anyRegistered = true;
            // If both the shared icon and the item's sprite are null, the icon is null.
            var icon = contortionIcon ?? io.itemData?.normalSprite;
            TrinketRegistry.RegisterTrinket(
                id, def.title, def.description, flavorText: "",
                cost: 1, scoreMultiplierBonus: 0f, scoreBonus: 0, icon: icon,
                itemsToGrantFactory: () =>
                {
                    // The count comes from the live registry entry on each grant, so stackCount 5
                    // yields five references to the same io. stackCount 0 or below, or a missing
                    // entry, still yields one.
                    int n = TrinketRegistry._registry.TryGetValue(id, out var e)
                             ? Mathf.Max(1, e.stackCount) : 1;
                    var list = new System.Collections.Generic.List<Item_Object>(n);
                    for (int i = 0; i < n; i++) list.Add(io);
                    return list;
                });
            // Runs right after RegisterTrinket. These fields are set only if the entry can be
            // found under the id.
            if (TrinketRegistry._registry.TryGetValue(id, out var entry))
            {
                entry.titleColor = def.color;
                entry.maxStacks = MaxStacks;
                // Starts at one stack. Whatever changes stackCount later determines how many
                // copies the factory returns.
                entry.stackCount = 1;
                entry.category = TrinketRegistry.Category.Consumable;
                entry.bucket   = TrinketRegistry.BucketFromColor(def.color);
                entry.isFrameworkRegistered = true;
                entry.isVanillaContent      = true;
            }
        }

        // With even one unresolved row, _done stays false, and the next call repeats the table,
        // skipping registered ids.
        if (allResolved) _done = true;
        if (anyRegistered)
            Plugin.Log?.LogInfo($"[AutoConsumables] Pass complete — allResolved={allResolved}");
    }
}
