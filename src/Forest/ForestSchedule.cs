/*
 * Deterministic timetable for forest events on a grid of world cells, built on BirdSchedule. Visit
 * asks whether a cell hosts an event in epoch e and returns its start and hash h. Spot, EventAt,
 * LastEvent and Pick then draw every random value from U(h, i) at separate indices instead of from
 * a Random.
 */
using System;
using TalleDex.Render;

namespace TalleDex.Forest
{
    /// <summary>
    /// Cell is the grid size in blocks used by CellOf and Spot; Epoch, P and Span are passed to
    /// BirdSchedule.Slot.
    /// </summary>
    public readonly struct ForestPlan
    {
        public readonly int Kind;
        public readonly double Cell;
        public readonly double Epoch;
        public readonly double P;
        public readonly double Span;

        public ForestPlan(int kind, double cell, double epoch, double p, double span)
        {
            Kind = kind; Cell = cell; Epoch = epoch; P = p; Span = span;
        }
    }

    public static class ForestSchedule
    {
        public const int KindSong = 16;
        public const int KindCuckoo = 17;
        public const int KindOwl = 18;
        public const int KindPeck = 19;

        public static readonly ForestPlan Song = new ForestPlan(KindSong, 40, 240, 0.50, 240);
        public static readonly ForestPlan Cuckoo = new ForestPlan(KindCuckoo, 192, 900, 0.35, 60);
        public static readonly ForestPlan Owl = new ForestPlan(KindOwl, 192, 480, 0.40, 200);
        public static readonly ForestPlan Peck = new ForestPlan(KindPeck, 56, 360, 0.60, 250);

        public static bool Visit(int seed, in ForestPlan pl, int cx, int cz, long e,
            out double born, out ulong h)
            => BirdSchedule.Slot(seed, pl.Kind, cx, cz, e, pl.Epoch, pl.P, pl.Span, out born, out h);

        /// <summary>
        /// Kind &amp; 15 turns 16–19 into 0–3 for BirdSchedule.Key; xoring the full kind into bits
        /// 52 and up keeps forest keys apart.
        /// </summary>
        public static long Key(in ForestPlan pl, int cx, int cz, long e)
            => BirdSchedule.Key(pl.Kind & 15, cx, cz, e) ^ ((long)pl.Kind << 52);

        public static double U(ulong h, int i) => BirdSchedule.U(h, i);
        /// <summary>
        /// Floor keeps negative coordinates correct: v = -1 with cell 40 gives -1, not 0.
        /// </summary>
        public static int CellOf(double v, double cell) => (int)Math.Floor(v / cell);

        /// <summary>
        /// Keeps a 5% margin on each side of the cell; uses U indices 20+2t and 21+2t. For example,
        /// cx = 2, cell 40 and U = 0.5 give 100.
        /// </summary>
        public static void Spot(ulong h, in ForestPlan pl, int cx, int cz, int t, out int wx, out int wz)
        {
            wx = (int)Math.Floor((cx + 0.05 + 0.9 * U(h, 20 + 2 * t)) * pl.Cell);
            wz = (int)Math.Floor((cz + 0.05 + 0.9 * U(h, 21 + 2 * t)) * pl.Cell);
        }

        /// <summary>
        /// The first event falls first0 to first1 after start, and each later one adds a pause of
        /// pause0 to pause1, using indices salt through salt+j.
        /// </summary>
        public static double EventAt(ulong h, int salt, double start, int j,
            double first0, double first1, double pause0, double pause1)
        {
            double t = start + first0 + U(h, salt) * (first1 - first0);
            for (int i = 1; i <= j; i++) t += pause0 + U(h, salt + i) * (pause1 - pause0);
            return t;
        }

        /// <summary>
        /// Returns the latest event index at or before now, capped at max-1, or -1 before the
        /// first. With start 0, first 10 and pauses of 5, now = 22 returns 2.
        /// </summary>
        public static int LastEvent(ulong h, int salt, double start, double now, int max,
            double first0, double first1, double pause0, double pause1)
        {
            double t = start + first0 + U(h, salt) * (first1 - first0);
            if (now < t) return -1;
            int j = 0;
            while (j + 1 < max)
            {
                t += pause0 + U(h, salt + j + 1) * (pause1 - pause0);
                if (t > now) break;
                j++;
            }
            return j;
        }

        /// <summary>
        /// Weighted choice where negative weights count as zero; returns -1 if no weight is
        /// positive. With w = {1, 0, 3} and U = 0.5, v starts at 2 and the pick is 2.
        /// </summary>
        public static int Pick(ulong h, int i, float[] w, int n)
        {
            float total = 0f;
            for (int k = 0; k < n; k++) total += Math.Max(0f, w[k]);
            if (total <= 0f) return -1;
            double v = U(h, i) * total;
            for (int k = 0; k < n; k++)
            {
                if (w[k] <= 0f) continue;
                v -= w[k];
                if (v <= 0d) return k;
            }
            // Returns the last positive weight if rounding leaves v above zero.
            for (int k = n - 1; k >= 0; k--) if (w[k] > 0f) return k;
            return -1;
        }

        public static int DayPart(double hour)
        {
            // Wraps any hour, even a negative one, into [0, 24), so -1 becomes 23.
            hour = (hour % 24.0 + 24.0) % 24.0;
            if (hour >= 4.5 && hour < 9.0) return 0;
            if (hour >= 9.0 && hour < 17.0) return 1;
            if (hour >= 17.0 && hour < 21.5) return 2;
            return 3;
        }
    }
}
