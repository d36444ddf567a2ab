/*
 * Stand-in for the game's API (Vintagestory.API.Common): asset names, registry objects, blocks,
 * items, mod systems, chat command types and the small enums and delegates the mod names. Written
 * from the mod's callers; plain but working.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public delegate bool ActionBoolReturn();
    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T t1);

    public class AssetLocation
    {
        public string Domain { get; set; }
        public string Path { get; set; }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            if (i < 0) { Domain = "game"; Path = domainAndPath; }
            else { Domain = domainAndPath.Substring(0, i); Path = domainAndPath.Substring(i + 1); }
        }

        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation o && o.Domain == Domain && o.Path == Path;
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(AssetLocation left, AssetLocation right) =>
            ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        public static bool operator !=(AssetLocation left, AssetLocation right) => !(left == right);
        public static implicit operator string(AssetLocation loc) => loc?.ToString();
    }

    public abstract class RegistryObject
    {
        public AssetLocation Code;
        public RelaxedReadOnlyDictionary<string, string> Variant = new(new Dictionary<string, string>());
    }

    public abstract class CollectibleObject : RegistryObject
    {
        public ThreeBytes LightHsv;
        public FastVec3f TopMiddlePos = new FastVec3f(0.5f, 1f, 0.5f);
        public JsonObject Attributes;
        public virtual int Id => 0;
        public virtual bool IsLiquid() => false;
        public virtual void OnLoaded(ICoreAPI api) { }
    }

    public enum EnumMatterState { Solid = 0, Liquid = 1, Gas = 2 }

    public class Block : CollectibleObject
    {
        public int BlockId;
        public EnumBlockMaterial BlockMaterial;
        public string EntityClass;
        public string LiquidCode;
        public int LiquidLevel;
        public int Replaceable;
        public SmallBoolArray SideSolid = new SmallBoolArray(true);
        public float snowLevel;
        public EnumMatterState MatterState;
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public override int Id => BlockId;
        public override bool IsLiquid() => MatterState == EnumMatterState.Liquid;

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetCollisionBoxes(blockAccessor, pos);
        /// <summary>
        /// This stub always gives no drops, whereas the game's Block drops what its drop list
        /// names, which by default is the block itself.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => Array.Empty<ItemStack>();
        public virtual Block GetSnowCoveredVariant(BlockPos pos, float snowLevel) => this;
        public virtual void PerformSnowLevelUpdate(IBlockAccessor ba, BlockPos pos, Block newBlock, float snowLevel)
        {
            if (newBlock != null && newBlock.Id != Id) ba.ExchangeBlock(newBlock.Id, pos);
        }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        public virtual bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
        {
            extra = null;
            return false;
        }
        public virtual void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null) { }
        public override string ToString() => Code?.ToString() ?? "air";
    }

    public class Item : CollectibleObject
    {
        public int ItemId;
        public override int Id => ItemId;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ItemStack(Item item, int stacksize = 1) { Collectible = item; StackSize = stacksize; }
        public ItemStack(Block block, int stacksize = 1) { Collectible = block; StackSize = stacksize; }
        public override string ToString() => StackSize + "x " + Collectible?.Code;
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
    }

    public static class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int Fluid = 2;
        public const int SolidBlocks = 3;
    }

    public class Caller
    {
        public IPlayer Player { get; set; }
        public EnumCallerType Type;
    }

    public enum EnumCallerType { Player = 0, Console = 1 }

    public delegate void ChunkColumnGenerationDelegate(IChunkColumnGenerateRequest request);
    public delegate void ChunkColumnLoadedDelegate(Vec2i chunkCoord, IWorldChunk[] chunks);
    public delegate void WorldGenThreadDelegate(IChunkProviderThread chunkProvider);
    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);
    public delegate void EntityDespawnDelegate(Entity entity, EntityDespawnData reasonData);
    public delegate void PlayerDeathDelegate(IServerPlayer byPlayer, DamageSource damageSource);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate bool TrySpawnEntityDelegate(IBlockAccessor blockAccessor, ref EntityProperties properties, Vec3d spawnPosition, long herdId);
    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public class Climate
    {
        /// <summary>Rain fall falls off with height above sea level (plain stand-in rule).</summary>
        public static int GetRainFall(int rainfall, int y) => Math.Max(0, rainfall - Math.Max(0, y - 110) / 4);

        /// <summary>Unscaled 0..255 maps to -20..40 °C, cooling 1 °C per 15 blocks above sea level.</summary>
        public static float GetScaledAdjustedTemperatureFloat(int unscaledTemp, int distToSealevel) =>
            unscaledTemp / 255f * 60f - 20f - Math.Max(0, distToSealevel) / 15f;

        /// <summary>Inverse of the scale above, without the height part.</summary>
        public static int DescaleTemperature(float celsius) => (int)Math.Round((celsius + 20f) / 60f * 255f);
    }

    public class ClimateCondition
    {
        public float Temperature;
        public float Rainfall;
        public float WorldgenRainfall;
        public float WorldGenTemperature;
        public float ForestDensity;
        public float RainCloudOverlay;
    }

    public class DamageSource { }

    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public enum EnumBlockMaterial
    {
        Air = 0, Soil = 1, Gravel = 2, Sand = 3, Wood = 4, Leaves = 5, Stone = 6, Ore = 7, Liquid = 8,
        Snow = 9, Ice = 10, Metal = 11, Mantle = 12, Plant = 13, Glass = 14, Ceramic = 15, Cloth = 16,
        Lava = 17, Brick = 18, Fire = 19, Meta = 20, Other = 21
    }

    public enum EnumDespawnReason { Death = 0, Combusted = 1, OutOfRange = 2, PickedUp = 3, Unload = 4, Disconnect = 5, Expire = 6, Removed = 7 }
    public enum EnumGameMode { Guest = 0, Survival = 1, Creative = 2, Spectator = 3 }
    public enum EnumGetClimateMode { WorldGenValues = 0, NowValues = 1, ForSuppliedDateValues = 2, ForSuppliedDate_TemperatureOnly = 3 }
    public enum EnumSeason { Spring = 0, Summer = 1, Fall = 2, Winter = 3 }
    public enum EnumSoundType { Sound = 0, Music = 1, Ambient = 2, Weather = 3 }

    public class EntityControls
    {
        public virtual bool Sneak { get; set; }
        public virtual bool Sprint { get; set; }
    }

    public class EntityStats
    {
        /// <summary>Category → code → value, as the mod sets and removes them.</summary>
        public readonly Dictionary<string, Dictionary<string, float>> Values = new();

        /// <summary>
        /// The persistent argument is ignored in this stub, whereas the game saves a persistent
        /// modifier with the entity.
        /// </summary>
        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            if (!Values.TryGetValue(category, out var d)) Values[category] = d = new Dictionary<string, float>();
            d[code] = value;
            return this;
        }

        public EntityStats Remove(string category, string code)
        {
            if (Values.TryGetValue(category, out var d)) d.Remove(code);
            return this;
        }

        /// <summary>1 plus the sum of the category's modifiers, as the game blends them.</summary>
        public float GetBlended(string category)
        {
            float v = 1f;
            if (Values.TryGetValue(category, out var d)) foreach (var x in d.Values) v += x;
            return v;
        }
    }

    public interface IParticlePropertiesProvider { }

    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public float LifeLength;
        public float MinSize, MaxSize;
        public Vec3d MinPos = new Vec3d();
        public Vec3d AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f();
        public Vec3f AddVelocity = new Vec3f();
        public float GravityEffect;
        public float Bounciness { get; set; }
    }

    public abstract class ModSystem
    {
        protected ModSystem() { }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface ILogger
    {
        void Error(string format, params object[] args);
        void Notification(string format, params object[] args);
        void Notification(string message);
        void Warning(string format, params object[] args);
        void Warning(string message);
    }

    // ---------------- chat commands ----------------

    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        /// <summary>Takes what it needs from the words left; gives the parsed value.</summary>
        object Parse(Queue<string> words);
    }

    public abstract class ArgumentParserBase : ICommandArgumentParser
    {
        protected ArgumentParserBase(string argName) { ArgName = argName; }
        public string ArgName { get; }
        public abstract object Parse(Queue<string> words);
    }

    public class WordArgParser : ArgumentParserBase
    {
        readonly bool optional;
        public WordArgParser(string argName, bool isMandatoryArg) : base(argName) { optional = !isMandatoryArg; }
        /// <summary>
        /// An absent word gives null in this stub whether or not the argument is mandatory, whereas
        /// the game's parser reports a missing mandatory argument as an error.
        /// </summary>
        public override object Parse(Queue<string> words) => words.Count > 0 ? words.Dequeue() : null;
    }

    public class CommandArgumentParsers
    {
        public WordArgParser OptionalWord(string argName) => new WordArgParser(argName, false);
    }

    public interface IChatCommand
    {
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand RequiresPlayer();
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand WithAlias(params string[] name);
        IChatCommand WithArgs(params ICommandArgumentParser[] args);
        IChatCommand WithDescription(string description);
    }

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string name);
    }

    public enum EnumCommandStatus { Success = 0, Error = 1 }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public object[] Parsers = Array.Empty<object>();
        public object this[int index] => index < Parsers.Length ? Parsers[index] : null;
    }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public object Data;
        public string ErrorCode;

        public static TextCommandResult Error(string message, string errorCode = "") =>
            new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };

        public static TextCommandResult Success(string message = "", object data = null) =>
            new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
    }
}
