// Stand-in for BepInEx 5's Paths; not BepInEx itself.
namespace BepInEx
{
    public static class Paths
    {
        // The loader sets this at start-up; here the host does, so the setter is public.
        public static string ConfigPath { get; set; }
    }
}
