/*
 * Simulates and draws breath, water mist, steam and ground haze as one fixed pool of puff structs
 * on the CPU. Each frame Emit turns rates built from temperature, time of day, wind, wetness and
 * the surface map into spawn counts, and carries fractions forward in accumulators. Spawn puts
 * each new puff in a free slot, Simulate ages and moves the puffs, and Upload packs the live ones
 * into the start of a mesh allocated once and draws that many quads. The counter of live puffs is
 * shared by all of these steps and must match the number of slots marked Live.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace TalleDex.Render;

/// <summary>
/// Breath, low lying fog off water, steam off hot blocks, and ground haze in
/// high humidity calm.
///
/// All four are the same thing: a puff of translucent cotton that is produced
/// somewhere, picks up the wind, and dissipates. Rather than four systems with
/// four mesh budgets, there is one pool of up to 700 puffs and four kinds
/// they differ only in shape, motion, and how long they live.
/// </summary>
public class VaporRenderer : IRenderer, IDisposable
{
    /// <summary>
    /// Pool size; the mesh holds 4 vertices and 6 indices for every slot.
    /// </summary>
    private const int Max = 700;

    /// <summary>
    /// Upload adds the kind to the life fraction, so the shader receives the kind in the integer
    /// part of one float.
    /// </summary>
    public const byte Breath = 0, Mist = 1, Steam = 2, Haze = 3;

    private readonly ICoreClientAPI capi;
    private readonly Sky sky;
    private readonly SurfaceMap map;
    public readonly Shader Shader;
    /// <summary>
    /// Count of slots marked Live. Spawn raises it, and Simulate and Clear lower it.
    /// </summary>
    private int live;
    /// <summary>
    /// Slot where the next search for a free slot begins, so the search does not rescan slots it
    /// has just filled.
    /// </summary>
    private int cursor;

    private readonly VaporPuff[] puffs = new VaporPuff[Max];
    private readonly Random rnd = new();

    /// <summary>
    /// CPU copy of the vertex data. Upload rewrites it and resends it every frame it draws.
    /// </summary>
    private MeshData mesh;
    private MeshRef? meshRef;
    /// <summary>
    /// Reused block position for light lookups, so no position is allocated per puff.
    /// </summary>
    private readonly BlockPos tmp = new BlockPos(0);
    /// <summary>
    /// Breathing entities near the camera, refreshed every 0.3 s and reused on the frames between.
    /// </summary>
    private Entity[] near = Array.Empty<Entity>();
    /// <summary>
    /// Filter delegate created once, so the entity search does not allocate a new delegate on each
    /// call.
    /// </summary>
    private ActionConsumable<Entity> breathing;
    private float entAcc;
    /// <summary>
    /// Frame counter that chooses which sixteenth of the slots is relit in Simulate.
    /// </summary>
    private int frame;
    /// <summary>
    /// Number of quads Upload wrote last, and the number drawn.
    /// </summary>
    private int shown;
    /// <summary>
    /// The mist, steam and haze accumulators hold the fractional spawn count left from earlier
    /// frames.
    /// </summary>
    private float mistAcc;
    private float steamAcc;
    private float hazeAcc;
    /// <summary>
    /// Spawn fraction for each breathing entity id, kept across frames while an exhale lasts.
    /// </summary>
    private readonly Dictionary<long, float> breathAcc = new Dictionary<long, float>();

    /// <summary>
    /// The player entity, skipped by the nearby search because the player's breath is spawned
    /// separately.
    /// </summary>
    private Entity? self;

    public double RenderOrder => 0.55;
    public int RenderRange => 9999;
    public int Live => live;

    public VaporRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api;
        this.sky = sky;
        this.map = map;
        Shader = new Shader(api, "lhwvapor");
        breathing = IsBreathing;  // cached
        
        // Preallocate vertices and indices on the CPU
        mesh = new MeshData(4 * Max, 6 * Max, false, true, true, false);
        // Four custom floats per vertex (size, rotation, alpha, kind plus life), interleaved with
        // a 16-byte stride.
        mesh.CustomFloats = new CustomMeshDataPartFloat(4 * 4 * Max) { InterleaveStride = 16, InterleaveOffsets = new[] { 0 }, InterleaveSizes = new[] { 4 } };
        for (int i = 0; i < Max; i++)
        {
            int v = mesh.VerticesCount;
            for (int c = 0; c < 4; c++)
            {
                // All four corners get position zero and differ only in UV: (0,0), (1,0), (1,1),
                // (0,1). Upload later writes the puff centre into all four.
                mesh.AddVertex(0, 0, 0, c == 1 || c == 2 ? 1 : 0, c >= 2 ? 1 : 0, 0);
                mesh.CustomFloats.Add(new float[4]);
            }
            // Two triangles, 0-1-2 and 0-2-3, cover each quad.
            mesh.AddIndex(v); mesh.AddIndex(v + 1); mesh.AddIndex(v + 2);
            mesh.AddIndex(v); mesh.AddIndex(v + 2); mesh.AddIndex(v + 3);
        }
        meshRef = api.Render.UploadMesh(mesh);

        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-vapor");
    }

    /// <summary>
    /// Caches, for each entity code path, whether that kind breathes, so the string tests run once
    /// per code.
    /// </summary>
    private static readonly Dictionary<string, bool> breathesByCode = new Dictionary<string, bool>();

    /// <summary>
    /// Uniform random float in the range 0 to 1, excluding 1.
    /// </summary>
    private float R() => (float)rnd.NextDouble();

    private void Spawn(byte kind, double x, double y, double z, float vx, float vy, float vz,
                       float life, float s0, float s1, float alpha, float drag, float rise)
    {
        int slot = -1;
        // Searches at most Max slots, starting at the cursor and wrapping round.
        for (int i = 0; i < Max; i++)
        {
            int c = (cursor + i) % Max;
            if (!puffs[c].Live) { slot = c; break; }
        }
        if (slot < 0) return;  // every puff in flight: drop rather than steal one
        cursor = (slot + 1) % Max;

        // The struct is overwritten in place. Age is not set in the initializer, so every new puff
        // starts at age 0.
        ref var p = ref puffs[slot];
        p = new VaporPuff
        {
            X = x, Y = y, Z = z,
            VX = vx, VY = vy, VZ = vz,
            Life = life, Size0 = s0, Size1 = s1,
            Alpha = alpha,
            Rot = R() * 6.283f, Spin = (R() - 0.5f) * 0.6f,
            Seed = R(), Drag = drag, Rise = rise, Kind = kind,
            Live = true,
        };
        // Lit at once so its first upload has a colour; after that Simulate relights it only every
        // 16 frames.
        Light(ref p);
        live++;
    }

    // Lit like the block the puff is in.

    private void Light(ref VaporPuff p)
    {
        // Floor rather than a cast, so that -0.5 maps to block -1 and not to block 0.
        tmp.Set((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
        var l = capi.World.BlockAccessor.GetLightRGBs(tmp);
        var amb = capi.Ambient.BlendedAmbientColor;
        // Sky light strength scales the ambient colour, and block light adds at 90 percent. The
        // small constant keeps puffs faintly visible in full darkness, and the cap of 1.5 matches
        // the division in Upload.
        float skyK = l.A;
        p.LR = Math.Min(1.5f, amb.X * skyK + l.R * 0.9f + 0.03f);
        p.LG = Math.Min(1.5f, amb.Y * skyK + l.G * 0.9f + 0.03f);
        p.LB = Math.Min(1.5f, amb.Z * skyK + l.B * 0.9f + 0.035f);
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        dt = Math.Min(dt, 0.1f);  // a long frame never dumps a big emit burst
        var c = WeatherMod.Config;
        if (!c.On || !c.Vapor || !Shader.Ok || meshRef == null)
        {
            // Turning the effect off drops every puff, so nothing old reappears when it is turned
            // back on.
            Clear();
            return;
        }

        var plr = capi.World.Player?.Entity;
        // With no player entity, puffs are neither moved nor drawn, but they are kept.
        if (plr == null) return;

        // Emit runs before Simulate, so new puffs take one simulation step before their first
        // upload.
        Emit(dt, plr, c);
        Simulate(dt);
        if (live == 0) return;

        Upload();

        var s = Shader.Prog;
        s.Use();
        Common.SetFrame(s, capi, sky, map, 0);
        Common.SetDepth(s, capi, 1);
        capi.Render.GlDisableCullFace();
        capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        capi.Render.GLDepthMask(false);
        // Depth testing and depth writes are off only for this draw and are restored right after
        // it.
        capi.Render.GLDisableDepthTest();
        Common.RenderQuads(capi, meshRef, shown);
        capi.Render.GLEnableDepthTest();
        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
        s.Stop();
    }

    private void Clear()
    {
        // The loop is skipped when the pool is already empty, which is the usual case while the
        // effect stays off.
        if (live == 0) return;
        for (int i = 0; i < Max; i++)
            puffs[i].Live = false;
        live = 0;
    }

    private void Emit(float dt, EntityPlayer plr, WeatherConfig c)
    {
        float temp = sky.Temperature;
        float wind = sky.WindSpeed;

        // Breath: only when it is cold enough to be seen. Nearby breathing entities
        // are looked up again every 0.3 s.
        float cold = c.Breath ? GameMath.Clamp((7f - temp) / 15f, 0f, 1f) : 0f;
        if (cold > 0f)
        {
            if ((entAcc += dt) > 0.3f)
            {
                entAcc = 0f;
                // Set before the search because IsBreathing uses it to leave the player out.
                self = plr;
                // Searches 20 blocks horizontally and 8 vertically around the camera; a null
                // result becomes an empty array.
                near = capi.World.GetEntitiesAround(sky.Cam, 20, 8, breathing) ?? Array.Empty<Entity>();
            }

            // The player's own breath stops underwater, and other entities are filtered by
            // Swimming below.
            if (!sky.Underwater)
                BreatheFrom(plr, dt, cold, plr.EntityId, self: true);

            foreach (var e in near)
                if (e != null && e.Alive && !e.Swimming)   // a swimmer's head is just under the surface
                    BreatheFrom(e, dt, cold, e.EntityId, self: false);
        }

        // Low lying mist off water: around dawn, on cool nights and in hard frost, in calm air.

        if (map.Water.Count > 0)
        {
            float hour = sky.HourOfDay;
            // Peaks at 1 at hour 6.5 and falls to 0 at 3.5 hours either side. For example, hour 8
            // gives 1 - 1.5/3.5, about 0.57.
            float morning = 1f - GameMath.Clamp(Math.Abs(hour - 6.5f) / 3.5f, 0f, 1f);
            float night = (hour < 5 || hour > 21) ? 0.45f : 0f;
            float cool = GameMath.Clamp((16f - temp) / 12f, 0f, 1f);
            // Calm is 1 in still air and falls to a floor of 0.15 once wind reaches about 0.61.
            float calm = 1f - GameMath.Clamp(wind * 1.4f, 0f, 0.85f);
            // Hard frost brings mist at any hour, scaled by how far below -2C it has got.
            float frostAir = GameMath.Clamp((-temp - 2f) / 10f, 0f, 1f) * 0.7f;
            // For example, 6°C at hour 8 in still air gives cool 0.83 × morning 0.57, about 0.48,
            // which is above the 0.03 threshold.
            float strength = MathF.Max(cool * Math.Max(morning, night), frostAir) * calm;
            if (strength > 0.03f)
            {
                // The rate grows with the number of water samples up to 220, giving at most 15.4
                // puffs per second at strength 1.
                mistAcc += dt * strength * Math.Min(map.Water.Count, 220) * 0.07f;
                while (mistAcc >= 1f)
                {
                    mistAcc -= 1f;
                    var p = map.Water[rnd.Next(map.Water.Count)];
                    Spawn(Mist,
                        p.X + (R() - 0.5f) * 1.6, p.Y + 0.15 + R() * 0.3, p.Z + (R() - 0.5f) * 1.6,
                        sky.WindX * 0.6f + (R() - 0.5f) * 0.1f, 0.04f + R() * 0.04f,
                        sky.WindZ * 0.6f + (R() - 0.5f) * 0.1f,
                        7f + R() * 5f, 0.9f + R() * 0.6f, 2.4f + R() * 1.4f, 0.16f * MathF.Sqrt(strength),
                        0.3f, 0.01f);
                }
            }
            else
            {
                // The fraction is dropped so mist does not start with a burst when conditions
                // return.
                mistAcc = 0;
            }
        }

        // Steam off hot blocks, more of it when rain, snow or hail falls on them.

        float wet = sky.Rain + sky.Snow * 0.7f + sky.Hail;
        if (map.Hot.Count > 0)
        {
            // Each hot block gives 0.35 puffs per second when dry and up to 3.35 under heavy
            // precipitation.
            steamAcc += dt * map.Hot.Count * (0.35f + 3f * Math.Min(1f, wet));
            while (steamAcc >= 1f)
            {
                steamAcc -= 1f;
                var p = map.Hot[rnd.Next(map.Hot.Count)];
                float solid = wet > 0.05f ? 0.34f : 0.12f;  // doused steam is denser
                Spawn(Steam,
                    p.X + (R() - 0.5f) * 0.7, p.Y + 0.1, p.Z + (R() - 0.5f) * 0.7,
                    sky.WindX * 0.4f + (R() - 0.5f) * 0.15f, 0.7f + R() * 0.5f, sky.WindZ * 0.4f + (R() - 0.5f) * 0.15f,
                    2f + R() * 1.2f, 0.25f + R() * 0.15f, 1.3f + R() * 0.6f, solid, 0.6f, 0.15f);
            }
        }
        else
        {
            steamAcc = 0;
        }

        // Ground haze: warm, wet climate, little rain, daylight and open sky.

        float dayT = (sky.SkyLight.X + sky.SkyLight.Y + sky.SkyLight.Z) / 3f;
        float daylight = GameMath.Clamp(dayT * 1.4f - 0.4f, 0f, 1f);
        // Zero from rain of 0.04 upward. Otherwise wetness from 0.2 to 0.8 and temperature from
        // 10°C to 22°C each scale it from 0 to 1.
        float haze = sky.Rain < 0.04f
            ? GameMath.Clamp((sky.Wetness - 0.2f) / 0.6f, 0f, 1f)
              * GameMath.Clamp((temp - 10f) / 12f, 0f, 1f) * daylight * sky.Open
            : 0f;
        if (haze > 0.03f && map.Ready)
        {
            // At most 10 haze puffs per second.
            hazeAcc += dt * haze * 10f;
            while (hazeAcc >= 1f)
            {
                hazeAcc -= 1f;
                // Random point within 15 blocks of the camera on each horizontal axis.
                double x = sky.Cam.X + (R() - 0.5f) * 30f;
                double z = sky.Cam.Z + (R() - 0.5f) * 30f;
                float hy = map.TopAt((int)Math.Floor(x), (int)Math.Floor(z), out byte top);
                // Rejected samples still use up their share of the accumulator, so they only lower
                // the number of puffs.
                if (float.IsNaN(hy) || top == SurfaceMap.KindWater || top == SurfaceMap.KindLeaves
                    || top == SurfaceMap.KindHot || Math.Abs(hy - sky.Cam.Y) > 12)
                    continue;
                Spawn(Haze, x, hy + 0.05, z,
                    sky.WindX * 0.5f, 0.12f + R() * 0.08f, sky.WindZ * 0.5f,
                    4f + R() * 2f, 0.4f + R() * 0.3f, 1.4f + R() * 0.6f, 0.07f * haze, 0.4f, 0.02f);
            }
        }
        else
        {
            hazeAcc = 0;
        }
    }

    /// <summary>
    /// Filter for the nearby search: living agents other than the player whose code passes
    /// Breathes.
    /// </summary>
    private bool IsBreathing(Entity e)
        => e is EntityAgent && e.Alive && e != self && Breathes(e);

    private static bool Breathes(Entity e)
    {
        var code = e.Code?.Path;
        if (code == null) return false;
        if (breathesByCode.TryGetValue(code, out bool hit)) return hit;
        // The cache is emptied once it holds more than 512 codes, so it cannot grow without limit.
        if (breathesByCode.Count > 512) breathesByCode.Clear();
        return breathesByCode[code] = BreathesCode(code);
    }

    // Entity codes that show no breath.
    private static bool BreathesCode(string p)
        => !p.StartsWith("drifter", StringComparison.Ordinal) && !p.StartsWith("locust", StringComparison.Ordinal)
           && !p.StartsWith("bowtorn", StringComparison.Ordinal) && !p.StartsWith("shiver", StringComparison.Ordinal)
           && !p.StartsWith("bell", StringComparison.Ordinal) && !p.StartsWith("eidolon", StringComparison.Ordinal)
           && !p.StartsWith("erel", StringComparison.Ordinal) && !p.Contains("butterfly")
           && !p.Contains("fish") && !p.StartsWith("salmon", StringComparison.Ordinal)
           && !p.Contains("mechhelper") && !p.Contains("armorstand") && !p.Contains("strawdummy")
           && !p.Contains("beemob") && !p.Contains("gazelle-skeleton");

    // Breath leaves from just in front of the eyes along the view direction and
    // carries the entity's own motion; other agents' puffs scale with their size.
    private void BreatheFrom(Entity e, float dt, float cold, long id, bool self)
    {
        var pos = e.Pos;
        // Each entity breathes in a cycle: 2.1 s when moving faster than 4, otherwise 3.6 s, plus
        // up to 0.72 s from the id so that entities fall out of step.
        float period = (self ? sky.CamVel.Length() : (float)e.Pos.Motion.Length() * 60f) > 4f ? 2.1f : 3.6f;
        period += (id % 7) * 0.12f;
        // The id offset shifts each cycle, and puffs come only in the first 0.75 s. For example,
        // id 10 on a slow cycle has a period of 3.96 s and an offset of 3.7 s.
        double phase = (sky.Time + (id % 97) * 0.37) % period;
        // Removing the entry between exhales makes the next exhale start from a fraction of zero.
        if (phase > 0.75) { breathAcc.Remove(id); return; }
        float rate = self ? 13f : 9f;
        breathAcc.TryGetValue(id, out float acc);
        // At 13 or 9 puffs per second, one 0.75 s exhale gives about 9 or 6 puffs.
        acc += dt * rate;
        var v = pos.GetViewVector();
        if (!self) v.Y = Math.Max(-0.3f, Math.Min(0.3f, v.Y));  // a pitched camera must not blow NPC breath vertical
        // Age goes from 0 to 1 over an exhale, so the push from stretch drops from 0.9 to 0.36 and
        // later puffs leave more slowly.
        float age = (float)(phase / 0.75);
        
        // Scales by height against 1.8 blocks. For example, a selection box 0.9 high gives 0.5.
        float scale = self ? 1f : GameMath.Clamp(e.SelectionBox.Y2 / 1.8f, 0.5f, 1.6f);
        double bx = pos.X + e.LocalEyePos.X, by = pos.Y + e.LocalEyePos.Y, bz = pos.Z + e.LocalEyePos.Z;
        double muzzle = self ? 0.3 : 0.28 * scale;
        var m = e.Pos.Motion;
        while (acc >= 1f)
        {
            acc -= 1f;
            float stretch = 0.9f * (1f - age * 0.6f);
            Spawn(Breath,
                bx + v.X * muzzle, by - (self ? 0.14 : 0.08 * scale) + v.Y * muzzle, bz + v.Z * muzzle,
                v.X * stretch + (float)m.X * 50f + (R() - 0.5f) * 0.12f,
                v.Y * stretch * 0.6f + 0.05f + (R() - 0.5f) * 0.08f,
                v.Z * stretch + (float)m.Z * 50f + (R() - 0.5f) * 0.12f,
                1.3f + R() * 0.9f, 0.05f * scale, (0.42f + R() * 0.2f) * scale,
                (0.12f + 0.2f * cold) * (self ? 0.85f : 1f), 2.2f, 0.06f);
        }
        // When 256 ids are stored and a new one arrives, all entries are cleared to keep the
        // dictionary bounded.
        if (breathAcc.Count >= 256 && !breathAcc.ContainsKey(id)) breathAcc.Clear();
        breathAcc[id] = acc;
    }

    private void Simulate(float dt)
    {
        frame++;

        float windX = sky.WindX;
        float windZ = sky.WindZ;
        for (int i = 0; i < Max; i++)
        {
            ref var p = ref puffs[i];
            if (!p.Live) continue;
            p.Age += dt;
            if (p.Age >= p.Life) { p.Live = false; live--; continue; }

            // With dt at most 0.1 and the largest Drag of 2.2 the factor is 0.78; the zero floor
            // keeps it from turning velocity around.
            float drag = Math.Max(0f, 1f - p.Drag * dt);
            p.VX *= drag; p.VY *= drag; p.VZ *= drag;
            // Horizontal velocity moves towards 1.2 times the wind, closing about a quarter of the
            // gap each second.
            p.VX += (windX * 1.2f - p.VX) * dt * 0.25f;
            p.VZ += (windZ * 1.2f - p.VZ) * dt * 0.25f;
            p.VY += p.Rise * dt;
            p.X += p.VX * dt; p.Y += p.VY * dt; p.Z += p.VZ * dt;
            p.Rot += p.Spin * dt;

            // Relights one sixteenth of the slots per frame, so each puff is relit every 16
            // frames.
            if ((i & 15) == (frame & 15)) Light(ref p);
        }
    }

    private void Upload()
    {
        var origin = sky.Cam;
        var xyz = mesh.xyz;
        var rgba = mesh.Rgba;
        var fl = mesh.CustomFloats.Values;
        int q = 0;

        for (int i = 0; i < Max; i++)
        {
            ref var p = ref puffs[i];
            if (!p.Live) continue;
            float t = p.Age / p.Life;
            float cx = (float)(p.X - origin.X), cy = (float)(p.Y - origin.Y), cz = (float)(p.Z - origin.Z);
            // Quadratic ease-out, so size grows fast at first. At t = 0.5 the ease is 0.75.
            float ease = 1 - (1 - t) * (1 - t);
            float size = p.Size0 + (p.Size1 - p.Size0) * ease;
            // Breath fades in over the first 8 percent of its life, and the other kinds over 20
            // percent.
            float fade = p.Kind == Breath ? Math.Min(1f, t / 0.08f) : Math.Min(1f, t / 0.2f);
            // For example, a mist puff at t = 0.5 is drawn at 0.5 × 0.85 = 0.425 of its spawn
            // alpha.
            float alpha = p.Alpha * fade * (1f - t) * (1f - t * 0.3f);
            // Capping t below 1 keeps the kind in the integer part, so Steam at half life gives
            // 2.5.
            float kindLife = p.Kind + Math.Min(t, 0.999f);

            // Light values are capped at 1.5, so dividing by 1.5 fits them into a byte. The puff's
            // seed goes in the alpha channel.
            byte r = (byte)(p.LR / 1.5f * 255f), g = (byte)(p.LG / 1.5f * 255f), b = (byte)(p.LB / 1.5f * 255f);
            byte seed = (byte)(p.Seed * 255f);
            for (int c = 0; c < 4; c++)
            {
                int v = q * 4 + c;
                // Positions are relative to the camera, which keeps the floats small and precise.
                xyz[v * 3] = cx; xyz[v * 3 + 1] = cy; xyz[v * 3 + 2] = cz;
                rgba[v * 4] = r; rgba[v * 4 + 1] = g; rgba[v * 4 + 2] = b; rgba[v * 4 + 3] = seed;
                fl[v * 4]     = size;
                fl[v * 4 + 1] = p.Rot;
                fl[v * 4 + 2] = alpha;
                fl[v * 4 + 3] = kindLife;
            }
            q++;
        }

        // Live puffs are packed into the first q quads, and the counts are set to match before the
        // update.
        mesh.VerticesCount = q * 4;
        mesh.IndicesCount = q * 6;
        mesh.CustomFloats.Count = q * 16;
        capi.Render.UpdateMesh(meshRef!, mesh);
        shown = q;
    }

    public void Dispose()
    {
        if (meshRef != null) { capi.Render.DeleteMesh(meshRef); meshRef = null; }
        Shader.Dispose();
    }
}
