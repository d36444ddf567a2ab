/*
 * Draws rain far past the normal precipitation range from a grid of climate samples. Each frame
 * Sample fills part of a 48×48 back buffer (24 cells a frame, so 96 frames for a full pass). When
 * the pass is complete it copies the buffer to front, publishes its origin and peak, rebuilds
 * Storms for HeatLightning, and uploads the texture. OnRenderFrame eases a wind drift, calls
 * Sample, and then draws a single quad with the lhwfar shader, multiply-blended over the scene,
 * using camera-relative uniforms. A new pass starts RebuildEvery seconds after the last one
 * finished.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex.Render {
    // Rain beyond vanilla's precipitation range: a 48×48 map of climate samples, 24 blocks a texel,
    // centred on the player and raymarched in a full-screen pass.
    public class FarRainRenderer : IRenderer, IDisposable {
        /// <summary>
        /// The map spans 48·24 = 1152 blocks per side. Each pixel packs precipitation in the low
        /// byte and snow in the next byte.
        /// </summary>
        public const int N = 48, Cell = 24;   // RGBA8, R precip / G snow

        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly SurfaceMap map;
        public readonly Shader Shader;
        private MeshRef quad;
        private LoadedTexture tex;
        /// <summary>
        /// originX/originZ belong to the published texture, and buildX/buildZ to the pass in
        /// progress, so a half-finished pass never shifts the drawn map.
        /// </summary>
        private int originX, originZ, buildX, buildZ;
        /// <summary>
        /// maxPrecip is the peak of the published pass; buildMax collects the peak of the pass in
        /// progress.
        /// </summary>
        private float maxPrecip, buildMax;
        /// <summary>
        /// NaN means "not yet snapped"; the first rendered frame sets the noise origin.
        /// </summary>
        private double noiseZ = double.NaN, noiseX = double.NaN;
        /// <summary>
        /// NaN marks the drift as unseeded, so the first frame starts at the wind target instead of
        /// easing in from zero.
        /// </summary>
        private float driftX = float.NaN, driftZ;
        private double nextBuild;
        private WeatherSystemClient wsc;
        public float MaxPrecip => maxPrecip;

        // Heavy-rain cells found during the sampling pass, so the heat-flash effect can pick a strike
        // target without polling the map again.
        public readonly List<Vec3d> Storms = new List<Vec3d>();
        private const double RebuildEvery = 6;     // seconds between sampling passes
        private const int CellsPerFrame = 24;

        public FarRainRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map) {
            capi = api; this.sky = sky; this.map = map;
            Shader = new Shader(api, "lhwfar");
            quad = Common.IndexQuads(api, 1);
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-far");
        }

        /// <summary>
        /// Only back is written during a pass; front changes only when a pass completes, so each
        /// upload holds one consistent pass.
        /// </summary>
        private readonly int[] back = new int[N * N], front = new int[N * N];
        private int buildI = -1;                   // cell index while a fill is in progress, else -1
        /// <summary>
        /// A single BlockPos reused for every climate lookup.
        /// </summary>
        private readonly BlockPos pos = new BlockPos(0);
        public Vec2d TestSpot;                     // a planted storm, for judging the effect from the ground

        // "Plant a storm" devtool: synthesises a known heavy-rain cell a fixed distance along the player's
        // view, on top of the climate sample.
        public void ToggleTest() {
            // Clearing nextBuild lets the next idle Sample start a pass at once, both when the
            // storm is planted and when it is removed.
            nextBuild = 0;
            if (TestSpot != null) { TestSpot = null; return; }
            var pl = capi.World.Player.Entity;
            Vec3f v = pl.Pos.GetViewVector();
            double len = Math.Sqrt(v.X * v.X + v.Z * v.Z);
            // Looking straight up or down leaves no horizontal view direction, so +X is used
            // instead.
            if (len < 0.01) { v.X = 1; v.Z = 0; len = 1; }
            // The storm is centred 220 blocks away along the horizontal view direction.
            TestSpot = new Vec2d(pl.Pos.X + v.X / len * 220, pl.Pos.Z + v.Z / len * 220);
        }

        private void Sample(int budget) {
            // Looked up once and cached in the field; if it is still null, sampling is skipped.
            var wsc = this.wsc ?? (this.wsc = capi.ModLoader.GetModSystem<WeatherSystemClient>(true));
            if (wsc == null) return;
            var cam = sky.Cam;
            // A new pass starts every RebuildEvery seconds, or at once while a test storm is planted.
            if (buildI < 0) {
                // While a test storm is planted, passes run back to back without the wait.
                if (sky.Time < nextBuild && TestSpot == null) return;
                // Snaps the origin to a multiple of Cell so the grid is centred on the camera.
                // Example: cam.X = 1000 gives floor((1000 − 576)/24) = 17, so origin 408 and a
                // span of 408–1560.
                buildX = (int)Math.Floor((cam.X - N * Cell / 2) / Cell) * Cell;
                buildZ = (int)Math.Floor((cam.Z - N * Cell / 2) / Cell) * Cell;
                buildI = 0; buildMax = 0;
            }

            // 2.4 °C blend width so rain and snow don't hard-flip at the threshold.
            float thr = wsc.BlendedWeatherData?.snowThresholdTemp ?? 4;
            var ba = capi.World.BlockAccessor;
            int sea = capi.World.SeaLevel;
            // Caps the work at the frame budget and at the cells left in this pass.
            int end = Math.Min(budget, N * N - buildI);
            for (int t = 0; t < end; t++) {
                // Row-major order: i is the column and j is the row, matching the index j·N + i
                // used below.
                int i = buildI % N, j = buildI / N;
                double wx = buildX + i * Cell + Cell / 2, wz = buildZ + j * Cell + Cell / 2;
                float rain = 0, snow = 0;
                try {
                    // Climate is sampled at sea level at the centre of each cell.
                    pos.Set((int)wx, sea, (int)wz);
                    ClimateCondition c = ba.GetClimateAt(pos, EnumGetClimateMode.NowValues, 0);
                    if (c != null) {
                        rain = GameMath.Clamp(c.Rainfall, 0, 1);
                        // Snow ramps linearly over thr ± 1.2. With thr = 4: 5.2 °C gives 0, 4 °C
                        // gives 0.5, and 2.8 °C gives 1.
                        snow = GameMath.Clamp((thr + 1.2f - c.Temperature) / 2.4f, 0, 1);
                    }
                } catch (Exception) { }
                if (TestSpot != null) {   // a planted ~70 m cell — synthetic, dev-only
                    double dx = wx - TestSpot.X, dz = wz - TestSpot.Y;
                    // A Gaussian where 9800 = 2·70², so at 70 blocks from the spot g ≈ 0.61 and
                    // rain ≈ 0.67.
                    double g = Math.Exp(-(dx * dx + dz * dz) / 9800.0);
                    rain = Math.Max(rain, (float)(g * 1.1));
                }
                // The test peak of 1.1 can exceed 1, so it is clamped before being packed into a
                // byte.
                rain = Math.Min(rain, 1);
                buildMax = Math.Max(buildMax, rain);
                // Alpha is always 0xFF. The unchecked cast is needed because the constant exceeds
                // int.MaxValue.
                back[j * N + i] = ((int)(rain * 255)) | ((int)(snow * 255) << 8) | unchecked((int)0xFF000000);
                buildI++;
            }

            // A full pass is complete: publish it and start again. The mesh quad just repositions to the
            // player — it contains nothing, so it never needs rebuilding.
            if (buildI >= N * N) {
                Array.Copy(back, front, front.Length);
                originX = buildX; originZ = buildZ; maxPrecip = buildMax;
                Storms.Clear();
                // Storms is rebuilt only here, once per finished pass, from the same front data
                // that was uploaded.
                for (int i = 0; i < N * N; i++) {
                    int r = front[i] & 0xFF, s = (front[i] >> 8) & 0xFF;
                    // r < 150 is rain below about 0.59; s ≥ 60 is snow at about 0.24 or more.
                    if (r < 150 || s >= 60) continue;  // not a heavy cell, or too cold to count as one
                    // Packs world X, world Z and the rain strength (0–1) into the X, Y and Z
                    // fields of a Vec3d.
                    Storms.Add(new Vec3d(buildX + (i % N) * Cell + Cell / 2,
                                         buildZ + (i / N) * Cell + Cell / 2, r / 255.0));
                }
                buildI = -1;
                nextBuild = sky.Time + RebuildEvery;

                // The texture is created on the first finished pass; until then OnRenderFrame
                // draws nothing.
                if (tex == null) tex = new LoadedTexture(capi, 0, N, N);
                capi.Render.LoadOrUpdateTextureFromRgba(front, true, 1, ref tex);
            }
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage) {
            var cfg = WeatherMod.Config;
            if (!cfg.On || !cfg.FarRain || cfg.Quality <= 0) return;
            if (capi.World.Player?.Entity == null) return;

            // Drift the streaks with the wind, eased so gusts don't jerk them.
            float cap = Math.Min(dt, 0.1f), k = Math.Min(1, cap / 20);
            if (double.IsNaN(driftX)) { driftX = sky.WindX * 7.5f; driftZ = sky.WindZ * 7.5f; }
            driftX += (sky.WindX * 7.5f - driftX) * k;
            driftZ += (sky.WindZ * 7.5f - driftZ) * k;

            Sample(CellsPerFrame);
            // Sampling has already run by this point, so passes keep building even on frames that
            // draw nothing.
            if (tex == null || maxPrecip < 0.02f || sky.Underwater || !Shader.Ok || quad == null) return;
            var wsc = this.wsc;
            if (wsc == null) return;

            var cam = sky.Cam;
            // The noise origin is snapped to whole blocks whenever the camera is more than 4000
            // blocks from it.
            if (double.IsNaN(noiseX) || Math.Abs(cam.X - noiseX) > 4000 || Math.Abs(cam.Z - noiseZ) > 4000) { noiseX = Math.Floor(cam.X); noiseZ = Math.Floor(cam.Z); }

            // Cloud base relative to the camera, in blocks.
            float deckY = (float)(wsc.CloudLevelRel * capi.World.BlockAccessor.MapSizeY + 0.5 - cam.Y);
            int viewDist = 256;
            // Falls back to 256 if the setting lookup throws.
            try { viewDist = capi.Settings.Int["viewDistance"]; } catch (Exception) { }

            var fogCol = capi.Ambient.BlendedFogColor;
            var sLight = sky.SkyLight;

            var p = Shader.Prog;
            p.Use();
            Common.SetFrame(p, capi, sky, map, 0);
            Common.SetDepth(p, capi, 1);
            p.BindTexture2D("precipMap", tex.TextureId, 2);
            // Given relative to the camera, like noiseCam, so the shader's inputs stay small.
            p.Uniform("precipOrigin", (float)(originX - cam.X), (float)(originZ - cam.Z));
            p.Uniform("precipSpan", N * Cell * 1f);
            // Never below 8, so a camera above or close to the cloud base still passes a positive
            // height.
            p.Uniform("cloudBase", Math.Max(8f, deckY));
            // 552 = 1152/2 − 24.
            p.Uniform("farMax", Math.Min(viewDist * 1f, 552f));   // half the map less one cell, so the march stays inside it
            p.Uniform("farSteps", cfg.Quality >= 2 ? 24f : 12f);
            // Noise origin is re-snapped every 4 km to keep the shader's inputs small.
            p.Uniform("noiseCam", (float)(cam.X - noiseX), (float)cam.Y, (float)(cam.Z - noiseZ));
            p.Uniform("windDrift", driftX, driftZ);
            // The rain colour mixes the fog colour and the sky light, with slightly more blue from
            // the sky light.
            p.Uniform("rainColor", fogCol.X * 0.42f + sLight.X * 0.20f,
                                   fogCol.Y * 0.42f + sLight.Y * 0.20f,
                                   fogCol.Z * 0.42f + sLight.Z * 0.22f);
            p.Uniform("flash", sky.Flash);            // heat-lightning lit the storm
            p.Uniform("flashDir", sky.FlashDir.X, sky.FlashDir.Y, sky.FlashDir.Z);
            p.Uniform("amount", 1f);

            capi.Render.GlDisableCullFace();
            capi.Render.GLDisableDepthTest();
            capi.Render.GLDepthMask(false);
            capi.Render.GlToggleBlend(true, EnumBlendMode.Multiply);
            capi.Render.RenderMesh(quad);
            // Resets blending to Standard, which the drip and frost renderers also use, before
            // handing back the GL state.
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            capi.Render.GLDepthMask(true);
            capi.Render.GLEnableDepthTest();
            capi.Render.GlEnableCullFace();
            p.Stop();
        }

        public void Dispose() {
            if (quad != null) { capi.Render.DeleteMesh(quad); quad = null; }
            tex?.Dispose(); tex = null;
            Shader.Dispose();
        }

        public double RenderOrder => 0.18;
        public int RenderRange => 9999;
    }
}
