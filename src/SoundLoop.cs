/*
 * Fades one looping positional sound toward a target volume, loading it on the first audible
 * update and stopping it once the smoothed volume drops near zero. The owner calls Update every
 * frame with the target, position and frame time, and Dispose when finished.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex {
    /// <summary>
    /// Один звук стихии, который нельзя просто играть кадр за кадром. Им владеет
    /// <see cref="WeatherSoundscape"/>: отдаёт ему цель, а плавное нарастание и стихание — дело
    /// самого класса.
    /// </summary>
    internal class SoundLoop {
        private readonly ICoreClientAPI capi;
        private readonly string path;
        private readonly float range;
        private readonly EnumSoundType type;
        private ILoadedSound snd;
        private float vol;

        public SoundLoop(ICoreClientAPI api, string path, float range, EnumSoundType type = EnumSoundType.Weather) {
            capi = api;
            this.path = path;
            this.range = range;
            this.type = type;
        }

        /// <summary>target — к чему идём; speed — темп нарастания/стихания за секунду.</summary>
        public void Update(float target, Vec3f pos, float dt, float speed = 1.5f) {
            // Moves vol a fraction dt*speed of the remaining gap, capped at the whole gap so a
            // long frame never overshoots; e.g. vol 0, target 1, dt 0.1, speed 1.5 gives vol 0.15.
            vol += (target - vol) * Math.Min(1f, dt * speed);
            // Below 0.004 the sound is stopped but its handle kept, so a later rise restarts it
            // without loading again.
            if (vol < 0.004f) {
                if (snd != null && snd.IsPlaying) {
                    snd.Stop();
                }
                return;
            }
            if (snd == null || snd.IsDisposed) {
                snd = capi.World.LoadSound(new SoundParams {
                    Location = new AssetLocation("talledex", path),
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    Position = pos.Clone(),
                    Range = range,
                    ReferenceDistance = 4,
                    Volume = 0,
                    SoundType = type
                });
                // A failed load just returns; the next audible Update tries again.
                if (snd == null) {
                    return;
                }
                // Each fresh load starts at a random offset between 0 and 6.
                snd.PlaybackPosition = (float)(new Random().NextDouble() * 6);
            }
            snd.SetPosition(pos);
            snd.SetVolume(vol);
            if (!snd.IsPlaying) {
                snd.Start();
            }
        }

        /// <summary>
        /// Clears the handle, so a later Update loads the sound anew.
        /// </summary>
        public void Dispose() {
            snd?.Stop();
            snd?.Dispose();
            snd = null;
        }
    }
}
