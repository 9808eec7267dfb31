/*
 * Harmony prefix on ConsoleLogListener.LogEvent that writes console lines from PurpleLog's own
 * sources in PurpleLog.Color instead of the listener's usual output. Returning true runs the
 * original method, and returning false skips it. The reflection lookups of the displayed-level
 * setting and of ConsoleManager's color and stream members run once and are cached in the static
 * delegates.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TrinketAndBindingFramework
{
    [HarmonyPatch(typeof(ConsoleLogListener), nameof(ConsoleLogListener.LogEvent))]
    static class ConsoleLogListener_LogEvent_Patch
    {
        static Func<LogLevel> getDisplayedLevel;
        static Action<ConsoleColor> setColor;
        static Func<TextWriter> getStream;

        static bool Prefix(object sender, LogEventArgs eventArgs)
        {
            if (sender is UnityLogSource || !PurpleLog.IsOurs(eventArgs.Source)) return true;
            // With KeepErrorsRed set, Error and Fatal events fall through to the original
            // listener, which keeps its own coloring.
            if (PurpleLog.KeepErrorsRed && (eventArgs.Level & (LogLevel.Fatal | LogLevel.Error)) != 0) return true;

            if (getDisplayedLevel is null)
            {
                ConfigEntry<LogLevel> entry = AccessTools.Field(typeof(ConsoleLogListener), "ConfigConsoleDisplayedLevel")?.GetValue(null) as ConfigEntry<LogLevel>;
                // Without that field, every level counts as displayed.
                getDisplayedLevel = entry is not null ? (() => entry.Value) : (() => LogLevel.All);
            }

            // Levels outside the displayed set are dropped, and returning false also stops the
            // original listener from printing them.
            if ((eventArgs.Level & getDisplayedLevel()) == LogLevel.None) return false;
            if (setColor is null)
            {
                Type consoleManager = AccessTools.TypeByName("BepInEx.ConsoleManager");

                MethodInfo setColorMethod = consoleManager is null ? null : AccessTools.Method(consoleManager, "SetConsoleColor", new Type[] { typeof(ConsoleColor) });
                PropertyInfo streamProp = consoleManager is null ? null : AccessTools.Property(consoleManager, "ConsoleStream");

                // If either member is missing, getStream yields null, so every later event is
                // handed back to the original listener.
                if (setColorMethod == null || streamProp == null)
                {
                    setColor = c => { };
                    getStream = () => null;
                }
                else
                {
                    setColor = (Action<ConsoleColor>)Delegate.CreateDelegate(typeof(Action<ConsoleColor>), setColorMethod);
                    getStream = (Func<TextWriter>)Delegate.CreateDelegate(typeof(Func<TextWriter>), streamProp.GetGetMethod(true));
                }
            }
            TextWriter stream = getStream();
            if (stream == null) return true;
            setColor(PurpleLog.Color);
            stream.Write(eventArgs.ToStringLine());
            // Resets the color to gray after each line so that later console output isn't tinted.
            setColor(ConsoleColor.Gray);
            return false;
        }
    }
}
