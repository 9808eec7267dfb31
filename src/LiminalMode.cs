/*
 * Registers a gamemode setting that empties levels: Harmony patches remove AI creatures when they
 * enable and when a level spawns, remove turrets on Start, freeze hazard movers in each spawned
 * level, and skip announcement playback. Each patch is gated by Active, or by MasslessMode.Active
 * for stalkers, so nothing changes while the setting is off. Creature removal first offers each
 * entity to MasslessMode.RemoveStalker and spares the two kept types. Hazards are found by the
 * same two word lists, used both for movers and for a final sweep of sound sources.
 */
using System;
using System.Reflection.Emit;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;

namespace TrinketAndBindingFramework
{
    // =========================================================
    // LIMINALITY
    //
    // Creatures are removed as they appear, turrets are removed,
    // hazard movers in each spawned level are stopped and silenced,
    // and announcements never play.
    // =========================================================
    public static class LiminalMode
    {
        public const string ModeId = "galnozo_liminal_mode";
        public const string Title = "Liminality";

        /// <summary>
        /// Re-evaluated on every read with no caching, so it follows whichever gamemode is current;
        /// false before the game manager exists and whenever the lookup throws.
        /// </summary>
        public static bool Active
        {
            get
            {
                if (CL_GameManager.gMan == null) return false;
                try
                {
                    M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
                    return gm != null && gm.HasActiveSetting(ModeId);
                } catch { return false; }
            }
        }

        public static void Register()
        {
            CustomModeRegistry.Register(ModeId, Title,
                "Never have I felt more comforted by my own solitude than now.", CustomModeRegistry.Difficulty.Easy, null, null, true);

            // "*" adds the setting to every pooled gamemode.
            CustomModeRegistry.InjectIntoGamemode(CustomModeRegistry.AllGamemodes, ModeId);
        }

        /// <summary>
        /// The object is deactivated before Destroy because Destroy only takes effect at the end of
        /// the frame, so the creature stops acting at once; the Unity bool test on c also rejects
        /// components already destroyed, and failures are swallowed so one bad object cannot break
        /// a caller's loop.
        /// </summary>
        static void Remove(Component c, string what)
        {
            if (!c || !Active) return;
            try
            {
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
                Plugin.Log?.LogInfo($"[Liminal] {what} removed: {c.name}");
            }
            catch {}
        }

        // Who survives Liminality.
        static bool Keep(GameEntity e) => e is DEN_Mother || e is DEN_EngravedDoor;

        /// <summary>
        /// Matched as lowercase substrings on each name from the mover up to the level, so
        /// "Big_Crusher_02" counts; SafeWords are checked first and win, so "door_crusher" keeps
        /// running because it contains "door".
        /// </summary>
        static readonly string[] HazardWords = { "hazard", "hazzard", "haz_", "trap", "crusher", "roller", "grinder", "securityzone", "spinkill" };
        static readonly string[] SafeWords = { "elevator", "platform", "plarform", "door", "recycler", "prop_", "fan", "rotor", "turbine" };

        // Does this name, or any parent's, carry one of these words?
        static bool ChainHas(Transform t, Transform root, string[] words)
        {
            // The loop stops before root, so the level object's own name is never tested; if t is
            // root the result is false.
            for (var x = t; x != null && x != root; x = x.parent)
            {
                var n = x.name.ToLowerInvariant();
                foreach (var w in words)
                    if (n.Contains(w)) return true;
            }
            return false;
        }

        // A mover with a damage trigger anywhere under it counts whatever its name says.
        static bool IsHazard(Component mover, Transform root)
        {
            var t = mover.transform;
            // A safe word anywhere in the chain vetoes first, then a hazard word confirms; only a
            // mover named neither way falls back to looking for a damage trigger, inactive
            // children included.
            if (ChainHas(t, root, SafeWords)) return false;
            if (ChainHas(t, root, HazardWords)) return true;
            return mover.GetComponentInChildren<UT_DamageTrigger>(true) != null;
        }

