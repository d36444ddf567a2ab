/*
 * Drives a test game through chat commands and checks each reply together with the JSON config
 * files the mod writes, which are parsed afresh on every read. Player settings go to
 * talledex-client.json, the dialog also writes talledex-ambience.json and
 * talledex-forestlife.json, and the admin switch goes to talledex-all.json. Each test builds its
 * own game and disposes it at the end. The server-switch tests check that a forced off changes
 * what the player sees and can spawn, but never overwrites the player's saved On choice.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalleDex.Tests
{
    /// <summary>The player's and admin's controls: .talledex, the settings dialog, /lhwildall and its mirror on the client.</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Parses the file text anew on each call, so snapshots taken before and after a command
        /// are separate objects and can be compared.
        /// </summary>
        static JObject Cfg(TestGame t, string file) => JObject.Parse(t.Config(file));
        static JObject Client(TestGame t) => Cfg(t, "talledex-client.json");
        static bool ServerOff(TestGame t) => (bool)Cfg(t, "talledex-all.json")["Off"];

        // ---------------- .talledex ----------------

        [Fact]
        public void CommandReportsHelpAndStatus()
        {
            using var t = new TestGame();
            // The help text is the reference the aliases below are compared against.
            string help = t.Do(".talledex help");
            Assert.Contains("settings — окно настроек", help);
            // Every alias, upper-case HELP included, must give exactly the same text, and the
            // older .lhweather command answers with it too.
            foreach (var w in new[] { "?", "помощь", "справка", "HELP" }) Assert.Equal(help, t.Do(".talledex " + w));
            Assert.Equal(help, t.Do(".lhweather help"));
            // A bare .talledex answers with the status line, which .talledex status must repeat
            // word for word.
            string status = t.Do(".talledex");
            Assert.StartsWith("Погода: вкл, качество 2, плотность 1.0;", status);
            Assert.Contains("Шейдеры: дождь", status);
            Assert.Equal(status, t.Do(".talledex status"));
            Assert.Equal("", t.Do(".talledex settings"));  // opens the dialog, no report
        }

        [Fact]
        public void SettingChangeIsSavedAndAnsweredWithStatus()
        {
            using var t = new TestGame();
            // A setting command saves first and then answers with the status, so both the reply
            // and the file show the new value.
            Assert.StartsWith("Погода: вкл, качество 1,", t.Do(".talledex quality 1"));
            Assert.Equal(1, (int)Client(t)["Quality"]);
            Assert.StartsWith("Погода: ВЫКЛ (ваниль)", t.Do(".talledex off"));
            Assert.False((bool)Client(t)["On"]);
            Assert.StartsWith("Погода: вкл", t.Do(".talledex on"));
            Assert.True((bool)Client(t)["On"]);
        }

        [Fact]
        public void BadWordsAndNumbersAnswerErrorsAndSaveNothing()
        {
            using var t = new TestGame();
            // Density is set to a non-default 1.5 first, so a stray save would show; the raw file
            // text is compared below, not just one field.
            t.Do(".talledex density 1,5");
            string before = t.Config("talledex-client.json");
            Assert.Equal("Error: Не знаю «rainbow». Все команды: .talledex help", t.Do(".talledex rainbow"));
            // Quality takes only the whole numbers 0, 1 or 2: a missing argument and a fraction
            // give the same error.
            Assert.Equal("Error: quality 0, 1 или 2", t.Do(".talledex quality"));
            Assert.Equal("Error: quality 0, 1 или 2", t.Do(".talledex quality 1.5"));
            Assert.Equal("Error: density от 0.2 до 2", t.Do(".talledex density много"));
            Assert.Equal("Error: volume от 0 до 2", t.Do(".talledex volume"));
            Assert.Equal(before, t.Config("talledex-client.json"));
            Assert.Equal(1.5f, (float)Client(t)["Density"]);
        }

        [Fact]
        public void NumbersAreClampedAndTakeCommaOrDot()
        {
            // Out-of-range values are clamped rather than refused, e.g. quality 5 saves 2 and
            // density 0,1 saves 0.2; a comma works as the decimal sign.
            using var t = new TestGame();
            (string line, string field, float want)[] cases =
            {
                ("quality 5", "Quality", 2), ("quality -1", "Quality", 0),
                ("density 0,1", "Density", 0.2f), ("density 7", "Density", 2), ("density 0.75", "Density", 0.75f),
                ("volume 1,5", "Volume", 1.5f), ("volume 9", "Volume", 2), ("volume -2", "Volume", 0),
            };
            foreach (var (line, field, want) in cases)
            {
                t.Do(".talledex " + line);
                // The volume word writes the SoundVolume field; floats are compared to three
                // decimals.
                Assert.Equal(want, (float)Client(t)[field == "Volume" ? "SoundVolume" : field], 3);
            }
        }

        [Fact]
        public void LayerWordsFlipTheirOwnSettingOnly()
        {
            using var t = new TestGame();
            // Each command word is paired with the one boolean field it is expected to toggle.
            var words = new (string word, string field)[]
            {
                ("splashes", "Splashes"), ("wet", "Wet"), ("air", "Air"), ("drips", "Drips"), ("smoke", "Smoke"),
                ("sound", "Sound"), ("far", "FarRain"), ("sky", "SkyFx"), ("frost", "Frost"), ("heat", "HeatLightning"),
                ("sheets", "Sheets"), ("vapor", "Vapor"), ("breath", "Breath"), ("debug", "Debug"), ("birds", "Birds"),
            };
            foreach (var (word, field) in words)
            {
                // A snapshot before each word keeps the check to that word's change alone.
                var before = Client(t);
                Assert.StartsWith("Погода:", t.Do(".talledex " + word));
                var after = Client(t);
                // Every property of the earlier snapshot is checked: the paired field must have
                // flipped and every other one must be deep-equal.
                foreach (var p in before.Properties())
                    Assert.True(p.Name == field ? (bool)p.Value != (bool)after[p.Name] : JToken.DeepEquals(p.Value, after[p.Name]), word + " / " + p.Name);
            }
        }

        // ---------------- the settings dialog ----------------

        [Fact]
        public void DialogOpensByHotkeyAndSavesAllThreeConfigs()
        {
            using var t = new TestGame();
            Assert.Equal("no dialog open", t.Do(".gui"));
            var hk = t.Game.Client.InputApi.HotKeys[SettingsDialog.HotkeyCode];
            // The hotkey is Ctrl+Keypad5 with neither Alt nor Shift.
            Assert.True(hk.Key == Vintagestory.API.Client.GlKeys.Keypad5 && hk.Ctrl && !hk.Alt && !hk.Shift);
            Assert.Equal("pressed lhwildsettings", t.Do(".key lhwildsettings"));
            var c = t.Game.Client.GuiApi.Opened.SingleComposer;
            // The dialog has 21 switches, and its sliders and buttons must come in this order.
            Assert.Equal(21, c.Elements.Count(e => e.Kind == "switch"));
            Assert.Equal(new[] { "quality", "density", "volume" }, c.Elements.Where(e => e.Kind == "slider").Select(e => e.Key));
            Assert.Equal(new[] { "allvanilla", "allon", "close" }, c.Elements.Where(e => e.Kind == "button").Select(e => e.Key));

            // A switch key alone toggles it: wet starts on, so it answers off and saves false.
            Assert.Equal("switch wet: off", t.Do(".gui wet"));
            Assert.False((bool)Client(t)["Wet"]);
            // Some switches belong to the other two files: leaves writes LeafFall to the ambience
            // file, pecker writes Woodpecker to the forest-life file.
            t.Do(".gui leaves off");
            Assert.False((bool)Cfg(t, "talledex-ambience.json")["LeafFall"]);
            t.Do(".gui pecker off");
            Assert.False((bool)Cfg(t, "talledex-forestlife.json")["Woodpecker"]);
            // The density slider counts tenths over 2..20, so 15 saves 1.5; the volume slider
            // counts percent, so 150 saves 1.5.
            Assert.Equal("slider density: 15/10 (2..20)", t.Do(".gui density 15"));
            Assert.Equal(1.5f, (float)Client(t)["Density"]);
            t.Do(".gui quality 0");
            t.Do(".gui volume 150");
            Assert.Equal(0, (int)Client(t)["Quality"]);
            Assert.Equal(1.5f, (float)Client(t)["SoundVolume"]);

            // All-vanilla turns every switch off, so no "true" is left in any of the three files
            // and the status reads off.
            t.Do(".gui allvanilla");
            Assert.DoesNotContain(": on", t.Do(".gui"));
            foreach (var f in new[] { "talledex-client.json", "talledex-ambience.json", "talledex-forestlife.json" })
                Assert.DoesNotContain("true", t.Config(f));
            Assert.Contains("Погода: ВЫКЛ", t.Do(".talledex"));
            t.Do(".gui allon");
            Assert.DoesNotContain(": off", t.Do(".gui"));
            Assert.True((bool)Cfg(t, "talledex-forestlife.json")["Mosquitoes"]);
            Assert.True((bool)Client(t)["On"]);

            // Closing leaves no dialog; .talledex gui opens it again, and the hotkey pressed while
            // it is open closes it.
            Assert.Equal("clicked close", t.Do(".gui close"));
            Assert.Equal("no dialog open", t.Do(".gui"));
            t.Do(".talledex gui");
            Assert.Contains("switch sky: on", t.Do(".gui"));
            t.Do(".key lhwildsettings");
            Assert.Equal("no dialog open", t.Do(".gui"));
        }

        // ---------------- /lhwildall ----------------

        [Fact]
        public void ServerSwitchOffForcesClientsOffAndRefusesSnakes()
        {
            using var t = new TestGame();
            // One mod snake and one vanilla wolf are spawned so the switch can be seen to remove
            // only the mod's creature and count it.
            Assert.StartsWith("spawned", t.Do("/entity spawn talledex:snake-grass 40 51 40"));
            Assert.StartsWith("spawned", t.Do("/entity spawn game:wolf 42 51 40"));
            Assert.Contains("Змей убрано: 1.", t.Do("/lhwildall off"));
            Assert.True(ServerOff(t));
            Assert.DoesNotContain("snake", t.Do("/entity list"));
            Assert.Contains("game:wolf", t.Do("/entity list"));
            Assert.StartsWith("Погода: ВЫКЛ (ваниль)", t.Do(".talledex"));
            // While the server switch is off, turning the mod on from the client is refused with
            // the admin's command in the error.
            Assert.Equal("Error: Мод выключен на сервере (/lhwildall off) — включит администратор: /lhwildall on.", t.Do(".talledex on"));
            // Spawns of the mod's snakes are refused, while the game's own snake still spawns.
            Assert.Equal("spawn of talledex:snake-grass refused", t.Do("/entity spawn talledex:snake-grass 40 51 40"));
            Assert.StartsWith("spawned", t.Do("/entity spawn game:snake 40 51 40"));
            Assert.StartsWith("Дикая природа: выключена", t.Do("/lhwildall status"));

            Assert.StartsWith("Дикая природа включена", t.Do("/lhwildall on"));
            Assert.False(ServerOff(t));
            Assert.StartsWith("Погода: вкл", t.Do(".talledex"));
            Assert.StartsWith("spawned", t.Do("/entity spawn talledex:snake-grass 40 51 40"));
            // The whole off and on cycle must log no errors.
            Assert.Empty(t.Game.Errors);
        }

        [Fact]
        public void ServerSwitchNeedsControlserver()
        {
            // The privilege is removed before the game starts, so the command fails from the first
            // try.
            using var t = new TestGame(beforeStart: g => g.Player.Privileges.Remove("controlserver"));
            Assert.StartsWith("Error: Sorry, you don't have the privilege", t.Do("/lhwildall off"));
            // The refused command leaves the server file at Off false and the client free to
            // switch on.
            Assert.False(ServerOff(t));
            Assert.StartsWith("Погода: вкл", t.Do(".talledex on"));
        }

        [Fact]
        public void JoiningPlayerGetsTheSavedServerOff()
        {
            // A fresh data folder holds a saved Off true, so the server starts already switched
            // off.
            string data = Path.Combine(Path.GetTempPath(), "talledex-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "talledex-all.json"), "{\"Off\": true}");
            using var t = new TestGame(data: data);
            Assert.Contains(t.Game.Logs, l => l.Text.Contains("мод выключен командой /lhwildall off"));
            Assert.StartsWith("Погода: ВЫКЛ", t.Do(".talledex"));
            Assert.StartsWith("Error: Мод выключен на сервере", t.Do(".talledex on"));
            Assert.Equal("spawn of talledex:snake refused", t.Do("/entity spawn talledex:snake 40 51 40"));
            // The client's own file still says On: the server's off is applied without being saved
            // over it.
            Assert.True((bool)Client(t)["On"]);
            t.Do("/lhwildall on");
            Assert.StartsWith("Погода: вкл", t.Do(".talledex"));
        }

        // ---------------- the player's own choice under the server switch ----------------

        [Fact]
        public void SavesUnderServerOffKeepThePlayersChoice()
        {
            using var t = new TestGame();
            t.Do("/lhwildall off");
            // Layer words still work and save while the server switch is off.
            Assert.Contains("мокрый мир нет", t.Do(".talledex wet"));
            Assert.True((bool)Client(t)["On"]);  // the forced off is never written
            Assert.False((bool)Client(t)["Wet"]);

            t.Do(".key lhwildsettings");
            Assert.Contains("Мод выключен на сервере администратором", t.Do(".gui"));
            Assert.Equal("switch on: off", t.Do(".gui on on"));  // the wish is kept, the switch stays off
            Assert.True((bool)Client(t)["On"]);
            // All-on in the dialog cannot lift the server's off either.
            t.Do(".gui allon");
            Assert.Contains("switch on: off", t.Do(".gui"));
            Assert.StartsWith("Погода: ВЫКЛ", t.Do(".talledex"));

            t.Do(".talledex off");  // an explicit off is the player's choice and is kept
            Assert.False((bool)Client(t)["On"]);
            t.Do("/lhwildall on");
            // After the lift the player's explicit off stays in force and in the file.
            Assert.StartsWith("Погода: ВЫКЛ", t.Do(".talledex"));
            Assert.False((bool)Client(t)["On"]);
        }

        [Fact]
        public void SwitchLiftGivesBackTheChoiceAndIgnoresRepeats()
        {
            using var t = new TestGame();
            t.Do("/lhwildall off");
            t.Do("/lhwildall off");  // a repeat must not store the forced off as the player's choice
            t.Do("/lhwildall on");
            Assert.StartsWith("Погода: вкл", t.Do(".talledex"));
            // A repeated on must leave the restored choice as it is.
            t.Do("/lhwildall on");
            Assert.StartsWith("Погода: вкл", t.Do(".talledex"));

            // An off chosen before the server switch is given back as off once the switch lifts,
            // and the player can still turn it on.
            t.Do(".talledex off");
            t.Do("/lhwildall off");
            t.Do("/lhwildall on");
            Assert.StartsWith("Погода: ВЫКЛ", t.Do(".talledex"));
            Assert.StartsWith("Погода: вкл", t.Do(".talledex on"));
        }
    }
}
