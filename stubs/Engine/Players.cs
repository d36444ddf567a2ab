/*
 * Stand-in game engine: what the game does with the one player between ticks and the stand-in's
 * commands for it. Each step the player walks along the view at the speed set with /walk, scaled by
 * the blended walkspeed stat (not while knocked out: the companion's lhkoLeft above 0), and the
 * ground state is read from the world: on the ground when the feet rest on a collision box, feet in
 * liquid when the feet's block holds liquid, swimming when the liquid reaches 1.2 blocks over the
 * feet. /leave and /join disconnect and rejoin the player, /respawn revives them after a death,
 * /player shows the player's state as the server sees it.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn
{
    public partial class Game
    {
        /// <summary>Blocks a second the player walks at with no walkspeed modifiers; 0 stands.</summary>
        public float Walking;

        void StepPlayer(float dt)
        {
            var e = Player.Entity;
            if (Walking > 0 && e.Alive && Player.Online && e.WatchedAttributes.GetFloat("lhkoLeft") <= 0f)
            {
                double d = Walking * Math.Max(0f, e.Stats.GetBlended("walkspeed")) * dt;
                e.Pos.X -= Math.Sin(e.Pos.Yaw) * d;
                e.Pos.Z -= Math.Cos(e.Pos.Yaw) * d;
            }
            var ba = Server.World.BlockAccessor;
            double x = e.Pos.X, y = e.Pos.Y, z = e.Pos.Z;
            e.OnGround = Floor((int)Math.Floor(x), (int)Math.Floor(y - 0.05), (int)Math.Floor(z)) is double top && Math.Abs(y - top) < 0.05;
            e.FeetInLiquid = ba.GetBlock((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z)).IsLiquid();
            e.Swimming = ba.GetBlock((int)Math.Floor(x), (int)Math.Floor(y + 1.2), (int)Math.Floor(z)).IsLiquid();
        }

        [GameCommand("/walk")]
        string CmdWalk(string[] a)
        {
            Walking = Math.Max(0f, a.Length > 0 ? Num(a[0]) : 0f);
            return Walking > 0 ? $"walking at {Walking:0.##} blocks/s" : "standing";
        }

        [GameCommand("/leave")]
        string CmdLeave(string[] a)
        {
            if (!Player.Online) return "Error: not online";
            Player.Online = false;
            Player.State = EnumClientState.Offline;
            Server.ServerEvents.RaisePlayerDisconnect(Player);
            return "player disconnected";
        }

        [GameCommand("/join")]
        string CmdJoin(string[] a)
        {
            if (Player.Online) return "Error: already online";
            Player.Online = true;
            Player.State = EnumClientState.Playing;
            Server.ServerEvents.RaisePlayerNowPlaying(Player);
            return "player joined";
        }

        [GameCommand("/respawn")]
        string CmdRespawn(string[] a)
        {
            if (Player.Entity.Alive) return "Error: not dead";
            Player.Entity.Alive = true;
            return "player respawned";
        }

        [GameCommand("/player")]
        string CmdPlayer(string[] a)
        {
            var e = Player.Entity;
            var w = e.WatchedAttributes;
            var ws = e.Stats.Values.TryGetValue("walkspeed", out var m) ? string.Join(", ", m.Select(kv => $"{kv.Key} {kv.Value:0.###}")) : "";
            return $"{Player.PlayerName} at {e.Pos.X:0.##}, {e.Pos.Y:0.##}, {e.Pos.Z:0.##}{(e.OnGround ? ", on ground" : "")}{(e.FeetInLiquid ? ", feet in liquid" : "")}{(e.Swimming ? ", swimming" : "")}" +
                $"{(e.Alive ? "" : ", dead")}; {Player.State}, {Player.WorldData.CurrentGameMode}, language {Player.Language}\n" +
                $"walkspeed {e.Stats.GetBlended("walkspeed"):0.###} ({ws}); bodyTemp {w.GetTreeAttribute("bodyTemp")}; lhvervaFx {w.GetTreeAttribute("lhvervaFx")}; lhkoLeft {w.GetFloat("lhkoLeft"):0.##}";
        }
    }
}
