/*
 * Draws falling snow and rain splashes as batches of quads taken from a mesh built once by
 * Common.IndexQuads, with the shader placing them from per-frame uniforms. Each renderer creates
 * its shader and mesh in its constructor and registers itself for the AfterOIT stage. Every frame
 * it reads the shared Sky, SurfaceMap and config, sets uniforms, and chooses how many quads to
 * draw, so weather strength and quality change the quad count, not the geometry. Snow carries wind
 * drift and layer motion across frames, while splashes keep no state between frames.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Render;

/// <summary>
/// Falling snow, drawn as flakes in nested boxes around the camera that drift with the wind.
///
/// Depth comes from layering boxes of different extent and speed.
/// </summary>
public class SnowRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly Sky sky;
    private readonly SurfaceMap map;
    public readonly Shader Shader;
    private MeshRef? mesh;
    /// <summary>
    /// Horizontal distance the air has moved under the wind, summed over frames and passed to the
    /// shader together with the camera position.
    /// </summary>
    private double airX;
    private double airZ;

    /// <summary>
    /// Size of the shared quad mesh and the upper limit on the quads any one snow layer may draw.
    /// </summary>
    private const int MeshQuads = 32000;

    public double RenderOrder => 0.53;
    public int RenderRange => 9999;

    // Layers are drawn nearest first; lower quality settings draw only the first two.
    private readonly BoxLayer[] layers = new[]
    {
        new BoxLayer(10f, 10f, 10f, 26000, 0f,  5f, 21f),
        new BoxLayer(26f, 20f, 26f, 32000, 4f, 12f, 22f),
        new BoxLayer(56f, 32f, 56f, 32000, 10f, 27f, 23f),
    };

    public SnowRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api;
        this.sky = sky;
        this.map = map;
        Shader = new Shader(api, "lhwsnow");
        mesh = Common.IndexQuads(api, MeshQuads);
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-snow");
    }

    /// <summary>
    /// Share of the precipitation that is rain, boosted by 1.5 and capped at 1, and zero when rain
    /// is 0.003 or less. For example, Rain 0.4 and Snow 0.4 give 0.4 / 0.801 * 1.5, about 0.75, so
    /// the snow falls faster and looks wetter.
    /// </summary>
    private float Wet => sky.Rain <= 0.003f ? 0f : Math.Min(1f, sky.Rain / (sky.Rain + sky.Snow + 0.001f) * 1.5f);

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        // Limiting dt to 0.1 s keeps one long frame from throwing the layers and the drift far
        // ahead.
        dt = Math.Min(dt, 0.1f);

        float wet = Wet;
        // Fall speed rises from 1.05 for dry snow to 2.45 when wet is 1, and wind is scaled by 9
        // for sideways drift.
        float vx = sky.WindX * 9f, vy = -(1.05f + 1.4f * wet), vz = sky.WindZ * 9f;

        // Layers and drift advance before the visibility checks, so motion carries on while snow
        // is hidden.
        foreach (var l in layers)
            l.Advance(vx, vy, vz, dt);

        airX += vx * dt; airZ += vz * dt;
        // Resetting at 4096 keeps the drift small enough for its float conversion in eddyCam to
        // stay precise.
        if (Math.Abs(airX) > 4096) airX = 0;
        if (Math.Abs(airZ) > 4096) airZ = 0;

        float snow = sky.SnowShown;
        if (snow < 0.003f || sky.Open < 0.02f || sky.Underwater || !Shader.Ok || mesh == null)
            return;

        var c = WeatherMod.Config;
        // Quality 0, 1 and 2 or higher map to 45, 75 and 100 percent of the flake count.
        float density = c.Quality <= 0 ? 0.45f : c.Quality == 1 ? 0.75f : 1f;
        int draws = c.Quality >= 2 ? 3 : 2;

        var s = Shader.Prog;
        s.Use();
        Common.SetFrame(s, capi, sky, map, 0);
        s.Uniform("camVel", sky.CamVel.X, sky.CamVel.Y, sky.CamVel.Z);
        s.Uniform("fallVel", vx, vy, vz);

        // For example, Open 1 and snow 0.5 give 0.8, and snow at 1 or more gives the full amount.
        s.Uniform("amount", sky.Open * (0.6f + 0.4f * Math.Min(1f, snow)));
        // Flake size runs from 0.0416 with no snow to 0.0624 when snow is 1 or more.
        s.Uniform("flakeSize", 0.052f * (0.8f + 0.4f * Math.Min(1f, snow)));
        s.Uniform("sway", Math.Min(1f, 0.25f + sky.WindSpeed * 0.8f));
        s.Uniform("wet", wet);
        // Gusts are what knock snow clear.
        s.Uniform("gustAmt", Math.Min(1f, Math.Max(sky.Burst, Math.Max(0f, sky.Gust) * Math.Min(1f, sky.WindSpeed * 1.5f))));
        s.Uniform("eddyCam", (float)(Common.Wrap(sky.Cam.X, 4096) - airX), (float)Common.Wrap(sky.Cam.Y, 4096), (float)(Common.Wrap(sky.Cam.Z, 4096) - airZ));

        capi.Render.GlDisableCullFace();
        capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        // Depth writes are turned off so overlapping translucent flakes do not hide each other,
        // and they are restored after the loop.
        capi.Render.GLDepthMask(false);

        float flakeAmt = Math.Min(1f, snow * 0.62f) * density;  // density scales the whole snow render cost: 100/75/45%

        for (int i = 0; i < draws; i++)
        {
            var l = layers[i];
            // With snow 1 and full density, flakeAmt is 0.62; at quality 0 it is 0.279. The result
            // is capped at the mesh size.
            int quads = Math.Min(MeshQuads, (int)(l.Max * flakeAmt));
            l.Set(s, sky.Cam, quads);
            Common.RenderQuads(capi, mesh, quads);
        }

        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
        s.Stop();
    }

    public void Dispose()
    {
        if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; }
        Shader.Dispose();
    }
}

/// <summary>
/// Rain hitting the ground: splashes drawn in a box around the camera.
/// </summary>
public class SplashRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly Sky sky;
    private readonly SurfaceMap map;
    public readonly Shader Shader;
    private MeshRef? mesh;
    /// <summary>
    /// Quads in the splash mesh, which is also the count drawn at full density.
    /// </summary>
    private const int MeshQuads = 6000;
    /// <summary>
    /// Edge length of the box around the camera where splashes appear; the camera X and Z are
    /// wrapped by it for the shader.
    /// </summary>
    private const float Box = 36f;

    public double RenderOrder => 0.54;  // after snow
    public int RenderRange => 9999;

    public SplashRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api;
        this.sky = sky;
        this.map = map;
        Shader = new Shader(api, "lhwsplash");
        mesh = Common.IndexQuads(api, MeshQuads);
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-splash");
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        var c = WeatherMod.Config;
        float rain = sky.RainShown;
        bool any = rain >= 0.01f;
        // Splashes need the config switch, visible rain, open sky, a camera above water, a working
        // shader and mesh, and a ready surface map.
        if (!c.Splashes || !any || sky.Open < 0.02f
            || sky.Underwater || !Shader.Ok || mesh == null || !map.Ready)
            return;
        // Quality 0, 1 and 2 or higher draw 2400, 4200 and 6000 quads.
        float density = c.Quality <= 0 ? 0.4f : c.Quality == 1 ? 0.7f : 1f;
        var s = Shader.Prog;
        s.Use();
        Common.SetFrame(s, capi, sky, map, 0);
        s.Uniform("boxSize", Box);
        s.Uniform("boxCam", (float)Common.Wrap(sky.Cam.X, Box), (float)Common.Wrap(sky.Cam.Z, Box));
        s.Uniform("alphaMul", sky.Open);
        capi.Render.GlDisableCullFace();
        capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        capi.Render.GLDepthMask(false);

        if (rain >= 0.01f)
        {
            s.Uniform("hail", 0f);
            int n = (int)(MeshQuads * density);
            s.Uniform("dropCount", (float)n);
            // A power of 0.8 lifts light rain, for example 0.5 becomes about 0.57, while 1 stays
            // at 1.
            s.Uniform("amount", Math.Min(1f, (float)Math.Pow(rain, 0.8)));
            Common.RenderQuads(capi, mesh, n);
        }
        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
        s.Stop();
    }

    public void Dispose()
    {
        if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; }
        Shader.Dispose();
    }
}
