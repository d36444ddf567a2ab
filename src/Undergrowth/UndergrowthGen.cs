/*
 * Plants grass clumps, tall herbs, ferns and water plants into 32×32 chunk columns, either during
 * the vegetation pass of new chunks or over columns that already exist. Both entry points take the
 * same lock, pick a block accessor and a mode, then run Decorate. Decorate reads forest and
 * climate from the region maps once per chunk. It walks every column, sending water columns to
 * Water and land columns through the fern, tall-herb, reed, dry and lodged checks in that order. A
 * final TinaPass fits the scum and duckweed recorded for water columns to their neighbours. All
 * passes share scratch positions, one random generator and per-chunk arrays, which the lock keeps
 * to one pass at a time.
 */
using TalleDex.Backfill;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TalleDex.Undergrowth;

/// <summary>
/// Заросли трав: сухая трава, тростник, полёглая трава, высокие травы, папоротник и растения на воде.
/// Ставятся в пассе растительности; климат и лесистость читаются по картам региона.
/// </summary>
public class UndergrowthGen : ModSystem
{
    /// <summary>
    /// Replaced at server start by the loaded file; Decorate and Test read it on every pass, so a
    /// later swap takes effect on the next chunk.
    /// </summary>
    public static UndergrowthConfig Config = new();

    ICoreServerAPI sapi = null!;
    IWorldGenBlockAccessor wgba = null!;
    /// <summary>
    /// Set only while a decoration pass holds gate, and null outside it; every helper that uses it
    /// must run inside Decorate.
    /// </summary>
    IBlockAccessor ba = null!;
    /// <summary>
    /// True only during DecorateOld; Spot and Decorate then accept only natural ground and require
    /// a rain height map.
    /// </summary>
    bool oldMode;
    /// <summary>
    /// Serializes OnColumn and DecorateOld, because both write the same scratch positions, random
    /// state and per-chunk arrays; the test command's rows take it too.
    /// </summary>
    readonly object gate = new();
    readonly BlockPos wildPos = new(0);
    readonly BlockPos pos = new(0);
    /// <summary>
    /// Shared scratch: Spot and Free overwrite up, so every SetBlock call sets it again right
    /// before placing.
    /// </summary>
    readonly BlockPos up = new(0);
    /// <summary>
    /// Reseeded from the world seed and chunk coordinates in every Decorate, so one chunk always
    /// draws the same sequence.
    /// </summary>
    readonly LCGRandom rnd = new();
    int regionChunks, seaLevel;
    long seed;

    // По три размера: низкий, средний, высокий.
    readonly int[] dry = new int[3];
    readonly int[] reed = new int[3];
    readonly int[] lodged = new int[3];
    readonly int[] fireweed = new int[3];
    readonly int[] angelica = new int[3];
    readonly int[] ostrich = new int[3];
    /// <summary>
    /// Block ids resolved in Init; a missing block leaves 0, and every placement of these checks
    /// for 0 first.
    /// </summary>
    int scumFull, scumSparse, scumVery, duckweed, duckSparse, duckRare, sticks, driftwood,
        arrow1, arrow2, sedge1, sedge2;
    /// <summary>
    /// Reset per chunk; limits driftwood to one piece per chunk.
    /// </summary>
    int driftPlaced;
    static readonly string[] SizeNames = { "s", "m", "l" };

    /// <summary>
    /// Resolves the three sizes of one plant, for example code-s, code-m and code-l, into slots 0,
    /// 1 and 2.
    /// </summary>
    void Sized(int[] into, string code)
    {
        for (int i = 0; i < 3; i++)
        {
            into[i] = Id(code + "-" + SizeNames[i]);
        }
    }

