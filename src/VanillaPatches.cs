/*
 * Installs Harmony prefixes on the game's client rain, hail and snow particle spawners and on its
 * freezing screen effect. Static flags set elsewhere decide on each call whether the game's own
 * code runs. Apply patches once and returns the Harmony instance; Remove clears the flags,
 * unpatches everything under this id and restores the hail tweak.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TalleDex {
    /// <summary>Патчи к ванильным клиентским частицам осадков и виньетке инея.</summary>
    public static class VanillaPatches {
        public const string HarmonyId = "talledex.precip";

        /// <summary>
        /// Volatile because the prefixes read these flags on each call and other code changes them.
        /// </summary>
        public static volatile bool ReplaceRain;

        public static volatile bool ReplaceSnow;
        public static volatile bool HideVanillaFrost;
        private static ICoreClientAPI capi;

        public static Harmony Apply(ICoreClientAPI api) {
            capi = api;
            var h = new Harmony(HarmonyId);
            // Particles and frost are patched in separate try blocks, so a failure in one still
            // leaves the other in place.
            try {
                var wsp = typeof(WeatherSimulationParticles);
                var rain = AccessTools.Method(wsp, "SpawnRainParticles");
                var hail = AccessTools.Method(wsp, "SpawnHailParticles");
                var snow = AccessTools.Method(wsp, "SpawnSnowParticles");
                if (rain != null) h.Patch(rain, prefix: new HarmonyMethod(typeof(VanillaPatches), nameof(SkipRain)));
                // Hail is always routed through HailTweak.Spawn when found, independent of the
                // flags here.
                if (hail != null) h.Patch(hail, prefix: new HarmonyMethod(typeof(HailTweak), nameof(HailTweak.Spawn)));
                if (snow != null) h.Patch(snow, prefix: new HarmonyMethod(typeof(VanillaPatches), nameof(SkipSnow)));
                if (rain == null || snow == null) {
                    api.Logger.Warning("[talledex] не нашёл ванильные частицы осадков — они будут рисоваться поверх мода");
                }
            } catch (Exception e) {
                api.Logger.Warning("[talledex] патч частиц осадков: {0}", e.Message);
            }
            try {
                var m = AccessTools.Method(typeof(FreezingPerceptionEffect), "OnBeforeGameRender");
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(VanillaPatches), nameof(NoVanillaFrost)));
                else api.Logger.Warning("[talledex] не нашёл ванильный эффект замерзания — он будет поверх мода");
            } catch (Exception e) {
                api.Logger.Warning("[talledex] патч виньетки инея: {0}", e.Message);
            }
            return h;
        }
        public static void Remove(Harmony harmony) {
            // Flags are cleared before unpatching, so a prefix still running lets the game draw
            // its own effects; UnpatchAll with this id removes only these patches.
            HideVanillaFrost = ReplaceSnow = ReplaceRain = false; harmony?.UnpatchAll(HarmonyId); HailTweak.Restore();
            capi = null;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original, so while ReplaceRain is set the
        /// game spawns no rain particles.
        /// </summary>
        public static bool SkipRain() => !ReplaceRain;
        public static bool SkipSnow() => !ReplaceSnow;

        public static bool NoVanillaFrost() {
            if (!HideVanillaFrost || capi == null) return true;
            // Zeroes the frost uniform before skipping the game's effect, so no earlier frost
            // value stays on screen.
            capi.Render.ShaderUniforms.FrostVignetting = 0;
            return false;
        }
    }
}
