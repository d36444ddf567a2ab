/*
 * Starts the default test game and checks that the mod loads cleanly: no errors, its server and
 * client systems registered, six config files written under ModConfig, and its chat commands
 * answering.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TalleDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheModStarts()
        {
            using var t = new TestGame();
            Assert.Empty(t.Game.Errors);
            Assert.Contains(t.Game.Server.Loader.Systems, s => s is WildSwitch);
            Assert.Contains(t.Game.Client.Loader.Systems, s => s is WeatherMod);
            foreach (var f in new[] { "talledex-client.json", "talledex-all.json", "talledex-cold.json", "talledex-ambience.json", "talledex-forestlife.json", "talledex-undergrowth.json" })
                Assert.True(File.Exists(Path.Combine(t.Data, "ModConfig", f)), f);
            Assert.StartsWith("Погода: вкл", t.Do(".talledex"));
            Assert.StartsWith("Погода: вкл", t.Do(".lhweather status"));
            Assert.Contains("Дикая природа: включена", t.Do("/lhwildall"));
            // These commands are only checked for being registered, not for what they print.
            foreach (var c in new[] { ".lhamb", ".lhforest", "/lhunder" })
                Assert.DoesNotContain("unknown command", t.Do(c));
            t.Do("/run 2");
            Assert.Empty(t.Game.Errors);
        }
    }
}
