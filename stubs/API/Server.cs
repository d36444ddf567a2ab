/*
 * Stand-in for the game's server API (Vintagestory.API.Server): the server core API, its events,
 * network, world manager, save game, world generation hooks, players and privileges. The stand-in
 * engine implements the interfaces.
 */
using System;
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Server
{
    public enum EnumClientState { Offline = 0, Connecting = 1, Connected = 2, Queued = 3, Playing = 4 }

    public interface IChunkColumnGenerateRequest
    {
        IServerChunk[] Chunks { get; }
        int ChunkX { get; }
        int ChunkZ { get; }
    }

    public interface IChunkProviderThread
    {
        IWorldGenBlockAccessor GetBlockAccessor(bool updateHeightmap);
    }

    public interface IWorldGenBlockAccessor : IBlockAccessor
    {
        void BeginColumn();
    }

    public interface IServerChunk : IWorldChunk { }
    public interface IServerMapChunk : IMapChunk { }

    public interface ISaveGame
    {
        bool IsNew { get; }
        T GetData<T>(string key, T defaultValue = default);
        void StoreData<T>(string key, T data);
    }

    public interface IWorldManagerAPI
    {
        int MapSizeY { get; }
        int RegionSize { get; }
        ISaveGame SaveGame { get; }
        IServerChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        IServerMapChunk GetMapChunk(int chunkX, int chunkZ);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event ChunkColumnLoadedDelegate ChunkColumnLoaded;
        event TrySpawnEntityDelegate OnTrySpawnEntity;
        event PlayerDeathDelegate PlayerDeath;
        event PlayerDelegate PlayerDisconnect;
        event PlayerDelegate PlayerNowPlaying;
        event Action SaveGameLoaded;
        void ChunkColumnGeneration(ChunkColumnGenerationDelegate handler, EnumWorldGenPass pass, string forWorldType);
        void GetWorldgenBlockAccessor(WorldGenThreadDelegate handler);
        void InitWorldGenerator(Action handler, string forWorldType);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        string LanguageCode { get; }
        void SendIngameError(string code, string message = null, params object[] langparams);
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        ConcurrentDictionary<long, Entity> LoadedEntities { get; }
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        new IServerWorldAccessor World { get; }
        IWorldManagerAPI WorldManager { get; }
    }

    public class Privilege
    {
        public static string chat = "chat";
        public static string controlserver = "controlserver";
    }
}
