/*
 * Stand-in game engine: the two elapsed clocks. The world file's "clock" (server and client
 * seconds at the start) sets where each begins; `/clock` shows both, and `/clock stall <s>` lets
 * the server stand still for that long while the client goes on drawing frames, so the clocks
 * drift apart as they do when a server stalls.
 */
using System;
using System.Globalization;

namespace StandIn
{
    public partial class Game
    {
        long StartClock(string side, long fallbackMs) =>
            WorldFile["clock"]?[side] is { } s ? (long)Math.Round((double)s * 1000) : fallbackMs;

        [GameCommand("/clock")]
        string CmdClock(string[] a)
        {
            if (a.Length >= 2 && a[0] == "stall")
            {
                int steps = (int)Math.Round(Num(a[1]) / Dt);
                long ms = (long)Math.Round(Dt * 1000);
                for (int i = 0; i < steps; i++)
                {
                    Pump();
                    ClientStep(Dt, ms);
                }
            }
            else if (a.Length > 0) return "Error: /clock [stall <seconds>]";
            return string.Format(CultureInfo.InvariantCulture, "server {0:0.00} s, client {1:0.00} s", Server.ElapsedMs / 1000.0, Client.ElapsedMs / 1000.0);
        }
    }
}
