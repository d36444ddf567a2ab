/*
 * Draws the add-on's weather and sky passes each frame and derives the seeded sky events they
 * show. RainRenderer and SheetRenderer read the shared Sky and SurfaceMap state. They advance
 * their own motion by the frame time and draw only when precipitation, open sky and a compiled
 * Shader allow it. SkyRenderer draws one sky quad in the opaque stage and pushes eclipse values
 * into the game's celestial object program. SkyEvents turns the world seed and calendar days into
 * eclipse and comet schedules through one seeded hash, so the same seed and day give the same
 * events outside the test switches. SmokeLook writes one particle shader switch only when it
 * changes.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex.Render;

/// <summary>
/// Rain drops as streaks stretched along their motion, drawn from up to three
/// layered boxes of drops around the camera in one shared mesh.
/// </summary>
public class RainRenderer : IRenderer
{
    /// <summary>Capacity of one dynamic mesh. Constant quad count, so no rebuild.</summary>
    const int MeshQuads = 28000;

    readonly ICoreClientAPI capi;
    readonly Sky sky;
    readonly SurfaceMap map;
    public readonly Shader Shader;
    /// <summary>
    /// Quad mesh built once with room for MeshQuads quads; every layer draws n quads of this same
    /// mesh, which is why n is clamped to MeshQuads.
    /// </summary>
    MeshRef mesh;

    /// <summary>
    /// Three drop layers sharing one draw, nearest first. The third one is only
    /// drawn at the highest quality.
    /// </summary>
    readonly BoxLayer[] rain = new[]
    {
        new BoxLayer(12, 14, 12, 26000, 0, 6, 1.0f),
        new BoxLayer(30, 24, 30, 28000, 5, 14, 2.0f),
        new BoxLayer(64, 40, 64, 28000, 12, 31, 3.0f),
    };

    /// <summary>
    /// Sorts this pass against the other AfterOIT renderers; the sheet pass uses 0.5.
    /// </summary>
    public double RenderOrder => 0.52;

    public int RenderRange => 9999;

    public RainRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api; this.sky = sky; this.map = map;
        Shader = new Shader(api, "lhwrain");
        mesh = Common.IndexQuads(api, MeshQuads);
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-rain");
    }

    /// <summary>
    /// Per-kind velocity over ground and straight down: the ground part follows the
    /// wind, the vertical part is a fixed fall speed per kind.
    /// </summary>
    void Fall(bool isHail, out float vx, out float vy, out float vz)
    {
        // Ground drift per unit of wind is 7.5 blocks/s for rain and 6 for hail, so WindX 0.4
        // gives rain vx 3.0.
        float m = isHail ? 6f : 7.5f;
        vx = sky.WindX * m;
        vz = sky.WindZ * m;
        // Fall speed is fixed and downward. These rain numbers, 7.5 per wind unit and -9.5, are
        // the same ones the sheet renderer integrates into its rain phase.
        vy = isHail ? -13f : -9.5f;
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        // Clamping dt to 0.1 s keeps one long stall from moving the drop boxes in a single big
        // jump.
        dt = Math.Min(dt, 0.1f);
        Fall(false, out float vx, out float vy, out float vz);
        // The layers advance before any early-out, so drops keep moving on frames where nothing is
        // drawn.
        foreach (BoxLayer l in this.rain) l.Advance(vx, vy, vz, dt);

        float rain = sky.RainShown;
        // Draws nothing below 0.003 rain or under 2% open sky, under water, with a failed program
        // or without a mesh.
        if (rain < 0.003f || sky.Open < 0.02f || sky.Underwater || !Shader.Ok || mesh == null) return;

        WeatherConfig cfg = WeatherMod.Config;
        // Quality 0 or less keeps 45% of the drops, quality 1 keeps 75%, and higher keeps all of
        // them; quality 2 and above also adds the third, farthest layer.
        float keep = cfg.Quality <= 0 ? 0.45f : cfg.Quality == 1 ? 0.75f : 1f;
        int layers = cfg.Quality >= 2 ? 3 : 2;

        var prog = Shader.Prog;
        // Use comes first because the uniforms set below go to the bound program.
        prog.Use();
        Common.SetFrame(prog, capi, sky, map);
        prog.Uniform("camVel", sky.CamVel.X, sky.CamVel.Y, sky.CamVel.Z);
        // Streak time is passed in seconds: 45 ms is 0.045.
        prog.Uniform("streakTime", 45f / 1000f);
        prog.Uniform("dropWidth", 0.013f);

        // Streaks are two-sided and blended, and they do not write depth. The depth mask and
        // culling are restored after the layer loop.
        capi.Render.GlDisableCullFace();
        capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        capi.Render.GLDepthMask(false);

        if (rain >= 0.003f)
        {
            prog.Uniform("fallVel", vx, vy, vz);
            prog.Uniform("hail", 0f);
            // Brightness goes from half to full as rain rises to 1: rain 0.4 with Open 1 gives 0.5
            // + 0.2 = 0.7, and values above 1 are capped.
            prog.Uniform("amount", sky.Open * (0.5f + 0.5f * Math.Min(1f, rain)));
            // Share of each layer's drops: rain 0.5 at quality 1 gives min(1, 0.4) * 0.75 = 0.3,
            // and a full share needs rain of 1.25 or more.
            float capNow = Math.Min(1f, rain * 0.8f) * keep;
            for (int i = 0; i < layers; i++)
            {
                var l = this.rain[i];
                // Example: a Max of 26000 at 0.3 gives 7800 quads. The clamp keeps any layer from
                // asking for more quads than the mesh holds.
                int n = Math.Min(MeshQuads, (int)(l.Max * capNow));
                // Set receives the program, camera and count before each draw, so all layers reuse
                // the one mesh.
                l.Set(prog, sky.Cam, n);
                Common.RenderQuads(capi, mesh, n);
            }
        }

        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
        prog.Stop();
    }

    public void Dispose()
    {
        // Nulling the mesh makes a second Dispose skip the delete and makes OnRenderFrame's null
        // check stop drawing.
        if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; }
        Shader.Dispose();
    }
}

/// <summary>One shader program, its source read from the asset pool.</summary>
public sealed class Shader : IDisposable
{
    readonly ICoreClientAPI capi;
    readonly string name;
    bool compiled;
    /// <summary>
    /// Makes the compile warning log at most once for this Shader, however many later reloads also
    /// fail.
    /// </summary>
    bool warned;
    public IShaderProgram Prog { get; private set; }
    /// <summary>
    /// Needs a program, no load error and a successful compile; renderers check this each frame, so
    /// a failed reload only stops that one layer.
    /// </summary>
    public bool Ok => Prog != null && !Prog.LoadError && compiled;

    public Shader(ICoreClientAPI api, string name)
    {
        capi = api; this.name = name;
        // Load is hooked to the game's shader reload and is also run once now.
        api.Event.ReloadShader += Load;
        Load();
    }

    bool Load()
    {
        // The old program is disposed first. Prog then points at the new one even if it fails to
        // compile, and Ok reports that failure through compiled.
        Prog?.Dispose();
        var p = capi.Shader.NewShaderProgram();
        p.AssetDomain = "talledex";
        p.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        p.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        // Registering under name has the game load the vertex and fragment source for that name
        // from the talledex asset domain.
        capi.Shader.RegisterFileShaderProgram(name, p);
        compiled = p.Compile();
        Prog = p;
        if (!compiled && !warned)
        {
            warned = true;
            // Logged in Russian, and only on the first failure.
            capi.Logger.Warning("[talledex] шейдер {0} не скомпилировался — этот слой погоды не рисуется", name);
        }
        return compiled;
    }

    public void Dispose()
    {
        // Unhooking first keeps a later reload from rebuilding a program that has been disposed.
        capi.Event.ReloadShader -= Load;
        Prog?.Dispose();
        Prog = null;
    }
}

/// <summary>
/// Rain and snow as a ray-marched sheet drawn on one screen quad. Its noise is moved
/// by fall phases integrated over time and anchored near the camera.
/// </summary>
public class SheetRenderer : IRenderer
{
    readonly ICoreClientAPI capi;
    readonly Sky sky;
    readonly SurfaceMap map;
    public readonly Shader Shader;
    MeshRef quad;
    /// <summary>
    /// Whole-block anchor of the noise space; origX, declared below as NaN, marks that no anchor
    /// has been set yet.
    /// </summary>
    double origY, origZ;
    /// <summary>
    /// Rain noise travel in blocks, summed from wind and fall speed every frame.
    /// </summary>
    double rainX, rainY, rainZ;
    double snowX, snowY, snowZ;
    /// <summary>
    /// Band travel has only X and Z; the shader gets 0 for Y.
    /// </summary>
    double bandX, bandZ;
    float leanZ;
    public double RenderOrder => 0.5;
    public int RenderRange => 9999;

    public SheetRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api; this.sky = sky; this.map = map;
        Shader = new Shader(api, "lhwsheet");
        quad = Common.IndexQuads(api, 1);
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-sheet");
    }

    /// <summary>
    /// NaN forces the first drawn frame to set an anchor.
    /// </summary>
    double origX = double.NaN;
    /// <summary>
    /// NaN until the first frame, which takes the target lean straight away.
    /// </summary>
    float leanX = float.NaN;

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        dt = Math.Min(dt, 0.1f);
        WeatherConfig cfg = WeatherMod.Config;
        float rain = sky.RainShown, snow = sky.SnowShown;

        // Phase is time-INTEGRATED, not coordinate*wind. The shader sees the sheet move
        // at the fall direction, which is (windXZ*7.5, -9.5) in blocks/s.
        rainX += sky.WindX * 7.5f * dt;
        rainY += -9.5f * dt;
        rainZ += sky.WindZ * 7.5f * dt;
        // Leaned by the wind along the fall vector. Slowed so a change of wind turns the
        // sheet over rather than jumping.
        float tau = Math.Min(1f, dt / 20f);
        // Lean is horizontal drift per block of fall: wind (0.4, 0) gives 0.4 * 7.5 / 9.5 ≈ 0.316
        // in X.
        float wantLx = sky.WindX * 7.5f / 9.5f, wantLz = sky.WindZ * 7.5f / 9.5f;
        if (float.IsNaN(leanX)) { leanX = wantLx; leanZ = wantLz; }  // first frame, nothing to lag
        // Each frame closes tau = dt/20 of the gap, about 1/1200 at 60 fps, so the lean needs tens
        // of seconds to follow a new wind.
        leanX += (wantLx - leanX) * tau;
        leanZ += (wantLz - leanZ) * tau;
        // Snow drifts farther per unit of wind, 9, but falls only 1.1 blocks/s.
        snowX += sky.WindX * 9f * dt;
        snowY += -1.1f * dt;
        snowZ += sky.WindZ * 9f * dt;
        // The banding drifts against the wind.
        bandX -= sky.WindX * 6f * dt;
        bandZ -= sky.WindZ * 6f * dt;

        // The phases above keep advancing even on frames when these conditions fail. Drawing needs
        // the Sheets switch, quality above 0 and at least 0.02 rain or snow.
        if (cfg.Sheets && cfg.Quality > 0 && (rain >= 0.02f || snow >= 0.02f)
            && sky.Open >= 0.02f && !sky.Underwater && Shader.Ok && quad != null)
        {
            // An accumulated phase only ever grows. Bound it, and zero it when the camera
            // has moved far from the anchor.
            Vec3d cam = sky.Cam;
            // Resets when the camera is more than 4000 blocks from the anchor on any axis, or when
            // the summed size of any phase passes 100000. This keeps the values sent as floats
            // small.
            if (double.IsNaN(origX) || Math.Abs(cam.X - origX) > 4000 || Math.Abs(cam.Y - origY) > 4000 || Math.Abs(cam.Z - origZ) > 4000
                || Math.Abs(rainX) + Math.Abs(rainY) + Math.Abs(rainZ) > 100000
                || Math.Abs(snowX) + Math.Abs(snowY) + Math.Abs(snowZ) > 100000
                || Math.Abs(bandX) + Math.Abs(bandZ) > 100000)
            {
                // Anchored on a whole number. The shader puts the noise on (pos-cam+noiseCam).
                origX = Math.Floor(cam.X); origY = Math.Floor(cam.Y); origZ = Math.Floor(cam.Z);
                rainX = rainY = rainZ = snowX = snowY = snowZ = bandX = bandZ = 0;
            }
            // Colour mixed from the fog and the sky light, a touch brighter when snow dominates.
            var fog = capi.Ambient.BlendedFogColor;
            var sl = sky.SkyLight;
            // Example: rain with fog (0.5, 0.5, 0.5) and sky light (1, 1, 1) gives (0.3 + 0.4) *
            // 0.97 = 0.679 per channel.
            float dim = snow > rain ? 0.99f : 0.97f;
            float colR = (fog.X * 0.6f + sl.X * 0.4f) * dim;
            float colG = (fog.Y * 0.6f + sl.Y * 0.4f) * dim;
            float colB = (fog.Z * 0.6f + sl.Z * 0.4f) * dim;

            var prog = Shader.Prog;
            prog.Use();
            Common.SetFrame(prog, capi, sky, map);
            Common.SetDepth(prog, capi, 1);
            // Camera offset from the anchor, cast to float; it stays small because of the reset
            // above.
            prog.Uniform("noiseCam", (float)(cam.X - origX), (float)(cam.Y - origY), (float)(cam.Z - origZ));
            prog.Uniform("rainLean", leanX, leanZ);
            prog.Uniform("rainTravel", (float)rainX, (float)rainY, (float)rainZ);
            prog.Uniform("snowTravel", (float)snowX, (float)snowY, (float)snowZ);
            prog.Uniform("bandTravel", (float)bandX, 0f, (float)bandZ);
            // Rain 1 gives 1 and rain 0.5 gives 0.5^1.2 ≈ 0.435; the input is capped at 1.5 and
            // then scaled by open sky.
            prog.Uniform("rainAmt", (float)Math.Pow(Math.Min(1.5f, rain), 1.2) * sky.Open);
            // Snow is linear, capped at 1.6.
            prog.Uniform("snowAmt", Math.Min(1.6f, snow) * sky.Open);
            prog.Uniform("sheetColor", Math.Min(1f, colR), Math.Min(1f, colG), Math.Min(1f, colB));
            // Quality 2 and above marches farther, 64 against 48, and with more steps, 10 against
            // 6.
            prog.Uniform("marchFar", cfg.Quality >= 2 ? 64f : 48f);
            prog.Uniform("marchSteps", cfg.Quality >= 2 ? 10f : 6f);
            prog.Uniform("alphaMul", 1f);

            capi.Render.GlDisableCullFace();
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            capi.Render.GLDepthMask(false);
            // Depth testing is off only for this one quad draw and is switched back on right after
            // it, with depth writes and culling also restored.
            capi.Render.GLDisableDepthTest();
            capi.Render.RenderMesh(quad);
            capi.Render.GLEnableDepthTest();
            capi.Render.GLDepthMask(true);
            capi.Render.GlEnableCullFace();
            prog.Stop();
        }
    }

    public void Dispose()
    {
        if (quad != null) { capi.Render.DeleteMesh(quad); quad = null; }
        Shader.Dispose();
    }
}

/// <summary>
/// Seeded schedule of eclipses and comets in calendar days, plus two static test switches shared by
/// the whole client.
/// </summary>
public static class SkyEvents
{
    /// <summary>
    /// Comets are planned in 160-day slots, each comet lasting 14 days inside its slot.
    /// </summary>
    public const double CometSlot = 160, CometStay = 14;

    /// <summary>
    /// Mixes seed, index and salt into a double. Each salt gives its own draw for the same index,
    /// for example 101 decides whether an eclipse happens and 102 sets its offset.
    /// </summary>
    static double Hash(int seed, long a, int salt)
    {
        ulong h = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL ^ (ulong)a * 0xC2B2AE3D27D4EB4FUL ^ (ulong)(uint)salt * 0x165667B19E3779F9UL;
        h = (h ^ (h >> 33)) * 0xFF51AFD7ED558CCDUL;
        h = (h ^ (h >> 33)) * 0xC4CEB9FE1A85EC53UL;
        h = h ^ (h >> 33);
        // The top 53 bits scaled by 2^-53 give a value from 0 up to, but never reaching, 1.
        return (h >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>Force an eclipse regardless of the calendar, for testing: a 40 second pass
    /// across the disk starting at this real time.</summary>
    public static double EclipseTestStart = -1; // seconds since client start; -1 = off

    /// <summary>
    /// A lunar eclipse this night? Roughly one full moon in five has one.
    /// Offsets are in MOON-DIAMETERS from the disk centre.
    /// </summary>
    public static bool Eclipse(IGameCalendar cal, int seed, double realTime, out float x, out float y)
    {
        // The outs stay zero on every false return.
        x = 0; y = 0;
        if (EclipseTestStart >= 0)
        {
            // The test pass runs t from 0 to 1 over 40 s, moving x from -3.6 to +3.6 diameters at
            // a fixed y of 0.15.
            double t = (realTime - EclipseTestStart) / 40;
            if (t >= 0 && t <= 1) { x = (float)(t * 7.2 - 3.6); y = 0.15f; return true; }
            // Outside that window the switch clears itself, and the calendar decides from then on.
            EclipseTestStart = -1;
        }
        double phase = cal.MoonPhaseExact;
        // Only within 0.06 of phase 4.5, the point this code treats as full: phase 4.44 gives x =
        // -3.6 and phase 4.56 gives x = +3.6.
        if (phase < 4.44 || phase > 4.56) return false;
        // Cycle index for 8-day cycles: TotalDays 100.5 at phase 4.5 gives round(96 / 8) = 12.
        long full = (long)Math.Round((cal.TotalDays - phase) / 8);
        // ~1 in 5 fulls.
        if (Hash(seed, full, 101) > 0.2) return false;
        x = (float)((phase - 4.5) / 0.06 * 3.6);
        // Vertical offset from -1.2 to 1.2 diameters, the same for the whole eclipse of that
        // cycle.
        y = (float)((Hash(seed, full, 102) - 0.5) * 2.4);
        return true;
    }

    /// <summary>What is coming, in days: the next few eclipses and comets.</summary>
    public static string Upcoming(IGameCalendar cal, int seed)
    {
        // The text is in Russian; numbers use the invariant culture, so decimals always print with
        // a point.
        var sb = new System.Text.StringBuilder("Небо, ближайшее:\n");
        double now = cal.TotalDays;
        double phase = cal.MoonPhaseExact;
        long full0 = (long)Math.Round((now - phase) / 8);
        int n = 0;
        // Scans up to 40 cycles from the current one and stops after three eclipses.
        for (long f = full0; f < full0 + 40 && n < 3; f++)
        {
            if (Hash(seed, f, 101) > 0.2) continue;
            // Example: now 100.5 at phase 4.5 gives full0 12 and a remainder of 100.5 - 4.5 - 96 =
            // 0, so cycle 12 falls on day 96 + 4.5 = 100.5.
            double when = f * 8 + 4.5 + (now - phase - full0 * 8);
            // An eclipse up to 0.3 days past is still listed.
            if (when < now - 0.3) continue;
            // Uses the same draw as Eclipse's y offset; an offset under 0.4 diameters is labelled
            // total, otherwise partial.
            double depth = Math.Abs((Hash(seed, f, 102) - 0.5) * 2.4);
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "• затмение Луны ({0}) — около дня {1:0.0}, через {2:0.0} дн.\n",
                depth < 0.4 ? "полное" : "частное", when, when - now);
            n++;
        }
        n = 0;
        // Looks at the current slot and the next 11, stopping after two comets.
        for (long s = (long)Math.Floor(now / CometSlot); n < 2 && s < (long)Math.Floor(now / CometSlot) + 12; s++)
        {
            // Same salts and threshold as Comet, so the list matches the sky pass; a draw up to
            // 0.45 gives a comet.
            if (Hash(seed, s, 201) > 0.45) continue;
            // The start is placed so the whole 14-day stay fits in the slot: slot 3 with a draw of
            // 0.5 starts at 480 + 146 * 0.5 = 553.
            double start = s * CometSlot + Hash(seed, s, 202) * (CometSlot - CometStay);
            if (start + CometStay < now) continue;
            // A comet already up prints the nights it has left; a coming one prints its start day,
            // the days until it starts and its length.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, start <= now
                ? "• комета — сейчас, ещё {1:0} ноч.\n"
                : "• комета — с дня {0:0} (через {2:0} дн.), {3:0} ночей\n",
                start, start + CometStay - now, start - now, CometStay);
            n++;
        }
        // TrimEnd drops the final newline.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Force a comet until this real time, for testing.</summary>
    public static double CometTestUntil = -1;

    /// <summary>One comet some nights, moving along a great circle over its transit. Gives its
    /// unit direction, its brightness over the transit, and its tail length and curve.</summary>
    public static bool Comet(IGameCalendar cal, int seed, double realTime, out Vec3f head, out float bright, out float len, out float curve)
    {
        head = new Vec3f(); bright = 0; len = 0; curve = 0;
        double now = cal.TotalDays;
        long slot = (long)Math.Floor(now / CometSlot);
        // realTime is in client seconds; the test lasts while it is earlier than CometTestUntil.
        bool testing = CometTestUntil > realTime;
        double start;
        if (testing) start = now - 7; // alpha 0.5: the bright middle of its run
        else
        {
            if (Hash(seed, slot, 201) > 0.45) return false;
            start = slot * CometSlot + Hash(seed, slot, 202) * (CometSlot - CometStay);
        }
        // Transit progress: 0 at the start, 1 after 14 days.
        double a = (now - start) / CometStay;
        if (a < 0 || a > 1) return false;
        // Brightness ramps up over the first 30% and fades over the last 35%, so it is full from a
        // = 0.3 to 0.65.
        bright = (float)(GameMath.SmoothStep(GameMath.Clamp(a / 0.3, 0, 1)) * (1 - GameMath.SmoothStep(GameMath.Clamp((a - 0.65) / 0.35, 0, 1))));

        // A true great circle, not a lat/az line: fix the radiant (where it comes from) and
        // the sky plane, then sweep an angle inside that plane. Every point is then exactly
        // one unit vector.
        long tag = testing ? -7 : slot;
        double rA = Hash(seed, tag, 203) * Math.PI * 2;
        // Radiant elevation from 0.15 to 1.05 radians.
        double rE = 0.15 + Hash(seed, tag, 204) * 0.9;
        var R = new Vec3d(Math.Cos(rE) * Math.Cos(rA), Math.Sin(rE), Math.Cos(rE) * Math.Sin(rA));
        double tilt = Hash(seed, tag, 205) * Math.PI * 2;
        var u = new Vec3d(-Math.Sin(rA), 0, Math.Cos(rA));                  // horizontal in R's plane
        // u and v are unit vectors perpendicular to R and to each other, so n is a unit vector
        // perpendicular to R for any tilt.
        var v = new Vec3d(-Math.Sin(rE) * Math.Cos(rA), Math.Cos(rE), -Math.Sin(rE) * Math.Sin(rA));
        var n = u.Mul(Math.Cos(tilt)).Add(v.Mul(Math.Sin(tilt)));           // the sky plane
        // 14 days at 0.026 rad is 0.364 rad. The angle is zero at a = 0.5, so the comet crosses
        // the radiant at mid-transit.
        double angle = (a - 0.5) * CometStay * 0.026;                       // about 21 deg over the whole transit
        // cos·R + sin·n has unit length because R and n are orthogonal unit vectors; the Normalize
        // below only removes float rounding.
        var p = R.Mul(Math.Cos(angle)).Add(n.Mul(Math.Sin(angle)));
        head.Set((float)p.X, (float)p.Y, (float)p.Z);
        head.Normalize();
        float baseLen = (float)(0.18 + Hash(seed, tag, 206) * 0.22);
        // Base tail from 0.18 to 0.40, cut to 60% of that while the comet is faint.
        len = baseLen * (0.6f + 0.4f * bright);
        // Curve from -0.8 to 0.8.
        curve = (float)(Hash(seed, tag, 207) - 0.5) * 1.6f;      // sweeping, either way
        return true;
    }
}

/// <summary>
/// The sky-side effects: cirrus, the rainbow after a shower, stars, moon, meteors and
/// the occasional comet, plus the eclipse shadow on the celestial objects.
/// </summary>
public class SkyRenderer : IRenderer
{
    /// <summary>
    /// Static flag sent to the shader as 1 or 0 each drawn frame.
    /// </summary>
    public static bool MeteorTest;
    readonly ICoreClientAPI capi;
    readonly Sky sky;
    readonly SurfaceMap map;
    readonly WetRenderer wet;
    readonly FarRainRenderer far;
    public readonly Shader Shader;
    /// <summary>
    /// Looked up on the first drawn frame and kept.
    /// </summary>
    WeatherSystemClient wsc;
    MeshRef quad;
    /// <summary>
    /// offX and offZ scroll the cirrus; jetAng is the eased wind heading in radians.
    /// </summary>
    double offX, offZ, jetAng = 0.35;
    /// <summary>
    /// Smoothed clearness from 0 (overcast) to 1 (clear); it starts clear.
    /// </summary>
    float clearS = 1f;
    public double RenderOrder => 0.205;

    public int RenderRange => 9999;

    public SkyRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map, WetRenderer wet, FarRainRenderer far)
    {
        capi = api; this.sky = sky; this.map = map; this.wet = wet; this.far = far;
        Shader = new Shader(api, "lhwsky");
        quad = Common.IndexQuads(api, 1);
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "talledex-sky");
    }

    float rainbowS;
    /// <summary>
    /// Last values written to the celestial object program; -1 never matches cover or startLook, so
    /// the first call always writes.
    /// </summary>
    float lastEclipse = -1, lastEx, lastLook = -1;
    IShaderProgram lastProg;

    /// <summary>Disc blackout for other passes to read: 1 = the shadow centred on the disc.</summary>
    public float EclipseCover;
    /// <summary>Whether an eclipse is on, as last pushed to the celestial object shader.</summary>
    public bool Eclipsing;

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        // Clamped at 0.25 s.
        dt = Math.Min(dt, 0.25f);
        WeatherConfig cfg = WeatherMod.Config;
        // Runs BEFORE the early-outs on purpose: the eclipse depends on the calendar, not on
        // whether the sky pass draws, and the uniform must also be cleared when switched off.
        UpdateEclipse(cfg.On && cfg.SkyFx);
        if (!cfg.On || !cfg.SkyFx || !Shader.Ok || quad == null || sky.Underwater) return;
        // w can still be null; the cover read below treats that as no cover.
        var w = wsc ?? (wsc = capi.ModLoader.GetModSystem<WeatherSystemClient>(true));

        var uniforms = capi.Render.ShaderUniforms;
        // Straight up when no sun position exists; the Clone keeps Normalize from changing the
        // shared vector.
        var sunPos = uniforms.SunPosition3D != null ? uniforms.SunPosition3D.Clone() : new Vec3f(0, 1, 0);
        if (sunPos.Length() < 0.0001) return;
        sunPos.Normalize();
        // If reading the cloud cover fails, it stays 0.
        float cover = 0; try { cover = w?.clientClimateCond?.RainCloudOverlay ?? 0; } catch { }
        // Clearness from the cloud field and precipitation, not from whether the sun is up:
        // an overcast sheet must hide the arcs even at midday.
        float target = GameMath.Clamp(1 - cover * 1.4f - sky.Rain, 0, 1) * (1 - GameMath.Clamp(capi.Ambient.BlendedFogDensity * 40 - 0.2f, 0, 0.8f));
        // Eases at 0.3 per second. Example target: cover 0.3, rain 0.1 and fog density 0.01 give
        // (1 - 0.42 - 0.1) * (1 - 0.2) = 0.384.
        clearS += (target - clearS) * Math.Min(1, dt * 0.3f);
        // Cirrus amount, varying slowly over the days and thinned by cloud cover.
        double tday = capi.World.Calendar.TotalDays;
        // Two slow sines of the day count swing cirrus between 0.15 and 0.75, then it is scaled by
        // the square root of clearness.
        float cirrus = (0.15f + 0.6f * (0.5f + 0.5f * (float)(Math.Sin(tday * 1.9) * Math.Sin(tday * 0.71 + 2)))) * (float)Math.Sqrt(clearS);
        // The wind's direction drifts slowly and eases through the shortest way
        // round, so a change of heading turns over rather than jumping.
        float wl = (float)Math.Sqrt(sky.WindX * sky.WindX + sky.WindZ * sky.WindZ);
        // Below a wind strength of 0.05 the heading holds still.
        if (wl > 0.05f)
        {
            // Wrapping to ±π takes the short way round: heading 3.0 with wind at -3.0 gives -6.0,
            // which wraps to about +0.283.
            double wa = Math.Atan2(sky.WindZ, sky.WindX) - jetAng;
            while (wa > Math.PI) wa -= Math.PI * 2;
            while (wa < -Math.PI) wa += Math.PI * 2;
            // Closes dt/90 of the gap per frame.
            jetAng += wa * Math.Min(1, dt / 90);
        }
        offX += (wl * 0.004 + 0.0027) * dt;
        offZ += 0.0004 * dt;
        // Wrapping at 1000 keeps the offsets below 1000 before they are sent as floats.
        if (offX > 1000) offX -= 1000;
        if (offZ > 1000) offZ -= 1000;

        // Rainbow: sun low but up, clear light, wet air, not overcast.
        float sunUp = sunPos.Y;
        // Fades in as the sun's Y climbs from 0.02 to 0.10 and out between 0.5 and 0.7, so a
        // rainbow needs a sun that is up but low.
        float dayF = GameMath.Clamp((sunUp - 0.02f) / 0.08f, 0, 1) * (1 - GameMath.Clamp((sunUp - 0.5f) / 0.2f, 0, 1));
        float clearLight = GameMath.Clamp((sky.SkyLight.X + sky.SkyLight.Y + sky.SkyLight.Z) / 3f * 1.6f - 0.5f, 0, 1);
        // Wet air comes from distant precipitation. When local rain is under 0.15 the surface
        // wetness is used instead; otherwise heavier local rain counts at half.
        float wetness = Math.Max(Math.Min(1, far.MaxPrecip * 1.4f) * 0.8f, sky.Rain < 0.15f ? wet.Wet * 0.6f : sky.Rain * 0.5f);
        // Clearness below 0.35 still counts as 0.35 here.
        float rainbowTarget = dayF * clearLight * wetness * Math.Max(clearS, 0.35f);
        rainbowS += (rainbowTarget - rainbowS) * Math.Min(1, dt * 0.15f);
        // Both smoothings above keep running; only the drawing stops when clearness is below
        // 0.003.
        if (clearS < 0.003f) return;

        var prog = Shader.Prog;
        prog.Use();
        Common.SetFrame(prog, capi, sky, map);
        prog.Uniform("sunPos", sunPos.X, sunPos.Y, sunPos.Z);
        // If the moon lookup throws, the point opposite the sun is used.
        Vec3f moon; try { moon = capi.World.Calendar.GetMoonPosition(sky.Cam, capi.World.Calendar.TotalDays); moon.Normalize(); } catch (Exception) { moon = new Vec3f(-sunPos.X, -sunPos.Y, -sunPos.Z); }
        prog.Uniform("moonPos", moon.X, moon.Y, moon.Z);
        prog.Uniform("clear", clearS);
        prog.Uniform("cirrus", cirrus);
        prog.Uniform("cirrusOff", (float)offX, (float)offZ);
        prog.Uniform("rainbow", rainbowS);
        prog.Uniform("daylight", sky.Daylight);
        // A full eclipse cover dims the moon by 88%.
        prog.Uniform("moonBright", capi.World.Calendar.MoonPhaseBrightness * (1 - 0.88f * EclipseCover));
        prog.Uniform("windDir", (float)Math.Cos(jetAng), (float)Math.Sin(jetAng));
        var cal = capi.World.Calendar;
        // Stars turn once a day plus once a year: noon on day 91 of 364 gives 0.5 + 0.25 = 0.75
        // turn. Max(1, …) keeps a zero-length year from dividing by zero.
        prog.Uniform("starAngle", (float)((cal.HourOfDay / cal.HoursPerDay + (double)cal.DayOfYear / Math.Max(1, cal.DaysPerYear)) * Math.PI * 2 % (Math.PI * 2)));
        prog.Uniform("exposure", 1f);
        prog.Uniform("meteorTest", MeteorTest ? 1f : 0f);
        // Day 10.8 and day 11.3 both give 10, so a night that crosses midnight keeps one seed.
        prog.Uniform("nightSeed", (float)Math.Floor(cal.TotalDays - 0.5)); // the NIGHT, keyed to its midpoint
        // Comet: direction and brightness, then tail length and curve, into the pass.
        double realNow = capi.ElapsedMilliseconds / 1000.0;
        if (SkyEvents.Comet(cal, capi.World.Seed, realNow, out Vec3f cd, out float cb, out float cLen, out float cCurve))
        {
            prog.Uniform("comet", cd.X, cd.Y, cd.Z, cb);
            prog.Uniform("cometShape", cLen, cCurve, 0f, 0f);
        }
        else prog.Uniform("comet", 0f, 1f, 0f, 0f); // brightness 0

        capi.Render.GlDisableCullFace();
        capi.Render.GLEnableDepthTest();
        capi.Render.GLDepthMask(false);
        // Premultiplied alpha for the sky quad; blending is turned off again after the draw.
        capi.Render.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);
        prog.Uniform("skyPass", 1f);
        capi.Render.RenderMesh(quad);
        capi.Render.GlToggleBlend(false, EnumBlendMode.Standard);
        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
        prog.Stop();
    }

    /// <summary>
    /// Pushes the eclipse shadow offset, its coverage and the on switch to the celestial
    /// object shader. Called every frame, but only writes when one of them or the program
    /// itself changed.
    /// </summary>
    void UpdateEclipse(bool on)
    {
        float ex = 0, ey = 0, cover = 0;
        // startLook is 1 whenever the effects are on, even with no eclipse, while cover is 1 only
        // during one.
        float startLook = on ? 1f : 0f;
        if (on && SkyEvents.Eclipse(capi.World.Calendar, capi.World.Seed, capi.ElapsedMilliseconds / 1000.0, out ex, out ey))
            cover = 1f;
        // `cover` only says an eclipse is on; EclipseCover fades with how far the shadow
        // centre is from the disc.
        float ecc = (float)Math.Sqrt(ex * ex + ey * ey);
        // Full cover while the shadow centre is within 0.35 diameters of the disc, falling to 0 at
        // 2.45: an offset of 1.4 gives SmoothStep(0.5) = 0.5.
        EclipseCover = cover > 0 ? 1 - GameMath.SmoothStep(GameMath.Clamp((ecc - 0.35f) / 2.1f, 0, 1)) : 0;
        try
        {
            var co = capi.Shader.GetProgramByName("celestialobject");
            // Writes only into a celestial object program that declares lhEclipse.
            if (co == null || !co.HasUniform("lhEclipse")) return;
            // Skips the write when cover, x offset, switch and program are all unchanged; a
            // different program instance is always written.
            if (cover == lastEclipse && ex == lastEx && startLook == lastLook && co == lastProg) return;
            lastProg = co; co.Use(); co.Uniform("lhEclipse", ex, ey, cover, startLook); co.Stop();
            lastEclipse = cover; lastEx = ex; lastLook = startLook;
            // Eclipsing changes only when a write goes through.
            Eclipsing = cover > 0;
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        if (quad != null) { capi.Render.DeleteMesh(quad); quad = null; }
        Shader.Dispose();
    }
}

/// <summary>
/// Switches the smoke look in the particle shader on or off with the config,
/// writing the uniform only when it or the program changed.
/// </summary>
public class SmokeLook : IRenderer
{
    readonly ICoreClientAPI capi;
    public double RenderOrder => 0;
    public int RenderRange => 9999;
    float lastVal = -1; IShaderProgram lastProg;

    public SmokeLook(ICoreClientAPI api) { capi = api; api.Event.RegisterRenderer(this, EnumRenderStage.Before, "talledex-smokelook"); }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        WeatherConfig cfg = WeatherMod.Config;
        // A missing config counts as off.
        float want = cfg != null && cfg.On && cfg.Smoke ? 1f : 0f;
        try
        {
            var p = capi.Shader.GetProgramByName("particlesquad");
            if (p == null || !p.HasUniform("lhSmokeOn")) return;
            // Change-only, as the other per-frame writers already are.
            if (p == lastProg && want == lastVal) return;
            // The uniform is written between Use and Stop because it goes to the bound program.
            p.Use(); p.Uniform("lhSmokeOn", want); p.Stop();
            lastProg = p; lastVal = want;
        }
        catch (Exception) { } // a half-built program during reload
    }

    public void Dispose() { }
}
