/*
 * Birds through the stand-in game: the shared clock, scheduled flocks and their draws, voices,
 * trial flocks, crows to carrion; then the schedule's hash and slots, carrion reachability and the
 * clock's offset rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using StandIn;
using TalleDex.Render;
using Xunit;

namespace TalleDex.Tests
{
    // birds.json: seed 7, a 320-block square, server clock at 5800 s, noon in June. The schedule then
    // has crows over land and gulls over the salt water; a hawk is born at 3947 s.
    public class BirdTests
    {
        static TestGame Birds(Action<JObject> edit = null)
        {
            if (edit == null) return new TestGame("birds.json");
            var j = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "worlds", "birds.json")));
            edit(j);
            var path = Path.Combine(Path.GetTempPath(), "talledex-birds-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, j.ToString());
            return new TestGame(path);
        }

        static TestGame Quiet() => Birds(j => j["clock"]["server"] = 3600);   // no scheduled flock then

        static List<Draw> Draws(TestGame t) => t.Game.Client.RenderApi.Frame.Where(d => d.Program == "lhwbird").ToList();

        static List<Sound> Heard(TestGame t) => t.Game.Sounds.Report().Where(s => s.Name.Contains("/birds/")).ToList();

        static double Flat(Sound s, double x, double z) => Math.Sqrt(Math.Pow(s.Position.X - x, 2) + Math.Pow(s.Position.Z - z, 2));

        [Fact]
        public void TheClockSyncsOnJoinAndAJumpReplans()
        {
            using var t = Birds();
            Assert.True(BirdClock.Synced);
            Assert.Equal(5800, BirdClock.Now, 2);   // the server's clock, not the client's 20 s
            t.Do("/run 1");
            string before = t.Do(".talledex birdlist");
            Assert.Contains("Crows", before);
            // The server stands still for 5 s: the next 30 s message is a jump, and the flocks are planned anew.
            t.Do("/clock stall 5");
            Assert.Equal(t.Game.Server.ElapsedMs / 1000.0 + 5, BirdClock.Now, 2);
            t.Do("/run 30");
            Assert.Equal(1, BirdClock.Jumps);
            Assert.InRange(BirdClock.Now - t.Game.Server.ElapsedMs / 1000.0, 0, 0.051);   // the message is one 50 ms step old
            // planned anew at the jump a second ago (5830 s), so both flocks are still fading in
            Assert.All(Draws(t), d => Assert.True(float.Parse(d.Uniforms["amount"], CultureInfo.InvariantCulture) < 0.3f));
        }

        [Fact]
        public void ScheduledFlocksAppearAreDrawnAndFade()
        {
            string list;
            using (var t = Birds())
            {
                t.Do("/run 1");
                list = t.Do(".talledex birdlist");
                Assert.Equal("Птицы: Crows ×7 в 63 бл., Gulls ×10 в 79 бл.", list);
                var d = Draws(t);
                Assert.Equal(new[] { "1", "4" }, d.Select(x => x.Uniforms["flockType"]));
                Assert.All(d, x => Assert.Equal(32 * 33, x.Indices));   // 7 crows, 10 gulls: the 32-bird mesh
                // The crows' life ends: they fly off and fade, the gulls stay.
                t.Do("/run 60");
                Assert.True(float.Parse(Draws(t)[0].Uniforms["amount"], CultureInfo.InvariantCulture) < 1);
                t.Do("/run 20");
                Assert.StartsWith("Птицы: Gulls ×", t.Do(".talledex birdlist"));
                Assert.Single(Draws(t));
                t.Do(".talledex birds");
                t.Do("/run 1");
                Assert.Equal("Птицы: нет", t.Do(".talledex birdlist"));
                Assert.Empty(Draws(t));
            }
            using (var t = Birds())
            {
                t.Do("/run 1");
                Assert.Equal(list, t.Do(".talledex birdlist"));   // same seed, same clock: same flocks
            }
        }

        [Fact]
        public void TheScheduleKeepsToHourSeasonWeatherAndSaltWater()
        {
            using (var t = Birds(j => j["calendar"]["hour"] = 0))
            {
                t.Do("/run 3");
                Assert.Equal("Птицы: нет", t.Do(".talledex birdlist"));
            }
            using (var t = Birds(j => { j["clock"]["server"] = 3960; j["calendar"]["month"] = 1; }))
            {
                t.Do("/run 3");
                Assert.DoesNotContain("Hawk", t.Do(".talledex birdlist"));   // no hawk in winter
            }
            using (var t = Birds(j => { j["clock"]["server"] = 3900; j["weather"] = new JObject { ["precip"] = 1 }; }))
            {
                t.Do("/run 60");
                Assert.DoesNotContain("Hawk", t.Do(".talledex birdlist"));   // born at 3947 in the rain
                t.Do("/weather precip 0");
                t.Do("/run 30");
                Assert.StartsWith("Птицы: Hawk ×1", t.Do(".talledex birdlist"));
            }
            using (var t = Birds(j => j["ponds"][0]["block"] = "game:water-still-7"))
            {
                t.Do("/run 3");
                Assert.Equal("Птицы: Crows ×7 в 63 бл.", t.Do(".talledex birdlist"));   // no gulls over fresh water
            }
        }

        [Fact]
        public void VoicesCallFromTheFlockQuieterIndoorsNoneMutedOrUnderwater()
        {
            using var t = Quiet();
            t.Do("/tp 220.5 41 190.5");
            t.Do("/run 1");
            foreach (var k in new[] { "crows", "geese", "gulls", "hawk", "starlings" }) t.Do(".talledex birds " + k);
            t.Do("/run 10");
            var cam = t.Game.Player.Entity.CameraPos;
            var heard = Heard(t);
            foreach (var n in new[] { "crow", "goose", "gull", "buzzard" })
                Assert.Contains(heard, s => s.Name.Contains("/" + n) && !s.Params.ShouldLoop);
            Assert.InRange(Flat(heard.First(s => s.Name.Contains("buzzard")), cam.X, cam.Z), 25, 35);   // the hawk, 30 blocks out
            var loop = heard.Single(s => s.Name.EndsWith("starlings.ogg"));
            Assert.True(loop.IsPlaying && loop.Params.ShouldLoop);
            Assert.InRange(Flat(loop, cam.X, cam.Z), 60, 80);   // the murmuration, 70 blocks out

            // Crow calls, taken back to full volume by their distance: a quarter of it under a roof.
            double Gain()
            {
                t.Do("/run 20");
                var v = Heard(t).Where(s => s.Name.Contains("/crow"))
                    .Select(s => (d: Math.Sqrt(Math.Pow(s.Position.X - cam.X, 2) + Math.Pow(s.Position.Y - cam.Y, 2) + Math.Pow(s.Position.Z - cam.Z, 2)), v: s.Volume))
                    .Where(x => x.d < 54).Select(x => x.v / Math.Exp(-x.d / 70)).ToList();
                Assert.NotEmpty(v);
                return v.Average();
            }
            double outside = Gain();
            t.Do("/setblock 220 44 190 game:rock-granite");
            t.Do("/run 1");
            Heard(t);
            Assert.InRange(Gain() / outside, 0.24, 0.26);

            t.Do(".talledex sound");
            t.Do("/run 10");
            Heard(t);
            t.Do("/run 10");
            Assert.DoesNotContain(Heard(t), s => s.IsPlaying || !s.Params.ShouldLoop);
            t.Do(".talledex sound");
            t.Do("/tp 172.5 36 174.5");   // into the pond
            t.Do("/run 10");
            Heard(t);
            t.Do("/run 10");
            Assert.DoesNotContain(Heard(t), s => s.IsPlaying || !s.Params.ShouldLoop);
        }

        [Fact]
        public void TrialFlocksComeNearTheirErrorsAndTheList()
        {
            using var t = Quiet();
            t.Do("/run 1");
            foreach (var k in new[] { "Starlings", "Crows", "Geese", "Hawk", "Gulls" })
                Assert.Equal($"Пробная стая: {k} (пробная — видна только вам).", t.Do(".talledex birds " + k.ToLowerInvariant()));
            t.Do(".talledex birds crows");   // the same kind again replaces the first
            Assert.Equal("Error: Вид: starlings, crows, geese, hawk, gulls, carrion.", t.Do(".talledex birds owls"));
            t.Do("/run 1");
            var list = t.Do(".talledex birdlist");
            Assert.Matches(@"^Птицы: Starlings ×\d+ в \d+ бл\. \(своя\), Geese ×\d+ в \d+ бл\. \(своя\), Hawk ×\d в \d+ бл\. \(своя\), Gulls ×\d+ в \d+ бл\. \(своя\), Crows ×\d+ в \d+ бл\. \(своя\)$", list);
            Assert.Equal(5, Draws(t).Count);
            // The geese fade out over 10 s once their pass is over.
            t.Do("/run 50");
            Assert.DoesNotContain("Geese", t.Do(".talledex birdlist"));
            t.Do(".talledex birds");
            Assert.Equal("Error: Птицы выключены: .talledex birds — включить.", t.Do(".talledex birds crows"));
        }

        [Fact]
        public void CrowsComeToCarrionAndSettleByIt()
        {
            using var t = Birds();
            t.Do("/run 1");
            Assert.Equal("spawned game:wolf id 2", t.Do("/entity spawn game:wolf 175 41 185"));
            t.Do("/entity kill 2");
            t.Do("/run 30");
            Assert.DoesNotContain("своя", t.Do(".talledex birdlist"));   // id 2 is due after 36 s
            t.Do("/run 90");
            Assert.Contains("Crows ×", t.Do(".talledex birdlist").Split(", ").Last());
            var down = Heard(t).Where(s => s.Name.Contains("/crow") && s.Position.Y < 42).ToList();
            Assert.NotEmpty(down);
            Assert.All(down, s => { Assert.Equal(41.3, s.Position.Y, 2); Assert.InRange(Flat(s, 175.5, 185.5), 0, 10); });

            // The trial: a body 25 blocks ahead (yaw 0 looks to -Z).
            Assert.StartsWith("Пробная стая: вороны летят на падаль в 25 блоках", t.Do(".talledex birds carrion"));
            t.Do("/run 5");                // the flock for the new body replaces the first
            Heard(t);
            t.Do("/run 85");
            down = Heard(t).Where(s => s.Name.Contains("/crow") && s.Position.Y < 42).ToList();
            Assert.NotEmpty(down);
            Assert.All(down, s => Assert.InRange(Flat(s, 160.5, 175.5), 0, 10));
        }

        [Fact]
        public void NoCrowsAtNightInRainOutOfReachOrRange()
        {
            using var t = Birds();
            t.Do("/run 1");
            bool Came() => t.Do(".talledex birdlist").Contains("своя");
            void Kill(string at) { var id = t.Do("/entity spawn game:deer " + at).Split(' ').Last(); t.Do("/entity kill " + id); }
            t.Do("/time set 0");
            Kill("160 41 174");            // id 2, due 36 s
            t.Do("/run 40");
            Assert.False(Came());
            t.Do("/time set 12");
            t.Do("/weather precip 1");
            Kill("160 41 174");            // id 3, due 29 s
            t.Do("/run 30");
            Assert.False(Came());
            t.Do("/weather precip 0");
            Kill("146 41 174");            // id 4, under the stone slab 9 m up, due 42 s
            t.Do("/run 45");
            Assert.False(Came());
            t.Do("/entity spawn game:deer 0 41 0");   // id 5 (its chance is against crows)
            Kill("172 36 174");            // id 6, in the pond, due 17 s
            Kill("10 41 10");              // id 7, 240 blocks off
            t.Do("/run 35");
            Assert.False(Came());
            t.Do("/entity spawn game:deer 0 41 0");   // id 8
            Kill("160 41 174");            // id 9, due 36 s
            t.Do("/run 40");
            Assert.True(Came());
        }

        [Fact]
        public void TheScheduleHashesAndKeepsSlotsApart()
        {
            ulong h = BirdSchedule.Hash(7, 1, 0, 0, 9);
            Assert.Equal(h, BirdSchedule.Hash(7, 1, 0, 0, 9));
            Assert.Equal(5, new[] { BirdSchedule.Hash(8, 1, 0, 0, 9), BirdSchedule.Hash(7, 2, 0, 0, 9), BirdSchedule.Hash(7, 1, -1, 0, 9),
                BirdSchedule.Hash(7, 1, 0, -1, 9), BirdSchedule.Hash(7, 1, 0, 0, 10) }.Where(x => x != h).Distinct().Count());
            var u = Enumerable.Range(0, 4000).Select(i => BirdSchedule.U(BirdSchedule.Hash(1, 0, i, 0, 0), i % 7)).ToList();
            Assert.All(u, x => Assert.InRange(x, 0, 0.99999999));
            Assert.InRange(u.Average(), 0.48, 0.52);

            // Open slots start in the first 0.6 of their epoch and never overlap a running one.
            double last = double.NegativeInfinity;
            int open = 0;
            for (long e = -50; e < 2000; e++)
            {
                if (!BirdSchedule.Slot(3, 0, 2, -5, e, 150, 0.45, 460, out double born, out ulong hh)) continue;
                Assert.Equal(BirdSchedule.Hash(3, 0, 2, -5, e), hh);
                Assert.InRange(born, e * 150, e * 150 + 90);
                Assert.True(born >= last + 460);
                last = born; open++;
            }
            Assert.InRange(open, 100, 0.45 * 2050);
            Assert.False(BirdSchedule.Slot(3, 0, 2, -5, 4, 150, 0, 460, out _, out _));
            Assert.True(Enumerable.Range(0, 100).All(e => BirdSchedule.Slot(3, 0, 2, -5, e, 150, 1, 59, out _, out _)));
        }

        [Fact]
        public void CarrionIsReachableFromAboveOnly()
        {
            // A column from y 0 up: '#' solid, '~' liquid, anything else open.
            static CarrionCellAt Column(string c) => y => y < 0 || y >= c.Length ? CarrionCell.Open : c[y] == '#' ? CarrionCell.Solid : c[y] == '~' ? CarrionCell.Liquid : CarrionCell.Open;
            string ground = new string('#', 41);                                     // top block at 40
            Assert.True(CarrionRules.Reachable(40, 41.0, Column(ground)));
            Assert.False(CarrionRules.Reachable(42, 39.0, Column(new string('#', 39) + "~~~")));   // under water
            Assert.True(CarrionRules.Reachable(47, 41.0, Column(ground + "......#")));   // a roof 6 m up
            Assert.False(CarrionRules.Reachable(48, 41.0, Column(ground + ".......#")));   // 7 m up
            Assert.True(CarrionRules.Reachable(48, double.NaN, Column(ground + ".......#")));
            Assert.False(CarrionRules.Reachable(42, double.NaN, Column(ground + "#~")));   // water on top
            Assert.False(CarrionRules.Reachable(0, 41.0, Column(ground)));   // no column
        }

        [Fact]
        public void TheClockEasesSmallDriftAndJumpsPastTwoSeconds()
        {
            using var t = Birds();
            // A message reaches the client one 50 ms step before the client's clock moves on, so its
            // target is 0.05 s ahead of the server's clock; the drift here is counted from there.
            double Drift() => BirdClock.Now - t.Game.Server.ElapsedMs / 1000.0 - 0.05;
            t.Do("/clock stall 1");
            t.Do("/run 30");               // 0.95 s: the 30 s message takes 30% of it away
            Assert.InRange(Drift(), 0.664, 0.666);
            t.Do("/clock stall 1.2");
            t.Do("/run 30");               // 1.865 s: still eased
            Assert.InRange(Drift(), 1.305, 1.306);
            Assert.Equal(0, BirdClock.Jumps);
            t.Do("/clock stall 0.8");
            t.Do("/run 30");               // 2.105 s: taken at once, and counted as a jump
            Assert.InRange(Drift(), -0.001, 0.001);
            Assert.Equal(1, BirdClock.Jumps);
        }
    }
}
