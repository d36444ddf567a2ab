/*
 * Client-only mod system that loads the user's config, builds the shared Sky and SurfaceMap, then
 * the renderers that take them, and last applies the vanilla patches and registers the chat
 * command. Each frame WeatherTicker uses Config.On and each shader's Ok to decide whether the
 * patches replace vanilla rain and snow, and it ticks the map. Config and userOn are static and
 * shared with WeatherCommands and WildSwitch. The server switch forces Config.On off while userOn
 * keeps the player's choice, and SaveConfig writes that choice rather than the forced value.
 */
using System;
using HarmonyLib;
using TalleDex.Render;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

// Client weather: rain, snow, wet look, splashes, screen sheets, vapour, breath, sky and birds.
// Own Harmony id, own config.
namespace TalleDex;

public class WeatherConfig
{
    public bool On = true;          // master switch: off = vanilla weather
    public bool Debug;
    /// <summary>
    /// Kept in 0-2 by the quality command.
    /// </summary>
    public int Quality = 2;         // 0 minimal, 1 normal, 2 real water
    /// <summary>
    /// Kept between 0.2 and 2 by the density command.
    /// </summary>
    public float Density = 1f;      // particle density multiplier
    public bool Splashes = true;
    public bool Wet = true;
    public bool Sheets = true;
    public bool Air = true;
    public bool Drips = true;
    public bool Smoke = true;
    public bool FarRain = true;
    public bool HeatLightning = true;
    public bool Birds = true;
    public bool SkyFx = true;
    public bool Frost = true;
    public bool Vapor = true;
    public bool Breath = true;
    public bool Sound = true;
    /// <summary>
    /// Kept between 0 and 2 by the volume command.
    /// </summary>
    public float SoundVolume = 1f;
}

public class WeatherMod : ModSystem
{
    private const string ConfigFile = "talledex-client.json";
    private static WeatherMod instance;

    /// <summary>
    /// Replaced by the saved file in StartClientSide, then read every frame by WeatherTicker.
    /// </summary>
    public static WeatherConfig Config = new WeatherConfig();
    // The user's own on/off choice, remembered while the server switch overrules it.
    internal static bool userOn = true;
    /// <summary>
    /// Gives 0 before StartClientSide sets instance and after Dispose clears it.
    /// </summary>
    public static float Wetness => instance?.Wet?.Wet ?? 0f;

    internal ICoreClientAPI Capi { get; private set; }
    internal Sky Sky { get; private set; }
    internal SurfaceMap Map { get; private set; }
    internal RainRenderer Rain { get; private set; }
    internal SnowRenderer Snow { get; private set; }
    internal SplashRenderer Splash { get; private set; }
    internal SheetRenderer Sheet { get; private set; }
    internal VaporRenderer Vapor { get; private set; }
    internal WetRenderer Wet { get; private set; }
    internal AirRenderer Air { get; private set; }
    internal DripRenderer Drip { get; private set; }
    internal SmokeLook Smoke { get; private set; }
    internal FarRainRenderer Far { get; private set; }
    internal SkyRenderer SkyR { get; private set; }
    internal FrostRenderer Frost { get; private set; }
    internal BirdRenderer Birds { get; private set; }
    private Harmony harmony;
    private WeatherTicker ticker;
    private SettingsDialog settings;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;
    /// <summary>
    /// Higher than WildSwitch's 0.05, so this system starts after it.
    /// </summary>
    public override double ExecuteOrder() => 1;

    public override void StartClientSide(ICoreClientAPI api)
    {
        Capi = api;
        Config = ModConfigFile.Load<WeatherConfig>(api, ConfigFile);
        Sky = new Sky(api);
        Map = new SurfaceMap(api);
        // Order matters: Wet comes before Air, and Far before SkyR and HeatLightning, because each
        // later constructor takes the earlier object.
        Wet = new WetRenderer(api, Sky, Map);
        Air = new AirRenderer(api, Sky, Map, Wet);
        Drip = new DripRenderer(api, Sky, Map);
        Smoke = new SmokeLook(api);
        api.Input.RegisterHotKey(SettingsDialog.HotkeyCode, "Дикая природа: настройки", GlKeys.Keypad5, HotkeyType.CharacterControls, false, true, false);
        api.Input.SetHotKeyHandler(SettingsDialog.HotkeyCode, _ => ToggleSettings());
        Far = new FarRainRenderer(api, Sky, Map);
        SkyR = new SkyRenderer(api, Sky, Map, Wet, Far);
        Air.Heat = new HeatLightning(api, Sky, Far);
        Birds = new BirdRenderer(api, Sky, Map);
        Frost = new FrostRenderer(api, Sky, Map);
        Sheet = new SheetRenderer(api, Sky, Map);
        Rain = new RainRenderer(api, Sky, Map);
        Snow = new SnowRenderer(api, Sky, Map);
        Splash = new SplashRenderer(api, Sky, Map);
        Vapor = new VaporRenderer(api, Sky, Map);
        // The ticker takes Rain and Snow, so it is built after them.
        ticker = new WeatherTicker(api, Sky, Map, Rain, Snow);
        // instance is set only once every renderer exists, so Wetness stays 0 until Wet is ready.
        instance = this;
        harmony = VanillaPatches.Apply(api);
        new WeatherCommands(this);
    }

