/*
 * Builds the settings window from two lists of rows, each pairing a switch key and label with
 * getter and setter lambdas over the shared static config objects. The constructor fills the lists
 * and records section headings by row index. Compose runs on every open: it lays out both columns,
 * three sliders and three buttons, then Refresh loads the current values into the elements. Every
 * change runs the row's setter and then Save, which writes all three config objects, so the stored
 * configs always match the last change.
 */
namespace TalleDex;

using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

/// <summary>Окно настроек (хоткей Ctrl+Num5): тумблеры эффектов в две колонки и ползунки.</summary>
public class SettingsDialog : GuiDialog
{
    /// <summary>
    /// Returned from ToggleKeyCombinationCode, so the game toggles this dialog with the hotkey
    /// known by this code.
    /// </summary>
    public const string HotkeyCode = "lhwildsettings";
    private readonly WeatherMod mod;

    /// <summary>
    /// One switch row. Key names the switch element for GetSwitch lookups, and the key "on" also
    /// triggers a Refresh. Get and Set are always supplied by Add, which is why the null!
    /// initializers are never seen.
    /// </summary>
    private sealed class Row
    {
        public string Key = "";
        public string Text = "";
        /// <summary>Подсказка при наведении: одна фраза без технических терминов.</summary>
        public string? Hint;
        public Func<bool> Get = null!;
        public Action<bool> Set = null!;
    }

    /// <summary>Ширина каждой из двух колонок окна настроек.</summary>
    private const double ColW = 330;
    /// <summary>
    /// RowH is also the switch size, the slider height and the bottom button height; HeadH is the
    /// vertical space a section heading takes.
    /// </summary>
    private const double RowH = 30;
    private const double HeadH = 34;
    public override string? ToggleKeyCombinationCode => HotkeyCode;

    /// <summary>
    /// The order within each list is the display order, top to bottom.
    /// </summary>
    private readonly List<Row> left = new(), right = new();

    /// <summary>Заголовки разделов: колонка, номер строки, перед которой ставить заголовок, и текст.</summary>
    private readonly List<(List<Row> col, int at, string title)> heads = new();

    /// <summary>
    /// Head and Add must be called in display order, because Head records the current row count as
    /// the position of its heading.
    /// </summary>
    public SettingsDialog(ICoreClientAPI capi, WeatherMod mod) : base(capi)
    {
        this.mod = mod;
        Head(left, "Погода");
        Add(left, "on", "Мод включён", "Выключено — всё ванильное: дождь, снег, небо, вода, дым",
            () => WeatherMod.Config.On, v =>
            {
                // Админский «/lhwildall off»: клиент не может себя включить.
                if (!v || !WildSwitch.ClientOff) WeatherMod.Config.On = v;
                // Records the requested value even when the admin lock above left Config.On
                // unchanged.
                WeatherMod.userOn = v;
            });
        Add(left, "wet", "Лужи", "Лужи с отражениями после дождя",
            () => WeatherMod.Config.Wet, v => WeatherMod.Config.Wet = v);
        Add(left, "splash", "Брызги и круги на воде", null,
            () => WeatherMod.Config.Splashes, v => WeatherMod.Config.Splashes = v);
        Add(left, "sheets", "Пелены ливня и снежная мгла", null,
            () => WeatherMod.Config.Sheets, v => WeatherMod.Config.Sheets = v);
        Add(left, "air", "Туман и воздух", "Туман у земли, тон кадра в непогоду, вспышки молний",
            () => WeatherMod.Config.Air, v => WeatherMod.Config.Air = v);
        Add(left, "drips", "Капель с крыш", null,
            () => WeatherMod.Config.Drips, v => WeatherMod.Config.Drips = v);
        Add(left, "far", "Дождь вдали", "Столбы дождя под тучами на сотни блоков",
            () => WeatherMod.Config.FarRain, v => WeatherMod.Config.FarRain = v);
        Add(left, "vapor", "Пар", "Туман над водой, пар от огня под дождём",
            () => WeatherMod.Config.Vapor, v => WeatherMod.Config.Vapor = v);
        Add(left, "breath", "Дыхание на морозе", null,
            () => WeatherMod.Config.Breath, v => WeatherMod.Config.Breath = v);
        Add(left, "frost", "Иней по краям экрана", "В мороз вместо ванильной изморози",
            () => WeatherMod.Config.Frost, v => WeatherMod.Config.Frost = v);

        Head(left, "Небо");
        Add(left, "sky", "Небо мода", "Заря, гало, радуга, звёзды, Млечный Путь, метеоры, затмения, кометы",
            () => WeatherMod.Config.SkyFx, v => WeatherMod.Config.SkyFx = v);
        Add(left, "heat", "Зарницы", "Дальняя гроза у горизонта ночью",
            () => WeatherMod.Config.HeatLightning, v => WeatherMod.Config.HeatLightning = v);
        Add(left, "birds", "Птицы", "Стаи, вороны, гуси, ястреб, чайки",
            () => WeatherMod.Config.Birds, v => WeatherMod.Config.Birds = v);

        Head(right, "Огонь");
        Add(right, "smoke", "Дым мода", "Мягкие клубы вместо ванильных квадратов (выкл — ванильный дым)",
            () => WeatherMod.Config.Smoke, v => WeatherMod.Config.Smoke = v);

        Head(right, "Атмосфера и лес");
        Add(right, "leaves", "Листопад", null,
            () => Ambience.AmbienceSystem.Config.LeafFall, v => Ambience.AmbienceSystem.Config.LeafFall = v);
        Add(right, "motes", "Пылинки в воздухе", null,
            () => Ambience.AmbienceSystem.Config.Motes, v => Ambience.AmbienceSystem.Config.Motes = v);
        Add(right, "fluff", "Летний пух", null,
            () => Ambience.AmbienceSystem.Config.Fluff, v => Ambience.AmbienceSystem.Config.Fluff = v);
        Add(right, "mosq", "Комары", null,
            () => Forest.ForestLife.Config.Mosquitoes, v => Forest.ForestLife.Config.Mosquitoes = v);
        Add(right, "pecker", "Дятел", null,
            () => Forest.ForestLife.Config.Woodpecker, v => Forest.ForestLife.Config.Woodpecker = v);
        Add(right, "fsounds", "Звуки леса", "Певчие, кукушка, неясыть, скрип стволов",
            () => Forest.ForestLife.Config.ForestSounds, v => Forest.ForestLife.Config.ForestSounds = v);

        Head(right, "Звук");
        Add(right, "sound", "Звуки мода", "Птицы и лес (погода звучит по-ванильному)",
            () => WeatherMod.Config.Sound, v => WeatherMod.Config.Sound = v);
    }

