/*
 * Hooks the server's random block ticks with Harmony so that soil can turn to mud or grow
 * forest-floor cover, and snow layers can build drifts. Each ShouldReceiveServerGameTicks prefix
 * runs off the main thread and decides whether to change the block. If it will, it stores the
 * decision in the out argument and forces a true result. The matching OnServerGameTick prefix then
 * applies that stored decision. The forest floor only gets the decision prefix and queues its
 * change onto the main thread itself. Config is loaded and migrated before any patch is applied,
 * and every decision prefix records its run time in a TickStat that the chat command prints.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TalleDex.Terrain
{
    public class TerrainSystem : ModSystem
    {
        /// <summary>
        /// Used both to create the Harmony instance and to remove exactly these patches in Dispose.
        /// </summary>
        public const string HarmonyId = "talledex.terrain";

        /// <summary>
        /// Static so the static patch methods can read it; it is replaced with the file contents on
        /// every server start.
        /// </summary>
        public static TerrainConfig Config = new();
        public override double ExecuteOrder() => 0.2;

        Harmony harmony;

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("TalleDexMud", typeof(BlockMud));
            api.RegisterBlockClass("TalleDexDrift", typeof(BlockDrift));
        }

        // Кэши id живут между сессиями: одиночная игра возвращается в тот же
        //  процесс с новым реестром блоков, поэтому их сбрасываем.
        static void ResetBlockCaches()
        {
            Forest.MossKit.Reset();
            Forest.ForestGrowth.Reset();
            BlockDrift.Reset();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            ResetBlockCaches();
            Config = ModConfigFile.Load<TerrainConfig>(api, "talledex-terrain.json");
            // One-time migration: a file below version 2 has VeryHeavySnow changed from 0.75 to
            // 0.55 only if it still equals 0.75 (within 0.0001), so a value edited by hand is
            // kept; saving with Version 2 keeps this from running again.
            if (Config.Version < 2 && !ModConfigFile.Unread.Contains("talledex-terrain.json"))
            {
                if (Math.Abs(Config.VeryHeavySnow - 0.75f) < 0.0001f)
                    Config.VeryHeavySnow = 0.55f;
                Config.Version = 2;
                ModConfigFile.Save(api, Config, "talledex-terrain.json");
            }
            TerrainClimate.Clear();
            api.ChatCommands.Create("lhterrain")
                .WithDescription("Местность (talledex): что сейчас видят грязь и сугробы там, где вы стоите — дожди, пороги, снегопад")
                .RequiresPrivilege(Privilege.chat).RequiresPlayer()
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("reset"))
                .HandleWith(a =>
                {
                    // OptionalWord yields null when no word is typed, so the cast gives null and
                    // the command falls through to the readings.
                    if (a[0] as string == "reset")
                    {
                        // A missing player and a player without the privilege both fail the !=
                        // true test, so only controlserver holders can clear the counters.
                        if (a.Caller.Player?.HasPrivilege(Privilege.controlserver) != true)
                            return TextCommandResult.Error("сброс замера — только с правом controlserver");
                        SoilStat.Reset(); FloorStat.Reset(); SnowStat.Reset();
                        return TextCommandResult.Success("замер тиков сброшен");
                    }
                    var bp = a.Caller.Player.Entity.Pos.AsBlockPos;
                    // Moves the probe up to the rain map height of the player's column, so the mud
                    // and drift readings describe the exposed surface rather than the block at the
                    // player's feet.
                    bp.Y = api.World.BlockAccessor.GetRainMapHeightAt(bp);
                    return TextCommandResult.Success(
                        BlockMud.Info(api.World, bp) + "\n"
                        + BlockDrift.Info(api.World, bp)
                        + "\nзамер случайных тиков (с запуска или /lhterrain reset):\n  "
                        + SoilStat + "\n  " + FloorStat + "\n  " + SnowStat);
                });
            harmony = new Harmony(HarmonyId);
            Patch(api, "Vintagestory.GameContent.BlockSoil", nameof(SoilShould), nameof(SoilTick));
            Patch(api, "Vintagestory.GameContent.BlockSnowLayer", nameof(SnowShould), nameof(SnowTick));

            // Лесная подстилка гонит свой тик, не наследуя от почвы, — патчим
            //  ShouldReceiveServerGameTicks и у неё. PatchShould берёт метод
            //  типа или предка, но не из Block.
            PatchShould(api, "Vintagestory.GameContent.BlockForestFloor", nameof(FloorShould));
        }

        /// <summary>
        /// Patches a type only when both its decision method and its tick method resolve, because a
        /// decision prefix without its tick prefix would leave stored results that nothing applies.
        /// Any failure is logged and that feature stays off.
        /// </summary>
        void Patch(ICoreServerAPI api, string typeName, string should, string tick)
        {
            try
            {
                var t = AccessTools.TypeByName(typeName);
                var s = AccessTools.Method(t, "ShouldReceiveServerGameTicks");
                var k = AccessTools.Method(t, "OnServerGameTick");
                if (s == null || k == null)
                {
                    api.Logger.Warning("[talledex] {0}: нет методов тика — местность для него выключена", typeName);
                    return;
                }
                harmony.Patch(s, prefix: new HarmonyMethod(GetType(), should));
                harmony.Patch(k, prefix: new HarmonyMethod(GetType(), tick));
            }
            catch (Exception e)
            {
                api.Logger.Error("[talledex] патч {0} не встал: {1}", typeName, e);
            }
        }

        void PatchShould(ICoreServerAPI api, string typeName, string should)
        {
            try
            {
                var t = AccessTools.TypeByName(typeName);
                // Prefers a method declared on the type itself, then falls back to one inherited
                // from an ancestor.
                var m = t != null
                    ? (AccessTools.DeclaredMethod(t, "ShouldReceiveServerGameTicks")
                       ?? AccessTools.Method(t, "ShouldReceiveServerGameTicks"))
                    : null;
                // Refusing Block's own method matters because patching it would run the prefix for
                // every block type in the game.
                if (m == null || m.DeclaringType == typeof(Block))
                {
                    api.Logger.Warning("[talledex] {0}: нет своего метода тика — рост леса на нём выключен", typeName);
                    return;
                }
                harmony.Patch(m, prefix: new HarmonyMethod(GetType(), should));
            }
            catch (Exception e) { api.Logger.Error("[talledex] патч {0} не встал: {1}", typeName, e); }
        }

        public override void Dispose()
        {
            // UnpatchAll with the id removes only the patches made under HarmonyId.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            ResetBlockCaches();
        }

        /// <summary>
        /// Wraps the body so every call is timed, including early returns. The returned bool is
        /// Harmony's continue flag: true lets the vanilla method run.
        /// </summary>
        static bool SoilShould(Block __instance, IWorldAccessor world,
            BlockPos pos, Random offThreadRandom, ref object extra, ref bool __result)
        {
            var t0 = TickStat.Start();
            bool runVanilla = SoilShouldBody(__instance, world, pos, offThreadRandom, ref extra, ref __result);
            SoilStat.Stop(t0);
            return runVanilla;
        }

        static bool SoilShouldBody(Block __instance, IWorldAccessor world,
            BlockPos pos, Random offThreadRandom, ref object extra, ref bool __result)
        {
            // Client-side calls and any exception fall back to the vanilla behaviour.
            if (world.Side != EnumAppSide.Server) return true;
            try
            {
                // Mud is gated by config and the server switch and takes priority. Forest growth
                // is tried only when no mud change is chosen, and it is not gated by those two
                // flags.
                var to = (Config.Mud && !WildSwitch.ServerOff)
                    ? BlockMud.TryWetten(__instance, world, pos, offThreadRandom) : null;
                // Returning false skips the vanilla decision, and __result true requests the tick
                // that will later receive this extra.
                if (to != null) { extra = new TerrainTick { To = to }; __result = true; return false; }
                var grow = Forest.ForestGrowth.Try(__instance, world, pos, offThreadRandom);
                if (grow == null) return true;
                extra = grow;
                __result = true;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Dispatches on the type of extra. Anything that is neither forest growth nor a
        /// TerrainTick, such as a decision made by the vanilla method, returns true so the vanilla
        /// tick handles it.
        /// </summary>
        static bool SoilTick(IWorldAccessor world, BlockPos pos, object extra)
        {
            if (extra is Forest.ForestGrowthTick grow)
            {
                Forest.ForestGrowth.Apply(world, grow);
                return false;
            }
            if (extra is not TerrainTick t) return true;
            BlockMud.Apply(world, pos, t.To);
            return false;
        }

        /// <summary>
        /// Shared static counters that every prefix writes and that /lhterrain reads and resets.
        /// </summary>
        public static readonly TickStat SoilStat = new("почва (грязь, мох, валежник)");
        public static readonly TickStat FloorStat = new("лесная подстилка (мох)");
        public static readonly TickStat SnowStat = new("снег (сугробы)");

        /// <summary>
        /// Always returns true, so the forest floor's own tick decision is left unchanged; growth
        /// is applied separately.
        /// </summary>
        static bool FloorShould(Block __instance, IWorldAccessor world,
            BlockPos pos, Random offThreadRandom)
        {
            if (world.Side != EnumAppSide.Server) return true;
            var t0 = TickStat.Start();
            try
            {
                var grow = Forest.ForestGrowth.Try(__instance, world, pos, offThreadRandom);
                if (grow != null)
                {
                    // Случайный тик выполняется вне основного потока — применяем
                    //  через очередь основного потока.
                    world.Api.Event.EnqueueMainThreadTask(() =>
                    {
                        Forest.ForestGrowth.Apply(world, grow);
                    }, "talledex-forest");
                }
            }
            catch { }
            // Placed after the catch so the timing is still recorded when growth throws.
            FloorStat.Stop(t0);
            return true;
        }

        static bool SnowShould(Block __instance, IWorldAccessor world,
            BlockPos pos, Random offThreadRandom, ref object extra, ref bool __result)
        {
            // Checked before the timer starts, so calls with drifts disabled are not counted in
            // SnowStat.
            if (!Config.Drifts || WildSwitch.ServerOff || world.Side != EnumAppSide.Server) return true;
            var t0 = TickStat.Start();
            try
            {
                var to = BlockDrift.TryGrowVanilla(__instance, world, pos, offThreadRandom);
                if (to == null) return true;
                extra = new TerrainTick { To = to };
                __result = true;
                return false;
            }
            catch { return true; }
            finally { SnowStat.Stop(t0); }
        }

        static bool SnowTick(IWorldAccessor world, BlockPos pos, object extra)
        {
            if (extra is not TerrainTick t) return true;
            // A stored tick with no target block, or with Above set, is consumed without changing
            // anything, and the vanilla tick is still skipped.
            if (t.To == null || t.Above != null) return false;
            // Снег мог уйти, пока случайный тик крутился в другом потоке:
            //  меняем блок, только если на месте всё ещё снег.
            if (BlockExt.Snow(world.BlockAccessor.GetBlock(pos)))
                world.BlockAccessor.ExchangeBlock(t.To.BlockId, pos);
            return false;
        }
    }

    /// <summary>
    /// Carries the block chosen by a decision prefix to the matching tick prefix through the game's
    /// extra argument.
    /// </summary>
    public class TerrainTick
    {
        public Block To;
        public Block Above;
    }

    /// <summary>
    /// Accumulates call count, total time and worst time for one prefix, all in Stopwatch ticks.
    /// </summary>
    public sealed class TickStat
    {
        public readonly string Name;
        long calls;
        long ticks;
        long maxTicks;

        public TickStat(string name)
        {
            Name = name;
        }

        public static long Start() => Stopwatch.GetTimestamp();

        public void Stop(long t0)
        {
            long dt = Stopwatch.GetTimestamp() - t0;
            calls++;
            ticks += dt;
            if (dt > maxTicks) maxTicks = dt;
        }

        public void Reset()
        {
            calls = ticks = maxTicks = 0;
        }

        /// <summary>
        /// Converts ticks with Stopwatch.Frequency. For example, at 10,000,000 ticks per second,
        /// 5,000,000 ticks over 1000 calls prints 500.0 ms in total and 500.00 µs on average. The
        /// zero-call case returns early, so the average never divides by zero.
        /// </summary>
        public override string ToString()
        {
            long n = calls;
            double totalMs = ticks * 1000d / Stopwatch.Frequency;
            double worstUs = maxTicks * 1e6 / Stopwatch.Frequency;
            if (n == 0) return Name + ": вызовов не было";
            return $"{Name}: {n} вызовов, всего {totalMs:0.0} мс, в среднем {totalMs * 1000d / n:0.00} мкс, худший {worstUs:0} мкс";
        }
    }
}
