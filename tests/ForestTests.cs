using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using StandIn;
using TalleDex.Forest;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace TalleDex.Tests
{
    // forest.json: an oak grove on forest floor (z 0..47), a birch grove on soil (x 53.., z 56..),
    // trunks every 3 blocks at x, z = 1 mod 3, and five ponds in the clearing between.
    public class ForestTests
    {
        static TestGame Start(double uptime = 3600, string world = "forest.json", string data = null) =>
            new TestGame(world, data, g => g.WorldFile["clock"] = new JObject { ["server"] = uptime });

        /// <summary>When visit n of a plan's cell begins, on the server clock (world seed 4711).</summary>
        static double Born(in ForestPlan pl, int cx, int cz, long n)
        {
            Assert.True(ForestSchedule.Visit(4711, pl, cx, cz, n, out double born, out _));
            return born;
        }

        static string Line(TestGame t, int i) => t.Do(".lhforest").Split('\n')[i];
        static float Num(string line, string label) =>
            float.Parse(Regex.Match(line, label + @" (\d+(?:[.,]\d+)?)").Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        static float[] V(string s) => s.Trim('(', ')').Split(", ").Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        static List<Draw> Draws(TestGame t, string prog) => t.Game.Client.RenderApi.Frame.Where(d => d.Program == prog).ToList();
        static List<Sound> Heard(TestGame t, string part) => t.Game.Sounds.Report().Where(s => s.Name.Contains(part)).ToList();
        static bool Near(Vec3f p, double x, double z, double r = 0.6) => Math.Abs(p.X - x) < r && Math.Abs(p.Z - z) < r;
        static Vec3d Cam(TestGame t) => t.Game.Player.Entity.CameraPos;

        [Fact]
        public void MosquitoesSwarmOverWaterOnWarmEvenings()
        {
            using var t = Start();
            t.Do("/time set 20.5");
            t.Do("/run 12");
            var draws = Draws(t, "lhwmosq");
            var swarms = draws.Where(d => d.Uniforms["swarmPests"] == "0").Select(d => V(d.Uniforms["swarmCenter"])).ToList();
            Assert.Equal(5, swarms.Count);
            var dist = swarms.Select(c => Math.Sqrt(c[0] * c[0] + c[1] * c[1] + c[2] * c[2])).ToList();
            Assert.Equal(dist.OrderBy(d => d), dist);
            // pests at the head of the player standing 8 blocks from the water, and whines at the ear
            Assert.Contains(draws, d => d.Uniforms["swarmPests"] == "1");
            Assert.Contains(Heard(t, "insects/mosquito"), s => Near(s.Position, Cam(t).X, Cam(t).Z, 0.7));
            // up to the nearest swarm: the looped hum plays on it
            t.Do("/walkto 22.5 78.5");
            t.Do("/run 4");
            var c0 = V(Draws(t, "lhwmosq")[0].Uniforms["swarmCenter"]);
            var hum = Assert.Single(Heard(t, "insects/swarm"));
            Assert.True(hum.IsPlaying && hum.Params.ShouldLoop);
            Assert.True(Near(hum.Position, Cam(t).X + c0[0], Cam(t).Z + c0[2], 0.05));
        }

        [Fact]
        public void HumFadesWhereTheLastSwarmWas()
        {
            using var t = Start();
            t.Do("/time set 20.5");
            t.Do("/walkto 22.5 78.5");
            t.Do("/run 10");
            var hum = Assert.Single(Heard(t, "insects/swarm"));
            var at = hum.Position.Clone();
            // far from any water: the swarms go, the hum fades out where it was
            t.Do("/tp 80.5 51 20.5");
            t.Do("/run 6");
            Assert.False(hum.IsPlaying);
            Assert.True(Near(hum.Position, at.X, at.Z, 0.01));
        }

        [Fact]
        public void MosquitoActivityAndPestsFollowWeatherHourAndWater()
        {
            using var t = Start();
            float Act(params string[] lines) { foreach (var l in lines) t.Do(l); t.Do("/run 20"); return Num(Line(t, 0), "активность"); }
            Assert.True(Act("/time set 20.5") > 0.9);
            Assert.InRange(Act("/time set 13"), 0.1, 0.25);       // midday: the humidity floor alone
            Assert.True(Act("/time set 20.5", "/weather temp 8") < 0.03);
            Assert.True(Act("/weather temp 22", "/weather wind 1") < 0.03);
            Assert.True(Act("/weather wind 0.1", "/walkto 22.5 78.5") > 0.9);
            // pests: standing still 2.5 blocks from water, then on the move, then far from water
            float still = Num(Line(t, 0), "у головы");
            Assert.True(still > 0.8);
            for (int i = 0; i < 4; i++) { t.Do("/walkto 26.5 78.5 6"); t.Do("/walkto 22.5 78.5 6"); }
            Assert.True(Num(Line(t, 0), "у головы") < still * 0.5);
            Act("/tp 60.5 51 50.5");
            Assert.True(Num(Line(t, 0), "у головы") < 0.01);
        }

        [Fact]
        public void WoodpeckerVisitsATrunkNearTheCamera()
        {
            // visit 33 of the peck plan's cell (0, 0) finds the trunk at 19, 31
            using var t = Start(Born(ForestSchedule.Peck, 0, 0, 33) + 1);
            t.Do("/tp 26.5 51 30.5");
            t.Do("/run 6");
            Assert.StartsWith("дятел: на стволе", Line(t, 1));
            Assert.DoesNotContain("пробный", Line(t, 1));
            var o = V(Assert.Single(Draws(t, "lhwpeck")).Uniforms["origin"]);
            Assert.InRange(Cam(t).X + o[0], 19, 20);
            Assert.InRange(Cam(t).Z + o[2], 31, 32);
            Assert.Contains(Heard(t, "birds/woodpecker-"), s => Near(s.Position, Cam(t).X + o[0], Cam(t).Z + o[2], 0.01));
            // the player comes close: it flies off
            t.Do("/walkto 20.5 30.5");
            t.Do("/run 1");
            Assert.Equal("дятел: улетает", Line(t, 1));
            Assert.Equal("1", Assert.Single(Draws(t, "lhwpeck")).Uniforms["flying"]);
            // .lhforest peck: a trial bird on a trunk nearby now
            t.Do("/run 3");
            Assert.StartsWith("дятел ищет ствол", t.Do(".lhforest peck"));
            t.Do("/run 1");
            Assert.Matches(@"^дятел: на стволе .*\(пробный\)$", Line(t, 1));
        }

        [Fact]
        public void WoodpeckerNeedsAnUprightTrunkOfFourBlocks()
        {
            // trunks.json: trunks 3 high, lying logs 6 long, trunks 4 high, a grove of each
            using var t = Start(world: "trunks.json");
            foreach (var (x, found) in new[] { (20.5, false), (63.5, false), (106.5, true) })
            {
                t.Do($"/tp {x} 51 16.5");
                t.Do(".lhforest peck");
                t.Do("/run 2");
                Assert.Equal(found, Line(t, 1).StartsWith("дятел: на стволе"));
            }
        }

        [Fact]
        public void SongbirdsSingByDayAndSeason()
        {
            // visit 40 of the song plan's cell (0, 0) sings from the crown at 36, 22
            double uptime = Born(ForestSchedule.Song, 0, 0, 40) - 2;
            using (var t = Start(uptime))
            {
                t.Do("/time month 1");
                t.Do("/time set 7");
                t.Do("/tp 40.5 51 25.5");
                t.Do("/run 40");
                var songs = Heard(t, "sounds/forest/");
                Assert.NotEmpty(songs);
                Assert.All(songs, s => Assert.Matches("forest/(robin|tit)\\d", s.Name));
                Assert.Contains(songs, s => Near(s.Position, 36.5, 22.5));
            }
            using (var t = Start(uptime))
            {
                t.Do("/time set 7");
                t.Do("/tp 40.5 51 25.5");
                t.Do("/run 1");
                var reply = t.Do(".lhforest sing");
                Assert.Matches(@"^\w+ в \d+ бл\. \(6 песен, пробный\)$", reply);
                t.Do("/run 3");
                Assert.NotEmpty(Heard(t, "sounds/forest/" + reply.Split(' ')[0]));
                Assert.Contains("(пробный)", Line(t, 2));
            }
        }

        [Fact]
        public void CuckooInSpringAndOwlAtNight()
        {
            // visit 13 of the cuckoo plan's cell (0, 0) nests on the birch crown at 86, 87
            using (var t = Start(Born(ForestSchedule.Cuckoo, 0, 0, 13) - 1))
            {
                t.Do("/tp 60.5 51 62.5");
                t.Do("/time set 9");
                t.Do("/run 6");
                Assert.Contains(Heard(t, "forest/cuckoo"), s => Near(s.Position, 86.5, 87.5));
                Assert.Matches(@"^кукушка в \d+ бл\. \(пробная\)$", t.Do(".lhforest cuckoo"));
                t.Do("/run 4");
                Assert.Contains(Heard(t, "forest/cuckoo"), s => !Near(s.Position, 86.5, 87.5));
            }
            // visit 42 of the owl plan's cell (0, 0) perches on the crown at 11, 17
            using (var t = Start(Born(ForestSchedule.Owl, 0, 0, 42) - 1))
            {
                t.Do("/tp 20.5 51 20.5");
                t.Do("/time set 1");
                t.Do("/run 25");
                Assert.Contains(Heard(t, "forest/owl"), s => Near(s.Position, 11.5, 17.5));
                Assert.Matches(@"^неясыть в \d+ бл\. \(пробная\)$", t.Do(".lhforest owl"));
                var hoot = Assert.Single(Heard(t, "forest/owl"), s => !Near(s.Position, 11.5, 17.5));
                t.Do("/run 4");
                var answer = Assert.Single(Heard(t, "forest/owlcall"), s => !Near(s.Position, 11.5, 17.5));
                Assert.False(Near(answer.Position, hoot.Position.X, hoot.Position.Z, 0.1));
            }
        }

        [Fact]
        public void RunningCuckooAndOwlKeepTheirPerch()
        {
            // owls.json: 224 x 64 blocks of forest, where visit n of the cells (1, 0) and (0, 0) runs at
            // once, from the crowns A and B; next to B, nearer and earlier in the sweep, the bird heard
            // from A still calls from A
            foreach (var (pl, n, a, b, hour, word) in new[] { (ForestSchedule.Owl, 1592L, (220, 17), (114, 29), 1, "неясыть"),
                (ForestSchedule.Cuckoo, 9925L, (220, 19), (127, 40), 9, "кукушка") })
            {
                using var t = Start(Math.Max(Born(pl, 1, 0, n), Born(pl, 0, 0, n)) + 1, "owls.json");
                t.Do($"/time set {hour}");
                t.Do($"/tp {a.Item1 + 2.5} 51 {a.Item2 + 0.5}");
                t.Do("/run 2");
                Assert.InRange(Num(Line(t, 2), word + " в"), 0, 15);
                t.Do($"/tp {b.Item1 + 2.5} 51 {b.Item2 + 0.5}");
                t.Do("/run 2");
                Assert.InRange(Num(Line(t, 2), word + " в"), 90, 110);
            }
        }

        [Fact]
        public void TwigsSnapUnderTheWalker()
        {
            using var t = Start();
            t.Do("/tp 0.5 51 2.5");
            t.Do("/walkto 94.5 2.5 10");
            var twig = Assert.Single(Heard(t, "forest/twig"));
            Assert.Equal(EnumSoundType.Sound, twig.Params.SoundType);
            Assert.Equal(51.05, twig.Position.Y, 2);
        }

        [Fact]
        public void TwigsOnlyOnForestFloorOrSoilUnderACanopy()
        {
            using var t = Start();
            t.Do("/tp 0.5 51 52.5");
            t.Do("/walkto 94.5 52.5 10");                       // open soil
            t.Do("/tp 0.5 51 5.5");
            t.Do("/walkto 94.5 5.5 10 sneak");                  // forest floor, sneaking
            Assert.Empty(Heard(t, "forest/twig"));
            t.Do("/tp 54.5 51 60.5");
            for (int i = 0; i < 3; i++) t.Do($"/walkto {(i % 2 == 0 ? 94.5 : 54.5)} 60.5 10");   // soil under the birches
            Assert.Single(Heard(t, "forest/twig"));
        }

        [Fact]
        public void ForestCommandAndItsConfig()
        {
            string data = Path.Combine(Path.GetTempPath(), "talledex-test-" + Guid.NewGuid().ToString("N"));
            using (var t = Start(data: data))
            {
                var status = t.Do(".lhforest").Split('\n');
                Assert.Equal(3, status.Length);
                Assert.StartsWith("комары: активность", status[0]);
                Assert.StartsWith("дятел: ", status[1]);
                Assert.StartsWith("звуки леса", status[2]);
                Assert.Equal(string.Join("\n", status), t.Do(".lhforest что-то"));
            }
            // all three off in the file: no swarms, no woodpecker on its visit, no songs
            File.WriteAllText(Path.Combine(data, "ModConfig", "talledex-forestlife.json"), "{ \"Mosquitoes\": false, \"Woodpecker\": false, \"ForestSounds\": false }");
            using (var t = Start(Born(ForestSchedule.Peck, 0, 0, 33) + 1, data: data))
            {
                t.Do("/time set 19");
                t.Do("/tp 26.5 51 30.5");
                t.Do(".lhforest sing");
                t.Do("/run 6");
                Assert.Equal(0, Num(Line(t, 0), "активность"));
                Assert.StartsWith("дятел: нет рядом", Line(t, 1));
                Assert.Empty(Draws(t, "lhwmosq").Concat(Draws(t, "lhwpeck")));
                Assert.DoesNotContain(Heard(t, "talledex:sounds/"), s => Regex.IsMatch(s.Name, "forest/|insects/|woodpecker"));
            }
        }

        [Fact]
        public void ForestScheduleVisitsAndSpots()
        {
            var pl = ForestSchedule.Owl;
            double last = double.MinValue;
            int open = 0;
            for (long n = -50; n < 200; n++)
            {
                if (!ForestSchedule.Visit(4711, pl, -1, 2, n, out double born, out ulong h)) continue;
                open++;
                // the same visit for the same seed, cell and epoch; born in the first 0.6 of its epoch; never over a running one
                Assert.True(ForestSchedule.Visit(4711, pl, -1, 2, n, out double again, out ulong h2) && again == born && h2 == h);
                Assert.InRange(born, n * pl.Epoch, (n + 0.6) * pl.Epoch);
                Assert.True(born >= last + pl.Span);
                last = born;
                // spots keep a 5% margin inside the cell, negative cells too
                for (int s = 0; s < 8; s++)
                {
                    ForestSchedule.Spot(h, pl, -1, 2, s, out int x, out int z);
                    Assert.Equal(-1, ForestSchedule.CellOf(x, pl.Cell));
                    Assert.Equal(2, ForestSchedule.CellOf(z, pl.Cell));
                    Assert.InRange((double)x, -pl.Cell * 0.95 - 1, -pl.Cell * 0.05);
                }
            }
            Assert.InRange(open, 50, 110);
            // events: the last one due by a time, the same times EventAt gives, capped at max - 1
            ulong hh = 0x1234567890abcdef;
            for (int j = 0; j < 5; j++)
            {
                double at = ForestSchedule.EventAt(hh, 100, 50, j, 0, 2, 5, 10);
                Assert.Equal(j, ForestSchedule.LastEvent(hh, 100, 50, at + 1e-9, 5, 0, 2, 5, 10));
                Assert.Equal(j - 1, ForestSchedule.LastEvent(hh, 100, 50, at - 1e-9, 5, 0, 2, 5, 10));
            }
            Assert.Equal(4, ForestSchedule.LastEvent(hh, 100, 50, 1e9, 5, 0, 2, 5, 10));
            Assert.Equal(-1, ForestSchedule.Pick(hh, 5, new[] { 0f, -1f }, 2));
            Assert.Equal(1, ForestSchedule.Pick(hh, 5, new[] { 0f, 2f, -3f }, 3));
            Assert.Equal(3, ForestSchedule.DayPart(-1));
            Assert.Equal(0, ForestSchedule.DayPart(4.5));
            Assert.Equal(2, ForestSchedule.DayPart(21.4));
        }
    }
}
