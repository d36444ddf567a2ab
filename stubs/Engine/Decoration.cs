/*
 * Stand-in game engine, for world decoration. Per-area climate: the world file's "areas" (chunk
 * columns from [cx, cz] to [cx, cz], with any of "forest" and "rainfall" 0..1 and "temperature" °C)
 * put their values into the region maps' cells of those columns in place of the file's climate, so
 * open land can lie beside forest, or a hot column beside a cool one; a region map has one cell per
 * chunk column (RegionSize 512 / 32 = 16 cells a side). Boxes with "terrain": true raise the
 * world-gen height map to their top, as hills do. The command /count tells what lies in a chunk
 * column or the whole world: blocks by code (outside the game domain, or those starting with a
 * given code) and decors by code (all, or those starting with it). The command /tick gives the
 * block at a position the random tick that the game would give it in time.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace StandIn
{
    public partial class Game
    {
        void ApplyAreas(MapRegion reg, int cx, int cz)
        {
            if (WorldFile["areas"] is not JArray areas) return;
            int n = WorldData.RegionSize / 32, i = (cz % n) * n + cx % n;
            foreach (JObject a in areas)
            {
                var from = (JArray)a["from"]; var to = (JArray)a["to"] ?? from;
                if (cx < (int)from[0] || cx > (int)to[0] || cz < (int)from[1] || cz > (int)to[1]) continue;
                float forest = (float?)a["forest"] ?? World.BaseForest, rain = (float?)a["rainfall"] ?? World.BaseRainfall;
                float temp = (float?)a["temperature"] ?? World.BaseTemperature;
                reg.ForestMap.Data[i] = (int)System.Math.Round(forest * 255);
                reg.ClimateMap.Data[i] = (Climate.DescaleTemperature(temp) & 0xff) << 16 | ((int)System.Math.Round(rain * 255) & 0xff) << 8;
            }
        }

        /// <summary>Boxes marked "terrain": true are ground: the world-gen height map rises to their top.</summary>
        void RaiseTerrain(MapChunk mc, int x0, int z0)
        {
            if (WorldFile["boxes"] is not JArray boxes) return;
            foreach (JObject bx in boxes)
            {
                if ((bool?)bx["terrain"] != true) continue;
                var a = (JArray)bx["from"]; var c = (JArray)bx["to"];
                for (int x = System.Math.Max((int)a[0], x0); x <= System.Math.Min((int)c[0], x0 + 31); x++)
                    for (int z = System.Math.Max((int)a[2], z0); z <= System.Math.Min((int)c[2], z0 + 31); z++)
                        mc.WorldGenTerrainHeightMap[(z - z0) * 32 + x - x0] = (ushort)(int)c[1];
            }
        }

        /// <summary>Blocks and decors by code in a column (or the world): `/count [cx cz] [code prefix]`.</summary>
        public SortedDictionary<string, int> Count(int cx = -1, int cz = -1, string prefix = null)
        {
            var reg = Server.Registry;
            var found = new SortedDictionary<string, int>();
            void Add(string k) => found[k] = found.TryGetValue(k, out int c) ? c + 1 : 1;
            for (int x = 0; x < World.SizeX; x++)
                for (int z = 0; z < World.SizeZ; z++)
                {
                    if (cx >= 0 && (x >> 5 != cx || z >> 5 != cz)) continue;
                    for (int y = 0; y < World.MapSizeY; y++)
                    {
                        var b = reg.Get(World.GetId(x, y, z));
                        string code = b.Code.ToString();
                        if (b.Id != 0 && (prefix != null ? code.StartsWith(prefix) : b.Code.Domain != "game")) Add(code);
                        var d = World.Decors(x, y, z);
                        if (d != null)
                            foreach (int id in d.Values)
                                if (prefix == null || reg.Get(id).Code.ToString().StartsWith(prefix)) Add("decor " + reg.Get(id).Code);
                    }
                }
            return found;
        }

        [GameCommand("/count")]
        string CmdCount(string[] a)
        {
            bool col = a.Length >= 2;
            var found = Count(col ? Int(a[0]) : -1, col ? Int(a[1]) : -1, a.Length % 2 == 1 ? a[^1] : null);
            string where = col ? $"column {a[0]},{a[1]}" : "world";
            return found.Count == 0 ? "nothing in the " + where : where + ": " + string.Join(", ", found.Select(kv => $"{kv.Key} {kv.Value}"));
        }

        [GameCommand("/tick")]
        string CmdTick(string[] a)
        {
            var pos = new BlockPos(Int(a[0]), Int(a[1]), Int(a[2]), 0);
            TickBlock(Server.World, pos);
            return "ticked; now " + CmdBlock(a);
        }
    }
}
