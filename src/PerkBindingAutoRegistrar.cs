/*
 * Turns every loaded base-game Perk asset into a picker entry in TrinketRegistry, once per run of
 * the program. TryRun scans the loaded perks and skips unusable ones and keys that are already
 * registered. It looks up each trimmed title in a case-insensitive classification table, built
 * once at class initialisation, then registers the perk as a trinket or a binding under
 * "galnozo_perk_" plus its id. After that it edits the stored registry entry for colour, category,
 * bucket and origin flags. It finishes by registering the two employee keys as a mutex group and
 * setting _done, so later calls do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Register every base-game <see cref="Perk"/> ScriptableObject as a trinket
    /// or binding, so they appear in the in-run picker alongside our custom content.
    ///
    /// Classification lives in <see cref="_byTitle"/>: whether a perk is a trinket
    /// or a binding, its title colour, and whether it belongs to the Nest bucket.
    /// Unclassified perks default to bindings.
    /// Dev/debug perks (id "Perk_Dev_*") are excluded.
    ///
    /// The two employee perks are registered as a mutex group.
    /// </summary>
    public static class PerkBindingAutoRegistrar
    {
        /// <summary>
        /// Set only at the end of a completed pass. When no perks are loaded yet, TryRun returns
        /// before setting it, so a later call retries the whole scan.
        /// </summary>
        private static bool _done;
        private const string LightGrey = "#D3D3D3";

        // ── classification table ─────────────────────────
        // Keys are perk titles, matched case-insensitively after trimming.

        private struct Classification
        {
            /// <summary>
            /// Picks RegisterTrinket when true and RegisterBinding when false; unclassified perks
            /// keep false.
            /// </summary>
            public bool isTrinket;
            /// <summary>
            /// Copied into the registry entry's titleColor and, for non-nest entries, handed to
            /// BucketFromColor. It stays null for unclassified perks.
            /// </summary>
            public string color;
            /// <summary>
            /// When true, the bucket is forced to Nest and the colour plays no part in the bucket.
            /// </summary>
            public bool nest;
        }

        /// <summary>
        /// Runs once through the static initialiser of _byTitle. Titles that differ only in case
        /// share one key, so "BulletProof" and "Bulletproof" end up as a single entry.
        /// </summary>
        private static Dictionary<string, Classification> BuildClassificationTable()
        {
            // The case-insensitive comparer is what lets TryRun match titles regardless of
            // capitalisation; trimming is done by the caller, not here.
            var d = new Dictionary<string, Classification>(
                StringComparer.OrdinalIgnoreCase);

            Add(d, "Adoption Day",        isTrinket: true,  "#E77BAA");
            Add(d, "Peripheral Binding",  isTrinket: true,  "#4BC6A6");
            Add(d, "Teleporter Malfunction", isTrinket: true, "#E77BAA");
            Add(d, "Physics Graduate",    isTrinket: true,  "#E77BAA");
            Add(d, "Disk Jockey",         isTrinket: true,  LightGrey);
            Add(d, "Piton Enthusiast",    isTrinket: true,  "#E77BAA");
            Add(d, "Pulse Blader",        isTrinket: true,  "#E77BAA");
            Add(d, "Pulse Bladder",       isTrinket: true,  "#E77BAA");
            Add(d, "Slow and Steady",     isTrinket: true,  "#E77BAA");
            Add(d, "Bad Parent",          isTrinket: true,  "#E77BAA");
            Add(d, "BulletProof",         isTrinket: true,  "#E77BAA");
            Add(d, "Bulletproof",         isTrinket: true,  "#E77BAA");
            Add(d, "Metabolic Overdrive", isTrinket: true,  "#E77BAA");
            Add(d, "Regular Painkillers", isTrinket: true,  "#E77BAA");
            Add(d, "Friend Upstairs",     isTrinket: true,  "#E77BAA");
            Add(d, "Friends Upstairs",    isTrinket: true,  "#E77BAA");
            Add(d, "Hang Tight",          isTrinket: true,  "#E77BAA");
            Add(d, "Martial Patch",       isTrinket: true,  "#E77BAA");

            Add(d, "Unstoppable Conviction", isTrinket: true,  "#F5E2AA");
            Add(d, "Profit Motive",       isTrinket: true,  "#F5E2AA");
            Add(d, "Rabbit DNA",          isTrinket: true,  "#F5E2AA");
            Add(d, "System Reorganization", isTrinket: true,  "#F5E2AA");
            Add(d, "Metabolic Stasis",    isTrinket: true,  "#F5E2AA");
            Add(d, "Muscle Relaxants",    isTrinket: true,  "#F5E2AA");
            Add(d, "Pheromone Glands",    isTrinket: true,  "#F5E2AA");
            Add(d, "Elastic Limbs",       isTrinket: true,  "#F5E2AA");
            Add(d, "Heavy Strike",        isTrinket: true,  LightGrey);
            Add(d, "Ligament Restructure", isTrinket: true,  "#F5E2AA");
            Add(d, "Autotomous Skeleton", isTrinket: true,  "#F5E2AA");  // raw game title typo (Autotomous)
            Add(d, "Autonomous Skeleton", isTrinket: true,  "#F5E2AA");  // alias spelling, in case a future build aligns
            Add(d, "Consumptive Reflex",  isTrinket: true,  "#F5E2AA");
            Add(d, "Pulse Organ",         isTrinket: true,  "#EBC452");
            Add(d, "Tissue Restoratives", isTrinket: true,  LightGrey);
            Add(d, "Velocity Augments",   isTrinket: true,  LightGrey);
            Add(d, "Anomalous Bonds",     isTrinket: true,  LightGrey);
            Add(d, "Regenerative Pads",   isTrinket: true,  LightGrey);
            Add(d, "Somatic Painkillers", isTrinket: true,  LightGrey);
            Add(d, "Steadied Stance",     isTrinket: true,  LightGrey);
            Add(d, "Back Strengtheners",  isTrinket: true,  LightGrey);
            Add(d, "Latissimus Optimization", isTrinket: true,  LightGrey);
            Add(d, "Portable Bank",       isTrinket: true,  LightGrey);
            Add(d, "Adrenaline Pumps",    isTrinket: true,  LightGrey);
            Add(d, "Armored Plating",     isTrinket: true,  LightGrey);

            // Status-driven trinkets, coloured per status.
            Add(d, "Insulated Organs",    isTrinket: true,  "#8DDDF5");
            Add(d, "Nice List",           isTrinket: true,  "#8DDDF5");
            Add(d, "Cryogenic Touch",     isTrinket: true,  "#8DDDF5");
            Add(d, "Fetal Heating",       isTrinket: true,  "#8DDDF5");
            Add(d, "Freezing Catabolism", isTrinket: true,  "#8DDDF5");
            Add(d, "Judgement",           isTrinket: true,  "#C60000");
            Add(d, "Needles",             isTrinket: true,  "#C60000");
            Add(d, "Terror",              isTrinket: true,  "#C60000");
            Add(d, "Overwhelmed",         isTrinket: true,  "#C60000");
            Add(d, "Paranoia",            isTrinket: true,  "#C60000");

            // Infected is the only entry in this group with isTrinket false, so it registers as a
            // binding despite sitting among the status entries.
            Add(d, "Infected",            isTrinket: false, "#18420F");

            // Trinkets flagged nest:true go into the Nest bucket.
            Add(d, "Ammo Spiracles",      isTrinket: true,  LightGrey, nest: true);
            Add(d, "Deep Pockets",        isTrinket: true,  LightGrey, nest: true);
            Add(d, "Adhesive Perspiration", isTrinket: true, "#F5E2AA", nest: true);
            Add(d, "Carnal Bloodlust",    isTrinket: true,  "#F5E2AA", nest: true);
            Add(d, "Metacarpal Refinement", isTrinket: true, "#F5E2AA", nest: true);
            Add(d, "Motherly Instinct",   isTrinket: true,  "#F5E2AA", nest: true);
            Add(d, "Strange Disk",        isTrinket: true,  "#8EF6DD", nest: true);

            // These two titles are ordinary trinket entries here. Their exclusivity comes from the
            // mutex registration in TryRun, which works on perk-id keys, not on these titles.
            Add(d, "Employee Motivator",  isTrinket: true,  "#E77BAA");
            Add(d, "Employee Retention",  isTrinket: true,  "#E77BAA");
            Add(d, "Only Climbing",       isTrinket: true,  "#E77BAA");
            Add(d, "Conditioned Polyphagia", isTrinket: true, "#E77BAA");
            Add(d, "Funniest Timeline",   isTrinket: true,  "#E77BAA");

            // Injuries — registered as bindings.
            Add(d, "Bleeding",            isTrinket: false, "#C60000");
            Add(d, "Burned",              isTrinket: false, "#C60000");
            Add(d, "Broken Arm (Left)",   isTrinket: false, "#C60000");
            Add(d, "Broken Arm (Right)",  isTrinket: false, "#C60000");
            Add(d, "Shattered Arm (Left)", isTrinket: false, "#C60000");
            Add(d, "Shattered Arm (Right)", isTrinket: false, "#C60000");
            Add(d, "Broken Leg",          isTrinket: false, "#C60000");
            Add(d, "Fractured Legs",      isTrinket: false, "#C60000");

            return d;
        }

        /// <summary>
        /// nest defaults to false, so only the entries that pass nest: true go to the Nest bucket.
        /// </summary>
        private static void Add(Dictionary<string, Classification> d,
                                string title, bool isTrinket, string color,
                                bool nest = false)
        {
            // Assigns through the indexer rather than Dictionary.Add, so a repeated or
            // case-variant title overwrites the earlier entry instead of throwing. The last Add
            // for a key wins.
            d[title] = new Classification { isTrinket = isTrinket, color = color, nest = nest };
        }

        /// <summary>
        /// Filled before any member of the class is used, so TryRun can read it without a null
        /// check.
        /// </summary>
        private static readonly Dictionary<string, Classification> _byTitle = BuildClassificationTable();

        // ── main entry ───────────────────────────────────

        internal static void TryRun()
        {
            // Makes TryRun idempotent once a full pass has finished.
            if (_done) return;

            // FindObjectsOfTypeAll also returns assets that are loaded but not placed in a scene.
            // An empty result means the perks are not loaded yet, and the early return leaves
            // _done false.
            var perks = Resources.FindObjectsOfTypeAll<Perk>();
            if (perks == null || perks.Length == 0) return;

            int trinkets = 0, bindings = 0;
            foreach (var perk in perks)
            {
                // Uses Unity's overloaded null check, which also skips destroyed objects.
                if (perk == null) continue;
                // DevAction and Class perks are never offered in the picker.
                if (perk.perkType == Perk.PerkType.DevAction ||
                    perk.perkType == Perk.PerkType.Class)    continue;
                // The registry key is built from the id, so a perk without one cannot be keyed and
                // is skipped.
                if (string.IsNullOrEmpty(perk.id)) continue;
                if (perk.id.StartsWith("Perk_Dev_")) continue;
                // This key format must match the mutex ids below. For example, id
                // "Perk_U_T1_EmployeeMotivator" gives "galnozo_perk_Perk_U_T1_EmployeeMotivator".
                string key = "galnozo_perk_" + perk.id;

                // Keep any entry already registered under this key.
                if (TrinketRegistry._registry.ContainsKey(key)) continue;

                // These defaults apply to perks missing from the table: a binding with no colour
                // and no Nest flag.
                bool isTrinket   = false;
                bool nest        = false;
                string color     = null;
                // Falls back to the id when the title is null. Only the lookup uses the trimmed
                // title; the untrimmed title is what gets registered and logged.
                string title = perk.title ?? perk.id;
                if (_byTitle.TryGetValue(title.Trim(), out var classification))
                {
                    isTrinket = classification.isTrinket;
                    color     = classification.color;
                    nest      = classification.nest;
                }
                else
                {
                    // Unclassified — default to binding, no color tag. Logged so
                    // new perks can be added to the classification table.
                    Plugin.Log?.LogInfo($"[AutoPerks] No classification for title='{title}' id='{perk.id}' type={perk.perkType} cost={perk.cost} — defaulting to binding. desc='{perk.description}'");
                }

                // The foreach variable is a fresh binding each iteration, so every provider
                // returns its own perk. Each call builds a new one-element list.
                Func<List<Perk>> provider = () => new List<Perk> { perk };
                if (isTrinket)
                {
                    // A cost of zero or below is registered as 1, so a perk with cost 0 costs 1
                    // and a perk with cost 3 stays 3. Descriptions and flavour text become empty
                    // strings when null.
                    TrinketRegistry.RegisterTrinket(
                        key, title,
                        description: perk.description ?? "",
                        flavorText:       perk.flavorText  ?? "",
                        cost:             perk.cost > 0 ? perk.cost : 1,
                        scoreMultiplierBonus: 0, scoreBonus: 0,
                        icon: perk.icon,
                        itemsToGrantFactory: null,
                        perksToGrantFactory: provider,
                        pouchesToGrant: 0);
                    // Only counted here, so perks skipped above or already registered add to
                    // neither total.
                    trinkets++;
                }
                else
                {
                    // Takes the same arguments as the trinket branch; only the registry method
                    // differs.
                    TrinketRegistry.RegisterBinding(
                        key, title,
                        description: perk.description ?? "",
                        flavorText:       perk.flavorText  ?? "",
                        cost:             perk.cost > 0 ? perk.cost : 1,
                        scoreMultiplierBonus: 0, scoreBonus: 0,
                        icon: perk.icon,
                        itemsToGrantFactory: null,
                        perksToGrantFactory: provider,
                        pouchesToGrant: 0);
                    bindings++;
                }

                // The entry is read back after registration to set fields the Register methods do
                // not take. If the key is absent, the perk stays registered without this styling.
                if (TrinketRegistry._registry.TryGetValue(key, out var reg))
                {
                    // Null for unclassified perks, so they carry no title colour.
                    reg.titleColor               = color;
                    reg.category                 = TrinketRegistry.Category.Perk;
                    // Nest for nest:true entries, otherwise derived from the title colour.
                    reg.bucket = nest ? TrinketRegistry.Bucket.Nest : TrinketRegistry.BucketFromColor(color);
                    // Marks the entry as added by this framework and as base-game content rather
                    // than custom content.
                    reg.isFrameworkRegistered    = true;
                    reg.isVanillaContent         = true;  // from-game perk
                }
            }

            // ── the two employee perks are mutually exclusive ──
            TrinketRegistry.RegisterMutexGroup("employee_perks",
                "galnozo_perk_Perk_U_T1_EmployeeMotivator",
                "galnozo_perk_Perk_U_T1_EmployeeRetention");

            // Set only after the loop and the mutex registration, so the mutex group is registered
            // once per completed pass. It is registered even if neither employee perk was found.
            _done = true;
            // perks.Length counts every Perk asset found, including skipped ones, so the two
            // totals can add up to less than it.
            Plugin.Log?.LogInfo($"[AutoPerks] Registered {trinkets} trinkets + {bindings} bindings (out of {perks.Length} Perk SOs)");
        }

        /// <summary>
        /// Derive max stacks from the perk's own modifier math.
        /// A perk that adds +X% per stack is useful up to ceil(100/X) stacks —
        /// beyond that, each extra stack is pure waste.
        /// Falls back to the perk's own stackMax or 99.
        /// </summary>
        private static int ComputeMaxStacks(Perk perk)
        {
            int fallback = perk.stackMax > 0 ? perk.stackMax : 99;
            if (perk.buff?.buffs == null || perk.buff.buffs.Count == 0)
                return fallback;
            float perStack = perk.buff.buffs[0].maxAmount * 100f;
            if (perStack <= 0f) return fallback;
            if (perStack >= 100f) return Mathf.Min(1, fallback);
            return Mathf.Min(Mathf.CeilToInt(100f / perStack), fallback);
        }
    }
}
