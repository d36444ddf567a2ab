/*
 * Drives a test game on the cold world with chat commands and checks the mod's hypothermia
 * effects: a walk-speed modifier under the key talledex-cold, drowsy and nod entries in the
 * lhvervaFx tree, the lhkoLeft knock-out value, and the messages shown to the player. Start writes
 * a per-test talledex-cold.json into a fresh data folder before the game starts, so each test sets
 * its own timings. The helpers read the player's state after each /run. The last test calls
 * HypothermiaRules directly with hand-picked numbers.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Datastructures;
using Xunit;

namespace TalleDex.Tests
{
    public class HypothermiaTests
    {
        /// <summary>
        /// Warn is the warning text and Out is the faint text; Said counts how often each appears
        /// among the player's in-game errors.
        /// </summary>
        const string Warn = "Холод пробирает до костей", Out = "Вы теряете сознание";

        // A game on the cold world with a short talledex-cold.json.
        static TestGame Start(string cfg, Action<StandIn.Game> before = null)
        {
            // Format N gives the Guid as 32 hex digits without dashes, so each call gets its own
            // data folder and no test reads another test's config.
            var data = Path.Combine(Path.GetTempPath(), "talledex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            // cfg is a bare list of key:value pairs, and the braces turn it into an object, so
            // "ChillSeconds:5,NodEvery:3" becomes {ChillSeconds:5,NodEvery:3} with unquoted keys.
            File.WriteAllText(Path.Combine(data, "ModConfig", "talledex-cold.json"), "{" + cfg + "}");
            return new TestGame("cold.json", data, before);
        }

        /// <summary>
        /// Null means walkspeed has no talledex-cold entry, which the tests read as no slowdown; a
        /// value is the penalty itself, -1 for a full stop.
        /// </summary>
        static float? Walk(TestGame t) =>
            t.Game.Player.Entity.Stats.Values.TryGetValue("walkspeed", out var m) && m.TryGetValue("talledex-cold", out var v) ? v : null;
        /// <summary>
        /// GetOrAdd creates the tree when it is missing, so checks on an untouched player see an
        /// empty tree rather than null.
        /// </summary>
        static ITreeAttribute Fx(TestGame t) => t.Game.Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("lhvervaFx");
        /// <summary>
        /// GetFloat gives 0 for a missing attribute, so 0 reads as awake and any positive value as
        /// still knocked out.
        /// </summary>
        static float KoLeft(TestGame t) => t.Game.Player.Entity.WatchedAttributes.GetFloat("lhkoLeft");
        /// <summary>
        /// Contains matches substrings, so a message with extra text after the phrase still counts.
        /// </summary>
        static int Said(TestGame t, string s) => t.Game.Player.IngameErrors.Count(e => e.Contains(s));

        [Fact]
        public void ColdPlayerIsWarnedSlowedNoddingAndDrowsyUntilWarm()
        {
            // StillSeconds:1000 keeps standing still from ever making the player faint here, so
            // only the warning, the slowdown, drowsiness and nods show up.
            using var t = Start("ChillSeconds:5,FadeSeconds:30,StillSeconds:1000,NodEvery:3,Nod:1.5");
            t.Do("/bodytemp 30");
            // After exactly ChillSeconds (5) of cold there is still no modifier and no warning;
            // the effects begin on the next second.
            t.Do("/run 5");
            Assert.Null(Walk(t));
            Assert.Equal(0, Said(t, Warn));
            float last = 0f;
            bool nodded = false;
            // For twelve cold seconds the penalty must grow each second outside a nod while
            // staying above -0.5, and it must be -1 during a nod.
            for (int i = 0; i < 12; i++)
            {
                t.Do("/run 1");
                // .Value throws on null, so any second without a modifier fails the test.
                float w = Walk(t).Value;
                // last is not updated during a nod, so the next second is compared with the last
                // value from outside a nod.
                if (Fx(t).HasAttribute("nod")) { nodded = true; Assert.Equal(-1f, w); }
                else { Assert.True(w < last && w > -0.5f, $"walk {w} after {last}"); last = w; }
                Assert.True(Fx(t).GetFloat("drowsy") > 0.25f);
            }
            Assert.True(nodded);
            // Twelve cold seconds still produce only one warning.
            Assert.Equal(1, Said(t, Warn));
            // Five warm seconds remove the modifier along with both drowsy and nod.
            t.Do("/bodytemp 37");
            t.Do("/run 5");
            Assert.Null(Walk(t));
            Assert.False(Fx(t).HasAttribute("drowsy") || Fx(t).HasAttribute("nod"));
        }

        [Fact]
        public void StandingStillFaintsThroughTheCompanionThenNumbnessRestartsAtRelapseAt()
        {
            // NodEvery:100 keeps nods out of the way. With StillSeconds:3 and FaintSeconds:4,
            // standing still leads to a faint. RelapseAt:0.5 sets the point that numbness returns
            // to on waking.
            using var t = Start("ChillSeconds:5,FadeSeconds:20,StillSeconds:3,FaintSeconds:4,NodEvery:100,RelapseAt:0.5");
            t.Do("/bodytemp 30");
            // The player stands in the cold for at most 30 seconds, and the loop stops once
            // lhkoLeft turns positive.
            for (int i = 0; i < 30 && KoLeft(t) == 0f; i++) t.Do("/run 1");
            Assert.Equal(1, Said(t, Out));
            // While knocked out the player has no walk modifier, and drowsy and nod are held at 1;
            // the loop ends when a modifier reappears.
            for (int i = 0; i < 10 && Walk(t) == null; i++)
            {
                Assert.True(KoLeft(t) > 0f);
                Assert.Equal(1f, Fx(t).GetFloat("drowsy"));
                Assert.Equal(1f, Fx(t).GetFloat("nod"));
                t.Do("/run 1");
            }
            // Awake: numbness 5 + 20 × 0.5, one more cold second: progress 0.55.
            Assert.Equal(0f, KoLeft(t));
            // The penalty is -0.5 × (0.3 + 0.7 × progress); at progress 0.55 that gives -0.5 ×
            // 0.685 = -0.3425, compared to three decimals.
            Assert.Equal(-0.5f * (0.3f + 0.7f * 0.55f), Walk(t).Value, 3);
            Assert.False(Fx(t).HasAttribute("nod"));
            // Waking back into numbness shows the warning a second time.
            Assert.Equal(2, Said(t, Warn));
        }

        [Fact]
        public void WithoutTheCompanionOnlyTheSlowdownStaysLoggedOnce()
        {
            // The world flag companion is switched off and the language is set to en before start,
            // so the faint path has nothing to call and the warning is in English.
            using var t = Start("ChillSeconds:5,FadeSeconds:10,StillSeconds:2,NodEvery:100", g =>
            {
                g.WorldFile["companion"] = false;
                g.Player.Language = "en";
            });
            t.Do("/bodytemp 30");
            // 25 cold seconds go well past ChillSeconds + FadeSeconds (15), so progress is full.
            t.Do("/run 25");
            Assert.Equal(0f, KoLeft(t));
            // Without the companion there is no knock-out; the penalty stays at the -0.5 cap and
            // never becomes a full stop.
            Assert.Equal(-0.5f, Walk(t));
            // The failed LHBridge.KnockOut call is logged only once, even though the faint
            // condition holds for many seconds.
            Assert.Single(t.Game.Logs, l => l.Text.Contains("LHBridge.KnockOut"));
            Assert.Single(t.Game.Player.IngameErrors);
            Assert.StartsWith("The cold seeps into your bones", t.Game.Player.IngameErrors[0]);
        }

        [Fact]
        public void CreativeSpectatorDeathLeaveJoinAndSwitchOffDropTheState()
        {
            // StillSeconds:1000 rules out fainting, so each case below only sees numbness being
            // set and dropped.
            using var t = Start("ChillSeconds:3,FadeSeconds:20,StillSeconds:1000,NodEvery:100");
            // Effects another part set are not the mod's to clear.
            Fx(t).SetFloat("drowsy", 0.7f);
            // Creative mode must not remove a drowsy value the mod didn't set.
            t.Do("/run 2");
            t.Do("/gamemode creative");
            t.Do("/run 1");
            Assert.Equal(0.7f, Fx(t).GetFloat("drowsy"));
            t.Do("/gamemode survival");
            // This value is removed by hand so that the case loop's drowsy checks see only what
            // the mod sets.
            Fx(t).RemoveAttribute("drowsy");

            var p = t.Game.Player;
            // Modes and the switch act on the next tick, the player's events at once.
            var cases = new (string name, Action off, Action on, bool tick)[]
            {
                ("creative", () => t.Do("/gamemode creative"), () => t.Do("/gamemode survival"), true),
                ("spectator", () => t.Do("/gamemode spectator"), () => t.Do("/gamemode survival"), true),
                ("death", () => t.Do("/entity kill " + p.Entity.EntityId), () => t.Do("/respawn"), false),
                ("leave", () => t.Do("/leave"), () => t.Do("/join"), false),
                ("join", () => t.Game.Server.ServerEvents.RaisePlayerNowPlaying(p), () => { }, false),
                ("switch", () => t.Do("/lhwildall off"), () => t.Do("/lhwildall on"), true),
            };
            // Each case builds numbness past ChillSeconds (3), leaves through off, checks that
            // everything is cleared, and comes back through on.
            foreach (var (name, off, on, tick) in cases)
            {
                t.Do("/bodytemp 30");
                t.Do("/run 6");
                Assert.True(Walk(t) < 0f && Fx(t).HasAttribute("drowsy"), name);
                off();
                // Only the cases marked tick need a tick before their effect shows.
                if (tick) t.Do("/run 1");
                Assert.True(Walk(t) == null && !Fx(t).HasAttribute("drowsy"), name);
                on();
                // Numbness starts again from zero: nothing before ChillSeconds.
                t.Do("/run 2");
                // If numbness had survived, 6 + 2 seconds would already exceed ChillSeconds and a
                // modifier would show here.
                Assert.True(Walk(t) == null, name);
                // One warm second sits between cases, so the next case starts its cold after a
                // warm tick.
                t.Do("/bodytemp 37");
                t.Do("/run 1");
            }
        }

        [Fact]
        public void WarmingWhileStillColdDrainsNumbness()
        {
            // Ten seconds at 28 build numbness of 10, which is 5 past ChillSeconds.
            using var t = Start("ChillSeconds:5,FadeSeconds:20,StillSeconds:1000,NodEvery:100");
            t.Do("/bodytemp 28");
            t.Do("/run 10");
            Assert.NotNull(Walk(t));
            // 31 is still cold but warmer than before. The modifier is gone within 3 seconds, so
            // numbness drains by at least 5 in that time instead of growing.
            t.Do("/bodytemp 31");
            t.Do("/run 3");
            Assert.Null(Walk(t));
        }

        [Fact]
        public void NoFaintInWaterOrInTheAirAndNoFullStopInWater()
        {
            // Short timings (ChillSeconds 2, FadeSeconds 5, StillSeconds 1) would make the player
            // faint within seconds on land; the first spot is the water case.
            using var t = Start("ChillSeconds:2,FadeSeconds:5,StillSeconds:1,NodEvery:3,Nod:1.5");
            t.Do("/tp 8.5 39 8.5");
            t.Do("/bodytemp 30");
            bool nodded = false;
            for (int i = 0; i < 15; i++)
            {
                t.Do("/run 1");
                nodded |= Fx(t).HasAttribute("nod");
                // A missing modifier counts as 0, so the check only rejects -1: the player nods in
                // water but never comes to a full stop.
                Assert.NotEqual(-1f, Walk(t) ?? 0f);
            }
            Assert.True(nodded);
            // Three seconds at the higher spot, the airborne case, bring no faint.
            t.Do("/tp 20.5 45 30.5");
            t.Do("/run 3");
            Assert.Equal(0, Said(t, Out));
            // Once the player is lower and on the ground, two seconds are enough to faint.
            t.Do("/tp 20.5 41 30.5");
            t.Do("/run 2");
            Assert.Equal(1, Said(t, Out));
        }

        [Fact]
        public void WalkingKeepsThePlayerUpUntilFullProgress()
        {
            // FadeSeconds:10 after ChillSeconds:2 means progress reaches 1 at 12 seconds of
            // numbness.
            using var t = Start("ChillSeconds:2,FadeSeconds:10,StillSeconds:2,NodEvery:100");
            t.Do("/bodytemp 30");
            t.Do("/walk 2");
            // At 11 seconds progress is 0.9; walking prevents a faint even though StillSeconds is
            // only 2.
            t.Do("/run 11");
            Assert.Equal(0, Said(t, Out));
            // Two more seconds reach full progress, and the player faints while still walking.
            t.Do("/run 2");
            Assert.Equal(1, Said(t, Out));
        }

        [Fact]
        public void HypothermiaRulesHold()
        {
            // NextNumb adds dt in the first case (10 → 11) and removes numbness in the other
            // three: 10 → 6 in one second, 10 → 7 in two, and 1 → 0 stops at 0.
            Assert.Equal(11f, HypothermiaRules.NextNumb(10f, true, false, 1f));
            Assert.Equal(6f, HypothermiaRules.NextNumb(10f, true, true, 1f));
            Assert.Equal(7f, HypothermiaRules.NextNumb(10f, false, false, 2f));
            Assert.Equal(0f, HypothermiaRules.NextNumb(1f, false, true, 1f));
            // Progress works as (numb − 120) / 60 clamped to 0..1, so 100 gives 0, 150 gives 30 /
            // 60 = 0.5 and 500 gives 1. With a fade of 0, 120.5 gives 0.5 rather than dividing by
            // zero.
            Assert.Equal(0f, HypothermiaRules.Progress(100f, 120f, 60f));
            Assert.Equal(0.5f, HypothermiaRules.Progress(150f, 120f, 60f));
            Assert.Equal(1f, HypothermiaRules.Progress(500f, 120f, 60f));
            Assert.Equal(0.5f, HypothermiaRules.Progress(120.5f, 120f, 0f));
            // Full progress means down whatever the still time is. At 0.5, still time must reach
            // the 6-second limit (6 yes, 5.9 no). At 0.33, even 10 seconds is not enough.
            Assert.True(HypothermiaRules.Down(1f, 0f, 6f));
            Assert.True(HypothermiaRules.Down(0.5f, 6f, 6f));
            Assert.False(HypothermiaRules.Down(0.5f, 5.9f, 6f));
            Assert.False(HypothermiaRules.Down(0.33f, 10f, 6f));
            // Only the combination false, true, false allows a faint; each of the other three
            // cases changes one flag and forbids it.
            Assert.True(HypothermiaRules.CanFaintHere(false, true, false));
            Assert.False(HypothermiaRules.CanFaintHere(true, true, false));
            Assert.False(HypothermiaRules.CanFaintHere(false, false, false));
            Assert.False(HypothermiaRules.CanFaintHere(false, true, true));
            // Only true, false gives the full stop of -1; the other cases keep the given -0.3.
            Assert.Equal(-1f, HypothermiaRules.WalkPenalty(true, false, 0.3f));
            Assert.Equal(-0.3f, HypothermiaRules.WalkPenalty(true, true, 0.3f));
            Assert.Equal(-0.3f, HypothermiaRules.WalkPenalty(false, false, 0.3f));
        }
    }
}
