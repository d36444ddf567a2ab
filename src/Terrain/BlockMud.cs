/*
 * Implements mud: vanilla soil under open sky turns to mud after enough recent rain and dries back
 * to the same soil once the rain has stayed away. A mud block's code carries the soil's variant
 * (soil-medium-normal becomes mud-medium-normal), so each mud knows the soil it came from.
 * TryWetten decides off the main thread and Apply changes the block on it; the mud's own
 * ShouldReceiveServerGameTicks decides drying and passes the soil in a TerrainTick, which
 * OnServerGameTick applies only if the mud is still there.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Terrain;

/// <summary>
/// Mud from rain-soaked soil.
/// </summary>
public class BlockMud : Block
{
    private const string SoilPrefix = "soil-", MudPrefix = "mud-";

    /// <summary>
    /// The soil this mud dries back to, read from the code once.
    /// </summary>
    public AssetLocation SoilCode { get; private set; }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        SoilCode = SoilOf(this);
    }

    private static AssetLocation SoilOf(Block mud)
    {
        string path = mud?.Code?.Path;
        return path != null && path.StartsWith(MudPrefix, StringComparison.Ordinal)
            ? new AssetLocation("game", SoilPrefix + path.Substring(MudPrefix.Length))
            : null;
    }

    /// <summary>
    /// Off the main thread: the mud block this vanilla soil becomes, or null. It needs open sky and
    /// recent rain at both thresholds, then passes a 30 % roll.
    /// </summary>
    public static Block TryWetten(Block soil, IWorldAccessor world, BlockPos pos, Random rnd)
    {
        AssetLocation c = soil.Code;
        if (c == null || c.Domain != "game" || !c.Path.StartsWith(SoilPrefix, StringComparison.Ordinal)) return null;
        // A rain map above the soil means a roof or another block keeps the rain off.
        if (world.BlockAccessor.GetRainMapHeightAt(pos) > pos.Y) return null;
        TerrainConfig cfg = TerrainSystem.Config;
        Wet wet = TerrainClimate.Recent(world, pos);
        if (wet.Rain36h < cfg.MudRain36h || wet.Rain12h < cfg.MudRain12h) return null;
        if (rnd.NextDouble() > 0.3) return null;
        // Null when the mod has no mud for this soil.
        return world.GetBlock(new AssetLocation("talledex", MudPrefix + c.Path.Substring(SoilPrefix.Length)));
    }

    /// <summary>
    /// Main thread: puts the mud in, only if the soil it was made from is still there.
    /// </summary>
    public static void Apply(IWorldAccessor world, BlockPos pos, Block to)
    {
        if (to == null) return;
        AssetLocation soil = SoilOf(to);
        if (soil != null && world.BlockAccessor.GetBlock(pos).Code == soil)
            world.BlockAccessor.ExchangeBlock(to.BlockId, pos);
    }

    public static string Info(IWorldAccessor world, BlockPos pos)
    {
        // The recent rains around the position against the thresholds, in hours of full rain.
        Wet wet = TerrainClimate.Recent(world, pos);
        TerrainConfig cfg = TerrainSystem.Config;
        return $"грязь: дожди здесь за 36 ч — {wet.Rain36h:0.0}, за 12 ч — {wet.Rain12h:0.0} ч ливня " +
            $"(раскисает с {cfg.MudRain36h:0.0} и {cfg.MudRain12h:0.0}, подсыхает ниже {cfg.DryRain36h:0.0}; только под открытым небом)";
    }

    // --- drying -------------------------------------------------------------------------------

    public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random rnd, out object extra)
    {
        extra = null;
        if (world.Side != EnumAppSide.Server || !TerrainSystem.Config.Mud || WildSwitch.ServerOff || SoilCode == null) return false;
        // Covered mud gets no rain, so it dries whatever the area's rains.
        bool open = world.BlockAccessor.GetRainMapHeightAt(pos) <= pos.Y;
        if (open && TerrainClimate.Recent(world, pos).Rain36h >= TerrainSystem.Config.DryRain36h) return false;
        if (rnd.NextDouble() > 0.3) return false;
        Block soil = world.GetBlock(SoilCode);
        if (soil == null) return false;
        extra = new TerrainTick { To = soil };
        return true;
    }

    public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
    {
        if (!(extra is TerrainTick tick) || tick.To == null) return;
        // The block may have changed since the tick was decided.
        if (world.BlockAccessor.GetBlock(pos).Id != Id) return;
        world.BlockAccessor.ExchangeBlock(tick.To.BlockId, pos);
    }
}
