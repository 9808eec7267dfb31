using UnityEngine;

namespace BelvonorMutators
{
    /// <summary>
    /// Game assets the bundled mutators build on. EventCold is the game's Event_Cold prefab, found
    /// among the loaded objects; it is kept once found and looked for again while it is missing.
    /// </summary>
    public static class MutatorAssets
    {
        static GameObject _eventCold;

        public static GameObject EventCold
        {
            get
            {
                if (_eventCold == null)
                {
                    foreach (Event_Cold e in Resources.FindObjectsOfTypeAll<Event_Cold>())
                    {
                        if (e == null) continue;
                        _eventCold = e.gameObject;
                        break;
                    }
                }
                return _eventCold;
            }
        }
    }
}

namespace TrinketAndBindingFramework
{
    public static class BundledMutators
    {
        // Resolves the bundled mutators' assets at start and logs what was found; an asset that
        // is not loaded yet is looked for again when a mutator needs it.
        public static void Register()
        {
            bool cold = BelvonorMutators.MutatorAssets.EventCold != null;
            Plugin.Log?.LogInfo($"[Mutators] Event_Cold asset {(cold ? "found" : "not loaded yet")}");
        }
    }
}
