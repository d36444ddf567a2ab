/*
 * Each frame in the OIT stage, this advances two persistent levels, ground wetness and puddle
 * cover, from the sky's rain, hail, temperature and light, then draws one fullscreen quad with the
 * wet shader. Evolve runs before any uniform is set, so the shader always sees this frame's
 * levels. Puddles is held at or below Wet by both the wetting and the drying steps. The Halo
 * level, the surface map's snow cells and the game's rain-cloud overlay feed the halo, snow
 * palette and sun visibility. Nothing is drawn when no effect would be visible, the camera is
 * underwater, or the shader, quad or map is not ready.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace TalleDex.Render;

/// <summary>
/// One fullscreen pass:
///   - aerial depth-haze tinted toward the haze layer (air)
///   - backlit sun haze (halo — experience, not a toggle)
///   - screen-space reflections: rain-formed sheets (light sky strip above, solid
///     ground color below) and rivers/lakes (mirrored scene), traced along the far,
///     horizontal, downward ray; sun strip gated on sun visibility
///   - wet absorption darkening on the ground
///   - wet-snow palette on the surface map
///   - overcast muting + tone contrast
/// </summary>
public class WetRenderer : IRenderer, IDisposable
{
    readonly ICoreClientAPI capi;
    readonly Sky sky;
    readonly SurfaceMap map;
    public readonly Shader Shader;
    WeatherSystemClient wsc;
    MeshRef quad;
    bool seeded;

    public float Wet, Puddles, Halo;

    public WetRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api; this.sky = sky; this.map = map;
        Shader = new Shader(api, "lhwwet");
        quad = Common.IndexQuads(api, 1);
        api.Event.RegisterRenderer(this, EnumRenderStage.OIT, "talledex-wet");
    }

    // ------------------------------------------------------------ state evolves
    void Evolve(float dt)
    {
        // Seeding runs once, on the first frame after sky.Time passes 2, and starts the levels
        // from the sky's wetness. For example, Wetness 0.6 gives Wet 0.78 and Puddles 0.45;
        // Math.Max keeps any higher level already present.
        if (!seeded)
        {
            if (sky.Time > 2)
            {
                seeded = true;
                Wet = Math.Max(Wet, GameMath.Clamp(sky.Wetness * 1.3f, 0, 1));
                Puddles = Math.Max(Puddles, GameMath.Clamp((sky.Wetness - 0.3f) * 1.5f, 0, 1));
            }
        }
        // Hail counts at half strength, so Rain 0.8 with Hail 0.6 gives 1.1, capped to 1.
        float rain = Math.Min(1, sky.Rain + sky.Hail * 0.5f);
        // Below zero both levels fall by 0.02 per second whatever the rain, and the return skips
        // the wetting and drying steps.
        if (sky.Temperature < 0)
        {
            // frozen ground dries out
            Wet = Math.Max(0, Wet - dt * 0.02f);
            Puddles = Math.Max(0, Puddles - dt * 0.02f);
            return;
        }
        if (rain > 0.03f)
        {
            // At full rain, Wet rises by 1/30 per second, so it goes from dry to 1 in 30 seconds;
            // puddles grow only from the rain above 0.25 (about 187 seconds at full rain) and
            // never pass Wet.
            Wet = Math.Min(1, Wet + dt * rain / 30f);
            Puddles = Math.Min(Wet, Puddles + dt * Math.Max(0, rain - 0.25f) / 140f);
        }
        else
        {
            // dries faster in sun and warmth
            float sun = GameMath.Clamp((sky.SkyLight.X + sky.SkyLight.Y + sky.SkyLight.Z) / 3 * 1.5f - 0.4f, 0, 1);
            float warm = GameMath.Clamp((sky.Temperature - 5) / 20f, 0, 1);
            // Base drying is 0.0022 per second; full sun with 25 degrees or more adds 0.0075, for
            // 0.0097. Mean sky light 0.6 gives sun = 0.9 - 0.4 = 0.5.
            float dry = (0.0022f + 0.005f * sun * (0.5f + warm));
            Wet = Math.Max(0, Wet - dt * dry);
            // Puddles are first clamped to the new Wet, then dry at 60% of the ground rate.
            Puddles = Math.Max(0, Math.Min(Puddles, Wet) - dt * dry * 0.6f);
        }
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        // Capping dt keeps a long frame hitch from jumping the levels.
        dt = Math.Min(dt, 0.25f);
        Evolve(dt);

        var cfg = WeatherMod.Config;
        // Snow colouring needs more than 20 snow cells on the map; it then scales with daylight
        // and is at least 0.3.
        float snowRender = map.SnowCells > 20 ? Math.Min(1, sky.Daylight * 1.5f + 0.3f) : 0;
        float halo = cfg.Air ? Halo : 0;
        bool on = cfg.On && cfg.Wet && (Wet >= 0.01f || halo >= 0.01f || snowRender >= 0.01f) && !sky.Underwater && Shader.Ok && quad != null && map.Ready;
        if (!on) return;

        Vec3d cam = sky.Cam;
        Vec4f fog = capi.Ambient.BlendedFogColor;
        Vec3f sl = sky.SkyLight;
        var p = Shader.Prog;
        p.Use();
        Common.SetFrame(p, capi, sky, map, 0);
        Common.SetDepth(p, capi, 1);
        FrameBufferRef main = capi.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];
        p.BindTexture2D("sceneTex", main.ColorTextureIds[0], 2);

        // X and Z are wrapped into the range 0 to 4096 to keep the noise coordinates small; X =
        // 5000 gives 904.
        p.Uniform("noiseCam", (float)(cam.X - Math.Floor(cam.X / 4096.0) * 4096.0),
            (float)cam.Y, (float)(cam.Z - Math.Floor(cam.Z / 4096.0) * 4096.0));
        p.Uniform("wetness", Wet * sky.Open);
        p.Uniform("puddles", Puddles);
        p.Uniform("rainNow", Math.Min(1f, sky.Rain));
        p.Uniform("hazeAmt", 0f);
        p.Uniform("hazeColor", fog.X * 0.75f + sl.X * 0.25f, fog.Y * 0.75f + sl.Y * 0.25f, fog.Z * 0.75f + sl.Z * 0.25f);
        p.Uniform("halo", halo);
        p.Uniform("haloTaps", cfg.Quality >= 2 ? 28f : 12f);
        p.Uniform("snowFx", snowRender);
        float rainCloud = 0;
        // Any exception while reading the rain-cloud overlay leaves rainCloud at 0.
        try
        {
            wsc ??= capi.ModLoader.GetModSystem<WeatherSystemClient>();
            rainCloud = wsc?.clientClimateCond?.RainCloudOverlay ?? 0;
        }
        catch (Exception) { }
        // With rainCloud 0.2, rain 0.1 and sun height 0.1, this is (1 - 0.32 - 0.2) * 0.6 = 0.288;
        // a sun at or below the horizon gives 0.
        float sunVis = GameMath.Clamp(1f - rainCloud * 1.6f - (sky.Rain + sky.Snow) * 2f, 0, 1)
            * GameMath.Clamp(sky.SunDir.Y * 6f, 0, 1);
        p.Uniform("sunVis", sunVis);
        // SSR cost scales with Quality (0 = off, 1 = shallow march, 2 = full)
        p.Uniform("ssrSteps", cfg.Quality >= 2 ? 32f : cfg.Quality == 1 ? 16f : 0f);

        // With culling and depth testing off, the quad covers the whole screen; both are switched
        // back on afterwards.
        capi.Render.GlDisableCullFace();
        capi.Render.GLDisableDepthTest();
        capi.Render.RenderMesh(quad);
        capi.Render.GLEnableDepthTest();
        capi.Render.GlEnableCullFace();
        p.Stop();
    }

    public double RenderOrder => 0.45;
    public int RenderRange => 9999;

    // ------------------------------------------------------------- disposal
    public void Dispose()
    {
        // The mesh is deleted only once, because quad is set to null afterwards.
        if (quad != null) { capi.Render.DeleteMesh(quad); quad = null; }
        Shader.Dispose();
    }
}
