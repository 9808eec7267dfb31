using UnityEngine;
using UnityEngine.EventSystems;

namespace TrinketAndBindingFramework {
  // Shows the credit string registered for a game mode setting in its screen panel while the
  // cursor hovers over that setting's button, and hides it again when the cursor leaves.
  public class CustomModeCreditHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public UI_GamemodeSetting setting;

    /// <summary>
    /// Idempotent: an object that already has a hover component only gets its setting rebound, so
    /// repeated calls never stack a second handler.
    /// </summary>
    public static void AttachTo(UI_GamemodeSetting setting) {
      if(setting == null || setting.gameObject == null) return;
      var existing = setting.GetComponent<CustomModeCreditHover>();
      if(existing != null) {
        existing.setting = setting;
        return;
      }
      setting.gameObject.AddComponent<CustomModeCreditHover>().setting = setting;
    }

    public void OnPointerEnter(PointerEventData _) {
      if(setting == null) return;
      string creditedMode = setting.gamemodeSetting?.id;
      string credit = CustomModeCredit.GetCreditFor(creditedMode);
      // Modes without a registered credit leave the panel as it is.
      if(string.IsNullOrEmpty(credit)) return;
      var panel = GamemodeSettingUnlockBypass.GetPanel(setting);
      if(panel != null) CustomModeCredit.Show(panel, credit);
    }

    public void OnPointerExit(PointerEventData _) {
      if(setting == null) return;
      // Hide runs even when enter showed nothing.
      var panel = GamemodeSettingUnlockBypass.GetPanel(setting);
      if(panel != null) CustomModeCredit.Hide(panel);
    }
  }
}
