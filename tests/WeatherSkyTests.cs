/*
 * Weather on screen, part 2: the air pass, heat lightning, far rain, the frost overlay, vapour, the
 * sky pass and its events, and the smoke look, through the stand-in's recorded draws and programs;
 * then the rules they rest on (SkyEvents' schedule, heat lightning's idle and burst phases, the far
 * map's passes).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StandIn;
using TalleDex.Render;
using Vintagestory.API.Client;
using Vintagestory.GameContent;
using Xunit;

namespace TalleDex.Tests
{
    public class WeatherSkyTests
    {
        static IEnumerable<Draw> Draws(TestGame t, string program) => t.Game.Client.RenderApi.Frame.Where(d => d.Program == program);

        /// <summary>Component i of a recorded uniform: "0.5" or "(1, 2, 3)".</summary>
        static float U(Draw d, string name, int i = 0) =>
            float.Parse(d.Uniforms[name].Trim('(', ')').Split(',')[i], CultureInfo.InvariantCulture);

        /// <summary>Steps frame by frame, gathering the draws of one program.</summary>
        static List<Draw> Collect(TestGame t, string program, double seconds)
        {
            var all = new List<Draw>();
            for (int i = 0; i < seconds / t.Game.Dt; i++) { t.Game.Step(); all.AddRange(Draws(t, program)); }
            return all;
        }

        [Fact]
        public void AirPassShowsDawnFogAndStormToneAndStopsWhenOff()
        {
            using var t = new TestGame();
            t.Do("/weather temp 4"); t.Do("/weather wind 0"); t.Do("/time set 6.3");
            t.Do("/run 12");
            var mist = Draws(t, "lhwair").Single(d => d.Uniforms["airPass"] == "1");
            Assert.True(U(mist, "mistAmt") > 0.3f);
            Assert.Equal(3f, U(mist, "mistHeight"));                 // fog and mist lie 3 deep
            Assert.Equal(EnumBlendMode.PremultipliedAlpha, mist.Blend);

            t.Do("/time set 12"); t.Do("/weather temp 14"); t.Do("/weather precip 1");
            t.Do("/run 10");
            var tone = Draws(t, "lhwair").Single(d => d.Uniforms["airPass"] == "0");
            Assert.Equal(EnumBlendMode.Brighten, tone.Blend);
            Assert.True(U(tone, "tone", 0) < 0.95f && U(tone, "tone", 0) < U(tone, "tone", 2));   // greyer and colder under the storm
            Assert.True(U(tone, "hazeAmt") > 0.5f && U(tone, "flatten") > 0.3f);

            Assert.Contains("Воздух нет", t.Do(".talledex air"));
            t.Do("/run 1");
            Assert.Empty(Draws(t, "lhwair"));
            Assert.Contains("\"Air\": false", t.Config("talledex-client.json"));
        }

        [Fact]
        public void HeatTestFlashesInTheAirPassEvenByDay()
        {
            using var t = new TestGame();
            // By day heat lightning stays idle: no flash in ten seconds.
            Assert.DoesNotContain(Collect(t, "lhwair", 10), d => U(d, "heatFlash") > 0);
            t.Do(".talledex heattest");
            var flashes = Collect(t, "lhwair", 1).Where(d => U(d, "heatFlash") > 0).ToList();
            Assert.NotEmpty(flashes);
            Assert.All(flashes, d => Assert.InRange(U(d, "heatShape", 0), 0.05f, 0.3f));
        }

        [Fact]
        public void FarRainTrialStormIsMappedOverFramesAndDrawnMultiplied()
        {
            using var t = new TestGame();
            t.Do(".talledex farrain");
            // 48 x 48 cells at 24 a frame: the first map is finished on frame 96.
            for (int i = 0; i < 95; i++) t.Game.Step();
            Assert.Empty(Draws(t, "lhwfar"));
            Assert.Contains("самый сильный в округе 0.00, пробное пятно вкл", t.Do(".talledex"));
            t.Game.Step();
            var far = Draws(t, "lhwfar").Single();
            Assert.Equal(EnumBlendMode.Multiply, far.Blend);
            Assert.Contains("самый сильный в округе 1.00", t.Do(".talledex"));
            // The wettest cell is 220 blocks ahead (the player looks towards -Z).
            var map = t.Game.Client.RenderApi.Textures[int.Parse(far.Uniforms["precipMap"].Substring(3).Split('@')[0])];
            int best = Enumerable.Range(0, map.Length).OrderByDescending(i => map[i] & 0xFF).First();
            float x = U(far, "precipOrigin", 0) + (best % 48 + 0.5f) * 24, z = U(far, "precipOrigin", 1) + (best / 48 + 0.5f) * 24;
            Assert.InRange(x, -24, 24);
            Assert.InRange(z, -244, -196);

            Assert.Contains("убран", t.Do(".talledex farrain"));
            for (int i = 0; i < 96; i++) t.Game.Step();
            Assert.Empty(Draws(t, "lhwfar"));
            Assert.Contains("самый сильный в округе 0.00.", t.Do(".talledex"));
        }

        [Fact]
        public void FrostOverlayDrawsOverTheSceneCopyAndHidesVanillaFrostWhileOn()
        {
            using var t = new TestGame();
            var ren = (EntityShapeRenderer)t.Game.Player.Entity.Properties.Client.Renderer;
            int blits = OpenTK.Graphics.OpenGL.GL.Blits;
            t.Do("/freezing 1");
            t.Do("/run 3");
            var frost = Draws(t, "lhwfrost").Single();
            Assert.InRange(U(frost, "frost"), 0.4f, 0.6f);            // builds at 0.25 a second
            Assert.NotEqual("tex11@1", frost.Uniforms["sceneTex"]);     // its own copy, not the scene it draws into
            Assert.True(OpenTK.Graphics.OpenGL.GL.Blits > blits);
            Assert.Equal(0f, t.Game.Client.RenderApi.ShaderUniforms.FrostVignetting);
            Assert.Equal(0f, ren.frostAlpha);

            // The heartbeat slows as frost deepens: about 70 a minute at first, 30 at full frost.
            var beats = Collect(t, "lhwfrost", 12).Select(d => U(d, "beat")).ToList();
            int peaks = Enumerable.Range(1, beats.Count - 2).Count(i => beats[i] > 0.8f && beats[i] >= beats[i - 1] && beats[i] > beats[i + 1]);
            Assert.InRange(peaks, 5, 10);

            t.Do(".talledex frost");
            t.Do("/run 2");
            Assert.Empty(Draws(t, "lhwfrost"));
            Assert.Equal(1f, t.Game.Client.RenderApi.ShaderUniforms.FrostVignetting);
            Assert.True(ren.frostAlpha > 0.5f);                         // the model frost is back too
        }

        [Fact]
        public void VapourBreathMistSteamAndHaze()
        {
            using var t = new TestGame();
            t.Do("/weather temp -12"); t.Do("/weather wind 0");
            t.Do("/setblock 29 51 32 game:lava-still-7");
            t.Do("/entity spawn game:wolf-male 36.5 51 28.5");
            var mesh = t.Game.Client.RenderApi.Meshes.Values.Single(m => m.Data.CustomFloats?.Values.Length == 16 * 700);   // the vapour pool
            var seen = new HashSet<int>();
            bool wolfBreath = false;
            void Watch(double seconds)
            {
                for (int s = 0; s < seconds / t.Game.Dt; s++)
                {
                    t.Game.Step();
                    if (!Draws(t, "lhwvapor").Any()) continue;
                    for (int q = 0; q < mesh.Data.VerticesCount / 4; q++)
                    {
                        int kind = (int)mesh.Data.CustomFloats.Values[q * 16 + 3];
                        seen.Add(kind);
                        var p = mesh.Data.xyz;
                        if (kind == VaporRenderer.Breath && Math.Sqrt(p[q * 12] * p[q * 12] + p[q * 12 + 2] * p[q * 12 + 2]) > 3) wolfBreath = true;
                    }
                }
            }
            Watch(8);
            Assert.Subset(seen, new HashSet<int> { VaporRenderer.Breath, VaporRenderer.Mist, VaporRenderer.Steam });
            Assert.True(wolfBreath);
            Assert.DoesNotContain(VaporRenderer.Haze, seen);

            // Ground haze: a warm, wet, dry-aired day.
            t.Do("/setblock 29 51 32 air");
            t.Do("/weather temp 20");
            WeatherSystemClient.CurrentEnvironmentWetness4h = 1;
            t.Do("/run 3");
            seen.Clear();
            Watch(4);
            WeatherSystemClient.CurrentEnvironmentWetness4h = 0;
            Assert.Contains(VaporRenderer.Haze, seen);
            Assert.DoesNotContain(VaporRenderer.Breath, seen);
        }

        [Fact]
        public void SkyPassRainbowMeteorsCometAndEclipse()
        {
            using var t = new TestGame();
            // A low morning sun and rain 270 blocks off: a rainbow.
            t.Do("/time set 7"); t.Do("/storm 300 32 120 1");
            t.Do("/run 12");
            Assert.True(U(Draws(t, "lhwsky").Single(), "rainbow") > 0.05f);

            // Full moon at midnight.
            t.Do("/storm clear"); t.Do("/time day 8"); t.Do("/time set 0");
            Assert.Contains("звездопад", t.Do(".talledex meteors"));
            t.Do(".talledex comet");
            t.Do(".talledex eclipse");
            t.Do("/run 20");
            var sky = Draws(t, "lhwsky").Single();
            Assert.Equal(EnumRenderStage.Opaque, sky.Stage);
            Assert.Equal(1f, U(sky, "meteorTest"));
            Assert.Equal(1f, U(sky, "comet", 3));
            Assert.True(U(sky, "moonBright") < 0.2f);
            var moon = Draws(t, "celestialobject").Single(d => d.Uniforms["isMoon"] == "1");
            Assert.Equal(1f, U(moon, "lhEclipse", 2));
            Assert.InRange(U(moon, "lhEclipse", 0), -0.5f, 0.5f);      // the shadow is mid-way across
            t.Do("/run 21");
            Assert.Equal(0f, U(Draws(t, "celestialobject").Single(d => d.Uniforms["isMoon"] == "1"), "lhEclipse", 2));
            Assert.Contains("выключен", t.Do(".talledex meteors"));
            SkyEvents.CometTestUntil = -1;
        }

        [Fact]
        public void SmokeLookSwitchesTheParticleProgram()
        {
            using var t = new TestGame();
            var p = t.Game.Client.ShaderApi.Programs["particlesquad"];
            Assert.True(p.HasUniform("lhSmokeOn"));                    // the mod's version of the game's program
            t.Game.Step();
            Assert.Equal("1", p.Uniforms["lhSmokeOn"]);
            t.Do(".talledex smoke");
            t.Game.Step();
            Assert.Equal("0", p.Uniforms["lhSmokeOn"]);
            t.Do(".talledex smoke"); t.Do(".talledex off");
            t.Game.Step();
            Assert.Equal("0", p.Uniforms["lhSmokeOn"]);
        }

        [Fact]
        public void SkyEventsScheduleFollowsSeedAndCalendar()
        {
            SkyEvents.EclipseTestStart = -1; SkyEvents.CometTestUntil = -1;
            var cal = new StandIn.Calendar();
            cal.Set(6, 3, 12);
            string list = SkyEvents.Upcoming(cal, 99);
            Assert.Equal(list, SkyEvents.Upcoming(cal, 99));
            Assert.NotEqual(list, SkyEvents.Upcoming(cal, 100));
            using (var a = new TestGame())
            using (var b = new TestGame())
                Assert.Equal(a.Do(".talledex skyevents"), b.Do(".talledex skyevents"));

            // The first eclipse listed happens on its day, for about three hours around it.
            double day = double.Parse(list.Split("около дня ")[1].Split(',')[0], CultureInfo.InvariantCulture);
            foreach (var (offset, on) in new[] { (0.0, true), (0.05, true), (0.1, false), (-0.1, false) })
            {
                cal.TotalHoursValue = (day + offset) * 24;
                Assert.Equal(on, SkyEvents.Eclipse(cal, 99, 0, out float x, out _));
                if (on) Assert.InRange(x, -3.6f, 3.6f);
            }
            // The first comet listed is up during its fourteen nights, not the day before.
            double start = double.Parse(list.Split("комета — с дня ")[1].Split(' ')[0], CultureInfo.InvariantCulture);
            cal.TotalHoursValue = (start + 7) * 24;
            Assert.True(SkyEvents.Comet(cal, 99, 0, out var head, out float bright, out _, out _));
            Assert.True(bright > 0.9f && Math.Abs(head.Length() - 1) < 1e-3);
            cal.TotalHoursValue = (start - 1) * 24;
            Assert.False(SkyEvents.Comet(cal, 99, 0, out _, out _, out _, out _));
            SkyEvents.CometTestUntil = 20;
            Assert.True(SkyEvents.Comet(cal, 99, 10, out _, out bright, out _, out _) && bright > 0.9f);   // the trial overrides the calendar
            SkyEvents.CometTestUntil = -1;
        }

        [Fact]
        public void HeatLightningAimsAtFarStormsOnDryNightsAndIdlesUnderRain()
        {
            using var t = new TestGame();
            t.Do("/time set 23");
            t.Do("/storm 332 32 100 1");                                 // 300 blocks east
            var flashes = Collect(t, "lhwair", 10).Where(d => U(d, "heatFlash") > 0).ToList();
            Assert.NotEmpty(flashes);
            Assert.All(flashes, d => Assert.True(U(d, "heatDir", 0) > 0.9f));
            // Too near to be out of sight (60 blocks), or snowing there: nothing to aim at.
            t.Do("/storm clear"); t.Do("/storm 92 32 50 1");
            t.Do("/run 30");
            Assert.DoesNotContain(Collect(t, "lhwair", 20), d => U(d, "heatFlash") > 0);
            t.Do("/storm clear"); t.Do("/storm 332 32 100 1"); t.Do("/weather temp 0");
            t.Do("/run 30");
            Assert.DoesNotContain(Collect(t, "lhwair", 20), d => U(d, "heatFlash") > 0);
            // Rain over the player keeps it idle even with a storm in range.
            t.Do("/weather temp 14"); t.Do("/weather precip 0.6");
            t.Do("/run 5");
            Assert.DoesNotContain(Collect(t, "lhwair", 20), d => U(d, "heatFlash") > 0);
        }

        [Fact]
        public void FarMapRebuildsEverySixSecondsFromTheClimateThere()
        {
            using var t = new TestGame();
            t.Do("/storm -276 36 100 0.8");                              // on a cell centre 300 blocks west, outside the loaded map
            for (int i = 0; i < 96; i++) t.Game.Step();
            Assert.Contains("самый сильный в округе 0.80", t.Do(".talledex"));
            t.Do("/storm clear");
            // The next pass starts six seconds (120 frames) after the last one ended and takes 96 frames.
            for (int i = 0; i < 120 + 94; i++) t.Game.Step();
            Assert.Contains("самый сильный в округе 0.80", t.Do(".talledex"));
            t.Game.Step();
            Assert.Contains("самый сильный в округе 0.00", t.Do(".talledex"));
            Assert.Empty(Draws(t, "lhwfar"));
            // Cold makes it snow there: the map's snow channel.
            t.Do("/storm -276 36 100 0.8"); t.Do("/weather temp -5");
            t.Do("/run 12");
            var far = Draws(t, "lhwfar").Single();
            var map = t.Game.Client.RenderApi.Textures[int.Parse(far.Uniforms["precipMap"].Substring(3).Split('@')[0])];
            Assert.Contains(map, px => (px & 0xFF) > 150 && ((px >> 8) & 0xFF) == 255);
        }
    }
}
