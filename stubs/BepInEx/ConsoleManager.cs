// Stand-in for BepInEx 5's console manager; not BepInEx itself.
using System;
using System.IO;

namespace BepInEx
{
    public static class ConsoleManager
    {
        static TextWriter stream;

        // Standard output unless the host hands in another writer (null goes back to stdout).
        public static TextWriter ConsoleStream => stream ?? Console.Out;

        public static ConsoleColor LastColor { get; private set; } = ConsoleColor.Gray;

        public static void SetConsoleStream(TextWriter writer) => stream = writer;

        public static void SetConsoleColor(ConsoleColor color)
        {
            LastColor = color;
            // Colour codes would only garble a file, a pipe or a captured writer.
            if (stream == null && !Console.IsOutputRedirected)
                Console.ForegroundColor = color;
        }
    }
}
