/*
 * Every test starts the terrain world through Start and drives blocks by calling the game's block
 * tick directly. TickUntil also runs the server's main-thread tasks after each tick, so changes
 * queued there take effect before the next check. TickTillChange returns a block's code after its
 * first change, or after the tick budget runs out. Tests that expect no change pass a smaller
 * budget and compare against the old code. Settings are changed through static config objects or
 * through a file written into ModConfig before start.
 */
using System;
using System.IO;
using System.Linq;
using TalleDex.Forest;
using TalleDex.Terrain;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace TalleDex.Tests
{
    /// <summary>
    /// Mud, drifts, forest growth and /lhterrain on tests/worlds/terrain.json: one chunk, soil top
    /// at y 12, a rock roof over 2..6 × 2..6, vanilla snow over x 16..31 z 0..12, forest floor
    /// under a birch at 24,26, oaks at 8,24 and 26,19. The world's own random ticks are off; the
    /// tests tick blocks as the game does.
    /// </summary>
    public class TerrainTests
    {
        /// <summary>
        /// Random ticks are zeroed before the caller's hook runs, so no block changes unless a test
        /// ticks it; the hook can still set its own value.
        /// </summary>
        static TestGame Start(Action<StandIn.Game> before = null) =>
            new("terrain.json", beforeStart: g => { g.RandomTicksPerChunk = 0; before?.Invoke(g); });

        /// <summary>
        /// The fourth argument is the dimension; 0 is the normal world.
        /// </summary>
        static BlockPos P(int x, int y, int z) => new(x, y, z, 0);
        static IBlockAccessor Ba(TestGame t) => t.Game.Server.World.BlockAccessor;
        /// <summary>
        /// Code is null-safe, so a block without a code gives null instead of throwing.
        /// </summary>
        static string Code(TestGame t, int x, int y, int z) => Ba(t).GetBlock(P(x, y, z)).Code?.ToString();

        static void Tick(TestGame t, int x, int y, int z) => t.Game.TickBlock(t.Game.Server.World, P(x, y, z));

        /// <summary>Ticks the block until done holds, at most n times; then main-thread tasks run.</summary>
        static bool TickUntil(TestGame t, int x, int y, int z, Func<bool> done, int n = 300)
        {
            // done is checked before each tick, so a block already in the wanted state is never
            // ticked. The server's event tick follows each block tick.
            for (int i = 0; i < n && !done(); i++) { Tick(t, x, y, z); t.Game.Server.Events.Tick(); }
            return done();
        }

        static string TickTillChange(TestGame t, int x, int y, int z, int n = 300)
        {
            // If nothing changed within n ticks, the old code is returned unchanged.
            string was = Code(t, x, y, z);
            TickUntil(t, x, y, z, () => Code(t, x, y, z) != was, n);
            return Code(t, x, y, z);
        }

        // ---------------- job 1: mud ----------------

        [Fact]
        public void OpenSoilTurnsToMudAfterRainAndDriesBack()
        {
            using var t = Start();
            t.Do("/lhterrain");
            t.Do("/weather precip 0.8");
            t.Do("/run 8");
            // The open soil at 10,12,10 outside the roof becomes mud.
            Assert.Equal("talledex:mud-medium-normal", TickTillChange(t, 10, 12, 10));
            // Under the roof the same rain makes no mud.
            Assert.Equal("game:soil-medium-normal", TickTillChange(t, 4, 12, 4, 100));
            t.Do("/weather precip 0");
            t.Do("/run 60");
            // After a long dry spell the same soil dries back.
            Assert.Equal("game:soil-medium-normal", TickTillChange(t, 10, 12, 10));
        }

        [Fact]
        public void MudNeedsBothRainThresholdsAndTheSwitches()
        {
            using var t = Start();
            t.Do("/lhterrain");
            // Steady drizzle stays under the 36 h threshold.
            t.Do("/weather precip 0.2");
            t.Do("/run 40");
            // Only 100 ticks are allowed here, because the test expects no change.
            Assert.Equal("game:soil-medium-normal", TickTillChange(t, 10, 12, 10, 100));
            // A day of downpour, then 16 dry hours: enough over 36 h, too little over 12 h.
            t.Do("/weather precip 1");
            t.Do("/run 12");
            Assert.Contains("за 12 ч — 10.", t.Do("/lhterrain"));
            t.Do("/weather precip 0");
            t.Do("/run 8");
            // The 12 h rain, which is too little after the dry stretch, keeps the soil from
            // turning to mud even though the 36 h rain is enough.
            Assert.Equal("game:soil-medium-normal", TickTillChange(t, 10, 12, 10, 100));
            // Mud doesn't dry while the 36 h rain is above DryRain36h.
            t.Do("/setblock 11 12 10 talledex:mud-low-sparse");
            Assert.Equal("talledex:mud-low-sparse", TickTillChange(t, 11, 12, 10, 100));
            // Wet again, but Mud off, then the mod switched off.
            t.Do("/weather precip 1");
            t.Do("/run 12");
            // Config is static, so switching Mud off takes effect at once without a restart.
            TerrainSystem.Config.Mud = false;
            Assert.Equal("game:soil-medium-normal", TickTillChange(t, 10, 12, 10, 100));
            TerrainSystem.Config.Mud = true;
            t.Do("/lhwildall off");
            Assert.Equal("game:soil-medium-normal", TickTillChange(t, 10, 12, 10, 100));
            t.Do("/lhwildall on");
            // The rain from before is still counted, so mud forms as soon as the mod is back on.
            Assert.Equal("talledex:mud-medium-normal", TickTillChange(t, 10, 12, 10));
        }

        // ---------------- job 2: drifts ----------------

        [Fact]
        public void SnowLayerBecomesADriftThatGrowsAndMeltsAway()
        {
            using var t = Start();
            t.Do("/weather temp -5");
            t.Do("/weather precip 0.9");
            // The first change of the vanilla snow layer at 22,13,6 is a powder drift of 4
            // eighths.
            Assert.Equal("talledex:drift-powder-4", TickTillChange(t, 22, 13, 6));
            // In 40 rounds every block of the snow area and the one above it is ticked, so
            // neighbours grow along and the cap of two eighths above neighbours doesn't hold the
            // middle back.
            for (int round = 0; round < 40; round++)
                for (int x = 16; x < 32; x++)
                    for (int z = 0; z < 13; z++) { Tick(t, x, 13, z); Tick(t, x, 14, z); }
            // If the block is not a BlockDrift, the cast gives null and Height > 4 becomes false,
            // so the test fails and reports the block code.
            var grown = Ba(t).GetBlock(P(22, 13, 6)) as BlockDrift;
            Assert.True(grown?.Height > 4, Code(t, 22, 13, 6));
            t.Do("/weather temp 6");
            t.Do("/weather precip 0");
            bool vanilla = false;
            // Ticking the upper block before the lower one lets a cap melt first. Up to 600 rounds
            // are allowed, and at least one round must show a vanilla snow layer before air.
            for (int i = 0; i < 600 && Code(t, 22, 13, 6) != "game:air"; i++)
            {
                Tick(t, 22, 14, 6);
                Tick(t, 22, 13, 6);
                vanilla |= Code(t, 22, 13, 6).StartsWith("game:snowlayer-");
            }
            Assert.True(vanilla);
            Assert.Equal("game:air", Code(t, 22, 13, 6));
        }

        [Fact]
        public void DriftGrowthIsCappedByCeilingNeighboursAndSnowfall()
        {
            using var t = Start();
            t.Do("/weather temp -5");
            t.Do("/weather precip 0.9");
            // The noise ceiling at 30,1 is 6 eighths; rock walls don't hold a drift back.
            foreach (var (x, z) in new[] { (29, 1), (31, 1), (30, 0), (30, 2), (19, 10), (21, 10), (20, 9), (20, 11) })
                t.Do($"/setblock {x} 13 {z} game:rock-granite");
            t.Do("/setblock 30 13 1 talledex:drift-powder-5");
            Assert.Equal("talledex:drift-powder-6", TickTillChange(t, 30, 13, 1));
            // A second run of 100 ticks still gives 6, so the ceiling holds.
            Assert.Equal("talledex:drift-powder-6", TickTillChange(t, 30, 13, 1, 100));
            // A drift may stand at most two eighths above its neighbours.
            t.Do("/setblock 12 13 3 talledex:drift-powder-4");
            // At 12,3, outside the snow area, a 4 with bare neighbours already stands more than
            // two eighths above them and doesn't grow.
            Assert.Equal("talledex:drift-powder-4", TickTillChange(t, 12, 13, 3, 100));
            // A second block (ceiling 15 here) needs very heavy snow.
            t.Do("/setblock 20 13 10 talledex:drift-powder-8");
            t.Do("/weather precip 0.52");
            TickUntil(t, 20, 13, 10, () => Code(t, 20, 14, 10) != "game:air", 100);
            // At 0.52 snowfall, 100 ticks put no second block on a full drift.
            Assert.Equal("game:air", Code(t, 20, 14, 10));
            t.Do("/weather precip 0.9");
            TickUntil(t, 20, 13, 10, () => Code(t, 20, 14, 10) != "game:air");
            // At 0.9 a powder-3 cap forms above, and the full drift below stays at 8.
            Assert.Equal("talledex:drift-powder-3", Code(t, 20, 14, 10));
            Assert.Equal("talledex:drift-powder-8", Code(t, 20, 13, 10));
        }

        [Fact]
        public void DriftsAgeWithTemperature()
        {
            using var t = Start();
            t.Do("/setblock 12 13 3 talledex:drift-powder-3");
            t.Do("/weather temp -1");
            // At -1 a powder drift turns wet; at -5 a wet drift turns to crust, keeping its height
            // of 3.
            Assert.Equal("talledex:drift-wet-3", TickTillChange(t, 12, 13, 3));
            t.Do("/weather temp -5");
            Assert.Equal("talledex:drift-crust-3", TickTillChange(t, 12, 13, 3));
            // Thawing under more snow: it turns wet instead of melting.
            t.Do("/setblock 14 13 3 talledex:drift-crust-8");
            t.Do("/setblock 14 14 3 talledex:drift-powder-2");
            t.Do("/weather temp 3");
            Assert.Equal("talledex:drift-wet-8", TickTillChange(t, 14, 13, 3));
        }

        [Fact]
        public void DriftsGiveWayAndBreakWithoutSupport()
        {
            using var t = Start();
            t.Do("/setblock 12 13 3 talledex:drift-powder-8");
            // /block reports the collision height: 0.25 for a lone powder-8, a full 1 with a cap
            // on top, none for wet and 0.5 for crust-4.
            Assert.Contains("collision to y 0.25,", t.Do("/block 12 13 3"));
            t.Do("/setblock 12 14 3 talledex:drift-powder-2");
            Assert.Contains("collision to y 1,", t.Do("/block 12 13 3"));
            t.Do("/setblock 13 13 3 talledex:drift-wet-4");
            Assert.Contains("collision none", t.Do("/block 13 13 3"));
            t.Do("/setblock 14 13 3 talledex:drift-crust-4");
            Assert.Contains("collision to y 0.5,", t.Do("/block 14 13 3"));
            // Taking the ground away breaks the drift and the cap on it, with their snowballs.
            t.Do("/setblock 12 12 3 air");
            Assert.Equal("game:air", Code(t, 12, 13, 3));
            Assert.Equal("game:air", Code(t, 12, 14, 3));
            // The 8-eighths drift drops 4 snowballs and the 2-eighths cap drops 1, in that order.
            Assert.Equal(new[] { "4x game:snowball-snow", "1x game:snowball-snow" }, t.Game.Drops.Select(d => d.stack.ToString()));
        }

        // ---------------- job 3: forest growth ----------------

        static Block Decor(TestGame t, int x, int y, int z, BlockFacing f) => Ba(t).GetDecor(P(x, y, z), f.Index);

        [Fact]
        public void MossSpreadsUnderTheCanopyAndPatchesLogs()
        {
            using var t = Start();
            // ForestDecor.Config is static and is set before ticking, just as in the storm test.
            ForestDecor.Config.Growth = 50;
            var carpet = t.Game.Server.World.GetBlock(new AssetLocation("talledex:moss-emerald-e0"));
            Ba(t).SetDecor(carpet, P(23, 12, 25), BlockFacing.UP);
            // Clearing 21,12,25 leaves an open side west of 22,12,25 for the fringe.
            t.Do("/setblock 21 12 25 air");
            // The forest floor beside it takes the carpet: both edges join, the open side gets a
            // fringe, the bare ground beside gets a spill, and diagonally a corner spill.
            Assert.True(TickUntil(t, 22, 12, 25, () => MossKit.IsCarpet(Decor(t, 22, 12, 25, BlockFacing.UP))));
            Assert.Equal("talledex:moss-emerald-e2", Decor(t, 22, 12, 25, BlockFacing.UP).Code.ToString());
            Assert.Equal("talledex:moss-emerald-e8", Decor(t, 23, 12, 25, BlockFacing.UP).Code.ToString());
            Assert.Equal("talledex:moss-emerald-fringe", Decor(t, 22, 12, 25, BlockFacing.WEST).Code.ToString());
            Assert.Equal("talledex:moss-emerald-s4", Decor(t, 22, 12, 24, BlockFacing.UP).Code.ToString());
            Assert.Equal("talledex:moss-emerald-x16", Decor(t, 21, 12, 26, BlockFacing.UP).Code.ToString());
            // Soil beside a trunk, where the noise leaves no carpet: a patch on the log's face.
            Assert.True(TickUntil(t, 25, 12, 19, () => Decor(t, 26, 13, 19, BlockFacing.WEST) != null, 2000));
            Assert.EndsWith("-patch", Decor(t, 26, 13, 19, BlockFacing.WEST).Code.Path);
            Assert.Null(Decor(t, 25, 12, 19, BlockFacing.UP));
        }

        [Fact]
        public void StormWindFellsALogAndOnlyStormWind()
        {
            using var t = Start();
            ForestDecor.Config.Growth = 50;
            // x 5..15 and z 17..27 hold the oak at 8,24 but neither the birch at 24,26 nor the oak
            // at 26,19.
            bool Fallen() => Enumerable.Range(5, 11).Any(x => Enumerable.Range(17, 11).Any(z => Code(t, x, 13, z).StartsWith("talledex:deadfall-")));
            // Without strong wind, 2000 ticks fell nothing.
            Assert.False(TickUntil(t, 10, 12, 22, Fallen, 2000));
            t.Do("/weather wind 1");
            Assert.True(TickUntil(t, 10, 12, 22, Fallen, 5000));
            var logs = Enumerable.Range(5, 11).SelectMany(x => Enumerable.Range(17, 11).Select(z => Code(t, x, 13, z)))
                .Where(c => c.StartsWith("talledex:deadfall-")).ToList();
            // One felled oak lies as 3 to 5 deadfall blocks.
            Assert.InRange(logs.Count, 3, 5);
            Assert.All(logs, c => Assert.StartsWith("talledex:deadfall-oak-", c));
        }

        [Fact]
        public void StrayMossIsCleaned()
        {
            using var t = Start();
            t.Do("/setblock 12 13 3 game:log-grown-oak-ud");
            var patch = t.Game.Server.World.GetBlock(new AssetLocation("talledex:moss-velvet-patch"));
            Ba(t).SetDecor(patch, P(12, 13, 3), BlockFacing.NORTH);
            // Moss on a log stays; once leaves take the log's place, it hangs in the air.
            Assert.False(TickUntil(t, 12, 12, 3, () => Decor(t, 12, 13, 3, BlockFacing.NORTH) == null, 100));
            t.Do("/setblock 12 13 3 game:leaves-grown-oak");
            Assert.True(TickUntil(t, 12, 12, 3, () => Decor(t, 12, 13, 3, BlockFacing.NORTH) == null));
            // Only the decor goes; the leaves stay.
            Assert.Equal("game:leaves-grown-oak", Code(t, 12, 13, 3));
        }

        // ---------------- job 4: /lhterrain ----------------

        [Fact]
        public void LhterrainPrintsReadingsAndResetNeedsControlserver()
        {
            using var t = Start();
            t.Do("/weather temp -5");
            t.Do("/lhterrain reset");
            // Twenty ticks each are given to soil at 10,12,10 and snow at 20,13,5 after the
            // counters are reset.
            for (int i = 0; i < 20; i++) { Tick(t, 10, 12, 10); Tick(t, 20, 13, 5); }
            var lines = t.Do("/lhterrain").Split('\n');
            Assert.Equal(6, lines.Length);
            Assert.StartsWith("грязь: дожди здесь за 36 ч — 0.0", lines[0]);
            Assert.StartsWith("сугробы: потолок здесь 15/8 бл.", lines[1]);
            Assert.StartsWith("  почва (грязь, мох, валежник): 20 вызовов", lines[3]);
            Assert.Equal("  лесная подстилка (мох): вызовов не было", lines[4]);
            Assert.StartsWith("  снег (сугробы): 20 вызовов", lines[5]);
            // Without controlserver the reset is refused and the counts stay at 20.
            t.Game.Player.Privileges.Remove("controlserver");
            Assert.Equal("Error: сброс замера — только с правом controlserver", t.Do("/lhterrain reset"));
            Assert.Contains("20 вызовов", t.Do("/lhterrain"));
            t.Game.Player.Privileges.Add("controlserver");
            Assert.Equal("замер тиков сброшен", t.Do("/lhterrain reset"));
            Assert.Contains("почва (грязь, мох, валежник): вызовов не было", t.Do("/lhterrain"));
        }

        // ---------------- config ----------------

        /// <summary>Starts with talledex-terrain.json holding text.</summary>
        static TestGame WithConfig(string text) => Start(g =>
        {
            // The file is written in the hook, so it is in place before the mod reads its config
            // at start.
            Directory.CreateDirectory(Path.Combine(g.DataPath, "ModConfig"));
            File.WriteAllText(Path.Combine(g.DataPath, "ModConfig", "talledex-terrain.json"), text);
        });

        [Theory]
        [InlineData(0.75f, 0.55f)]
        [InlineData(0.7f, 0.7f)]
        public void AnOldConfigIsMigratedOnce(float before, float after)
        {
            // InvariantCulture keeps the decimal point a dot under any locale, so the file stays
            // valid JSON.
            using var t = WithConfig("{ \"Version\": 1, \"VeryHeavySnow\": " + before.ToString(System.Globalization.CultureInfo.InvariantCulture) + " }");
            // Migration turns 0.75 into 0.55 and keeps 0.7 as it is.
            Assert.Equal(after, TerrainSystem.Config.VeryHeavySnow);
            // The migrated config is saved back as Version 2 holding the same value.
            var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<TerrainConfig>(t.Config("talledex-terrain.json"));
            Assert.Equal(2, saved.Version);
            Assert.Equal(after, saved.VeryHeavySnow);
        }

        [Fact]
        public void AnUnreadableConfigIsLeftForTheUserAndDefaultsRun()
        {
            // This text is a trailing comma with no closing brace, so it can't be parsed.
            const string broken = "{ \"Version\": 1, \"VeryHeavySnow\": 0.9,";
            using var t = WithConfig(broken);
            // The default 0.55 is used, and the broken file is kept exactly as written.
            Assert.Equal(0.55f, TerrainSystem.Config.VeryHeavySnow);
            Assert.Equal(broken, t.Config("talledex-terrain.json"));
        }
    }
}
