/*
 * Stand-in for the companion add-on that HypothermiaSystem finds by reflection: LHCore.LHBridge
 * with its public static KnockOut delegate. Knocking out sets the entity's watched float lhkoLeft
 * to the seconds given; the stand-in game counts it down on its server ticks (CountDown), and 0
 * means the entity is awake again. The add-on's server system fills KnockOut when it starts; a
 * world file with "companion": false runs without the add-on, so KnockOut stays null.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace LHCore
{
    public static class LHBridge
    {
        static readonly List<Entity> out_ = new();

        public static Action<Entity, float> KnockOut;

        internal static void Knock(Entity e, float seconds)
        {
            if (e == null || seconds <= 0) return;
            e.WatchedAttributes.SetFloat("lhkoLeft", seconds);
            e.WatchedAttributes.MarkPathDirty("lhkoLeft");
            lock (out_) if (!out_.Contains(e)) out_.Add(e);
        }

        internal static void Reset() { lock (out_) out_.Clear(); }

        /// <summary>Called by the stand-in game on every server tick.</summary>
        public static void CountDown(float dt)
        {
            lock (out_)
            {
                for (int i = out_.Count - 1; i >= 0; i--)
                {
                    var e = out_[i];
                    float left = Math.Max(0f, e.WatchedAttributes.GetFloat("lhkoLeft") - dt);
                    e.WatchedAttributes.SetFloat("lhkoLeft", left);
                    e.WatchedAttributes.MarkPathDirty("lhkoLeft");
                    if (left <= 0f) out_.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>The add-on's server part: offers the bridge unless the world runs without the add-on.</summary>
    public class LHCoreSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            LHBridge.Reset();
            bool present = (bool?)((StandIn.ServerApi)api).Game.WorldFile["companion"] ?? true;
            LHBridge.KnockOut = present ? LHBridge.Knock : null;
        }
    }
}