    internal bool ToggleSettings()
    {
        // The dialog is created on first use and kept; later calls only open or close it.
        settings ??= new SettingsDialog(Capi, this);
        if (settings.IsOpened()) settings.TryClose(); else settings.TryOpen();
        // Always true, so the hotkey counts as handled.
        return true;
    }

    internal void SaveConfig()
    {
        // Under a server switch never write the forced-off state to disk: it would come back as off on the
        // next server without the mod. Save the user's own choice (kept up to date by the dialog), restore after.
        if (!WildSwitch.ClientOff) { ModConfigFile.Save(Capi, Config, ConfigFile); return; }
        // Writes userOn for the duration of the save and then restores the forced value. With the
        // user on and the server off, the file gets true while Config.On stays false.
        bool saved = Config.On;
        Config.On = userOn;
        ModConfigFile.Save(Capi, Config, ConfigFile);
        Config.On = saved;
    }

    // The server's whole-mod switch for this client: on it everything ours is off; when it lifts, the
    // player's own choice comes back. Called from WildSwitch when the server message arrives.
    internal static void ApplyServerSwitch(bool off)
    {
        if (Config == null) return;
        // Switching off first stores the current Config.On in userOn; switching on puts it back.
        if (off) { userOn = Config.On; Config.On = false; }
        else Config.On = userOn;
    }

    public override void Dispose()
    {
        // Patches come off first, then the ticker, renderers, dialog, map and sky; the
        // null-conditional calls tolerate members that were never created.
        VanillaPatches.Remove(harmony);
        ticker?.Dispose(); Rain?.Dispose(); Snow?.Dispose();
        Splash?.Dispose(); Sheet?.Dispose(); Vapor?.Dispose(); Wet?.Dispose(); Air?.Dispose(); Drip?.Dispose(); settings?.Dispose();
        Far?.Dispose(); SkyR?.Dispose(); Frost?.Dispose(); Birds?.Dispose(); Map?.Dispose(); Sky?.Dispose();
        // Clearing instance makes Wetness fall back to 0.
        instance = null;
    }
}

/// <summary>
/// Each frame tells the vanilla patches whether our rain and snow replace vanilla's, and ticks the surface map.
/// </summary>
public class WeatherTicker : IRenderer
{
    private readonly ICoreClientAPI capi;
    private readonly Sky sky;
    private readonly SurfaceMap map;
    private readonly RainRenderer rain;
    private readonly SnowRenderer snow;

    public WeatherTicker(ICoreClientAPI api, Sky sky, SurfaceMap map, RainRenderer rain, SnowRenderer snow)
    {
        capi = api; this.sky = sky; this.map = map; this.rain = rain; this.snow = snow;
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "talledex-tick");
    }

    public double RenderOrder => 0.06;
    public int RenderRange => 999;

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        bool on = WeatherMod.Config.On;
        // Vanilla rain is replaced only while the mod is on and the rain shader reports Ok;
        // otherwise vanilla rain stays. Snow follows the same rule below.
        VanillaPatches.ReplaceRain = on && rain.Shader.Ok;
        VanillaPatches.ReplaceSnow = on && snow.Shader.Ok;
        if (!on) return;                            // weather off: leave vanilla weather completely alone
        var player = capi.World.Player;
        if (player?.Entity == null) return;
        // dt is capped at 0.25 s, so a 2 s stall advances the map by only a quarter second.
        map.Tick(Math.Min(dt, 0.25f), sky.Cam);
    }

    public void Dispose() => capi.Event.UnregisterRenderer(this, EnumRenderStage.Before);
}
