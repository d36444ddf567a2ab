/*
 * Once per frame, in the Before render stage, samples game weather, wind, calendar, shader
 * uniforms and block light around the camera, and publishes smoothed public fields for other
 * effects to read. OnRenderFrame first derives camera velocity. It then splits precipitation into
 * rain, snow and hail and eases them with the density setting. It adds gust and burst modulation
 * through Bursts, runs Lightning for the sky flash, and finally updates wind, light, underwater
 * state and sky openness. Most values ease exponentially with a factor of min(1, dt * rate), so
 * rates are per second. Nothing updates while there is no player entity.
 */
namespace TalleDex;

using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

/// <summary>
/// Клиентская сводка окружения на каждый кадр: осадки, порывы и ветер, свет неба
/// и ламп, положение и скорость камеры, вспышки молний, открытость неба.
/// </summary>
public class Sky : IRenderer, IDisposable
{
    /// <summary>
    /// A low render order places this ahead of renderers with higher orders in the same stage.
    /// </summary>
    public double RenderOrder => 0.05;
    public int RenderRange => 999;

    /// <summary>Плавно сглаженные дождь, снег и град; дождь и снег до 2 при плотности 2.</summary>
    public float Rain, Snow, Hail;
    /// <summary>Осадки для отрисовки: с порывами и шквалами поверх сглаженных.</summary>
    public float RainShown, SnowShown;
    /// <summary>Шквал (0..1): короткие сильные всхлипы ливня/снегопада поверх базы.</summary>
    public float Burst;
    /// <summary>
    /// burstT of -1 means no burst is active; otherwise it is the seconds since the burst began.
    /// burstWait is a countdown to the next burst, and burstHold is the length of the burst's
    /// plateau.
    /// </summary>
    private float burstWait = 25, burstT = -1, burstHold;

    /// <summary>
    /// Temperature keeps 15 until climate data arrives, and falls back to 15 whenever it becomes
    /// NaN.
    /// </summary>
    public float Rainfall, WindX, WindZ, Wetness, Temperature = 15, HourOfDay;
    public float Daylight;
    public bool Underwater;
    public double Time;

    /// <summary>Порывистость ветра (-1..1): сумма трёх медленных синусов.</summary>
    public float Gust;

    /// <summary>Сглаженный свет неба над камерой и свет ламп у камеры.</summary>
    public Vec3f SkyLight = new(1, 1, 1), LampLight = new Vec3f();

    /// <summary>Направление к солнцу (как глобальный LightPosition3D).</summary>
    public Vec3f SunDir = new(0, 1, 0);
    /// <summary>Высота солнца: вертикальная доля направления на солнце.</summary>
    public float SunY = 1;
    /// <summary>Сглаженная скорость камеры, блоков/с; телепорты не учитываются.</summary>
    public Vec3f CamVel = new();
    public Vec3d Cam = new();

    /// <summary>Вспышка неба от молнии: ярче вблизи, слабее днём, с мерцанием.</summary>
    public float Flash;
    /// <summary>Направление на последнюю видимую молнию.</summary>
    public Vec3f FlashDir = new(0, 1, 0);

    /// <summary>Открытость неба: 1 под открытым небом, 0 глубоко под крышей или под водой.</summary>
    public float Open = 1;
    private readonly Random rnd = new();
    private WeatherSystemClient? ws;

    /// <summary>Сила последней начавшейся вспышки молнии.</summary>
    public float SkyFlashIntensity => flashI;
    /// <summary>
    /// lastLT is the previous lightningTime, used to spot a new strike. flashT counts down the
    /// current flash, and flashI is its intensity. flicker is a random factor held for 0.045 s at a
    /// time.
    /// </summary>
    private float flickerAcc, flicker = 1, lastLT, flashT, flashI;
    /// <summary>В этом кадре началась новая вспышка молнии.</summary>
    public bool SkyFlashStarted;
    private Vec3d? lastCam;
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// A reused position for block queries, so no new BlockPos is allocated each frame.
    /// </summary>
    private readonly BlockPos tmp = new(0);

