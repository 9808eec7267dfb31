// Stand-in for BepInEx 5's Unity log source; not BepInEx itself.
using System;
using UnityEngine;

namespace BepInEx.Logging
{
    // Relays the engine's log lines (Debug.Log and the like) as a log source.
    public class UnityLogSource : ILogSource
    {
        public UnityLogSource()
        {
            Application.logMessageReceived += OnUnityLog;
        }

        public string SourceName { get; } = "Unity Log";
        public event EventHandler<LogEventArgs> LogEvent;

        void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type switch
            {
                LogType.Error or LogType.Assert or LogType.Exception => LogLevel.Error,
                LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info
            };
            LogEvent?.Invoke(this, new LogEventArgs(condition, level, this));
        }

        public void Dispose() => Application.logMessageReceived -= OnUnityLog;
    }
}
