/*
 * Registers a gamemode setting that, when on or when Liminality is on, disarms death floors and
 * removes stalker creatures. Each death floor is killed on Start and again from Update, checked at
 * most once per second across all floors; Phage is deactivated as it enables. RemoveStalker holds
 * no Active check and is called from LiminalMode's entity patches, which gate it with Active.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;

namespace TrinketAndBindingFramework
{
    // =========================================================
    // MASSLESS
    //
    // Death floors are switched off and parked far below the map, and
    // Teeth, Mouth, Face, Hunter, Jack and Phage are removed. Also active
    // together with Liminality.
    // =========================================================

    public static class MasslessMode
    {
        public const string ModeId = "galnozo_massless_mode";
        public const string Title = "Massless";
        public static bool Active
        {
            get
            {
                if (CL_GameManager.gMan == null) return false;
                try
                {
                    M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                    // Either setting opens this gate, so Liminality brings every Massless effect
                    // with it.
                    return gm != null && (gm.HasActiveSetting(ModeId) || gm.HasActiveSetting(LiminalMode.ModeId));
                } catch { return false; }
            }
        }

        public static void Register()
        {
            CustomModeRegistry.Register(ModeId, Title, "No Mass, no Teeth, no Mouth, no Face, no Hunter, no Phage.",
                CustomModeRegistry.Difficulty.Easy, null, null, true);
            // "*" adds the setting to every pooled gamemode.
            CustomModeRegistry.InjectIntoGamemode(CustomModeRegistry.AllGamemodes, ModeId);
        }

        // The floor is switched off through its own "active" field, parked and deactivated.
        static readonly FieldInfo _activeField = AccessTools.Field(typeof(DEN_DeathFloor), "active");

        static void Kill(DEN_DeathFloor floor)
        {
            if (floor == null || !Active) return;
            try
            {
                // _activeField is null when the field cannot be found, and then only the move and
                // deactivation happen.
                _activeField?.SetValue(floor, false);
                floor.transform.position = Vector3.up * -100000f;
                floor.gameObject.SetActive(false);
                Plugin.Log?.LogInfo($"[Massless] mass disabled: {floor.name}");
            }
            catch {}
        }

        /// <summary>
        /// No Active check here; callers decide, and any failure is swallowed.
        /// </summary>
        internal static void Remove(Component c, string what)
        {
            if (!c) return;
            try
            {
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
                Plugin.Log?.LogInfo($"[Massless] {what} removed: {c.name}");
            }
            catch {}
        }

        /// <summary>
        /// Returns true when e is one of the five handled types, even if removal threw and was
        /// swallowed, so callers skip their own removal; false means the entity is no stalker.
        /// </summary>
        internal static bool RemoveStalker(GameEntity e)
        {
            if (e == null) return false;
            if (e is DEN_Teeth t)
            {
                try
                {
                    t.gameObject.SetActive(false);
                    // Teeth are despawned through their own method; if that throws, the object is
                    // destroyed instead.
                    t.Despawn();
                    Plugin.Log?.LogInfo("[Massless] teeth removed");
                } catch { Remove(t, "teeth"); }
                return true;
            }
            if (e is DEN_VentThing) { Remove(e, "mouth"); return true; }
            if (e is DEN_Face)      { Remove(e, "face");  return true; }
            if (e is DEN_Hunter)    { Remove(e, "hunter"); return true; }
            if (e is DEN_SimpleChaseKiller) { Remove(e, "jack"); return true; }
            return false;
        }

        [HarmonyPatch(typeof(DEN_DeathFloor), "Start")]
        static class StartPatch
        {
            [HarmonyPostfix]
            static void Postfix(DEN_DeathFloor __instance) => Kill(__instance);
        }

        [HarmonyPatch(typeof(DEN_DeathFloor), "Update")]
        static class UpdatePatch
        {
            /// <summary>
            /// Shared by all death floors: within each second only the first floor to update runs
            /// the check, and the others run their normal Update.
            /// </summary>
            static float _nextCheck;
            [HarmonyPrefix]
            static bool Prefix(DEN_DeathFloor __instance)
            {
                // Unscaled time keeps the throttle running while the game is paused or slowed.
                if (Time.unscaledTime < _nextCheck) return true;
                _nextCheck = Time.unscaledTime + 1f;
                if (!Active) return true;
                Kill(__instance);
                // Kill deactivates the floor and the original Update is skipped for this frame.
                return false;
            }
        }

        [HarmonyPatch(typeof(DEN_Phage), "OnEnable")]
        static class PhagePatch
        {
            [HarmonyPostfix]
            static void Postfix(DEN_Phage __instance)
            {
                if (!Active || __instance == null) return;
                // Only deactivated, not destroyed, so the object stays in the scene.
                __instance.gameObject.SetActive(false);
            }
        }
    }
}
