namespace TrinketAndBindingFramework
{
    // =========================================================
    // AKIMBO
    //
    // Registered as a custom mode in every gamemode. No part of the plug-in
    // says what the mode does in a run, so only its registration is written:
    // its row appears in the settings and toggles like any custom mode.
    // =========================================================

    public static class AkimboMode
    {
        public const string ModeId = "galnozo_akimbo_mode";
        public const string Title = "Akimbo";

        public static void Register()
        {
            CustomModeRegistry.Register(ModeId, Title, "The Akimbo setting.",
                CustomModeRegistry.Difficulty.Easy, null, null, true);
            // "*" adds the setting to every pooled gamemode.
            CustomModeRegistry.InjectIntoGamemode(CustomModeRegistry.AllGamemodes, ModeId);
        }
    }
}
