/*
 * Samples the rain-map height column around the camera into a 128×128 grid, classifies each top
 * cell (solid, water, lava or fire, leaves, snow, ice), packs height and kind into RGBA ints and
 * uploads them as a texture for shaders. Tick drives the rebuild: it stays idle while the camera
 * is near the map centre and the map is under 2 s old, rebuilds eight rows per call, or builds all
 * rows at once when the map is missing or the camera nears its edge. Rows go into a back buffer;
 * Finish copies it to the front, uploads the texture and publishes water and hot points within 24
 * blocks, snow and sea counts. TopAt and Bind read only the finished front data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex {
    /// <summary>
    /// Карта поверхности вокруг игрока: где в пределах видимости вода и жар, и сколько поднято.
    /// Строится из родной карты дождя (128×128), пересобирается примерно раз в две секунды обычным кольцом.
    /// </summary>
    public class SurfaceMap : IDisposable {
        public const int N = 128;
        public const int Half = N / 2;

        private readonly ICoreClientAPI capi;
        private LoadedTexture tex;

        /// <summary>Угол карты в блоках.</summary>
        public int OriginX, OriginZ;
        /// <summary>
        /// buildRow is -1 when idle, otherwise the next row to build; sinceBuild starts at 99 so
        /// the first Tick never takes the idle branch.
        /// </summary>
        private int buildX, buildZ;
        private int buildRow = -1;
        private float sinceBuild = 99;
        private readonly BlockPos pos = new BlockPos(0);

        /// <summary>Готовая карта и та, куда идёт сборка.</summary>
        private readonly int[] front = new int[N * N];
        /// <summary>
        /// Only Finish copies back into front, so TopAt and the texture never see a half-built map.
        /// </summary>
        private readonly int[] back = new int[N * N];

        /// <summary>Вершины воды и жара не дальше 24 блоков от камеры; берутся из двух
        /// чередующихся обойм, чтобы не выделять память на каждую пересборку.</summary>
        private const int MaxWater = 600;
        private const int MaxHot = 64;
        /// <summary>
        /// Index of the pool the current build writes into; since Finish flips it, the vectors
        /// already published in Water and Hot are left alone until the build after next.
        /// </summary>
        private int pool;
        public readonly List<Vec3d> Water = new List<Vec3d>();
        public readonly List<Vec3d> Hot = new List<Vec3d>();
        private readonly List<Vec3d> waterNext = new List<Vec3d>();
        private readonly List<Vec3d> hotNext = new List<Vec3d>();
        private readonly Vec3d[][] waterPool = { new Vec3d[MaxWater], new Vec3d[MaxWater] };
        private readonly Vec3d[][] hotPool = { new Vec3d[MaxHot], new Vec3d[MaxHot] };

        /// <summary>Сколько клеток стоит сейчас под снегом.</summary>
        public int SnowCells;
        private int snowNext;

        /// <summary>Солёная вода на виду и центр её.</summary>
        public int SeaCells;
        public double SeaX, SeaZ;
        private int seaNext;
        private double seaSx, seaSz;

        /// <summary>Класс жидкости по id, кешировано.</summary>
        private const sbyte FluidOther = 1, FluidLava = 2, FluidSalt = 3;
        /// <summary>
        /// Zero means an id not classified yet, which is why the fluid classes start at 1.
        /// </summary>
        private sbyte[] fluidClassById;

        /// <summary>
        /// Timing counters used only by Stats.
        /// </summary>
        private long stepTicks, stepMax; // затраты шагов кольца
        private long fullTicks;
        private int steps, rounds, fulls;

        public void ResetStats() { stepTicks = stepMax = fullTicks = 0; steps = rounds = fulls = 0; }

        /// <summary>Вид поверхности по id блока: распознаётся один раз и держится в массиве.</summary>
        private byte[] kindById;

        /// <summary>
        /// 255 marks a block id whose kind is not yet known in kindById.
        /// </summary>
        private const byte Unknown = 255;

        public SurfaceMap(ICoreClientAPI api) { capi = api; }

        /// <summary>
        /// Reuses slot i of the given pool, allocating a Vec3d only the first time that slot is
        /// used.
        /// </summary>
        private static Vec3d Take(Vec3d[] from, int i, double x, double y, double z) =>
            (from[i] ?? (from[i] = new Vec3d())).Set(x, y, z);

        /// <summary>
        /// True once Finish has uploaded the texture at least once.
        /// </summary>
        public bool Ready => tex != null && tex.TextureId != 0;
        public int TextureId => tex?.TextureId ?? 0;

        /// <summary>Три состояния: сразу собрать всё (первый раз и резкие уходы), идти кольцом по шагу
        /// за кадр, или ничего не делать — когда игрок всё ещё там же.</summary>
        public void Tick(float dt, Vec3d cam) {
            sinceBuild += dt;
            int cx = (int)Math.Floor(cam.X), cz = (int)Math.Floor(cam.Z);
            if (buildRow < 0) {
                // Idle while a finished map exists, the camera is within 8 blocks of its centre on
                // both axes and the last build finished under 2 s ago.
                if (Ready && Math.Abs(cx - (OriginX + Half)) <= 8 && Math.Abs(cz - (OriginZ + Half)) <= 8
                    && sinceBuild < 2f) {
                    return;
                }
                // The new map is centred on the current camera block; waterNext and hotNext are
                // cleared here because rows fill them across several calls.
                buildX = cx - Half; buildZ = cz - Half; buildRow = 0;
                waterNext.Clear(); hotNext.Clear(); // кольцо пишет в будущие списки — сброс здесь
                // Past 40 blocks (Half - 24) from the centre the map edge is closer than the
                // 24-block list radius, so the whole map is built in this call instead of over
                // several.
                if (!Ready || Math.Abs(cx - (OriginX + Half)) > Half - 24
                           || Math.Abs(cz - (OriginZ + Half)) > Half - 24) {
                    long t0 = Stopwatch.GetTimestamp();
                    while (buildRow < N) BuildRow(buildRow++, cam);
                    Finish();
                    fullTicks = Stopwatch.GetTimestamp() - t0; fulls++;
                    return;
                }
            }
            long t1 = Stopwatch.GetTimestamp();
            // Incremental mode builds eight rows per call, so a full pass over 128 rows takes 16
            // calls; the camera position is passed per row, while the map corner stays fixed for
            // the pass.
            for (int i = 0; i < 8 && buildRow < N; i++) BuildRow(buildRow++, cam);
            if (buildRow >= N) { Finish(); rounds++; }
            long elapsed = Stopwatch.GetTimestamp() - t1; stepTicks += elapsed; steps++;
            if (elapsed > stepMax) stepMax = elapsed;
        }

        public string Stats() {
            long f = Stopwatch.Frequency;
            // Averages and worst case are converted from stopwatch ticks to microseconds, the last
            // full build to milliseconds.
            return $"карта поверхностей: шагов {steps}, в среднем {(steps == 0 ? 0.0 : stepTicks * 1e6 / f / steps):0} мкс, " +
                $"худший {stepMax * 1e6 / f:0} мкс; кругов {rounds}; целиком сразу {fulls} раз, последний {fullTicks * 1000.0 / f:0.0} мс; " +
                $"вода {Water.Count}, жар {Hot.Count}";
        }

        /// <summary>Завершает пересборку: готовая карта уходит в текстуру, списки и счётчики — наружу,
        /// обоймы меняются местами.</summary>
        private void Finish() {
            Array.Copy(back, front, front.Length);
            OriginX = buildX; OriginZ = buildZ;
            // Back to idle; the 2 s idle window counts from here.
            buildRow = -1; sinceBuild = 0;
            if (tex == null) tex = new LoadedTexture(capi, 0, N, N);
            capi.Render.LoadOrUpdateTextureFromRgba(front, false, 1, ref tex);
            Water.Clear(); Water.AddRange(waterNext); SnowCells = snowNext; snowNext = 0;
            // The sea centre is the mean of the salt cell centres; with no salt cells SeaX and
            // SeaZ keep their previous values.
            SeaCells = seaNext; if (seaNext > 0) { SeaX = seaSx / seaNext; SeaZ = seaSz / seaNext; }
            seaNext = 0; seaSx = seaSz = 0;
            Hot.Clear(); Hot.AddRange(hotNext);
            pool ^= 1;
        }

        private void BuildRow(int z, Vec3d cam) {
            IBlockAccessor acc = capi.World.BlockAccessor;
            int wz = buildZ + z;
            for (int x = 0; x < N; x++) {
                int wx = buildX + x;
                int h = acc.GetRainMapHeightAt(wx, wz);
                // A column with no rain-map height is stored as 0, which TopAt reads as off the
                // map.
                if (h <= 0) { back[z * N + x] = 0; continue; }
                // верх: жидкость — по уровню (не выше 7/8), блок — по его коробке, пусто — целый блок
                pos.Set(wx, h, wz);
                byte kind = KindSolid;
                float yTop;
                Block lb = acc.GetBlock(pos, BlockLayersAccess.Fluid);
                if (lb != null && lb.IsLiquid()) {
                    int fc = FluidClass(lb);
                    bool hot = fc == FluidLava;
                    if (fc == FluidSalt) { seaNext++; seaSx += wx + 0.5; seaSz += wz + 0.5; }
                    kind = hot ? KindHot : KindWater;
                    int lvl = lb.LiquidLevel;
                    // Liquid top follows its level in eighths capped at 7: level 3 gives h +
                    // 0.375, and level 0 is taken as 0.875.
                    yTop = h + (lvl > 0 ? Math.Min(lvl, 7) / 8f : 0.875f);
                } else {
                    Block b = acc.GetBlock(pos);
                    // A solid block uses the height of its box's top middle; air or no block
                    // counts as a full block, h + 1.
                    yTop = h + (b != null && b.Id != 0 ? b.TopMiddlePos.Y : 1);
                    if (b != null && b.Id != 0) kind = KindOf(b);
                }
                if (kind == KindSnow) snowNext++;
                // Height is kept in eighths of a block and clamped to 1..65535 so it fits 16 bits
                // and a built cell is never 0; e.g. yTop 63.875 gives 511.
                int y8 = Math.Min(Math.Max((int)Math.Round(yTop * 8), 1), 65535);
                // Low byte and second byte hold the height, third byte the kind, alpha is always
                // 0xFF; 511 as water packs to 0xFF0101FF.
                back[z * N + x] = unchecked((int)((uint)(y8 & 0xFF) | (uint)((y8 >> 8) & 0xFF) << 8
                    | (uint)kind << 16 | 0xFF000000u));
                // списки: только рядом с камерой; вода — по клеткам с чётными координатами
                double dx = wx + 0.5 - cam.X, dz = wz + 0.5 - cam.Z;
                var d2 = dx * dx + dz * dz;
                // 576 is 24 squared; water only on cells with both coordinates even, one in four,
                // until MaxWater is reached, while hot cells are all taken up to MaxHot.
                if (kind == KindWater && d2 < 576 && (wx & 1) == 0 && (wz & 1) == 0
                        && waterNext.Count < MaxWater) {
                    waterNext.Add(Take(waterPool[pool], waterNext.Count, wx + 0.5, yTop, wz + 0.5));
                } else if (kind == KindHot && d2 < 576 && hotNext.Count < MaxHot) {
                    hotNext.Add(Take(hotPool[pool], hotNext.Count, wx + 0.5, yTop, wz + 0.5));
                }
            }
        }

        /// <summary>Класс жидкости: лава, солёная вода или прочая.</summary>
        private int FluidClass(Block fluid) {
            int id = fluid.Id;
            // The cache grows to at least the current block count, keeping classes already found.
            if (fluidClassById == null || id >= fluidClassById.Length) {
                sbyte[] next = new sbyte[Math.Max(id + 1, capi.World.Blocks.Count)];
                if (fluidClassById != null) Array.Copy(fluidClassById, next, fluidClassById.Length);
                fluidClassById = next;
            }
            if (fluidClassById[id] == 0) {
                string path = fluid.Code?.Path;
                // Classified by code path prefix: lava, saltwater, or anything else including a
                // missing code.
                fluidClassById[id] = path == null ? FluidOther
                    : path.StartsWith("lava", StringComparison.Ordinal) ? FluidLava
                    : path.StartsWith("saltwater", StringComparison.Ordinal) ? FluidSalt
                    : FluidOther;
            }
            return fluidClassById[id];
        }

        /// <summary>Определяет вид поверхности блока: листва, снег, лёд или жар.</summary>
        private byte KindOf(Block b) {
            int id = b.Id;
            if (kindById == null || id >= kindById.Length) {
                byte[] next = new byte[Math.Max(id + 1, capi.World.Blocks.Count)];
                // New slots are set to 255 before old entries are copied over, so only new ids
                // count as unclassified.
                for (int i = 0; i < next.Length; i++) next[i] = Unknown;
                if (kindById != null) Array.Copy(kindById, next, kindById.Length);
                kindById = next;
            }
            byte k = kindById[id];
            if (k != Unknown) return k;
            var mat = b.BlockMaterial;
            k = KindSolid;
            if (mat == EnumBlockMaterial.Leaves || (mat == EnumBlockMaterial.Plant
                    && b.Code != null && b.Code.Path.Contains("leaves"))) {
                k = KindLeaves;
            } else if (mat == EnumBlockMaterial.Snow) {
                k = KindSnow;
            } else if (mat == EnumBlockMaterial.Ice) {
                k = KindIce;
            } else if (mat == EnumBlockMaterial.Lava || (b.LightHsv[2] >= 8 && IsFire(b.Code?.Path))) {
                k = KindHot;
            }
            kindById[id] = k;
            return k;
        }

        private static bool IsFire(string path) {
            if (path == null) return false;
            return path.Contains("fire") || path.Contains("forge") || path.Contains("bloomery")
                || path.Contains("brazier") || path.Contains("oven") || path.Contains("kiln")
                || path.Contains("lava") || path.Contains("bonfire");
        }

        /// <summary>Высота поверхности по клетке и её тип; NaN вне карты.</summary>
        public float TopAt(int wx, int wz, out byte kind) {
            kind = KindSolid;
            int ix = wx - OriginX, iz = wz - OriginZ;
            // Outside the grid, or on a cell stored as 0, returns NaN with kind Solid.
            if (ix < 0 || iz < 0 || ix >= N || iz >= N) return float.NaN;
            int v = front[iz * N + ix];
            if (v == 0) return float.NaN;
            kind = (byte)((v >> 16) & 0xFF);
            // The low 16 bits are the height in eighths, so 511 returns 63.875.
            return (v & 0xFFFF) / 8f;
        }

        public void Bind(IShaderProgram prog, int unit, Vec3d cam) {
            prog.BindTexture2D("surfMap", TextureId, unit);
            // Passes the map corner relative to the camera, with y as -cam.Y because stored
            // heights are absolute.
            prog.Uniform("surfOrigin", (float)(OriginX - cam.X), (float)(-cam.Y), (float)(OriginZ - cam.Z));
            prog.Uniform("surfOn", Ready ? 1f : 0f);
        }

        public const byte KindSolid = 0, KindWater = 1, KindLeaves = 2, KindSnow = 3, KindHot = 4, KindIce = 5;

        /// <summary>
        /// Only the texture needs releasing; a later Finish creates a new one.
        /// </summary>
        public void Dispose() {
            tex?.Dispose(); tex = null;
        }
    }
}
