/*
 * Stand-in for the game's own weather content (Vintagestory.GameContent in the game's essentials
 * mod): the client weather system, its blended weather, lightning, the vanilla precipitation
 * particle spawners (with the exact private members the mod patches and reads by name) and the
 * weather sound's room factor. Plain: it follows the stand-in's /weather state and calendar.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Each frame the client weather system reads the climate at the player, copies the /weather
    /// type into the blended data, eases CurrentEnvironmentWetness4h toward the rainfall while rain
    /// falls over roughly four game hours, ages and culls lightning flashes and may start a new
    /// one, sets the room factor, then ticks the particle simulation. That simulation does nothing
    /// at a rainfall of 0.01 or less. Otherwise it calls only the spawner for the type falling now.
    /// Each spawner counts its own run in VanillaSpawns, then spawns one particle property set
    /// scaled by rainfall.
    /// </summary>
    public enum EnumPrecipitationType { Rain = 0, Snow = 1, Hail = 2, Auto = 3 }

    public class WeatherDataSnapshot
    {
        public EnumPrecipitationType BlendedPrecType;
        public float snowThresholdTemp = 4f;
    }

    public class LightningFlash
    {
        public bool Alive = true;
        public Vec3d origin;
        public float secondsAlive;
    }

    public class WeatherSimulationLightning
    {
        public List<LightningFlash> lightningFlashes = new();
        public float lightningIntensity;
        public float lightningTime;
    }

    public class WeatherParticleProps : SimpleParticleProperties { }

    public class WeatherSimulationSound
    {
        /// <summary>How shut in the player is: 0 in the open, 1 in a closed room (set by the stand-in each frame).</summary>
        public static float roomVolumePitchLoss;
    }

    public abstract class WeatherSystemBase : ModSystem
    {
        public WeatherSimulationLightning simLightning = new();
        public virtual float CloudLevelRel { get; set; } = 0.95f;
    }

    /// <summary>The client's weather: climate at the player, blended precipitation type, wetness, lightning.</summary>
    public partial class WeatherSystemClient : WeatherSystemBase, IRenderer
    {
        public ClimateCondition clientClimateCond;
        public static float CurrentEnvironmentWetness4h;
        public bool playerChunkLoaded;
        public WeatherDataSnapshot BlendedWeatherData { get; } = new();
        public WeatherSimulationParticles simParticles;
        ClientApi capi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override double ExecuteOrder() => 0.05;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = (ClientApi)api;
            simParticles = new WeatherSimulationParticles(capi, this);
            api.Event.RegisterRenderer(this, EnumRenderStage.Before, "weatherSystem");
        }

        public double RenderOrder => -1;
        public int RenderRange => 999;

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            var game = capi.Game;
            var pl = game.Player.Entity;
            var pos = pl.Pos.AsBlockPos;
            playerChunkLoaded = game.World.InMap(pos.X, pos.Z);
            clientClimateCond = game.World.Climate(pos);
            // The blended type is what the weather says (Auto unless /weather type forces one); the
            // particles and wetness resolve Auto by temperature.
            BlendedWeatherData.BlendedPrecType = game.Weather.Type;
            // Wetness follows the rain over about four hours of game time.
            float target = clientClimateCond.Rainfall > 0.05f && FallingType == EnumPrecipitationType.Rain ? clientClimateCond.Rainfall : 0f;
            float hours = dt * game.Calendar.SpeedOfTime * game.Calendar.CalendarSpeedMul / 3600f;
            CurrentEnvironmentWetness4h = GameMath.Clamp(CurrentEnvironmentWetness4h + (target - CurrentEnvironmentWetness4h) * Math.Min(1f, hours / 4f), 0f, 1f);
            UpdateLightning(dt);
            WeatherSimulationSound.roomVolumePitchLoss = game.World.RoomLoss(pl);
            simParticles.Tick(dt);
        }

        /// <summary>What falls now: the blended type, with Auto resolved by temperature.</summary>
        public EnumPrecipitationType FallingType => capi.Game.Weather.PrecType(clientClimateCond.Temperature, BlendedWeatherData.snowThresholdTemp);

        void UpdateLightning(float dt)
        {
            var w = capi.Game.Weather;
            simLightning.lightningTime = Math.Max(0, simLightning.lightningTime - dt);
            simLightning.lightningIntensity = simLightning.lightningTime > 0 ? Math.Min(1f, simLightning.lightningTime * 2f) : 0f;
            foreach (var f in simLightning.lightningFlashes) { f.secondsAlive += dt; if (f.secondsAlive > 0.8f) f.Alive = false; }
            simLightning.lightningFlashes.RemoveAll(f => !f.Alive);
            if (w.Lightning > 0 && capi.Game.Rand.NextDouble() < w.Lightning * dt * 0.2)
            {
                var p = capi.Game.Player.Entity.Pos;
                double a = capi.Game.Rand.NextDouble() * Math.PI * 2, d = 60 + capi.Game.Rand.NextDouble() * 200;
                simLightning.lightningFlashes.Add(new LightningFlash { origin = new Vec3d(p.X + Math.Cos(a) * d, p.Y + 60, p.Z + Math.Sin(a) * d) });
                simLightning.lightningTime = 0.5f;
            }
        }

        public override void Dispose() { }
    }

    /// <summary>The game's precipitation particles; the stand-in calls the spawner for the falling type every frame.</summary>
    public partial class WeatherSimulationParticles
    {
        public static WeatherParticleProps hailParticle = new WeatherParticleProps
        {
            MinQuantity = 100, AddQuantity = 25, MinSize = 0.3f, MaxSize = 0.6f, LifeLength = 3f, Bounciness = 0.7f,
            Color = ColorUtil.ToRgba(255, 220, 225, 240), GravityEffect = 1f
        };
        public static WeatherParticleProps rainParticle = new WeatherParticleProps { MinQuantity = 1000, LifeLength = 1.5f };
        public static WeatherParticleProps snowParticle = new WeatherParticleProps { MinQuantity = 800, LifeLength = 6f };

        private Vec3d particlePos = new Vec3d();
        private Vec3f windSpeed = new Vec3f();
        readonly ClientApi capi;
        readonly WeatherSystemClient ws;

        /// <summary>How often each stock spawner ran its own body (a skipped one is not counted).</summary>
        public static readonly Dictionary<string, int> VanillaSpawns = new() { ["rain"] = 0, ["snow"] = 0, ["hail"] = 0 };

        public WeatherSimulationParticles(ICoreClientAPI capi, WeatherSystemClient ws)
        {
            this.capi = (ClientApi)capi;
            this.ws = ws;
        }

        public void Tick(float dt)
        {
            var cond = ws.clientClimateCond;
            if (cond == null || cond.Rainfall <= 0.01f) return;
            var ent = capi.Game.Player.Entity;
            particlePos.Set(ent.Pos.X, ent.Pos.Y, ent.Pos.Z);
            var wind = capi.Game.World.Wind(ent.Pos.AsBlockPos);
            windSpeed.Set((float)wind.X, (float)wind.Y, (float)wind.Z);
            var mgr = capi.Game.Particles;
            switch (ws.FallingType)
            {
                case EnumPrecipitationType.Rain: SpawnRainParticles(mgr, ws.BlendedWeatherData, cond, ent.Pos, cond.Rainfall, 0); break;
                case EnumPrecipitationType.Snow: SpawnSnowParticles(mgr, ws.BlendedWeatherData, cond, ent.Pos, cond.Rainfall); break;
                case EnumPrecipitationType.Hail: SpawnHailParticles(mgr, ws.BlendedWeatherData, cond, ent.Pos, cond.Rainfall); break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnRainParticles(IAsyncParticleManager manager, WeatherDataSnapshot weatherData, ClimateCondition conds, EntityPos plrPos, float plevel, int onwaterSplashParticleColor)
        {
            VanillaSpawns["rain"]++;
            rainParticle.MinPos.Set(particlePos.X - 20, particlePos.Y + 15, particlePos.Z - 20);
            rainParticle.MinQuantity = 1000 * plevel;
            manager.Spawn(rainParticle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnSnowParticles(IAsyncParticleManager manager, WeatherDataSnapshot weatherData, ClimateCondition conds, EntityPos plrPos, float plevel)
        {
            VanillaSpawns["snow"]++;
            snowParticle.MinPos.Set(particlePos.X - 20, particlePos.Y + 15, particlePos.Z - 20);
            snowParticle.MinQuantity = 800 * plevel;
            manager.Spawn(snowParticle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnHailParticles(IAsyncParticleManager manager, WeatherDataSnapshot weatherData, ClimateCondition conds, EntityPos plrPos, float plevel)
        {
            VanillaSpawns["hail"]++;
            hailParticle.MinPos.Set(particlePos.X, particlePos.Y + 15, particlePos.Z);
            hailParticle.MinQuantity = 100 * plevel;
            hailParticle.MinVelocity.Set(-0.4f + 7.5f * windSpeed.X, -7.5f, -0.4f + 7.5f * windSpeed.Z);
            manager.Spawn(hailParticle);
        }
    }
}
