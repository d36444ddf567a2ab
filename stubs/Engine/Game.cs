/*
 * Stand-in game engine: one process with a server side and a client side sharing one world, like
 * single player. For each side it creates its own instance of every ModSystem (the mod's and the
 * stand-in's own game content) whose ShouldLoad(side) holds, ordered by ExecuteOrder, calls Start
 * on all, loads the block types, then StartServerSide / StartClientSide; the server then generates
 * the world and the player joins. Time passes in fixed steps: server tick listeners, random block
 * ticks and main-thread tasks, then one client frame (tick listeners, the game's own per-frame
 * weather and frost, the renderers by stage and RenderOrder). Network messages go through
 * protobuf-net between the sides. Chat lines starting with '.' go to the client, '/' to the server;
 * the stand-in's own commands (GameCommands.cs) come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace StandIn
{
    public class LogEntry
    {
        public string Side, Level, Text;
        public override string ToString() => $"[{Side} {Level}] {Text}";
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class GameCommandAttribute : Attribute
    {
        public readonly string Name;
        public GameCommandAttribute(string name) { Name = name; }
    }

    public partial class Game : IDisposable
    {
        public readonly string DataPath;
        public readonly Assets Assets;
        public readonly JObject WorldFile;
        public readonly WorldData World;
        public readonly Calendar Calendar = new();
        public readonly Weather Weather = new();
        public readonly Ambient Ambient = new();
        public readonly Sounds Sounds;
        public readonly Particles Particles = new();
        public readonly Random Rand;
        public readonly Player Player;
        public readonly ClaimApi ClaimApi;
        public SaveGame Save;
        public ServerApi Server;
        public ClientApi Client;
        public FreezingPerceptionEffect FrostEffect;
        public readonly List<LogEntry> Logs = new();
        public readonly List<(BlockPos pos, ItemStack stack)> Drops = new();
        public int DirtyMarks;
        /// <summary>Seconds per step: one server tick and one client frame.</summary>
        public float Dt = 0.05f;
        /// <summary>Random block ticks per loaded chunk per step.</summary>
        public int RandomTicksPerChunk = 4;
        public double Seconds;
        public event Action<string> Output;

        readonly Assembly[] mods;
        readonly Queue<(SideApi to, string channel, Type type, byte[] data)> wire = new();
        readonly Dictionary<string, MethodInfo> gameCommands = new();
        readonly HashSet<string> printedErrors = new();
        bool disposed;

        /// <summary>A game over a world file (JSON), a data folder (mod configs, save game) and the mod assemblies.</summary>
        public Game(string worldFile, string dataPath, params Assembly[] mods)
        {
            this.mods = mods;
            DataPath = dataPath;
            Directory.CreateDirectory(dataPath);
            var roots = new List<string> { Path.Combine(Path.GetDirectoryName(typeof(Game).Assembly.Location), "standin", "assets") };
            foreach (var m in mods) roots.Add(Path.Combine(Path.GetDirectoryName(m.Location), "assets"));
            Assets = new Assets(roots.Distinct().ToArray());
            WorldFile = JObject.Parse(File.ReadAllText(worldFile));
            int seed = (int?)WorldFile["seed"] ?? 12345;
            Rand = new Random(seed);
            World = new WorldData(this, (int?)WorldFile["chunksX"] ?? 3, (int?)WorldFile["chunksZ"] ?? 3,
                (int?)WorldFile["mapSizeY"] ?? 128, (int?)WorldFile["seaLevel"] ?? 64, seed);
            ClaimApi = new ClaimApi(World);
            Sounds = new Sounds(this);
            var ent = new EntityPlayer { EntityId = World.NextEntityId() };
            ent.SetProperties(new EntityProperties { Code = new AssetLocation("game", "player"), Attributes = new Vintagestory.API.Datastructures.JsonObject(new JObject()) });
            Player = new Player(this, ent);
            ReadWorldFile();
            foreach (var m in typeof(Game).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var a in m.GetCustomAttributes<GameCommandAttribute>()) gameCommands[a.Name] = m;
        }

        // ---------------- output ----------------

        public void Print(string line) => Output?.Invoke(line);

        public void Log(string side, string level, string text)
        {
            var e = new LogEntry { Side = side, Level = level, Text = text };
            lock (Logs) Logs.Add(e);
            // A renderer failing every frame is printed once.
            if (level == "Error" && !printedErrors.Add(text)) return;
            Print(e.ToString());
        }

        public IEnumerable<LogEntry> Errors => Logs.Where(l => l.Level == "Error");

        public void Dropped(BlockPos pos, ItemStack stack)
        {
            Drops.Add((pos, stack));
            Print($"[drop] {stack} at {pos}");
        }

        // ---------------- start ----------------

        List<ModSystem> Create(SideApi side)
        {
            var types = mods.SelectMany(a => a.GetTypes()).Concat(typeof(Game).Assembly.GetTypes())
                .Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
            var list = new List<ModSystem>();
            foreach (var t in types)
            {
                var s = (ModSystem)Activator.CreateInstance(t);
                if (s.ShouldLoad(side.Side)) list.Add(s);
            }
            return list.OrderBy(s => s.ExecuteOrder()).ThenBy(s => s.GetType().FullName).ToList();
        }

        void StartSide(SideApi side, Action<ModSystem> startSide)
        {
            side.Loader.Systems.AddRange(Create(side));
            foreach (var s in side.Loader.Systems) side.Guard(s.GetType().Name + ".Start", () => s.Start(side));
            side.Registry.Load(side, Assets, side.Logger);
            foreach (var s in side.Loader.Systems) side.Guard(s.GetType().Name + ".Start" + side.Side + "Side", () => startSide(s));
        }

        public void Start()
        {
            Entity.Died += OnDied;
            Save = new SaveGame(DataPath);
            Server = new ServerApi(this) { ElapsedMs = StartClock("server", 3_600_000) };
            StartSide(Server, s => s.StartServerSide(Server));
            Server.ServerEvents.RaiseSaveGameLoaded();
            GenerateWorld();
            PlacePlayer();
            Client = new ClientApi(this) { ElapsedMs = StartClock("client", 20_000) };
            FrostEffect = new FreezingPerceptionEffect(Client);
            Player.Entity.Properties.Client.Renderer = new EntityShapeRenderer(Player.Entity, Client);
            StartSide(Client, s => s.StartClientSide(Client));
            World.Entities[Player.Entity.EntityId] = Player.Entity;
            Player.Entity.World = Server.World;
            Server.ServerEvents.RaisePlayerNowPlaying(Player);
            Pump();
        }

        // ---------------- network ----------------

        public void Send(SideApi from, string channel, Type type, object message)
        {
            var to = from == (SideApi)Server ? (SideApi)Client : Server;
            if (to == null) return;
            using var ms = new MemoryStream();
            // Each message is serialized and read back with protobuf-net, so a message type that
            // protobuf-net cannot handle fails here as it would on a real connection. It waits in
            // the queue until the next Pump, where the other side's handlers run on this same
            // thread.
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
            wire.Enqueue((to, channel, type, ms.ToArray()));
        }

        /// <summary>Delivers the messages sent so far to the other side's handlers.</summary>
        public void Pump()
        {
            while (wire.Count > 0)
            {
                var (to, channel, type, data) = wire.Dequeue();
                var ch = to.Net.Get(channel);
                if (ch == null || !ch.Handlers.TryGetValue(type, out var handler))
                {
                    to.Logger.Warning("Network message {0} on channel {1} has no handler", type.Name, channel);
                    continue;
                }
                using var ms = new MemoryStream(data);
                object msg = ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
                to.Guard("network handler " + channel, () => handler(msg));
            }
        }

        // ---------------- time ----------------

        public void Run(double seconds)
        {
            int steps = (int)Math.Round(seconds / Dt);
            for (int i = 0; i < steps; i++) Step();
        }

        /// <summary>
        /// The server and client halves run one after the other on one thread, with Pump calls
        /// between them. In the game's single player, the server runs on its own thread, so here
        /// code on either side never races the other. Both clocks also move by the same fixed Dt
        /// each step, apart from /clock stall.
        /// </summary>
        public void Step()
        {
            Pump();
            float dt = Dt;
            Seconds += dt;
            Calendar.Advance(dt);
            long ms = (long)Math.Round(dt * 1000);
            Server.ElapsedMs += ms;
            StepPlayer(dt);
            LHCore.LHBridge.CountDown(dt);
            Server.Events.Tick();
            RandomTicks();
            Pump();
            ClientStep(dt, ms);
        }

        /// <summary>The client's half of a step: its clock, tick listeners, one frame, the sounds.</summary>
        void ClientStep(float dt, long ms)
        {
            Client.ElapsedMs += ms;
            Client.Events.Tick();
            Frame(dt);
            Sounds.Tick();
            Pump();
        }

        void RandomTicks()
        {
            var w = Server.World;
            for (int cx = 0; cx < World.ChunksX; cx++)
                for (int cz = 0; cz < World.ChunksZ; cz++)
                {
                    if (!World.ColumnLoaded(cx, cz)) continue;
                    for (int cy = 0; cy < World.ChunksY; cy++)
                        for (int i = 0; i < RandomTicksPerChunk; i++)
                        {
                            var pos = new BlockPos(cx * 32 + Rand.Next(32), cy * 32 + Rand.Next(32), cz * 32 + Rand.Next(32), 0);
                            TickBlock(w, pos);
                        }
                }
        }

        /// <summary>One random tick of the block at a position, as the game gives it.</summary>
        public void TickBlock(IWorldAccessor w, BlockPos pos)
        {
            // Only the solid-layer block at the position is looked up, so a liquid in the fluid
            // layer gets no random tick here.
            int id = World.GetId(pos.X, pos.Y, pos.Z);
            if (id == 0) return;
            var b = Server.Registry.Get(id);
            try
            {
                if (b.ShouldReceiveServerGameTicks(w, pos, Rand, out object extra)) b.OnServerGameTick(w, pos, extra);
            }
            catch (Exception e) { Server.Logger.Error("Exception in random tick of {0} at {1}: {2}", b.Code, pos, e); }
        }

        static readonly EnumRenderStage[] Stages =
        {
            EnumRenderStage.Before, EnumRenderStage.Opaque, EnumRenderStage.OIT, EnumRenderStage.AfterOIT,
            EnumRenderStage.AfterPostProcessing, EnumRenderStage.AfterBlit, EnumRenderStage.Ortho, EnumRenderStage.AfterFinalComposition
        };

        void Frame(float dt)
        {
            var e = Player.Entity;
            e.CameraPos.Set(e.Pos.X, e.Pos.Y, e.Pos.Z);
            var r = Client.RenderApi;
            r.BeginFrame();
            Client.Guard("frost effect", () => FrostEffect.OnBeforeGameRender(dt));
            if (e.Properties.Client.Renderer is EntityShapeRenderer esr) esr.BeforeRender(dt);
            foreach (var stage in Stages)
            {
                r.Stage = stage;
                foreach (var (renderer, _, name) in Client.ClientEvents.Renderers.Where(x => x.stage == stage).OrderBy(x => x.renderer.RenderOrder).ToList())
                    Client.Guard("renderer " + name, () => renderer.OnRenderFrame(dt, stage));
                r.CurrentProgram = null;
            }
        }

        // ---------------- entities ----------------

        public class Creature : EntityAgent { }

        /// <summary>Spawns an entity as the game does: the server's OnTrySpawnEntity handlers may refuse it (null).</summary>
        public Entity SpawnEntity(string code, Vec3d pos)
        {
            var props = new EntityProperties { Code = new AssetLocation(code), Attributes = new Vintagestory.API.Datastructures.JsonObject(new JObject()) };
            if (!Server.ServerEvents.TrySpawn(Server.World.BlockAccessor, ref props, pos)) return null;
            // Whatever the code, the entity is a bare Creature whose properties hold only that
            // code and empty attributes, while the game builds the entity class and properties
            // from the registered entity type.
            var e = new Creature { EntityId = World.NextEntityId(), World = Server.World };
            e.SetProperties(props);
            e.Pos.SetPos(pos.X, pos.Y, pos.Z);
            World.Entities[e.EntityId] = e;
            return e;
        }

        void OnDied(Entity e, EnumDespawnReason reason)
        {
            if (!World.Entities.ContainsKey(e.EntityId)) return;
            if (e == Player.Entity)
            {
                Server.ServerEvents.RaisePlayerDeath(Player);
                return;
            }
            World.Entities.TryRemove(e.EntityId, out _);
            Server.Events.RaiseDeath(e, reason);
            Client?.Events.RaiseDeath(e, reason);
        }

        // ---------------- commands ----------------

        /// <summary>Runs one chat line: '.' client, '/' server; the stand-in's commands first, then the mod's. Gives the reply.</summary>
        public string Command(string line)
        {
            line = line.Trim();
            if (line.Length < 2 || (line[0] != '.' && line[0] != '/')) return "";
            string body = line.Substring(1);
            int sp = body.IndexOf(' ');
            string name = sp < 0 ? body : body.Substring(0, sp), rest = sp < 0 ? "" : body.Substring(sp + 1).Trim();
            string reply;
            if (gameCommands.TryGetValue(line[0] + name.ToLowerInvariant(), out var m))
            {
                try { reply = (string)m.Invoke(this, new object[] { rest.Split(' ', StringSplitOptions.RemoveEmptyEntries) }); }
                catch (TargetInvocationException e) { reply = "Error: " + e.InnerException?.Message; }
            }
            else
            {
                SideApi side = line[0] == '.' ? Client : Server;
                TextCommandResult r = null;
                try { r = side.Commands.Execute(name, rest, Player); }
                catch (Exception e) { side.Logger.Error("Exception in command {0}: {1}", name, e); r = TextCommandResult.Error("Command failed: " + e.Message); }
                reply = r == null ? "Error: unknown command " + line[0] + name
                    : (r.Status == EnumCommandStatus.Error ? "Error: " : "") + r.StatusMessage;
            }
            Pump();
            return reply;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Entity.Died -= OnDied;
            Save?.Write();
            foreach (var side in new SideApi[] { Client, Server })
                if (side != null)
                    foreach (var s in side.Loader.Systems) side.Guard(s.GetType().Name + ".Dispose", s.Dispose);
        }
    }
}
