// Stand-in for BepInEx 5's console log listener; not BepInEx itself.
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace BepInEx.Logging
{
    public class ConsoleLogListener : ILogListener
    {
        protected static readonly ConfigEntry<LogLevel> ConfigConsoleDisplayedLevel =
            new ConfigEntry<LogLevel>(LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info);

        // Kept out of line so a patch on it always takes effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & ConfigConsoleDisplayedLevel.Value) == LogLevel.None) return;
            ConsoleManager.SetConsoleColor(ColorFor(eventArgs.Level));
            ConsoleManager.ConsoleStream?.Write(eventArgs.ToStringLine());
            ConsoleManager.SetConsoleColor(ConsoleColor.Gray);
        }

        // The most severe level in the flags picks the colour.
        static ConsoleColor ColorFor(LogLevel level)
        {
            if ((level & (LogLevel.Fatal | LogLevel.Error)) != 0) return ConsoleColor.Red;
            if ((level & LogLevel.Warning) != 0) return ConsoleColor.Yellow;
            if ((level & LogLevel.Message) != 0) return ConsoleColor.White;
            if ((level & LogLevel.Info) != 0) return ConsoleColor.Gray;
            return ConsoleColor.DarkGray;
        }

        public void Dispose()
        {
        }
    }
}
