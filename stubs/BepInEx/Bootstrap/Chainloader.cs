// Stand-in for BepInEx 5's chainloader (its plug-in loading part); not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Every plug-in lives as a component on one object that survives scene loads.
        public static GameObject ManagerObject { get; private set; }

        // Loads the assembly at dllPath and adds each [BepInPlugin] type in it to the manager
        // object, so its Awake runs; a GUID already loaded is skipped.
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            var loaded = new List<BaseUnityPlugin>();
            var assembly = Assembly.LoadFrom(dllPath);
            foreach (var type in assembly.GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>(false);
                if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    log.LogWarning($"Skipping [{metadata.Name}]: {metadata.GUID} is already loaded");
                    continue;
                }
                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                PluginInfos[metadata.GUID] = info;
                log.LogInfo($"Loading [{info}]");
                try
                {
                    // In the game only loader and engine code lies under a plug-in's Awake; started
                    // on a thread of its own, no frame of the host's lies under it here either.
                    loaded.Add(Task.Factory.StartNew(() => (BaseUnityPlugin)ManagerObject.AddComponent(type),
                        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).GetAwaiter().GetResult());
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(metadata.GUID);
                    log.LogError($"Error loading [{info}]: {ex}");
                }
            }
            return loaded;
        }
    }
}
