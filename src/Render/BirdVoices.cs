/*
 * Turns each bird flock's state into sound on every update. Update gates on the sound setting,
 * being underwater and flock fade, and lowers volume indoors. Then, per kind, it either counts
 * down the flock's NextCall and fires a one-shot call, or, for starlings, steers one looping
 * sound. One-shot calls go through Play, which culls by distance, absorbs volume and low-passes
 * with range. Each call writes its next delay and any follow-up series back into the flock.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    // Звуки стай на клиенте: вороны, гуси, чайки и ястреб — позиционные одиночные крики,
    // скворцы — зацикленный шум, следующий за центром стаи.
    public class BirdVoices
    {
        // число файлов каждого вида: сменят набор — меняется одна константа.
        public const int CrowCalls = 9;      // assets/talledex/sounds/birds/crow1..9.ogg
        public const int BuzzardCalls = 2;   // buzzard1..2.ogg
        public const int GooseCalls   = 10;  // goose1..10.ogg
        public const int GullCalls    = 10;  // gull1..10.ogg
        static readonly AssetLocation[] crow = new AssetLocation[CrowCalls], buzzard = new AssetLocation[BuzzardCalls],
            goose = new AssetLocation[GooseCalls], gull = new AssetLocation[GullCalls];
        static readonly AssetLocation starlings = new AssetLocation("talledex", "sounds/birds/starlings.ogg");
        static BirdVoices()
        {
            for (int i = 0; i < CrowCalls; i++) crow[i] = new AssetLocation("talledex", "sounds/birds/crow" + (i + 1) + ".ogg");
            for (int i = 0; i < BuzzardCalls; i++) buzzard[i] = new AssetLocation("talledex", "sounds/birds/buzzard" + (i + 1) + ".ogg");
            for (int i = 0; i < GooseCalls; i++) goose[i] = new AssetLocation("talledex", "sounds/birds/goose" + (i + 1) + ".ogg");
            for (int i = 0; i < GullCalls; i++) gull[i] = new AssetLocation("talledex", "sounds/birds/gull" + (i + 1) + ".ogg");
        }

        readonly ICoreClientAPI capi;
        readonly Sky sky;
        readonly Random rnd;

        public BirdVoices(ICoreClientAPI api, Sky sky, Random rnd) { capi = api; this.sky = sky; this.rnd = rnd; }

        public void Update(BirdFlock f, float dt)
        {
            var cfg = WeatherMod.Config;
            // When on is false, the NextCall countdowns below are skipped by short-circuit, so
            // call timers freeze rather than run down while muted, faded out or underwater.
            bool on = cfg.Sound && !sky.Underwater && f.Fade > 0.01f;
            float room = Vintagestory.GameContent.WeatherSimulationSound.roomVolumePitchLoss;
            // Example: room loss 0 keeps full volume, 0.4 leaves 0.7 of it, and 1 leaves a
            // quarter.
            float gain = cfg.SoundVolume * (1f - 0.75f * room) * f.Fade;   // в помещении тише
            switch (f.Kind)
            {
                case BirdKind.Geese:
                    if (!on || (f.NextCall -= dt) > 0) break;
                    Honk(f, gain); break;
                case BirdKind.Starlings:
                    // Loop volume follows the fraction of birds shown. The loop is updated even
                    // when off, so a target of zero fades it out instead of cutting it.
                    float mul = f.Count > 0 ? f.Shown / f.Count : 0;
                    f.SoundPos.Set((float)f.RX, (float)f.RY, (float)f.RZ);
                    UpdateLoop(f, starlings, on ? 0.6f * gain * mul * (1f - 0.6f * f.Leave) : 0, 40f, 140, dt); break;
                case BirdKind.Hawk:
                    if (!on || (f.NextCall -= dt) > 0) break;
                    // Hawk calls repeat every 10 to 30 seconds and sound at the flock position
                    // itself.
                    f.NextCall = 10f + (float)rnd.NextDouble() * 20f;
                    Play(buzzard[rnd.Next(BuzzardCalls)], new Vec3f((float)f.X, (float)f.Y, (float)f.Z), 0.95f + (float)rnd.NextDouble() * 0.1f, 150, 4, 0.6f * gain); break;
                case BirdKind.Crows:
                    if (!on || (f.NextCall -= dt) > 0) break;
                    Caw(f, gain); break;
                case BirdKind.Gulls:
                    if (!on || (f.NextCall -= dt) > 0) break;
                    Cry(f, gain); break;
            }
        }

        void Caw(BirdFlock f, float gain)
        {
            Vec3f pos;
            // A perch is the source only when its PB value exceeds 0.9. Otherwise the call comes
            // from a random point 7 to 7+Radius metres around the flock, within 3 m up or down.
            int pi = f.Perches > 0 ? rnd.Next(f.Perches) : -1;
            if (pi >= 0 && f.PB[pi] > 0.9f) pos = new Vec3f((float)f.PX[pi], (float)f.PY[pi] + 0.3f, (float)f.PZ[pi]);
            else
            {
                double ang = rnd.NextDouble() * Math.PI * 2, rad = 7 + rnd.NextDouble() * f.Radius;
                pos = new Vec3f((float)(f.X + Math.Cos(ang) * rad), (float)(f.Y + (rnd.NextDouble() - 0.5) * 6), (float)(f.Z + Math.Sin(ang) * rad));
            }
            Play(crow[rnd.Next(CrowCalls)], pos, 0.92f + (float)rnd.NextDouble() * 0.16f, 90f, 3f, 0.65f * gain);
            // Alarm calls take precedence over a series and come fastest, 0.25 to 0.55 s apart.
            // Series follow-ups come 0.35 to 0.7 s apart.
            if (f.Alarm > 0) { f.Alarm--; f.NextCall = 0.25f + (float)rnd.NextDouble() * 0.3f; return; }
            if (f.Series > 0) { f.Series--; f.NextCall = 0.35f + (float)rnd.NextDouble() * 0.35f; return; }
            // A fresh series of 0 to 2 follow-ups is drawn, then the pause: 2.5 to 11.5 s in State
            // 1, 2.5 to 5.5 s while leaving, otherwise 2.5 to 9.5 s.
            f.Series = rnd.Next(3);
            float iv = f.State == 1 ? 9f : f.Leave > 0 ? 3f : 7f;
            f.NextCall = 2.5f + (float)rnd.NextDouble() * iv;
        }

        // Вереница гусей: реплика из колонны позади ведущего; с вероятностью 0.35 — серия из 1..3 ответов.
        void Honk(BirdFlock f, float gain)
        {
            double along = (rnd.NextDouble() * 2 - 1) * f.Radius, behind = rnd.NextDouble() * f.Radius;
            // behind steps back against the heading, and along steps sideways on the perpendicular
            // (-DirZ, DirX). Calls therefore spread over a column trailing the flock position, at
            // flock height.
            var pos = new Vec3f((float)(f.X - f.DirX * behind - f.DirZ * along), (float)f.Y, (float)(f.Z - f.DirZ * behind + f.DirX * along));
            Play(goose[rnd.Next(GooseCalls)], pos, 0.9f + (float)rnd.NextDouble() * 0.2f, 130f, 4f, 0.7f * gain);
            if (f.Series > 0) { f.Series--; f.NextCall = 0.12f + (float)rnd.NextDouble() * 0.2f; return; }
            f.Series = rnd.NextDouble() < 0.35 ? 1 + rnd.Next(3) : 0;   // серия ответов 1..3
            f.NextCall = 0.5f + (float)rnd.NextDouble() * 1.6f;
        }

        // Чайки: реплика из облака стаи вокруг (RX, RZ), перекличка 2..3; пауза между группами
        // короче при большом числе голов (учитывается до 16).
        void Cry(BirdFlock f, float gain)
        {
            double ang = rnd.NextDouble() * Math.PI * 2, rad = 5 + rnd.NextDouble() * f.Radius;
            var pos = new Vec3f((float)(f.RX + Math.Cos(ang) * rad), (float)(f.RY + (rnd.NextDouble() - 0.5) * 10), (float)(f.RZ + Math.Sin(ang) * rad));
            Play(gull[rnd.Next(GullCalls)], pos, 0.93f + (float)rnd.NextDouble() * 0.14f, 120f, 4f, 0.6f * gain);
            if (f.Series > 0) { f.Series--; f.NextCall = 0.3f + (float)rnd.NextDouble() * 0.5f; return; }
            f.Series = rnd.NextDouble() < 0.4 ? 1 + rnd.Next(2) : 0;   // перекличка 2..3 крика
            // Example: 2 birds keep the 2 to 9 s pause; 16 or more scale it by 8/22, to about 0.7
            // to 3.3 s.
            f.NextCall = (2f + (float)rnd.NextDouble() * 7f) * (8f / (6 + Math.Min(f.Count, 16f)));
        }

        void Play(AssetLocation loc, Vec3f pos, float pitch, float range, float refDist, float vol)
        {
            // Example: a crow call 72 m away with range 90 gets absorption exp(-72/70), about
            // 0.36. The edge fade at (72-54)/36 = 0.5 halves that to about 0.18, and Air gives a
            // low-pass of 1-62/130, about 0.52.
            float d = Dist(pos);
            // Calls beyond range are never loaded. The rest play once and dispose themselves when
            // done.
            if (d > range) return;
            var snd = capi.World.LoadSound(new SoundParams { Location = loc, Position = pos, DisposeOnFinish = true, Pitch = pitch,
                Range = range, ReferenceDistance = refDist, Volume = vol * Absorb(d, range), SoundType = EnumSoundType.Ambient, LowPassFilter = Air(d) });
            snd?.Start();
        }
        float Dist(Vec3f pos) { double dx = pos.X - sky.Cam.X, dy = pos.Y - sky.Cam.Y, dz = pos.Z - sky.Cam.Z; return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz); }
        // экспоненциальное поглощение (70 м) и плавное затухание до 0 в последних 40% дальности
        static float Absorb(float d, float range) { return (float)Math.Exp(-d / 70d) * (1 - GameMath.SmoothStep(GameMath.Clamp((d - range * 0.6f) / (range * 0.4f), 0, 1))); }
        // до 10 м — 1.0, линейно до 0.2 на 140 м
        static float Air(float d) => GameMath.Clamp(1 - (d - 10) / 130f, 0.2f, 1);

        // Зацикленный звук стаи скворцов: громкость спадает с расстоянием, голос следует за центром;
        // ниже порога громкости — стоп.
        void UpdateLoop(BirdFlock f, AssetLocation loc, float target, float fadeFrom, float range, float dt)
        {
            // Distance is measured from SoundPos, which the caller sets first. With fadeFrom 40
            // and range 140, the target fades out between 40 m and 126 m.
            var at = f.SoundPos; double cdx = at.X - sky.Cam.X, cdy = at.Y - sky.Cam.Y, cdz = at.Z - sky.Cam.Z;
            float d = (float)Math.Sqrt(cdx * cdx + cdy * cdy + cdz * cdz);
            target *= 1 - GameMath.SmoothStep(GameMath.Clamp((d - fadeFrom) / (range * 0.9f - fadeFrom), 0, 1));
            // LoopVol eases toward the target at 0.8 per second, and Math.Min keeps a long frame
            // from overshooting it.
            f.LoopVol += (target - f.LoopVol) * Math.Min(1, dt * 0.8f);
            if (f.LoopVol < 0.004f)
            {
                // Quiet loops are only stopped, not disposed, so the same sound object restarts
                // when volume returns.
                if (f.Loop != null && f.Loop.IsPlaying) f.Loop.Stop();
                return;
            }
            if (f.Loop == null || f.Loop.IsDisposed)
            {
                f.Loop = capi.World.LoadSound(new SoundParams { Location = loc, ShouldLoop = true, DisposeOnFinish = false, Position = at.Clone(),
                    Range = range, ReferenceDistance = 5f, Volume = 0, SoundType = EnumSoundType.Ambient });
                if (f.Loop == null) return;
                f.Loop.PlaybackPosition = (float)(rnd.NextDouble() * 8);   // узоры каждой стаи — не в фазе
            }
            f.Loop.SetPosition(at);
            f.Loop.SetVolume(f.LoopVol);
            if (!f.Loop.IsPlaying) f.Loop.Start();
        }

        /// <summary>
        /// Disposing and nulling the loop makes the next UpdateLoop load a fresh one.
        /// </summary>
        public static void Stop(BirdFlock f) { if (f.Loop != null) { f.Loop.Stop(); f.Loop.Dispose(); f.Loop = null; } }
    }
}