    /// <summary>
    /// The heading is tied to the index of the next row added. A Head call with no Add after it
    /// would draw nothing, since Column checks headings only at existing row indices.
    /// </summary>
    private void Head(List<Row> col, string title) => heads.Add((col, col.Count, title));

    private void Add(List<Row> col, string key, string text, string? hint,
                     Func<bool> get, Action<bool> set)
        => col.Add(new Row { Key = key, Text = text, Hint = hint, Get = get, Set = set });

    /// <summary>
    /// Compose runs before base.OnGuiOpened so a composer exists when the dialog shows. Rebuilding
    /// on each open lets the server-off notice follow the current WildSwitch.ClientOff state.
    /// </summary>
    public override void OnGuiOpened()
    {
        Compose();
        base.OnGuiOpened();
    }

    private void Compose()
    {
        var fontLbl = CairoFont.WhiteSmallText();
        var fontHead = CairoFont.WhiteSmallishText();
        var fontHint = CairoFont.WhiteDetailText();
        var dialogBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);
        var bg = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bg.BothSizing = ElementSizing.FitToChildren;

        var c = capi.Gui.CreateCompo("talledex-settings", dialogBounds)
            .AddShadedDialogBG(bg, true, 5, 0.75f)
            .AddDialogTitleBar("Дикая природа — настройки (Ctrl+Num5)", () => TryClose())
            .BeginChildElements(bg);

        // Layout starts one row down. The server-off notice, when shown, pushes both columns down
        // by 26.
        double y = RowH;
        if (WildSwitch.ClientOff)
        {
            c.AddStaticText("Мод выключен на сервере администратором (/lhwildall off): у всех ванильная погода.",
                fontHint, ElementBounds.Fixed(0, y, 660, 22));
            y += 26;
        }
        double y1 = Column(c, left, 0, y, fontLbl, fontHead, fontHint);
        // The right column starts at ColW + 20 = 350. The sliders stack under it, 8 units below
        // its last row.
        double y2 = Column(c, right, ColW + 20, y, fontLbl, fontHead, fontHint) + 8;

        c.AddStaticText("Качество", fontLbl, ElementBounds.Fixed(ColW + 20, y2 + 4, 120, RowH));
        // The slider gives integers; Refresh sets its range to 0..2 in steps of 1, and that value
        // is stored directly.
        c.AddSlider(v => { WeatherMod.Config.Quality = v; Save(); return true; },
            ElementBounds.Fixed(480, y2, 190, RowH), "quality");
        y2 += 36;

        c.AddStaticText("Плотность осадков", fontLbl, ElementBounds.Fixed(ColW + 20, y2 + 4, 130, RowH));
        // The slider runs 2..20, and dividing by 10 stores 0.2..2.0; for example, 15 is stored as
        // 1.5. This matches the clamp that Sky applies to Density.
        c.AddSlider(v => { WeatherMod.Config.Density = v / 10f; Save(); return true; },
            ElementBounds.Fixed(480, y2, 190, RowH), "density");
        y2 += 36;

