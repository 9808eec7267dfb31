// Stand-in for BepInEx 5's log event data; not BepInEx itself.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        // Level padded right to 7 and source name left to 10, as the loader's console shows them.
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";

        public string ToStringLine() => ToString() + Environment.NewLine;
    }
}
