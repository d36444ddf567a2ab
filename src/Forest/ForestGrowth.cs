/*
 * Decides, on each soil block tick, whether forest growth should happen, and returns a
 * ForestGrowthTick describing the change; Apply later writes that change into the world. Try first
 * runs a 25% maintenance pass that clears stray moss above the soil, remasks existing carpets or
 * refreshes spill. Then, at a chance scaled by the configured growth rate, it requires a leaf
 * canopy within 16 blocks overhead and picks moss (85%) or a windfall log (15%). Moss and deadfall
 * blocks are looked up once under a lock into shared static tables, which Reset clears. Apply
 * rechecks placement conditions before it writes.
 */
using System;
using System.Collections.Generic;
using TalleDex.Terrain;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Forest
{
    /// <summary>
    /// One pending change. Apply tests Clean, then Spill, then CarpetKind &gt;= 0 or Remask, then
    /// Decor, and otherwise treats Ids and Cells as a windfall log, so only one of these should be
    /// set; a CarpetKind of -1 means no new carpet.
    /// </summary>
    public class ForestGrowthTick
    {
        public Block Decor;
        public BlockPos DecorAt;
        public BlockFacing DecorFace;
        public int[] Ids;
        public BlockPos[] Cells;
        public int CarpetKind = -1;
        public bool Remask;
        public bool Spill;
        public bool Clean;
    }

    public static class ForestGrowth
    {
        static readonly object sync = new object();
        /// <summary>
        /// Looks counts maintenance passes in Try; Apply counts the rest: Grown for new carpets,
        /// Remasked, Spilled and Cleaned.
        /// </summary>
        public static int Looks, Grown, Remasked, Spilled, Cleaned;

        static bool resolved;
        /// <summary>
        /// Indexed [kind, form], where form 0 is the patch block and form 1 the carpet block.
        /// </summary>
        static Block[,] moss;
        /// <summary>
        /// Maps keys such as "pine-mid-ns" to block ids; a missing block is stored as 0.
        /// </summary>
        static Dictionary<string, int> deadfall;
        /// <summary>
        /// Per-thread scratch position, so the maintenance pass does not allocate; it must be
        /// copied before it is stored in a tick, as the Clean branch does.
        /// </summary>
        [ThreadStatic] static BlockPos upScratch;

        public static void Reset()
        {
            // The next Resolve call looks the blocks up again.
            lock (sync) { resolved = false; moss = null; deadfall = null; }
        }

        static void Resolve(IWorldAccessor w)
        {
            // This unlocked check skips the lock once the tables exist; the second check inside
            // the lock keeps two racing threads from both building them.
            if (resolved) return;
            lock (sync)
            {
                if (resolved) return;
                var kinds = MossKit.Kinds;
                var m = new Block[kinds.Length, 2];
                for (int k = 0; k < kinds.Length; k++)
                    for (int s = 0; s < 2; s++)
                        m[k, s] = w.GetBlock(new AssetLocation(
                            "talledex:moss-" + kinds[k] + "-" + (s == 0 ? "patch" : "carpet")));
                // 4 trees × 3 parts × 2 axes gives 24 keys; a null block stores 0, which makes
                // Windfall give up.
                var d = new Dictionary<string, int>();
                foreach (var t in new[] { "oak", "birch", "pine", "maple" })
                    foreach (var p in new[] { "west", "mid", "east" })
                        foreach (var o in new[] { "we", "ns" })
                            d[t + "-" + p + "-" + o] =
                                w.GetBlock(new AssetLocation("talledex:deadfall-" + t + "-" + p + "-" + o))?.BlockId ?? 0;
                // resolved is set only after both tables are assigned.
                moss = m; deadfall = d; resolved = true;
            }
        }

        /// <summary>
        /// Matches both patch and carpet forms, since only the domain and the "moss-" prefix are
        /// checked.
        /// </summary>
        static bool IsMoss(Block b)
            => b?.Code != null && b.Code.Domain == "talledex" && b.Code.Path.StartsWith("moss-", StringComparison.Ordinal);

        /// <summary>
        /// Logs let the canopy scan pass through trunks, and they are the only targets for moss
        /// patches.
        /// </summary>
        static bool IsLog(Block b)
            => b?.Code != null && b.BlockMaterial == EnumBlockMaterial.Wood
               && (b.Code.Path.StartsWith("log-grown-", StringComparison.Ordinal)
                   || b.Code.Path == "snag-trunk-up");

        /// <summary>
        /// Returns the first moss found in the sub-decor collection's enumeration order, or null
        /// when there is none.
        /// </summary>
        static Block TopMoss(IBlockAccessor ba, BlockPos p)
        {
            var col = ba.GetSubDecors(p);
            if (col == null) return null;
            foreach (var b in col.Values)
                if (IsMoss(b)) return b;
            return null;
        }

        /// <summary>
        /// Returns null when nothing should change on this tick.
        /// </summary>
        public static ForestGrowthTick Try(Block soil, IWorldAccessor world, BlockPos pos, Random r)
        {
            var cfg = ForestDecor.Config;
            if (!cfg.On || cfg.Growth <= 0 || WildSwitch.ServerOff) return null;
            var c = soil.Code;
            // Only game-domain blocks whose paths start with soil- or forestfloor- grow anything.
            if (c == null || c.Domain != "game"
                || (!c.Path.StartsWith("soil-", StringComparison.Ordinal)
                    && !c.Path.StartsWith("forestfloor-", StringComparison.Ordinal)))
                return null;
            // A 25% maintenance pass that needs no canopy or growth roll.
            if (r.NextDouble() < 0.25)
            {
                MossKit.Resolve(world);
                if (MossKit.Ready)
                {
                    System.Threading.Interlocked.Increment(ref Looks);
                    var upm = upScratch ?? (upScratch = new BlockPos(0));
                    upm.Set(pos.X, pos.Y + 1, pos.Z); upm.dimension = pos.dimension;
                    var up = world.BlockAccessor.GetBlock(upm);
                    // Moss decor on a block above that is not soil, stone, gravel or wood gets
                    // cleared; Apply checks the same material list again.
                    if (up != null && up.BlockMaterial != EnumBlockMaterial.Soil
                        && up.BlockMaterial != EnumBlockMaterial.Stone
                        && up.BlockMaterial != EnumBlockMaterial.Gravel
                        && up.BlockMaterial != EnumBlockMaterial.Wood
                        && MossKit.AnyMossDecor(world.BlockAccessor, upm))
                        return new ForestGrowthTick { Clean = true, DecorAt = upm.Copy() };
                    var carpet = MossKit.TopCarpet(world.BlockAccessor, pos);
                    if (carpet != null)
                    {
                        // A carpet is remasked if it is still in "carpet" form, or if the carpet
                        // variant for its kind and the current mask differs. A negative kind falls
                        // back to kind 0. A carpet that already matches ends the tick, so that
                        // block grows nothing more.
                        bool remask = carpet.Variant?["form"] == "carpet"
                                  || MossKit.Carpet(Math.Max(0, MossKit.KindOf(carpet)),
                                         MossKit.MaskAt(world.BlockAccessor, pos))?.Id != carpet.Id;
                        if (remask)
                            return new ForestGrowthTick { Remask = true, DecorAt = pos.Copy() };
                        return null;
                    }
                    // A nonzero result, together with its out value, selects a spill variant. The
                    // tick is issued only if that variant differs from the current spill and
                    // SpillGround allows it.
                    int mask = MossKit.SpillWanted(world.BlockAccessor, pos, out int kind);
                    if (mask != 0)
                    {
                        var want = MossKit.Spill(kind, mask);
                        var have = MossKit.TopSpill(world.BlockAccessor, pos);
                        if (want != null && (have == null || have.Id != want.Id)
                            && MossKit.SpillGround(world.BlockAccessor, pos))
                            return new ForestGrowthTick { Spill = true, DecorAt = pos.Copy() };
                    }
                }
            }
            // Growth 1 gives a 2% pass; Growth 50 or more always passes. Maintenance attempts that
            // return nothing also fall through to here.
            if (r.NextDouble() > 0.02 * cfg.Growth) return null;

            Resolve(world);
            MossKit.Resolve(world);
            if (!MossKit.Ready) return null;
            var ba = world.BlockAccessor;
            // A rain map height at or below pos.Y + 1 means nothing overhead shelters the column,
            // so there is no growth under open sky.
            if (ba.GetRainMapHeightAt(pos) <= pos.Y + 1) return null;
            var up0 = new BlockPos(pos.X, pos.Y + 1, pos.Z, pos.dimension);
            var above = ba.GetBlock(up0);
            if (above.SideSolid[BlockFacing.DOWN.Index] || above.BlockMaterial == EnumBlockMaterial.Snow) return null;
            if (ba.GetBlock(up0, BlockLayersAccess.Fluid)?.Id > 0) return null;
            var probe = new BlockPos(pos.X, 0, pos.Z, pos.dimension);
            bool canopy = false;
            // Scans 2 to 16 blocks up. Air is skipped, and logs do not block the scan. Any other
            // block with a solid bottom face ends the attempt before leaves are found.
            for (int i = 2; i <= 16 && !canopy; i++)
            {
                probe.Y = pos.Y + i;
                var b = ba.GetBlock(probe);
                if (b.BlockMaterial == EnumBlockMaterial.Leaves) { canopy = true; break; }
                if (b.Id == 0) continue;
                if (b.SideSolid[BlockFacing.DOWN.Index] && !IsLog(b)) return null;
            }
            if (!canopy) return null;
            // 85% moss, 15% windfall.
            return r.NextDouble() < 0.85 ? Moss(world, ba, pos, r) : Windfall(world, ba, pos, r);
        }

        static ForestGrowthTick Moss(IWorldAccessor world, IBlockAccessor ba, BlockPos pos, Random r)
        {
            var at = new BlockPos(pos.dimension);
            // 30% of moss attempts try a patch on a log next to the block above the soil.
            if (r.NextDouble() < 0.3)
            {
                int i = r.Next(4);
                var f = BlockFacing.HORIZONTALS[i];
                at.Set(pos.X + f.Normali.X, pos.Y + 1, pos.Z + f.Normali.Z);
                if (!IsLog(ba.GetBlock(at))) return null;
                // The patch goes on the log face that points back toward this soil column.
                var face = f.Opposite;
                if (MossKit.AnyMossDecor(ba, at)) return null;
                // For example, humidity 0.5 gives p = 0.15, and a north-facing patch doubles that
                // to 0.30.
                double p = 0.15 * (0.5 + TerrainClimate.Humidity(world, pos))
                           * (face == BlockFacing.NORTH ? 2.0 : 1.0);
                if (r.NextDouble() > p) return null;
                return new ForestGrowthTick
                {
                    Decor = moss[PickKind(world, pos), 0], DecorAt = at.Copy(), DecorFace = face
                };
            }
            // Same remask rule as in Try.
            var carpet = MossKit.TopCarpet(ba, pos);
            if (carpet != null)
            {
                bool remask = carpet.Variant?["form"] == "carpet"
                          || MossKit.Carpet(Math.Max(0, MossKit.KindOf(carpet)), MossKit.MaskAt(ba, pos))?.Id != carpet.Id;
                if (remask) return new ForestGrowthTick { Remask = true, DecorAt = pos.Copy() };
                return null;
            }
            // Existing moss other than spill blocks new carpet; spill can be overgrown.
            var top = TopMoss(ba, pos);
            if (top != null && !MossKit.IsSpill(top)) return null;
            // Noise below 0.42 rules out carpet here, which leaves bare gaps between mossy areas.
            if (TerrainClimate.Noise(pos.X, pos.Z, 9f, 4711) < 0.42f) return null;
            Block nb = null;
            int cnt = 0;
            // Counts horizontal neighbours that have a carpet; nb keeps the last one found in
            // HORIZONTALS order.
            for (int i = 0; i < 4; i++)
            {
                var f = BlockFacing.HORIZONTALS[i];
                at.Set(pos.X + f.Normali.X, pos.Y, pos.Z + f.Normali.Z);
                var carpet2 = MossKit.TopCarpet(ba, at);
                if (carpet2 != null) { cnt++; nb = carpet2; }
            }
            float hum = TerrainClimate.Humidity(world, pos);
            // At humidity 0.5, no neighbours give 0.0025, two give 0.5 and four give 1.0, so
            // spreading from neighbours is far faster than starting fresh.
            double chance = cnt == 0 ? 0.0025 * (0.5 + hum) : 0.25 * cnt * (0.5 + hum);
            if (r.NextDouble() > chance) return null;
            // A new carpet takes its neighbour's kind, so each patch stays one kind.
            int kind = nb != null ? Math.Max(0, MossKit.KindOf(nb)) : PickKind(world, pos);
            return new ForestGrowthTick { CarpetKind = kind, DecorAt = pos.Copy() };
        }

        /// <summary>
        /// The rules are tried in order and the first match wins. Noise is sampled on 4×4 block
        /// cells, so nearby blocks get the same kind. For example, humidity 0.5, temperature 10 and
        /// n = 0.5 fall through to the n &lt; 0.6 rule and give 9.
        /// </summary>
        static int PickKind(IWorldAccessor world, BlockPos pos)
        {
            float hum = TerrainClimate.Humidity(world, pos);
            // 10 is used when no climate is available.
            float temp = TerrainClimate.Now(world, pos)?.Temperature ?? 10f;
            float n = TerrainClimate.Noise(pos.X >> 2, pos.Z >> 2, 1f, 911);
            if (hum > 0.75f && n < 0.3f) return 4;
            if (temp < 6f && n < 0.45f) return 3;
            if (hum < 0.45f) return n < 0.45f ? 5 : (n < 0.75f ? 8 : 1);
            if (hum > 0.65f && temp < 14f && n < 0.42f) return 7;
            if (n < 0.3f) return 0;
            if (n < 0.45f) return 6;
            if (n < 0.6f) return 9;
            return n < 0.85f ? 2 : 1;
        }

        static ForestGrowthTick Windfall(IWorldAccessor world, IBlockAccessor ba, BlockPos pos, Random r)
        {
            var wind = ba.GetWindSpeedAt(pos);
            // Logs fall only when the wind is at least StormWind, and then only on 2% of the rolls
            // that pass that check.
            if (wind == null || wind.Length() < ForestDecor.Config.StormWind) return null;
            if (r.NextDouble() > 0.02) return null;
            // Only the even entries of the direction tables are used.
            int f = r.Next(4) * 2;
            int dx = ForestDecor.DirX[f], dz = ForestDecor.DirZ[f];
            // Logs are 3 to 5 blocks long.
            int len = 3 + r.Next(3);
            var cells = new BlockPos[len];
            var probe = new BlockPos(pos.dimension);
            // Every cell needs ground with a solid top that is not ice. The space above must be
            // air, or replaceable at 5000 or more and not snow, with no fluid. One failing cell
            // cancels the whole log.
            for (int i = 0; i < len; i++)
            {
                int x = pos.X + dx * i, z = pos.Z + dz * i;
                probe.Set(x, pos.Y, z);
                var g = ba.GetBlock(probe);
                if (!g.SideSolid[BlockFacing.UP.Index] || g.BlockMaterial == EnumBlockMaterial.Ice) return null;
                var c = new BlockPos(x, pos.Y + 1, z, pos.dimension);
                var h = ba.GetBlock(c);
                if (h.Id != 0 && (h.Replaceable < 5000 || h.BlockMaterial == EnumBlockMaterial.Snow)) return null;
                if (ba.GetBlock(c, BlockLayersAccess.Fluid)?.Id > 0) return null;
                cells[i] = c;
            }
            // Looks in a 7×7 area one block above the ground for grown logs. The first birch,
            // maple or conifer log decides the wood and stops both loops; otherwise the log stays
            // oak.
            string kind = "oak";
            for (int dxq = -3; dxq <= 3 && kind == "oak"; dxq++)
                for (int dzq = -3; dzq <= 3; dzq++)
                {
                    probe.Set(pos.X + dxq, pos.Y + 1, pos.Z + dzq);
                    var b = ba.GetBlock(probe);
                    if (!IsLog(b)) continue;
                    var p = b.Code.Path;
                    if (!p.StartsWith("log-grown-", StringComparison.Ordinal)) continue;
                    kind = p.Contains("birch") ? "birch"
                        : p.Contains("maple") ? "maple"
                        : p.Contains("pine") || p.Contains("larch") || p.Contains("spruce")
                          || p.Contains("fir") || p.Contains("redwood") ? "pine" : "oak";
                    if (kind != "oak") break;
                }
            var ids = new int[len];
            // AxisOf's out values are passed to PartOf to name each cell's part.
            string axis = ForestDecor.AxisOf(dx, dz, out int ax, out int az);
            for (int i = 0; i < len; i++)
            {
                string part = ForestDecor.PartOf(i, len, dx, dz, ax, az);
                ids[i] = deadfall[kind + "-" + part + "-" + axis];
                // An id of 0 means that deadfall block was not found, so no log is placed.
                if (ids[i] == 0) return null;
            }
            return new ForestGrowthTick { Ids = ids, Cells = cells };
        }

        public static void Apply(IWorldAccessor world, ForestGrowthTick t)
        {
            // Windfall ticks have no DecorAt, so their first cell is used for the claim check.
            var p = t.DecorAt ?? t.Cells?[0];
            if (p == null) return;
            var claims = world.Claims?.Get(p);
            // Land claims stop new moss and logs, but remask, spill and clean still run on claimed
            // land.
            if (claims != null && claims.Length > 0 && !t.Remask && !t.Spill && !t.Clean) return;
            var ba = world.BlockAccessor;
            // The material is checked again because the block may have changed since Try.
            if (t.Clean)
            {
                var here = ba.GetBlock(p);
                if (here.BlockMaterial != EnumBlockMaterial.Soil && here.BlockMaterial != EnumBlockMaterial.Stone
                    && here.BlockMaterial != EnumBlockMaterial.Gravel && here.BlockMaterial != EnumBlockMaterial.Wood)
                {
                    ba.BreakDecor(p, null);
                    Cleaned++;
                }
                return;
            }
            if (t.Spill)
            {
                MossKit.UpdateSpill(ba, p);
                Spilled++;
                return;
            }
            if (t.CarpetKind >= 0 || t.Remask)
            {
                // Skipped if the block above now has a solid bottom face; -1 asks PlaceCarpet to
                // keep the existing kind while remasking.
                if (ba.GetBlock(p.UpCopy()).SideSolid[BlockFacing.DOWN.Index]) return;
                MossKit.PlaceCarpet(ba, p, t.Remask ? -1 : t.CarpetKind);
                if (t.Remask) Remasked++; else Grown++;
                return;
            }
            if (t.Decor != null)
            {
                var f = t.DecorFace;
                // This is the block one step out along the decor face, the space the mossed face
                // looks onto; if its side facing back is solid, the face is covered.
                var outside = new BlockPos(p.X + f.Normali.X, p.Y + f.Normali.Y, p.Z + f.Normali.Z, p.dimension);
                if (ba.GetBlock(outside).SideSolid[f.Opposite.Index]) return;
                ba.SetDecor(t.Decor, p, f);
                return;
            }
            // Every cell is checked before any is set, so the log is placed whole or not at all.
            for (int i = 0; i < t.Cells.Length; i++)
            {
                var b = ba.GetBlock(t.Cells[i]);
                if (b.Id != 0 && b.Replaceable < 5000) return;
            }
            for (int i = 0; i < t.Cells.Length; i++)
            {
                ba.SetBlock(t.Ids[i], t.Cells[i]);
                ba.MarkBlockDirty(t.Cells[i]);
            }
        }
    }
}
