// Stand-in for BepInEx 5's central logger; not BepInEx itself.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        // Every event of a registered source reaches every listener; a copy is walked so a
        // listener may add or remove listeners while it handles a line.
        static void Relay(object sender, LogEventArgs eventArgs)
        {
            foreach (var listener in Listeners.ToArray())
                listener.LogEvent(sender, eventArgs);
        }

        // Adding a source subscribes the relay to it; removing one unsubscribes it.
        sealed class SourceCollection : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item)
            {
                item.LogEvent += Relay;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, ILogSource item)
            {
                this[index].LogEvent -= Relay;
                item.LogEvent += Relay;
                base.SetItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].LogEvent -= Relay;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (var source in this)
                    source.LogEvent -= Relay;
                base.ClearItems();
            }
        }
    }
}
