/*
 * Tracks each player's cold exposure on the server once a second. The bodyTemp attribute tree
 * drives a numbness timer, which maps to a 0–1 progress value. Progress sets a walk-speed penalty,
 * periodic nods and a drowsy level written into a shared effects tree. Standing still long enough
 * while affected, or reaching full progress, calls a knockout delegate that reflection finds in
 * the companion add-on. When that add-on reports the player awake, numbness restarts partway.
 * State is a dictionary keyed by player UID and is dropped on join, disconnect, death, creative or
 * spectator mode, or when the server switch is off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace TalleDex
{
    /// <summary>
    /// Конфиг — talledex-cold.json, читается один раз при старте.
    /// </summary>
    public class HypothermiaConfig
    {
        public bool Enabled = true;
        public float ColdBelow = 5f;         // на сколько градусов ниже нормы тела — уже холод
        public float ChillSeconds = 120f;    // сколько копится онемение до первых симптомов
        public float FadeSeconds = 60f;      // за сколько секунд после этого доходит до обморока
        public float StillSeconds = 6f;      // сколько стоять без движения, чтобы упасть
        public float FaintSeconds = 40f;     // длительность обморока
        public float Slow = 0.5f;            // потолок замедления ходьбы
        public float NodEvery = 12f;         // среднее между покачиваниями
        public float Nod = 1.5f;             // длина покачивания
        public float RelapseAt = 0.3f;       // с какой доли прогресса начинает очнувшийся
    }

    /// <summary>Чистая логика без движка.</summary>
    public static class HypothermiaRules
    {
        /// <summary>
        /// Numbness grows by dt while cold and not warming. Otherwise it drains at 4 per second
        /// when warming, or 1.5 per second when not, and never goes below 0. For example, 10 with
        /// dt 1 while warming gives 6.
        /// </summary>
        public static float NextNumb(float numb, bool cold, bool warming, float dt) =>
            cold && !warming ? numb + dt : Math.Max(0f, numb - dt * (warming ? 4f : 1.5f));

        /// <summary>
        /// Progress is the share of FadeSeconds spent past ChillSeconds, clamped to 0–1. With
        /// defaults, numb 150 gives 30 / 60 = 0.5. FadeSeconds is floored at 1, so a zero setting
        /// cannot divide by zero.
        /// </summary>
        public static float Progress(float numb, float chillSeconds, float fadeSeconds)
        {
            var over = Math.Max(0f, numb - chillSeconds);
            return over <= 0f ? 0f : Math.Min(1f, over / Math.Max(1f, fadeSeconds));
        }

        /// <summary>Уже шатает и стоит смирно — или замёрз до конца.</summary>
        public static bool Down(float pr, float still, float need) =>
            pr >= 1f || (pr > 0.33f && still >= need);

        /// <summary>
        /// Упасть можно только стоя на земле: не верхом и не в воде.
        /// </summary>
        public static bool CanFaintHere(bool mounted, bool onGround, bool inLiquid) =>
            !mounted && onGround && !inLiquid;

        /// <summary>Во время покачивания — полная остановка, иначе замедление.</summary>
        public static float WalkPenalty(bool nodding, bool inLiquid, float slow) =>
            nodding && !inLiquid ? -1f : -slow;
    }

    /// <summary>
    /// Holds per-player progress between ticks. NodIn counts down to the next nod, and NodLeft
    /// counts down to the end of the current one. Still accumulates seconds without horizontal
    /// movement, and a nonzero Faint marks a knockout in progress.
    /// </summary>
    internal class HypothermiaState
    {
        public float Numb;          // накопленное онемение, с
        public float NodIn;
        public float NodLeft;
        public float Still;
        public float Faint;
        /// <summary>
        /// True from the first symptom message until the player warms back to zero progress or
        /// faints.
        /// </summary>
        public bool Fading;
        public double X;            // прошлая точка — для подсчёта неподвижности
        public double Z;
        /// <summary>
        /// Body temperatures from the last 20 ticks; their minimum is used to detect warming.
        /// </summary>
        public readonly Queue<float> Temps = new();
    }

    public class HypothermiaSystem : ModSystem
    {
        private const string Stat = "talledex-cold";   // ключ модификатора скорости и ошибок
        private const string FxTree = "lhvervaFx";   // общее дерево эффектов drowsy/nod
        private const string KoLeft = "lhkoLeft";    // lhjustice ставит отсчёт КО; 0 = встал
        private const float Tick = 1f;
        /// <summary>
        /// A flag in the entity's unsynced Attributes marking that this system wrote to the effects
        /// tree, so Clear touches the tree only in that case.
        /// </summary>
        private const string FxMine = "talledexColdFx";

        private HypothermiaConfig cfg = new();
        private readonly Dictionary<string, HypothermiaState> states = new();
        private ICoreServerAPI sapi;

        /// <summary>
        /// Reflection results shared by all instances. The search runs once per process, and
        /// koWarned limits the missing-delegate notice to one log line.
        /// </summary>
        private static FieldInfo koField;
        private static bool koSearched;
        private static bool koWarned;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        /// <summary>
        /// With Enabled false nothing is registered. At 1000 ms per tick, the 20-sample temperature
        /// window covers about 20 seconds.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            cfg = ModConfigFile.Load<HypothermiaConfig>(api, "talledex-cold.json");
            if (!cfg.Enabled) return;
            api.Event.RegisterGameTickListener(OnTick, 1000);
            api.Event.PlayerNowPlaying += Drop;
            api.Event.PlayerDisconnect += Drop;
            api.Event.PlayerDeath += (p, _) => Drop(p);
        }

        /// <summary>
        /// Removes the walk-speed modifier and any effects this system set, then forgets the state,
        /// so a rejoining or respawning player starts at zero numbness.
        /// </summary>
        private void Drop(IServerPlayer p)
        {
            if (p == null) return;
            if (p.Entity != null) Clear(p.Entity);
            states.Remove(p.PlayerUID);
        }

        private void OnTick(float dt)
        {
            // Флаг снят — только снять с игроков следы (walkspeed, эффекты),
            // состояние забыть: вернувшийся с флагом начнёт с нуля
            if (WildSwitch.ServerOff)
            {
                if (states.Count == 0) return;
                foreach (var pl in sapi.World.AllOnlinePlayers)
                    if (pl.Entity != null && states.ContainsKey(pl.PlayerUID)) Clear(pl.Entity);
                states.Clear();
                return;
            }
            foreach (var pl in sapi.World.AllOnlinePlayers)
            {
                if (pl is not IServerPlayer p) continue;
                if (p.ConnectionState != EnumClientState.Playing) continue;
                var e = p.Entity;
                if (e == null) continue;
                // An exception for one player is logged, and the loop moves on to the others.
                try { Update(p, e, dt); }
                catch (Exception ex) { sapi.Logger.Warning("[talledex] холод {0}: {1}", p.PlayerName, ex.Message); }
            }
        }

        private void Update(IServerPlayer p, EntityPlayer e, float dt)
        {
            states.TryGetValue(p.PlayerUID, out var s);

            var tree = e.WatchedAttributes.GetTreeAttribute("bodyTemp");
            // Dead players, players without a bodyTemp tree, and creative or spectator players are
            // not tracked; any state they already have is cleared.
            bool away = !e.Alive || tree == null || p.WorldData.CurrentGameMode is EnumGameMode.Creative or EnumGameMode.Spectator;

            if (away)
            {
                if (s != null) { Clear(e); states.Remove(p.PlayerUID); }
                return;
            }
            // State is created only once the player qualifies.
            s ??= states[p.PlayerUID] = new HypothermiaState();

            // The body's normal temperature comes from the entity type attributes and falls back
            // to 37.
            float normal = e.Properties?.Attributes?["defaultBodyTemperature"].AsFloat(37f) ?? 37f;
            float temp = tree.GetFloat("bodytemp", normal);
            s.Temps.Enqueue(temp);
            while (s.Temps.Count > 20) s.Temps.Dequeue();
            float min = float.MaxValue;
            foreach (var t in s.Temps) min = Math.Min(min, t);
            // With normal 37 and ColdBelow 5, cold means 32 or lower. Warming means the current
            // reading is more than 0.05 above the lowest in the window, so a rise counts even
            // while the player is still cold.
            bool cold = temp <= normal - cfg.ColdBelow;
            bool warming = temp > min + 0.05f;

            // Пока в обмороке — держим эффекты; очнулся — прогресс возвращается к RelapseAt.
            if (s.Faint > 0f)
            {
                // The companion add-on keeps KoLeft above zero during its knockout. Until it
                // drops, effects stay at full and nothing else in the update runs.
                if (e.WatchedAttributes.GetFloat(KoLeft, 0f) > 0f)
                {
                    SetFx(e, s, "drowsy", 1f);
                    SetFx(e, s, "nod", 1f);
                    return;
                }
                s.Faint = 0f;
                // Numb is set so that progress restarts at RelapseAt: with defaults, 120 + 60 ×
                // 0.3 = 138 gives 0.3. NextNumb below then adjusts it in the same tick.
                s.Numb = cfg.ChillSeconds + cfg.FadeSeconds * cfg.RelapseAt;
                s.NodIn = NextNod(0f);
                s.NodLeft = 0f;
                s.Still = 0f;
                SetFx(e, s, "nod", 0f);
            }

            s.Numb = HypothermiaRules.NextNumb(s.Numb, cold, warming, dt);
            float pr = HypothermiaRules.Progress(s.Numb, cfg.ChillSeconds, cfg.FadeSeconds);

            if (pr <= 0f)
            {
                // согрелся — снять эффекты
                if (s.Fading) { Clear(e); s.Fading = false; }
                return;
            }
            bool inLiquid = e.FeetInLiquid || e.Swimming;

            // On the first tick with progress, the position is recorded as the stillness baseline
            // and the warning is sent once.
            if (!s.Fading)
            {
                s.Fading = true;
                s.NodIn = NextNod(pr);
                s.X = e.ServerPos.X;
                s.Z = e.ServerPos.Z;
                Say(p, "Холод пробирает до костей. Веки тяжелеют, мысли путаются — скорее к огню, иначе не устоять на ногах.", "The cold seeps into your bones. Your eyelids grow heavy — get to a fire, or you will collapse.");
            }

            // Either an active nod runs down and clears its effect, or the countdown to the next
            // nod runs and starts a new nod lasting Nod seconds.
            if (s.NodLeft > 0f)
            {
                s.NodLeft -= dt;
                if (s.NodLeft <= 0f) SetFx(e, s, "nod", 0f);
            }
            else if ((s.NodIn -= dt) <= 0f)
            {
                s.NodLeft = cfg.Nod;
                SetFx(e, s, "nod", cfg.Nod);
                s.NodIn = NextNod(pr);
            }

            // The penalty rises from 30% to 100% of Slow as progress grows. With Slow 0.5 and
            // progress 0.5 it is 0.325. During a nod on land it becomes -1, a full stop.
            float want = cfg.Slow * (0.3f + 0.7f * pr);
            e.Stats?.Set("walkspeed", Stat, HypothermiaRules.WalkPenalty(s.NodLeft > 0f, inLiquid, want), false);

            double dx = e.ServerPos.X - s.X, dz = e.ServerPos.Z - s.Z;
            s.X = e.ServerPos.X;
            s.Z = e.ServerPos.Z;
            // Moving more than 0.3 blocks horizontally in one tick resets stillness, except during
            // a nod, when stillness keeps accruing regardless.
            s.Still = s.NodLeft <= 0f && dx * dx + dz * dz > 0.09 ? 0f : s.Still + dt;

            float need = Math.Max(1f, cfg.StillSeconds);
            // Drowsiness combines progress and stillness, capped at 1. For example, progress 0.5
            // and 3 of 6 still seconds give 0.25 + 0.225 + 0.3 = 0.775.
            SetFx(e, s, "drowsy", Math.Min(1f, 0.25f + 0.45f * pr + 0.60f * s.Still / need));

            // A faint is triggered by full progress, or by progress past 0.33 after standing still
            // for need seconds. It happens only when the player is on the ground, not mounted and
            // not in liquid.
            if (HypothermiaRules.Down(pr, s.Still, need)
                && HypothermiaRules.CanFaintHere(e.MountedOn != null, e.OnGround, inLiquid))
                Faint(p, e, s);
        }

        /// <summary>
        /// The nod interval is NodEvery (at least 3), shortened by up to half as progress grows and
        /// randomised by ±25%. NodEvery 12 at full progress gives 4.5 to 7.5 seconds.
        /// </summary>
        private float NextNod(float pr) => Math.Max(3f, cfg.NodEvery) * (1f - 0.5f * pr) * (0.75f + 0.5f * (float)sapi.World.Rand.NextDouble());

        private void Faint(IServerPlayer p, EntityPlayer e, HypothermiaState s)
        {
            var ko = KnockOut();
            if (ko == null)
            {
                // нет lhjustice — остаётся только замедление
                if (!koWarned) { koWarned = true; sapi.Logger.Notification("[talledex] обморок от холода: нет lhjustice (LHBridge.KnockOut) — только тяжёлый шаг"); }
                return;
            }
            // State is reset before the delegate is called, so the next tick sees Faint set and
            // waits on KoLeft.
            e.Stats?.Remove("walkspeed", Stat);
            s.Fading = false;
            s.NodLeft = 0f;
            s.Still = 0f;
            s.Faint = cfg.FaintSeconds;
            SetFx(e, s, "drowsy", 1f);
            SetFx(e, s, "nod", 1f);
            Say(p, "В глазах меркнет, веки смыкаются… Вы теряете сознание от холода.", "Your vision darkens and your eyes close… You pass out from the cold.");
            ko(e, cfg.FaintSeconds);
        }

        /// <summary>
        /// Ищет делегат LHCore.LHBridge.KnockOut через рефлексию, один раз.
        /// </summary>
        private static Action<Entity, float> KnockOut()
        {
            // The search runs only once. The field itself is read on every call, so a delegate
            // assigned after the search is still picked up. However, a type not yet loaded at the
            // first search is never found.
            if (!koSearched)
            {
                koSearched = true;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = a.GetType("LHCore.LHBridge", false);
                    if (t == null) continue;
                    koField = t.GetField("KnockOut", BindingFlags.Static | BindingFlags.Public);
                    break;
                }
            }
            return koField?.GetValue(null) as Action<Entity, float>;
        }

        /// <summary>
        /// Общее дерево эффектов; что поставили мы, помечается флагом FxMine.
        /// </summary>
        private static void SetFx(Entity e, HypothermiaState s, string k, float v)
        {
            // A zero or negative value removes the key. An unchanged value (within 0.0001) returns
            // early, so the tree is not marked dirty again.
            var fx = e.WatchedAttributes.GetOrAddTreeAttribute(FxTree);
            if (v <= 0f)
            {
                if (!fx.HasAttribute(k)) return;
                fx.RemoveAttribute(k);
            }
            else
            {
                if (fx.HasAttribute(k) && Math.Abs(fx.GetFloat(k) - v) < 0.0001f) return;
                fx.SetFloat(k, v);
                e.Attributes.SetBool(FxMine, true);
            }
            e.WatchedAttributes.MarkPathDirty(FxTree);
        }

        private static void Clear(Entity e)
        {
            e.Stats?.Remove("walkspeed", Stat);
            // The walk-speed modifier is always removed. The shared effect keys are removed only
            // if this system marked that it set them.
            if (!e.Attributes.GetBool(FxMine)) return;
            e.Attributes.RemoveAttribute(FxMine);
            SetFx(e, null, "drowsy", 0f);
            SetFx(e, null, "nod", 0f);
        }

        // Реплика на языке игрока: ru/uk — по-русски, иначе по-английски
        private static void Say(IServerPlayer p, string ru, string en)
        {
            // A null language code is treated as empty, which gives English.
            var lang = p.LanguageCode ?? "";
            bool ruLang = lang.StartsWith("ru") || lang.StartsWith("uk");
            // Stat doubles as the error code for the in-game message.
            p.SendIngameError(Stat, ruLang ? ru : en);
        }
    }
}
