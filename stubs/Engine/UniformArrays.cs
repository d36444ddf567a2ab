/*
 * Stand-in game engine: the values of each shader program's vec4 uniform arrays as last set (a
 * GL program keeps its uniforms between uses), and the command `.uniform <program> <name>` that
 * shows them, one vec4 a line.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StandIn
{
    public partial class ShaderProgram
    {
        /// <summary>Each vec4 array uniform's values as last set, four floats an element.</summary>
        public readonly Dictionary<string, float[]> Arrays = new();
    }

    public partial class Game
    {
        [GameCommand(".uniform")]
        string CmdUniform(string[] a)
        {
            if (a.Length < 2) return "Error: .uniform <program> <array uniform>";
            if (!Client.ShaderApi.Programs.TryGetValue(a[0], out var p)) return "Error: no program " + a[0];
            if (!p.Arrays.TryGetValue(a[1], out var v)) return $"Error: {a[0]} has no array {a[1]} set";
            return string.Join("\n", Enumerable.Range(0, v.Length / 4).Select(i => $"{a[1]}[{i}] = (" +
                string.Join(", ", v.Skip(i * 4).Take(4).Select(x => x.ToString("0.###", CultureInfo.InvariantCulture))) + ")"));
        }
    }
}
