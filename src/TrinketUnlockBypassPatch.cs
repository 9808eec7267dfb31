/*
 * Makes Trinket.IsUnlocked report true for every trinket, whatever the original method decided.
 */
using HarmonyLib;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(Trinket), nameof(Trinket.IsUnlocked))]
    public static class TrinketUnlockBypassPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            __result = true;
        }
    }
}
