/*
 * Stand-in game engine: the server's world manager (chunks, map chunks, sizes), the save game
 * (kept as JSON in the data folder between starts), land claims from the world file, and the one
 * player, who is both the server's IServerPlayer and the client's IClientPlayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn
{
    public partial class WorldManager : IWorldManagerAPI
    {
        readonly Game game;
        public WorldManager(Game game) { this.game = game; }
        public int MapSizeY => game.World.MapSizeY;
        public int RegionSize => WorldData.RegionSize;
        public ISaveGame SaveGame => game.Save;
        public IServerChunk GetChunk(int chunkX, int chunkY, int chunkZ) => game.World.GetChunk(chunkX, chunkY, chunkZ);
        public IServerMapChunk GetMapChunk(int chunkX, int chunkZ) => game.World.GetMapChunk(chunkX, chunkZ);
    }

    public partial class SaveGame : ISaveGame
    {
        readonly string path;
        readonly JObject data;

        public SaveGame(string dataPath)
        {
            path = Path.Combine(dataPath, "savegame.json");
            IsNew = !File.Exists(path);
            data = IsNew ? new JObject() : JObject.Parse(File.ReadAllText(path));
        }

        public bool IsNew { get; }

        public T GetData<T>(string key, T defaultValue = default) =>
            data.TryGetValue(key, out var v) ? v.ToObject<T>() : defaultValue;

        public void StoreData<T>(string key, T value) => data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data.ToString(Formatting.Indented));
        }
    }

    public class ClaimApi : ILandClaimAPI
    {
        readonly WorldData world;
        public ClaimApi(WorldData world) { this.world = world; }
        public List<LandClaim> All => world.Claims;
        public LandClaim[] Get(BlockPos pos) => world.Claims.Where(c => c.Contains(pos)).ToArray();
    }

    public class PlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
    }

    public partial class Player : IServerPlayer, IClientPlayer
    {
        readonly Game game;
        /// <summary>
        /// A fixed set here; in the game a player's privileges come from their role and any
        /// privileges granted to them.
        /// </summary>
        public readonly HashSet<string> Privileges = new() { Privilege.chat, Privilege.controlserver };
        public bool Online = true;
        public EnumClientState State = EnumClientState.Playing;
        public string Language = "ru";
        public readonly List<string> IngameErrors = new();

        public Player(Game game, EntityPlayer entity)
        {
            this.game = game;
            Entity = entity;
            entity.PlayerUID = PlayerUID;
        }

        public EntityPlayer Entity { get; }
        public string PlayerName => "Tester";
        public string PlayerUID => "standin-player";
        public IWorldPlayerData WorldData { get; } = new PlayerData();
        public EnumClientState ConnectionState => State;
        public string LanguageCode => Language;
        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);

        public void SendIngameError(string code, string message = null, params object[] langparams)
        {
            // The error is only kept and printed here, whereas the game sends it to the player's
            // client to show on screen.
            IngameErrors.Add(message ?? code);
            game.Print("[ingame error " + code + "] " + (message ?? code));
        }

        /// <summary>The block the player looks at: the first non-air block along the view, within 6 blocks of the eyes.</summary>
        public BlockSelection CurrentBlockSelection
        {
            get
            {
                var p = Entity.Pos;
                var v = p.GetViewVector();
                double x = p.X, y = p.Y + Entity.LocalEyePos.Y, z = p.Z;
                BlockPos last = null;
                for (double d = 0; d <= 6; d += 0.05)
                {
                    var bp = new BlockPos((int)Math.Floor(x + v.X * d), (int)Math.Floor(y + v.Y * d), (int)Math.Floor(z + v.Z * d), 0);
                    if (bp == last) continue;
                    int id = game.World.GetId(bp.X, bp.Y, bp.Z);
                    if (id != 0)
                    {
                        BlockFacing face = BlockFacing.UP;
                        if (last != null)
                            face = BlockFacing.ALLFACES.First(f => bp.X + f.Normali.X == last.X && bp.Y + f.Normali.Y == last.Y && bp.Z + f.Normali.Z == last.Z
                                || f == BlockFacing.DOWN);
                        return new BlockSelection { Position = bp, Face = face };
                    }
                    last = bp;
                }
                return null;
            }
        }
    }
}
