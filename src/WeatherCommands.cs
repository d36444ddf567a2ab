/*
 * Registers the .talledex chat command (alias .lhweather) and turns its two optional words into one
 * of three things: a change to the shared WeatherMod.Config, a one-off sky, bird or rain trial, or
 * a text report. Setting changes break out of the switch to a common tail that saves through
 * WeatherMod.SaveConfig and answers with the Status report. Help, reports and trials return early
 * and write nothing to disk. Status reads live values from the mod's Sky, renderers and surface
 * map, so it needs WeatherMod.StartClientSide to have built them.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex;

/// <summary>
/// Chat interface for tuning: .talledex [what] [value] (alias .lhweather).
/// </summary>
public class WeatherCommands
{
    /// <summary>
    /// Reply for help, ? and the two Russian aliases; it has to be kept in step with the cases in
    /// OnCommand by hand.
    /// </summary>
    private const string HelpText =
        "Погода Last Hearth — команды (.talledex …):\n" +
        "• help — эта справка; status (или без слова) — что сейчас: погода, слои, шейдеры.\n" +
        "• settings — окно настроек (или Ctrl+Num5): всё включить/выключить, вернуть ваниль.\n" +
        "• on / off — у себя всё: погода (дождь, снег, град — ванильные), небо, птицы, листопад, комары, дятел, звуки.\n" +
        "  На сервере выключить всё (и генерацию, мох, грязь, сугробы, холод, змей) — /lhwildall off (администратор).\n" +
        "• quality 0-2 — качество (0 — дёшево, 2 — красиво); density 0.2-2 — гуще/реже дождь и снег.\n" +
        "Слои (вкл/выкл): wet — мокрый мир и лужи; air — туман, тон, вспышки; drips — капель с крыш; smoke — дым мода; splashes — брызги;\n" +
        "  sheets — пелены ливня и снежная мгла; far — дождь вдали; sky — небо мода; frost — иней по краям экрана;\n" +
        "  vapor — пар; breath — дыхание на морозе; heat — зарницы; birds — птицы; sound — звуки; volume 0-2 — громкость.\n" +
        "Пробы: farrain — дождь в 220 бл. перед вами; heattest — серия зарниц; meteors — звездопад (ясная ночь);\n" +
        "  eclipse — затмение Луны за 40 с; comet — комета на 2 мин; skyevents — когда ближайшие затмения и кометы.\n" +
        "  birds starlings|crows|geese|hawk|gulls — стая рядом; birds carrion — вороны на падаль; birdlist — какие стаи сейчас; perf [reset] — сколько стоит карта поверхностей.";

    /// <summary>
    /// Owning mod, used to reach the client API, the renderers, the surface map and the settings
    /// dialog.
    /// </summary>
    private readonly WeatherMod m;

    public WeatherCommands(WeatherMod mod)
    {
        m = mod;
        var api = mod.Capi;
        // Both words are optional, so a bare .talledex arrives with what as null and lands on the
        // status case.
        api.ChatCommands.Create("talledex")
            .WithAlias("lhweather")
            .WithDescription("Дикая природа (Last Hearth): .talledex help — все команды (можно и .lhweather)")
            .WithArgs(api.ChatCommands.Parsers.OptionalWord("what"), api.ChatCommands.Parsers.OptionalWord("value"))
            .HandleWith(OnCommand);
    }

    private TextCommandResult OnCommand(TextCommandCallingArgs args)
    {
        // Only the first word is lowercased; value keeps its case, so perf needs exactly reset,
        // while birds lowercases its species itself.
        string what = (args[0] as string)?.ToLowerInvariant();
        string value = args[1] as string;
        // c is the shared static WeatherMod.Config, so readers such as WeatherTicker see a change
        // on the next frame; saving only makes it outlive the session.
        var c = WeatherMod.Config;

        switch (what)
        {
            case "help": case "?": case "помощь": case "справка":
                return TextCommandResult.Success(HelpText);
            case null: case "": case "status":
                return TextCommandResult.Success(Status());
            case "on":
                // While the server switch is active the player cannot turn the mod back on
                // locally; WeatherMod.ApplyServerSwitch restores their own choice when the switch
                // lifts.
                if (WildSwitch.ClientOff)
                    return TextCommandResult.Error("Мод выключен на сервере (/lhwildall off) — включит администратор: /lhwildall on.");
                c.On = true; break;
            case "off":
                // Turning off on a server-off server keeps "off" on disk too (client.json is shared), so write
                // the user's explicit choice back as well. The server switch still wins while it is on.
                if (WildSwitch.ClientOff) WeatherMod.userOn = false;
                c.On = false; break;
            case "quality":
                if (!int.TryParse(value, out var q)) return TextCommandResult.Error("quality 0, 1 или 2");
                // Out-of-range numbers are clamped, not rejected: quality 5 becomes 2 and quality
                // -1 becomes 0.
                c.Quality = Math.Clamp(q, 0, 2); break;
            case "density":
                // density 1,5 parses as 1.5 through TryFloat; density 0.1 is then raised to the
                // 0.2 minimum.
                if (!TryFloat(value, out var d)) return TextCommandResult.Error("density от 0.2 до 2");
                c.Density = Math.Clamp(d, 0.2f, 2f); break;
            case "volume":
                if (!TryFloat(value, out var v)) return TextCommandResult.Error("volume от 0 до 2");
                c.SoundVolume = Math.Clamp(v, 0f, 2f); break;
            // Layer words flip their flag instead of taking a value, then fall through to the save
            // and status tail.
            case "splashes": c.Splashes = !c.Splashes; break;
            case "wet": c.Wet = !c.Wet; break;
            case "air": c.Air = !c.Air; break;
            case "drips": c.Drips = !c.Drips; break;
            case "smoke": c.Smoke = !c.Smoke; break;
            case "gui": case "settings": case "настройки":
                // Opens or closes the dialog and returns an empty success, skipping the save.
                m.ToggleSettings();
                return TextCommandResult.Success("");
            case "eclipse":
                // Trial start is stored in seconds of client elapsed time, e.g. 90500 ms becomes
                // 90.5.
                Render.SkyEvents.EclipseTestStart = m.Capi.ElapsedMilliseconds / 1000.0;
                return TextCommandResult.Success("Затмение Луны: тень пройдёт по диску за 40 с (видно, если Луна над горизонтом).");
            case "comet":
                // The comet lasts until now plus 120 seconds on the same elapsed-time clock.
                Render.SkyEvents.CometTestUntil = m.Capi.ElapsedMilliseconds / 1000.0 + 120;
                return TextCommandResult.Success("Комета на 2 минуты (видна ночью в ясное небо).");
            case "skyevents":
                return TextCommandResult.Success(Render.SkyEvents.Upcoming(m.Capi.World.Calendar, m.Capi.World.Seed));
            case "sound": c.Sound = !c.Sound; break;
            case "far": c.FarRain = !c.FarRain; break;
            case "sky": c.SkyFx = !c.SkyFx; break;
            case "frost": c.Frost = !c.Frost; break;
            case "heat": c.HeatLightning = !c.HeatLightning; break;
            case "sheets": c.Sheets = !c.Sheets; break;
            case "vapor": c.Vapor = !c.Vapor; break;
            case "breath": c.Breath = !c.Breath; break;
            case "debug": c.Debug = !c.Debug; break;
            case "birds":
                // Without a species the word toggles the birds layer and saves; with one it spawns
                // a trial flock, which requires the layer to be on.
                if (string.IsNullOrEmpty(value)) { c.Birds = !c.Birds; break; }
                if (!c.Birds) return TextCommandResult.Error("Птицы выключены: .talledex birds — включить.");
                // Spawn returns null for an unknown species, which becomes the error listing the
                // valid ones.
                string sp = m.Birds.Spawn(value.ToLowerInvariant());
                return sp == null
                    ? TextCommandResult.Error("Вид: starlings, crows, geese, hawk, gulls, carrion.")
                    : TextCommandResult.Success("Пробная стая: " + sp + ".");
            case "perf":
                // Only the exact lowercase word reset clears the counters; any other value just
                // reports them.
                if (value == "reset") m.Map.ResetStats();
                return TextCommandResult.Success(m.Map.Stats());
            case "birdlist":
                return TextCommandResult.Success("Птицы: " + m.Birds.Describe());
            case "heattest":
                // When Heat is null the trial is skipped, but the reply is still sent.
                if (m.Air.Heat != null) m.Air.Heat.Test = true;
                return TextCommandResult.Success("Зарница: серия вспышек над дальней грозой (нет грозы вдали — в случайной стороне у горизонта).");
            case "meteors":
                // The meteor trial is a toggle: a second call turns it off, and the reply reads
                // the new state.
                Render.SkyRenderer.MeteorTest = !Render.SkyRenderer.MeteorTest;
                return TextCommandResult.Success(Render.SkyRenderer.MeteorTest
                    ? "Пробный звездопад: метеор каждые ~7 с, болиды чаще (ещё раз — выключить). Нужна ясная ночь."
                    : "Пробный звездопад выключен.");
            case "farrain":
                m.Far.ToggleTest();
                // TestSpot after ToggleTest tells whether the trial spot was just placed or just
                // removed.
                return TextCommandResult.Success(m.Far.TestSpot != null
                    ? "Пробный дождь вдали: пятно в 220 блоках перед вами (ещё раз — убрать)."
                    : "Пробный дождь вдали убран.");
            default:
                return TextCommandResult.Error($"Не знаю «{what}». Все команды: .talledex help");
        }
        // Reached only by setting changes; saving goes through SaveConfig, so a server-forced off
        // is not written as the user's choice.
        m.SaveConfig();
        return TextCommandResult.Success(Status());
    }

    /// <summary>
    /// Swaps a comma for a dot and parses with the invariant culture, so both 0,5 and 0.5 give 0.5;
    /// null input fails the parse and the caller returns its error.
    /// </summary>
    private static bool TryFloat(string s, out float v) =>
        float.TryParse(s?.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v);

    private static string YesNo(bool b) => b ? "да" : "нет";
    /// <summary>
    /// A shader whose Ok is false is reported in capitals.
    /// </summary>
    private static string Ok(Render.Shader s) => s.Ok ? "да" : "НЕТ";

    private string Status()
    {
        var c = WeatherMod.Config;
        var s = m.Sky;
        // The invariant culture keeps decimal points as dots whatever the system locale, e.g. rain
        // 0.35 and not 0,35.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
               $"Погода: {(c.On ? "вкл" : "ВЫКЛ (ваниль)")}, качество {c.Quality}, плотность {c.Density:0.0}; " +
               $"мокрый мир {YesNo(c.Wet)}, брызги {YesNo(c.Splashes)}, пелены {YesNo(c.Sheets)}, пар {YesNo(c.Vapor)}, дыхание {YesNo(c.Breath)}, птицы {YesNo(c.Birds)}, зарницы {YesNo(c.HeatLightning)}.\n" +
               $"Сейчас: дождь {s.Rain:0.00}, снег {s.Snow:0.00}, град {s.Hail:0.00}, ветер {s.WindSpeed:0.00}, {s.Temperature:0.0} °C, сырость {s.Wetness:0.00}, небо {s.Open:0.00}; " +
               $"земля мокрая {m.Wet.Wet:0.00}, лужи {m.Wet.Puddles:0.00}.\n" +
               $"Воздух {YesNo(c.Air)}: туман {m.Air.Mist:0.00}, порыв {s.Gust:0.00} (заряд {s.Burst:0.00}), молния {s.Flash:0.00}; " +
               $"капель {YesNo(c.Drips)} ({m.Drip.Amount:0.00}). Звук {YesNo(c.Sound)}, громкость {c.SoundVolume:0.0}.\n" +
               $"Дождь вдали {YesNo(c.FarRain)}: самый сильный в округе {m.Far.MaxPrecip:0.00}{(m.Far.TestSpot != null ? ", пробное пятно вкл" : "")}. Птицы: {m.Birds.Describe()}.\n" +
               $"Шейдеры: дождь {Ok(m.Rain.Shader)}, снег {Ok(m.Snow.Shader)}, брызги {Ok(m.Splash.Shader)}, пелены {Ok(m.Sheet.Shader)}, пар {Ok(m.Vapor.Shader)}, мокрый мир {Ok(m.Wet.Shader)}, воздух {Ok(m.Air.Shader)}, капель {Ok(m.Drip.Shader)}, вдали {Ok(m.Far.Shader)}, небо {Ok(m.SkyR.Shader)}, птицы {Ok(m.Birds.Shader)}; карта {(m.Map.Ready ? "готова" : "нет")}.");
    }
}
