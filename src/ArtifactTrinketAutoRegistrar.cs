// =============================================================================
// TrinketAndBindingFramework.ArtifactTrinketAutoRegistrar
//
// Auto-registration for the 10 artifacts (Glove, Remote, Spear, Timepiece,
// Translocator, Rapier, Cleaver, Barnacle Hook, Rho Stone, Lost Floppy).
//
// Registration waits until every artifact prefab is loaded, then registers
// all of them and places them in one mutually exclusive group.
// =============================================================================

using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework;

/// <summary>
/// Turns each row of _artifacts into a cost-1 trinket that grants that one artifact item, and
/// gathers all of their ids into one mutually exclusive group. TryRun can be called on any number
/// of later passes until _done becomes true.
/// </summary>
public static class ArtifactTrinketAutoRegistrar
{
    /// <summary>
    /// Set only at the very end of a complete pass. Until then, every TryRun call looks up every
    /// prefab again from the first row.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Name passed to RegisterMutexGroup along with the collected ids.
    /// </summary>
    private const string MutexGroup = "artifacts";
    /// <summary>
    /// One table row holds the display title, the asset name used for both lookup and id, a hex
    /// title color, a description, and flavor text passed straight through to the registry.
    /// </summary>
    private struct ArtifactDef
    {
        public string title;
        public string prefabName;
        public string color;
        public string description;
        public string flavor;
    }

    /// <summary>
    /// The id is built from prefabName, so each prefabName must be unique within this table.
    /// Otherwise two rows would share one id, and the second row would only add that id to the
    /// group again.
    /// </summary>
    private static readonly ArtifactDef[] _artifacts = new[]
    {
        new ArtifactDef { title = "Glove",                  prefabName = "Item_Artifact_EVAGlove",       color = "#6DFDFD", description = "Start with the EVA Glove artifact.", flavor = "" },
        new ArtifactDef { title = "Remote",                 prefabName = "Item_Artifact_Remote",         color = "#C0C0C0", description = "Start with the Remote artifact.", flavor = "" },
        new ArtifactDef { title = "Spear",                  prefabName = "Item_Artifact_Rebar_Return",   color = "#ED4040", description = "Start with the Returning Spear artifact.", flavor = "" },
        new ArtifactDef { title = "Timepiece",              prefabName = "Item_Artifact_Timepiece",     color = "#8EF6DD", description = "Start with the Timepiece artifact.", flavor = "" },
        new ArtifactDef { title = "Translocator",           prefabName = "Item_Artifact_Translocator",   color = "#ED4040", description = "Start with the Translocator artifact.", flavor = "" },
        new ArtifactDef { title = "Rapier",                 prefabName = "Item_Artifact_Rapier",        color = "#8A7BFF", description = "Start with the Rapier artifact.", flavor = "" },
        new ArtifactDef { title = "Cleaver",                prefabName = "Item_Cleaver",                color = "#8A7BFF", description = "Start with the Cleaver.", flavor = "" },
        new ArtifactDef { title = "Barnacle Hook",          prefabName = "Item_BarnacleHook",           color = "#8A7BFF", description = "Start with the Barnacle Hook.", flavor = "" },
        new ArtifactDef { title = "Rho Stone",              prefabName = "Item_RhoStone",                color = "#8A7BFF", description = "Start with the Rho Stone. Repels the Mass.", flavor = "" },
        new ArtifactDef { title = "Lost Floppy",            prefabName = "Item_Floppy_Lost",             color = "#8A7BFF", description = "Start with the lost floppy disk.", flavor = "" },
    };

    /// <summary>
    /// Works in two phases: resolve every Item_Object first, then register them. A single failed
    /// lookup ends the call before anything is registered, so the mutex group is only ever built
    /// from the full set of rows.
    /// </summary>
    internal static void TryRun()
    {
        if (_done) return;

        // Resolve assets via CL_AssetManager.
        var resolved = new List<(ArtifactDef def, Item_Object io)>();
        // For example, if the seventh prefab is missing, the six already resolved are thrown away,
        // and the next call starts again at the Glove.
        foreach (var def in _artifacts)
        {
            Item_Object? io = null;
            // A lookup that throws is handled the same as one that returns null or a GameObject
            // with no Item_Object component.
            try
            {
                var go = CL_AssetManager.GetAssetGameObject(def.prefabName);
                io = go != null ? go.GetComponent<Item_Object>() : null;
            }
            catch { /* asset not yet loaded */ }
            if (io == null)
            {
                Plugin.Log?.LogInfo($"[AutoArtifacts] '{def.prefabName}' not yet loaded — deferring");
                // Leaves _done false so that a later call retries the whole table.
                return; // retry on a later pass
            }
            resolved.Add((def, io));
        }

        // Fetched once for all rows. When non-null, it is used as the icon in place of each item's
        // own normal sprite.
        var icon = ContortionIconCache.Get();
        var idList = new List<string>();

        foreach (var (def, io) in resolved)
        {
            var id = "cici_artifact_" + def.prefabName;
            // An id already in the registry is not registered a second time. It is still added to
            // idList, so the group names every artifact.
            if (TrinketRegistry._registry.ContainsKey(id))
            {
                idList.Add(id);
                continue;
            }

            // The factory closes over the resolved io and builds a new one-element list on each
            // call. An artifact therefore always grants exactly one item, whatever stackCount the
            // entry holds.
            TrinketRegistry.RegisterTrinket(
                id, def.title, def.description, flavorText: def.flavor,
                cost: 1, scoreMultiplierBonus: 0f, scoreBonus: 0,
                icon: icon ?? io.itemData?.normalSprite,
                itemsToGrantFactory: () => new System.Collections.Generic.List<Item_Object> { io });
            // The extra fields are written only if an entry can be found under the id. If none is
            // found, the id still joins the group.
            if (TrinketRegistry._registry.TryGetValue(id, out var entry))
            {
                entry.titleColor = def.color;
                entry.category = TrinketRegistry.Category.Artifact;
                // The bucket is computed from the same hex string used for the title color.
                entry.bucket   = TrinketRegistry.BucketFromColor(def.color);
                entry.isFrameworkRegistered = true;
                entry.isVanillaContent      = true;
            }
            idList.Add(id);
        }

        // Register the artifacts as one mutually exclusive group.
        TrinketRegistry.RegisterMutexGroup(MutexGroup, idList.ToArray());

        // Set only after RegisterMutexGroup returns. If that call throws, the next pass repeats
        // the work, and ids already registered take the ContainsKey branch.
        _done = true;
        Plugin.Log?.LogInfo($"[AutoArtifacts] Registered {idList.Count} artifact trinkets in mutex group '{MutexGroup}'");
    }
}
