using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using StandIn;
using Vintagestory.GameContent;
using Xunit;

namespace TalleDex.Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// Lists only the current frame's draws, so a program missing from the last stepped frame
        /// gives an empty list.
        /// </summary>
        static List<Draw> Draws(TestGame t, string program) => t.Game.Client.RenderApi.Frame.Where(d => d.Program == program).ToList();
        /// <summary>
        /// Returns every component of a uniform recorded as "0.5" or "(1, 2, 3)". It splits on
        /// comma plus space, so it depends on that exact spacing.
        /// </summary>
        static float[] U(Draw d, string name) =>
            d.Uniforms[name].Trim('(', ')').Split(", ").Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        /// <summary>
        /// Reads a static per-kind counter of stock spawns, which tests compare before and after a
        /// run.
        /// </summary>
        static int Vanilla(string kind) => WeatherSimulationParticles.VanillaSpawns[kind];
        /// <summary>
        /// Takes the first decimal number after the label, allowing an opening parenthesis between
        /// them. A missing label leaves the group empty, so float.Parse throws and the test fails.
        /// </summary>
        static float Status(TestGame t, string what) =>
            float.Parse(Regex.Match(t.Do(".talledex"), what + @" \(?([0-9]+\.[0-9]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        static readonly string[] Layers = { "lhwrain", "lhwsplash", "lhwsheet", "lhwdrip", "lhwwet" };

        /// <summary>
        /// Starts the weather world and applies temperature and rain before running. The `before`
        /// hook runs before Game.Start, and the caller owns and must dispose the returned game.
        /// </summary>
        static TestGame Rain(string temp = "12", string precip = "1", string run = "3", Action<Game> before = null)
        {
            var t = new TestGame("weather.json", beforeStart: before);
            t.Do("/weather temp " + temp);
            t.Do("/weather precip " + precip);
            t.Do("/run " + run);
            return t;
        }

        [Fact]
        public void RainDrawsItsLayersAndReplacesVanillaRain()
        {
            using var t = Rain();
            var rain = Draws(t, "lhwrain");
            // At the default quality rain is drawn as three layers, seeded 1, 2 and 3. Quality 1
            // drops this to two.
            Assert.Equal(new[] { "1", "2", "3" }, rain.Select(d => d.Uniforms["layerSeed"]));
            Assert.All(rain, d =>
            {
                Assert.True(d.Quads > 5000);
                Assert.Equal(d.Quads, U(d, "dropCount")[0]);
                Assert.Equal(-9.5f, U(d, "fallVel")[1]);
                Assert.True(U(d, "fallVel")[0] > 0);
            });
            // While the mod draws rain, the stock rain counter must not move.
            int before = Vanilla("rain");
            t.Do("/run 1");
            Assert.Equal(before, Vanilla("rain"));
            t.Do(".talledex quality 1");
            t.Do("/run 0.1");
            Assert.Equal(2, Draws(t, "lhwrain").Count);
            t.Do(".talledex off");
            before = Vanilla("rain");
            t.Do("/run 1");
            // With the mod off, stock rain spawns resume at about one per frame. The range leaves
            // one frame of slack for the one-second run.
            Assert.InRange(Vanilla("rain") - before, 19, 20);
        }

        [Fact]
        public void RainStaysVanillaWhenItsShaderDoesNotCompile()
        {
            // A later asset root wins, as a resource pack would: here it brings an empty lhwrain.vsh.
            var pack = Directory.CreateTempSubdirectory("talledex-pack").FullName;
            Directory.CreateDirectory(Path.Combine(pack, "talledex", "shaders"));
            File.WriteAllText(Path.Combine(pack, "talledex", "shaders", "lhwrain.vsh"), "");
            // The pack root is added in the hook so that it is in place when shaders load during
            // Start.
            using var t = Rain(before: g => g.Assets.Roots.Add(pack));
            // The status reports the rain program unusable while snow stays on.
            Assert.Contains("дождь НЕТ, снег да", t.Do(".talledex"));
            int before = Vanilla("rain");
            t.Do("/run 1");
            // Only the rain layer falls back to stock spawning, so splashes are still drawn.
            Assert.Equal(20, Vanilla("rain") - before);
            Assert.Empty(Draws(t, "lhwrain"));
            Assert.NotEmpty(Draws(t, "lhwsplash"));
        }

        [Fact]
        public void SnowDriftsWithTheWindAndReplacesVanillaSnow()
        {
            using var t = new TestGame("weather.json");
            t.Do("/weather wind 0.5");
            t.Do("/weather temp -5");
            t.Do("/weather precip 1");
            t.Do("/run 3");
            var snow = Draws(t, "lhwsnow");
            Assert.Equal(3, snow.Count);
            Assert.Empty(Draws(t, "lhwrain"));
            Assert.True(U(snow[0], "fallVel")[0] > 3);
            // boxDisp's x component grows by more than 1.5 in half a second, showing the snow box
            // carried by the wind.
            float x0 = U(snow[0], "boxDisp")[0];
            int before = Vanilla("snow");
            t.Do("/run 0.5");
            Assert.Equal(before, Vanilla("snow"));
            Assert.True(U(Draws(t, "lhwsnow")[0], "boxDisp")[0] - x0 > 1.5);
            t.Do(".talledex off");
            t.Do("/run 1");
            Assert.InRange(Vanilla("snow") - before, 19, 20);
        }

        [Fact]
        public void HailGoesThroughHailTweakAndBackToStock()
        {
            // This is not a `using` declaration, because the particle's stock values are checked
            // after Dispose.
            var t = new TestGame("weather.json");
            var hail = WeatherSimulationParticles.hailParticle;
            t.Do("/weather type hail");
            t.Do("/weather precip 1");
            t.Do("/run 1");
            // `hail` is the shared static particle, so its spawn count and its fields show what
            // the tweak did.
            int stock = Vanilla("hail"), spawned = t.Game.Particles.Spawns[hail];
            t.Do("/run 1");
            Assert.Equal(stock, Vanilla("hail"));
            // All 20 spawns in the second go through the tweak, and the stock counter does not
            // move.
            Assert.Equal(20, t.Game.Particles.Spawns[hail] - spawned);
            Assert.Equal(0.45f, hail.Bounciness);
            Assert.Equal(5f, hail.LifeLength);
            // Rainfall 1: ordinary stones from 0.33, big ones from 0.75.
            Assert.True(Math.Abs(hail.MinSize - 0.33f) < 1e-4 || Math.Abs(hail.MinSize - 0.75f) < 1e-4, hail.MinSize.ToString());
            // The top byte must be 255, the lowest byte 205–245 and the third byte 228–242.
            int c = hail.Color;
            Assert.Equal(255, (c >> 24) & 0xff);
            Assert.InRange(c & 0xff, 205, 245);
            Assert.InRange((c >> 16) & 0xff, 228, 242);
            Assert.Equal(-7.5f, hail.MinVelocity.Y);
            // A fault inside the tweak (no climate here) falls back to the stock spawn.
            var sim = t.Game.Client.Loader.GetModSystem<WeatherSystemClient>().simParticles;
            // Calling the private spawner with null arguments makes the tweak fail. The stock path
            // then counts exactly one spawn.
            typeof(WeatherSimulationParticles).GetMethod("SpawnHailParticles", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(sim, new object[] { t.Game.Particles, null, null, t.Game.Player.Entity.Pos, 1f });
            Assert.Equal(stock + 1, Vanilla("hail"));
            t.Do(".talledex off");
            t.Do("/run 1");
            Assert.Equal(stock + 21, Vanilla("hail"));
            // Disposing the game puts the stock bounciness 0.7 and life 3 back.
            t.Dispose();
            Assert.Equal(0.7f, hail.Bounciness);
            Assert.Equal(3f, hail.LifeLength);
        }

        [Fact]
        public void SplashesDrawOverTheSurfaceMap()
        {
            using var t = Rain();
            var s = Draws(t, "lhwsplash").Single();
            // There are 6000 splash quads at the default quality and 2400 at quality 0.
            Assert.Equal(6000, s.Quads);
            Assert.Equal("1", s.Uniforms["surfOn"]);
            // Splashes and rain bind the same surface-map texture.
            Assert.Equal(Draws(t, "lhwrain")[0].Uniforms["surfMap"], s.Uniforms["surfMap"]);
            t.Do(".talledex quality 0");
            t.Do("/run 0.1");
            Assert.Equal(2400, Draws(t, "lhwsplash").Single().Quads);
            t.Do(".talledex splashes");
            t.Do("/run 0.1");
            Assert.Empty(Draws(t, "lhwsplash"));
        }

        [Fact]
        public void SheetsOfHeavyRainNeedQualityOne()
        {
            using var t = Rain();
            var s = Draws(t, "lhwsheet").Single();
            // Sheets march 10 steps by default and 6 at quality 1. At quality 0 they vanish while
            // rain goes on.
            Assert.Equal(10, U(s, "marchSteps")[0]);
            Assert.True(U(s, "rainAmt")[0] > 0.5f);
            Assert.Equal(0, U(s, "snowAmt")[0]);
            t.Do(".talledex quality 1");
            t.Do("/run 0.1");
            Assert.Equal(6, U(Draws(t, "lhwsheet").Single(), "marchSteps")[0]);
            t.Do(".talledex quality 0");
            t.Do("/run 0.1");
            Assert.Empty(Draws(t, "lhwsheet"));
            Assert.NotEmpty(Draws(t, "lhwrain"));
        }

        [Fact]
        public void RoofsDripQuicklyInRainAndDryUpSlowlyBelowFreezing()
        {
            using var t = Rain("10", run: "4");
            float wet = Status(t, "капель да");
            Assert.True(wet > 0.5f, wet.ToString());
            var d = Draws(t, "lhwdrip").Single();
            Assert.Equal(3072, d.Quads);
            // The status prints two decimals, so the uniform is allowed a rounding gap of 0.006.
            Assert.Equal(wet, U(d, "dripAmt")[0], 0.006f);
            t.Do("/weather temp -5");
            t.Do("/run 5");
            float later = Status(t, "капель да");
            // Below freezing the roofs lose more than 0.01 of wetness in five seconds, but less
            // than a tenth of it.
            Assert.InRange(later, wet * 0.9f, wet - 0.01f);
        }

        [Fact]
        public void GroundWetsInRainAndDriesAfter()
        {
            using var t = Rain("15", run: "20");
            float wet = Status(t, "земля мокрая"), puddles = Status(t, "лужи");
            Assert.InRange(wet, 0.4f, 1f);
            Assert.InRange(puddles, 0.01f, wet);
            // The puddle amount must be positive and never exceed the ground wetness.
            Assert.Equal(wet, U(Draws(t, "lhwwet").Single(), "wetness")[0], 0.006f);
            t.Do("/weather precip 0");
            t.Do("/run 60");
            Assert.True(Status(t, "земля мокрая") < wet - 0.1f);
            Assert.True(Status(t, "лужи") < puddles);
        }

        [Fact]
        public void SurfaceMapIsBuiltAroundTheCameraAndPublished()
        {
            using var t = new TestGame("weather.json");
            t.Do("/run 0.5");
            // Building the map at start counts as one whole build.
            Assert.Contains("целиком сразу 1 раз", t.Do(".talledex perf"));
            Assert.Matches("вода [1-9][0-9]*, жар 5$", t.Do(".talledex perf"));
            var mod = t.Game.Client.Loader.GetModSystem<WeatherMod>();
            // `Map` is non-public, so it is read by reflection.
            var map = (SurfaceMap)typeof(WeatherMod).GetProperty("Map", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mod);
            Assert.Equal(81, map.SnowCells);
            Assert.True(map.SeaCells > 0);
            Assert.Equal(64.5, map.SeaX, 1);
            // Snow alone, without rain, brings the wet pass for its palette.
            Assert.True(U(Draws(t, "lhwwet").Single(), "snowFx")[0] > 0);
            // The texture the shaders read: height in eighths, kind in the third byte.
            Assert.Equal((-16, -16), (map.OriginX, map.OriginZ));
            var tex = t.Game.Client.RenderApi.Textures[map.TextureId];
            // Converts world x, z to a texture index. For example, Cell(48, 48) reads row 64,
            // column 64.
            int Cell(int x, int z) => tex[(z + 16) * SurfaceMap.N + x + 16];
            // The mask keeps the low 24 bits: height in eighths (51 × 8 = 408) below the kind in
            // bits 16–23.
            Assert.Equal(51 * 8 | SurfaceMap.KindSolid << 16, Cell(48, 48) & 0xffffff);
            // 407 eighths puts the water surface at 50.875.
            Assert.Equal(407 | SurfaceMap.KindWater << 16, Cell(36, 60) & 0xffffff);
            Assert.Equal(409 | SurfaceMap.KindSnow << 16, Cell(24, 70) & 0xffffff);
            Assert.Equal(SurfaceMap.KindHot, (Cell(42, 40) >> 16) & 0xff);
            // A cell with nothing recorded reads as 0.
            Assert.Equal(0, Cell(-10, -10));
            t.Do("/tp 90 51 48.5");
            t.Do("/run 0.05");
            Assert.Equal(26, map.OriginX);
        }

        [Fact]
        public void SurfaceMapRestsNearAndFreshRingsAfterTwoSecondsAndRebuildsAtOnceFarAway()
        {
            using var t = new TestGame("weather.json");
            t.Do("/run 0.5");
            // `perf reset` returns the report taken before zeroing. After half a second at rest,
            // nothing has stepped.
            Assert.StartsWith("карта поверхностей: шагов 0, в среднем 0 мкс, худший 0 мкс; кругов 0; целиком сразу 0 раз", t.Do(".talledex perf reset"));
            t.Do("/run 1");
            Assert.Contains("шагов 0", t.Do(".talledex perf"));
            t.Do("/run 1.5");
            // Standing still still earns one fresh ring after two seconds.
            Assert.Contains("кругов 1; целиком сразу 0 раз", t.Do(".talledex perf"));
            t.Do(".talledex perf reset");
            t.Do("/tp 60 51 48.5");
            t.Do("/run 0.05");
            // A short move costs one incremental step, not a rebuild.
            Assert.Matches("шагов 1, .*кругов 0; целиком сразу 0 раз", t.Do(".talledex perf"));
            t.Do("/tp 0.5 51 48.5");
            t.Do("/run 0.85");
            // The 59.5-block jump from x 60 rebuilds the whole map at once.
            Assert.Contains("кругов 1; целиком сразу 1 раз", t.Do(".talledex perf"));
        }

        [Theory]
        [InlineData("auto", "4", "1", "1", 0.5f, 0.5f, 0f)]
        [InlineData("auto", "2.8", "1", "1", 0f, 1f, 0f)]
        [InlineData("auto", "5.2", "1", "1", 1f, 0f, 0f)]
        [InlineData("hail", "12", "2", "1", 1f, 0f, 1f)]
        [InlineData("rain", "12", "1", "0.02", 0f, 0f, 0f)]
        [InlineData("auto", "NaN", "1", "1", 1f, 0f, 0f)]
        public void SkySplitsPrecipitationByTypeTemperatureAndDensity(string type, string temp, string density, string precip, float rain, float snow, float hail)
        {
            using var t = new TestGame("weather.json");
            t.Do("/weather type " + type);
            t.Do(".talledex density " + density);
            t.Do("/weather temp " + temp);
            t.Do("/weather precip " + precip);
            t.Do("/run 20");
            // Compared to two decimals, matching the status text.
            Assert.Equal(rain, Status(t, "дождь"), 2);
            Assert.Equal(snow, Status(t, "снег"), 2);
            Assert.Equal(hail, Status(t, "град"), 2);
        }

        [Fact]
        public void LayersFollowTheirSwitchesAndStopUnderWater()
        {
            using var t = Rain();
            foreach (var p in Layers) Assert.NotEmpty(Draws(t, p));
            foreach (var (word, p) in new[] { ("splashes", "lhwsplash"), ("sheets", "lhwsheet"), ("drips", "lhwdrip"), ("wet", "lhwwet") })
            {
                // Each switch is toggled twice, so the next iteration starts with every layer on
                // again.
                t.Do(".talledex " + word);
                t.Do("/run 0.05");
                Assert.Empty(Draws(t, p));
                Assert.NotEmpty(Draws(t, "lhwrain"));
                t.Do(".talledex " + word);
            }
            // y 46 is below the water surface (50.875 at that cell), so every rain layer stops.
            t.Do("/tp 36.5 46 60.5");
            t.Do("/run 1");
            foreach (var p in Layers) Assert.Empty(Draws(t, p));
        }
    }
}
