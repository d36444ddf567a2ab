/*
 * Stand-in game engine: `.particles`, what the game's own precipitation spawners did since the last
 * call: how often each stock spawner ran its own body, how many spawns the particle manager got with
 * each of the rain, snow and hail properties, and the hail properties as they stand now.
 */
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.GameContent;

namespace StandIn
{
    public partial class Game
    {
        readonly Dictionary<string, int> seenVanilla = new(), seenManager = new();

        [GameCommand(".particles")]
        string CmdParticles(string[] a)
        {
            var props = new Dictionary<string, WeatherParticleProps>
            {
                ["rain"] = WeatherSimulationParticles.rainParticle,
                ["snow"] = WeatherSimulationParticles.snowParticle,
                ["hail"] = WeatherSimulationParticles.hailParticle
            };
            var parts = new List<string>();
            foreach (var (kind, p) in props)
            {
                int v = WeatherSimulationParticles.VanillaSpawns[kind], m = p != null && Particles.Spawns.TryGetValue(p, out int n) ? n : 0;
                parts.Add($"{kind}: stock spawner {v - seenVanilla.GetValueOrDefault(kind)}, manager {m - seenManager.GetValueOrDefault(kind)}");
                seenVanilla[kind] = v;
                seenManager[kind] = m;
            }
            var h = WeatherSimulationParticles.hailParticle;
            if (h != null)
            {
                int c = h.Color;
                parts.Add(string.Format(CultureInfo.InvariantCulture,
                    "hail props: size {0:0.###}-{1:0.###}, rgba ({2}, {3}, {4}, {5}), bounce {6:0.###}, life {7:0.###}, quantity {8:0.#}+{9:0.#}, velocity ({10:0.##}, {11:0.##}, {12:0.##})+({13:0.##}, {14:0.##}, {15:0.##})",
                    h.MinSize, h.MaxSize, c & 0xff, (c >> 8) & 0xff, (c >> 16) & 0xff, (c >> 24) & 0xff, h.Bounciness, h.LifeLength, h.MinQuantity, h.AddQuantity,
                    h.MinVelocity.X, h.MinVelocity.Y, h.MinVelocity.Z, h.AddVelocity.X, h.AddVelocity.Y, h.AddVelocity.Z));
            }
            return string.Join("\n", parts);
        }
    }
}
