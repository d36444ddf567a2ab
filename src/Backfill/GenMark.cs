/*
 * Marks map chunks with one-byte mod-data flags under the Forest and Under keys, so a fill pass
 * can tell which chunks it has already done. Has and Set read and write these flags. Wild tests
 * whether what lies above a block in a 32 by 32 chunk is open air or tree cover, and NaturalGround
 * tests whether a block is plain game terrain.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Backfill
{
    public static class GenMark
    {
        public const string Forest = "talledex-gen-forest";
        public const string Under = "talledex-gen-under";

        static readonly byte[] One = new byte[] { 1 };
        // префиксы кодов природного грунта
        static readonly string[] Natural = { "soil-", "forestfloor-", "rock-", "gravel-", "sand-", "peat-", "rawclay-", "muddygravel", "sludgygravel" };

        public static bool Has(IMapChunk mc, string key)
        {
            // Any stored value counts as marked, and a null chunk reads as unmarked.
            return mc?.GetModdata(key) != null;
        }

        public static void Set(IMapChunk mc, string key)
        {
            if (mc == null) return;
            // MarkDirty so the flag is saved with the chunk.
            mc.SetModdata(key, One);
            mc.MarkDirty();
        }

        // над точкой только воздух, листва или ствол
        public static bool Wild(IBlockAccessor ba, BlockPos scratch, ushort[] rainH, int x0, int z0, int x, int z, int y)
        {
            if (rainH == null) return false;
            // rainH holds one height per column, indexed z*32+x with chunk-local x and z; x0 and
            // z0 are the chunk's world origin.
            int top = rainH[z * 32 + x];
            // Example: for y 70, a rain-map top of 70 or lower means nothing above, so the result
            // is true; a top of 71 is the block directly above, and is looked at.
            if (top <= y) return true;
            Block topBlock = ba.GetBlock(scratch.Set(x0 + x, top, z0 + z));
            if (topBlock == null) return false;    // соседний чанк еще не сгенерирован — решит следующий проход
            if (topBlock.Id == 0)
                return true;
            if (topBlock.BlockMaterial == EnumBlockMaterial.Leaves)
                return true;
            AssetLocation tc = topBlock.Code;
            if (tc == null) return false;
            // Grown game logs and any of the mod's snag blocks count as tree cover.
            if (tc.Domain == "game" && tc.Path.StartsWith("log-grown-", System.StringComparison.Ordinal)) return true;
            return tc.Domain == "talledex" && tc.Path.StartsWith("snag-", System.StringComparison.Ordinal);
        }

        public static bool NaturalGround(Block g)
        {
            AssetLocation c = g?.Code;
            // Only base-game blocks without a block entity can count as natural ground.
            if (c == null || c.Domain != "game" || g.EntityClass != null) return false;
            string p = c.Path;
            for (int i = 0; i < Natural.Length; i++)
                if (p.StartsWith(Natural[i], System.StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
