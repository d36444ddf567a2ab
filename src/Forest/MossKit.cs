/*
 * Looks up every moss decor block once per asset load, into tables indexed by kind and by
 * neighbour mask. It then places and reshapes those blocks on the top or side faces of ground
 * blocks. PlaceCarpet lays a carpet whose edge mask comes from MaskAt, then adds fringes or
 * climbing wraps through Fringes. It then walks the four horizontal neighbours so Remask and
 * UpdateSpill bring their carpets and spills in line. Resolve must have run, and Ready must be
 * true, before any lookup; Reset empties the tables for the next load.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Forest;

/// <summary>
/// The moss decor blocks, resolved once per asset load. These are edge-masked
/// carpets, side fringes, patches, climbing wraps, and spill blocks that edge a
/// carpet onto the bare ground beside it. All placement goes through
/// SetDecor / GetDecor, so the blocks underneath stay untouched.
/// </summary>
public static class MossKit
{
    /// <summary>
    /// A kind's number is its index in this array. KindOf returns -1 for a type that is not listed.
    /// </summary>
    public static readonly string[] Kinds = {"emerald", "velvet", "cushion", "haircap", "sphagnum", "golden", "feather", "shaggy", "broom", "lace"};
    static readonly object sync = new();
    /// <summary>
    /// Carpet uses 16 masks, one bit for each horizontal side. Spill uses 256 masks, with 4 side
    /// bits and 4 corner bits.
    /// </summary>
    static Block[,] carpet;       // [kind, mask]
    static Block[,] spill;        // [kind, mask]
    static Block[] fringe, patch, climb;
    /// <summary>
    /// Each thread creates its own scratch positions lazily. This stops concurrent mask and spill
    /// queries on different threads from overwriting each other.
    /// </summary>
    [ThreadStatic] static BlockPos maskPos, wantPos, groundPos;
    static readonly int[] CornerDx = {1, 1, -1, -1}, CornerDz = {-1, 1, 1, -1};
    /// <summary>
    /// Corner i is checked only when neither side bit it touches is set. For NE, that means neither
    /// bit 0 (N) nor bit 1 (E), giving 3.
    /// </summary>
    static readonly int[] CornerSides = {3, 6, 12, 9}; // NE=N|E, SE=E|S, SW=S|W, NW=W|N

    //spill form names: side-only masks are s<mask>, masks with a corner bit x<mask>.
    static string SpillForm(int m) => m >= 16 ? "x" + m : "s" + m;

    /// <summary>
    /// Uses double-checked locking. carpet is assigned last, so once it is non-null every other
    /// table is filled.
    /// </summary>
    public static void Resolve(IWorldAccessor w)
    {
        if (carpet != null) return;
        lock (sync)
        {
            if (carpet != null) return;
            int n = Kinds.Length;
            var c = new Block[n, 16]; var f = new Block[n]; var p = new Block[n]; var cl = new Block[n];
            var ss = new Block[n, 256];
            for (int k = 0; k < n; k++)
            {
                for (int m = 0; m < 16; m++) c[k, m] = w.GetBlock(new AssetLocation($"talledex:moss-{Kinds[k]}-e{m}"));
                // Mask 0 has no spill form, so that slot stays null. For example, mask 5 loads
                // form s5 and mask 20 loads form x20.
                for (int m = 1; m < 256; m++) ss[k, m] = w.GetBlock(new AssetLocation($"talledex:moss-{Kinds[k]}-" + SpillForm(m)));
                cl[k] = w.GetBlock(new AssetLocation($"talledex:moss-{Kinds[k]}-climb"));
                f[k] = w.GetBlock(new AssetLocation($"talledex:moss-{Kinds[k]}-fringe"));
                p[k] = w.GetBlock(new AssetLocation($"talledex:moss-{Kinds[k]}-patch"));
            }
            fringe = f; patch = p; climb = cl; spill = ss; carpet = c;
        }
    }

    public static void Reset() { lock (sync) { carpet = null; climb = null; patch = null; fringe = null; spill = null; } }

    /// <summary>
    /// Checks one sample entry of each main table, so a missing asset set leaves Ready false
    /// instead of failing later.
    /// </summary>
    public static bool Ready => carpet != null && carpet[0, 0] != null && fringe[0] != null && spill[0, 1] != null;

    /// <summary>
    /// Only the low four side bits select a carpet form.
    /// </summary>
    public static Block Carpet(int kind, int mask) => carpet[kind, mask & 15];
    public static Block Fringe(int kind) => fringe[kind];
    public static Block Patch(int kind) => patch[kind];

    /// <summary>The spill block for a mask, or null for an empty mask.</summary>
    public static Block Spill(int kind, int mask) => (mask & 255) != 0 ? spill[kind, mask & 255] : null;

    public static Block Climb(int kind) => climb[kind];

    /// <summary>Whether the block is one of the spill forms (s<mask> or x<mask>).</summary>
    public static bool IsSpill(Block b)
    {
        if (!IsMoss(b)) return false;
        var f = b.Variant?["form"];
        // Accepts forms such as s5 or x20, meaning an s or x followed by a digit.
        return f != null && f.Length >= 2 && (f[0] == 's' || f[0] == 'x') && char.IsDigit(f[1]);
    }

    public static Block TopSpill(IBlockAccessor ba, BlockPos ground)
    {
        Block d = UpDecor(ba, ground);
        return IsSpill(d) ? d : null;
    }

    public static Block UpDecor(IBlockAccessor ba, BlockPos p) => ba.GetDecor(p, BlockFacing.UP.Index);

    public static bool AnyMossDecor(IBlockAccessor ba, BlockPos p)
    {
        // Checks all six faces of the block for moss decor.
        for (int f = 0; f < 6; f++)
            if (IsMoss(ba.GetDecor(p, f))) return true;
        return false;
    }

    /// <summary>
    /// The spill mask that a ground block's neighbours ask for. Bits 0..3 are set
    /// where the horizontal neighbour carries a carpet. Bits 4..7 are set where the
    /// diagonal neighbour carries one and neither side beside that corner does.
    /// kind is taken from the first carpet found.
    /// </summary>
    public static int SpillWanted(IBlockAccessor ba, BlockPos ground, out int kind)
    {
        // kind stays -1 only when no neighbour carries a carpet, which also means the mask is 0.
        kind = -1; int mask = 0;
        var np = wantPos ?? (wantPos = new BlockPos(0)); np.dimension = ground.dimension;
        for (int i = 0; i < 4; i++)
        {
            BlockFacing f = BlockFacing.HORIZONTALS[i];
            np.Set(ground.X + f.Normali.X, ground.Y, ground.Z + f.Normali.Z);
            Block c = TopCarpet(ba, np);
            // HORIZONTALS runs N, E, S, W, which matches bits 0..3 in MaskAt. The first carpet
            // found sets the kind.
            if (c != null) { mask |= 1 << i; if (kind < 0) kind = Math.Max(0, KindOf(c)); }
        }
        for (int i = 0; i < 4; i++)
        {
            // A carpet to the east, bit 1, skips the NE corner (mask 3) and the SE corner (mask
            // 6).
            if ((mask & CornerSides[i]) != 0) continue;
            np.Set(ground.X + CornerDx[i], ground.Y, ground.Z + CornerDz[i]);
            Block c = TopCarpet(ba, np);
            // Corner bits sit at 16 << i, which is bits 4..7. For example, a north carpet plus a
            // lone SW diagonal gives 1 | 64 = 65, loading form x65.
            if (c != null) { mask |= 16 << i; if (kind < 0) kind = Math.Max(0, KindOf(c)); }
        }
        return mask;
    }

    /// <summary>
    /// Spill only lies on soil, gravel, sand or stone with a solid top. The space
    /// above must be free of anything solid facing down, of snow and of fluid.
    /// </summary>
    public static bool SpillGround(IBlockAccessor ba, BlockPos ground)
    {
        Block b = ba.GetBlock(ground);
        if (b.BlockMaterial != EnumBlockMaterial.Soil && b.BlockMaterial != EnumBlockMaterial.Gravel && b.BlockMaterial != EnumBlockMaterial.Sand && b.BlockMaterial != EnumBlockMaterial.Stone) return false;
        // The ground needs a solid top face for the spill to rest on.
        if (!b.SideSolid[BlockFacing.UP.Index]) return false;
        var above = groundPos ?? (groundPos = new BlockPos(0));
        above.Set(ground.X, ground.Y + 1, ground.Z); above.dimension = ground.dimension;
        Block a = ba.GetBlock(above);
        if (a.SideSolid[BlockFacing.DOWN.Index] || a.BlockMaterial == EnumBlockMaterial.Snow) return false;
        // Any fluid in the block above blocks the spill.
        if (ba.GetBlock(above, BlockLayersAccess.Fluid)?.Id > 0) return false;
        return true;
    }

    /// <summary>
    /// Sets the spill on a bare ground block to the form its carpeted neighbours ask
    /// for. Ground that carries a carpet itself, asks for no spill, or cannot hold
    /// spill is left alone.
    /// </summary>
    public static void UpdateSpill(IBlockAccessor ba, BlockPos ground)
    {
        // Ground that has its own carpet never gets a spill.
        if (!Ready || TopCarpet(ba, ground) != null) return;
        int m = SpillWanted(ba, ground, out int kind);
        if (m == 0 || !SpillGround(ba, ground)) return;
        Block want = Spill(kind, m), have = TopSpill(ba, ground);
        // The decor is written only when the form changes, so repeated calls leave matching spills
        // untouched.
        if (want != null && (have == null || have.Id != want.Id)) ba.SetDecor(want, ground, BlockFacing.UP);
    }

    /// <summary>Any moss block of this mod.</summary>
    public static bool IsMoss(Block b) => b?.Code != null && b.Code.Domain == "talledex" && b.Code.Path.StartsWith("moss-", StringComparison.Ordinal);
    public static bool IsCarpet(Block b)
    { if (!IsMoss(b)) return false; var f = b.Variant?["form"]; return f == "carpet" || (f != null && f.Length >= 2 && f[0] == 'e' && char.IsDigit(f[1])); }
    public static int KindOf(Block b) => !IsMoss(b) ? -1 : System.Array.IndexOf(Kinds, b.Variant?["type"]);

    /// <summary>The carpet on top of a ground block, regardless of neighbour mask.</summary>
    public static Block TopCarpet(IBlockAccessor ba, BlockPos ground)
    {
        Block d = UpDecor(ba, ground);
        return IsCarpet(d) ? d : null;
    }

    /// <summary>Bit i set where the horizontal neighbour has a carpet on top (N,E,S,W = 0..3).</summary>
    public static int MaskAt(IBlockAccessor ba, BlockPos ground)
    {
        // Bits follow N = Z-1, E = X+1, S = Z+1, W = X-1.
        int m = 0; var p = maskPos ?? (maskPos = new BlockPos(0)); p.dimension = ground.dimension;
        p.Set(ground.X, ground.Y, ground.Z - 1); if (TopCarpet(ba, p) != null) m |= 1;
        p.Set(ground.X + 1, ground.Y, ground.Z); if (TopCarpet(ba, p) != null) m |= 2;
        p.Set(ground.X, ground.Y, ground.Z + 1); if (TopCarpet(ba, p) != null) m |= 4;
        p.Set(ground.X - 1, ground.Y, ground.Z); if (TopCarpet(ba, p) != null) m |= 8;
        return m;
    }

    /// <summary>Places a carpet on the ground block, fringes its sides, then updates the neighbours' masks and spills.</summary>
    public static void PlaceCarpet(IBlockAccessor ba, BlockPos ground, int kind)
    {
        if (!Ready) return;
        // With a negative kind, reuses the kind of the carpet already there. With no carpet, falls
        // back to kind 0.
        if (kind < 0) kind = Math.Max(0, KindOf(TopCarpet(ba, ground)));
        // The mask comes from the neighbours' carpets, so this carpet's edges match theirs.
        ba.SetDecor(Carpet(kind, MaskAt(ba, ground)), ground, BlockFacing.UP);
        Fringes(ba, ground, kind);
        // A fresh position is used here because Remask and UpdateSpill reuse the thread's scratch
        // positions through MaskAt and SpillWanted.
        var p = new BlockPos(ground.dimension);
        for (int i = 0; i < 4; i++)
        {
            BlockFacing f = BlockFacing.HORIZONTALS[i];
            p.Set(ground.X + f.Normali.X, ground.Y, ground.Z + f.Normali.Z);
            // Remask changes only carpeted neighbours, and UpdateSpill skips them. Together they
            // update every neighbour once.
            Remask(ba, p);
            UpdateSpill(ba, p);
        }
        // The diagonal neighbours' spills take this carpet as a corner.
        for (int i = 0; i < 4; i++)
        {
            p.Set(ground.X + CornerDx[i], ground.Y, ground.Z + CornerDz[i]);
            UpdateSpill(ba, p);
        }
    }

    /// <summary>Recompute a neighbouring carpet's variant without rebuilding anything else.</summary>
    public static void Remask(IBlockAccessor ba, BlockPos ground)
    {
        Block cur = TopCarpet(ba, ground);
        if (cur == null) return;
        // Keeps the neighbour's own kind and changes only its edge mask.
        Block want = Carpet(Math.Max(0, KindOf(cur)), MaskAt(ba, ground));
        if (want != null && want.Id != cur.Id) ba.SetDecor(want, ground, BlockFacing.UP);
    }

    /// <summary>
    /// Gives every open, dry side of the ground block a fringe. Other sides are
    /// checked one block up. If a solid stone, soil, gravel or wood block stands
    /// diagonally above on that side, its face toward the ground gets a climbing wrap.
    /// </summary>
    public static void Fringes(IBlockAccessor ba, BlockPos ground, int kind)
    {
        var np = new BlockPos(ground.dimension);
        for (int i = 0; i < 4; i++)
        {
            BlockFacing f = BlockFacing.HORIZONTALS[i];
            np.Set(ground.X + f.Normali.X, ground.Y, ground.Z + f.Normali.Z);
            // A side is open when the neighbour's facing side is not solid and holds no fluid. The
            // fringe goes on that side face of the ground block.
            if (!ba.GetBlock(np).SideSolid[f.Opposite.Index] && !(ba.GetBlock(np, BlockLayersAccess.Fluid)?.Id > 0)) { ba.SetDecor(Fringe(kind), ground, f); continue; }
            // Raising np.Y one block checks the block diagonally above. The next loop pass resets
            // np through Set.
            np.Y = ground.Y + 1; Block upper = ba.GetBlock(np), wrap = Climb(kind);
            if (wrap != null && upper.Id != 0 && upper.SideSolid[f.Opposite.Index] && !IsMoss(upper))
            {
                EnumBlockMaterial m = upper.BlockMaterial;
                // The wrap goes on the face of that upper block that points back toward the
                // carpet's column.
                if (m == EnumBlockMaterial.Stone || m == EnumBlockMaterial.Soil || m == EnumBlockMaterial.Gravel || m == EnumBlockMaterial.Wood) ba.SetDecor(wrap, np, f.Opposite);
            }
        }
    }
}
