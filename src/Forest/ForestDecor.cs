/*
 * Decorates forested chunk columns with trunk moss, ground moss carpets, fallen logs, stumps and
 * snags, during the world generation vegetation pass or, through DecorateOld, on existing
 * live-world columns. Both entry points take the gate lock and point the shared accessor ba at the
 * generator buffer or the live world. They then run Decorate, which samples forest density and
 * climate once per chunk and derives moss kind weights from them. Init must resolve every required
 * block first, or decoration stays off. The scratch positions, random generator and per-chunk
 * lists are reused between calls, so all use of them stays inside the lock.
 */
using System;
using System.Collections.Generic;
using TalleDex.Backfill;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TalleDex.Forest
{
    /// <summary>
    /// Лес: мох на стволах и на земле, бурелом, пни и сухостой.
    /// Вид мха выбирается по температуре и влажности.
    /// </summary>
    public class ForestDecor : ModSystem
    {
        /// <summary>
        /// Static so other classes read the same settings; StartServerSide replaces it with the
        /// values loaded from the config file.
        /// </summary>
        public static ForestConfig Config = new ForestConfig();

        /// <summary>
        /// The constants below are indexes into this array, into the first dimension of moss and
        /// into the weight arrays that Pick receives, so their order must stay in step.
        /// </summary>
        private static readonly string[] MossKinds = MossKit.Kinds;
        private const int Emerald = 0;
        private const int Velvet = 1;
        private const int Cushion = 2;
        private const int Haircap = 3;
        private const int Sphagnum = 4;
        private const int Golden = 5;
        private const int Feather = 6;
        private const int Shaggy = 7;
        private const int Broom = 8;
        private const int Lace = 9;
        private const int KindCount = 10;
        /// <summary>
        /// Woods that have fallen-log blocks; WoodOf reduces every trunk wood to one of these, so
        /// the deadfall key lookup always finds an entry.
        /// </summary>
        private static readonly string[] Woods = { "oak", "birch", "pine", "maple" };
        /// <summary>
        /// Index w here is the first index into stumps; a wood outside this list falls back to
        /// index 0 in PlaceStump.
        /// </summary>
        private static readonly string[] StumpWoods = { "oak", "birch", "pine", "maple",
            "larch", "walnut", "acacia", "baldcypress", "kapok", "ebony", "purpleheart", "redwood" };
        private static readonly string[] StumpKinds = { "roots", "fungus", "mosscap", "broken" };
        /// <summary>
        /// Eight neighbour steps starting at +X; even indexes are the four axis-aligned ones, and
        /// PlaceDeadfall only draws even indexes.
        /// </summary>
        internal static readonly int[] DirX = { 1, 1, 0, -1, -1, -1, 0, 1 };
        internal static readonly int[] DirZ = { 0, -1, -1, -1, 0, 1, 1, 1 };

        private ICoreServerAPI sapi;
        /// <summary>
        /// Filled by the GetWorldgenBlockAccessor callback; OnColumn does nothing while it is still
        /// null.
        /// </summary>
        private IWorldGenBlockAccessor wgba;

        /// <summary>
        /// Тот, через который пишем сейчас: накопитель генератора либо
        /// живой мир. Выбирается под замком.
        /// </summary>
        private IBlockAccessor ba;
        /// <summary>
        /// True while decorating live-world columns, which makes OldOk check every placement.
        /// </summary>
        private bool oldMode;
        /// <summary>
        /// Rain height map and world origin of the column being decorated, read by OldOk; they are
        /// only valid inside Decorate.
        /// </summary>
        private ushort[] curRainH;
        private int curX0, curZ0;
        /// <summary>
        /// Chunks per region side, used by SampleInt to find the chunk's local cell in region maps.
        /// </summary>
        private int regionChunks;
        private int seaLevel;
        /// <summary>
        /// Per-world seed for rnd; with the per-chunk position seed, the same world seed gives each
        /// column the same rolls.
        /// </summary>
        private long seed;

        /// <summary>
        /// Serializes OnColumn and DecorateOld, because ba, oldMode, the cur fields and all scratch
        /// objects are shared.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Separate from pos and npos so that OldOk can run mid-placement without moving the
        /// caller's positions.
        /// </summary>
        private readonly BlockPos wildPos = new BlockPos(0);

        // [вид, образец] и [вид, бревно]
        private readonly Block[,] moss = new Block[KindCount, 2];
        /// <summary>
        /// Block ids keyed "wood-part-axis"; an id of 0 marks a missing block and keeps ready
        /// false.
        /// </summary>
        private readonly Dictionary<string, int> deadfall = new Dictionary<string, int>();
        /// <summary>
        /// Stump ids by [StumpWoods index, StumpKinds index]; 0 where the block is missing, which
        /// PlaceStump treats as "use the plain rotten stump".
        /// </summary>
        private readonly int[,] stumps = new int[StumpWoods.Length, StumpKinds.Length];
        /// <summary>
        /// Vote counts per exact trunk wood, used to pick the stump wood; woodVotes holds the
        /// reduced Woods names for fallen logs.
        /// </summary>
        private readonly Dictionary<string, int> exactVotes = new Dictionary<string, int>();
        /// <summary>
        /// Missing snag trunk or top blocks count as one miss in Init; missing branch ids are not
        /// counted.
        /// </summary>
        private int snagTrunk, snagTop;
        private readonly int[] snagBranch = new int[4];
        private int stump;
        private Block lichen;
        private bool ready;

        /// <summary>
        /// One entry per column of the 32×32 chunk at dz * 32 + dx; -1 means no carpet, otherwise
        /// the moss kind.
        /// </summary>
        private readonly int[] carpetKind = new int[1024];
        /// <summary>
        /// Packed trunk base positions: dx in bits 0–4, dz in bits 5–9, trunk y from bit 10.
        /// </summary>
        private readonly List<int> trunks = new List<int>();
        /// <summary>
        /// Reused scratch positions; TryDecor overwrites npos, so callers must not keep a value in
        /// npos across a TryDecor call.
        /// </summary>
        private readonly BlockPos pos = new BlockPos(0, 0, 0, 0);
        private readonly BlockPos npos = new BlockPos(0, 0, 0, 0);
        private readonly LCGRandom rnd = new LCGRandom();
        private readonly Dictionary<string, int> woodVotes = new Dictionary<string, int>();

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;
        public override double ExecuteOrder() => 0.6;

        /// <summary>Ось бревна по направлению укладки.</summary>
        internal static string AxisOf(int dx, int dz, out int fx, out int fz)
        {
            // Horizontal runs along X get "we" with forward +X; any other direction gets "ns" with
            // forward -Z.
            if (dz == 0) { fx = 1; fz = 0; return "we"; }
            fx = 0; fz = -1; return "ns";
        }

        internal static string PartOf(int i, int len, int dx, int dz, int fx, int fz)
        {
            // The end block lying furthest along the forward direction is "east" and the other end
            // is "west". Example: dx = -1 on the "we" axis gives fwd false, so block 0, the
            // eastmost, is "east".
            bool fwd = dx * fx + dz * fz > 0;
            if (i == 0) return fwd ? "west" : "east";
            if (i == len - 1) return fwd ? "east" : "west";
            return "mid";
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            Config = ModConfigFile.Load<ForestConfig>(api, "talledex-forest.json");
            // Migration replaces a value only while it still equals an older default, compared
            // with a small tolerance for float storage, so values a user changed are kept.
            if (Config.Version < 1)
            {
                if (Math.Abs(Config.Deadfall - 2.5f) < 0.0001f) Config.Deadfall = 0.7f;
                if (Math.Abs(Config.Snags - 0.55f) < 0.0001f) Config.Snags = 0.2f;
                Config.Version = 1;
            }
            // A file older than version 1 passes both steps in turn, so every older file ends at
            // version 2 and is saved once.
            if (Config.Version < 2 && !ModConfigFile.Unread.Contains("talledex-forest.json"))
            {
                if (Math.Abs(Config.Snags - 0.2f) < 0.0001f) Config.Snags = 0.03f;
                Config.Version = 2;
                ModConfigFile.Save(api, Config, "talledex-forest.json");
            }
            // When the feature is off, no world generation hooks or command are registered, so
            // OnColumn never runs.
            if (!Config.On) return;
            api.Event.InitWorldGenerator(Init, "standard");
            api.Event.GetWorldgenBlockAccessor(p => wgba = p.GetBlockAccessor(false));
            api.Event.ChunkColumnGeneration(OnColumn, EnumWorldGenPass.Vegetation, "standard");
            api.ChatCommands.Create("lhmoss").WithDescription(
                "Мох (talledex): что лежит на блоке под прицелом, какой ковёр/переход "
                + "нужен по соседям, сколько сработал рост")
                .RequiresPrivilege(Privilege.chat).RequiresPlayer()
                .HandleWith(a => TextCommandResult.Success(MossInfo(a.Caller.Player as IServerPlayer)));
        }

        /// <summary>
        /// /lhmoss: на блоке под прицелом — что лежит, и какой ковёр или
        /// переход нужен по соседям.
        /// </summary>
        private string MossInfo(IServerPlayer plr)
        {
            // Uses its own live-world accessor because the field ba is only set while the lock is
            // held.
            BlockSelection bs = plr?.CurrentBlockSelection;
            if (bs == null) return "смотрите на блок (землю с мхом)";
            IBlockAccessor ba = sapi.World.BlockAccessor;
            BlockPos p = bs.Position;
            MossKit.Resolve(sapi.World);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(p.X + "," + p.Y + "," + p.Z + ": " + ba.GetBlock(p).Code);
            var decors = ba.GetSubDecors(p);
            if (decors != null)
                foreach (var kv in decors) sb.Append("\n  наклейка [" + (kv.Key >> 24) + "]: " + kv.Value?.Code);
            // With a carpet present, it reports its form next to the mask its neighbours would
            // call for; otherwise it reports which transition the neighbours call for and whether
            // the ground accepts one.
            Block carpet = MossKit.TopCarpet(ba, p);
            if (carpet != null)
            {
                sb.Append("\n  ковёр: " + carpet.Variant?["form"]
                    + ", по соседям нужен e" + MossKit.MaskAt(ba, p));
            }
            else
            {
                int want = MossKit.SpillWanted(ba, p, out int kind);
                sb.Append("\n  ковра нет; переход по соседям: "
                    + (want == 0 ? "не нужен" : (want >= 16 ? "x" : "s") + want) + ", земля годится: "
                    + MossKit.SpillGround(ba, p));
            }
            // These counters come from ForestGrowth and cover the time since the server started.
            sb.Append("\n  рост с запуска: смотрел " + ForestGrowth.Looks + ", мох "
                + ForestGrowth.Grown + ", освежил " + ForestGrowth.Remasked
                + ", переходы " + ForestGrowth.Spilled + ", снял висящий " + ForestGrowth.Cleaned);
            return sb.ToString();
        }

        private Block Get(string code)
            => sapi.World.GetBlock(new AssetLocation(code));
        /// <summary>
        /// Returns 0 for a missing block, which Init counts as a miss and PlaceStump treats as
        /// absent.
        /// </summary>
        private int Id(string code) => Get(code)?.BlockId ?? 0;

        private void Init()
        {
            // Region size in blocks divided by chunk size; for example 512 gives 16 chunks per
            // region side.
            regionChunks = sapi.WorldManager.RegionSize / 32;
            seaLevel = sapi.World.SeaLevel;
            // The XOR with a fixed constant gives this generator a seed derived from the world
            // seed but not equal to it.
            seed = sapi.World.Seed ^ 99673555L;

            int miss = 0;
            for (int k = 0; k < KindCount; k++)
            {
                for (int v = 0; v < 2; v++)
                {
                    // Loads both the "patch" and "e0" variant of every kind; only index 0 is
                    // placed by this class, but both must exist for ready.
                    moss[k, v] = Get("talledex:moss-" + MossKinds[k] + "-" + (v == 0 ? "patch" : "e0"));
                    if (moss[k, v] == null) miss++;
                }
            }
            // Builds every wood × part × axis combination, 24 in all, so any key PlaceDeadfall
            // forms has an entry.
            foreach (string w in Woods)
            {
                foreach (string part in new[] { "west", "mid", "east" })
                    foreach (string axis in new[] { "we", "ns" })
                    {
                        int id = Id($"talledex:deadfall-{w}-{part}-{axis}");
                        if (id == 0) miss++;
                        deadfall[$"{w}-{part}-{axis}"] = id;
                    }
            }
            snagTrunk = Id("talledex:snag-trunk-up");
            snagTop = Id("talledex:snag-top-up");
            string[] sides = { "north", "east", "south", "west" };
            for (int n = 0; n < 4; n++) snagBranch[n] = Id("talledex:snag-branch-" + sides[n]);
            // Stump ids, lichen and branch ids are not counted as misses; each use checks for 0 or
            // null instead.
            stump = Id("game:rottenlog-stump");
            for (int w = 0; w < StumpWoods.Length; w++)
                for (int k = 0; k < StumpKinds.Length; k++)
                    stumps[w, k] = Id($"talledex:stump-{StumpWoods[w]}-{StumpKinds[k]}");
            lichen = Get("game:attachingplant-lichen");
            if (snagTrunk == 0 || snagTop == 0) miss++;

            // Decoration runs only when all 20 moss blocks, all 24 fallen-log blocks and both snag
            // blocks were found.
            ready = miss == 0;
            if (!ready) sapi.Logger.Warning("[talledex] лес: {0} блоков не нашлось — украшение леса выключено", miss);
        }

        /// <summary>Готово: блоки найдены и лес включён в настройках.</summary>
        public bool Ready => ready && Config.On;

        private void OnColumn(IChunkColumnGenerateRequest req)
        {
            // Skips columns when Init failed, before the generator accessor exists, or while
            // WildSwitch.ServerOff is set.
            if (!ready || wgba == null || WildSwitch.ServerOff) return;
            IMapChunk mc = req.Chunks[0].MapChunk;
            lock (gate)
            {
                // Each column begins a fresh generator column on wgba before any read or write
                // through ba.
                ba = wgba;
                oldMode = false;
                wgba.BeginColumn();
                // The finally block clears ba and the rain map even when Decorate throws, so no
                // later call sees a stale accessor.
                try { Decorate(mc, req.ChunkX, req.ChunkZ); }
                finally { ba = null; curRainH = null; }
            }
            // The column is marked even when Decorate returned early for thin forest or hot
            // climate.
            GenMark.Set(mc, GenMark.Forest);
        }

        /// <summary>Тот же лес по уже готовой колонке живого мира.</summary>
        public void DecorateOld(IMapChunk mc, int cx, int cz)
        {
            // Ready also checks Config.On, since this entry can be called from outside regardless
            // of registration.
            if (!Ready) return;
            lock (gate)
            {
                // Writes go straight to the live world here, and oldMode makes OldOk filter every
                // placement.
                ba = sapi.World.BlockAccessor;
                oldMode = true;
                try { Decorate(mc, cx, cz); }
                finally { ba = null; oldMode = false; curRainH = null; }
            }
            GenMark.Set(mc, GenMark.Forest);
        }

        /// <summary>
        /// В живом мире пишем только на естественную землю в пределах
        /// колонки, которую не тронули.
        /// </summary>
        private bool OldOk(int x, int z, int y)
        {
            // During world generation every position is accepted; in the live world, positions
            // outside the chunk and ground that is not natural are refused, and GenMark.Wild
            // decides the rest.
            if (!oldMode) return true;
            if (x < 0 || x > 31 || z < 0 || z > 31) return false;
            if (!GenMark.NaturalGround(ba.GetBlock(wildPos.Set(curX0 + x, y, curZ0 + z)))) return false;
            return GenMark.Wild(ba, wildPos, curRainH, curX0, curZ0, x, z, y);
        }

        private void Decorate(IMapChunk mc, int cx, int cz)
        {
            IMapRegion reg = mc.MapRegion;
            // Without a forest or climate map there is nothing to sample, and the column is left
            // bare.
            if (reg?.ForestMap == null || reg.ClimateMap == null) return;

            // The forest map byte is scaled to 0..1; for example 191 gives about 0.75, below
            // MinForest nothing is placed.
            float forest = Sample(reg.ForestMap, cx, cz) / 255f;
            if (forest < Config.MinForest) return;

            ushort[] terrain = mc.WorldGenTerrainHeightMap;
            if (terrain == null || mc.RainHeightMap == null) return;
            int climate = SampleInt(reg.ClimateMap, cx, cz);
            // Climate is read once at the centre column's terrain height and used for the whole
            // chunk.
            int yMid = terrain[16 * 32 + 16];
            // Temperature comes from bits 16–23 of the climate value, adjusted for height above
            // sea level; rainfall comes from bits 8–15, scaled to 0..1.
            float temp = Vintagestory.API.Common.Climate.GetScaledAdjustedTemperatureFloat((climate >> 16) & 0xff, yMid - seaLevel);
            float rainfall = Vintagestory.API.Common.Climate.GetRainFall((climate >> 8) & 0xff, yMid) / 255f;
            if (temp > 30f) return;

            // Seeding with the world seed and chunk coordinates gives each column the same
            // sequence of rolls every time it is decorated.
            rnd.SetWorldSeed(seed);
            rnd.InitPositionSeed(cx, cz);

            int x0 = cx * 32, z0 = cz * 32;
            curRainH = mc.RainHeightMap; curX0 = x0; curZ0 = z0;
            // One weight per moss kind in the order of the kind constants.
            float[] kindWeights = MossWeights(temp, rainfall);

            // Стволы: сперва собираем позиции и голоса за породу, мох и
            // бурелом кладём после обхода.
            trunks.Clear();
            woodVotes.Clear();
            exactVotes.Clear();
            ushort[] rainH = mc.RainHeightMap;
            for (int dz = 0; dz < 32; dz++)
                for (int dx = 0; dx < 32; dx++)
                {
                    int y = terrain[dz * 32 + dx];
                    pos.Set(x0 + dx, y + 1, z0 + dz);
                    Block b = ba.GetBlock(pos);
                    if (b.BlockMaterial != EnumBlockMaterial.Wood || b.Code == null) continue;
                    if (!b.Code.Path.StartsWith("log-grown-", StringComparison.Ordinal)) continue;
                    // Example: dx = 3, dz = 2, trunk y = 70 packs to 3 | 64 | 71680 = 71747.
                    trunks.Add(dx | (dz << 5) | ((y + 1) << 10));
                    string wood = WoodOf(b.Code.Path);
                    woodVotes[wood] = woodVotes.TryGetValue(wood, out int wc) ? wc + 1 : 1;
                    string exactWood = ExactWood(b.Code.Path);
                    if (exactWood != null)
                        exactVotes[exactWood] = exactVotes.TryGetValue(exactWood, out int ec) ? ec + 1 : 1;
                }

            string logWood = "oak";
            int best = 0;
            // Strict greater-than keeps the first wood reached on ties; with no trunks the
            // fallen-log wood stays "oak".
            foreach (var kv in woodVotes) if (kv.Value > best) { best = kv.Value; logWood = kv.Value > 0 ? kv.Key : logWood; }
            string stumpWood = logWood;
            best = 0;
            // Only exact woods that have stump blocks can win; otherwise stumps use the reduced
            // fallen-log wood.
            foreach (var kv in exactVotes)
                if (kv.Value > best && Array.IndexOf(StumpWoods, kv.Key) >= 0) { best = kv.Value; stumpWood = kv.Key; }

            // Wetter chunks moss more trunks: at rainfall 0.5 the chance is 0.9 × TrunkMoss.
            float trunkMoss = Config.TrunkMoss * (0.6f + 0.6f * rainfall);
            foreach (int t in trunks)
            {
                if (rnd.NextFloat() > trunkMoss) continue;
                int dx = t & 31, dz = (t >> 5) & 31, y = t >> 10;
                // In the live world the ground under the trunk, at y - 1, must pass OldOk.
                if (oldMode && !OldOk(dx, dz, y - 1)) continue;
                // Every trunk in the same 4×4 block cell gets the same kind, with index 5
                // favoured.
                int kind = Pick(kindWeights, x0 + dx, z0 + dz, Golden);
                for (int i = 0; i < 3; i++)
                {
                    // Moss climbs up to three blocks; each higher block continues with chance 0.55
                    // and stops at the first non-wood block.
                    if (i > 0 && rnd.NextFloat() > 0.55f) break;
                    pos.Set(x0 + dx, y + i, z0 + dz);
                    if (i > 0 && ba.GetBlock(pos).BlockMaterial != EnumBlockMaterial.Wood) break;
                    for (int f = 0; f < 4; f++)
                    {
                        BlockFacing face = BlockFacing.HORIZONTALS[f];
                        // North faces moss most (0.85), south least (0.2), east and west 0.45,
                        // each 0.2 lower per block of height; at the third block the south chance
                        // is below zero.
                        float facing = face == BlockFacing.NORTH ? 0.85f : face == BlockFacing.SOUTH ? 0.2f : 0.45f;
                        if (rnd.NextFloat() <= facing - i * 0.2f) TryDecor(moss[kind, 0], pos, face);
                    }
                }
            }

            // ковёр моховой земли: по колонкам, с бахромой на обрыв вниз,
            // мхом по стене вверх и переходом у краёв ковра
            if (Config.GroundMoss > 0)
            {
                MossKit.Resolve(sapi.World);
                // Lower threshold means more carpet. Example: forest 1, GroundMoss 1, rainfall 0.5
                // gives 0.78 - 0.28 - 0.06 = 0.44.
                float floor = 0.78f - 0.28f * forest * Config.GroundMoss - 0.12f * rainfall;
                // Clears the previous chunk's carpet map before the first pass fills it.
                Array.Fill(carpetKind, -1);
                for (int dz = 0; dz < 32; dz++)
                    for (int dx = 0; dx < 32; dx++)
                    {
                        int y = terrain[dz * 32 + dx];
                        // Where the rain height is more than 3 above the terrain, noise at or
                        // above floor is enough; elsewhere it must reach floor + 0.12, 0.56 in the
                        // example above.
                        bool sheltered = rainH[dz * 32 + dx] > y + 3;
                        float n = Noise(x0 + dx, z0 + dz, 7f);
                        if (n < floor) continue;
                        if (!sheltered && n < floor + 0.12f) continue;
                        if (!OldOk(dx, dz, y)) continue;
                        pos.Set(x0 + dx, y, z0 + dz);
                        Block ground = ba.GetBlock(pos);
                        // Stone gets a single moss patch on its top face and no carpet map entry,
                        // so it takes no part in edges or transitions; soil and gravel get
                        // carpets.
                        bool rock = ground.BlockMaterial == EnumBlockMaterial.Stone;
                        if (ground.BlockMaterial != EnumBlockMaterial.Soil && !rock
                            && ground.BlockMaterial != EnumBlockMaterial.Gravel) continue;
                        npos.Set(pos.X, y + 1, pos.Z);
                        Block above = ba.GetBlock(npos);
                        // Snow, liquid or a block whose bottom face is solid above the ground
                        // leaves the column bare.
                        if (above.BlockMaterial == EnumBlockMaterial.Snow
                            || ba.GetBlock(npos, BlockLayersAccess.Fluid).IsLiquid()
                            || above.SideSolid[BlockFacing.DOWN.Index]) continue;
                        if (rock) TryDecor(moss[Pick(kindWeights, x0 + dx, z0 + dz, Golden), 0], pos, BlockFacing.UP);
                        else carpetKind[dz * 32 + dx] = Pick(kindWeights, x0 + dx, z0 + dz, Sphagnum);
                    }

                for (int dz = 0; dz < 32; dz++)
                    for (int dx = 0; dx < 32; dx++)
                    {
                        int kind = carpetKind[dz * 32 + dx];
                        if (kind < 0) continue;
                        int y = terrain[dz * 32 + dx];
                        // соседи с ковром на той же высоте: север, восток, юг, запад
                        int mask = 0;
                        // Neighbours count only inside this chunk and at exactly the same terrain
                        // height; bits 1, 2, 4 and 8 are north, east, south and west.
                        if (dz > 0 && carpetKind[(dz - 1) * 32 + dx] >= 0 && terrain[(dz - 1) * 32 + dx] == y) mask |= 1;
                        if (dx < 31 && carpetKind[dz * 32 + dx + 1] >= 0 && terrain[dz * 32 + dx + 1] == y) mask |= 2;
                        if (dz < 31 && carpetKind[(dz + 1) * 32 + dx] >= 0 && terrain[(dz + 1) * 32 + dx] == y) mask |= 4;
                        if (dx > 0 && carpetKind[dz * 32 + dx - 1] >= 0 && terrain[dz * 32 + dx - 1] == y) mask |= 8;
                        pos.Set(x0 + dx, y, z0 + dz);
                        // The carpet decor is set directly, without TryDecor's checks on the block
                        // above.
                        ba.SetDecor(MossKit.Carpet(kind, mask), pos, BlockFacing.UP);
                        // бахрома на обрыв вниз и мох по стене вверх
                        for (int d = 0; d < 4; d++)
                        {
                            BlockFacing face = BlockFacing.HORIZONTALS[d];
                            // Bit d in this loop and in the transition pass stands for
                            // HORIZONTALS[d].
                            int nx = dx + face.Normali.X, nz = dz + face.Normali.Z;
                            if (nx < 0 || nx > 31 || nz < 0 || nz > 31) continue;
                            int ty = terrain[nz * 32 + nx];
                            // A lower neighbour gets a fringe on this block's side; a higher
                            // neighbour whose block at y + 1 has a solid side facing back gets
                            // climbing moss on that side.
                            if (ty < y)
                                TryDecor(MossKit.Fringe(kind), pos, face);
                            else if (ty > y && MossKit.Climb(kind) != null)
                            {
                                npos.Set(x0 + nx, y + 1, z0 + nz);
                                Block wall = ba.GetBlock(npos);
                                if (wall.Id != 0 && wall.SideSolid[face.Opposite.Index])
                                    ba.SetDecor(MossKit.Climb(kind), npos, face.Opposite);
                            }
                        }
                    }

                // переход: колонки без ковра рядом с ковром той же высоты
                for (int dz = 0; dz < 32; dz++)
                    for (int dx = 0; dx < 32; dx++)
                    {
                        // Second pass: only columns without carpet are considered, and they take
                        // the kind of the first matching neighbour in HORIZONTALS order.
                        if (carpetKind[dz * 32 + dx] >= 0) continue;
                        int y = terrain[dz * 32 + dx];
                        int mask = 0, kind = -1;
                        for (int d = 0; d < 4; d++)
                        {
                            BlockFacing face = BlockFacing.HORIZONTALS[d];
                            int nx = dx + face.Normali.X, nz = dz + face.Normali.Z;
                            if (nx < 0 || nx > 31 || nz < 0 || nz > 31) continue;
                            int k = carpetKind[nz * 32 + nx];
                            if (k >= 0 && terrain[nz * 32 + nx] == y)
                            {
                                mask |= 1 << d;
                                if (kind < 0) kind = k;
                            }
                        }
                        // углы: только если обе стороны угла без ковра
                        for (int corner = 0; corner < 4; corner++)
                        {
                            // Corner bits 16, 32, 64 and 128 stand for the northeast, southeast,
                            // southwest and northwest diagonals; a corner counts only when neither
                            // adjacent side is set. Example: carpet only on the northeast diagonal
                            // gives mask 16.
                            int sides = corner == 0 ? 3 : corner == 1 ? 6 : corner == 2 ? 12 : 9;
                            if ((mask & sides) != 0) continue;
                            int nx = dx + (corner < 2 ? 1 : -1);
                            int nz = dz + (corner == 0 || corner == 3 ? -1 : 1);
                            if (nx < 0 || nx > 31 || nz < 0 || nz > 31) continue;
                            int k = carpetKind[nz * 32 + nx];
                            if (k >= 0 && terrain[nz * 32 + nx] == y)
                            {
                                mask |= 16 << corner;
                                if (kind < 0) kind = k;
                            }
                        }
                        // With no carpet neighbour at all, no transition is placed; MossKit
                        // decides whether a mask has a tail and whether the ground accepts it.
                        if (mask == 0) continue;
                        if (!OldOk(dx, dz, y)) continue;
                        pos.Set(x0 + dx, y, z0 + dz);
                        Block tail = MossKit.Spill(kind, mask);
                        if (tail != null && MossKit.SpillGround(ba, pos)) ba.SetDecor(tail, pos, BlockFacing.UP);
                    }
            }

            // Truncation makes small products zero. Example: forest 0.8, Deadfall 2 and a roll of
            // 0.5 give 0.8 × 2 × 1.0 = 1.6, so one attempt.
            int bursts = (int)(forest * Config.Deadfall * (0.5f + rnd.NextFloat()));
            for (int i = 0; i < bursts; i++) PlaceDeadfall(x0, z0, terrain, logWood, kindWeights);
            // Two independent stump attempts per chunk, with chances 0.35 and 0.15 scaled by
            // forest density.
            if (rnd.NextFloat() < forest * 0.35f) PlaceStump(x0, z0, terrain, stumpWood, rainfall);
            if (rnd.NextFloat() < forest * 0.15f) PlaceStump(x0, z0, terrain, stumpWood, rainfall);
            // The loop gives one try per whole unit plus one for the remainder. Example: s = 1.4
            // means one sure attempt, then one at 0.4; hot chunks at 22° and above are cut to 30%.
            for (float s = forest * Config.Snags * (temp < 22f ? 1f : 0.3f); s > 0; s--)
                if (rnd.NextFloat() < s) PlaceSnag(x0, z0, terrain, kindWeights);
        }

        /// <summary>
        /// Упавший ствол из 3–6 брёвен вдоль одной оси, на ровной твёрдой
        /// земле и в свободном месте.
        /// </summary>
        private void PlaceDeadfall(int x0, int z0, ushort[] terrain, string wood, float[] w)
        {
            // Only even direction indexes are drawn, so logs run along X or Z.
            int dir = rnd.NextInt(4) * 2;
            int dx = DirX[dir], dz = DirZ[dir];
            int len = 3 + rnd.NextInt(4);
            // Length is 3–6 and the start lies in 2..29; a cell that leaves 1..30 abandons the
            // log.
            int sx = 2 + rnd.NextInt(28), sz = 2 + rnd.NextInt(28);
            int y = terrain[sz * 32 + sx];

            for (int i = 0; i < len; i++)
            {
                int px = sx + dx * i, pz = sz + dz * i;
                // Any failed check on any cell abandons the whole log before anything is written,
                // so partial logs never appear.
                if (px < 1 || px > 30 || pz < 1 || pz > 30 || terrain[pz * 32 + px] != y) return;
                if (!OldOk(px, pz, y)) return;
                pos.Set(x0 + px, y, z0 + pz);
                Block under = ba.GetBlock(pos);
                // The ground must have a solid top face and not be ice, and the space above must
                // pass Free.
                if (!under.SideSolid[BlockFacing.UP.Index] || under.BlockMaterial == EnumBlockMaterial.Ice) return;
                pos.Y = y + 1;
                if (!Free(pos)) return;
            }

            string axis = AxisOf(dx, dz, out int fx, out int fz);
            for (int i = 0; i < len; i++)
            {
                int px = sx + dx * i, pz = sz + dz * i;
                string part = PartOf(i, len, dx, dz, fx, fz);
                pos.Set(x0 + px, y + 1, z0 + pz);
                // The key always exists, because wood is one of Woods and Init filled every part
                // and axis.
                ba.SetBlock(deadfall[$"{wood}-{part}-{axis}"], pos);
            }
        }

        /// <summary>
        /// Пень на почве. Порода — по стволам чанка; вид пня (корни, гриб,
        /// мох, сломанный) выбирается с учётом сырости.
        /// </summary>
        private void PlaceStump(int x0, int z0, ushort[] terrain, string wood, float rain)
        {
            // Stump position lies in 1..30 on soil with free space above.
            int sx = 1 + rnd.NextInt(30), sz = 1 + rnd.NextInt(30);
            int y = terrain[sz * 32 + sx];
            if (!OldOk(sx, sz, y)) return;
            pos.Set(x0 + sx, y, z0 + sz);
            if (ba.GetBlock(pos).BlockMaterial != EnumBlockMaterial.Soil) return;
            pos.Y = y + 1;
            if (!Free(pos)) return;

            // One stump in five is the plain rotten stump; an exact-wood stump whose id is 0 also
            // falls back to it.
            int stumpId = stump;
            if (rnd.NextFloat() > 0.2f)
            {
                int wi = System.Math.Max(0, Array.IndexOf(StumpWoods, wood));
                // wet rises from 0 at rainfall 0.3 to 1 at 0.8, shifting weight from broken and
                // fungus stumps to mossy and rooted ones. Example: rainfall 0.55 gives wet 0.5 and
                // weights 0.325, 0.25, 0.25, 0.25 out of 1.075.
                float wet = GameMath.Clamp((rain - 0.3f) / 0.5f, 0f, 1f);
                float r = rnd.NextFloat();
                float wRoots = 0.25f + 0.15f * wet, wFungus = 0.30f - 0.10f * wet;
                float wMoss = 0.10f + 0.30f * wet, wBroken = 0.35f - 0.20f * wet;
                float total = wRoots + wFungus + wMoss + wBroken;
                r *= total;
                int ki = r < wRoots ? 0 : r < wRoots + wFungus ? 1 : r < wRoots + wFungus + wMoss ? 2 : 3;
                if (stumps[wi, ki] != 0) stumpId = stumps[wi, ki];
            }
            if (stumpId != 0) ba.SetBlock(stumpId, pos);
        }

        /// <summary>
        /// Сухостой — голый вертикальный ствол 5–12 блоков с мхом внизу,
        /// лишайником выше и одной-тремя сухими ветвями вбок.
        /// </summary>
        private void PlaceSnag(int x0, int z0, ushort[] terrain, float[] w)
        {
            // Height is 5–12; the ground block must be soil, the first block above must pass Free,
            // and every block up to one above the top must be air.
            int sx = 2 + rnd.NextInt(28), sz = 2 + rnd.NextInt(28);
            int y = terrain[sz * 32 + sx];
            if (!OldOk(sx, sz, y)) return;
            pos.Set(x0 + sx, y, z0 + sz);
            if (ba.GetBlock(pos).BlockMaterial != EnumBlockMaterial.Soil) return;

            int h = 5 + rnd.NextInt(8);
            for (int i = 1; i <= h + 1; i++)
            {
                pos.Y = y + i;
                if (i == 1 ? !Free(pos) : ba.GetBlock(pos).Id != 0) return;
            }
            // The top block gets no moss or lichen because the loop breaks right after placing it.
            for (int i = 1; i <= h; i++)
            {
                pos.Y = y + i;
                ba.SetBlock(i == h ? snagTop : snagTrunk, pos);
                if (i == h) break;
                for (int f = 0; f < 4; f++)
                {
                    BlockFacing face = BlockFacing.HORIZONTALS[f];
                    // The two lowest trunk blocks get moss, north at 0.7 and other sides at 0.3,
                    // with kind index 1 favoured; higher blocks get lichen at 0.12 per side when
                    // lichen exists.
                    if (i <= 2 && rnd.NextFloat() < (face == BlockFacing.NORTH ? 0.7f : 0.3f))
                        TryDecor(moss[Pick(w, pos.X, pos.Z, Velvet), 0], pos, face);
                    else if (i > 2 && lichen != null && rnd.NextFloat() < 0.12f)
                        TryDecor(lichen, pos, face);
                }
            }

            int branches = 1 + rnd.NextInt(3);
            for (int b = 0; b < branches && h > 4; b++)
            {
                // Branch height is 3..h-1, so each branch sits beside a trunk block; branch id d
                // matches the side HORIZONTALS[d], and only air is replaced.
                int i = 3 + rnd.NextInt(h - 3);
                int d = rnd.NextInt(4);
                BlockFacing face = BlockFacing.HORIZONTALS[d];
                int x2 = sx + face.Normali.X, z2 = sz + face.Normali.Z;
                if (x2 < 0 || x2 > 31 || z2 < 0 || z2 > 31) continue;
                npos.Set(x0 + x2, y + i, z0 + z2);
                if (ba.GetBlock(npos).Id == 0) ba.SetBlock(snagBranch[d], npos);
            }
        }

        /// <summary>Точная порода ствола: всё между «log-grown-» и последним дефисом.</summary>
        private static string ExactWood(string path)
        {
            if (!path.StartsWith("log-grown-", StringComparison.Ordinal)) return null;
            // Skips the ten characters of "log-grown-". Example: "log-grown-birch-ud" leaves
            // "birch-ud" and returns "birch"; text with no inner dash gives null.
            string rest = path.Substring(10);
            int tag = rest.LastIndexOf('-');
            return tag > 0 ? rest.Substring(0, tag) : null;
        }

        /// <summary>Пусто или заменяемо (кроме снега), и не жидкость.</summary>
        private bool Free(BlockPos p)
        {
            // Accepts air, or a replaceable block of at least 5000 that is not snow, and in both
            // cases the fluid layer must not hold liquid.
            Block b = ba.GetBlock(p);
            if (b == null) return false;
            return (b.Id == 0 || (b.Replaceable >= 5000
                && b.BlockMaterial != EnumBlockMaterial.Snow))
                && !ba.GetBlock(p, BlockLayersAccess.Fluid).IsLiquid();
        }

        private void TryDecor(Block decor, BlockPos at, BlockFacing face)
        {
            if (decor == null) return;
            // Looks at the block the face points into; a solid side facing back or liquid there
            // stops the decor.
            npos.Set(at.X + face.Normali.X, at.Y + face.Normali.Y, at.Z + face.Normali.Z);
            Block neighbor = ba.GetBlock(npos);
            if (neighbor == null) return;
            if (neighbor.SideSolid[face.Opposite.Index]) return;
            if (ba.GetBlock(npos, BlockLayersAccess.Fluid).IsLiquid()) return;    // ковёр не за стену воды
            ba.SetDecor(decor, at, face);
        }

        private static string WoodOf(string path)
        {
            // путь: log-grown-<порода>-..., порода сводится к одной из Woods
            string rest = path.Length > 10 ? path.Substring(10) : "";
            // Takes the text up to the first dash and maps it by substring. Example:
            // "log-grown-baldcypress-ud" gives "baldcypress", which contains "cypress" and returns
            // "pine"; unknown woods give "oak".
            int i = rest.IndexOf('-');
            if (i > 0) rest = rest.Substring(0, i);
            if (rest.Contains("birch")) return "birch";
            if (rest.Contains("maple")) return "maple";
            if (rest.Contains("pine") || rest == "larch" || rest == "spruce" || rest == "fir"
                || rest.Contains("redwood") || rest.Contains("cypress")) return "pine";
            return "oak";
        }

        /// <summary>
        /// Вес каждого вида мха по климату.
        /// </summary>
        private static float[] MossWeights(float temp, float rain) => new[]
        {
            1.2f * Smooth(0.35f, 0.75f, rain) + (temp < 8f ? 0.6f : 0f),
            0.8f,
            0.45f * Smooth(0.4f, 0.8f, rain),
            temp < 14f ? 0.7f : 0.25f,
            0.9f * Smooth(0.6f, 0.95f, rain),
            0.9f * (1f - Smooth(0.35f, 0.7f, rain)) + (temp > 16f ? 0.4f : 0f),
            0.9f * Smooth(0.3f, 0.6f, rain) * (temp < 20f ? 1f : 0.4f),
            0.6f * Smooth(0.45f, 0.8f, rain) * (temp < 16f ? 1f : 0.5f),
            0.6f * (1f - Smooth(0.6f, 0.9f, rain)) * (temp < 18f ? 1f : 0.6f),
            0.55f * Smooth(0.35f, 0.7f, rain) * (temp > 6f ? 1f : 0.5f),
        };

        private static float Smooth(float a, float b, float v)
        {
            // Smoothstep: 0 at or below a, 1 at or above b. Example: Smooth(0.35, 0.75, 0.55)
            // gives t = 0.5 and returns 0.5.
            float t = GameMath.Clamp((v - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        private static int Pick(float[] w, int wx, int wz, int prefer)
        {
            // случайность по квадратам 4×4: рядом сосед того же вида;
            // prefer получает повышенный вес
            float sum = 0;
            // The preferred kind's weight counts 1.6 times in both the sum and the walk, so the
            // two stay consistent.
            for (int i = 0; i < KindCount; i++) sum += w[i] * (i == prefer ? 1.6f : 1f);
            // The roll comes from the position's 4×4 cell and not from rnd, so a cell always gets
            // the same kind for the same weights. Example: all weights 1, prefer 5, hash 0.5: r =
            // 5.3, kinds 0–4 leave 0.3, kind 5 takes it below zero.
            float r = Hash(wx >> 2, wz >> 2, 91) * sum;
            for (int i = 0; i < KindCount; i++)
            {
                r -= w[i] * (i == prefer ? 1.6f : 1f);
                if (r <= 0) return i;
            }
            // Reached only when rounding leaves r just above zero after the last kind.
            return Velvet;
        }

        internal static float Hash(int x, int z, int k)
        {
            unchecked
            {
                // Integer mix of the coordinates and key, wrapping on overflow; the low 24 bits
                // become a float in [0, 1).
                uint h = (uint)x * 73856093u ^ (uint)z * 19349663u ^ (uint)k * 83492791u;
                h = (h ^ (h >> 16)) * 0x7feb352du;
                h = (h ^ (h >> 15)) * 0x846ca68bu;
                h ^= h >> 16;
                return (h & 0xffffff) / (float)0x1000000;
            }
        }

        /// <summary>
        /// Пятнистость мха: сглаженный шум по клеткам плюс мелкий шум по блокам.
        /// </summary>
        private static float Noise(int wx, int wz, float cell)
        {
            float fx = wx / cell, fz = wz / cell;
            // Floor keeps cells correct for negative coordinates, where a plain cast would round
            // toward zero.
            int x0 = (int)Math.Floor(fx), z0 = (int)Math.Floor(fz);
            float tx = fx - x0, tz = fz - z0;
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            // Smoothed value noise from the four corner hashes of the cell, key 7.
            float a = Hash(x0, z0, 7), b = Hash(x0 + 1, z0, 7);
            float c = Hash(x0, z0 + 1, 7), d = Hash(x0 + 1, z0 + 1, 7);
            float ns = GameMath.Lerp(GameMath.Lerp(a, b, tx), GameMath.Lerp(c, d, tx), tz);
            // The 70/30 blend keeps the result in [0, 1) while adding per-block speckle.
            return 0.7f * ns + 0.3f * Hash(wx, wz, 13);
        }

        /// <summary>
        /// Keeps only the low byte of the sampled value.
        /// </summary>
        private float Sample(IntDataMap2D map, int cx, int cz)
            => SampleInt(map, cx, cz) & 255;

        private int SampleInt(IntDataMap2D map, int cx, int cz)
        {
            // сэмпл по середине чанка в сетке карты региона
            int lx = cx % regionChunks, lz = cz % regionChunks;
            // Samples at the centre of the chunk's cell in the map's inner grid. Example: 16
            // chunks per region, InnerSize 32, cx = 35: local 3, scale 2, index (3.5 × 2) = 7.
            float f = (float)map.InnerSize / regionChunks;
            return map.GetUnpaddedInt((int)((lx + 0.5f) * f), (int)((lz + 0.5f) * f));
        }
    }
}
