/*
 * Finds and keeps a sprite from the loaded Trinket assets. It first takes the icon of the asset
 * named Trinket_Totem, and otherwise the icon of the first trinket whose title contains
 * "Contortion" in any case. Only a found icon is cached, so a miss returns null and the next call
 * repeats the full scan.
 */
using UnityEngine;

namespace TrinketAndBindingFramework
{
    internal static class ContortionIconCache
    {
        private static Sprite _cached;

        public static Sprite Get()
        {
            if (_cached != null) return _cached;
            var all = Resources.FindObjectsOfTypeAll<Trinket>();
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t != null && t.name == "Trinket_Totem" && t.icon != null)
                {
                    _cached = t.icon;
                    return _cached;
                }
            }
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null || t.title == null) continue;
                if (t.title.IndexOf("Contortion", System.StringComparison.OrdinalIgnoreCase) >= 0 && t.icon != null)
                {
                    _cached = t.icon;
                    return _cached;
                }
            }
            return null;
        }
    }
}
