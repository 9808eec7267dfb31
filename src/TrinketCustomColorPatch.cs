/*
 * Rebuilds the description text for registered trinkets that have a title colour. It shows a grey
 * Binding or Trinket label, then the title in that colour inside a shimmer tag. Next comes the
 * description, shaken for bindings, and the flavour text in grey on a new line. Other trinkets
 * keep the original result.
 */
using HarmonyLib;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(Trinket), nameof(Trinket.GetDescription))]
    public static class TrinketCustomColorPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Trinket __instance, ref string __result)
        {
            if (__instance == null) return;
            var entry = TrinketRegistry.FindEntryForTrinket(__instance);
            if (entry == null || string.IsNullOrEmpty(entry.titleColor)) return;

            string bindingOrTrinket = __instance.isBinding ? "Binding" : "Trinket";
            string descriptionText = __instance.isBinding
                ? "<shake a=0.01>" + __instance.description + "</shake>"
                : __instance.description;

            __result = "<color=grey>" + bindingOrTrinket + ":</color> "
                     + "<color=" + entry.titleColor + "><shimmer s=0.1>" + __instance.title + "</shimmer></color>. "
                     + descriptionText + "\n"
                     + "<color=grey>" + __instance.flavorText + "</color>";
        }
    }
}
