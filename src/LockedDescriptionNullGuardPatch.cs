/*
 * Handles trinkets that have no progression unlock and are not marked coming soon. Their locked
 * description becomes their normal description plus a grey note. Any other trinket falls through
 * to the original method.
 */
using HarmonyLib;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(Trinket), nameof(Trinket.GetLockedDescription))]
    public static class LockedDescriptionNullGuardPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Trinket __instance, ref string __result)
        {
            if (__instance == null) return true;
            if (__instance.progressionUnlock == null && !__instance.comingSoon)
            {
                __result = __instance.GetDescription()
                         + "\n<color=grey>(Locked by current selection.)</color>";
                return false;
            }
            return true;
        }
    }
}
