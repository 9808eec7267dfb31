// Stand-in for BepInEx 5's log source and listener interfaces; not BepInEx itself.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
