/*
 * Drives mosquito visuals and sound each frame. A smoothed activity level comes from the sky's
 * temperature, hour, wetness, rain and wind. Every 2.5 seconds while that level is above 0.02,
 * Scan turns the surface map's water positions into at most five swarms, ordered by distance from
 * the camera. OnRenderFrame draws every swarm from the shared quad mesh, setting that swarm's
 * uniforms before each draw. It then draws a small camera-centred pest group, whose level builds
 * near water while the camera moves slowly. Sounds keeps the looped hum on the nearest swarm and
 * schedules random whines beside the camera.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using TalleDex.Render;

namespace TalleDex.Forest;

/// <summary>
/// Swarms of mosquitoes over still water on warm, calm evenings. A few pests also
/// gather around the player's head when the player is near water and standing
/// still. Each swarm is drawn from one shared quad index mesh, with one set of
/// uniforms per swarm. A looped hum follows the nearest swarm, and single whines
/// play close to the ear.
/// </summary>
public class Mosquitoes: IRenderer, IDisposable
{
    /// <summary>
    /// MaxPerSwarm sizes the shared index mesh. A swarm's Count is 50 plus a hash times 110, so it
    /// stays below 160 and always fits.
    /// </summary>
    const int MaxPerSwarm = 160, MaxSwarms = 5, Pests = 7;
    ICoreClientAPI capi;
    Sky sky;
    SurfaceMap map;
    TalleDex.Render.Shader shader;
    MeshRef mesh;
    readonly System.Random rnd = new();
    readonly List<MosquitoSwarm> swarms = new(), found = new();
    readonly SoundLoop hum;
    /// <summary>
    /// nearWater uses 99 to mean that no water was seen. whineIn delays the first whine by 4
    /// seconds.
    /// </summary>
    float scanIn, pests, whineIn = 4f, activity, nearWater = 99f;
    /// <summary>
    /// Where the hum sounds: the nearest swarm, kept after the last swarm is gone so the hum fades
    /// where it was.
    /// </summary>
    readonly Vec3f at = new();

    public double RenderOrder => 0.37;
    public int RenderRange => 9999;

    public Mosquitoes(ICoreClientAPI api, Sky sky, SurfaceMap map)
    {
        capi = api; this.sky = sky; this.map = map;
        shader = new TalleDex.Render.Shader(api, "lhwmosq");
        mesh = Common.IndexQuads(api, MaxPerSwarm);
        hum = new SoundLoop(api, "sounds/insects/swarm.ogg", 9f, EnumSoundType.Weather);
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-mosquitoes");
    }

    /// Warm, calm and dry weather. Peaks in the evening and early morning, holds a
    /// night level, and keeps a floor that rises with wetness.
    float Activity()
    {
        // warmth ramps up through Smooth between 11 and 18 degrees, and ramps back down between 34
        // and 40.
        float warmth = ForestLife.Smooth(11, 18, sky.Temperature) * (1 - ForestLife.Smooth(34, 40, sky.Temperature));
        float h = sky.HourOfDay;
        // The evening bell centres on 20.5 and the morning bell on 5. At h = 22.7 the evening term
        // is exp(-1), about 0.37.
        float time = Math.Max(Bell(h, 20.5f, 2.2f), Bell(h, 5f, 1.6f));
        // A flat 0.55 level covers the hours from 21.5 through midnight to 4.
        float night = (h > 21.5f || h < 4) ? 0.55f : 0;
        // The humidity floor runs from 0.12 when dry to 0.22 at wetness 1, so some activity stays
        // at any hour.
        float humid = 0.12f + 0.1f * sky.Wetness;
        float daily = Math.Max(Math.Max(time, night), humid);
        // WindSpeed is scaled by 10, so calm falls off as the wind goes from 0.4 to 0.9.
        float calm = (1 - ForestLife.Smooth(0.05f, 0.25f, sky.Rain)) * (1 - ForestLife.Smooth(4, 9, sky.WindSpeed * 10));
        return warmth * daily * calm;
    }
    static float Bell(float h, float c, float w)
    { float d = Math.Abs(h - c); if (d > 12) d = 24 - d; return (float)Math.Exp(-d * d / (w * w)); }

    static float Hash(int x, int z, int k)
    {
        // Mixes the three integers and keeps the low 24 bits divided by 2^24, giving a value in
        // [0, 1). The >>> operator shifts in zeros, so the sign bit does not leak into the result.
        int h = x * 73856093 ^ z * 19349663 ^ k * 83492791;
        h = (h ^ (h >>> 16)) * 0x7feb352d;
        h = (h ^ (h >>> 15)) * unchecked((int)0x846ca68b);
        return (uint)((h ^ (h >>> 16)) & 0xffffff) / 16777216f;
    }

    /// Picks swarm sites from the surveyed water cells and notes the distance to the
    /// nearest water. About one 4x4 cell in ten gets a swarm. A cell is skipped when
    /// the columns two blocks to either side both report kind 1. Only the nearest
    /// swarms are kept.
    void Scan()
    {
        found.Clear(); nearWater = 99;
        Vec3d cam = sky.Cam;
        foreach (Vec3d v in map.Water)
        {
            double dx = v.X - cam.X, dz = v.Z - cam.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < nearWater) nearWater = d;
            // Flooring before the shift keeps negative coordinates in the right 4x4 cell; -1 maps
            // to cell -1, not 0.
            int gx = (int)Math.Floor(v.X) >> 2, gz = (int)Math.Floor(v.Z) >> 2;
            // Roughly one cell in ten passes this test. Every water column in a cell gets the same
            // answer.
            if (Hash(gx, gz, 5) > 0.1f) continue;
            map.TopAt((int)Math.Floor(v.X) + 2, (int)Math.Floor(v.Z), out byte east);
            map.TopAt((int)Math.Floor(v.X) - 2, (int)Math.Floor(v.Z), out byte west);
            if (east == 1 && west == 1) continue;
            // The jitter is fixed per cell, so swarms stay put between scans. jz also sets the
            // height, from 1.1 to 2.4 blocks above the water.
            float jx = Hash(gx, gz, 6), jz = Hash(gx, gz, 7);
            bool dup = false;
            // A site within 3 blocks on both X and Z of an earlier swarm is dropped, so the first
            // one in map.Water order wins.
            foreach (MosquitoSwarm o in found)
                if (Math.Abs(o.X - v.X) < 3 && Math.Abs(o.Z - v.Z) < 3) { dup = true; break; }
            if (!dup) found.Add(new MosquitoSwarm
            {
                X = v.X + jx - 0.5, Y = v.Y + 1.1 + jz * 1.3, Z = v.Z + jz - 0.5,
                Size = 0.5f + jx * 0.5f, Count = 50 + Hash(gx, gz, 8) * 110, Seed = (gx * 31 + gz) & 1023
            });
        }
        // The sort uses full 3D squared distance. After it, swarms holds the five nearest, and
        // swarms[0] is the nearest one as of this scan.
        found.Sort((a, b) => Dist2(a).CompareTo(Dist2(b)));
        swarms.Clear();
        for (int i = 0; i < found.Count && i < MaxSwarms; i++) swarms.Add(found[i]);
    }
    double Dist2(MosquitoSwarm s) { double dx = s.X - sky.Cam.X, dy = s.Y - sky.Cam.Y, dz = s.Z - sky.Cam.Z; return dx * dx + dy * dy + dz * dz; }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        // Clamping a long frame to 0.1 s stops the smoothing from jumping.
        dt = Math.Min(dt, 0.1f);
        var cfg = ForestLife.Config;
        bool on = WeatherMod.Config.On && cfg.Mosquitoes && !sky.Underwater;
        // Moves activity toward its target by a fraction dt * 0.3 of the gap. At 60 fps that is
        // about 0.5% per frame.
        activity += ((on ? Activity() : 0) - activity) * Math.Min(1f, dt * 0.3f);
        if ((scanIn -= dt) <= 0)
        {
            scanIn = 2.5f;
            // When the level is too low or the map is not ready, the swarms are cleared, so
            // nothing is drawn and the hum fades.
            if (activity > 0.02f && map.Ready) Scan(); else { swarms.Clear(); nearWater = 99; }
        }
        // swarmed fades out as the nearest water goes from 5 to 11 blocks away. It drops to zero
        // while the camera moves faster than 4, and indoor room loss cuts it by up to 85%.
        float swarmed = activity * (1 - ForestLife.Smooth(5, 11, nearWater))
            * (sky.CamVel.Length() > 4 ? 0 : 1) * (1 - 0.85f * Vintagestory.GameContent.WeatherSimulationSound.roomVolumePitchLoss);
        pests += (swarmed - pests) * Math.Min(1f, dt * 0.5f);
        // Sounds runs before the early return, so the hum and whines keep fading even when nothing
        // is drawn.
        Sounds(dt, cfg);
        if (activity < 0.02f || !shader.Ok || mesh == null) return;

        IShaderProgram p = shader.Prog;
        p.Use();
        Common.SetFrame(p, capi, sky, map);
        p.Uniform("wind", sky.WindX, 0f, sky.WindZ);
        // Culling is turned off and depth writes are disabled for the translucent quads. Both are
        // turned back on after the draws.
        capi.Render.GlDisableCullFace();
        capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        capi.Render.GLDepthMask(false);
        Vec3d cam = sky.Cam;
        foreach (MosquitoSwarm s in swarms)
        {
            // The swarm centre is sent relative to the camera so float precision holds far from
            // the origin.
            p.Uniform("swarmCenter", (float)(s.X - cam.X), (float)(s.Y - cam.Y), (float)(s.Z - cam.Z));
            p.Uniform("swarmSize", s.Size, s.Size * 1.6f, s.Size);
            // The shown count reaches the full Count at activity of about 0.77 or more. For
            // example, Count 120 at activity 0.5 draws 78 quads.
            int n = (int)(s.Count * Math.Min(1f, activity * 1.3f));
            p.Uniform("swarmCount", (float)n);
            p.Uniform("swarmSeed", s.Seed);
            p.Uniform("swarmPests", 0f);
            p.Uniform("amount", Math.Min(1f, activity * 2));
            Common.RenderQuads(capi, mesh, n);
        }
        if (pests > 0.05f)
        {
            // Ceiling shows at least one pest once pests passes 0.05. At pests = 1 it gives 7.
            int n = (int)Math.Ceiling(Pests * pests);
            // A centre of zero puts the pest group at the camera. swarmPests is 1 here and 0 for
            // every water swarm.
            p.Uniform("swarmCenter", 0f, 0f, 0f);
            p.Uniform("swarmSize", 1f, 1f, 1f);
            p.Uniform("swarmCount", (float)n);
            p.Uniform("swarmSeed", 977f);
            p.Uniform("swarmPests", 1f);
            p.Uniform("amount", Math.Min(1f, pests * 1.5f));
            Common.RenderQuads(capi, mesh, n);
        }
        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
        p.Stop();
    }

    void Sounds(float dt, ForestLifeConfig cfg)
    {
        float humVol = 0;
        if (swarms.Count > 0)
        {
            MosquitoSwarm s = swarms[0];
            at.Set((float)s.X, (float)s.Y, (float)s.Z);
            float d = (float)Math.Sqrt(Dist2(s));
            // Hum volume fades out as the nearest swarm goes from 2 to 8 blocks away.
            humVol = activity * cfg.InsectVolume * 0.5f * (1 - ForestLife.Smooth(2, 8, d));
        }
        // The hum is updated every frame, with a volume of 0 when no swarm exists, so it can fade
        // out.
        hum.Update(humVol, at, dt);

        if (pests < 0.15f) return;
        if ((whineIn -= dt) > 0) return;
        // The next whine comes after 4 to 15 seconds divided by (0.4 + pests). At pests = 1 that
        // is about 2.9 to 10.7 seconds.
        whineIn = (4f + (float)rnd.NextDouble() * 11f) / (0.4f + pests);
        double a = rnd.NextDouble() * Math.PI * 2;
        Vec3d cam = sky.Cam;
        // The whine sits on a 0.6-block ring around the camera, from 0.12 below to 0.28 above eye
        // height.
        var pos = new Vec3f((float)(cam.X + Math.Cos(a) * 0.6), (float)(cam.Y + (rnd.NextDouble() - 0.3) * 0.4), (float)(cam.Z + Math.Sin(a) * 0.6));
        // Picks one of mosquito1, mosquito2 or mosquito3 at random.
        var asset = new AssetLocation("talledex", "sounds/insects/mosquito" + (1 + rnd.Next(3)) + ".ogg");
        var one = capi.World.LoadSound(new SoundParams
        {
            Location = asset, Position = pos, DisposeOnFinish = true,
            Pitch = 0.92f + (float)rnd.NextDouble() * 0.18f, Range = 5, ReferenceDistance = 0.6f,
            Volume = cfg.InsectVolume * Math.Min(1f, pests * 1.2f), SoundType = EnumSoundType.Ambient
        });
        // LoadSound can return null. DisposeOnFinish releases the one-shot sound after it plays.
        one?.Start();
    }

    /// <summary>
    /// Builds a one-line status string. A dash replaces the distance while nearWater still holds
    /// its 99 value.
    /// </summary>
    public string Describe() => $"комары: активность {activity:0.00}, роёв {swarms.Count}, у головы {pests:0.00}, вода в {(nearWater > 98 ? "—" : nearWater.ToString("0") + " бл.")}, °C {sky.Temperature:0}, час {sky.HourOfDay:0.0}";

    public void Dispose()
    { hum.Dispose(); if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; } shader.Dispose(); }
}
