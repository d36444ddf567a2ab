/*
 * Produces silent heat-lightning flashes; the public fields are its outputs. Each Update runs one
 * of two phases. When idle, it counts down wait on dark, open, mostly dry nights, then picks a
 * heavy-rain cell 160–560 blocks away from far.Storms, or none, and sets the direction, width,
 * elevation, seed and a burst of 1–4 pulses. While a burst is running, it alternates pulses and
 * short gaps, writing Intensity from a rise-and-decay envelope and nudging the direction before
 * each pulse.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace TalleDex.Render {
    // Heat lightning: silent flashes from a storm ~160–560 m off on dark, clear nights, aimed at a
    // random heavy-rain cell from the far-rain map.
    public class HeatLightning {
        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly System.Random rnd = new System.Random();
        private float wait = 5;
        private int pulsesLeft;
        private float pulseT, gapT, pulsePeak, pulseLen;
        private bool first;
        private bool testRun;
        private readonly FarRainRenderer far;

        public float Intensity;
        public float DirX = 1, DirZ, Width = 0.2f, Elev = 0.06f, Seed;
        public bool Test;

        public HeatLightning(ICoreClientAPI api, Sky sky, FarRainRenderer far) {
            capi = api; this.sky = sky; this.far = far;
        }

        public void Update(float dt) {
            // dark is 0 at SunY ≥ 0.05 and 1 at SunY ≤ −0.05, linear in between.
            float dark = 1 - GameMath.Clamp((sky.SunY + 0.05f) / 0.1f, 0, 1);

            if (pulsesLeft > 0 || pulseT > 0) {
                if (pulseT > 0) {
                    pulseT -= dt;
                    // age runs from 0 to 1 over the pulse.
                    float age = 1 - System.Math.Max(0, pulseT) / pulseLen;
                    // quick rise to the peak, then exponential decay
                    float env = age < 0.15f ? age / 0.15f : (float)System.Math.Exp(-(age - 0.15f) * 3.5f);
                    Intensity = System.Math.Min(1.2f, pulsePeak * env * (testRun ? 1f : dark));
                    // The next pulse waits a gap of 0.05–0.27.
                    if (pulseT <= 0) { Intensity = 0; gapT = 0.05f + (float)rnd.NextDouble() * 0.22f; }
                } else {
                    gapT -= dt;
                    if (gapT <= 0) {
                        pulsesLeft--;
                        pulseLen = 0.06f + (float)rnd.NextDouble() * 0.14f;
                        pulseT = pulseLen;
                        // The first pulse keeps the peak set during setup; each later pulse is
                        // 55–105% of the previous one.
                        if (!first) pulsePeak *= 0.55f + 0.5f * (float)rnd.NextDouble();
                        first = false;
                        Seed += 1.7f;
                        // Turns the direction by a random angle within ±Width/4.
                        Rotate(((float)rnd.NextDouble() - 0.5f) * Width * 0.5f);
                    }
                }
                return;
            }

            Intensity = 0;
            if ((dark > 0.5f && sky.Open > 0.3f && sky.Rain < 0.3f && !sky.Underwater) || Test) {
                wait -= dt;
                if (wait <= 0 || Test) {
                    Vec3d best = null;
                    float bestDist = 0;
                    Vec3d camP = sky.Cam;
                    int seen = 0;
                    foreach (Vec3d s in far.Storms) {
                        double dx = s.X - camP.X, dz = s.Y - camP.Z;
                        double dist = System.Math.Sqrt(dx * dx + dz * dz);
                        if (dist < 160 || dist > 560) continue;
                        seen++;
                        // Reservoir sampling: the k-th eligible storm replaces the pick with
                        // probability 1/k, so each storm in range is equally likely without
                        // building a list.
                        if (rnd.Next(seen) == 0) { best = s; bestDist = (float)dist; }
                    }
                    // A warm, wet night flashes even without a mapped storm cell.
                    bool groundFlash = sky.Temperature > 17 && sky.Wetness > 0.25f;
                    // Tries again in 3.
                    if (best == null && !groundFlash && !Test) { wait = 3; return; }   // genuinely nothing nearby
                    testRun = Test; Test = false;
                    // Quick repeats near a storm, rarer flashes without one.
                    wait = best != null ? 4 + (float)rnd.NextDouble() * 21 : 25 + (float)rnd.NextDouble() * 90;
                    double azim = best != null
                        ? System.Math.Atan2(best.Y - camP.Z, best.X - camP.X)   // a storm's Y holds its world Z
                        : rnd.NextDouble() * System.Math.PI * 2;                 // clear-sky flash, random heading
                    // Treated as 700 blocks away, so 36/700 ≈ 0.051 is clamped up to 0.07.
                    if (best == null) bestDist = 700;
                    DirX = (float)System.Math.Cos(azim);
                    DirZ = (float)System.Math.Sin(azim);
                    // Example: a storm at 300 blocks gives 0.12, then scaled by 0.8–1.2.
                    Width = GameMath.Clamp(36f / bestDist, 0.07f, 0.24f) * (0.8f + (float)rnd.NextDouble() * 0.4f);
                    Elev = Width * (0.4f + (float)rnd.NextDouble() * 0.5f);
                    Seed = (float)(rnd.NextDouble() * 100);
                    pulsesLeft = 1 + rnd.Next(4);
                    // Storm strength (its Z, at least about 0.59 after the cell filter) lifts the
                    // base peak to between about 0.83 and 1.
                    pulsePeak = (best != null ? 0.6f + 0.4f * (float)best.Z : 0.45f) * (0.7f + 0.3f * (float)rnd.NextDouble());
                    // A zero gap lets the first pulse start on the next Update.
                    gapT = 0;
                    first = true;
                }
            } else wait = System.Math.Max(wait, 3f);
        }

        /// <summary>
        /// Rotates (DirX, DirZ) by a radians in the XZ plane; the vector's length is unchanged.
        /// </summary>
        private void Rotate(float a) {
            float cs = (float)System.Math.Cos(a), sn = (float)System.Math.Sin(a);
            float nx = DirX * cs - DirZ * sn, nz = DirX * sn + DirZ * cs;
            DirX = nx; DirZ = nz;
        }
    }
}
