/*
 * Stand-in game engine: the one world that the server and client sides share (as in single
 * player). Chunk columns of 32 x 32 x MapSizeY hold block ids in a solid and a fluid layer, decors
 * by position and index, a rain height map and a world-gen height map per column, map chunk mod
 * data and map regions. Block ids are resolved by each side's own registry. Also climate at a
 * position (the world file plus the current weather), wind, light and entities.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn
{
    public partial class MapRegion : IMapRegion
    {
        public IntDataMap2D ClimateMap { get; set; }
        public IntDataMap2D ForestMap { get; set; }
    }

    public partial class MapChunk : IServerMapChunk
    {
        public readonly int X, Z;
        public readonly Dictionary<string, byte[]> ModData = new();
        public int DirtyCount;
        public MapChunk(int x, int z, IMapRegion region) { X = x; Z = z; MapRegion = region; }
        public EnumWorldGenPass CurrentPass { get; set; } = EnumWorldGenPass.None;
        public IMapRegion MapRegion { get; }
        public ushort[] RainHeightMap { get; } = new ushort[32 * 32];
        public ushort[] WorldGenTerrainHeightMap { get; } = new ushort[32 * 32];
        public byte[] GetModdata(string key) => ModData.TryGetValue(key, out var d) ? d : null;
        public void MarkDirty() => DirtyCount++;
        public void SetModdata(string key, byte[] data) => ModData[key] = data;
    }

    public class Chunk : IServerChunk
    {
        public readonly int[] Solid = new int[32 * 32 * 32];
        public int[] Fluid;
        public Chunk(MapChunk map) { MapChunk = map; }
        public IMapChunk MapChunk { get; }
    }

    public partial class WorldData
    {
        public readonly Game Game;
        public readonly int ChunksX, ChunksZ, MapSizeY, SeaLevel, Seed;
        public int SizeX => ChunksX * 32;
        public int SizeZ => ChunksZ * 32;
        public int ChunksY => MapSizeY / 32;
        public const int RegionSize = 512;

        readonly Chunk[,,] chunks;
        readonly MapChunk[,] mapChunks;
        readonly Dictionary<(int, int), MapRegion> regions = new();
        /// <summary>Decors by position: decor index → block id.</summary>
        readonly Dictionary<(int, int, int), Dictionary<int, int>> decors = new();

        public readonly ConcurrentDictionary<long, Entity> Entities = new();
        public readonly List<LandClaim> Claims = new();
        long nextEntityId = 1;

        /// <summary>The world file's climate: base temperature (°C at sea level), rainfall and forest (0..1).</summary>
        public float BaseTemperature = 12f, BaseRainfall = 0.5f, BaseForest = 0.5f;

        public WorldData(Game game, int chunksX, int chunksZ, int mapSizeY, int seaLevel, int seed)
        {
            Game = game;
            ChunksX = chunksX; ChunksZ = chunksZ; MapSizeY = mapSizeY; SeaLevel = seaLevel; Seed = seed;
            chunks = new Chunk[chunksX, mapSizeY / 32, chunksZ];
            mapChunks = new MapChunk[chunksX, chunksZ];
        }

        public long NextEntityId() => nextEntityId++;

        public bool InMap(int x, int z) => x >= 0 && z >= 0 && x < SizeX && z < SizeZ;
        public bool InWorld(int x, int y, int z) => InMap(x, z) && y >= 0 && y < MapSizeY;

        // ---------------- chunks ----------------

        public bool ColumnLoaded(int cx, int cz) => cx >= 0 && cz >= 0 && cx < ChunksX && cz < ChunksZ && mapChunks[cx, cz] != null;

        public MapRegion Region(int cx, int cz)
        {
            var key = (cx * 32 / RegionSize, cz * 32 / RegionSize);
            if (!regions.TryGetValue(key, out var r)) regions[key] = r = new MapRegion();
            return r;
        }

        public MapChunk CreateColumn(int cx, int cz)
        {
            var mc = new MapChunk(cx, cz, Region(cx, cz));
            for (int cy = 0; cy < ChunksY; cy++) chunks[cx, cy, cz] = new Chunk(mc);
            return mapChunks[cx, cz] = mc;
        }

        public MapChunk GetMapChunk(int cx, int cz) => ColumnLoaded(cx, cz) ? mapChunks[cx, cz] : null;

        public Chunk GetChunk(int cx, int cy, int cz) =>
            ColumnLoaded(cx, cz) && cy >= 0 && cy < ChunksY ? chunks[cx, cy, cz] : null;

        public Chunk[] Column(int cx, int cz)
        {
            var a = new Chunk[ChunksY];
            for (int cy = 0; cy < ChunksY; cy++) a[cy] = GetChunk(cx, cy, cz);
            return a;
        }

        public Chunk ChunkAt(int x, int y, int z) => InWorld(x, y, z) ? GetChunk(x >> 5, y >> 5, z >> 5) : null;

        static int Index(int x, int y, int z) => ((y & 31) * 32 + (z & 31)) * 32 + (x & 31);

        // ---------------- blocks ----------------

        public int GetId(int x, int y, int z, int layer = BlockLayersAccess.Solid)
        {
            var c = ChunkAt(x, y, z);
            if (c == null) return 0;
            if (layer == BlockLayersAccess.Fluid) return c.Fluid?[Index(x, y, z)] ?? 0;
            return c.Solid[Index(x, y, z)];
        }

        /// <summary>Sets an id in a layer and keeps the rain height map right; false outside the loaded map.</summary>
        public bool SetId(int x, int y, int z, int id, int layer = BlockLayersAccess.Solid)
        {
            var c = ChunkAt(x, y, z);
            if (c == null) return false;
            if (layer == BlockLayersAccess.Fluid) (c.Fluid ??= new int[32 * 32 * 32])[Index(x, y, z)] = id;
            else c.Solid[Index(x, y, z)] = id;
            UpdateRainMap(x, y, z);
            return true;
        }

        /// <summary>Whether the block blocks rain (the server registry decides; rain-permeable plants don't).</summary>
        bool BlocksRain(int x, int y, int z)
        {
            var reg = Game.Server?.Registry;
            int s = GetId(x, y, z), f = GetId(x, y, z, BlockLayersAccess.Fluid);
            if (f != 0) return true;
            if (s == 0) return false;
            return reg == null || !reg.RainPermeable(s);
        }

        public void UpdateRainMap(int x, int y, int z)
        {
            var mc = GetMapChunk(x >> 5, z >> 5);
            if (mc == null) return;
            int i = (z & 31) * 32 + (x & 31);
            int top = mc.RainHeightMap[i];
            if (y > top) { if (BlocksRain(x, y, z)) mc.RainHeightMap[i] = (ushort)y; return; }
            if (y < top) return;
            int ny = y;
            while (ny > 0 && !BlocksRain(x, ny, z)) ny--;
            mc.RainHeightMap[i] = (ushort)ny;
        }

        public int RainHeight(int x, int z)
        {
            var mc = GetMapChunk(x >> 5, z >> 5);
            return mc == null ? 0 : mc.RainHeightMap[(z & 31) * 32 + (x & 31)];
        }

        // ---------------- decors ----------------

        public Dictionary<int, int> Decors(int x, int y, int z, bool create = false)
        {
            if (decors.TryGetValue((x, y, z), out var d)) return d;
            if (!create) return null;
            return decors[(x, y, z)] = new Dictionary<int, int>();
        }

        public void ClearDecors(int x, int y, int z) => decors.Remove((x, y, z));

        // ---------------- climate, wind, light ----------------

        /// <summary>
        /// The climate now at a position: the weather's temperature (set by /weather temp, else the
        /// world file's), its precipitation or a rain cell's there (Storms.cs), the world file's rainfall and forest.
        /// </summary>
        public ClimateCondition Climate(BlockPos pos)
        {
            var w = Game.Weather;
            float rain = Math.Max(w.Precip, StormRain(pos.X, pos.Z));
            return new ClimateCondition
            {
                Temperature = w.Temperature,
                WorldGenTemperature = BaseTemperature,
                Rainfall = rain,
                WorldgenRainfall = BaseRainfall,
                ForestDensity = BaseForest,
                RainCloudOverlay = rain
            };
        }

        public Vec3d Wind(BlockPos pos) => new Vec3d(Game.Weather.Wind, 0, Game.Weather.Wind * 0.25);

        /// <summary>Sun light (the day's light under open sky, 0.3 of it under cover); block light from glowing blocks within 6 blocks.</summary>
        public Vec4f Light(BlockPos pos)
        {
            float sun = (RainHeight(pos.X, pos.Z) <= pos.Y ? 1f : 0.3f) * Game.Calendar.GetDayLightStrength(pos.X, pos.Z);
            float lamp = 0f;
            var reg = Game.Server?.Registry;
            if (reg != null && reg.AnyGlowing)
            {
                for (int dx = -6; dx <= 6; dx++)
                    for (int dy = -6; dy <= 6; dy++)
                        for (int dz = -6; dz <= 6; dz++)
                        {
                            int v = reg.LightLevel(GetId(pos.X + dx, pos.Y + dy, pos.Z + dz));
                            if (v > 0) lamp = Math.Max(lamp, (v - Math.Abs(dx) - Math.Abs(dy) - Math.Abs(dz)) / 24f);
                        }
            }
            return new Vec4f(lamp, lamp * 0.8f, lamp * 0.5f, sun);
        }

        /// <summary>How shut in a spot is, 0 open to 1 closed: the share of the eight compass rays that meet a block within 8.</summary>
        public float RoomLoss(Entity e)
        {
            var p = e.Pos.AsBlockPos;
            if (RainHeight(p.X, p.Z) <= p.Y + 1) return 0f;
            int hit = 0;
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                for (int d = 1; d <= 8; d++)
                    if (GetId(p.X + (int)Math.Round(Math.Cos(a) * d), p.Y + 1, p.Z + (int)Math.Round(Math.Sin(a) * d)) != 0) { hit++; break; }
            }
            return hit / 8f;
        }
    }
}
