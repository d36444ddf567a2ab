/*
 * Draws the flocks held by its own BirdFlocks. The constructor builds one mesh per entry in Sizes,
 * each a run of identical bird shapes, and registers the renderer for the AfterOIT stage. Each
 * frame it updates the flocks, sets the shared frame uniforms once, then sets per-flock uniforms
 * and draws the smallest mesh holding enough birds. Switching birds off in the config clears the
 * flocks instead.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace TalleDex.Render
{
    // The birds are drawn after the transparent pass, with blending on and without writing depth. There is one draw call per
    // flock: every bird is a small fixed shape, and the shader places, animates and colours it.
    public class BirdRenderer : IRenderer, IDisposable
    {
        /// <summary>
        /// Bird capacities of the prebuilt meshes. A flock draws the smallest one at least as large
        /// as its shown count, and 5000 is the largest.
        /// </summary>
        static readonly int[] Sizes = { 32, 320, 640, 1250, 2500, 5000 };
        /// <summary>
        /// Eleven triangles of three corners each.
        /// </summary>
        const int VertsPerBird = 33;

        // Eleven triangles in the plane of the flight: body, tail and two wings of two parts each.
        static readonly float[] Shape =
        {
             0f,    0.38f,
            -0.08f, 0.04f,
             0f,   -0.26f,
             0f,    0.38f,
             0f,   -0.26f,
             0.08f, 0.04f,
             0f,   -0.18f,  -0.13f,  -0.46f,  0.13f,  -0.46f, // tail
             0.06f, 0.14f,   0.06f, -0.18f,   0.49f, -0.22f,
             0.06f, 0.14f,   0.49f, -0.22f,   0.49f,  0.11f,
             0.49f, 0.11f,   0.49f, -0.22f,   0.92f, -0.16f,
             0.49f, 0.11f,   0.92f, -0.16f,   1f,    -0.02f,
            -0.06f, 0.14f,  -0.49f, -0.22f,  -0.06f, -0.18f,
            -0.06f, 0.14f,  -0.49f,  0.11f,  -0.49f, -0.22f,
            -0.49f, 0.11f,  -0.92f, -0.16f,  -0.49f, -0.22f,
            -0.49f, 0.11f,  -1f,    -0.02f,  -0.92f, -0.16f,
        };

        readonly ICoreClientAPI capi;
        readonly Sky sky;
        readonly SurfaceMap map;
        readonly MeshRef[] meshes = new MeshRef[Sizes.Length];
        /// <summary>
        /// Twelve perches of four floats each, reused for every flock.
        /// </summary>
        readonly float[] perchBuf = new float[BirdFlock.MaxPerches * 4];

        public readonly Shader Shader;
        public readonly BirdFlocks Flocks;

        public double RenderOrder => 0.36;
        public int RenderRange => 9999;

        public BirdRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
        {
            this.capi = api; this.sky = sky; this.map = map;
            Shader = new Shader(api, "lhwbird");
            Flocks = new BirdFlocks(api, sky, map);
            for (int m = 0; m < Sizes.Length; m++) meshes[m] = BuildMesh(Sizes[m]);
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-birds");
        }

        MeshRef BuildMesh(int birds)
        {
            // The vertex and index capacity is exactly birds × 33.
            var md = new MeshData(birds * VertsPerBird, birds * VertsPerBird, false, true, true, false);
            for (int b = 0; b < birds; b++)
                for (int c = 0; c < VertsPerBird; c++)
                {
                    int vi = md.VerticesCount;
                    // The position holds the bird index and the corner index instead of
                    // coordinates, and the UV holds the corner's point from Shape.
                    md.AddVertex(b, c, 0, Shape[c * 2], Shape[c * 2 + 1], -1);
                    // One index per vertex, in order, so no vertices are shared between triangles.
                    md.AddIndex(vi);
                }
            return capi.Render.UploadMesh(md);
        }

        // Test flocks and the list of flocks, for the chat command.
        public string Spawn(string what) => Flocks.Spawn(what);
        public string Describe() => Flocks.Describe();

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // Only Appear and the voices use dt. The clamp keeps one long frame from advancing
            // them by more than 0.1 s.
            dt = Math.Min(dt, 0.1f);

            var cfg = WeatherMod.Config;
            if (!cfg.On || !cfg.Birds)
            {
                // Clear also stops the flocks' sounds.
                if (Flocks.Count > 0) Flocks.Clear();
                return;
            }

            Flocks.Update(dt);

            // Flocks keep updating underwater. Only drawing is skipped.
            if (Flocks.Count == 0 || sky.Underwater || !Shader.Ok || meshes[0] == null) return;

            var p = Shader.Prog;
            p.Use();
            Common.SetFrame(p, capi, sky, map, 0);
            // Each bird is flat and may be seen from either side, so both faces are drawn.
            capi.Render.GlDisableCullFace();
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            // Without depth writes, overlapping translucent birds do not hide one another. The
            // mask is restored after the loop.
            capi.Render.GLDepthMask(false);
            for (int i = 0; i < Flocks.Count; i++) Draw(p, Flocks[i], cfg);
            capi.Render.GLDepthMask(true);
            capi.Render.GlEnableCullFace();
            p.Stop();
        }

        void Draw(IShaderProgram p, BirdFlock f, WeatherConfig cfg)
        {
            // Fade comes from the simulation and Appear from the frame ramp. Either one at zero
            // hides the flock.
            float amount = f.Fade * f.Appear;
            if (amount <= 0.001f) return;

            var cam = sky.Cam;
            p.Uniform("flockType", (float)f.Kind);
            // Passing the centre relative to the camera keeps the float values small.
            p.Uniform("flockCenter", (float)(f.RX - cam.X), (float)(f.RY - cam.Y), (float)(f.RZ - cam.Z));
            p.Uniform("flockVel", f.VX, f.VY + f.Climb, f.VZ);
            p.Uniform("flockDir", f.DirX, 0, f.DirZ);
            p.Uniform("flockRadius", f.Radius);

            float keep = f.Kind == BirdKind.Starlings
                ? (cfg.Quality >= 2 ? 1f : cfg.Quality == 1 ? 0.6f : 0.35f)  // quality thins the flock, as rain is thinned
                : 1f;
            // Example: at quality 0, 4000 shown starlings become 1400, which selects the 2500-bird
            // mesh.
            int shown = (int)Math.Floor(f.Shown * keep);
            p.Uniform("flockCount", (float)shown);
            // The modulo keeps the time small enough for float precision.
            p.Uniform("flockT", (float)((BirdClock.Now - f.Born) % 10000));
            p.Uniform("flockSeed", f.Seed);
            p.Uniform("flockLeave", f.Leave);
            p.Uniform("amount", amount);

            bool roost = f.Kind == BirdKind.Crows;
            // Slots beyond the crow perch count, and all slots for other kinds, are zeroed so
            // values from the previous flock do not carry over.
            for (int i = 0; i < BirdFlock.MaxPerches; i++)
            {
                bool on = roost && i < f.Perches;
                perchBuf[i * 4 + 0] = on ? (float)(f.PX[i] - f.RX) : 0;
                perchBuf[i * 4 + 1] = on ? (float)(f.PY[i] - f.RY) : 0;
                perchBuf[i * 4 + 2] = on ? (float)(f.PZ[i] - f.RZ) : 0;
                perchBuf[i * 4 + 3] = on ? f.PB[i] : 0;
            }
            p.Uniforms4("perch", BirdFlock.MaxPerches, perchBuf);

            // Flight, colour and body shape per kind: dark starlings and crows, brownish geese,
            // white gulls and a brown hawk.
            switch (f.Kind)
            {
                case BirdKind.Starlings:
                    p.Uniform("species", 0.20f, 6.5f, 0.75f, 0.15f);
                    p.Uniform("albedo", 0.07f, 0.07f, 0.08f);
                    p.Uniform("shape", 0.75f, 0.9f, 0.6f);
                    break;
                case BirdKind.Crows:
                    p.Uniform("species", 0.5f, 3.2f, 0.6f, 0.55f);
                    p.Uniform("albedo", 0.03f, 0.03f, 0.035f);
                    p.Uniform("shape", 1f, 1f, 1f);
                    break;
                case BirdKind.Geese:
                    p.Uniform("species", 0.8f, 2.6f, 0.55f, 0.05f);
                    p.Uniform("albedo", 0.2f, 0.19f, 0.17f);
                    p.Uniform("shape", 0.8f, 1.9f, 0.6f);
                    break;
                case BirdKind.Gulls:
                    p.Uniform("species", 0.55f, 2.4f, 0.5f, 0.78f);
                    p.Uniform("albedo", 0.92f, 0.93f, 0.96f);
                    p.Uniform("shape", 0.62f, 0.8f, 0.75f);
                    break;
                default:
                    p.Uniform("species", 0.6f, 2.2f, 0.45f, 0.92f);
                    p.Uniform("albedo", 0.16f, 0.11f, 0.07f);
                    p.Uniform("shape", 1.2f, 0.85f, 1.2f);
                    break;
            }

            // The uniforms are already set, but nothing is drawn for an empty flock.
            if (shown <= 0) return;

            int m = 0;
            while (m < Sizes.Length - 1 && Sizes[m] < shown) m++;
            capi.Render.RenderMesh(meshes[m]);
        }

        public void Dispose()
        {
            // The flocks are disposed first, then the meshes and the shader.
            Flocks.Dispose();
            for (int m = 0; m < meshes.Length; m++)
                if (meshes[m] != null)
                {
                    capi.Render.DeleteMesh(meshes[m]);
                    meshes[m] = null;
                }
            Shader.Dispose();
        }
    }
}
