using System;
using HarmonyLib;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    /// <summary>
    /// Moves a gamemode panel's settings-root reference from the
    /// gamemode INFO screen to the actual SETTINGS tab.
    /// <para>
    /// <c>UI_GamemodeScreen_Panel.FillSettings</c> renders settings
    /// into the assigned <c>settingRoot</c>. If that root sits under
    /// <c>Gamemode_Info_Screen</c>, the rows would land on the info screen.
    /// </para>
    /// <para>
    /// When we detect that scenario, the old root's children are destroyed
    /// and <c>settingRoot</c> is pointed at
    /// <c>Pages/Gamemode_NewGame_Screen/NewGame_Settings_Page/PickerTab_Settings/Setting Panel Info</c>.
    /// </para>
    /// <para>
    /// <c>Prefix</c> so the redirect happens before <c>FillSettings</c>
    /// renders, and at <c>Priority.First</c> so it runs ahead of other prefixes.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(UI_GamemodeScreen_Panel), "FillSettings")]
    public static class SettingsRootRedirectPatch
    {
        private const string InfoScreenName = "Gamemode_Info_Screen";
        private const string SettingsListPath =
            "Pages/Gamemode_NewGame_Screen/NewGame_Settings_Page/PickerTab_Settings/Setting Panel Info";

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Prefix(UI_GamemodeScreen_Panel __instance)
        {
            if (__instance == null) return;
            var root = __instance.settingRoot;
            if (root == null) return;
            // IsUnder also checks root itself, not just its ancestors.
            if (!IsUnder(root, InfoScreenName)) return;     // already on settings tab — no-op

            // The path is resolved under this panel's own transform, so the settings tab must be a
            // descendant of the panel.
            var settingsList = __instance.transform.Find(SettingsListPath);
            if (settingsList == null)
            {
                Plugin.Log?.LogWarning(
                    $"[SettingsRoot] '{__instance.name}' has its settingRoot on the info screen but no '{SettingsListPath}' to move it to");
                return;
            }

            // Clear whatever the old root holds, then point settingRoot at the settings tab.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                var child = root.GetChild(i);
                if (child == null) continue;
                // Walking backwards keeps the remaining indices valid. Destroy is deferred to the
                // end of the frame, so the old rows still exist during this FillSettings call, but
                // they are no longer under settingRoot.
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Because this is a prefix, the original FillSettings and the scroll postfix both see
            // the new root.
            __instance.settingRoot = settingsList;

            Plugin.Log?.LogInfo(
                $"[SettingsRoot] '{__instance.name}': settingRoot moved from the info screen to the settings tab");
        }

        private static bool IsUnder(Transform t, string ancestorName)
        {
            for (var a = t; a != null; a = a.parent)
                if (a.name == ancestorName) return true;
            return false;
        }
    }
}
