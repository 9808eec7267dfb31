/*
 * Decides which BepInEx log sources count as this mod's own and holds public colour settings next
 * to that test.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace TrinketAndBindingFramework
{
    public static class PurpleLog
    {
        public const string Prefix = "GalnoZo's";
        public static ConsoleColor Color = ConsoleColor.Magenta;
        public static bool KeepErrorsRed = true;

        private static readonly HashSet<string> claimed = new HashSet<string>();

        public static void Claim(string sourceName)
        {
            if (!string.IsNullOrEmpty(sourceName)) claimed.Add(sourceName);
        }

        public static bool IsOurs(ILogSource source)
        {
            string name = source?.SourceName;
            if (string.IsNullOrEmpty(name)) return false;
            // A source matches when its name starts with Prefix (ordinal, case-sensitive) or was
            // passed to Claim; null or empty names never match.
            return name.StartsWith(Prefix, StringComparison.Ordinal) || claimed.Contains(name);
        }
    }
}
