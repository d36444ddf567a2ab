/*
 * Climate readings for the terrain ticks, which run off the main thread: the climate now at a
 * position, a humidity from the place's rainfall and its recent rains, a deterministic value noise,
 * and the recent-rain history. Nothing ticks that history: each area of one chunk column keeps a
 * Wet record, and every read first brings it up to the calendar's hour, as if the rain falling now
 * had fallen since the last read. All shared state is behind one lock.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Terrain;

public static class TerrainClimate
{
    private static readonly object sync = new();
    private static readonly Dictionary<long, Wet> areas = new();

    /// <summary>
    /// Forgets every area's rains; the next read starts it dry.
    /// </summary>
    public static void Clear()
    {
        lock (sync) areas.Clear();
    }

    /// <summary>
    /// The climate now at the position, or null when the world gives none.
    /// </summary>
    public static ClimateCondition Now(IWorldAccessor world, BlockPos pos)
    {
        try { return world.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues); }
        catch { return null; }
    }

    /// <summary>
    /// Rain falling now, in parts of full rain; snow (at or below 0.5 °C) does not count.
    /// </summary>
    private static float RainNow(ClimateCondition cond)
        => cond == null || cond.Temperature <= 0.5f ? 0f : GameMath.Clamp(cond.Rainfall, 0f, 1f);

    /// <summary>
    /// How much it has rained lately around the position, in hours of full rain over windows of 36
    /// and 12 hours. Each window forgets old rain exponentially: under steady rain r the sums tend
    /// to 36 r and 12 r; for example, 12 hours of full rain after a dry spell give 36 × (1 − e^−⅓)
    /// ≈ 10.2 and 12 × (1 − e^−1) ≈ 7.6.
    /// </summary>
    public static Wet Recent(IWorldAccessor world, BlockPos pos)
    {
        double now = world.Calendar?.TotalHours ?? 0;
        float rain = RainNow(Now(world, pos));
        long key = ((long)(pos.X >> 5) << 32) | (uint)(pos.Z >> 5);
        lock (sync)
        {
            if (!areas.TryGetValue(key, out Wet w)) w = new Wet { Hours = now };
            double dt = now - w.Hours;
            // Time set back only moves the stamp.
            if (dt > 0)
            {
                float k36 = (float)Math.Exp(-dt / 36.0), k12 = (float)Math.Exp(-dt / 12.0);
                w.Rain36h = w.Rain36h * k36 + rain * 36f * (1f - k36);
                w.Rain12h = w.Rain12h * k12 + rain * 12f * (1f - k12);
            }
            w.Hours = now;
            areas[key] = w;
            return w;
        }
    }

    /// <summary>
    /// 0..1: three quarters from the place's rainfall, a quarter from the last 36 hours' rain (12
    /// hours of full rain count as fully wet). Without a climate it reads 0.5.
    /// </summary>
    public static float Humidity(IWorldAccessor world, BlockPos pos)
    {
        ClimateCondition cond = Now(world, pos);
        if (cond == null) return 0.5f;
        float recent = Math.Min(1f, Recent(world, pos).Rain36h / 12f);
        return GameMath.Clamp(0.75f * cond.WorldgenRainfall + 0.25f * recent, 0f, 1f);
    }

    /// <summary>
    /// Smoothed value noise in 0..1 over cells of <paramref name="scale"/> blocks; the same
    /// position, scale and seed always give the same value. At scale 1 every integer position is
    /// its own cell.
    /// </summary>
    public static float Noise(int x, int z, float scale, int seed)
    {
        float fx = x / scale, fz = z / scale;
        int x0 = (int)Math.Floor(fx), z0 = (int)Math.Floor(fz);
        float tx = fx - x0, tz = fz - z0;
        tx = tx * tx * (3f - 2f * tx);
        tz = tz * tz * (3f - 2f * tz);
        float a = Forest.ForestDecor.Hash(x0, z0, seed), b = Forest.ForestDecor.Hash(x0 + 1, z0, seed);
        float c = Forest.ForestDecor.Hash(x0, z0 + 1, seed), d = Forest.ForestDecor.Hash(x0 + 1, z0 + 1, seed);
        return GameMath.Lerp(GameMath.Lerp(a, b, tx), GameMath.Lerp(c, d, tx), tz);
    }
}
