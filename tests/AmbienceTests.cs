/*
 * Checks the leaf-fall, dust and fluff ambience end to end. Each test loads ambience.json into a
 * TestGame and drives it with /time, /weather, /tp and /run. It then reads the client's recorded
 * draws for the lhwleaf and lhwmote programs, the emitInfo array on lhwleaf and the text of the
 * .lhamb reply. The Russian reply words are the season names (зима, весна, лето, осень), the rate
 * (сила), the tint (окраска), dust (пылинки), fluff (пух) and on/off (вкл/выкл). Settings persist
 * through talledex-ambience.json in the data folder's ModConfig directory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using Vintagestory.API.Client;
using Xunit;

namespace TalleDex.Tests
{
    // World: broadleaf crowns (maple, birch, oak, kapok) and a pine round the player at 22.5, 51,
    // 23.5; open meadow at 48, 40 (a fluff cell) and at 48, 80 (a cell without fluff). Month 10, noon, calm.
    public class AmbienceTests
    {
        /// <summary>
        /// Filters the client's recorded Frame draws by shader program name.
        /// </summary>
        static List<Draw> Draws(TestGame t, string program) => t.Game.Client.RenderApi.Frame.Where(d => d.Program == program).ToList();
        /// <summary>
        /// The leaf program's emitInfo array holds four floats per slot: the first is read as the
        /// fall rate and the second as the crown kind, with 255 marking an empty slot.
        /// </summary>
        static float[] Emit(TestGame t) => t.Game.Client.ShaderApi.Programs["lhwleaf"].Arrays["emitInfo"];
        static float U(Draw d, string name) => float.Parse(d.Uniforms[name], CultureInfo.InvariantCulture);

        /// <summary>The number after a word in the .lhamb reply, e.g. "сила 0.50".</summary>
        static float Num(string reply, string word)
        {
            // For the word "сила" in "..., сила 0.50, окраска ...", the index lands just past
            // "сила " and the digits and dots that follow give 0.50; a minus sign is not taken, so
            // only non-negative values parse.
            int i = reply.IndexOf(word + " ") + word.Length + 1;
            return float.Parse(new string(reply.Skip(i).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void LeavesFallUnderBroadleafCrownsAtTheSeasonsRateStrongerInWind()
        {
            using var t = new TestGame("ambience.json");
            t.Do("/run 6");
            var leaf = Assert.Single(Draws(t, "lhwleaf"));
            Assert.Equal(EnumRenderStage.AfterOIT, leaf.Stage);
            Assert.Equal(720, leaf.Quads);
            Assert.InRange(U(leaf, "autumn"), 0.45f, 0.55f);
            Assert.InRange(U(leaf, "amount"), 0.5f, 1f);
            var e = Emit(t);
            var slots = Enumerable.Range(0, 24).Where(i => e[i * 4 + 1] != 255).ToList();
            // Crowns of all four broadleaf kinds, the pine none; the hard crown (kapok) has its own low rate.
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, slots.Select(i => e[i * 4 + 1]).Distinct().OrderBy(x => x));
            // The kind-2 slot is the calm baseline: the kind-4 crown must fall below it, and wind
            // must raise it.
            float calm = e[slots.First(i => e[i * 4 + 1] == 2) * 4];
            Assert.InRange(calm, 0.1f, 0.6f);
            Assert.True(e[slots.First(i => e[i * 4 + 1] == 4) * 4] < calm);
            Assert.Contains("осень", t.Do(".lhamb"));

            t.Do("/weather wind 1");
            t.Do("/run 4");
            // Slot indexes come from the calm frame's array, so this relies on each crown keeping
            // its slot after the wind change.
            Assert.True(Emit(t)[slots.First(i => e[i * 4 + 1] == 2) * 4] > calm * 1.5f);
            Assert.NotEqual("(0, 0, 0)", Assert.Single(Draws(t, "lhwleaf")).Uniforms["wind"]);
        }

        [Fact]
        public void LhambAutumnForcesLateAutumnFor120Seconds()
        {
            using var t = new TestGame("ambience.json");
            // Month 7 reads as summer, so the forced autumn values below can only come from the
            // command.
            t.Do("/time month 7");
            t.Do("/run 3");
            Assert.Contains("лето", t.Do(".lhamb"));
            Assert.Equal("Листопад как поздней осенью — 2 минуты.", t.Do(".lhamb autumn"));
            t.Do("/run 1");
            Assert.Contains("осень (проверка), сила 1.00, окраска 0.90", t.Do(".lhamb"));
            Assert.Equal("0.9", Assert.Single(Draws(t, "lhwleaf")).Uniforms["autumn"]);
            // 1 + 117 = 118 seconds is still inside the 120-second window; 4 more make 122, past
            // it, and the rate drops back to summer's 0.07.
            t.Do("/run 117");
            Assert.Contains("осень (проверка)", t.Do(".lhamb"));
            t.Do("/run 4");
            Assert.Contains("лето, сила 0.07", t.Do(".lhamb"));
        }

        [Fact]
        public void DustUnderACanopyByDayAndFluffInTheOpenDrawInTheirOwnPasses()
        {
            using var t = new TestGame("ambience.json");
            t.Do("/time month 7");
            t.Do("/weather temp 22");
            t.Do("/run 6");
            var dust = Assert.Single(Draws(t, "lhwmote"));
            // Under the canopy at midday in month 7, the mote pass draws dust in mode 0 with 260
            // quads.
            Assert.Equal(("0", 260), (dust.Uniforms["mode"], dust.Quads));
            Assert.Equal(EnumRenderStage.AfterOIT, dust.Stage);
            Assert.Contains("под кроной да", t.Do(".lhamb"));

            t.Do("/tp 48 51 40");
            t.Do("/run 6");
            // In the meadow fluff cell exactly one mote draw has mode 1; any dust draw there is
            // not checked.
            var fluff = Assert.Single(Draws(t, "lhwmote"), d => d.Uniforms["mode"] == "1");
            Assert.Equal(140, fluff.Quads);
            Assert.Equal("1", fluff.Uniforms["sunLit"]);
            Assert.InRange(U(fluff, "amount"), 0.5f, 1f);
            Assert.Contains("под кроной нет", t.Do(".lhamb"));
        }

        [Fact]
        public void LhambDescribesBothAndEachWordTogglesItsFlagAndSaves()
        {
            string data;
            using (var t = new TestGame("ambience.json"))
            {
                data = t.Data;
                t.Do("/run 3");
                var r = t.Do(".lhamb");
                Assert.StartsWith("листопад: вкл, осень", r);
                Assert.Contains("\nпылинки: ", r);
                Assert.Contains("пух: ", r);

                // Each word flips one flag and the reply shows the new state at once; all three
                // toggles land in the config file.
                Assert.StartsWith("листопад: выкл", t.Do(".lhamb leaves"));
                t.Do(".lhamb motes");
                t.Do(".lhamb fluff");
                var cfg = t.Config("talledex-ambience.json");
                Assert.Contains("\"LeafFall\": false", cfg);
                Assert.Contains("\"Motes\": false", cfg);
                Assert.Contains("\"Fluff\": false", cfg);
                t.Do("/run 3");
                Assert.Empty(Draws(t, "lhwleaf"));
                Assert.StartsWith("листопад: вкл", t.Do(".lhamb leaves"));
                Assert.Contains("\"LeafFall\": true", t.Config("talledex-ambience.json"));

                // Any other word saves the flags unchanged; no word saves nothing.
                File.Delete(Path.Combine(t.Data, "ModConfig", "talledex-ambience.json"));
                t.Do(".lhamb");
                Assert.False(File.Exists(Path.Combine(t.Data, "ModConfig", "talledex-ambience.json")));
                t.Do(".lhamb what");
                Assert.Contains("\"Motes\": false", t.Config("talledex-ambience.json"));
            }

            // A second game opened on the same data folder reloads the saved flags: motes stay
            // off, while leaves, toggled back on, draw again.
            using var again = new TestGame("ambience.json", data);
            again.Do("/run 6");
            Assert.Contains("пылинки: 0.00", again.Do(".lhamb"));
            Assert.Single(Draws(again, "lhwleaf"));
        }

        [Fact]
        public void SeasonSetsTheRateAndTint()
        {
            using var t = new TestGame("ambience.json");
            // Each row gives month, expected season word, rate and tint, matched within 0.015;
            // month 9 still reads as summer, and month 1 is winter with full tint but a low rate.
            foreach (var (month, season, rate, tint) in new[]
            {
                (1, "зима", 0.04f, 1f), (4, "весна", 0.03f, 0f), (7, "лето", 0.07f, 0.02f),
                (9, "лето", 0.14f, 0.09f), (10, "осень", 0.5f, 0.5f), (12, "осень", 1f, 1f)
            })
            {
                t.Do("/time month " + month);
                t.Do("/run 2.1");
                var r = t.Do(".lhamb");
                Assert.Contains("листопад: вкл, " + season + ",", r);
                Assert.Equal(rate, Num(r, "сила"), 0.015f);
                Assert.Equal(tint, Num(r, "окраска"), 0.015f);
            }
        }

        [Fact]
        public void DustNeedsDaylightAndCalmDryAir()
        {
            using var t = new TestGame("ambience.json");
            t.Do("/time set 0");
            t.Do("/weather wind 1");
            t.Do("/run 3");
            Assert.Contains("пылинки: 0.00", t.Do(".lhamb"));
            t.Do("/time set 12");
            t.Do("/run 3");
            Assert.Contains("пылинки: 0.00", t.Do(".lhamb"));
            // Rain is switched on while wind is still 1, then wind is dropped, so the third check
            // is calm but wet.
            t.Do("/weather precip 1");
            t.Do("/run 3");
            t.Do("/weather wind 0");
            t.Do("/run 3");
            Assert.Contains("пылинки: 0.00", t.Do(".lhamb"));
            t.Do("/weather precip 0");
            // After the rain stops, calm dry noon must lift dust above 0.5 within 12 seconds.
            t.Do("/run 12");
            Assert.True(Num(t.Do(".lhamb"), "пылинки:") > 0.5f);
        }

        [Fact]
        public void FluffNeedsItsSeasonWarmthAMeadowCellAndNoRain()
        {
            using var t = new TestGame("ambience.json");
            // Each check removes one condition: 11 °C in month 7, then month 10 at 22 °C, then the
            // no-fluff cell at 48, 80, then rain back in the fluff cell. All of these read 0.00
            // until dry summer warmth in the fluff cell lifts fluff above 0.5.
            t.Do("/tp 48 51 40");
            t.Do("/time month 7");
            t.Do("/weather temp 11");
            t.Do("/run 3");
            Assert.Contains("пух: 0.00", t.Do(".lhamb"));
            t.Do("/weather temp 22");
            t.Do("/time month 10");
            t.Do("/run 3");
            Assert.Contains("пух: 0.00", t.Do(".lhamb"));
            t.Do("/time month 7");
            t.Do("/tp 48 51 80");
            t.Do("/run 3");
            Assert.Contains("пух: 0.00", t.Do(".lhamb"));
            t.Do("/weather precip 1");
            t.Do("/run 3");
            t.Do("/tp 48 51 40");
            t.Do("/run 3");
            Assert.Contains("пух: 0.00", t.Do(".lhamb"));
            t.Do("/weather precip 0");
            t.Do("/run 15");
            Assert.True(Num(t.Do(".lhamb"), "пух:") > 0.5f);
        }
    }
}
