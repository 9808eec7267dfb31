// =============================================================================
// TrinketAndBindingFramework.NoHammerBindingRegistrar
//
// Registers the "No Hammer" binding once. No part of the plug-in gives the
// binding an effect in a run: it is only an entry in the picker, so no effect
// is written for it here.
// =============================================================================

namespace TrinketAndBindingFramework;

public static class NoHammerBindingRegistrar
{
    private const string Id = "galnozo_binding_nohammer";
    private static bool _done;

    internal static void TryRun()
    {
        if (_done) return;
        _done = true;
        TrinketRegistry.RegisterBinding(Id, "No Hammer", "Start without a hammer.");
        if (TrinketRegistry._registry.TryGetValue(Id, out var entry))
        {
            entry.category = TrinketRegistry.Category.Other;
            entry.isFrameworkRegistered = true;
        }
    }
}
