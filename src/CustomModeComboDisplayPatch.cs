/*
 * Harmony postfix on UI_GamemodeOptionsText.Refresh that collects the registered custom mode ids
 * the current gamemode has active, sorts them, and overwrites the label with the name of the first
 * registered combo whose ids match them position by position.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;

namespace TrinketAndBindingFramework {
  /// <summary>
  /// Replaces the gamemode options text with a registered combo name when the active
  /// custom modes exactly match that combo.
  /// </summary>
  [HarmonyPatch(typeof(UI_GamemodeOptionsText), "Refresh")]
  static class CustomModeComboDisplayPatch {
    [HarmonyPostfix]
    static void Postfix(UI_GamemodeOptionsText __instance) {
      if(__instance == null) return;
      if(CustomModeRegistry._combos.Count == 0) return;

      var text = __instance.GetComponent<TMP_Text>();
      if(text == null) return;

      var current = CL_GameManager.GetCurrentGamemode();
      if(current == null) return;

      var active = new List<string>();
      foreach(var id in CustomModeRegistry._modes.Keys) {
        try {
          // An exception from HasActiveSetting only skips that id, so the postfix itself never
          // throws.
          if(current.HasActiveSetting(id)) active.Add(id);
        } catch { /* defensive */ }
      }
      // With fewer than two active modes, no combo name is shown and the text stays as Refresh set
      // it.
      if(active.Count < 2) return;
      // The ordinal sort makes the positional comparison independent of dictionary order, so
      // active {"b","a"} becomes {"a","b"}. A combo only matches if its ids are stored in the same
      // ordinal order.
      active.Sort(StringComparer.Ordinal);

      for(int i = 0; i < CustomModeRegistry._combos.Count; i++) {
        var (sortedIds, name) = CustomModeRegistry._combos[i];
        if(sortedIds.Length != active.Count) continue;
        bool match = true;
        for(int k = 0; k < sortedIds.Length; k++) {
          if(sortedIds[k] != active[k]) { match = false; break; }
        }
        if(!match) continue;
        // When several combos have the same ids, the earliest in the list wins.
        text.text = name;
        return;
      }
    }
  }
}
