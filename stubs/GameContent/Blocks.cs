/*
 * Stand-in for the game's own block classes that the mod patches by name
 * (Vintagestory.GameContent): soil, snow layer and forest floor, each declaring its own random
 * tick methods as the game's do, plus a plain leaves class. The stand-in's ticks are plain: soil
 * and forest floor do nothing of their own, a snow layer under open warm sky melts away.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockWithGrassOverlay : Block { }

    public partial class BlockSoil : BlockWithGrassOverlay
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
        {
            extra = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null) { }
    }

    public class BlockLayered : Block { }

    public partial class BlockSnowLayer : BlockLayered
    {
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            int.TryParse(Variant["height"], out int h);
            snowLevel = h;
        }

        /// <summary>A layer under open sky above 4 °C melts, one tick at a time.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
        {
            extra = null;
            var cond = world.BlockAccessor.GetClimateAt(pos);
            return cond != null && cond.Temperature > 4f && world.BlockAccessor.GetRainMapHeightAt(pos) <= pos.Y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
        {
            world.BlockAccessor.SetBlock(0, pos);
        }
    }

    public partial class BlockForestFloor : Block
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
        {
            extra = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null) { }
    }
}
