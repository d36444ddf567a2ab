/*
 * Stand-in game engine: the player's own movement and a few world-file extras the forest needs.
 * `/walkto` walks the player on the ground to a point as time passes (steps up one block, falls,
 * stops at a wall; the sprint or sneak control follows, the ground state is the step's own), the
 * world file's `groves` plant trees on a grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace StandIn
{
    public partial class Game
    {
        /// <summary>The world file's groves: a tree every `spacing` blocks from `from` to `to` (x, z), each like a `trees` entry.</summary>
        IEnumerable<JObject> Groves()
        {
            if (WorldFile["groves"] is not JArray groves) yield break;
            foreach (JObject g in groves)
            {
                var a = (JArray)g["from"]; var b = (JArray)g["to"];
                int step = Math.Max(1, (int?)g["spacing"] ?? 3);
                for (int x = (int)a[0]; x <= (int)b[0]; x += step)
                    for (int z = (int)a[1]; z <= (int)b[1]; z += step)
                    {
                        var t = (JObject)g.DeepClone();
                        t["x"] = x; t["z"] = z;
                        yield return t;
                    }
            }
        }

        /// <summary>The top of the collision boxes of the solid block there, or null when nothing there stops a walker.</summary>
        double? Floor(int x, int y, int z)
        {
            var ba = Server.World.BlockAccessor;
            var pos = new BlockPos(x, y, z, 0);
            var boxes = ba.GetBlock(pos, BlockLayersAccess.Solid)?.GetCollisionBoxes(ba, pos);
            return boxes == null || boxes.Length == 0 ? null : y + boxes.Max(c => c.Y2);
        }

        [GameCommand("/walkto")]
        string CmdWalkTo(string[] a)
        {
            float speed = a.Length > 2 && char.IsDigit(a[2][0]) ? Num(a[2]) : 4f;
            if (a.Length < 2 || speed <= 0) return "Error: /walkto <x> <z> [blocks/s] [sprint|sneak]";
            var e = Player.Entity;
            var p = e.Pos;
            double tx = Num(a[0]), tz = Num(a[1]);
            e.Controls.Sprint = a.Contains("sprint");
            e.Controls.Sneak = a.Contains("sneak");
            double walked = 0, time = 0;
            string stop = "";
            while (true)
            {
                double dx = tx - p.X, dz = tz - p.Z, left = Math.Sqrt(dx * dx + dz * dz);
                if (left < 1e-4) break;
                double d = Math.Min(left, speed * Dt), nx = p.X + dx / left * d, nz = p.Z + dz / left * d;
                int bx = (int)Math.Floor(nx), bz = (int)Math.Floor(nz), fy = (int)Math.Floor(p.Y + 0.01);
                // A block at the feet is stepped onto when it is at most one block high and there is room above it.
                double? top = Floor(bx, fy, bz);
                if (top > p.Y + 0.01)
                {
                    if (top > p.Y + 1.01 || Floor(bx, fy + 1, bz) != null || Floor(bx, fy + 2, bz) != null)
                    { stop = $", blocked at {bx}, {fy}, {bz}"; break; }
                    p.Y = top.Value;
                }
                p.X = nx; p.Z = nz;
                walked += d;
                // Falls at ten blocks a second onto whatever is below.
                double ground = 0;
                for (int y = (int)Math.Floor(p.Y - 0.01); y >= 0; y--)
                    if (Floor(bx, y, bz) is double g && g <= p.Y + 0.01) { ground = g; break; }
                p.Y = Math.Max(ground, p.Y - 10 * Dt);
                Step();
                time += Dt;
            }
            e.Controls.Sprint = e.Controls.Sneak = false;
            return $"walked {walked:0.#} blocks in {time:0.#} s; player at {p.X:0.##}, {p.Y:0.##}, {p.Z:0.##}{(e.OnGround ? "" : ", in the air")}{(e.Swimming ? ", swimming" : "")}{stop}";
        }
    }
}