    // Размер по силе шума; немного случайного разброса.
    int Size(float n, float lo, float hi)
    {
        // Maps n onto 0..1 across lo..hi, then adds jitter of ±0.25. Example: n 0.79, lo 0.72, hi
        // 0.86 gives 0.5, so with zero jitter the result is 1 (medium). The Max guard stops a
        // zero-width range from dividing by zero.
        float r = System.Math.Clamp((n - lo) / System.Math.Max(0.01f, hi - lo), 0f, 1f)
            + (rnd.NextFloat() - 0.5f) * 0.5f;
        return r < 0.33f ? 0 : r < 0.66f ? 1 : 2;
    }

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
    public override double ExecuteOrder() => 0.65;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        Config = ModConfigFile.Load<UndergrowthConfig>(api, "talledex-undergrowth.json");
        // An older file is thrown away except for its On switch, and defaults are written back, so
        // earlier tuned values are lost.
        if (Config.Version < 2)      // новые ключи Tall — старый файл перезаписать
        {
            Config = new UndergrowthConfig { On = Config.On };
            ModConfigFile.Save(api, Config, "talledex-undergrowth.json");
        }
        // When off, no events are hooked, so Init never runs, ids stay 0 and Ready stays false.
        if (!Config.On)
        {
            return;
        }

