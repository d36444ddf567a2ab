/*
 * Stand-in game engine: what each side hands the mod. SideApi holds the common part (logger, mod
 * loader, chat commands, events with game tick listeners and main-thread tasks, network channels,
 * mod config files in the data folder, block classes and registry); ServerApi and ClientApi add
 * their side's world, events and services. The worlds (IServerWorldAccessor, IClientWorldAccessor)
 * read the shared WorldData through the side's registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn
{
    public class Logger : ILogger
    {
        readonly Game game;
        readonly string side;
        public Logger(Game game, string side) { this.game = game; this.side = side; }

        static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); } catch (FormatException) { return format + " " + string.Join(", ", args); }
        }

        public void Error(string format, params object[] args) => game.Log(side, "Error", Format(format, args));
        public void Notification(string format, params object[] args) => game.Log(side, "Notification", Format(format, args));
        public void Notification(string message) => game.Log(side, "Notification", message);
        public void Warning(string format, params object[] args) => game.Log(side, "Warning", Format(format, args));
        public void Warning(string message) => game.Log(side, "Warning", message);
    }

    public class ModLoader : IModLoader
    {
        public readonly List<ModSystem> Systems = new();
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            (T)Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    }

    // ---------------- chat commands ----------------

    public class ChatCommand : IChatCommand
    {
        public readonly string Name;
        public readonly List<string> Aliases = new();
        public string Description, Privilege;
        public bool NeedsPlayer;
        public ICommandArgumentParser[] Parsers = Array.Empty<ICommandArgumentParser>();
        public OnCommandDelegate Handler;
        readonly ChatCommandApi owner;

        public ChatCommand(ChatCommandApi owner, string name) { this.owner = owner; Name = name; }

        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        public IChatCommand RequiresPlayer() { NeedsPlayer = true; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] args) { Parsers = args; return this; }
        public IChatCommand WithDescription(string description) { Description = description; return this; }

        public IChatCommand WithAlias(params string[] name)
        {
            foreach (var n in name) { Aliases.Add(n); owner.ByName[n] = this; }
            return this;
        }
    }

    public class ChatCommandApi : IChatCommandApi
    {
        public readonly Dictionary<string, ChatCommand> ByName = new(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new();

        public IChatCommand Create(string name)
        {
            var c = new ChatCommand(this, name);
            ByName[name] = c;
            return c;
        }

        /// <summary>Runs a command as the game does: privilege and player checks, then the words through the parsers.</summary>
        public TextCommandResult Execute(string name, string rest, IPlayer player)
        {
            if (!ByName.TryGetValue(name, out var c)) return null;
            if (c.Privilege != null && player != null && !player.HasPrivilege(c.Privilege))
                return TextCommandResult.Error("Sorry, you don't have the privilege to use this command (" + c.Privilege + ")", "noprivilege");
            if (c.NeedsPlayer && player == null) return TextCommandResult.Error("This command needs a player", "requiresplayer");
            var words = new Queue<string>(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            var args = new TextCommandCallingArgs { Caller = new Caller { Player = player }, Parsers = c.Parsers.Select(p => p.Parse(words)).ToArray() };
            if (c.Handler == null) return TextCommandResult.Error("Command has no handler");
            return c.Handler(args);
        }
    }

    // ---------------- events ----------------

    public partial class EventApi : IEventAPI
    {
        class Listener { public long Id; public Action<float> Action; public int Interval; public double Next; }

        readonly List<Listener> listeners = new();
        readonly Queue<(Action, string)> tasks = new();
        long nextId = 1;
        protected readonly SideApi side;
        public EventApi(SideApi side) { this.side = side; }

        public event EntityDeathDelegate OnEntityDeath;
        public event EntityDespawnDelegate OnEntityDespawn;

        public void EnqueueMainThreadTask(Action action, string code) { lock (tasks) tasks.Enqueue((action, code)); }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var l = new Listener { Id = nextId++, Action = onGameTick, Interval = Math.Max(1, millisecondInterval), Next = side.ElapsedMs + millisecondInterval + initialDelayOffsetMs };
            listeners.Add(l);
            return l.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        public int ListenerCount => listeners.Count;

        /// <summary>Runs due tick listeners (with the time since their last run) and queued main-thread tasks.</summary>
        public void Tick()
        {
            long now = side.ElapsedMs;
            foreach (var l in listeners.ToList())
            {
                if (!listeners.Contains(l) || now < l.Next) continue;
                float dt = (float)(now - (l.Next - l.Interval)) / 1000f;
                l.Next = now + l.Interval;
                side.Guard("tick listener", () => l.Action(dt));
            }
            while (true)
            {
                (Action a, string code) t;
                lock (tasks) { if (tasks.Count == 0) break; t = tasks.Dequeue(); }
                side.Guard("main thread task " + t.code, t.a);
            }
        }

        public void RaiseDeath(Entity e, EnumDespawnReason reason)
        {
            // Handlers get a new, empty DamageSource, whereas the game passes the damage source
            // that killed the entity.
            if (reason == EnumDespawnReason.Death) side.Guard("entity death", () => OnEntityDeath?.Invoke(e, new DamageSource()));
            side.Guard("entity despawn", () => OnEntityDespawn?.Invoke(e, new EntityDespawnData { Reason = reason }));
        }
    }

    public partial class ServerEventApi : EventApi, IServerEventAPI
    {
        public ServerEventApi(SideApi side) : base(side) { }
        public event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        public event TrySpawnEntityDelegate OnTrySpawnEntity;
        public event PlayerDeathDelegate PlayerDeath;
        public event PlayerDelegate PlayerDisconnect;
        public event PlayerDelegate PlayerNowPlaying;
        public event Action SaveGameLoaded;

        public readonly List<(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string type)> Generators = new();
        public readonly List<WorldGenThreadDelegate> WorldGenAccessorHandlers = new();
        public readonly List<(Action handler, string type)> WorldGenInits = new();

        public void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType) => Generators.Add((handler, pass, forWorldType));
        public void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler) => WorldGenAccessorHandlers.Add(handler);
        public void InitWorldGenerator(Action handler, string forWorldType) => WorldGenInits.Add((handler, forWorldType));

        public void RaiseColumnLoaded(Vec2i coord, IWorldChunk[] chunks) => side.Guard("chunk column loaded", () => ChunkColumnLoaded?.Invoke(coord, chunks));
        public void RaisePlayerNowPlaying(IServerPlayer p) => side.Guard("player now playing", () => PlayerNowPlaying?.Invoke(p));
        public void RaisePlayerDisconnect(IServerPlayer p) => side.Guard("player disconnect", () => PlayerDisconnect?.Invoke(p));
        /// <summary>
        /// As with entity deaths, handlers get an empty DamageSource rather than the source that
        /// killed the player.
        /// </summary>
        public void RaisePlayerDeath(IServerPlayer p) => side.Guard("player death", () => PlayerDeath?.Invoke(p, new DamageSource()));
        public void RaiseSaveGameLoaded() => side.Guard("save game loaded", () => SaveGameLoaded?.Invoke());

        /// <summary>True unless a handler refuses the spawn.</summary>
        public bool TrySpawn(IBlockAccessor ba, ref EntityProperties props, Vec3d pos)
        {
            if (OnTrySpawnEntity == null) return true;
            foreach (TrySpawnEntityDelegate d in OnTrySpawnEntity.GetInvocationList())
                if (!d(ba, ref props, pos, 0)) return false;
            return true;
        }
    }

    public partial class ClientEventApi : EventApi, IClientEventAPI
    {
        public ClientEventApi(SideApi side) : base(side) { }
        public event ActionBoolReturn ReloadShader;
        public readonly List<(IRenderer renderer, EnumRenderStage stage, string name)> Renderers = new();

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage, profilingName));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.RemoveAll(r => r.renderer == renderer && r.stage == renderStage);

        /// <summary>The game's shader reload: every handler runs; true when all report success.</summary>
        public bool RaiseReloadShader()
        {
            bool ok = true;
            if (ReloadShader != null) foreach (ActionBoolReturn d in ReloadShader.GetInvocationList()) ok &= d();
            return ok;
        }
    }

    // ---------------- network ----------------

    public class Channel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly SideApi side;
        public readonly List<Type> Types = new();
        public readonly Dictionary<Type, Action<object>> Handlers = new();
        public Channel(SideApi side, string name) { this.side = side; ChannelName = name; }
        public string ChannelName { get; }

        public INetworkChannel RegisterMessageType<T>() { Types.Add(typeof(T)); return this; }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            Handlers[typeof(T)] = o => handler((T)o);
            return this;
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            if (exceptPlayers != null && exceptPlayers.Contains(side.Game.Player)) return;
            side.Game.Send(side, ChannelName, typeof(T), message);
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            if (players != null && players.Length > 0 && players.Contains(side.Game.Player)) side.Game.Send(side, ChannelName, typeof(T), message);
        }
    }

    public class NetworkApi : IServerNetworkAPI, IClientNetworkAPI
    {
        readonly SideApi side;
        public readonly Dictionary<string, Channel> Channels = new();
        public NetworkApi(SideApi side) { this.side = side; }

        public INetworkChannel RegisterChannel(string channelName)
        {
            if (!Channels.TryGetValue(channelName, out var c)) Channels[channelName] = c = new Channel(side, channelName);
            return c;
        }

        public Channel Get(string name) => Channels.TryGetValue(name, out var c) ? c : null;
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => Get(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Get(channelName);
    }

    // ---------------- the sides ----------------

    public abstract partial class SideApi : ICoreAPI
    {
        public readonly Game Game;
        public readonly Registry Registry = new();
        public readonly ModLoader Loader = new();
        public readonly ChatCommandApi Commands = new();
        public readonly NetworkApi Net;
        public long ElapsedMs;
        public abstract EventApi Events { get; }
        public abstract SideWorld World { get; }

        protected SideApi(Game game, EnumAppSide side)
        {
            Game = game;
            Side = side;
            Logger = new Logger(game, side == EnumAppSide.Server ? "Server" : "Client");
            Net = new NetworkApi(this);
        }

        public EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public IChatCommandApi ChatCommands => Commands;
        public IModLoader ModLoader => Loader;
        IEventAPI ICoreAPI.Event => Events;
        INetworkAPI ICoreAPI.Network => Net;
        IWorldAccessor ICoreAPI.World => World;

        /// <summary>Runs mod code as the game does: an exception is logged as an error, not thrown.</summary>
        public void Guard(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Logger.Error("Exception in {0}: {1}", what, e); }
        }

        public string ConfigPath(string filename) => Path.Combine(Game.DataPath, "ModConfig", filename);

        public T LoadModConfig<T>(string filename)
        {
            var path = ConfigPath(filename);
            if (!File.Exists(path)) return default;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            var path = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }

        public void RegisterBlockClass(string className, Type blockType) => Registry.BlockClasses[className] = blockType;
    }

    public partial class ServerApi : SideApi, ICoreServerAPI
    {
        readonly ServerEventApi events;
        readonly ServerWorld world;
        public readonly WorldManager Manager;

        public ServerApi(Game game) : base(game, EnumAppSide.Server)
        {
            events = new ServerEventApi(this);
            world = new ServerWorld(this);
            Manager = new WorldManager(game);
        }

        public override EventApi Events => events;
        public override SideWorld World => world;
        public ServerEventApi ServerEvents => events;
        IServerEventAPI ICoreServerAPI.Event => events;
        IServerNetworkAPI ICoreServerAPI.Network => Net;
        IServerWorldAccessor ICoreServerAPI.World => world;
        public IWorldManagerAPI WorldManager => Manager;
    }

    public partial class ClientApi : SideApi, ICoreClientAPI
    {
        readonly ClientEventApi events;
        readonly ClientWorld world;

        public ClientApi(Game game) : base(game, EnumAppSide.Client)
        {
            events = new ClientEventApi(this);
            world = new ClientWorld(this);
            RenderApi = new RenderApi(this);
            ShaderApi = new ShaderApi(this);
            GuiApi = new GuiApi();
            InputApi = new InputApi();
        }

        public override EventApi Events => events;
        public override SideWorld World => world;
        public ClientEventApi ClientEvents => events;
        public readonly RenderApi RenderApi;
        public readonly ShaderApi ShaderApi;
        public readonly GuiApi GuiApi;
        public readonly InputApi InputApi;

        IClientEventAPI ICoreClientAPI.Event => events;
        IClientNetworkAPI ICoreClientAPI.Network => Net;
        IClientWorldAccessor ICoreClientAPI.World => world;
        public IAmbientManager Ambient => Game.Ambient;
        long ICoreClientAPI.ElapsedMilliseconds => ElapsedMs;
        public IGuiAPI Gui => GuiApi;
        public IInputAPI Input => InputApi;
        public IRenderAPI Render => RenderApi;
        public ISettings Settings { get; } = new Settings();
        public IShaderAPI Shader => ShaderApi;
    }

    public abstract partial class SideWorld : IWorldAccessor
    {
        protected readonly SideApi side;
        readonly BlockAccessor ba;
        protected SideWorld(SideApi side) { this.side = side; ba = new BlockAccessor(side, side.Side == EnumAppSide.Server); }

        public IPlayer[] AllOnlinePlayers => side.Game.Player.Online ? new IPlayer[] { side.Game.Player } : Array.Empty<IPlayer>();
        public ICoreAPI Api => side;
        public IBlockAccessor BlockAccessor => ba;
        public IList<Block> Blocks => side.Registry.Blocks;
        public ILandClaimAPI Claims => side.Game.ClaimApi;
        public long ElapsedMilliseconds => side.ElapsedMs;
        public Random Rand => side.Game.Rand;
        public int SeaLevel => side.Game.World.SeaLevel;
        public int Seed => side.Game.World.Seed;
        public EnumAppSide Side => side.Side;
        public Block GetBlock(AssetLocation blockCode) => side.Registry.Get(blockCode);
        public Item GetItem(AssetLocation itemCode) => side.Registry.GetItem(itemCode);

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
        {
            var list = new List<Entity>();
            foreach (var e in side.Game.World.Entities.Values)
            {
                if (Math.Abs(e.Pos.X - position.X) > horRange || Math.Abs(e.Pos.Z - position.Z) > horRange || Math.Abs(e.Pos.Y - position.Y) > vertRange) continue;
                if (matches == null || matches(e)) list.Add(e);
            }
            return list.ToArray();
        }
    }

    public partial class ServerWorld : SideWorld, IServerWorldAccessor
    {
        public ServerWorld(SideApi side) : base(side) { }
        public ConcurrentDictionary<long, Entity> LoadedEntities => side.Game.World.Entities;
    }

    public partial class ClientWorld : SideWorld, IClientWorldAccessor
    {
        public ClientWorld(SideApi side) : base(side) { }
        public IClientGameCalendar Calendar => side.Game.Calendar;
        public IClientPlayer Player => side.Game.Player;
        public ILoadedSound LoadSound(SoundParams param) => side.Game.Sounds.Load(param);
    }

    public class Settings : ISettings
    {
        class IntSettings : ISettingsClass<int>
        {
            readonly Dictionary<string, int> d = new() { ["viewDistance"] = 128 };
            public int this[string key] { get => d.TryGetValue(key, out var v) ? v : 0; set => d[key] = value; }
        }
        public ISettingsClass<int> Int { get; } = new IntSettings();
    }
}
