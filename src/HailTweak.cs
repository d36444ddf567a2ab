/*
 * Replaces the stock hail particle spawn with a Harmony prefix. The prefix reuses the shared
 * hailParticle properties object, rewrites its position, size, colour, quantity and velocity
 * before each spawn, and hands it to the async particle manager. Bounciness and life length are
 * changed once, on first use, and the stock values are kept so Restore can put them back. Any
 * exception falls back to the stock spawn.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex
{
    /// <summary>
    /// Harmony-префикс родного спавна града: свои размеры, цвет и отскок градин;
    /// при ошибках — родной спавн.
    /// </summary>
    public static class HailTweak
    {
        /// <summary>
        /// These field refs read the private particlePos and windSpeed fields of the patched
        /// weather particle instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeatherSimulationParticles, Vec3d> hailPos = AccessTools.FieldRefAccess<WeatherSimulationParticles, Vec3d>("particlePos");
        private static readonly AccessTools.FieldRef<WeatherSimulationParticles, Vec3f> hailWind = AccessTools.FieldRefAccess<WeatherSimulationParticles, Vec3f>("windSpeed");
        private static readonly Random rnd = new();

        /// <summary>
        /// Set after the first successful spawn has saved the stock values. Restore clears it, so
        /// the next spawn captures them again.
        /// </summary>
        private static bool tuned;
        private static float vanillaBounce;
        private static float vanillaLife;
        private static int fails;

        /// <summary>Префикс Spawn(hail): false — свой градин нарисован, родной пропускаем; true — родной spawn.</summary>
        public static bool Spawn(WeatherSimulationParticles __instance, IAsyncParticleManager manager, ClimateCondition conds, EntityPos plrPos, float plevel)
        {
            // Returning true lets the original method run. Once fails passes 20, the prefix always
            // returns true, so the stock spawn runs for the rest of the session.
            if (fails > 20 || !WeatherMod.Config.On) return true; // выключено — родной spawn
            try
            {
                var particle = WeatherSimulationParticles.hailParticle;
                var ppos = hailPos(__instance);
                var wind = hailWind(__instance);
                if (particle == null || ppos == null || wind == null || manager == null) return true;

                if (!tuned)
                {
                    vanillaBounce = particle.Bounciness;
                    vanillaLife = particle.LifeLength;
                    particle.Bounciness = 0.45f;   // чуть мертвее, как камушки льда
                    particle.LifeLength = 5.0f;
                    tuned = true;
                }

                // The spawn origin leads the player by 40 times their motion, shifts upwind by 4
                // times the wind, and sits 15 blocks above the particle position.
                float posx = (float)(plrPos.Motion.X * 40) - 4 * wind.X;
                float posy = (float)(plrPos.Motion.Y * 40);
                float posz = (float)(plrPos.Motion.Z * 40) - 4 * wind.Z;
                particle.MinPos.Set(ppos.X + posx, ppos.Y + 15 + posy, ppos.Z + posz);

                // Sizes scale with rainfall. At Rainfall 0.5 the factor is 1, giving 0.22 to 0.55
                // for ordinary stones. One draw in five (rv below 0.2) produces the large 0.50 to
                // 1.10 kind.
                float rain = 0.5f + conds.Rainfall;
                double rv;
                // Random is not thread-safe, so the draw is locked in case spawns run
                // concurrently.
                lock (rnd) rv = rnd.NextDouble();
                bool big = rv < 0.2;
                particle.MinSize = (big ? 0.50f : 0.22f) * rain;
                particle.MaxSize = (big ? 1.10f : 0.55f) * rain;

                // The same draw is stretched into a second value. For example, rv 0.5 gives 3.655
                // mod 1 = 0.655, so after truncation the colour is RGB 231, 225, 237.
                float rv2 = (float)(rv * 7.31 % 1.0);
                particle.Color = ColorUtil.ToRgba(255, 205 + (int)(40 * rv2), 212 + (int)(20 * rv2), 228 + (int)(14 * rv2));

                particle.MinQuantity = 100 * plevel;
                particle.AddQuantity = 25 * plevel;

                particle.MinVelocity.Set(-0.4f + 7.5f * wind.X, -7.5f, -0.4f + 7.5f * wind.Z);
                particle.AddVelocity.Set(0.8f + 7.5f * wind.X, 1.5f, 0.8f + 7.5f * wind.Z);

                manager.Spawn(particle);
                return false;
            }
            catch (Exception) { fails++; return true; } // ошибка — родной спавн, считаем сбои
        }

        /// <summary>
        /// Undoes only bounciness and life length; size, colour and velocity stay as last written.
        /// </summary>
        public static void Restore()
        {
            var particle = WeatherSimulationParticles.hailParticle;
            if (!tuned || particle == null) return;
            particle.Bounciness = vanillaBounce;
            particle.LifeLength = vanillaLife;
            tuned = false;
        }
    }
}
