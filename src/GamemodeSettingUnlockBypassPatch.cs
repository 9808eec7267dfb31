/*
 * Forces gamemode setting toggles to show as unlocked and usable. It runs after both Initialize
 * and UpdateColor, so any lock state those methods apply is overwritten. The panel is read through
 * a cached reflected field. A setting is left alone only outside Parasite- or Chimney-named modes,
 * when one of its exclusive settings is active and it is not. Initialize also attaches the
 * credit-hover and row-size helpers.
 */
using HarmonyLib;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    internal static class GamemodeSettingUnlockBypass
    {
        private static readonly FieldInfoCache PanelField =
            new FieldInfoCache(typeof(UI_GamemodeSetting), "gamemodePanel");

        public static UI_GamemodeScreen_Panel GetPanel(UI_GamemodeSetting inst)
        {
            return PanelField.Get(inst) as UI_GamemodeScreen_Panel;
        }

        public static void ForceUnlocked(UI_GamemodeSetting inst)
        {
            if (inst == null || inst.gamemodeSetting == null || inst.toggle == null) return;
            var panel = PanelField.Get(inst) as UI_GamemodeScreen_Panel;
            M_Gamemode gm = panel?.GetGamemode();
            var def = inst.gamemodeSetting;
            // Augmented modes skip the exclusivity check, so their settings unlock even next to an
            // active exclusive one; a null mode skips it as well.
            if (!GamemodeSettingsAugmenter.IsAugmentedMode(gm) && gm != null && def.exclusiveSettings != null)
            {
                foreach (string other in def.exclusiveSettings)
                {
                    if (gm.HasActiveSetting(other) && !gm.HasActiveSetting(def.id)) return;
                }
            }

            if (inst.lockObject != null) inst.lockObject.SetActive(false);
            inst.toggle.interactable = true;
            if (inst.descriptionText != null) inst.descriptionText.text = def.description;

            // An off toggle is tinted by multiplying the setting colour with grey, e.g. (1, 0.5,
            // 0) becomes (0.5, 0.25, 0). The same colour then goes to every graphic and text that
            // is present.
            Color baseColor = def.color;
            if (!inst.toggle.isOn) baseColor *= Color.grey;
            if (inst.outline != null) inst.outline.color = baseColor;
            if (inst.toggle.targetGraphic != null) inst.toggle.targetGraphic.color = baseColor;
            if (inst.toggle.graphic != null) inst.toggle.graphic.color = baseColor;
            if (inst.titleText != null) inst.titleText.color = baseColor;
            if (inst.descriptionText != null) inst.descriptionText.color = baseColor;
            if (inst.unlockHint != null) inst.unlockHint.color = baseColor;
        }
    }

    [HarmonyPatch(typeof(UI_GamemodeSetting), nameof(UI_GamemodeSetting.Initialize))]
    public static class GamemodeSettingInitUnlockBypassPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UI_GamemodeSetting __instance)
        {
            GamemodeSettingUnlockBypass.ForceUnlocked(__instance);
            CustomModeCreditHover.AttachTo(__instance);
            CustomModeRowSizer.AttachTo(__instance);
        }
    }

    [HarmonyPatch(typeof(UI_GamemodeSetting), nameof(UI_GamemodeSetting.UpdateColor))]
    public static class GamemodeSettingUpdateColorUnlockBypassPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UI_GamemodeSetting __instance)
        {
            GamemodeSettingUnlockBypass.ForceUnlocked(__instance);
        }
    }
}
