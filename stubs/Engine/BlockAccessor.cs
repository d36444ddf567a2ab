/*
 * Stand-in game engine: a side's block accessor over the shared world. Liquids go to the fluid
 * layer; GetBlock gives the solid block, or the fluid where the solid layer is air. On the server,
 * SetBlock and BreakBlock tell the six neighbours (OnNeighbourBlockChange); the world-generation
 * accessor doesn't. BreakBlock records the block's drops.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn
{
    public partial class BlockAccessor : IWorldGenBlockAccessor
    {
        readonly WorldData world;
        readonly SideApi side;
        readonly bool notify;
        Registry Reg => side.Registry;

        public BlockAccessor(SideApi side, bool notifyNeighbours)
        {
            this.side = side;
            world = side.Game.World;
            notify = notifyNeighbours;
        }

        public int MapSizeY => world.MapSizeY;
        public void BeginColumn() { }

        public Block GetBlock(int x, int y, int z)
        {
            int id = world.GetId(x, y, z);
            if (id == 0) id = world.GetId(x, y, z, BlockLayersAccess.Fluid);
            return Reg.Get(id);
        }

        public Block GetBlock(BlockPos pos) => GetBlock(pos.X, pos.Y, pos.Z);

        public Block GetBlock(BlockPos pos, int layer) => layer switch
        {
            BlockLayersAccess.Fluid => Reg.Get(world.GetId(pos.X, pos.Y, pos.Z, BlockLayersAccess.Fluid)),
            BlockLayersAccess.Solid or BlockLayersAccess.SolidBlocks => Reg.Get(world.GetId(pos.X, pos.Y, pos.Z)),
            _ => GetBlock(pos)
        };

        public void SetBlock(int blockId, BlockPos pos)
        {
            var b = Reg.Get(blockId);
            SetBlock(blockId, pos, b.IsLiquid() ? BlockLayersAccess.Fluid : BlockLayersAccess.Solid);
        }

        public void SetBlock(int blockId, BlockPos pos, int layer)
        {
            if (!world.SetId(pos.X, pos.Y, pos.Z, blockId, layer)) return;
            if (blockId == 0 && layer != BlockLayersAccess.Fluid) world.ClearDecors(pos.X, pos.Y, pos.Z);
            if (notify) Notify(pos);
        }

        public void ExchangeBlock(int blockId, BlockPos pos) => world.SetId(pos.X, pos.Y, pos.Z, blockId);

        void Notify(BlockPos pos)
        {
            foreach (var f in BlockFacing.ALLFACES)
            {
                var n = new BlockPos(pos.X + f.Normali.X, pos.Y + f.Normali.Y, pos.Z + f.Normali.Z, pos.dimension);
                if (!world.InWorld(n.X, n.Y, n.Z)) continue;
                var nb = GetBlock(n);
                if (nb.Id == 0) continue;
                nb.OnNeighbourBlockChange(side.World, n, pos.Copy());
            }
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var b = GetBlock(pos);
            if (b.Id == 0) return;
            // The drops are only recorded through Game.Dropped, not spawned as item entities in
            // the world as the game does when a block is broken.
            var drops = b.GetDrops(side.World, pos, byPlayer, dropQuantityMultiplier);
            if (drops != null)
                foreach (var d in drops)
                    if (d != null) side.Game.Dropped(pos.Copy(), d);
            SetBlock(0, pos, b.IsLiquid() ? BlockLayersAccess.Fluid : BlockLayersAccess.Solid);
        }

        public bool BreakDecor(BlockPos pos, BlockFacing side = null, int? decorIndex = null)
        {
            var d = world.Decors(pos.X, pos.Y, pos.Z);
            if (d == null) return false;
            if (side == null && decorIndex == null) { world.ClearDecors(pos.X, pos.Y, pos.Z); return true; }
            int key = decorIndex ?? side.Index;
            bool removed = d.Remove(key);
            if (d.Count == 0) world.ClearDecors(pos.X, pos.Y, pos.Z);
            return removed;
        }

        public bool SetDecor(Block block, BlockPos position, BlockFacing onFace)
        {
            if (block == null || !world.InWorld(position.X, position.Y, position.Z)) return false;
            world.Decors(position.X, position.Y, position.Z, true)[onFace.Index] = block.Id;
            return true;
        }

        public Block GetDecor(BlockPos pos, int decorIndex)
        {
            var d = world.Decors(pos.X, pos.Y, pos.Z);
            return d != null && d.TryGetValue(decorIndex, out int id) ? Reg.Get(id) : null;
        }

        public Dictionary<int, Block> GetSubDecors(BlockPos position)
        {
            var d = world.Decors(position.X, position.Y, position.Z);
            if (d == null) return null;
            var r = new Dictionary<int, Block>();
            foreach (var kv in d) r[kv.Key] = Reg.Get(kv.Value);
            return r;
        }

        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => world.ChunkAt(pos.X, pos.Y, pos.Z);

        /// <summary>
        /// totalDays is never read, so every mode but WorldGenValues gives today's values, while
        /// the game can work out the climate for a supplied day.
        /// </summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
        {
            var c = world.Climate(pos);
            if (mode == EnumGetClimateMode.WorldGenValues) { c.Temperature = c.WorldGenTemperature; c.Rainfall = c.WorldgenRainfall; }
            return c;
        }

        public Vec4f GetLightRGBs(BlockPos pos) => world.Light(pos);
        public int GetRainMapHeightAt(BlockPos pos) => world.RainHeight(pos.X, pos.Z);
        public int GetRainMapHeightAt(int posX, int posZ) => world.RainHeight(posX, posZ);
        public Vec3d GetWindSpeedAt(BlockPos pos) => world.Wind(pos);
        public Vec3d GetWindSpeedAt(Vec3d pos) => world.Wind(pos.AsBlockPos);
        /// <summary>
        /// This only counts the call in Game.DirtyMarks; in the game, marking a block dirty gets it
        /// redrawn and sent again to players.
        /// </summary>
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => side.Game.DirtyMarks++;
    }
}
