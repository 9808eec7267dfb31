/*
 * Creates a hidden object that survives scene loads, whose Update registers the ep_* commands and
 * sb12_green with the game's CommandConsole once the console exists.
 */
using UnityEngine;

namespace TrinketAndBindingFramework
{
    /// <summary>Adds the framework's console commands (ep_*) to the console the game already has.</summary>
    internal class FrameworkCommands : MonoBehaviour
    {
        bool _registered;

        /// <summary>
        /// Each call adds another object with its own component.
        /// </summary>
        public static void Install()
        {
            var go = new GameObject("GalnoZo_FrameworkCommands");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<FrameworkCommands>();
        }

        void Update()
        {
            // Waits for the console instance; the flag is set before registering, so a failure is
            // logged once and not retried.
            if (_registered || CommandConsole.instance == null) return;
            _registered = true;
            try
            {
                foreach (string cmd in new[] { "ep_edit", "ep_spawn", "ep_list", "ep_select", "ep_delete", "ep_clear", "ep_save" })
                {
                    // foreach gives each iteration its own cmd, so every command passes its own
                    // name to EndlessProps.Cmd.
                    CommandConsole.BuildCommand(cmd, (string[] a) =>
                    {
                        CommandConsole.Log(EndlessProps.Cmd(a, cmd));
                    });
                }
                CommandConsole.BuildCommand("sb12_green", (string[] a) =>
                {
                    CommandConsole.Log(SB12Anomaly.Green(a));
                });
                Plugin.Log?.LogInfo("[Console] framework commands registered");
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[Console] registration failed: " + e.Message); }
        }
    }
}
