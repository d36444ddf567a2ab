/*
 * Moves one crow flock each frame and switches it between the settled, circling and diving states
 * (State 0, 1 and 2). Step always runs the same sequence: FlyToTarget, then MovePerches, then
 * StepState, and LeaveNow once age passes Life. The order matters because FlyToTarget resets
 * StateAt when the flock arrives, and StepState measures the dwell time from StateAt. StepState
 * and LeaveNow share Leave, Life, Fade and Done: circling or diving pushes Life forward or sets it
 * to age, and LeaveNow then speeds the flock up along DirX/DirZ until Done is set.
 */
using System;

namespace TalleDex.Render {
    /// <summary>
    /// Flock flight: steering, perches and the settled / circling / diving states of one bird flock.
    /// </summary>
    public static class CrowFlight {
        /// <summary>
        /// CircleAfter serves two purposes: in FlyToTarget it is a distance over which Leave ramps
        /// up, and elsewhere it is a span in the same units as age.
        /// </summary>
        public const double CircleAfter = 25, CircleAfterVar = 40;

        /// <summary>
        /// Steer one flock for dt. find looks for something to circle near the flock.
        /// </summary>
        public static void Step(BirdFlock f, float dt, double age, PerchFinder find) {
            f.Shown = f.Count;
            // FlyToTarget runs before StepState so that an arrival this step already resets the
            // dwell clock that StepState reads.
            FlyToTarget(f, dt, age);
            MovePerches(f, dt);
            StepState(f, dt, age, find);
            // Runs after StepState, so Life set to age by a dive takes effect on the next step,
            // where age exceeds it.
            if (age > f.Life) LeaveNow(f, dt, age);
        }

        static void FlyToTarget(BirdFlock f, float dt, double age) {
            if (!double.IsNaN(f.TargetX)) {
                double dx = f.TargetX - f.X, dz = f.TargetZ - f.Z;
                double d = Math.Sqrt(dx*dx + dz*dz);
                // Inside 4 units the flock counts as arrived. Further out, speed grows with
                // distance: at d = 20, sp = 20·0.25+1 = 6; at d = 40 it would be 11 but is capped
                // at 9.
                if (d > 4) {
                    float sp = (float)Math.Min(9.0, d * 0.25 + 1);
                    f.DirX = (float)(dx / d); f.DirZ = (float)(dz / d);
                    f.VX   = f.DirX * sp;     f.VZ   = f.DirZ * sp;
                    // Leave follows distance, for example 0.4 at d = 10, and reaches 1 at d ≥ 25.
                    f.Leave = (float)Math.Min(1.0, d / CircleAfter);
                    return;
                }
                // NaN marks "no target", which is the signal the settled state waits for before it
                // searches.
                f.TargetX = double.NaN; f.VX = f.VZ = 0;
                f.StateAt = f.SimT;      // the dwell counts from arrival
                return;
            }
            // Leave falls by dt/4 per step, so it goes from 1 to 0 in about 4 units of time.
            // Velocity is damped by the factor (1 − dt) each step.
            if (f.State != 2 && age <= f.Life) {      // not diving: slow down
                f.Leave = Math.Max(0, f.Leave - dt / 4);
                f.VX *= 1 - dt; f.VZ *= 1 - dt;
            }
        }

        static void MovePerches(BirdFlock f, float dt) {
            for (int i = 0; i < f.Perches; i++) {
                // Each entry waits until its PD delay has counted down before its PB moves.
                if (f.PD[i] > 0) { f.PD[i] -= dt; continue; }     // waiting its turn
                // PB moves toward PT without overshooting. Rising uses a rate of 1/4.5; falling
                // uses 1/2.2, or the faster 1/1.1 while State is 2.
                float rise = f.PT[i] > f.PB[i] ? 1f/4.5f : (f.State == 2 ? 1f/1.1f : 1f/2.2f);
                f.PB[i] = f.PT[i] > f.PB[i] ? Math.Min(f.PT[i], f.PB[i] + rise * dt)
                                            : Math.Max(f.PT[i], f.PB[i] - rise * dt);
            }
        }

        static void StepState(BirdFlock f, float dt, double age, PerchFinder find) {
            // t is the time spent in the current state, measured in the same clock as SimT.
            double t = f.SimT - f.StateAt;
            switch (f.State) {
                case 0: {                                         // SETTLED
                    // A search needs all of these: no target, life not over, the dwell time
                    // exceeded, and Leave almost zero (the flock has come to rest).
                    if (double.IsNaN(f.TargetX) && age < f.Life && t > f.StateFor && f.Leave < 0.05f) {
                        // Carrion flocks call find with 4 and true; other flocks call it with 22
                        // and false.
                        bool found = f.Carrion ? find(f, f.X, f.Z, 4, true) : find(f, f.X, f.Z, 22, false);
                        if (found) { f.State = 1; f.StateAt = f.SimT;
                            // Circling lasts 60–200 for carrion flocks and 40–150 otherwise.
                            f.StateFor = f.Carrion ? 60 + f.Rnd.NextDouble() * 140 : CircleAfterVar + f.Rnd.NextDouble() * 110; }
                        else f.StateFor = t + CircleAfter;        // nothing found: check again later
                    }
                    break;
                }
                case 1:                                           // CIRCLING
                    if (t > f.StateFor || age > f.Life) {
                        // Writes a fixed 12 entries of PT and PD whatever Perches is, so both
                        // arrays must hold at least 12. Each PD delay is drawn from 0–4, so the
                        // entries drop at staggered times.
                        for (int i = 0; i < BirdFlock.MaxPerches; i++) { f.PT[i] = 0; f.PD[i] = (float)f.Rnd.NextDouble() * 4; }
                        // A StateFor of 1e9 stops case 0 from ever searching again, so the new
                        // Life is what sends the flock away.
                        f.State = 0; f.StateAt = f.SimT; f.StateFor = 1e9;
                        // Example: at age 100, Life becomes a value between 125 and 165.
                        f.Life = age + CircleAfter + f.Rnd.NextDouble() * CircleAfterVar;   // keep flying off
                    }
                    break;
                case 2: {                                         // DIVING
                    // For the first 4 of the dive VY is held at 2; after that it decays by the
                    // factor (1 − dt) each step.
                    if (t < 4) { f.VY = 2.0f; } else f.VY *= 1 - dt;
                    if (t > f.StateFor && age < f.Life) f.Life = age;   // dive over: leave
                    break;
                }
            }
        }

        /// <summary>
        /// Leave rises by dt/8, so it needs 8 units of time to reach full speed (9). Fading starts
        /// at Life+25, and at dt/10 it reaches zero at Life+35, which is the same moment Done is
        /// set.
        /// </summary>
        static void LeaveNow(BirdFlock f, float dt, double age) {
            for (int i = 0; i < BirdFlock.MaxPerches; i++) f.PT[i] = 0f;
            f.Leave = Math.Min(1f, f.Leave + dt / 8f);
            float sp = 9f * f.Leave;
            f.VX = f.DirX * sp; f.VZ = f.DirZ * sp;
            // Takes the larger value, so a climb left over from a dive is not cut back.
            f.VY = Math.Max(f.VY, 0.6f * f.Leave);
            if (age > f.Life + CircleAfter) f.Fade = Math.Max(0f, f.Fade - dt / 10f);
            if (age > f.Life + CircleAfter + 10) f.Done = true;
        }
    }
}
