using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

namespace TalleDex.Tests
{
    public class ShaderTests
    {
        static string Root()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "TalleDex.csproj"))) d = d.Parent;
            return d.FullName;
        }

        [Fact]
        public void EveryShaderUnderAssetsCompiles()
        {
            var files = Directory.GetFiles(Path.Combine(Root(), "assets"), "*.fsh", SearchOption.AllDirectories);
            var names = files.Select(Path.GetFileNameWithoutExtension).ToList();
            foreach (var n in new[] { "lhwrain", "lhwsnow", "lhwsplash", "lhwsheet", "lhwdrip", "lhwwet" }) Assert.Contains(n, names);
            var tmp = Directory.CreateTempSubdirectory("talledex-glsl").FullName;
            foreach (var fsh in files)
            {
                // A fragment shader that overrides one of the game's own (assets/game) links with the stand-in game's vertex shader.
                string n = Path.GetFileNameWithoutExtension(fsh), vsh = Path.ChangeExtension(fsh, ".vsh");
                if (!File.Exists(vsh)) vsh = Path.Combine(Root(), "stubs", Path.GetRelativePath(Root(), vsh));
                Assert.True(File.Exists(vsh), n + ".vsh is missing");
                // glslangValidator tells the stage by the extension; -l links the two, so their in/out must match.
                File.Copy(vsh, Path.Combine(tmp, n + ".vert"), true);
                File.Copy(fsh, Path.Combine(tmp, n + ".frag"), true);
                var p = Process.Start(new ProcessStartInfo("glslangValidator", $"-l {n}.vert {n}.frag")
                    { WorkingDirectory = tmp, RedirectStandardOutput = true, RedirectStandardError = true });
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, n + ":\n" + output);
            }
        }

        [Fact]
        public void WeatherShadersDeclareExactlyTheUniformsTheirLayersSet()
        {
            using var t = new TestGame("weather.json");
            // Sleet at 4 °C: rain and snow at once, so every layer of this part draws in one frame.
            t.Do("/weather temp 4");
            t.Do("/weather precip 1");
            t.Do("/run 4");
            var frame = t.Game.Client.RenderApi.Frame;
            var programs = t.Game.Client.ShaderApi.Programs;
            foreach (var n in new[] { "lhwrain", "lhwsnow", "lhwsplash", "lhwsheet", "lhwdrip", "lhwwet" })
            {
                var d = frame.FirstOrDefault(x => x.Program == n);
                Assert.True(d != null, n + " did not draw");
                Assert.Equal(programs[n].Declared.OrderBy(x => x), d.Uniforms.Keys.OrderBy(x => x));
            }
            // Every other program declares at least what it is given.
            foreach (var d in frame.Where(x => x.Program != null))
                Assert.Empty(d.Uniforms.Keys.Except(programs[d.Program].Declared));
        }
    }
}
