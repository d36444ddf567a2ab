/*
 * Stand-in game engine: the stand-in's own chat commands, which do what a player or the game would:
 * let time pass, set time, weather, the player's place, view, game mode and body temperature, spawn
 * and kill entities, set and read blocks, press hotkeys, read and use the open dialog, and show the
 * last frame's draws and the sounds heard.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace StandIn
{
    public partial class Game
    {
        static float Num(string s) => float.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        [GameCommand("/run")]
        string CmdRun(string[] a)
        {
            double s = a.Length > 0 ? Num(a[0]) : 1;
            Run(s);
            return $"{s} s passed; now day {Calendar.DayOfYear + 1}, month {Calendar.Month}, {Calendar.HourOfDay:0.00} h";
        }

        [GameCommand("/time")]
        string CmdTime(string[] a)
        {
            int month = Calendar.Month, day = Calendar.DayOfYear % Calendar.DaysPerMonth + 1;
            double hour = Calendar.HourOfDay;
            if (a.Length >= 2 && a[0] == "set") hour = Num(a[1]);
            else if (a.Length >= 2 && a[0] == "month") month = Int(a[1]);
            else if (a.Length >= 2 && a[0] == "day") day = Int(a[1]);
            else if (a.Length > 0) return "Error: /time set <hour> | month <1-12> | day <n>";
            if (a.Length > 0) Calendar.Set(month, day, hour);
            return $"month {Calendar.Month}, day {Calendar.DayOfYear % Calendar.DaysPerMonth + 1}, {Calendar.HourOfDay:0.00} h, season {Calendar.GetSeason(null)}";
        }

        [GameCommand("/weather")]
        string CmdWeather(string[] a)
        {
            if (a.Length >= 2)
                switch (a[0])
                {
                    case "precip": Weather.Precip = GameMath.Clamp(Num(a[1]), 0, 1); break;
                    case "type": Weather.Type = Enum.Parse<EnumPrecipitationType>(a[1], true); break;
                    case "temp": Weather.Temperature = Num(a[1]); break;
                    case "wind": Weather.Wind = GameMath.Clamp(Num(a[1]), 0, 1); break;
                    case "lightning": Weather.Lightning = GameMath.Clamp(Num(a[1]), 0, 1); break;
                    default: return "Error: /weather precip|type|temp|wind|lightning <value>";
                }
            return $"precip {Weather.Precip:0.00}, type {Weather.Type}, temp {Weather.Temperature:0.0} °C, wind {Weather.Wind:0.00}, lightning {Weather.Lightning:0.00}";
        }

        [GameCommand("/tp")]
        string CmdTp(string[] a)
        {
            var p = Player.Entity.Pos;
            p.SetPos(Num(a[0]), Num(a[1]), Num(a[2]));
            return $"player at {p.X:0.##}, {p.Y:0.##}, {p.Z:0.##}";
        }

        [GameCommand("/look")]
        string CmdLook(string[] a)
        {
            var p = Player.Entity.Pos;
            p.Yaw = (float)(Num(a[0]) * Math.PI / 180);
            if (a.Length > 1) p.Pitch = (float)(Num(a[1]) * Math.PI / 180);
            var v = p.GetViewVector();
            return $"looking along {v}";
        }

        [GameCommand("/gamemode")]
        string CmdGameMode(string[] a)
        {
            Player.WorldData.CurrentGameMode = Enum.Parse<EnumGameMode>(a[0], true);
            return "game mode " + Player.WorldData.CurrentGameMode;
        }

        [GameCommand("/bodytemp")]
        string CmdBodyTemp(string[] a)
        {
            var t = Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("bodyTemp");
            t.SetFloat("bodytemp", Num(a[0]));
            Player.Entity.WatchedAttributes.MarkPathDirty("bodyTemp");
            return $"body temperature {t.GetFloat("bodytemp"):0.0} °C";
        }

        [GameCommand("/entity")]
        string CmdEntity(string[] a)
        {
            switch (a.Length > 0 ? a[0] : "list")
            {
                case "spawn":
                    var e = SpawnEntity(a[1], new Vec3d(Num(a[2]), Num(a[3]), Num(a[4])));
                    return e == null ? "spawn of " + a[1] + " refused" : $"spawned {e.Code} id {e.EntityId}";
                case "kill":
                    if (!World.Entities.TryGetValue(long.Parse(a[1]), out var k)) return "Error: no entity " + a[1];
                    k.Die();
                    return $"killed {k.Code} id {k.EntityId}";
                default:
                    return string.Join("\n", World.Entities.Values.OrderBy(x => x.EntityId)
                        .Select(x => $"{x.EntityId} {x.Code} at {x.Pos.X:0.#}, {x.Pos.Y:0.#}, {x.Pos.Z:0.#}{(x.Alive ? "" : " dead")}"));
            }
        }

        [GameCommand("/setblock")]
        string CmdSetBlock(string[] a)
        {
            var pos = new BlockPos(Int(a[0]), Int(a[1]), Int(a[2]), 0);
            var ba = Server.World.BlockAccessor;
            if (a[3] == "air" || a[3] == "game:air")
            {
                ba.SetBlock(0, pos, BlockLayersAccess.Solid);
                ba.SetBlock(0, pos, BlockLayersAccess.Fluid);
                return "air at " + pos;
            }
            var b = Server.Registry.Get(new AssetLocation(a[3]));
            if (b == null) return "Error: no block " + a[3];
            ba.SetBlock(b.Id, pos);
            return $"{b.Code} at {pos}";
        }

        [GameCommand("/block")]
        string CmdBlock(string[] a)
        {
            var pos = new BlockPos(Int(a[0]), Int(a[1]), Int(a[2]), 0);
            var ba = Server.World.BlockAccessor;
            var b = ba.GetBlock(pos, BlockLayersAccess.Solid);
            var f = ba.GetBlock(pos, BlockLayersAccess.Fluid);
            var sb = new StringBuilder($"{pos}: {b.Code}");
            if (f.Id != 0) sb.Append(", fluid " + f.Code);
            var boxes = b.GetCollisionBoxes(ba, pos);
            sb.Append(", collision " + (boxes == null || boxes.Length == 0 ? "none" : "to y " + boxes.Max(c => c.Y2).ToString("0.###", CultureInfo.InvariantCulture)));
            var decors = ba.GetSubDecors(pos);
            if (decors != null) foreach (var d in decors.OrderBy(d => d.Key)) sb.Append($", decor {d.Key}: {d.Value.Code}");
            sb.Append($", rain map y {ba.GetRainMapHeightAt(pos)}");
            return sb.ToString();
        }

        [GameCommand(".key")]
        string CmdKey(string[] a)
        {
            var r = Client.InputApi.Press(a[0]);
            return r == null ? "Error: no hotkey " + a[0] : "pressed " + a[0] + (r == true ? "" : " (not handled)");
        }

        [GameCommand(".gui")]
        string CmdGui(string[] a)
        {
            var d = Client.GuiApi.Opened;
            var c = d?.SingleComposer;
            if (c == null) return "no dialog open";
            if (a.Length == 0)
                return (c.Title ?? c.DialogName) + "\n" + string.Join("\n", c.Elements.Where(e => e.Key != null || e is GuiElementText { Hover: false })
                    .Select(e => $"  {e.Kind} {e.Key ?? ""}: {e.Describe()}"));
            var el = c.Get(a[0]);
            switch (el)
            {
                case GuiElementSwitch sw: sw.Toggle(a.Length > 1 ? a[1] == "on" || a[1] == "true" || a[1] == "1" : !sw.On); return $"switch {a[0]}: {sw.Describe()}";
                case GuiElementSlider sl: sl.Slide(Int(a[1])); return $"slider {a[0]}: {sl.Describe()}";
                case GuiElementButton bt: bt.Click(); return $"clicked {a[0]}";
                default: return "Error: no element " + a[0];
            }
        }

        [GameCommand(".frame")]
        string CmdFrame(string[] a)
        {
            var f = Client.RenderApi.Frame;
            return f.Count == 0 ? "nothing drawn" : string.Join("\n", f.Select(d => d.ToString()));
        }

        [GameCommand(".sounds")]
        string CmdSounds(string[] a)
        {
            var s = Sounds.Report();
            return s.Count == 0 ? "no sounds" : string.Join("\n", s.Select(x => x.ToString()));
        }
    }
}
