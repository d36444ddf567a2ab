/*
 * Decorates map columns on the server that were generated before the forest and undergrowth
 * generators left their marks. When a column loads, OnColumnLoaded packs its coordinates into a
 * long and puts it on a capped, deduplicated queue. The tick listener Step then takes keys and
 * puts back columns that are unfinished, only partly loaded, or seen by a player. It hands one
 * remaining column per tick to Process, which marks claimed or already decorated columns and
 * otherwise runs and times both generators. Adapt then sets how long to wait before the next
 * column, and /lhgen switches a per-world flag kept in the save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TalleDex.Forest;
using TalleDex.Undergrowth;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TalleDex.Backfill
{
    public class OldChunks : ModSystem
    {
        /// <summary>
        /// Save-game key for the per-world switch; it is read with a default of true, so a world
        /// that never stored it has backfill on.
        /// </summary>
        const string WorldKey = "talledex-backfill-on";
        public static BackfillConfig Config = new BackfillConfig();

        ICoreServerAPI sapi;
        ForestDecor forest;
        UndergrowthGen under;
        /// <summary>
        /// The queue and the queued set move together, so a key in the queue is also in the set and
        /// a column is never queued twice; both are changed only under lock(queue).
        /// </summary>
        readonly Queue<long> queue = new Queue<long>();
        readonly HashSet<long> queued = new HashSet<long>();
        long listener;
        /// <summary>
        /// Reused position for Decorated's block lookups, so that scan allocates no positions.
        /// </summary>
        readonly BlockPos scratch = new BlockPos(0);
        readonly Stopwatch watch = new Stopwatch();

        /// <summary>
        /// Counters read only by Command for the status report.
        /// </summary>
        int done, skipClaim, skipPrior, dropped, slowed, lagPauses;
        double sumMs, maxMs;
        int curMs;
        /// <summary>
        /// All three are World.ElapsedMilliseconds values: nextAt is the earliest time for the next
        /// column, lastCall is the previous Step, and pauseUntil ends a lag pause.
        /// </summary>
        long nextAt, lastCall, pauseUntil;
        bool worldOn = true;

        public override bool ShouldLoad(EnumAppSide side) { return side == EnumAppSide.Server; }
        public override double ExecuteOrder() { return 0.7; }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            Config = ModConfigFile.Load<BackfillConfig>(api, "talledex-backfill.json");
            forest = api.ModLoader.GetModSystem<ForestDecor>(true);
            under = api.ModLoader.GetModSystem<UndergrowthGen>(true);
            api.Event.SaveGameLoaded += OnSaveLoaded;
            api.Event.ChunkColumnLoaded += OnColumnLoaded;
            // The listener always ticks at BaseMs; the adaptive curMs only moves nextAt, so
            // slowing down never re-registers the listener.
            curMs = BaseMs;
            listener = api.Event.RegisterGameTickListener(Step, BaseMs);
            api.ChatCommands.Create("lhgen")
                .WithDescription("Догенерация talledex в старых чанках (пни, сухостой, валежник, мох, заросли, тина): on / off в этом мире, без слова — состояние")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("what"))
                .HandleWith(a => TextCommandResult.Success(Command(a[0] as string)));
        }

        void OnSaveLoaded()
        {
            var save = sapi.WorldManager.SaveGame;
            worldOn = save.GetData(WorldKey, true);
            // Writing the value back stores the flag in the save even when it was only the
            // default.
            save.StoreData(WorldKey, worldOn);
            // A new save has no old columns, so the notice is logged only for existing worlds.
            if (!save.IsNew && worldOn && Config.On)
                sapi.Logger.Notification("[talledex] догенерация в старых чанках включена (выключить в этом мире — /lhgen off)");
        }

        public override void Dispose()
        {
            if (sapi == null) return;
            sapi.Event.SaveGameLoaded -= OnSaveLoaded;
            sapi.Event.ChunkColumnLoaded -= OnColumnLoaded;
            if (listener != 0) sapi.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }

        bool Active { get { return Config.On && worldOn && !WildSwitch.ServerOff; } }
        int BaseMs { get { return Math.Max(200, Config.IntervalMs); } }
        /// <summary>
        /// BaseMs is never below 200 and MaxMs never below BaseMs: IntervalMs 100 with
        /// MaxIntervalMs 150 gives 200 and 200.
        /// </summary>
        int MaxMs { get { return Math.Max(BaseMs, Config.MaxIntervalMs); } }

        /// <summary>
        /// Work is needed when either generator is ready and has not marked the column; a missing
        /// or unready generator never causes work.
        /// </summary>
        bool Needs(IMapChunk mc)
        {
            bool f = forest != null && forest.Ready && !GenMark.Has(mc, GenMark.Forest);
            bool u = under != null && under.Ready && !GenMark.Has(mc, GenMark.Under);
            return f || u;
        }

        void OnColumnLoaded(Vec2i coord, IWorldChunk[] chunks)
        {
            if (!Active || chunks == null || chunks.Length == 0) return;
            IMapChunk mc = chunks[0] != null ? chunks[0].MapChunk : null;
            if (mc == null || !Needs(mc)) return;
            // X goes in the high 32 bits and Y, cast to uint, in the low 32 so a negative Y does
            // not sign-fill X; Step decodes with key >> 32 and (int)key, e.g. (3, -1) becomes
            // 0x00000003FFFFFFFF and back.
            long key = ((long)coord.X << 32) | (uint)coord.Y;
            lock (queue)
            {
                if (queued.Contains(key)) return;
                // A full queue drops the column and counts it; it can return only through a later
                // load event.
                if (queue.Count >= Config.QueueCap) { dropped++; return; }
                queue.Enqueue(key); queued.Add(key);
            }
        }

        bool TryTake(out long key)
        {
            lock (queue)
            {
                key = 0;
                if (queue.Count == 0) return false;
                key = queue.Dequeue(); queued.Remove(key);
                return true;
            }
        }

        void Step(float dt)
        {
            long now = sapi.World.ElapsedMilliseconds;
            // Lag is how much later than one BaseMs period this call came, zero on the first call:
            // with BaseMs 500, calls at 1000 and 2300 give 800.
            long lag = lastCall == 0 ? 0 : now - lastCall - BaseMs;
            lastCall = now;
            // lastCall is updated before this return, so lag stays measured while idle.
            if (!Active || queue.Count == 0) return;
            // Each late tick starts a new pause of LagPauseMs from now, so repeated lag keeps
            // extending it.
            if (Config.LagMs > 0 && lag > Config.LagMs) { pauseUntil = now + Math.Max(0, Config.LagPauseMs); lagPauses++; }
            if (now < pauseUntil || now < nextAt) return;
            // Up to 16 keys are looked at per tick, but the method returns after the first column
            // that is actually processed.
            for (int i = 0; i < 16; i++)
            {
                long key;
                if (!TryTake(out key)) return;
                int cx = (int)(key >> 32), cz = (int)key;
                IServerMapChunk mc = sapi.WorldManager.GetMapChunk(cx, cz);
                // A vanished or already marked map chunk just drops its key.
                if (mc == null || !Needs(mc)) continue;
                // Columns still generating or with any vertical chunk unloaded go to the back of
                // the queue.
                if (mc.CurrentPass < EnumWorldGenPass.Done || !Loaded(cx, cz)) { Requeue(key); continue; }
                if (Watched(cx, cz)) { Requeue(key); continue; }
                // Adapt runs even for skipped columns (time -1), so nextAt is always set after one
                // is taken.
                Adapt(Process(mc, cx, cz), now);
                return;
            }
        }

        void Requeue(long key)
        {
            // Add fails for a key already present, which keeps the no-duplicate rule.
            lock (queue) { if (queued.Add(key)) queue.Enqueue(key); }
        }

        bool Loaded(int cx, int cz)
        {
            // Number of 32-block vertical chunks; MapSizeY 256 gives 8, all of which must be
            // loaded.
            int n = sapi.WorldManager.MapSizeY / 32;
            for (int cy = 0; cy < n; cy++)
                if (sapi.WorldManager.GetChunk(cx, cy, cz) == null) return false;
            return true;
        }

        // Не у тех, кто рядом, и не у тех, кто видит чанк.
        bool Watched(int cx, int cz)
        {
            // dx and dz are the player's distance to the column's 32x32 footprint, zero inside it.
            // Within MinPlayerDistance counts as watched and beyond SightDistance is ignored. In
            // between, the column is watched if a corner or its centre lies inside the view cone.
            // With a half-angle of 60 the threshold is cos 60 = 0.5, and 180 gives -1, which
            // admits every point except one straight behind.
            int x0 = cx * 32, z0 = cz * 32;
            int min = Config.MinPlayerDistance, sight = Config.SightDistance;
            double cos = Math.Cos(Math.Clamp(Config.ViewHalfAngle, 0f, 180f) * Math.PI / 180.0);
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                EntityPlayer ent = p != null ? p.Entity : null;
                if (ent == null) continue;
                IServerPlayer sp = p as IServerPlayer;
                // Only players fully in the Playing state are checked.
                if (sp == null || sp.ConnectionState != EnumClientState.Playing) continue;
                double ex = ent.Pos.X, ez = ent.Pos.Z;
                double dx = ex < x0 ? x0 - ex : ex > x0 + 32 ? ex - x0 - 32 : 0;
                double dz = ez < z0 ? z0 - ez : ez > z0 + 32 ? ez - z0 - 32 : 0;
                double d2 = dx * dx + dz * dz;
                if (d2 < (double)min * min) return true;
                if (d2 >= (double)sight * sight) continue;
                Vec3f v = ent.Pos.GetViewVector();
                double vlen = Math.Sqrt(v.X * v.X + v.Z * v.Z);
                // A view vector with almost no horizontal part, looking straight up or down, is
                // treated as watching.
                if (vlen < 0.001) return true;
                double fx = v.X / vlen, fz = v.Z / vlen;
                for (int i = 0; i < 5; i++)
                {
                    // For i 0 to 3, bit 0 picks x0 or x0+32 and bit 1 picks z0 or z0+32, giving
                    // the four corners; i = 4 is the centre.
                    double px = (i == 4 ? x0 + 16 : x0 + (i & 1) * 32) - ex;
                    double pz = (i == 4 ? z0 + 16 : z0 + (i >> 1) * 32) - ez;
                    double pl = Math.Sqrt(px * px + pz * pz);
                    if (pl < 0.001) return true;
                    if ((px * fx + pz * fz) / pl > cos) return true;
                }
            }
            return false;
        }

        bool Claimed(int cx, int cz)
        {
            var all = sapi.World.Claims?.All;
            if (all == null || all.Count == 0) return false;
            // The rectangle spans the column's full 32-block extent on both axes.
            HorRectanglei r = new HorRectanglei(cx * 32, cz * 32, cx * 32 + 32, cz * 32 + 32);
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].Intersects2d(r)) return true;
            return false;
        }

        void Adapt(double ms, long now)
        {
            // A negative time means the column was skipped untimed; the interval stays and only
            // nextAt moves.
            if (ms >= 0)
            {
                float slow = Config.SlowColumnMs;
                if (slow > 0 && ms > slow)
                {
                    int was = curMs;
                    // A slow column doubles the interval up to MaxMs: with BaseMs 500 and MaxMs
                    // 4000 it goes 500, 1000, 2000, 4000.
                    curMs = Math.Min(MaxMs, curMs * 2);
                    if (curMs != was) slowed++;
                }
                else if (slow <= 0 || ms < slow * 0.5)
                {
                    // Shrinks by a quarter toward BaseMs (4000 to 3000) only below half of
                    // SlowColumnMs or when slowing is off; between half and full it stays.
                    curMs = Math.Max(BaseMs, curMs * 3 / 4);
                }
            }
            // The 50 ms slack lets a tick landing slightly early still pass the nextAt check
            // instead of waiting a whole extra period.
            nextAt = now + curMs - 50;
        }

        double Process(IMapChunk mc, int cx, int cz)
        {
            // Claimed columns and those without height maps are marked, so they are never queued
            // again, and counted together.
            if (Claimed(cx, cz) || mc.WorldGenTerrainHeightMap == null || mc.RainHeightMap == null)
            { skipClaim++; Mark(mc); return -1; }
            if (Decorated(mc, cx, cz)) { skipPrior++; Mark(mc); return -1; }
            watch.Restart();
            try
            {
                // Each generator re-checks its own mark, so only the missing part runs.
                if (forest != null && forest.Ready && !GenMark.Has(mc, GenMark.Forest)) forest.DecorateOld(mc, cx, cz);
                if (under != null && under.Ready && !GenMark.Has(mc, GenMark.Under)) under.DecorateOld(mc, cx, cz);
            }
            catch (Exception e)
            {
                sapi.Logger.Warning("[talledex] догенерация колонны {0},{1} не удалась: {2}", cx, cz, e.Message);
                // A failed column is marked so it is not retried; its time still counts in the
                // statistics.
                Mark(mc);
            }
            watch.Stop();
            double ms = watch.Elapsed.TotalMilliseconds;
            done++; sumMs += ms;
            if (ms > maxMs) maxMs = ms;
            return ms;
        }

        void Mark(IMapChunk mc)
        {
            if (forest != null && forest.Ready) GenMark.Set(mc, GenMark.Forest);
            if (under != null && under.Ready) GenMark.Set(mc, GenMark.Under);
        }

        // Если на поверхности колонны уже стоят наши блоки, она уже украшена.
        static readonly string[] GenPrefixes = { "stump-", "snag-", "grassclump-", "tallplant-", "tina-", "pondscum-", "floatsticks", "driftwood", "waterplant-" };

        /// <summary>
        /// Walks all 1024 cells of the 32x32 column; lx = i &amp; 31 and lz = i &gt;&gt; 5, so i =
        /// 37 is cell (5, 1). It checks the block above the world-gen terrain height and the blocks
        /// at and above the rain height.
        /// </summary>
        bool Decorated(IMapChunk mc, int cx, int cz)
        {
            IBlockAccessor acc = sapi.World.BlockAccessor;
            ushort[] th = mc.WorldGenTerrainHeightMap, rh = mc.RainHeightMap;
            int x0 = cx * 32, z0 = cz * 32;
            for (int i = 0; i < 1024; i++)
            {
                int lx = i & 31, lz = i >> 5;
                if (GenOnly(acc.GetBlock(scratch.Set(x0 + lx, th[i] + 1, z0 + lz)))) return true;
                int ry = rh[i];
                if (GenOnly(acc.GetBlock(scratch.Set(x0 + lx, ry, z0 + lz))) ||
                    GenOnly(acc.GetBlock(scratch.Set(x0 + lx, ry + 1, z0 + lz)))) return true;
            }
            return false;
        }

        /// <summary>
        /// Only blocks in the talledex domain whose path starts with a listed prefix count; entries
        /// without a dash match any path that begins with that word.
        /// </summary>
        static bool GenOnly(Block b)
        {
            AssetLocation c = b != null ? b.Code : null;
            if (c == null || c.Domain != "talledex") return false;
            for (int i = 0; i < GenPrefixes.Length; i++)
                if (c.Path.StartsWith(GenPrefixes[i], StringComparison.Ordinal)) return true;
            return false;
        }

        string Command(string what)
        {
            // Only the words on and off change state; any other word or none just reports status.
            if (what == "on" || what == "off")
            {
                worldOn = what == "on";
                sapi.WorldManager.SaveGame.StoreData(WorldKey, worldOn);
                // Switching off also empties the queue, so nothing pending runs after a later on.
                if (!worldOn) lock (queue) { queue.Clear(); queued.Clear(); }
                return worldOn ? "догенерация в этом мире включена: старые чанки украшаются по мере загрузки, не на глазах у игроков" : "догенерация в этом мире выключена (очередь очищена)";
            }
            string state = !Config.On ? "выключена в talledex-backfill.json" : !worldOn ? "выключена в этом мире (/lhgen on)" : WildSwitch.ServerOff ? "стоит: talledex выключен (/lhwildall)" : "работает";
            return $"догенерация: {state}\nв очереди {queue.Count}, украшено {done}, пропущено приватов/без карты высот {skipClaim}, уже были украшены {skipPrior}, не влезло в очередь {dropped}"
                + (done > 0 ? $"\nвремя на колонну: среднее {sumMs / done:0.0} мс, наибольшее {maxMs:0.0} мс" : "")
                + $"\nшаг сейчас — раз в {curMs} мс (от {BaseMs} до {MaxMs}); замедлялась {slowed} раз из-за колонн дольше {Config.SlowColumnMs:0.#} мс"
                + $"\nпаузы из-за просадки тиков сервера: {lagPauses}" + PauseLeft();
        }

        string PauseLeft()
        {
            long left = pauseUntil - sapi.World.ElapsedMilliseconds;
            // Integer seconds plus one, so 1500 ms left shows as 2 s and 999 ms as 1 s.
            return left > 0 ? $", сейчас пауза ещё {left / 1000 + 1} с" : "";
        }
    }
}
