/*
 * Adds vanilla gamemode settings to modes whose names mention Parasite or Chimney, then hands the
 * mode to the custom-mode picker integration. The hardmode, ironknuckle and unlimited settings are
 * found by id among loaded assets and kept in static fields. Apply runs the lookup first and adds
 * each found setting at most once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Logger = BepInEx.Logging.Logger;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    internal static class GamemodeSettingsAugmenter
    {
        private static GamemodeSetting _hardmode;
        private static GamemodeSetting _ironknuckle;
        private static GamemodeSetting _unlimited;

        private static void EnsureLookup()
        {
            // The scan repeats on each call until all three are found, so a setting that is not
            // yet loaded can still be picked up on a later call.
            if (_hardmode != null && _ironknuckle != null && _unlimited != null) return;
            var all = Resources.FindObjectsOfTypeAll<GamemodeSetting>();
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (s == null || string.IsNullOrEmpty(s.id)) continue;
                if (_hardmode == null && s.id == "hardmode") _hardmode = s;
                else if (_ironknuckle == null && s.id == "ironknuckle") _ironknuckle = s;
                else if (_unlimited == null && s.id == "unlimited") _unlimited = s;
            }
        }

        private static bool NameContains(M_Gamemode gm, string needle)
        {
            // Casting to object bypasses Unity's overloaded equality, so here only a real null
            // reference counts as missing.
            string n = (object)gm != null ? gm.gamemodeName : null;
            return !string.IsNullOrEmpty(n) && n.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsAugmentedMode(M_Gamemode gm)
        {
            return gm != null && (NameContains(gm, "Parasite") || NameContains(gm, "Chimney"));
        }

        public static void Apply(M_Gamemode gm)
        {
            if (gm == null) return;
            EnsureLookup();
            if (gm.gamemodeSettings == null) gm.gamemodeSettings = new List<GamemodeSetting>();

            // Parasite is tested first, so a name containing both words gets the Parasite
            // treatment: hardmode and iron knuckle allowed, plus all three settings.
            if (NameContains(gm, "Parasite"))
            {
                gm.allowHardmode = true;
                gm.allowIronKnuckle = true;
                AddIfMissing(gm, _hardmode);
                AddIfMissing(gm, _ironknuckle);
                AddIfMissing(gm, _unlimited);
            }
            else if (NameContains(gm, "Chimney"))
            {
                AddIfMissing(gm, _unlimited);
            }

            CustomModePickerIntegration.InjectInto(gm);
        }

        private static void AddIfMissing(M_Gamemode gm, GamemodeSetting setting)
        {
            if (setting == null || gm.gamemodeSettings.Contains(setting)) return;
            gm.gamemodeSettings.Add(setting);
        }
    }
}