        // Stops the hazard movers of a level and silences their sounds.
        static void Freeze(GameObject level)
        {
            if (level == null || !Active) return;
            var root = level.transform;
            int n = 0, sounds = 0;
            // Applied under each hazard mover: only trigger colliders are switched off, so
            // non-trigger colliders stay on, and every audio source below is silenced and counted
            // whatever its name.
            void FreezeSubtree(Transform t)
            {
                foreach (var d in t.GetComponentsInChildren<UT_DamageTrigger>(true))
                {
                    foreach (var c in d.GetComponents<Collider>())
                        if (c.isTrigger) c.enabled = false;
                    d.enabled = false;
                }
                foreach (var s in t.GetComponentsInChildren<UT_ScreenShake>(true)) s.enabled = false;
                foreach (var a in t.GetComponentsInChildren<AudioSource>(true)) { Silence(a); sounds++; }
            }
            // Nested movers are found again by each scan and their subtrees reprocessed; each step
            // only disables, so repeats are harmless but raise n.
            foreach (var m in level.GetComponentsInChildren<UT_PathMover>(true))
            {
                if (!IsHazard(m, root)) continue;
                m.StopMove();
                m.enabled = false; n++;
                if (m.aud) Silence(m.aud);
                FreezeSubtree(m.transform);
            }
            foreach (var s in level.GetComponentsInChildren<UT_Spin>(true))
            {
                if (!IsHazard(s, root)) continue;
                s.spinning = false;
                s.enabled = false; n++;
                FreezeSubtree(s.transform);
            }
            // And the ones that do not pathfind at all.
            foreach (var m in level.GetComponentsInChildren<UT_Move>(true))
            {
                if (!IsHazard(m, root)) continue;
                m.enabled = false; n++;
                FreezeSubtree(m.transform);
            }
            // This sweep catches sound sources outside any mover by name alone; sources already
            // disabled, including those silenced above, are skipped so they are not counted twice.
            foreach (var a in level.GetComponentsInChildren<AudioSource>(true))
            {
                if (!a.enabled) continue;
                if (ChainHas(a.transform, root, SafeWords)) continue;
                if (!ChainHas(a.transform, root, HazardWords)) continue;
                Silence(a);
                sounds++;
            }
            if (n > 0 || sounds > 0) Plugin.Log?.LogInfo($"[Liminal] {level.name}: {n} hazard movers stopped, {sounds} sources silenced");
        }

        static void Silence(AudioSource a)
        {
            if (a == null) return;
            // playOnAwake is cleared so that re-enabling the object later does not start the clip
            // again.
            try { a.playOnAwake = false; a.Stop(); a.enabled = false; } catch {}
        }

        [HarmonyPatch(typeof(GameEntity), "OnEnable")]
        static class EntityEnablePatch
        {
            [HarmonyPostfix]
            static void Postfix(GameEntity __instance)
            {
                // Runs for every GameEntity that enables, including those spawned later; non-AI
                // entities and the kept types pass untouched, and stalkers go to MasslessMode,
                // whose gate opens under either setting, before general removal.
                if (!(__instance is AIGameEntity) || Keep(__instance)) return;
                if (MasslessMode.Active && MasslessMode.RemoveStalker(__instance)) return;
                if (Active) Remove(__instance, __instance.GetType().Name);
            }
        }

        [HarmonyPatch(typeof(M_Level), nameof(M_Level.OnSpawn))]
        static class LevelSpawnPatch
        {
            [HarmonyPostfix]
            static void Postfix(M_Level __instance)
            {
                if (__instance == null || !Active) return;
                // Errors are caught and logged here so a bad level does not throw out of OnSpawn.
                try { LiminalMode.Freeze(__instance.gameObject); }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[Liminal] freeze failed on {__instance.name}: {ex.Message}"); }
            }
        }

        // Creatures already placed in a freshly spawned level are swept out.
        [HarmonyPatch(typeof(M_Level), nameof(M_Level.OnSpawn))]
        static class LevelSweepPatch
        {
            [HarmonyPostfix]
            static void Postfix(M_Level __instance)
            {
                if (!Active || __instance == null) return;
                // Inactive children are included, so creatures placed but not yet enabled are
                // removed before their own OnEnable fires.
                foreach (var e in __instance.GetComponentsInChildren<AIGameEntity>(true))
                {
                    if (e == null || Keep(e)) continue;
                    if (MasslessMode.Active && MasslessMode.RemoveStalker(e)) continue;
                    Remove(e, e.GetType().Name);
                }
            }
        }

        [HarmonyPatch(typeof(DEN_Turret), "Start")]
        static class TurretPatch
        {
            [HarmonyPostfix]
            static void Postfix(DEN_Turret __instance) => Remove(__instance, "turret");
        }

        [HarmonyPatch(typeof(AnnouncementSource), "PlayAnnouncement")]
        static class AnnouncePlayPatch
        {
            [HarmonyPrefix]
            static bool Prefix() => !Active;
        }

        [HarmonyPatch(typeof(AnnouncementSource), "ForceAnnouncement")]
        static class AnnounceForcePatch
        {
            [HarmonyPrefix]
            static bool Prefix() => !Active;
        }

        // Announcements are never sounded in Liminality.
    }
}
