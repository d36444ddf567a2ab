/*
 * Stand-in for the game's API (Vintagestory.API.Common): the core API, world and block accessor
 * interfaces, events, network, calendar, map chunks and regions, land claims. The stand-in engine
 * (StandIn.*) implements them.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface ICoreAPICommon
    {
        T LoadModConfig<T>(string filename);
        void RegisterBlockClass(string className, Type blockType);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public interface ICoreAPI : ICoreAPICommon
    {
        EnumAppSide Side { get; }
        IChatCommandApi ChatCommands { get; }
        IEventAPI Event { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        INetworkAPI Network { get; }
        IWorldAccessor World { get; }
    }

    public interface IEventAPI
    {
        event EntityDeathDelegate OnEntityDeath;
        event EntityDespawnDelegate OnEntityDespawn;
        void EnqueueMainThreadTask(Action action, string code);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface IGameCalendar
    {
        float CalendarSpeedMul { get; set; }
        int DayOfYear { get; }
        int DaysPerYear { get; }
        float HourOfDay { get; }
        float HoursPerDay { get; }
        int Month { get; }
        float MoonPhaseBrightness { get; }
        double MoonPhaseExact { get; }
        float SpeedOfTime { get; }
        double TotalDays { get; }
        double TotalHours { get; }
        float GetDayLightStrength(double x, double z);
        Vec3f GetMoonPosition(Vec3d position, double totaldays);
        EnumSeason GetSeason(BlockPos pos);
        float GetSeasonRel(BlockPos pos);
    }

    public interface IAmbientManager
    {
        Vec3f BlendedAmbientColor { get; }
        float BlendedFlatFogDensity { get; set; }
        float BlendedFlatFogYPosForShader { get; set; }
        Vec4f BlendedFogColor { get; }
        float BlendedFogDensity { get; }
        float BlendedFogMin { get; }
    }

    public interface IBlockAccessor
    {
        int MapSizeY { get; }
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        bool BreakDecor(BlockPos pos, BlockFacing side = null, int? decorIndex = null);
        void ExchangeBlock(int blockId, BlockPos pos);
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        Block GetBlock(int x, int y, int z);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        Block GetDecor(BlockPos pos, int decorIndex);
        Vec4f GetLightRGBs(BlockPos pos);
        int GetRainMapHeightAt(BlockPos pos);
        int GetRainMapHeightAt(int posX, int posZ);
        Dictionary<int, Block> GetSubDecors(BlockPos position);
        Vec3d GetWindSpeedAt(BlockPos pos);
        Vec3d GetWindSpeedAt(Vec3d pos);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, int layer);
        bool SetDecor(Block block, BlockPos position, BlockFacing onFace);
    }

    public interface IWorldChunk
    {
        IMapChunk MapChunk { get; }
    }

    public interface IMapChunk
    {
        EnumWorldGenPass CurrentPass { get; set; }
        IMapRegion MapRegion { get; }
        ushort[] RainHeightMap { get; }
        ushort[] WorldGenTerrainHeightMap { get; }
        byte[] GetModdata(string key);
        void MarkDirty();
        void SetModdata(string key, byte[] data);
    }

    public interface IMapRegion
    {
        IntDataMap2D ClimateMap { get; set; }
        IntDataMap2D ForestMap { get; set; }
    }

    public class LandClaim
    {
        public List<Cuboidi> Areas = new();
        public string LastKnownOwnerName;

        public bool Intersects2d(HorRectanglei rec)
        {
            foreach (var a in Areas)
                if (a.X1 <= rec.X2 && a.X2 >= rec.X1 && a.Z1 <= rec.Z2 && a.Z2 >= rec.Z1) return true;
            return false;
        }

        public bool Contains(BlockPos pos)
        {
            foreach (var a in Areas)
                if (pos.X >= a.X1 && pos.X <= a.X2 && pos.Y >= a.Y1 && pos.Y <= a.Y2 && pos.Z >= a.Z1 && pos.Z <= a.Z2) return true;
            return false;
        }
    }

    public interface ILandClaimAPI
    {
        List<LandClaim> All { get; }
        LandClaim[] Get(BlockPos pos);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }

    public interface IPlayer
    {
        BlockSelection CurrentBlockSelection { get; }
        EntityPlayer Entity { get; }
        string PlayerName { get; }
        string PlayerUID { get; }
        IWorldPlayerData WorldData { get; }
        bool HasPrivilege(string privilegeCode);
    }

    public interface IWorldAccessor
    {
        IPlayer[] AllOnlinePlayers { get; }
        ICoreAPI Api { get; }
        IBlockAccessor BlockAccessor { get; }
        IList<Block> Blocks { get; }
        IGameCalendar Calendar { get; }
        ILandClaimAPI Claims { get; }
        long ElapsedMilliseconds { get; }
        Random Rand { get; }
        int SeaLevel { get; }
        int Seed { get; }
        EnumAppSide Side { get; }
        Block GetBlock(AssetLocation blockCode);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Item GetItem(AssetLocation itemCode);
    }

    public interface IMountableSeat { }
}

namespace Vintagestory.API.Server
{
    public enum EnumWorldGenPass { None = 0, Terrain = 1, TerrainFeatures = 2, Vegetation = 3, NeighbourSunLightFlood = 4, PreDone = 5, Done = 6 }
}
