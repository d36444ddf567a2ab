/*
 * Computes the air effects once per frame from the sky readings: dawn fog, dusk mist, rain and
 * snow haze, a storm or fair-weather colour tone, and a twilight tint. The haze and tone amounts
 * are eased toward their targets over time. The frame is then drawn as a full-screen quad with the
 * "lhwair" shader in up to two blended passes. It also writes the halo strength back into the
 * WetRenderer it shares, and advances the HeatLightning that other code may attach.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    // Воздух: дымка под дождём и снегом, туман на рассвете и вечером, тон
    //  цвета и зарницы — отдельным проходом поверх мира.
    public class AirRenderer : IRenderer, System.IDisposable
    {
        readonly ICoreClientAPI capi;
        readonly Sky sky;
        readonly SurfaceMap map;
        readonly WetRenderer wet;
        public readonly Shader Shader;
        public HeatLightning Heat;
        MeshRef quad;
        /// <summary>
        /// NaN marks that no mist origin exists yet, which forces a rebase on the first frame.
        /// </summary>
        double origX = double.NaN, origZ;
        double driftX, driftZ;
        /// <summary>
        /// Smoothed copies of the targets computed each frame. They carry across frames so weather
        /// changes fade in and out instead of snapping.
        /// </summary>
        float mistShown;
        float gloomShown;  // насыщенность: под тучей цвета мертвеют
        float glowShown;   // насыщенность: в ясную погоду цвета поярче

        public double RenderOrder => 0.2;
        public int RenderRange => 9999;
        public float Mist => mistShown;

        public AirRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map, WetRenderer wet)
        {
            capi = api;
            this.sky = sky;
            this.map = map;
            this.wet = wet;
            Shader = new Shader(api, "lhwair");
            quad = Common.IndexQuads(api, 1);
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-air");
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // Capping dt at 0.25 s keeps a long frame hitch from making the smoothing or the drift
            // jump.
            dt = System.Math.Min(dt, 0.25f);
            var cfg = WeatherMod.Config;
            float rain = System.Math.Min(1.4f, sky.RainShown);
            float snow = System.Math.Min(1.6f, sky.SnowShown);
            float open = sky.Open;
            float temp = sky.Temperature;
            float hour = sky.HourOfDay;
            float wind = sky.WindSpeed;

            // ── Туман на рассвете ────────────────────────────────────────
            float chill = GameMath.Clamp((16f - temp) / 12f, 0, 1); // тепло гасит
            // Wind can remove at most 85% of the fog, because the clamp stops at 0.85.
            float calm = 1f - GameMath.Clamp(wind * 1.3f, 0, 0.85f); // ветер сдувает
            // Dawn peaks at hour 6.3 and fades to zero three hours either side; dusk peaks at 21
            // and fades to zero 2.5 hours either side.
            float dawn = 1f - GameMath.Clamp(System.Math.Abs(hour - 6.3f) / 3f, 0, 1);
            float dusk = 1f - GameMath.Clamp(System.Math.Abs(hour - 21f) / 2.5f, 0, 1);
            float ground = 0.55f + 0.45f * sky.Wetness; // после дождя туман гуще
            float fog = dawn * chill * calm * ground;
            // Dusk mist needs ground wetness, so a dry evening gives none.
            float mist = dusk * chill * calm * sky.Wetness * 0.8f;

            // ── Дымка на расстоянии ──────────────────────────────────────
            float rainFog = (float)System.Math.Pow(rain, 1.5) * 0.5f;
            float snowFog = snow * 0.35f;
            float fogAmt = System.Math.Max(0f, fog);
            float mistAmt = System.Math.Max(0f, mist);
            // The strongest single source wins instead of a sum, and the result is scaled by sky
            // openness.
            float haze = GameMath.Clamp(
                System.Math.Max(System.Math.Max(fogAmt, mistAmt), System.Math.Max(rainFog, snowFog)) * open,
                0f, 1.5f);
            // mistHeight — средняя высота тумана по вкладам.
            float sW = fogAmt + mistAmt, sR = rainFog, sS = snowFog;
            float sSum = sW + sR + sS;
            // Each source is weighted by its strength: fog and mist sit at height 3, rain at 1.5
            // and snow at 2.2. With only rain the result is 1.5, and with no source it is 2.
            float mistH = sSum > 0.001f
                ? ((sW * 3f + sR * 1.5f + sS * 2.2f) / sSum)
                : 2f;
            mistH = GameMath.Clamp(mistH, 0.8f, 4f);

            // Eases toward the target at 30% per second; at 60 fps that is about 0.5% of the gap
            // per frame.
            mistShown += (haze - mistShown) * System.Math.Min(1f, dt * 0.3f);
            float gloom = GameMath.Clamp(sky.Rain * 0.9f + sky.Hail * 0.5f + sky.Snow * 0.25f, 0f, 1f)
                * (0.4f + 0.6f * open);
            // Average sky light of 0.3 or less gives 0, and about 0.97 or more gives 1, so the
            // fair-weather boost only appears in bright daylight.
            float washed = GameMath.Clamp((sky.SkyLight.X + sky.SkyLight.Y + sky.SkyLight.Z) / 3f * 1.5f - 0.45f, 0f, 1f);
            float fair = sky.Rain < 0.05f && temp > 2 ? wet.Wet * washed * 0.8f : 0f;
            gloomShown += (gloom - gloomShown) * System.Math.Min(1f, dt * 0.4f);
            glowShown += (fair - glowShown) * System.Math.Min(1f, dt * 0.4f);

            // ── Смещение ──
            driftX += (sky.WindX * 1.4f + 0.12f) * dt;
            driftZ += (sky.WindZ * 1.4f + 0.07f) * dt;
            var cam = sky.Cam;
            // The camera offset and drift are passed to the shader as floats, so after 4000 blocks
            // of travel, or a large accumulated drift, they are re-anchored near zero to keep
            // precision; the mist pattern shifts once when that happens.
            if (double.IsNaN(origX) || System.Math.Abs(cam.X - origX) > 4000
                || System.Math.Abs(cam.Z - origZ) > 4000 || System.Math.Abs(driftX) + System.Math.Abs(driftZ) > 100000)
            {
                origX = System.Math.Floor(cam.X);
                origZ = System.Math.Floor(cam.Z);
                driftX = driftZ = 0;
            }

            // ── Пелена дождя ─────────────────────────────────────────────
            float veil = (float)System.Math.Pow(rain, 1.2) * open;

            // Ореол — только в темноте.
            float dark = 1f - GameMath.Clamp((sky.SkyLight.X + sky.SkyLight.Y + sky.SkyLight.Z) / 3f * 2.2f, 0f, 1f);
            // Sets the halo on the shared WetRenderer from whichever source is strongest, capped
            // at 1.
            wet.Halo = System.Math.Min(1f, System.Math.Max(System.Math.Max(rain, snow * 0.7f),
                System.Math.Max(mistShown * 1.5f, wet.Wet * 0.35f))) * dark;

            // ── Тон ──────────────────────────────────────────────────────
            float toneR = (1f - 0.14f * gloomShown) * (1f + 0.09f * glowShown);
            float toneG = (1f - 0.1f * gloomShown) * (1f + 0.035f * glowShown);
            float toneB = (1f - 0.03f * gloomShown) * (1f - 0.07f * glowShown);
            // В сумерках — холоднее.
            float twilight = 1f - GameMath.Clamp((sky.SunY + 0.12f) / 0.17f, 0f, 1f);
            toneR *= 1f - 0.13f * twilight;
            toneG *= 1f - 0.06f * twilight;
            toneB *= 1f + 0.08f * twilight;
            // Below a total deviation of 0.004 the tone pass is skipped, since it would barely
            // show.
            bool toneOn = System.Math.Abs(toneR - 1f) + System.Math.Abs(toneG - 1f) + System.Math.Abs(toneB - 1f) > 0.004f;

            // ── Плёнка ───────────────────────────────────────────────────
            Heat?.Update(dt);
            float heatVis = WeatherMod.Config.HeatLightning ? (Heat?.Intensity ?? 0f) : 0f;
            bool mistOn = mistShown > 0.004f || veil > 0.004f || gloomShown > 0.004f
                          || sky.Flash > 0.001f || heatVis > 0.001f;

            // All the smoothing above has already run, so turning the effect back on resumes from
            // the current values instead of jumping.
            if (!cfg.On || !cfg.Air || (!toneOn && !mistOn) || sky.Underwater || !Shader.Ok || quad == null) return;

            var fogCol = capi.Ambient.BlendedFogColor;
            var skyL = sky.SkyLight;

            var sp = Shader.Prog;
            sp.Use();
            Common.SetFrame(sp, capi, sky, map, 0);
            Common.SetDepth(sp, capi, 1);
            sp.Uniform("tone", toneR, toneG, toneB);
            sp.Uniform("hazeAmt", veil);
            // Haze colour is 75% engine fog colour and 25% sky light.
            sp.Uniform("hazeColor",
                fogCol.X * 0.75f + skyL.X * 0.25f,
                fogCol.Y * 0.75f + skyL.Y * 0.25f,
                fogCol.Z * 0.75f + skyL.Z * 0.25f);
            sp.Uniform("flatten", gloomShown);
            sp.Uniform("mistAmt", mistShown);
            sp.Uniform("mistHeight", mistH);
            var lamp = sky.LampLight;
            sp.Uniform("mistColor",
                System.Math.Min(1.2f, fogCol.X * 0.55f + skyL.X * 0.55f + lamp.X * 0.15f),
                System.Math.Min(1.2f, fogCol.Y * 0.55f + skyL.Y * 0.55f + lamp.Y * 0.15f),
                System.Math.Min(1.2f, fogCol.Z * 0.55f + skyL.Z * 0.55f + lamp.Z * 0.15f));
            // Camera position relative to the rebased origin, minus the drift, so the shader's
            // mist moves with the wind.
            sp.Uniform("mistCam", (float)(cam.X - origX - driftX), (float)cam.Y, (float)(cam.Z - origZ - driftZ));
            // Quality 0 passes zero mist steps to the shader.
            sp.Uniform("mistSteps", cfg.Quality >= 2 ? 24f : cfg.Quality == 1 ? 12f : 0f);

            // Вспышки молний и зарницы.
            sp.Uniform("flash", sky.Flash);
            sp.Uniform("flashDir", sky.FlashDir.X, sky.FlashDir.Y, sky.FlashDir.Z);
            sp.Uniform("heatFlash", heatVis);
            sp.Uniform("heatDir", Heat?.DirX ?? 1f, Heat?.DirZ ?? 0f);
            sp.Uniform("heatShape", Heat?.Width ?? 0.2f, Heat?.Elev ?? 0.05f, Heat?.Seed ?? 0f);
            // A full-screen overlay must not be culled or depth-tested. All of this state is
            // restored after drawing so later renderers are not affected.
            capi.Render.GlDisableCullFace();
            capi.Render.GLDisableDepthTest();
            capi.Render.GLDepthMask(false);
            if (toneOn)
            {
                // The same quad is drawn twice, and airPass selects the tone pass (Brighten
                // blending) or the mist pass (premultiplied alpha).
                capi.Render.GlToggleBlend(true, EnumBlendMode.Brighten);
                sp.Uniform("airPass", 0f);
                capi.Render.RenderMesh(quad);
            }
            if (mistOn)
            {
                capi.Render.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);
                sp.Uniform("airPass", 1f);
                capi.Render.RenderMesh(quad);
            }
            capi.Render.GlToggleBlend(true);
            capi.Render.GLDepthMask(true);
            capi.Render.GLEnableDepthTest();
            capi.Render.GlEnableCullFace();
            sp.Stop();
        }

        public void Dispose()
        {
            // The quad is nulled after deletion so a second Dispose does not delete it again.
            if (quad != null) { capi.Render.DeleteMesh(quad); quad = null; }
            Shader.Dispose();
        }
    }
}
