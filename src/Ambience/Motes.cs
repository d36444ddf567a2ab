/*
 * Decides once a second how much dust and seed fluff to show, then draws both with one shader and
 * a shared quad mesh. Check reads the surface map at the camera column to see whether a crown
 * overhangs. It combines daylight, precipitation, wind, season, open sky, temperature and a hash
 * of the 64-block cell into two targets. Each frame the visible amounts ease toward these targets,
 * and each kind is drawn in its own pass once it exceeds 0.01.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using TalleDex.Render;

namespace TalleDex.Ambience
{
    /// <summary>
    /// Пылинки и пух в воздухе. Две разные вещи с разным поведением.
    ///
    /// Пылинки — только днём и под кроной, без осадков и сильного ветра.
    ///
    /// Пух — в сезон цветения, на открытом месте вне кроны, в тёплый день без осадков.
    /// Участки с пухом выбираются по сетке 64 блока.
    /// </summary>
    public sealed class Motes : IRenderer, IDisposable
    {
        /// <summary>
        /// The mesh is sized to the larger of the two counts, 260 quads, and each pass draws its
        /// own count from it.
        /// </summary>
        private const int MaxDust = 260;
        private const int MaxFluff = 140;

        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly SurfaceMap map;
        private readonly Shader shader;
        private MeshRef mesh;

        /// <summary>
        /// dust and fluff are the faded amounts actually drawn. checkIn counts the seconds to the
        /// next Check.
        /// </summary>
        private float dust, fluff, checkIn;
        private float dustTarget, fluffTarget;
        private bool canopy;

        public double RenderOrder => 0.39;   // после листопада
        public int RenderRange => 9999;

        private readonly BlockPos bp = new BlockPos(0);

        public Motes(ICoreClientAPI api, Sky sky, SurfaceMap map)
        {
            capi = api;
            this.sky = sky;
            this.map = map;
            shader = new Shader(api, "lhwmote");
            mesh = Common.IndexQuads(api, Math.Max(MaxDust, MaxFluff));
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-motes");
        }

        /// <summary>Детерминированный хеш по сетке 64 блока: стабильно от запуска к запуску.</summary>
        private static float Hash(int x, int z)
        {
            unchecked
            {
                // Mixes the cell coordinates with integer multiplies and shifts, then turns the
                // low 24 bits into a value in [0,1). No time or seed goes in, so a cell always
                // gives the same value.
                uint h = (uint)x * 73856093u ^ (uint)z * 19349663u ^ 0x5bd1e995u;
                h = (h ^ (h >> 16)) * 0x7feb352du; h = (h ^ (h >> 15)) * 0x846ca68bu; h = h ^ (h >> 16);
                return (h & 0xffffff) / 16777216f;
            }
        }

        private void Check()
        {
            AmbienceConfig cfg = AmbienceSystem.Config;
            Vec3d cam = sky.Cam;
            float top = map.TopAt((int)Math.Floor(cam.X), (int)Math.Floor(cam.Z), out byte kind);
            // Counts as under a crown only for kind 2 with a top more than 1.5 above the camera.
            canopy = !float.IsNaN(top) && kind == 2 && top > cam.Y + 1.5;

            // Пылинки: днём, под кроной, без дождя.
            float day = AmbienceSystem.Smooth(0.05f, 0.3f, sky.SunY);
            float dryness = 1f - AmbienceSystem.Smooth(0.05f, 0.2f, sky.Rain + sky.Snow);
            float calm = 1f - AmbienceSystem.Smooth(0.5f, 1.0f, sky.WindSpeed);
            // The product of the day, dryness and calm factors. It is zero when motes are off or
            // there is no crown overhead.
            dustTarget = cfg.Motes && canopy ? day * dryness * calm : 0f;

            // Пух: сезон цветения, открытое место, тёплый день без осадков.
            float rel = capi.World.Calendar.GetSeasonRel(bp.Set((int)cam.X, (int)cam.Y, (int)cam.Z));
            // One factor rises across 0.38 to 0.45 and the other falls across 0.56 to 0.62, so
            // their product limits fluff to that span of the year.
            float season = AmbienceSystem.Smooth(0.38f, 0.45f, rel) * (1f - AmbienceSystem.Smooth(0.56f, 0.62f, rel));
            // Floors a double division so negative positions round down. For example, cam.X -10
            // falls in cell -1, not cell 0.
            float meadowHash = Hash((int)Math.Floor(cam.X / 64), (int)Math.Floor(cam.Z / 64));
            // Cells whose hash is below 0.55 get fluff, and all others get none.
            float meadow = meadowHash < 0.55f ? 1f : 0f;
            // Any crown overhead sets open to zero, so fluff never shows under a canopy.
            float open = AmbienceSystem.Smooth(0.5f, 0.9f, sky.Open) * (canopy ? 0f : 1f);
            float clear = 1f - AmbienceSystem.Smooth(0.02f, 0.1f, sky.Rain + sky.Snow);
            fluffTarget = cfg.Fluff
                ? season * meadow * open * day * clear * AmbienceSystem.Smooth(12f, 18f, sky.Temperature)
                : 0f;
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            dt = Math.Min(dt, 0.1f);
            bool should = WeatherMod.Config.On && !sky.Underwater;
            if ((checkIn -= dt) <= 0f)
            {
                checkIn = 1f;
                // When the effect is off, both targets drop to zero and the amounts fade out
                // instead of stopping at once.
                if (should) Check();
                else dustTarget = fluffTarget = 0f;
            }
            // Dust eases at 0.4*dt and fluff at 0.3*dt. At dt 0.1 that closes 4% and 3% of the gap
            // per frame.
            dust += (dustTarget - dust) * Math.Min(1f, dt * 0.4f);
            fluff += (fluffTarget - fluff) * Math.Min(1f, dt * 0.3f);
            if (dust < 0.01f && fluff < 0.01f || !shader.Ok || mesh == null) return;

            IShaderProgram prog = shader.Prog;
            prog.Use();
            Common.SetFrame(prog, capi, sky, map, 0);
            prog.Uniform("wind", sky.WindX * 2.5f, 0f, sky.WindZ * 2.5f);
            capi.Render.GlDisableCullFace();
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            // Depth writes stay off for both passes so the translucent quads do not hide each
            // other. They are turned back on after drawing.
            capi.Render.GLDepthMask(false);

            Vec3d cam = sky.Cam;
            if (dust >= 0.01f)
            {
                prog.Uniform("mode", 0f);
                // Mode 0 is the dust pass. Its sunLit grows with sun height and is reduced by
                // rain.
                prog.Uniform("camFrac", (float)Common.Wrap(cam.X, 14), (float)Common.Wrap(cam.Y, 7), (float)Common.Wrap(cam.Z, 14));
                prog.Uniform("moteCount", (float)MaxDust);
                prog.Uniform("amount", dust);
                prog.Uniform("sunLit", AmbienceSystem.Smooth(0.1f, 0.4f, sky.SunY) * (1f - sky.Rain));
                Common.RenderQuads(capi, mesh, MaxDust);
            }
            if (fluff >= 0.01f)
            {
                // Mode 1 is the fluff pass, with a wider wrap span and full sunLit.
                prog.Uniform("mode", 1f);
                prog.Uniform("camFrac", (float)Common.Wrap(cam.X, 22), (float)Common.Wrap(cam.Y, 10), (float)Common.Wrap(cam.Z, 22));
                prog.Uniform("moteCount", (float)MaxFluff);
                prog.Uniform("amount", fluff);
                prog.Uniform("sunLit", 1f);
                Common.RenderQuads(capi, mesh, MaxFluff);
            }

            capi.Render.GLDepthMask(true);
            capi.Render.GlEnableCullFace();
            prog.Stop();
        }

        public string Describe() =>
            $"пылинки: {dust:0.00} (под кроной {(canopy ? "да" : "нет")}), пух: {fluff:0.00}";

        public void Dispose()
        {
            // Setting mesh to null makes a repeated Dispose skip the deletion and stops
            // OnRenderFrame from drawing.
            if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; }
            shader.Dispose();
        }
    }
}
