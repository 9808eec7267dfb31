/*
 * Hooks the gamemode screen's Initialize in two places. Before it runs, registry trinkets are
 * injected into the given mode's lists. Afterwards every UI_TrinketPicker under each active panel,
 * inactive ones included, is initialised again so it sees those lists.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Logger = BepInEx.Logging.Logger;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(UI_GamemodeScreen), nameof(UI_GamemodeScreen.Initialize))]
    public static class GamemodeScreenInitInjectPatch
    {
        [HarmonyPrefix]
        public static void Prefix(M_Gamemode mode)
        {
            if (mode == null) return;
            TrinketInjectionPatch.InjectInto(mode);
        }

        [HarmonyPostfix]
        public static void Postfix(UI_GamemodeScreen __instance)
        {
            if (__instance?.activePanels == null) return;
            foreach (var kvp in __instance.activePanels)
            {
                var panel = kvp.Value;
                if (panel == null) continue;
                var pickers = panel.GetComponentsInChildren<UI_TrinketPicker>(true);
                foreach (var picker in pickers)
                {
                    if (picker == null) continue;
                    // Pickers found this way may have no parent panel, so the panel being walked
                    // is assigned, but only when none is set.
                    if (picker.parentPanel == null) picker.parentPanel = panel;
                    // A picker that throws is logged and skipped, so the remaining pickers and
                    // panels still initialise.
                    try { picker.Initialize(); }
                    catch (System.Exception ex)
                    {
                        Plugin.Log?.LogWarning("picker init failed on " + panel.name + ": " + ex.Message);
                    }
                }
            }
        }
    }
}
