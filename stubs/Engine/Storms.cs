/*
 * Stand-in game engine: rain cells, so that the climate differs from place to place, also far past
 * the loaded map (the far-rain map samples it up to 576 blocks off). Each cell (the world file's
 * "storms": x, z, radius, precip; or /storm) rains precip at its centre, less towards its edge and
 * nothing past its radius; the climate at a position rains at least as much as the cells there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class WorldData
    {
        public class Storm { public double X, Z, Radius; public float Precip; }

        List<Storm> storms;

        /// <summary>The rain cells: first the world file's, then those /storm adds.</summary>
        public List<Storm> Storms => storms ??= (Game.WorldFile["storms"] as JArray ?? new JArray()).Select(s => new Storm
        {
            X = (double)s["x"], Z = (double)s["z"], Radius = (double?)s["radius"] ?? 70, Precip = (float?)s["precip"] ?? 1
        }).ToList();

        /// <summary>Rainfall of the strongest cell at a position: precip · (1 − (d/r)²) inside its radius.</summary>
        public float StormRain(double x, double z)
        {
            float rain = 0;
            foreach (var s in Storms)
            {
                double d2 = ((x - s.X) * (x - s.X) + (z - s.Z) * (z - s.Z)) / (s.Radius * s.Radius);
                if (d2 < 1) rain = Math.Max(rain, (float)(s.Precip * (1 - d2)));
            }
            return rain;
        }
    }

    public partial class Game
    {
        [GameCommand("/storm")]
        string CmdStorm(string[] a)
        {
            var list = World.Storms;
            if (a.Length == 1 && a[0] == "clear") list.Clear();
            else if (a.Length >= 3)
                list.Add(new WorldData.Storm { X = Num(a[0]), Z = Num(a[1]), Radius = Num(a[2]), Precip = a.Length > 3 ? Math.Clamp(Num(a[3]), 0, 1) : 1 });
            else if (a.Length > 0) return "Error: /storm <x> <z> <radius> [precip] | clear";
            return list.Count == 0 ? "no rain cells" : string.Join("\n", list.Select(s =>
                string.Format(CultureInfo.InvariantCulture, "rain cell at {0:0}, {1:0}, radius {2:0}, precip {3:0.00}", s.X, s.Z, s.Radius, s.Precip)));
        }
    }
}
