/*
 * Defines a block class, registered as TalleDexGone, whose blocks remove themselves on their next
 * server tick, plus the settings object for the undergrowth feature.
 */
using System.Collections.Concurrent;
using System;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace TalleDex.Undergrowth;

/// <summary>
/// A block that removes itself on its next server tick.
/// </summary>
public class BlockGone : Block
{
    public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
    {
        extra = null;
        // Always asks for ticks and passes no extra data to the tick.
        return true;
    }

    public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
    {
        // The id check leaves the position alone if another block has already taken it; otherwise
        // the position becomes block id 0.
        if (world.BlockAccessor.GetBlock(pos).Id == BlockId)
            world.BlockAccessor.SetBlock(0, pos);
    }
}

public class UndergrowthBlocks : ModSystem
{
    public override void Start(ICoreAPI api) => api.RegisterBlockClass("TalleDexGone", typeof(BlockGone));
}

public class UndergrowthConfig
{
    public bool On = true;
    public float Dry = 1f, Reed = 1f, Lodged = 1f, Tall = 1f, Water = 1f;
    public int Version = 2;
}
