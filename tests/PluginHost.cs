using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Logger = BepInEx.Logging.Logger;

// Harmony patches and the plug-in's registries are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Keeps every log line that reaches BepInEx's listeners.</summary>
    public sealed class LogCapture : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Lines) Lines.Add(eventArgs.ToString()); }
        public void Dispose() { }
        public string[] Since(int mark) { lock (Lines) return Lines.Skip(mark).ToArray(); }
    }

    /// <summary>
    /// Loads the plug-in once per run the way the example does: logs to a listener, the DLL
    /// through the chainloader, frames, then the game's console.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public static readonly LogCapture Log = new LogCapture();
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "tbf-tests-" + Guid.NewGuid().ToString("N"));
        public readonly CommandConsole Console;

        public PluginHost()
        {
            Logger.Listeners.Add(Log);
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "TrinketAndBindingFramework.dll"));
            HostLoop.Frames(3);
            var go = new GameObject("CommandConsole");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Console = go.AddComponent<CommandConsole>();
            HostLoop.Frames(2);
        }

        /// <summary>Runs a console line as a player types it and returns what the console logged.</summary>
        public string[] Type(string line)
        {
            int mark = Console.logLines.Count;
            Console.ExecuteCommand(line);
            HostLoop.Frame();
            return Console.logLines.Skip(mark).ToArray();
        }

        /// <summary>
        /// The game calls into the plug-in from its own code, with no mod's frame beneath; run on a
        /// thread of its own, a game method has no test frame beneath it either, so the plug-in's caller
        /// detection sees what it sees in the game.
        /// </summary>
        public static void AsGame(Action gameMethod) =>
            // A long-running task gets a thread of its own; a plain one may run inline on the waiting test thread.
            Task.Factory.StartNew(gameMethod, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).GetAwaiter().GetResult();

        public void Dispose()
        {
            Logger.Listeners.Remove(Log);
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
            // The plug-in writes these beside its DLL, where no setting moves them.
            foreach (string name in new[] { "challenges.json", "endless_parasite_props.json" })
                File.Delete(Path.Combine(AppContext.BaseDirectory, name));
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginHost> { }
}