    public Sky(ICoreClientAPI api)
    {
        capi = api;
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "talledex-sky");
    }

    public float WindSpeed => (float)Math.Sqrt(WindX * WindX + WindZ * WindZ);

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        var player = capi.World.Player?.Entity;
        if (player == null) return;
        // dt is capped at 0.25 s so a long frame cannot make any eased value jump in one step.
        dt = Math.Min(dt, 0.25f);
        Time += dt;
        ws ??= capi.ModLoader.GetModSystem<WeatherSystemClient>();
        Cam.Set(player.CameraPos);

        if (lastCam != null && dt > 0)
        {
            // Velocity is displacement over dt. For example, 0.1 blocks in 0.02 s gives 5
            // blocks/s, and k = 0.16 moves CamVel 16% of the way toward that value.
            float k = Math.Min(1f, dt * 8f);
            float vx = (float)((Cam.X - lastCam.X) / dt);
            float vy = (float)((Cam.Y - lastCam.Y) / dt);
            float vz = (float)((Cam.Z - lastCam.Z) / dt);
            // Телепорт или респаун — это не скорость.
            if (Math.Abs(vx) > 60 || Math.Abs(vy) > 60 || Math.Abs(vz) > 60) vx = vy = vz = 0;
            CamVel.X += (vx - CamVel.X) * k;
            CamVel.Y += (vy - CamVel.Y) * k;
            CamVel.Z += (vz - CamVel.Z) * k;
        }
        // On the first frame there is no previous position, so it is only stored and no velocity
        // is computed.
        lastCam ??= new Vec3d();
        lastCam.Set(Cam);

        var cfg = WeatherMod.Config;
        float rain = 0, snow = 0, hail = 0;
        var cond = ws?.clientClimateCond;
        if (cond != null && ws!.playerChunkLoaded)
        {
            Temperature = cond.Temperature;
            if (float.IsNaN(Temperature)) Temperature = 15;
            float fall = GameMath.Clamp(cond.Rainfall, 0f, 1f);
            // Очень высоко над морем осадки стихают.
            fall = Math.Max(0f, fall - (float)Math.Max(0d, (Cam.Y - capi.World.SeaLevel - 5000d) / 10000d));
            Rainfall = fall;
            var snap = ws.BlendedWeatherData;
            var type = snap?.BlendedPrecType ?? EnumPrecipitationType.Auto;
            float snowTemp = snap == null ? 4f : snap.snowThresholdTemp;
            // Rainfall at or below 0.02 produces no precipitation at all.
            if (fall > 0.02f)
            {
                switch (type)
                {
                    case EnumPrecipitationType.Hail:
                        // Hail also brings rain at half strength.
                        hail = fall;
                        rain = fall * 0.5f;
                        break;
                    case EnumPrecipitationType.Snow:
                        snow = fall;
                        break;
                    case EnumPrecipitationType.Rain:
                        rain = fall;
                        break;
                    default:
                        // Около порога снега — плавный переход дождя в снег.
                        float s = GameMath.Clamp((snowTemp + 1.2f - Temperature) / 2.4f, 0f, 1f);
                        // Smoothstep. With snowTemp 4 and a temperature of 4, s = 1.2 / 2.4 = 0.5,
                        // which stays 0.5, giving half rain and half snow. At 2.8 °C or below it
                        // is all snow, and at 5.2 °C or above it is all rain.
                        s = s * s * (3f - 2f * s);
                        snow = fall * s;
                        rain = fall * (1f - s);
                        break;
                }
            }
        }
        // Zeroing the targets instead of the fields lets precipitation ease out after the mod is
        // switched off.
        if (!cfg.On) rain = snow = hail = 0;

        // Density scales the rain and snow targets but not hail. Easing at 0.6 per second makes
        // precipitation change over several seconds.
        float density = GameMath.Clamp(cfg.Density, 0.2f, 2f);
        float ease = Math.Min(1f, dt * 0.6f);
        Rain += (rain * density - Rain) * ease;
        Snow += (snow * density - Snow) * ease;
        Hail += (hail - Hail) * ease;
        // Small residues are snapped to zero so that downstream effects can stop completely.
        if (Rain < 0.003f) Rain = 0;
        if (Snow < 0.003f) Snow = 0;
        if (Hail < 0.003f) Hail = 0;

        float t = (float)Time;
        // The weights add up to 1, so Gust stays within -1..1.
        Gust = 0.5f * (float)Math.Sin(t * 0.21) + 0.3f * (float)Math.Sin(t * 0.53 + 1.3) + 0.2f * (float)Math.Sin(t * 1.31 + 2.1);
        Bursts(dt);
        // The gust effect grows with intensity and is full once Rain reaches 0.625. A full burst
        // multiplies rain by 1.9 and snow by 2.3.
        RainShown = Rain * (1f + 0.3f * Gust * Math.Min(1f, Rain * 1.6f)) * (1f + 0.9f * Burst);
        SnowShown = Snow * (1f + 0.25f * Gust * Math.Min(1f, Snow * 1.6f)) * (1f + 1.3f * Burst);
        Lightning(dt);

        var wind = capi.World.BlockAccessor.GetWindSpeedAt(Cam);
        float windEase = Math.Min(1f, dt * 1.5f);
        // The gust boost applies only when Gust is positive and horizontal wind is above 0.15, and
        // it is full from about 0.48. For example, with wind 0.5, Gust 1 and no burst, windMul is
        // 1.4.
        float windMul = (1f + 0.4f * Math.Max(0f, Gust) * GameMath.Clamp(((float)Math.Sqrt(wind.X * wind.X + wind.Z * wind.Z) - 0.15f) * 3f, 0f, 1f)) * (1f + 0.6f * Burst);
        WindX += ((float)wind.X * windMul - WindX) * windEase;
        WindZ += ((float)wind.Z * windMul - WindZ) * windEase;
        Wetness = GameMath.Clamp(WeatherSystemClient.CurrentEnvironmentWetness4h, 0f, 1f);
        HourOfDay = capi.World.Calendar.HourOfDay;
        Daylight = GameMath.Clamp(capi.World.Calendar.GetDayLightStrength(Cam.X, Cam.Z), 0f, 1f);

        var sunPos = capi.Render.ShaderUniforms.SunPosition3D;
        if (sunPos != null)
        {
            float len = sunPos.Length();
            // SunY is the vertical part of the normalized sun position, which falls below zero
            // when the sun is below the horizon.
            if (len > 0.0001f) SunY = sunPos.Y / len;
        }
        var lightPos = capi.Render.ShaderUniforms.LightPosition3D;
        if (lightPos != null && lightPos.Length() > 0.001f)
        {
            SunDir.Set(lightPos);
            SunDir.Normalize();
        }

        var blocks = capi.World.BlockAccessor;
        int x = (int)Math.Floor(Cam.X);
        int z = (int)Math.Floor(Cam.Z);
        int y = (int)Math.Floor(Cam.Y);
        int top = blocks.GetRainMapHeightAt(x, z);
        // Sky light is sampled at the rain-map top or higher, so a roof over the camera does not
        // darken it. Its A channel scales the blended ambient colour.
        tmp.Set(x, Math.Max(top + 1, y), z);
        var skyRgb = blocks.GetLightRGBs(tmp);
        var ambient = capi.Ambient.BlendedAmbientColor;
        float sun = skyRgb.A;
        float lightEase = Math.Min(1f, dt * 3f);
        SkyLight.X += (ambient.X * sun - SkyLight.X) * lightEase;
        SkyLight.Y += (ambient.Y * sun - SkyLight.Y) * lightEase;
        SkyLight.Z += (ambient.Z * sun - SkyLight.Z) * lightEase;
        // Lamp light is read at the camera's own block, from its R, G and B channels.
        tmp.Set(x, y, z);
        var lamp = blocks.GetLightRGBs(tmp);
        LampLight.X += (lamp.R - LampLight.X) * lightEase;
        LampLight.Y += (lamp.G - LampLight.Y) * lightEase;
        LampLight.Z += (lamp.B - LampLight.Z) * lightEase;

        double eyeY = Cam.Y + player.LocalEyePos.Y;
        tmp.Set(x, (int)Math.Floor(eyeY), z);
        var fluid = blocks.GetBlock(tmp, BlockLayersAccess.Fluid);
        // The eye counts as underwater when its height within the liquid block is below
        // LiquidLevel / 7, clamped to 0.1..1. A level of 3 gives about 0.43 of a block.
        Underwater = fluid != null && fluid.IsLiquid() && eyeY - tmp.Y < GameMath.Clamp(fluid.LiquidLevel / 7f, 0.1f, 1f);
        // Cover is the height of the rain-map top above the camera, and a top of 0 or below counts
        // as no cover. Open stays 1 up to 6 blocks of cover and reaches 0 at 20, so 13 blocks
        // gives 0.5.
        float cover = top <= 0 ? 0f : (float)(top + 1 - Cam.Y);
        float open = Underwater ? 0f : 1f - GameMath.Clamp((cover - 6f) / 14f, 0f, 1f);
        Open += (open - Open) * Math.Min(1f, dt * 2f);
    }

    /// <summary>
    /// When idle, Burst decays to zero over 3 s. While fall is below 0.35 the wait is held at 8 s
    /// or more; otherwise it counts down at 0.5 + fall per second, so a wait of 25 at fall 1 lasts
    /// about 16.7 s. A burst rises over 2 s, then holds for 3 to 6 s, then waits 20 to 60 s.
    /// </summary>
    private void Bursts(float dt)
    {
        float fall = Math.Max(Rain, Snow);
        if (burstT < 0)
        {
            Burst = Math.Max(0f, Burst - dt / 3f);
            if (fall < 0.35f)
            {
                burstWait = Math.Max(burstWait, 8f);
                return;
            }
            burstWait -= dt * (0.5f + fall);
            if (burstWait <= 0)
            {
                burstT = 0;
                burstHold = 3f + 3f * (float)rnd.NextDouble();
            }
            return;
        }
        burstT += dt;
        // The peak grows with fall: 0.5 gives 0.8, and a fall of 0.9 or more gives 1.
        float peak = Math.Min(1f, 0.55f + fall * 0.5f);
        if (burstT < 2f)
        {
            // The rise curve gives half the peak at t = 1 and the full peak at t = 2.
            Burst = peak * (burstT / 2f) * (burstT / 2f) * (3f - burstT);
            return;
        }
        if (burstT < 2f + burstHold)
        {
            // The plateau wobbles between 0.8 and 1.0 of the peak.
            Burst = peak * (0.9f + 0.1f * (float)Math.Sin(burstT * 3.1));
            return;
        }
        burstT = -1;
        burstWait = 20f + 40f * (float)rnd.NextDouble();
    }

    /// <summary>
    /// A new strike is any positive change in lightningTime, except a small decrease of under 0.05,
    /// which is treated as the current flash fading. The sky flash is min(1.3, 4 * intensity *
    /// flashT), and flashT falls by 1 over 1.7 s. Each live bolt adds 1.5 / (1 + dist / 120), which
    /// fades over 0.625 s, so a bolt 120 blocks away starts at 0.75. FlashDir points at the last
    /// live bolt in the list.
    /// </summary>
    private void Lightning(float dt)
    {
        float flash = 0;
        SkyFlashStarted = false;
        var sim = ws?.simLightning;
        if (sim != null && WeatherMod.Config.On)
        {
            float lt = sim.lightningTime;
            bool fading = lt < lastLT && lastLT - lt < 0.05f;
            if (lt > 0 && Math.Abs(lt - lastLT) > 1e-5f && !fading)
            {
                flashT = lt;
                flashI = sim.lightningIntensity;
                SkyFlashStarted = true;
            }
            lastLT = lt;
            if (flashT > 0)
            {
                flash = Math.Min(1.3f, 4f * flashI * flashT);
                flashT -= dt / 1.7f;
            }
            try
            {
                foreach (var bolt in sim.lightningFlashes)
                {
                    if (bolt == null || !bolt.Alive || bolt.origin == null) continue;
                    double dx = bolt.origin.X - Cam.X;
                    double dy = bolt.origin.Y - Cam.Y;
                    double dz = bolt.origin.Z - Cam.Z;
                    double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    float near = (float)(1.5 / (1.0 + dist / 120.0)) * Math.Max(0f, 1f - bolt.secondsAlive * 1.6f);
                    if (near > flash) flash = near;
                    if (dist > 1) FlashDir.Set((float)(dx / dist), (float)(dy / dist), (float)(dz / dist));
                }
            }
            catch (InvalidOperationException)
            {
                // Список молний меняется во время обхода — пропускаем кадр.
            }
        }
        // flicker is re-rolled every 0.045 s to a value in 0.55..1.0. Full daylight then cuts the
        // flash to 35%.
        if ((flickerAcc += dt) > 0.045f)
        {
            flickerAcc = 0;
            flicker = 0.55f + 0.45f * (float)rnd.NextDouble();
        }
        Flash = flash * flicker * (1f - 0.65f * Daylight);
        // With no flash, FlashDir falls back to a fixed upward-tilted direction.
        if (flash <= 0) FlashDir.Set(0f, 0.8f, 0.6f);
    }

    public void Dispose()
    {
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Before);
    }
}
