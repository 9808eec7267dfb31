/*
 * Fills a gamemode's trinket and binding lists with vanilla trinkets plus each registry entry's
 * runtime trinket. This happens before the picker reloads and when the gamemode screen
 * initialises. InjectInto runs the auto-registrars, makes sure the mode has a TrinketList,
 * augments its settings and builds any missing runtime assets. It then rewrites the lists in
 * order: cached vanilla trinkets, pinned entries, then the remaining entries sorted by
 * CompareTrinkets. The vanilla order is kept in static lists shared by all modes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.ReloadTrinkets))]
    public static class TrinketInjectionPatch
    {
        /// <summary>
        /// The picker's current gamemode is read by reflection; when it is null the prefix uses the
        /// base gamemode.
        /// </summary>
        private static readonly FieldInfoCache CurrentGamemodeField =
            new FieldInfoCache(typeof(UI_TrinketPicker), "currentGamemode");

        /// <summary>
        /// Vanilla trinkets and bindings in display order, shared by every gamemode and null until
        /// the first rebuild.
        /// </summary>
        private static List<Trinket> _orderedTrinkets;
        private static List<Trinket> _orderedBindings;
        /// <summary>
        /// Registry size at the last rebuild, with -1 forcing the first one. Only the count is
        /// compared, so the lists are rebuilt when entries are added or removed.
        /// </summary>
        private static int _cachedRegistryCount = -1;

        [HarmonyPrefix]
        public static void Prefix(UI_TrinketPicker __instance)
        {
            var gm = CurrentGamemodeField.Get(__instance) as M_Gamemode ?? CL_GameManager.GetBaseGamemode();
            InjectInto(gm);
        }

        internal static void InjectInto(M_Gamemode gamemode)
        {
            if (gamemode == null) return;

            // The registrars run before the empty-registry check, so any entries they add are
            // counted.
            PerkBindingAutoRegistrar.TryRun();
            ItemTrinketAutoRegistrar.TryRun();
            ArtifactTrinketAutoRegistrar.TryRun();
            ConsumableTrinketAutoRegistrar.TryRun();
            ClimbingItemTrinketAutoRegistrar.TryRun();
            MiscTrinketAutoRegistrar.TryRun();
            UnusedVanillaTrinketAutoRegistrar.TryRun();
            NoHammerBindingRegistrar.TryRun();

            // With nothing registered, the mode is left as it was.
            if (TrinketRegistry._registry.Count == 0) return;

            if (gamemode.availableTrinkets == null)
            {
                // A mode without a TrinketList gets a new one that is kept across scene loads, so
                // the lists below always exist.
                var created = ScriptableObject.CreateInstance<TrinketList>();
                created.name = "TrinketList_GalnoZo_Auto_" + (gamemode.gamemodeName ?? "unknown");
                created.trinkets = new List<Trinket>();
                created.bindings = new List<Trinket>();
                UnityEngine.Object.DontDestroyOnLoad(created);
                gamemode.availableTrinkets = created;
            }
            if (gamemode.availableTrinkets.trinkets == null) gamemode.availableTrinkets.trinkets = new List<Trinket>();
            if (gamemode.availableTrinkets.bindings == null) gamemode.availableTrinkets.bindings = new List<Trinket>();

            gamemode.useGamemodeSettings = true;

            GamemodeSettingsAugmenter.Apply(gamemode);

            // Runtimes are built and registered before the vanilla rebuild. That rebuild skips
            // anything with a registry entry, so its asset scan does not take freshly created
            // runtimes as vanilla.
            BuildRegistryRuntimes(gamemode);

            RebuildMasterListsIfStale();

            var trinkets = gamemode.availableTrinkets.trinkets;
            var bindings = gamemode.availableTrinkets.bindings;
            // The mode's own lists are cleared and refilled, so every mode ends up with the same
            // vanilla set and order rather than its original selection.
            trinkets.Clear();
            bindings.Clear();
            foreach (var t in _orderedTrinkets) trinkets.Add(t);
            foreach (var b in _orderedBindings) bindings.Add(b);

            // Pinned entries follow the vanilla ones in registry order, unsorted. Unpinned ones
            // are sorted and appended after them, with Contains guarding against duplicates.
            foreach (var kvp in TrinketRegistry._registry)
            {
                var e = kvp.Value;
                if (e.runtime == null) continue;
                if (!e.pinToVanilla) continue;
                var pool = e.isBinding ? bindings : trinkets;
                if (!pool.Contains(e.runtime)) pool.Add(e.runtime);
            }

            var stdAppend = new List<Trinket>();
            var bindAppend = new List<Trinket>();
            foreach (var kvp in TrinketRegistry._registry)
            {
                var e = kvp.Value;
                if (e.runtime == null) continue;
                if (e.pinToVanilla) continue;
                (e.isBinding ? bindAppend : stdAppend).Add(e.runtime);
            }
            stdAppend.Sort(CompareTrinkets);
            bindAppend.Sort(CompareTrinkets);
            foreach (var t in stdAppend) if (!trinkets.Contains(t)) trinkets.Add(t);
            foreach (var b in bindAppend) if (!bindings.Contains(b)) bindings.Add(b);
        }

        /// <summary>
        /// Ordering rules, applied in turn: trinkets that are not framework-registered (including
        /// any without an entry) go first. Then bucket, then category (a missing entry counts as
        /// Other), then grey titles before coloured ones, then tier, then title ignoring case. Example:
        /// with equal bucket and category, a grey tier-1 entry still sorts before a coloured tier-0
        /// one.
        /// </summary>
        internal static int CompareTrinkets(Trinket a, Trinket b)
        {
            var ea = TrinketRegistry.FindEntryForTrinket(a);
            var eb = TrinketRegistry.FindEntryForTrinket(b);

            bool fa = ea != null && ea.isFrameworkRegistered;
            bool fb = eb != null && eb.isFrameworkRegistered;
            if (fa != fb) return fa ? 1 : -1;

            int ba = ea != null ? (int)ea.bucket : (int)TrinketRegistry.Bucket.Vanilla;
            int bb = eb != null ? (int)eb.bucket : (int)TrinketRegistry.Bucket.Vanilla;
            // Buckets and categories are compared by subtraction of their enum values, so the
            // lower numeric value sorts first.
            if (ba != bb) return ba - bb;

            int ca = ea != null ? (int)ea.category : (int)TrinketRegistry.Category.Other;
            int cb = eb != null ? (int)eb.category : (int)TrinketRegistry.Category.Other;
            if (ca != cb) return ca - cb;

            bool greyA = TrinketRegistry.IsGrey(ea != null ? ea.titleColor : null);
            bool greyB = TrinketRegistry.IsGrey(eb != null ? eb.titleColor : null);
            if (greyA != greyB) return greyA ? -1 : 1;

            int tA = ea != null ? ea.tier : 0;
            int tB = eb != null ? eb.tier : 0;
            // E.g. tiers 1 and 3 give 1 - 3 = -2, placing the tier-1 trinket first.
            if (tA != tB) return tA - tB;

            // A null trinket or title compares as an empty string, so it sorts before any titled
            // one.
            string nA = (object)a != null ? a.title : null;
            if (nA == null) nA = "";
            string nB = (object)b != null ? b.title : null;
            if (nB == null) nB = "";
            return string.Compare(nA, nB, StringComparison.OrdinalIgnoreCase);
        }

        private static void BuildRegistryRuntimes(M_Gamemode gamemode)
        {
            // Fallback icons come from the mode's lists before they are rewritten: the first
            // unlocked, non-coming-soon trinket with an icon, else any trinket with an icon. With
            // the unlock postfix in place, the first pass returns the first non-coming-soon
            // trinket with an icon.
            Sprite defaultTrinketIcon = FindBorrowableIcon(gamemode.availableTrinkets?.trinkets);
            Sprite defaultBindingIcon = FindBorrowableIcon(gamemode.availableTrinkets?.bindings);

            foreach (var kvp in TrinketRegistry._registry)
            {
                var e = kvp.Value;
                if (e.runtime == null)
                {
                    // Each runtime is built once and registered, so later lookups by trinket
                    // object find this entry.
                    e.runtime = BuildTrinketSO(e);
                    if (e.runtime != null) TrinketRegistry.RegisterRuntime(e.runtime, e);
                }
                if (e.runtime == null) continue;

                // Only a missing icon is filled: the entry's own icon if set, else the borrowed
                // one, and the lock icon mirrors it.
                if (e.runtime.icon == null)
                {
                    Sprite defaultIcon = e.isBinding ? defaultBindingIcon : defaultTrinketIcon;
                    e.runtime.icon = e.icon ?? defaultIcon;
                    e.runtime.lockIcon = e.runtime.icon;
                }
                // Grant lists are rebuilt on every injection; a factory that throws is logged and
                // leaves the previous list.
                if (e.itemsToGrantFactory != null)
                {
                    try { e.runtime.itemsToGrant = e.itemsToGrantFactory() ?? new List<Item_Object>(); }
                    catch (System.Exception ex) { Plugin.Log?.LogWarning("[Registry] " + e.id + " items factory: " + ex.Message); }
                }
                if (e.perksToGrantFactory != null)
                {
                    try { e.runtime.perksToGrant = e.perksToGrantFactory() ?? new List<Perk>(); }
                    catch (System.Exception ex) { Plugin.Log?.LogWarning("[Registry] " + e.id + " perks factory: " + ex.Message); }
                }
            }
        }

        private static void RebuildMasterListsIfStale()
        {
            if (_orderedTrinkets != null && _orderedBindings != null && _cachedRegistryCount == TrinketRegistry._registry.Count) return;

            var trinketsOut = new List<Trinket>();
            var bindingsOut = new List<Trinket>();
            var seen = new HashSet<Trinket>();

            // Vanilla order comes from the source mode's lists first, and a source bindings entry
            // stays a binding whatever its isBinding flag. Trinkets found only by the asset scan
            // are appended after, in scan order, and split by isBinding. The seen set stops an
            // asset listed in both lists from appearing twice.
            M_Gamemode source = FindOrderingSourceGamemode();
            if (source != null && source.availableTrinkets != null)
            {
                if (source.availableTrinkets.trinkets != null)
                    foreach (var t in source.availableTrinkets.trinkets)
                    {
                        if (t == null || !seen.Add(t)) continue;
                        if (TrinketRegistry.FindEntryForTrinket(t) != null) continue;
                        trinketsOut.Add(t);
                    }
                if (source.availableTrinkets.bindings != null)
                    foreach (var b in source.availableTrinkets.bindings)
                    {
                        if (b == null || !seen.Add(b)) continue;
                        if (TrinketRegistry.FindEntryForTrinket(b) != null) continue;
                        bindingsOut.Add(b);
                    }
            }

            var scanned = Resources.FindObjectsOfTypeAll<Trinket>();
            if (scanned != null)
                for (int i = 0; i < scanned.Length; i++)
                {
                    var t = scanned[i];
                    if (t == null || !seen.Add(t)) continue;
                    if (TrinketRegistry.FindEntryForTrinket(t) != null) continue;
                    if (t.isBinding) bindingsOut.Add(t); else trinketsOut.Add(t);
                }

            _orderedTrinkets = trinketsOut;
            _orderedBindings = bindingsOut;
            _cachedRegistryCount = TrinketRegistry._registry.Count;
        }

        private static M_Gamemode FindOrderingSourceGamemode()
        {
            // Prefers a loaded mode named exactly Campaign that has a TrinketList. Otherwise it
            // takes the mode with the most trinkets plus bindings, and the strict comparison lets
            // the earliest win ties, e.g. counts 12 and 12 keep the first.
            var all = Resources.FindObjectsOfTypeAll<M_Gamemode>();
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                var gm = all[i];
                if (gm != null && gm.availableTrinkets != null && gm.gamemodeName == "Campaign") return gm;
            }
            M_Gamemode best = null;
            int bestCount = -1;
            for (int i = 0; i < all.Length; i++)
            {
                var gm = all[i];
                if (gm == null || gm.availableTrinkets == null) continue;
                int count = (gm.availableTrinkets.trinkets?.Count ?? 0) + (gm.availableTrinkets.bindings?.Count ?? 0);
                if (count > bestCount) { bestCount = count; best = gm; }
            }
            return best;
        }

        private static Sprite FindBorrowableIcon(List<Trinket> source)
        {
            if (source == null) return null;
            foreach (var t in source)
            {
                if (t == null || t.icon == null) continue;
                if (t.comingSoon) continue;
                if (t.IsUnlocked()) return t.icon;
            }
            foreach (var t in source)
            {
                if (t != null && t.icon != null) return t.icon;
            }
            return null;
        }

        private static Trinket BuildTrinketSO(TrinketRegistry.Entry e)
        {
            // Each entry becomes a new Trinket asset named Trinket_ plus its id, kept across scene
            // loads. Its grant lists start empty and are filled by the factories. Its null
            // progression unlock lets the locked-description patch supply its locked text.
            var t = ScriptableObject.CreateInstance<Trinket>();
            t.name = "Trinket_" + e.id;
            t.title = e.title;
            t.description = e.description;
            t.flavorText = e.flavorText;
            t.isBinding = e.isBinding;
            t.cost = e.cost;
            t.scoreMultiplierBonus = e.scoreMultiplierBonus;
            t.scoreBonus = e.scoreBonus;
            t.comingSoon = false;
            t.settingBlacklist = new List<string>();
            t.itemsToGrant = new List<Item_Object>();
            t.perksToGrant = new List<Perk>();
            t.pouchesToGrant = e.pouchesToGrant;
            t.progressionUnlock = null;
            t.icon = e.icon;
            t.lockIcon = e.icon;
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
