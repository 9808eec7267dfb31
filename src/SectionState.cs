using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;

namespace TrinketAndBindingFramework
{
    // UI section expand/collapse state, persisted to its own file
    // (cici_framework_sections.json) separate from the framework's config file,
    // so this UI-only state never shows up as a config row.
    internal static class SectionState
    {
        private const string FileName = "cici_framework_sections.json";

        private static Dictionary<string, bool> _state;

        private static string PathFor()
        {
            string dir = Paths.ConfigPath;
            // Ensures the first save has a folder to write into.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, FileName);
        }

        private static void EnsureLoaded()
        {
            // Loads once per session. After a failed load the empty dictionary stays, so the file
            // is never read again.
            if (_state != null) return;
            try
            {
                string p = PathFor();
                // A file holding JSON null deserializes to null, hence the empty fallback.
                if (File.Exists(p))
                    _state = JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(p))
                             ?? new Dictionary<string, bool>();
                else
                    _state = new Dictionary<string, bool>();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[Sections] load failed: {e.Message}");
                // Sections then use their defaults, and the next SetOpen overwrites the unreadable
                // file with only states set since.
                _state = new Dictionary<string, bool>();
            }
        }

        /// <summary>Stored open state for <paramref name="key"/>; defaults open if never seen before.</summary>
        public static bool IsOpen(string key, bool defaultOpen = true)
        {
            EnsureLoaded();
            return _state.TryGetValue(key, out bool open) ? open : defaultOpen;
        }

        public static void SetOpen(string key, bool open)
        {
            EnsureLoaded();
            _state[key] = open;
            // Every toggle rewrites the whole file.
            Save();
        }

        private static void Save()
        {
            try { File.WriteAllText(PathFor(), JsonConvert.SerializeObject(_state, Formatting.Indented)); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Sections] save failed: {e.Message}"); }
        }
    }
}
