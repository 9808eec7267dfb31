/*
 * Reads private fields of the trinket picker and its icons through reflection and uses them to
 * guard four picker methods. The description show and hide methods and ShowTrinketDescription run
 * only when the picker's description text field holds a live object. An icon's pointer-enter runs
 * only when the icon has a parent picker and a trinket. Returning false from these prefixes skips
 * the original method.
 */
using System;
using System.Reflection;

namespace TrinketAndBindingFramework
{
    internal sealed class FieldInfoCache
    {
        private readonly FieldInfo _field;
        /// <summary>
        /// The field is looked up once, at construction; if it is not found, Get returns null for
        /// every instance.
        /// </summary>
        public FieldInfoCache(Type type, string name) { _field = HarmonyLib.AccessTools.Field(type, name); }
        public object Get(object instance) { return _field?.GetValue(instance); }
    }

    internal static class PickerReflection
    {
        public static readonly FieldInfoCache DescriptionTextField =
            new FieldInfoCache(typeof(UI_TrinketPicker), "descriptionText");

        public static readonly FieldInfoCache ParentPickerField =
            new FieldInfoCache(typeof(UI_TrinketPicker_Icon), "parentPicker");

        public static bool HasDescriptionText(UI_TrinketPicker picker)
        {
            if (picker == null) return false;
            // Casting to UnityEngine.Object makes the null test use Unity's equality, so a
            // destroyed text object also counts as missing, as does a value of another type.
            var dt = DescriptionTextField.Get(picker) as UnityEngine.Object;
            return dt != null;
        }

        public static UI_TrinketPicker GetParentPicker(UI_TrinketPicker_Icon icon)
        {
            if (icon == null) return null;
            return ParentPickerField.Get(icon) as UI_TrinketPicker;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.HideDescription))]
    public static class HideDescriptionNullGuardPatch
    {
        [HarmonyLib.HarmonyPrefix]
        public static bool Prefix(UI_TrinketPicker __instance) { return PickerReflection.HasDescriptionText(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.ShowDescription))]
    public static class ShowDescriptionNullGuardPatch
    {
        [HarmonyLib.HarmonyPrefix]
        public static bool Prefix(UI_TrinketPicker __instance) { return PickerReflection.HasDescriptionText(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.ShowTrinketDescription))]
    public static class ShowTrinketDescriptionNullGuardPatch
    {
        [HarmonyLib.HarmonyPrefix]
        public static bool Prefix(UI_TrinketPicker __instance, Trinket t)
        {
            return t != null && PickerReflection.HasDescriptionText(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UI_TrinketPicker_Icon), nameof(UI_TrinketPicker_Icon.OnPointerEnter))]
    public static class IconPointerEnterNullGuardPatch
    {
        [HarmonyLib.HarmonyPrefix]
        public static bool Prefix(UI_TrinketPicker_Icon __instance)
        {
            // Skips the original when the icon is not linked to a picker or carries no trinket.
            return PickerReflection.GetParentPicker(__instance) != null && __instance.trinket != null;
        }
    }
}
