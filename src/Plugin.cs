/*
 * Entry point that BepInEx loads: Awake publishes the logger, applies the Harmony patches class by
 * class, then registers mutators, modes and built-in challenges, and finally installs commands.
 */
using System;
using System.Reflection;
using UnityEngine;
using TMPro;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;

namespace TrinketAndBindingFramework
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.galmenix.trinketandbindingframework";
        public const string NAME = "GalnoZo's Trinket & Binding Framework";
        public const string VERSION = "2.2.5";

        public static ManualLogSource Log;

        void Awake()
        {
            // Set first because patch failures and every registration below log through
            // Plugin.Log.
            Log = Logger;

            // Each patch class is applied on its own so one broken target cannot take the rest down.
            var harmony = new Harmony(GUID);
            // Types without Harmony attributes yield no patches, so scanning the whole assembly
            // works like PatchAll with errors kept to each class.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Log.LogError($"[Harmony] patch {type.FullName} failed: {ex.Message}"); }
            }

            try { BundledMutators.Register(); }
            catch (Exception ex) { Log.LogError($"[Mutators] registration failed: {ex.Message}"); }

            try { AkimboMode.Register(); }
            catch (Exception ex) { Log.LogError($"[Akimbo] registration failed: {ex.Message}"); }

            try { SB12Anomaly.Register(); }
            catch (Exception ex) { Log.LogError($"[SB12] registration failed: {ex.Message}"); }

            try
            {
                // These three share one try, so a throw in MasslessMode.Register also skips
                // LiminalMode and EndlessParasite.
                MasslessMode.Register();
                LiminalMode.Register();
                EndlessParasite.Register();
            }
            catch (Exception ex) { Log.LogError($"[Modes] registration failed: {ex.Message}"); }

            try { Challenges.RegisterBuiltIn(); }
            catch (Exception ex) { Log.LogError($"[Challenges] registration failed: {ex.Message}"); }

            // Not wrapped: an exception here escapes Awake and the loaded message is not logged.
            FrameworkCommands.Install();
            Log.LogInfo($"{NAME} {VERSION} loaded");
        }
    }
}
