using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;

namespace TrinketAndBindingFramework
{
    // =========================================================
    // KINEMATIC RIGIDBODY GUARD (framework-global)
    // Unity rejects velocity writes on a kinematic Rigidbody, and such a write has no effect on one anyway,
    // so the setter is skipped for kinematic bodies.
    [HarmonyPatch(typeof(Rigidbody), "velocity", MethodType.Setter)]
    internal static class KinematicGuard
    {
        /// <summary>
        /// Returning false skips the original setter for kinematic bodies. A null instance passes
        /// through to the original call.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(Rigidbody __instance) => __instance == null || !__instance.isKinematic;
    }

}
