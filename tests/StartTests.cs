/*
 * Smoke test for plug-in start-up: the log since start-up has no failed Harmony patch and has the
 * loaded line with name and version. It then checks that every custom mode and two challenges are
 * registered and that the console commands answer.
 */
using System.Linq;
using TrinketAndBindingFramework;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        readonly PluginHost host;
        public StartTests(PluginHost host) { this.host = host; }

        [Fact]
        public void LoadsPatchesRegistersAndAnswersOnTheConsole()
        {
            string[] lines = PluginHost.Log.Since(0);
            Assert.DoesNotContain(lines, l => l.Contains("[Harmony] patch") && l.Contains("failed"));
            Assert.Contains(lines, l => l.EndsWith(Plugin.NAME + " " + Plugin.VERSION + " loaded"));

            foreach (string mode in new[] { EndlessParasite.ModeId, SB12Anomaly.ModeId, MasslessMode.ModeId, LiminalMode.ModeId, AkimboMode.ModeId })
                Assert.True(CustomModeRegistry.All.ContainsKey(mode), mode);
            // The MinPass values pin the threshold each challenge was registered with.
            Assert.Contains(Challenges.All, c => c.Id == "meat_freezer" && c.MinPass == 30);
            Assert.Contains(Challenges.All, c => c.Id == "new_home" && c.MinPass == 51);

            string[] list = host.Type("ep_list");
            Assert.Contains(list, l => l.Contains("[0] terminal pos="));
            // An unknown spawn kind yields only the usage line.
            Assert.Equal(new[] { "usage: ep_spawn terminal|vending|recycler|cell" }, host.Type("ep_spawn nothing"));
        }
    }
}