        api.Event.InitWorldGenerator(Init, "standard");
        // OnColumn does nothing until this callback has supplied the worldgen accessor.
        api.Event.GetWorldgenBlockAccessor(p => { wgba = p.GetBlockAccessor(false); });
        api.Event.ChunkColumnGeneration(OnColumn, EnumWorldGenPass.Vegetation, "standard");
        api.ChatCommands.Create("lhunder")
            .WithDescription("Заросли (talledex): «test» — посадить впереди ряды: сухая трава, тростник, полёглая трава, иван-чай, дудник, страусник (только для проверки)")
            .RequiresPrivilege(Privilege.controlserver).RequiresPlayer().WithArgs(api.ChatCommands.Parsers.OptionalWord("what"))
            .HandleWith(a => TextCommandResult.Success(a[0] as string == "test" ? Test(a.Caller.Player as IServerPlayer) : "«/lhunder test» — образцы вокруг вас"));
    }

    /// <summary>
    /// Returns 0 when the asset is not loaded, which the rest of the code treats as "absent".
    /// </summary>
    int Id(string code) => sapi.World.GetBlock(new AssetLocation(code))?.BlockId ?? 0;

    void Init()
    {
        // Chunks per region side, used by SampleInt to locate a chunk inside its region map.
        regionChunks = sapi.WorldManager.RegionSize / GlobalConstants.ChunkSize;
        seaLevel = sapi.World.SeaLevel;
        // XOR with a fixed constant gives a stream that differs from the raw world seed but is
        // stable for a given world.
        seed = sapi.World.Seed ^ 7999973L;
        Sized(dry, "talledex:grassclump-dry");
        Sized(reed, "talledex:grassclump-reed");
        Sized(lodged, "talledex:grassclump-lodged");
        Sized(fireweed, "talledex:tallplant-fireweed");
        Sized(angelica, "talledex:tallplant-angelica");
        Sized(ostrich, "talledex:tallplant-ostrich");
        scumFull = Id("talledex:pondscum-full"); scumSparse = Id("talledex:pondscum-sparse"); scumVery = Id("talledex:pondscum-verysparse");
        duckweed = Id("talledex:pondscum-duckweed"); duckSparse = Id("talledex:pondscum-duckweedsparse"); duckRare = Id("talledex:pondscum-duckweedrare");
        sticks = Id("talledex:floatsticks"); driftwood = Id("talledex:driftwood");
        arrow1 = Id("talledex:waterplant-arrowhead-1"); arrow2 = Id("talledex:waterplant-arrowhead-2");
        sedge1 = Id("talledex:waterplant-sedge-1"); sedge2 = Id("talledex:waterplant-sedge-2");
        // Only logs; Ready checks the same three ids, so generation then stays off by itself.
        if (dry[2] == 0 || reed[2] == 0 || lodged[2] == 0)
        {
            sapi.Logger.Warning("[talledex] заросли трав: блоки не найдены — генерация выключена");
        }
    }

    // Детерминированный шум: сглаженная решётка плюс мелкий шум по каждому блоку.
    static float Hash(int x, int z, int k)
    {
        // Mixes the three inputs with large multipliers; overflow wraps, and the unchecked cast
        // lets the constant above int.MaxValue be used.
        int h = (x * 73856093) ^ (z * 19349663) ^ (k * 83492791);
        h = (h ^ (int)((uint)h >> 16)) * 0x7FEB352D;
        h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846CA68B);
        // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
        return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// Value noise: corner hashes on a lattice spaced cell blocks apart, blended smoothly, plus an
    /// 18% per-block hash under key k+1. The output stays in [0, 1), and each plant layer uses its
    /// own k so the patches are independent.
    /// </summary>
    static float Noise(int wx, int wz, float cell, int k)
    {
        float fx = wx / cell, fz = wz / cell;
        int ix = (int)System.Math.Floor(fx), iz = (int)System.Math.Floor(fz);
        float tx = fx - ix, tz = fz - iz;
        // Smoothstep fade, so the blend has no visible creases at lattice lines.
        tx = tx * tx * (3f - 2f * tx);
        tz = tz * tz * (3f - 2f * tz);
        float a = Hash(ix, iz, k), b = Hash(ix + 1, iz, k), c = Hash(ix, iz + 1, k), d = Hash(ix + 1, iz + 1, k);
        float macro = GameMath.Lerp(GameMath.Lerp(a, b, tx), GameMath.Lerp(c, d, tx), tz);
        return 0.82f * macro + 0.18f * Hash(wx, wz, k + 1);
    }

    /// <summary>
    /// Smoothstep from a to b: 0 at or below a, 1 at or above b. Example: Smooth(0.12, 0.25, 0.185)
    /// gives t 0.5 and returns 0.5.
    /// </summary>
    static float Smooth(float a, float b, float v)
    {
        float t = System.Math.Clamp((v - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    // Значение карты региона в центре чанка.
    int SampleInt(IntDataMap2D map, int cx, int cz)
    {
        // Samples the region map at the chunk centre. Example: with 16 chunks per region and
        // InnerSize 32, scale is 2, so chunk offset 3 reads map cell 7.
        int rx = cx % regionChunks, rz = cz % regionChunks;
        float scale = (float)map.InnerSize / regionChunks;
        return map.GetUnpaddedInt((int)((rx + 0.5f) * scale), (int)((rz + 0.5f) * scale));
    }

    // Можно ли сажать: точка — земля, над ней свободно (для высоких — два блока).
    bool Spot(IBlockAccessor acc, int wx, int y, int wz, bool tall)
    {
        Block block = acc.GetBlock(pos.Set(wx, y, wz));
        // Only soil can carry these plants; stone, sand and null blocks are refused.
        if (block == null || block.BlockMaterial != EnumBlockMaterial.Soil)
        {
            return false;
        }
        // Дозалив: только на естественной земле.
        if (oldMode && !GenMark.NaturalGround(block))
        {
            return false;
        }
        if (!Free(acc, up.Set(wx, y + 1, wz)))
        {
            return false;
        }
        return !tall || Free(acc, up.Set(wx, y + 2, wz));
    }

    static bool Free(IBlockAccessor acc, BlockPos p)
    {
        Block b = acc.GetBlock(p);
        // Air counts as free; any other block must be replaceable to at least 5000 and not snow.
        // Liquid in the fluid layer also blocks the spot.
        if (b == null || (b.Id != 0 && (b.Replaceable < 5000 || b.BlockMaterial == EnumBlockMaterial.Snow)))
        {
            return false;
        }
        return !acc.GetBlock(p, BlockLayersAccess.Fluid).IsLiquid();
    }

    // Берег — вода в пределах 1–2 блоков по сторонам света, только внутри чанка.
    bool Shore(int x, int z, int x0, int z0, int y)
    {
        // Checks the four horizontal directions at distances 1 and 2, at the same height and one
        // block lower, for water.
        for (int h = 0; h < 4; h++)
        {
            BlockFacing f = BlockFacing.HORIZONTALS[h];
            for (int d = 1; d <= 2; d++)
            {
                int nx = x + f.Normali.X * d, nz = z + f.Normali.Z * d;
                if (nx < 0 || nx > 31 || nz < 0 || nz > 31)
                {
                    // Columns in the next chunk are never read, so shore detection stops at chunk
                    // edges.
                    break;
                }
                for (int dy = 0; dy >= -1; dy--)
                {
                    Block fluid = ba.GetBlock(pos.Set(x0 + nx, y + dy, z0 + nz), BlockLayersAccess.Fluid);
                    if (fluid.IsLiquid() && fluid.LiquidCode == "water")
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Needs the three core grass ids; the other plants are checked separately where they are
    /// placed.
    /// </summary>
    public bool Ready => Config.On && sapi != null && dry[2] != 0 && reed[2] != 0 && lodged[2] != 0;

    void OnColumn(IChunkColumnGenerateRequest req)
    {
        // WildSwitch.ServerOff also stops generation for new chunks.
        if (wgba == null || !Ready || WildSwitch.ServerOff)
        {
            return;
        }
        IMapChunk map = req.Chunks[0].MapChunk;
        lock (gate)
        {
            ba = wgba;
            oldMode = false;
            wgba.BeginColumn();
            try
            {
                Decorate(map, req.ChunkX, req.ChunkZ);
            }
            finally
            {
                // Cleared even if Decorate throws, so no accessor outlives the pass.
                ba = null!;
            }
        }
        // Marked after the lock is released; a chunk is marked even when Decorate returned early.
        GenMark.Set(map, GenMark.Under);
    }

    // Дозалив: те же заросли по уже готовой колонке.
    public void DecorateOld(IMapChunk mc, int cx, int cz)
    {
        if (!Ready)
        {
            return;
        }
        lock (gate)
        {
            ba = sapi.World.BlockAccessor;
            oldMode = true;
            try
            {
                Decorate(mc, cx, cz);
            }
            finally
            {
                ba = null!;
                oldMode = false;
            }
        }
        GenMark.Set(mc, GenMark.Under);
    }

    void Decorate(IMapChunk mc, int cx, int cz)
    {
        IMapRegion reg = mc.MapRegion;
        if (reg?.ForestMap == null || reg.ClimateMap == null)
        {
            return;
        }
        // The low 8 bits of the forest map give the forest density, scaled to 0..1.
        float forest = (SampleInt(reg.ForestMap, cx, cz) & 255) / 255f;
        ushort[] hmap = mc.WorldGenTerrainHeightMap;
        ushort[] rmap = mc.RainHeightMap;
        if (hmap == null || (oldMode && rmap == null))
        {
            return;
        }
        int packed = SampleInt(reg.ClimateMap, cx, cz);
        // The terrain height at the chunk centre, index 16·32+16, stands in as the height for the
        // climate correction of the whole chunk.
        ushort surface = hmap[16 * GlobalConstants.ChunkSize + 16];
        // The packed climate holds temperature in bits 16–23 and rain in bits 8–15.
        float temp = Climate.GetScaledAdjustedTemperatureFloat((packed >> 16) & 0xFF, surface - seaLevel);
        float rain = Climate.GetRainFall((packed >> 8) & 0xFF, surface) / 255f;
        // Too cold or too hot skips the whole chunk, water plants included.
        if (temp < 2f || temp > 32f)
        {
            return;
        }

        UndergrowthConfig cfg = Config;

        // Dry grass needs moderate rain and little forest. Example: rain 0.525 sits midway in
        // 0.45–0.6, so the wet factor halves cfg.Dry.
        float dryChance = cfg.Dry * Smooth(0.12f, 0.25f, rain) * (1f - Smooth(0.45f, 0.6f, rain)) * (1f - Smooth(0.5f, 0.8f, forest));
        float lodgedChance = cfg.Lodged * Smooth(0.5f, 0.7f, rain) * (1f - Smooth(0.4f, 0.7f, forest));
        float reedChance = cfg.Reed * Smooth(0.25f, 0.45f, rain);

        driftPlaced = 0;
        // The per-column scum arrays are per chunk and must start empty, or the last chunk's marks
        // would leak into TinaPass.
        System.Array.Clear(tinaK);
        System.Array.Clear(openWater);
        rnd.SetWorldSeed(seed);
        rnd.InitPositionSeed(cx, cz);
        int x0 = cx * GlobalConstants.ChunkSize, z0 = cz * GlobalConstants.ChunkSize;
        for (int z = 0; z < 32; z++)
        {
            for (int x = 0; x < 32; x++)
            {
                int wx = x0 + x, wz = z0 + z;
                // Index z·32+x assumes 32-block chunks, as do all the per-column arrays.
                int y = hmap[z * 32 + x];
                if (oldMode
                    && (!GenMark.NaturalGround(ba.GetBlock(wildPos.Set(wx, y, wz)))
                        || !GenMark.Wild(ba, wildPos, rmap, x0, z0, x, z, y)))
                {
                    continue;
                }

                // Water returns true for every column with liquid above ground, whether or not it
                // placed anything, so land plants never go there.
                if (Water(x, z, x0, z0, y, hmap, forest, temp, rain))
                {
                    continue;
                }
                if (y < seaLevel - 1)
                {
                    continue;
                }
                // Над землёй что-то выше двух блоков (полог) — здесь только страусник.
                if (rmap != null && rmap[z * 32 + x] > y + 2)
                {
                    Fern(wx, wz, y, forest, rain);
                    continue;
                }
                // One roll serves all land checks, so the order tall, reed, dry, lodged decides
                // which plant wins when several thresholds pass.
                float roll = rnd.NextFloat();
                if (Tall(x, z, x0, z0, wx, wz, y, forest, temp, rain, roll))
                {
                    continue;
                }
                if (reedChance > 0f)
                {
                    float nReed = Noise(wx, wz, 11f, 401);
                    float chance = Smooth(0.6f, 0.72f, nReed) * 0.75f * reedChance;
                    // Reeds need nearby water and two free blocks above the soil.
                    if (roll < chance && Shore(x, z, x0, z0, y) && Spot(ba, wx, y, wz, true))
                    {
                        ba.SetBlock(reed[Size(nReed, 0.6f, 0.75f)], up.Set(wx, y + 1, wz));
                        continue;
                    }
                }
                if (dryChance > 0f)
                {
                    float n = Noise(wx, wz, 14f, 101);
                    float chance = Smooth(0.72f, 0.82f, n) * 0.5f * dryChance;
                    if (roll < chance && Spot(ba, wx, y, wz, true))
                    {
                        ba.SetBlock(dry[Size(n, 0.72f, 0.86f)], up.Set(wx, y + 1, wz));
                        continue;
                    }
                }
                if (lodgedChance > 0f)
                {
                    float n = Noise(wx, wz, 9f, 211);
                    float chance = Smooth(0.7f, 0.8f, n) * 0.6f * lodgedChance;
                    // Lodged grass needs only one free block, unlike the others.
                    if (roll < chance && Spot(ba, wx, y, wz, false))
                    {
                        ba.SetBlock(lodged[Size(n, 0.7f, 0.84f)], up.Set(wx, y + 1, wz));
                    }
                }
            }
        }
        // Runs after the full scan, because edge matching needs every column's scum kind in this
        // chunk.
        TinaPass(x0, z0);
    }

    // Ряска по колонкам: 0 — нет, 1 — тина, 2 — ряска.
    readonly sbyte[] tinaK = new sbyte[1024];
    readonly short[] tinaY = new short[1024];         // высота, на которую ставится ряска
    readonly bool[] openWater = new bool[1024];     // колонка с открытой водой

    static int TinaKind(int wx, int wz, float bonus)
    {
        // Scum takes priority; duckweed is tried only where the scum noise plus bonus stays at or
        // below 0.66.
        if (Noise(wx, wz, 7f, 811) + bonus > 0.66f)
        {
            return 1;
        }
        return Noise(wx, wz, 5f, 813) > 0.7f ? 2 : 0;
    }

    int[,] tinaIds = null!;

    /// <summary>
    /// Built once and cached. Row 0 is unused; column m packs the edge mask in its low 4 bits and
    /// the corner mask in its high 4 bits. Example: m 19 resolves "tina-scum-e3c1".
    /// </summary>
    void ResolveTina()
    {
        if (tinaIds != null)
        {
            return;
        }
        int[,] ids = new int[3, 256];
        string[] var = { "", "scum", "duck" };
        for (int k = 1; k <= 2; k++)
        {
            for (int m = 0; m < 256; m++)
            {
                ids[k, m] = Id("talledex:tina-" + var[k] + "-e" + (m & 15) + "c" + (m >> 4));
            }
        }
        tinaIds = ids;
    }

    void TinaPass(int x0, int z0)
    {
        ResolveTina();
        for (int z = 0; z < 32; z++)
        {
            for (int x = 0; x < 32; x++)
            {
                int i = z * 32 + x;
                int k = tinaK[i];
                if (k == 0)
                {
                    continue;
                }
                int nb = 0;
                // Edge bits: 1 north (z−1), 2 east, 4 south, 8 west.
                if (Own(x, z - 1, x0, z0, k))
                {
                    nb |= 1;        // n
                }
                if (Own(x + 1, z, x0, z0, k))
                {
                    nb |= 2;        // e
                }
                if (Own(x, z + 1, x0, z0, k))
                {
                    nb |= 4;        // s
                }
                if (Own(x - 1, z, x0, z0, k))
                {
                    nb |= 8;        // w
                }
                // A corner bit is set only when both adjacent edges connect but the diagonal does
                // not. Example: north and east connected with an open northeast diagonal gives
                // 1+2+16 = 19.
                if ((nb & 3) == 3 && !Own(x + 1, z - 1, x0, z0, k))
                {
                    nb |= 16;
                }
                if ((nb & 6) == 6 && !Own(x + 1, z + 1, x0, z0, k))
                {
                    nb |= 32;
                }
                if ((nb & 12) == 12 && !Own(x - 1, z + 1, x0, z0, k))
                {
                    nb |= 64;
                }
                if ((nb & 9) == 9 && !Own(x - 1, z - 1, x0, z0, k))
                {
                    nb |= 128;
                }
                int id = tinaIds[k, nb];
                // Variants without a block resolve to 0 and are skipped.
                if (id != 0)
                {
                    ba.SetBlock(id, up.Set(x0 + x, tinaY[i], z0 + z));
                }
            }
        }
    }

    // Сосед той же ряски или не открытая вода; за краем чанка — оценка по шуму.
    bool Own(int x, int z, int x0, int z0, int k)
    {
        if (x < 0 || x > 31 || z < 0 || z > 31)
        {
            // Beyond the chunk the kind is guessed from noise with zero bonus, so shore and depth
            // bonuses and open-water state are ignored there.
            return TinaKind(x0 + x, z0 + z, 0) == k;
        }
        int j = z * 32 + x;
        // A neighbour that is not open water (land, or a column taken by a plant) counts as
        // connected, just like matching scum.
        return tinaK[j] == k || !openWater[j];
    }

    /// <summary>
    /// Tall herbs need three free blocks above the soil.
    /// </summary>
    bool TallSpot(int wx, int y, int wz) => Spot(ba, wx, y, wz, true) && Free(ba, up.Set(wx, y + 3, wz));

    // Высокие травы: иван-чай на открытых местах, дудник у берега или пятнами во влажном.
    bool Tall(int x, int z, int x0, int z0, int wx, int wz, int y, float forest, float temp, float rain, float r)
    {
        // Config.Tall scales every tall-herb chance; 0 or less turns tall herbs and ferns off.
        float d = Config.Tall;
        if (d <= 0f || fireweed[2] == 0)
        {
            return false;
        }
        if (temp > -2f && temp < 24f && rain > 0.3f && forest > 0.12f && forest < 0.8f)
        {
            // Иван-чай пятнами.
            float nf = Noise(wx, wz, 10f, 701);
            // Fireweed needs mixed forest between 0.12 and 0.8 and rain above 0.3.
            if (r < Smooth(0.74f, 0.84f, nf) * 0.55f * d && TallSpot(wx, y, wz))
            {
                ba.SetBlock(fireweed[Size(nf, 0.74f, 0.88f)], up.Set(wx, y + 1, wz));
                return true;
            }
        }
        if (temp > 2f && temp < 26f && rain > 0.5f)
        {
            float na = Noise(wx, wz, 9f, 711);
            // Angelica grows near water, or away from it where its noise exceeds 0.8.
            if ((Shore(x, z, x0, z0, y) || na > 0.8f) && r < Smooth(0.68f, 0.8f, na) * 0.5f * d && TallSpot(wx, y, wz))
            {
                ba.SetBlock(angelica[Size(na, 0.68f, 0.84f)], up.Set(wx, y + 1, wz));
                return true;
            }
        }
        return false;
    }

    // Страусник: редко, под пологом влажного леса.
    void Fern(int wx, int wz, int y, float forest, float rain)
    {
        float d = Config.Tall;
        if (d <= 0f || ostrich[2] == 0 || rain < 0.5f || forest < 0.35f)
        {
            return;
        }
        float n = Noise(wx, wz, 8f, 721);
        // Draws its own roll, separate from the shared roll used by the other land plants.
        if (rnd.NextFloat() < Smooth(0.7f, 0.8f, n) * 0.5f * d && TallSpot(wx, y, wz))
        {
            ba.SetBlock(ostrich[Size(n, 0.7f, 0.84f)], up.Set(wx, y + 1, wz));
        }
    }

    // ===================== вода =====================

    bool Water(int x, int z, int x0, int z0, int y, ushort[] terrain, float forest, float temp, float rain)
    {
        int wx = x0 + x, wz = z0 + z;
        // Reads the fluid layer one block above the terrain height.
        Block top = ba.GetBlock(pos.Set(wx, y + 1, wz), BlockLayersAccess.Fluid);
        if (!top.IsLiquid())
        {
            return false;
        }
        // Set before any early return, so TinaPass sees every liquid column as open water.
        openWater[z * 32 + x] = true;
        // Still returns true, so a water column gets no land plants even when water plants are
        // off.
        if (Config.Water <= 0f || scumFull == 0 || temp < 3f || temp > 32f || rain < 0.3f)
        {
            return true;
        }
        string code = top.Code?.Path ?? "";
        if (!code.StartsWith("water-still", System.StringComparison.Ordinal))    // только стоячая вода
        {
            return true;
        }
        // Верхний блок колонки и глубина.
        int waterTop = y + 1, depth = 1;
        // Counts liquid blocks upward, up to 8; waterTop ends on the top liquid block.
        while (depth < 8 && ba.GetBlock(pos.Set(wx, waterTop + 1, wz), BlockLayersAccess.Fluid).IsLiquid())
        {
            waterTop++;
            depth++;
        }
        // Nothing is placed unless the block above the water surface is air with no fluid.
        bool airAbove = ba.GetBlock(up.Set(wx, waterTop + 1, wz)).Id == 0 &&
            !ba.GetBlock(up, BlockLayersAccess.Fluid).IsLiquid();
        if (!airAbove)
        {
            return true;                     // над водой занято — ничего не ставим
        }
        // Берег: суша в пределах двух блоков по сторонам света, не ниже поверхности воды.
        bool shore = false;
        for (int h = 0; h < 4 && !shore; h++)
        {
            BlockFacing f = BlockFacing.HORIZONTALS[h];
            for (int d = 1; d <= 2; d++)
            {
                int nx = x + f.Normali.X * d, nz = z + f.Normali.Z * d;
                if (nx < 0 || nx > 31 || nz < 0 || nz > 31)
                {
                    break;          // за краем чанка — без берега
                }
                // A neighbour counts as shore when its terrain reaches the water surface height.
                if (terrain[nz * 32 + nx] >= waterTop)
                {
                    shore = true;
                    break;
                }
            }
        }
        // У мелкого берега — осока и стрелолист.
        float water = Config.Water;
        float roll = rnd.NextFloat();
        if (shore && depth <= 2)
        {
            float nb = Noise(wx, wz, 8f, 801);
            if (roll < Smooth(0.5f, 0.64f, nb) * 0.85f * water)
            {
                bool sedge = Noise(wx, wz, 20f, 803) < 0.5f;
                // Depth 1 uses variant 1 and depth 2 uses variant 2; a coarse noise picks sedge or
                // arrowhead.
                int id = depth <= 1 ? (sedge ? sedge1 : arrow1) : (sedge ? sedge2 : arrow2);
                if (id != 0)
                {
                    ba.SetBlock(id, up.Set(wx, waterTop + 1, wz));
                    // Marks the column as occupied, so neighbouring scum treats it as connected.
                    openWater[z * 32 + x] = false;
                    return true;
                }
            }
        }
        // Редкая коряга (одна на чанк) и плавающие ветки.
        if (driftPlaced == 0 && depth >= 1 && depth <= 3 && roll < 0.003f * (0.5f + forest) * water && driftwood != 0)
        {
            ba.SetBlock(driftwood, up.Set(wx, waterTop + 1, wz));
            driftPlaced++;
            openWater[z * 32 + x] = false;
            return true;
        }
        // Sticks use the top end of the same roll, so they never overlap the driftwood range. They
        // leave openWater set.
        if (roll > 1f - 0.005f * (0.5f + forest) * water && sticks != 0)
        {
            ba.SetBlock(sticks, up.Set(wx, waterTop + 1, wz));
            return true;
        }
        if (water <= 0f)
        {
            return true;
        }
        // Bonus is +0.04 on a shore, +0.02 when shallow and −0.03 when deeper. Example: a shallow
        // shore column adds 0.06, so scum appears once its noise exceeds 0.60.
        int kind = TinaKind(wx, wz, (shore ? 0.04f : 0f) + (depth <= 2 ? 0.02f : -0.03f));
        if (kind != 0)
        {
            tinaK[z * 32 + x] = (sbyte)kind;
            // Stores the height one block above the water surface, where TinaPass places the
            // block.
            tinaY[z * 32 + x] = (short)(waterTop + 1);
        }
        return true;
    }

    // Образцы впереди рядами через три блока: сухая трава, тростник, полёглая трава, иван-чай, дудник, страусник
    // (x−2..x+2) — проверка на глаз.
    string Test(IServerPlayer plr)
    {
        if (dry[2] == 0 || reed[2] == 0 || lodged[2] == 0)
        {
            return "заросли не готовы: блоки не найдены (см. лог)";
        }
        IBlockAccessor acc = sapi.World.BlockAccessor;
        BlockPos p0 = plr.Entity.Pos.AsBlockPos;
        int made = 0;
        // Uses the large size of each plant; a missing id skips its row.
        int[] ids = { dry[2], reed[2], lodged[2], fireweed[2], angelica[2], ostrich[2] };
        // Spot and up are the decoration passes' scratch, so the rows are planted under their gate.
        lock (gate)
        for (int row = 0; row < ids.Length; row++)
        {
            for (int side = -2; side <= 2; side++)
            {
                for (int dz = 0; dz <= 1; dz++)
                {
                    int wx = p0.X + side, wz = p0.Z + 3 + row * 3 + dz;
                    // Scans from three blocks above the player to four below for the first usable
                    // soil.
                    for (int y = p0.Y + 3; y > p0.Y - 5; y--)
                    {
                        // Row 2, lodged grass, needs only one free block; the other rows need two.
                        if (ids[row] != 0 && Spot(acc, wx, y, wz, row != 2))
                        {
                            acc.SetBlock(ids[row], up.Set(wx, y + 1, wz));
                            // The live accessor is used here, so each change is marked dirty for
                            // clients to see.
                            acc.MarkBlockDirty(up);
                            made++;
                            break;
                        }
                    }
                }
            }
        }
        return $"посажено {made}: впереди по рядам — сухая трава, тростник, полёглая трава, иван-чай, дудник, страусник";
    }
}
