/*
 * Keeps one server-wide on/off for the whole mod and mirrors it to clients over the talledex-switch
 * channel, which both sides register in Start. On the server the state is loaded from
 * talledex-all.json, changed by /lhwildall, saved and broadcast. It is also sent to each joining
 * player and used to refuse snake spawns. On the client each message passes through SetClient,
 * which ignores repeats and hands real changes to WeatherMod.ApplyServerSwitch.
 */
using System;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace TalleDex
{
    /// <summary>The server pushes its whole-mod on/off to every client; off wins over the player's setting while it lasts.</summary>
    [ProtoContract]
    public class WildSwitchMsg
    {
        /// <summary>
        /// Protobuf field number 1; sender and receiver rely on the same number.
        /// </summary>
        [ProtoMember(1)] public bool Off;
    }

    public class WildSwitchConfig
    {
        public bool Off;
    }

    /// <summary>Whole-mod on/off (both sides): a server admin switches the mod off or back on for everyone with
    /// /lhwildall off | on | status. The choice is saved in talledex-all.json and sent to every client. While off,
    /// snakes are refused at spawn, and switching off removes the loaded ones; what's already in the world stays.</summary>
    public class WildSwitch : ModSystem
    {
        /// <summary>
        /// Static so the spawn filter and the join handler can read it; only StartServerSide and
        /// Set change it.
        /// </summary>
        public static bool ServerOff { get; private set; }

        public override double ExecuteOrder() => .05;

        public override void Start(ICoreAPI api) =>
            api.Network.RegisterChannel(Channel).RegisterMessageType<WildSwitchMsg>();

        // ---------------- server ----------------

        const string Channel = "talledex-switch", File = "talledex-all.json";
        ICoreServerAPI sapi;
        IServerNetworkChannel sch;
        WildSwitchConfig cfg;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            cfg = ModConfigFile.Load<WildSwitchConfig>(api, File);
            ServerOff = cfg.Off;
            sch = api.Network.GetChannel(Channel);

            // Tell each player who joins the current state.
            api.Event.PlayerNowPlaying += p => sch.SendPacket(new WildSwitchMsg { Off = ServerOff }, p);

            // While the mod is off, snakes are refused at spawn.
            api.Event.OnTrySpawnEntity += NoSnakes;

            api.ChatCommands.Create("lhwildall")
                .WithDescription("Дикая природа (talledex) целиком: off — выключить всё, что можно; on — включить; status — что сейчас")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("what"))
                .HandleWith(a => Command(a[0] as string));

            if (ServerOff) api.Logger.Notification("[talledex] мод выключен командой /lhwildall off (talledex-all.json)");
        }

        TextCommandResult Command(string what)
        {
            // A missing or unknown word falls to the status reply and changes nothing.
            switch (what?.ToLowerInvariant())
            {
                case "off":
                    Set(true);
                    // Snakes are removed only when switching off; switching on does not bring them
                    // back.
                    int snakes = DespawnSnakes();
                    return TextCommandResult.Success(
                        "Дикая природа выключена у всех: новых лесных украшений, зарослей, воды, мха, грязи, сугробов, переохлаждения и змей нет; погода, небо, птицы и звуки мода у игроков выключены." +
                        " Змей убрано: " + snakes + ". Уже стоящее в мире остаётся. Включить — /lhwildall on");
                case "on":
                    Set(false);
                    return TextCommandResult.Success("Дикая природа включена; у игроков — их собственные настройки .talledex.");
                default:
                    return TextCommandResult.Success("Дикая природа: " + (ServerOff ? "выключена (/lhwildall on — включить)" : "включена (/lhwildall off — выключить всё)"));
            }
        }

        void Set(bool off)
        {
            // Memory, file and clients are updated together, so a restart keeps the state and
            // every connected client gets it at once.
            ServerOff = cfg.Off = off;
            ModConfigFile.Save(sapi, cfg, File);
            sch.BroadcastPacket(new WildSwitchMsg { Off = off });
        }

        /// <summary>
        /// A snake is any entity whose code has domain talledex and a path starting with snake; null
        /// properties or a null code count as not a snake.
        /// </summary>
        static bool IsSnake(EntityProperties p) => p?.Code != null && p.Code.Domain == "talledex" && p.Code.Path.StartsWith("snake");

        /// <summary>
        /// Returns true to allow the spawn, and refuses only while ServerOff is set and the entity
        /// is a snake.
        /// </summary>
        bool NoSnakes(IBlockAccessor ba, ref EntityProperties props, Vintagestory.API.MathTools.Vec3d pos, long herd) =>
            !ServerOff || !IsSnake(props);

        int DespawnSnakes()
        {
            int n = 0;
            // Walks a list copy of the loaded entities rather than the live dictionary; entities
            // that are already dead are skipped and not counted.
            foreach (var e in sapi.World.LoadedEntities.Values.ToList())
                if (e.Alive && IsSnake(e.Properties)) { e.Die(EnumDespawnReason.Removed); n++; }
            return n;
        }

        // ---------------- client ----------------

        public override void StartClientSide(ICoreClientAPI api) =>
            api.Network.GetChannel(Channel).SetMessageHandler<WildSwitchMsg>(m => SetClient(m.Off));

        public static bool ClientOff { get; private set; }

        static void SetClient(bool off)
        {
            // Repeats are ignored, so a second off cannot overwrite the stored userOn with the
            // already forced false.
            if (off == ClientOff) return;
            ClientOff = off;
            WeatherMod.ApplyServerSwitch(off);
        }

        public override void Dispose()
        {
            ServerOff = false; ClientOff = false;  // statics: don't leak them between worlds
        }
    }
}
