/*
 * Implements a drift block that grows in eighth-block steps under heavy snowfall, ages between
 * powder, wet and crust, melts in warmth and partly sinks under walkers. OnLoaded reads each block
 * type's state and height variants once and builds its collision boxes. A static table, filled
 * lazily by Resolve and cleared by Reset, maps a state and height to a drift block, and a height
 * to a vanilla snow layer. ShouldReceiveServerGameTicks decides every change and passes the target
 * block in a TerrainTick, which OnServerGameTick applies only if the block is still there. Growth
 * is capped by a noise-based ceiling per column and by the four horizontal neighbours, and
 * TryGrowVanilla lets vanilla snow layers join the same growth.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Terrain;

/// <summary>
/// Just-fallen snow: one block that passes through 1/8-block steps to match <c>snowLevel</c>
/// 1…8, in one of three states (powder, wet, crust).
/// </summary>
public class BlockDrift : Block
{
    /// <summary>
    /// The order is the index used by Get: 0 powder, 1 wet, 2 crust.
    /// </summary>
    private static readonly string[] States = { "powder", "wet", "crust" };

    public string State { get; private set; }
    public int Height { get; private set; }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        State = Variant["state"] ?? States[0];
        // A missing or unparsable height leaves 0, which the clamp raises to a one-eighth drift.
        int.TryParse(Variant["height"], out int height);
        Height = GameMath.Clamp(height, 1, 8);

        // Makes the game treat the drift as snow of this many eighths.
        snowLevel = Height;

        // Powder and wet snow give way under a body; crust does not.
        float height8 = Height / 8f;
        // Example: powder of height 8 gives 1 - 0.75 = 0.25, a quarter-block sink box; powder of
        // height 6 gives 0, and wet of height 4 gives 0.05, below one sixteenth, so a walker
        // passes straight through; crust never sinks.
        float sink = State == "powder" ? 0.75f : (State == "wet" ? 0.45f : 0f);
        float give = Math.Max(0f, height8 - sink);

        sinkBoxes = give < 0.0625f
            ? Array.Empty<Cuboidf>()
            : new[] { new Cuboidf(0f, 0f, 0f, 1f, give, 1f) };
        // Used for particles and whenever something rests on the drift.
        fullBoxes = new[] { new Cuboidf(0f, 0f, 0f, 1f, height8, 1f) };
    }

    private Cuboidf[] sinkBoxes, fullBoxes;

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor ba, BlockPos pos)
    {
        // Snow or a solid block resting on top keeps the drift at its full height.
        Block above = ba.GetBlock(pos.UpCopy(1));
        return above.Snow() || above.SideSolid[BlockFacing.DOWN.Index] ? fullBoxes : sinkBoxes;
    }

    public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor ba, BlockPos pos) => fullBoxes;

    /// <summary>
    /// Falling snow never replaces a drift; drifts grow only through their own ticks.
    /// </summary>
    public override Block GetSnowCoveredVariant(BlockPos pos, float snowLevel) => this;

    /// <summary>
    /// Left empty so vanilla snow-level updates never swap the drift for another block.
    /// </summary>
    public override void PerformSnowLevelUpdate(IBlockAccessor ba, BlockPos pos, Block newBlock, float snowLevel)
    {
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        Item item = world.GetItem(new AssetLocation("game", "snowball-snow"));
        // One snowball per two eighths of height.
        int count = Height / 2;
        return item == null || count <= 0 ? Array.Empty<ItemStack>() : new[] { new ItemStack(item, count) };
    }

    // --- block lookup --------------------------------------------------------------------

    public static void Reset()
    {
        // The next Resolve then looks every block up again.
        table = null;
        vanillaLayer = null;
    }

    private static Block[,] table;
    private static Block[] vanillaLayer;
    private const int NoiseSeed = 9137;

    private static void Resolve(IWorldAccessor world)
    {
        if (table != null) return;

        // Height index 0 is left unused, so heights 1 to 8 index directly.
        var result = new Block[States.Length, 9];
        for (int s = 0; s < States.Length; s++)
        {
            for (int h = 1; h <= 8; h++)
            {
                result[s, h] = world.GetBlock(new AssetLocation("talledex", $"drift-{States[s]}-{h}"));
            }
        }

        var vanilla = new Block[8];
        // Only vanilla layers 1 to 7 are cached, and index 0 stays unused.
        for (int h = 1; h <= 7; h++)
        {
            vanilla[h] = world.GetBlock(new AssetLocation("game", "snowlayer-" + h));
        }

        // Assigned last, so that a set table means both arrays are filled.
        vanillaLayer = vanilla;
        table = result;
    }

    public static Block Get(IWorldAccessor world, string state, int height)
    {
        Resolve(world);
        // Any state other than powder or wet maps to crust.
        int s = state == States[0] ? 0 : (state == States[1] ? 1 : 2);
        // Out-of-range heights are clamped, so 0 gives height 1 and 12 gives height 8.
        return table[s, GameMath.Clamp(height, 1, 8)];
    }

    /// <summary>
    /// Returns the block one eighth lower. Height 0 returns null, which OnServerGameTick turns into
    /// air. Heights 1 to 3 in a lower block become a vanilla snow layer, while a cap (second)
    /// always stays a wet drift.
    /// </summary>
    private static Block Melted(IWorldAccessor world, int height, bool second)
    {
        Resolve(world);
        if (height <= 0) return null;
        if (!second && height <= 3 && vanillaLayer[height] != null) return vanillaLayer[height];
        return Get(world, States[1], height);
    }

    /// <summary>
    /// The ground's ceiling for snow here, between 6 and 16 eighths of a block, taken from two
    /// octaves of noise over the horizontal position.
    /// </summary>
    private static int MaxHeight(BlockPos pos)
    {
        // Two noise octaves are weighted 0.8 and 0.2, shifted down by 0.2 and stretched by 1/0.6
        // into 0..1.
        float a = GameMath.Clamp((TerrainClimate.Noise(pos.X, pos.Z, 18f, NoiseSeed) * 0.8f + TerrainClimate.Noise(pos.X, pos.Z, 6f, 9138) * 0.2f - 0.2f) / 0.6f, 0f, 1f);
        // Smoothstep scaled to 0..10 plus 6 gives 6..16 eighths; for example, a = 0.5 gives 6 + 5
        // = 11.
        return 6 + (int)Math.Round(a * a * (3f - 2f * a) * 10f);
    }

    private static int Step(float precip)
    {
        // Eighths added per growth step: 3 at rainfall 0.8 or more, otherwise 2.
        return precip >= 0.8f ? 3 : 2;
    }

    /// <summary>
    /// One position per thread is reused for lookups; each call overwrites it, so callers read the
    /// block before the next use.
    /// </summary>
    [ThreadStatic]
    private static BlockPos scratch;
    private static BlockPos Scratch => scratch ??= new BlockPos(0);

    /// <summary>
    /// Returns the neighbour's snow depth in eighths on a 0..16 scale across two blocks, measured
    /// from baseY.
    /// </summary>
    private static int NeighbourLevel(IBlockAccessor ba, int x, int baseY, int z)
    {
        Block nb = ba.GetBlock(Scratch.Set(x, baseY, z));
        if (nb is BlockDrift d)
        {
            if (d.Height < 8) return d.Height;
            // A full drift counts together with a drift cap above it.
            return ba.GetBlock(Scratch.Set(x, baseY + 1, z)) is BlockDrift cap
                ? 8 + cap.Height
                : 8;
        }
        if (nb.Snow()) return Math.Min(16, (int)Math.Round(nb.snowLevel));
        // A solid block counts as a full two-block wall.
        if (nb.Id != 0 && nb.SideSolid[BlockFacing.UP.Index] && nb.SideSolid[BlockFacing.NORTH.Index]) return 16;
        return 0;
    }

    private static bool SlopeAllows(IBlockAccessor ba, BlockPos pos, int baseY, int myLevel)
    {
        for (int i = 0; i < 4; i++)
        {
            BlockFacing f = BlockFacing.HORIZONTALS[i];
            int nb = NeighbourLevel(ba, pos.X + f.Normali.X, baseY, pos.Z + f.Normali.Z);
            // Each neighbour may sit at most 2 eighths below this level: level 6 fails next to 3,
            // because 3 + 2 < 6.
            if (nb + 2 < myLevel) return false;
        }
        return true;
    }

    // --- diagnostics -----------------------------------------------------------------------

    public static string Info(IWorldAccessor world, BlockPos pos)
    {
        // Builds a player-facing report of the local ceiling, the current rainfall and
        // temperature, and the growth thresholds; a missing climate reads as zeros.
        ClimateCondition cond = TerrainClimate.Now(world, pos);
        TerrainConfig cfg = TerrainSystem.Config;
        return $"сугробы: потолок здесь {MaxHeight(pos)}/8 бл., снегопад сейчас {cond?.Rainfall ?? 0:0.00} при {cond?.Temperature ?? 0:0.0} °C " +
            $"(растут с {cfg.HeavySnow:0.00}, второй блок — с {cfg.VeryHeavySnow:0.00}, только при ≤ 0,5 °C)";
    }

    // --- growth ------------------------------------------------------------------------------

    private static string FreshState(float temp)
    {
        // Snow falling above -1.5 °C starts wet, colder snow starts as powder.
        return temp > -1.5f ? States[1] : States[0];
    }

    /// <summary>
    /// Turns a vanilla snow layer under heavy snowfall into a drift a few eighths higher, or
    /// returns null.
    /// </summary>
    public static Block TryGrowVanilla(Block layer, IWorldAccessor world, BlockPos pos, System.Random rnd)
    {
        // Only vanilla snow layers from the game domain qualify.
        if (layer.Code?.Domain != "game" || !layer.Code.Path.StartsWith("snowlayer-", StringComparison.Ordinal)) return null;
        TerrainConfig cfg = TerrainSystem.Config;
        if (cfg.DriftRate <= 0f) return null;
        // A rain-map height above the layer means the column is covered, so only open-sky layers
        // grow.
        if (world.BlockAccessor.GetRainMapHeightAt(pos) > pos.Y) return null;
        ClimateCondition cond = TerrainClimate.Now(world, pos);
        if (cond == null || cond.Temperature > 0.5f || cond.Rainfall < cfg.HeavySnow) return null;
        if (MaxHeight(pos) <= (int)layer.snowLevel) return null;
        if (!SlopeAllows(world.BlockAccessor, pos, pos.Y, (int)layer.snowLevel)) return null;
        // Example: with HeavySnow 0.5, rainfall 0.75 and DriftRate 1, the chance is 0.15 + 0.6 ×
        // 0.25 / 0.5 = 0.45; the 0.05 floor keeps the divisor positive as HeavySnow nears 1.
        double chance = (0.15 + 0.6 * (cond.Rainfall - cfg.HeavySnow) / Math.Max(0.05, 1f - cfg.HeavySnow)) * cfg.DriftRate;
        if (rnd.NextDouble() > chance) return null;
        // Example: a layer of 3 in rainfall 0.9 steps by 3 to 6, limited by the ceiling.
        return Get(world, FreshState(cond.Temperature), Math.Min(MaxHeight(pos), (int)layer.snowLevel + Step(cond.Rainfall)));
    }

    // --- weather -----------------------------------------------------------------------------

    public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, System.Random rnd, out object extra)
    {
        extra = null;
        if (world.Side != EnumAppSide.Server || !TerrainSystem.Config.Drifts || WildSwitch.ServerOff) return false;

        TerrainConfig cfg = TerrainSystem.Config;
        IBlockAccessor ba = world.BlockAccessor;
        ClimateCondition cond = TerrainClimate.Now(world, pos);
        if (cond == null) return false;
        float temp = cond.Temperature;
        float precip = cond.Rainfall;

        Block above = ba.GetBlock(Scratch.Set(pos.X, pos.Y + 1, pos.Z));
        // Snow above means this block is buried inside a deeper stack.
        bool deeper = (above is BlockDrift) || above.Snow();
        bool open = ba.GetRainMapHeightAt(pos) <= pos.Y;
        // This block is the cap on top of a full drift.
        bool isCap = ba.GetBlock(Scratch.Set(pos.X, pos.Y - 1, pos.Z)) is BlockDrift;

        if (!deeper && open && temp <= 0.5f && precip >= cfg.HeavySnow && cfg.DriftRate > 0f)
        {
            // Counted in eighths over both blocks; a second block only grows in very heavy snow.
            int eighths = (isCap ? 8 : 0) + Height;
            // A cap, or a lower block already at 8, can only grow in the second block.
            bool second = isCap || Height == 8;
            // A cap measures its slope from the block below, so both sides use the same 0..16
            // scale.
            if (eighths < MaxHeight(pos) && (!second || precip >= cfg.VeryHeavySnow) && SlopeAllows(ba, pos, isCap ? pos.Y - 1 : pos.Y, eighths))
            {
                double chance = (0.15 + 0.6 * (precip - cfg.HeavySnow) / Math.Max(0.05, 1f - cfg.HeavySnow)) * cfg.DriftRate;
                if (rnd.NextDouble() < chance)
                {
                    string s = FreshState(temp);
                    // Growth never exceeds the ceiling: 14 eighths under a ceiling of 15 with a
                    // step of 3 gains only 1.
                    int gain = Math.Min(Step(precip), MaxHeight(pos) - eighths);
                    if (Height < 8)
                    {
                        // A lower block at 7 gaining 3 stops at 8, and the surplus is dropped.
                        extra = new TerrainTick { To = Get(world, s, Math.Min(8, Height + gain)) };
                        return true;
                    }
                    // Full height reached: place a cap in the empty cell above.
                    if (!isCap && above.Id == 0)
                    {
                        // To keeps the lower block unchanged; OnServerGameTick places Above and
                        // returns before To is used.
                        extra = new TerrainTick { To = this, Above = Get(world, s, Math.Min(8, gain)) };
                        return true;
                    }
                }
            }
            // During active growth conditions the block neither ages nor melts on this tick.
            return false;
        }

        if (temp > 0.5f)
        {
            // A covered block does not melt; it only turns wet.
            if (deeper)
            {
                // Each tick has a 20 % chance to turn a buried, non-wet block wet.
                if (State != States[1] && rnd.NextDouble() < 0.2)
                {
                    extra = new TerrainTick { To = Get(world, States[1], Height) };
                    return true;
                }
                return false;
            }
            bool exposed = open && precip > 0.05f;
            // Example: at 4.5 °C the base is 0.5 × 0.5 = 0.25; open sky with rainfall 0.5 adds
            // 0.1, for 0.35. The base stops rising at 8.5 °C.
            double melt = GameMath.Clamp((temp - 0.5f) / 8f, 0f, 1f) * 0.5 + (exposed ? 0.2 * precip : 0);
            if (rnd.NextDouble() > melt) return false;
            // Loses one eighth; a height of 1 becomes air.
            extra = new TerrainTick { To = Melted(world, Height - 1, isCap) };
            return true;
        }

        // Below the melting point the block only ages: wet snow freezes to crust, powder near
        // zero turns wet, and dry cold powder slowly crusts over.
        if (State == States[1] && temp < -2f && rnd.NextDouble() < 0.4)
        {
            extra = new TerrainTick { To = Get(world, States[2], Height) };
            return true;
        }
        if (State == States[0] && temp > -1.5f && rnd.NextDouble() < 0.3)
        {
            extra = new TerrainTick { To = Get(world, States[1], Height) };
            return true;
        }
        // Crusting of dry powder is rare, at 4 % scaled by humidity.
        if (State == States[0] && temp > -8f && precip < 0.05f
            && rnd.NextDouble() < 0.04 * TerrainClimate.Humidity(world, pos))
        {
            extra = new TerrainTick { To = Get(world, States[2], Height) };
            return true;
        }
        return false;
    }

    public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
    {
        // Only ticks queued by ShouldReceiveServerGameTicks carry a TerrainTick.
        if (!(extra is TerrainTick tick)) return;
        IBlockAccessor ba = world.BlockAccessor;
        // The block may have changed since the tick was queued.
        if (ba.GetBlock(pos).Id != Id) return;
        if (tick.Above != null)
        {
            BlockPos up = pos.UpCopy(1);
            // The cap is placed only if the cell above is still empty.
            if (ba.GetBlock(up).Id == 0) ba.SetBlock(tick.Above.BlockId, up);
            return;
        }
        // A null target becomes block id 0, which is air.
        ba.SetBlock(tick.To?.BlockId ?? 0, pos);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        // Only a change in the block directly below matters.
        if (neibpos.Y != pos.Y - 1) return;
        // A cap resting on a full drift stays.
        if (world.BlockAccessor.GetBlock(neibpos) is BlockDrift under && under.Height == 8) return;
        Block b = world.BlockAccessor.GetBlock(neibpos);
        // Air, liquid or a top face that is not solid below breaks the drift without a player, so
        // its drops still follow GetDrops.
        if (b.Id == 0 || b.IsLiquid() || !b.SideSolid[BlockFacing.UP.Index])
        {
            world.BlockAccessor.BreakBlock(pos, null);
        }
    }
}

internal static class BlockExt
{
    /// <summary>
    /// Treats null as not snow; anything made of the snow material counts, including vanilla layers
    /// and drifts.
    /// </summary>
    public static bool Snow(this Block b) => b != null && b.BlockMaterial == EnumBlockMaterial.Snow;
}