        c.AddStaticText("Громкость мода", fontLbl, ElementBounds.Fixed(ColW + 20, y2 + 4, 130, RowH));
        // The slider runs 0..200 in steps of 5 and is stored as a fraction, so 150 becomes a
        // volume of 1.5.
        c.AddSlider(v => { WeatherMod.Config.SoundVolume = v / 100f; Save(); return true; },
            ElementBounds.Fixed(480, y2, 190, RowH), "volume");
        y2 += 36;

        // The buttons go 12 units below whichever column, left rows or right rows plus sliders,
        // ends lower.
        double bottom = Math.Max(y1, y2) + 12;
        c.AddSmallButton("Всё ванильное", () => { SetAll(false); return true; },
            ElementBounds.Fixed(0, bottom, 200, RowH), EnumButtonStyle.Normal, "allvanilla");
        c.AddSmallButton("Всё включить", () => { SetAll(true); return true; },
            ElementBounds.Fixed(220, bottom, 200, RowH), EnumButtonStyle.Normal, "allon");
        c.AddSmallButton("Закрыть", () => TryClose(),
            ElementBounds.Fixed(540, bottom, 140, RowH), EnumButtonStyle.Normal, "close");
        c.EndChildElements();
        // SingleComposer must be assigned before Refresh, which returns early while it is null.
        SingleComposer = c.Compose();
        Refresh();
    }

    /// <summary>
    /// For each row, any headings recorded for that list at that index are drawn first, matched by
    /// list reference. Then the row's switch, label and optional hint are drawn. Returns the y just
    /// below the last row.
    /// </summary>
    private double Column(GuiComposer c, List<Row> col, double x, double y,
                          CairoFont font, CairoFont headFont, CairoFont hintFont)
    {
        for (int i = 0; i < col.Count; i++) {
            foreach (var h in heads)
                if (h.col == col && h.at == i) {
                    c.AddStaticText(h.title, headFont, ElementBounds.Fixed(x, y + 6, ColW, HeadH));
                    y += HeadH;
                }
            var r = col[i];
            // r is a fresh local on each pass, so each handler keeps its own row. After the "on"
            // row changes, Refresh re-reads the config, so the switch shows the stored state if
            // the admin lock kept Config.On false.
            c.AddSwitch(v => { r.Set(v); Save(); if (r.Key == "on") Refresh(); },
                ElementBounds.Fixed(x, y, RowH, RowH), r.Key, 26, 3);
            // The label sits 38 units right of the 30-wide switch. The hover text uses a copy of
            // the label bounds, so the hint shows when the pointer is over the label text.
            var lbl = ElementBounds.Fixed(x + 38, y + 4, ColW - 40, 26);
            c.AddStaticText(r.Text, font, lbl);
            if (r.Hint != null)
                c.AddHoverText(r.Hint, hintFont, 320, lbl.FlatCopy());
            y += RowH;
        }
        return y;
    }

    /// <summary>
    /// Pushes the stored config into every switch and slider found by key. SetValues takes value,
    /// minimum, maximum, step and unit text. Density and volume are converted back to integers with
    /// rounding, so a density of 1.5 shows as 15.
    /// </summary>
    private void Refresh()
    {
        var c = SingleComposer;
        if (c == null) return;
        foreach (var r in left) c.GetSwitch(r.Key)?.SetValue(r.Get());
        foreach (var r in right) c.GetSwitch(r.Key)?.SetValue(r.Get());
        c.GetSlider("quality")?.SetValues(WeatherMod.Config.Quality, 0, 2, 1, "");
        c.GetSlider("density")?.SetValues((int)Math.Round(WeatherMod.Config.Density * 10), 2, 20, 1, "/10");
        c.GetSlider("volume")?.SetValues((int)Math.Round(WeatherMod.Config.SoundVolume * 100), 0, 200, 5, "%");
    }

    /// <summary>
    /// Every row is set, including "on", so "all on" is still subject to the admin lock in that
    /// row's setter. It saves once for all rows, then refreshes so the switches show what was
    /// actually stored.
    /// </summary>
    private void SetAll(bool on)
    {
        foreach (var r in left) r.Set(on);
        foreach (var r in right) r.Set(on);
        Save();
        Refresh();
    }

    /// <summary>
    /// All three configs are saved on every change, whichever one was edited.
    /// </summary>
    private void Save()
    {
        mod.SaveConfig();
        ModConfigFile.Save<Ambience.AmbienceConfig>(capi, Ambience.AmbienceSystem.Config, "talledex-ambience.json");
        ModConfigFile.Save<Forest.ForestLifeConfig>(capi, Forest.ForestLife.Config, "talledex-forestlife.json");
    }
}
