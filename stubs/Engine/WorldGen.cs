/*
 * Stand-in game engine: the game's own world generation, plainly, from the world file (JSON):
 * seed, size, sea level, climate, calendar, weather, ground layers, boxes filled with a block,
 * trees (a log column and a block of leaves), ponds, land claims, old columns and the player. For
 * each column: terrain, ponds and boxes, then the Vegetation pass (the world file's trees first,
 * then every handler the mod registered, in order) unless the column is listed as old, then Done
 * and ChunkColumnLoaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace StandIn
{
    public partial class Game
    {
        public readonly HashSet<(int, int)> OldColumns = new();

        class ColumnRequest : IChunkColumnGenerateRequest
        {
            public IServerChunk[] Chunks { get; set; }
            public int ChunkX { get; set; }
            public int ChunkZ { get; set; }
        }

        class ChunkProvider : IChunkProviderThread
        {
            readonly ServerApi sapi;
            public ChunkProvider(ServerApi sapi) { this.sapi = sapi; }
            /// <summary>
            /// The updateHeightmap argument is ignored here, so every caller gets the same kind of
            /// accessor. In the game, this flag decides whether block changes made through the
            /// returned accessor also update the chunk column's height maps.
            /// </summary>
            public IWorldGenBlockAccessor GetBlockAccessor(bool updateHeightmap) => new BlockAccessor(sapi, false);
        }

        void ReadWorldFile()
        {
            var f = WorldFile;
            if (f["climate"] is JObject c)
            {
                World.BaseTemperature = (float?)c["temperature"] ?? World.BaseTemperature;
                World.BaseRainfall = (float?)c["rainfall"] ?? World.BaseRainfall;
                World.BaseForest = (float?)c["forest"] ?? World.BaseForest;
            }
            Weather.Temperature = World.BaseTemperature;
            if (f["calendar"] is JObject cal)
            {
                Calendar.DaysPerMonth = (int?)cal["daysPerMonth"] ?? Calendar.DaysPerMonth;
                Calendar.SpeedOfTime = (float?)cal["speedOfTime"] ?? Calendar.SpeedOfTime;
                Calendar.Set((int?)cal["month"] ?? 6, (int?)cal["day"] ?? 1, (double?)cal["hour"] ?? 12);
            }
            else Calendar.Set(6, 1, 12);
            if (f["weather"] is JObject w)
            {
                Weather.Precip = (float?)w["precip"] ?? 0;
                Weather.Wind = (float?)w["wind"] ?? Weather.Wind;
                Weather.Temperature = (float?)w["temp"] ?? Weather.Temperature;
                if (w["type"] is JValue t) Weather.Type = Enum.Parse<EnumPrecipitationType>((string)t, true);
            }
            if (f["randomTicksPerChunk"] is JValue rt) RandomTicksPerChunk = (int)rt;
            if (f["old"] is JArray old) foreach (JArray o in old) OldColumns.Add(((int)o[0], (int)o[1]));
            else if ((string)f["old"] == "all")
                for (int x = 0; x < World.ChunksX; x++) for (int z = 0; z < World.ChunksZ; z++) OldColumns.Add((x, z));
            if (f["claims"] is JArray claims)
                foreach (JObject cl in claims)
                {
                    var a = (JArray)cl["from"]; var b = (JArray)cl["to"];
                    var claim = new LandClaim { LastKnownOwnerName = (string)cl["owner"] ?? "someone" };
                    claim.Areas.Add(new Cuboidi((int)a[0], (int)a[1], (int)a[2], (int)b[0], (int)b[1], (int)b[2]));
                    World.Claims.Add(claim);
                }
            if (f["player"] is JObject p)
            {
                if (p["language"] is JValue l) Player.Language = (string)l;
                if (p["gamemode"] is JValue gm) Player.WorldData.CurrentGameMode = Enum.Parse<EnumGameMode>((string)gm, true);
                if (p["privileges"] is JArray pr) { Player.Privileges.Clear(); foreach (var x in pr) Player.Privileges.Add((string)x); }
                Player.Entity.Pos.Yaw = (float)(((float?)p["yaw"] ?? 0) * Math.PI / 180);
                Player.Entity.Pos.Pitch = (float)(((float?)p["pitch"] ?? 0) * Math.PI / 180);
            }
            var bt = Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("bodyTemp");
            bt.SetFloat("bodytemp", 37f);
        }

        Block Resolve(string code)
        {
            var b = Server.Registry.Get(new AssetLocation(code));
            if (b == null) Server.Logger.Error("World file: no block {0}", code);
            return b;
        }

        void GenerateWorld()
        {
            var api = Server.ServerEvents;
            foreach (var (h, type) in api.WorldGenInits) if (type == "standard") Server.Guard("world generator init", h);
            var provider = new ChunkProvider(Server);
            foreach (var h in api.WorldGenAccessorHandlers) Server.Guard("world gen block accessor", () => h(provider));
            for (int cx = 0; cx < World.ChunksX; cx++)
                for (int cz = 0; cz < World.ChunksZ; cz++)
                    GenerateColumn(cx, cz);
        }

        void GenerateColumn(int cx, int cz)
        {
            var mc = World.CreateColumn(cx, cz);
            var reg = (MapRegion)mc.MapRegion;
            // Every map region's forest map and climate map holds one value throughout, taken from
            // the world file's base forest, temperature and rainfall. In the game, the world
            // generator fills these maps from noise, so they vary across a region.
            reg.ForestMap ??= IntDataMap2D.Filled(16, (int)Math.Round(World.BaseForest * 255));
            reg.ClimateMap ??= IntDataMap2D.Filled(16, (Climate.DescaleTemperature(World.BaseTemperature) & 0xff) << 16 | ((int)Math.Round(World.BaseRainfall * 255) & 0xff) << 8);
            ApplyAreas(reg, cx, cz);
            int x0 = cx * 32, z0 = cz * 32;
            mc.CurrentPass = EnumWorldGenPass.Terrain;

            // Ground layers, bottom up: each fills to its top y.
            if (WorldFile["ground"] is JArray ground)
            {
                int y = 0;
                foreach (JObject layer in ground)
                {
                    var b = Resolve((string)layer["block"]);
                    int top = (int)layer["to"];
                    for (; y <= top; y++)
                        if (b != null) for (int x = 0; x < 32; x++) for (int z = 0; z < 32; z++) World.SetId(x0 + x, y, z0 + z, b.Id, Layer(b));
                }
            }
            for (int i = 0; i < 32 * 32; i++) mc.WorldGenTerrainHeightMap[i] = mc.RainHeightMap[i];

            if (WorldFile["ponds"] is JArray ponds)
                foreach (JObject p in ponds)
                {
                    int px = (int)p["x"], pz = (int)p["z"], r = (int?)p["radius"] ?? 3, depth = (int?)p["depth"] ?? 2;
                    var water = Resolve((string)p["block"] ?? "game:water-still-7");
                    for (int x = Math.Max(px - r, x0); x <= Math.Min(px + r, x0 + 31); x++)
                        for (int z = Math.Max(pz - r, z0); z <= Math.Min(pz + r, z0 + 31); z++)
                        {
                            if ((x - px) * (x - px) + (z - pz) * (z - pz) > r * r) continue;
                            int top = World.RainHeight(x, z);
                            for (int d = 0; d < depth; d++)
                            {
                                World.SetId(x, top - d, z, 0);
                                if (water != null) World.SetId(x, top - d, z, water.Id, BlockLayersAccess.Fluid);
                            }
                            mc.WorldGenTerrainHeightMap[(z - z0) * 32 + x - x0] = (ushort)(top - depth);
                        }
                }

            if (WorldFile["boxes"] is JArray boxes)
                foreach (JObject bx in boxes)
                {
                    var a = (JArray)bx["from"]; var c = (JArray)bx["to"];
                    string code = (string)bx["block"];
                    var b = code == "air" || code == "game:air" ? null : Resolve(code);
                    if (b == null && code != "air" && code != "game:air") continue;
                    for (int x = Math.Max((int)a[0], x0); x <= Math.Min((int)c[0], x0 + 31); x++)
                        for (int y = (int)a[1]; y <= (int)c[1]; y++)
                            for (int z = Math.Max((int)a[2], z0); z <= Math.Min((int)c[2], z0 + 31); z++)
                                World.SetId(x, y, z, b?.Id ?? 0, b == null ? BlockLayersAccess.Solid : Layer(b));
                }
            RaiseTerrain(mc, x0, z0);

            mc.CurrentPass = EnumWorldGenPass.Vegetation;
            if (WorldFile["trees"] is JArray trees)
                foreach (JObject t in trees) PlaceTree(t, x0, z0);
            foreach (var t in Groves()) PlaceTree(t, x0, z0);

            var req = new ColumnRequest { ChunkX = cx, ChunkZ = cz, Chunks = World.Column(cx, cz) };
            if (!OldColumns.Contains((cx, cz)))
                foreach (var g in Server.ServerEvents.Generators.Where(g => g.type == "standard").OrderBy(g => g.pass))
                    Server.Guard("chunk column generation", () => g.handler(req));
            mc.CurrentPass = EnumWorldGenPass.Done;
            Server.ServerEvents.RaiseColumnLoaded(new Vec2i(cx, cz), req.Chunks);
        }

        /// <summary>The top y of the world file's ground layers.</summary>
        int GroundTop => WorldFile["ground"] is JArray g && g.Count > 0 ? (int)g.Last["to"] : 0;

        static int Layer(Block b) => b.IsLiquid() ? BlockLayersAccess.Fluid : BlockLayersAccess.Solid;

        /// <summary>A log column on the ground and a block of leaves around its top (only the cells inside this column).</summary>
        void PlaceTree(JObject t, int x0, int z0)
        {
            int tx = (int)t["x"], tz = (int)t["z"], h = (int?)t["height"] ?? 6, r = (int?)t["radius"] ?? 2;
            var log = Resolve((string)t["log"] ?? "game:log-grown-oak-ud");
            var leaves = Resolve((string)t["leaves"] ?? "game:leaves-grown-oak");
            bool In(int x, int z) => x >= x0 && x < x0 + 32 && z >= z0 && z < z0 + 32;
            if (tx + r < x0 || tx - r >= x0 + 32 || tz + r < z0 || tz - r >= z0 + 32) return;
            int ground = (int?)t["y"] ?? GroundTop;
            if (leaves != null)
                for (int x = tx - r; x <= tx + r; x++)
                    for (int z = tz - r; z <= tz + r; z++)
                        for (int y = ground + h - 2; y <= ground + h + 1; y++)
                            if (In(x, z) && World.GetId(x, y, z) == 0 && !(Math.Abs(x - tx) == r && Math.Abs(z - tz) == r)) World.SetId(x, y, z, leaves.Id);
            if (log != null && In(tx, tz))
                for (int y = ground + 1; y <= ground + h; y++) World.SetId(tx, y, tz, log.Id);
        }

        void PlacePlayer()
        {
            var e = Player.Entity;
            var p = WorldFile["player"] as JObject;
            double x = (double?)p?["x"] ?? World.SizeX / 2 + 0.5, z = (double?)p?["z"] ?? World.SizeZ / 2 + 0.5;
            double y = (double?)p?["y"] ?? World.RainHeight((int)Math.Floor(x), (int)Math.Floor(z)) + 1;
            e.Pos.SetPos(x, y, z);
            e.CameraPos.Set(x, y, z);
        }
    }
}
