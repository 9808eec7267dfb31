// Stand-in for BepInEx 5's config entries; not BepInEx itself.
namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        // Entries come from the loader's own settings, so only it makes them.
        internal ConfigEntry(T defaultValue) : base(defaultValue)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }
    }
}
