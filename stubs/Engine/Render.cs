/*
 * Stand-in game engine, the client's screen: no GPU. Shader programs read their sources from the
 * assets (a program compiles when both files exist and are not empty); meshes and textures get
 * ids; each frame records its draws (stage, program, indices drawn, blend, the uniforms set since
 * Use) for `.frame`. Framebuffer 0 has a size and texture ids. Also the particle manager that
 * counts what the game's own spawners hand it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace StandIn
{
    public class Draw
    {
        public EnumRenderStage Stage;
        public string Program;
        public int Indices;
        public EnumBlendMode Blend;
        public bool BlendOn;
        public Dictionary<string, string> Uniforms;
        public int Quads => Indices / 6;
        public override string ToString() =>
            $"{Stage} {Program ?? "(no program)"}: {Indices} indices ({Quads} quads), blend {(BlendOn ? Blend.ToString() : "off")}; " +
            string.Join(", ", Uniforms.Select(u => u.Key + "=" + u.Value));
    }

    public class Mesh : MeshRef
    {
        public int Id, Vertices, Indices;
        public MeshData Data;
        public bool Deleted;
        public override bool Initialized => !Deleted;
    }

    public class ShaderSource : IShader
    {
        public ShaderSource(EnumShaderType type) { Type = type; }
        public EnumShaderType Type { get; }
        public string Code { get; set; }
    }

    public partial class ShaderProgram : IShaderProgram
    {
        readonly ClientApi capi;
        public string Name;
        public int Id;
        public bool Compiled;
        public bool Disposed;
        /// <summary>The uniforms set since the last Use, as text.</summary>
        public readonly Dictionary<string, string> Uniforms = new();
        public readonly HashSet<string> Declared = new();

        public ShaderProgram(ClientApi capi) { this.capi = capi; }

        public string AssetDomain { get; set; } = "game";
        public IShader FragmentShader { get; set; }
        public IShader VertexShader { get; set; }
        public bool LoadError { get; private set; }

        public bool Compile()
        {
            var vsh = capi.Game.Assets.Find(AssetDomain, "shaders/" + Name + ".vsh");
            var fsh = capi.Game.Assets.Find(AssetDomain, "shaders/" + Name + ".fsh");
            string v = vsh != null ? File.ReadAllText(vsh) : null, f = fsh != null ? File.ReadAllText(fsh) : null;
            if (VertexShader != null) VertexShader.Code = v;
            if (FragmentShader != null) FragmentShader.Code = f;
            // A program counts as compiled when both source files exist and hold more than
            // whitespace, and no GLSL is checked, unlike the game, where a shader that fails to
            // compile or link makes Compile return false.
            Compiled = !string.IsNullOrWhiteSpace(v) && !string.IsNullOrWhiteSpace(f);
            LoadError = !Compiled;
            Declared.Clear();
            if (Compiled)
                foreach (Match m in Regex.Matches(v + "\n" + f, @"uniform\s+\w+\s+(\w+)")) Declared.Add(m.Groups[1].Value);
            return Compiled;
        }

        public bool HasUniform(string uniformName) => Declared.Contains(uniformName);

        public void Use()
        {
            Uniforms.Clear();
            capi.RenderApi.CurrentProgram = this;
        }

        public void Stop()
        {
            if (capi.RenderApi.CurrentProgram == this) capi.RenderApi.CurrentProgram = null;
        }

        public void Dispose() { Disposed = true; Stop(); }

        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        void Set(string name, string value) => Uniforms[name] = value;

        public void BindTexture2D(string samplerName, int textureId, int textureNumber) => Set(samplerName, "tex" + textureId + "@" + textureNumber);
        public void Uniform(string uniformName, Vec4f value) => Set(uniformName, $"({F(value.X)}, {F(value.Y)}, {F(value.Z)}, {F(value.W)})");
        public void Uniform(string uniformName, float value) => Set(uniformName, F(value));
        public void Uniform(string uniformName, float valueX, float valueY) => Set(uniformName, $"({F(valueX)}, {F(valueY)})");
        public void Uniform(string uniformName, float valueX, float valueY, float valueZ) => Set(uniformName, $"({F(valueX)}, {F(valueY)}, {F(valueZ)})");
        public void Uniform(string uniformName, float valueX, float valueY, float valueZ, float valueW) => Set(uniformName, $"({F(valueX)}, {F(valueY)}, {F(valueZ)}, {F(valueW)})");
        public void Uniform(string uniformName, int value) => Set(uniformName, value.ToString(CultureInfo.InvariantCulture));
        public void UniformMatrix(string uniformName, float[] matrix) => Set(uniformName, "mat[" + matrix?.Length + "]");
        public void Uniforms4(string uniformName, int count, float[] values) { Arrays[uniformName] = values.Take(count * 4).ToArray(); Set(uniformName, "vec4[" + count + "]"); }
    }

    public partial class ShaderApi : IShaderAPI
    {
        readonly ClientApi capi;
        public readonly Dictionary<string, ShaderProgram> Programs = new();
        int nextId = 1;
        public ShaderApi(ClientApi capi) { this.capi = capi; }

        public IShaderProgram GetProgramByName(string name) => Programs.TryGetValue(name, out var p) ? p : null;
        public IShader NewShader(EnumShaderType shaderType) => new ShaderSource(shaderType);
        public IShaderProgram NewShaderProgram() => new ShaderProgram(capi);

        public int RegisterFileShaderProgram(string name, IShaderProgram program)
        {
            var p = (ShaderProgram)program;
            p.Name = name;
            p.Id = nextId++;
            Programs[name] = p;
            return p.Id;
        }
    }

    public partial class RenderApi : IRenderAPI
    {
        readonly ClientApi capi;
        public ShaderProgram CurrentProgram;
        public EnumRenderStage Stage;
        public readonly List<Draw> Frame = new();
        public List<Draw> LastFrame = new();
        public readonly Dictionary<int, Mesh> Meshes = new();
        public readonly Dictionary<int, int[]> Textures = new();
        int nextMesh = 1, nextTexture = 100;
        bool blendOn;
        EnumBlendMode blend;

        public RenderApi(ClientApi capi)
        {
            this.capi = capi;
            // A single fixed 1280×720 framebuffer, whereas the game's list holds all of its render
            // framebuffers, sized to follow the window.
            FrameBuffers = new List<FrameBufferRef> { new FrameBufferRef { FboId = 1, Width = 1280, Height = 720, ColorTextureIds = new[] { 11, 12 }, DepthTextureId = 13 } };
            float f = 1f / MathF.Tan(70f / 2f * MathF.PI / 180f);
            // Computed once here for a 70° vertical field of view and a 1280/720 aspect, whereas
            // the game's current projection changes with the window and the render stage.
            CurrentProjectionMatrix = new float[] { f / (1280f / 720f), 0, 0, 0, 0, f, 0, 0, 0, 0, -1.0002f, -1, 0, 0, -0.2f, 0 };
        }

        public float[] CameraMatrixOriginf { get; private set; } = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public float[] CurrentProjectionMatrix { get; }
        public List<FrameBufferRef> FrameBuffers { get; }
        public int FrameHeight => FrameBuffers[0].Height;
        public int FrameWidth => FrameBuffers[0].Width;
        public DefaultShaderUniforms ShaderUniforms { get; } = new();
        public bool UseSSBOs => false;

        /// <summary>Starts a frame: the camera matrix from the player's yaw and pitch, sun and light direction from the calendar.</summary>
        public void BeginFrame()
        {
            LastFrame = Frame.ToList();
            Frame.Clear();
            var pos = capi.Game.Player.Entity.Pos;
            float cy = MathF.Cos(pos.Yaw), sy = MathF.Sin(pos.Yaw), cp = MathF.Cos(pos.Pitch), sp = MathF.Sin(pos.Pitch);
            CameraMatrixOriginf = new[] { cy, sy * sp, sy * cp, 0, 0, cp, -sp, 0, -sy, cy * sp, cy * cp, 0, 0, 0, 0, 1 };
            var sun = capi.Game.Calendar.SunPosition();
            ShaderUniforms.SunPosition3D.Set(sun);
            ShaderUniforms.LightPosition3D.Set(sun.Y > 0 ? sun : capi.Game.Calendar.GetMoonPosition(null, 0));
        }

        void Record(int indices)
        {
            Frame.Add(new Draw
            {
                Stage = Stage, Program = CurrentProgram?.Name, Indices = indices, Blend = blend, BlendOn = blendOn,
                Uniforms = CurrentProgram != null ? new Dictionary<string, string>(CurrentProgram.Uniforms) : new()
            });
        }

        public void DeleteMesh(MeshRef vao) { if (vao is Mesh m) { m.Deleted = true; Meshes.Remove(m.Id); } }
        /// <summary>
        /// These change nothing and are not recorded in the draws, while the game sets OpenGL depth
        /// writes, depth testing and face culling with them.
        /// </summary>
        public void GLDepthMask(bool on) { }
        public void GlDisableCullFace() { }
        public void GLDisableDepthTest() { }
        public void GlEnableCullFace() { }
        public void GLEnableDepthTest() { }
        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { blendOn = blend; this.blend = blendMode; }

        public void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture)
        {
            if (intoTexture == null || intoTexture.TextureId == 0)
            {
                int id = ++nextTexture;
                if (intoTexture == null) intoTexture = new LoadedTexture(capi, id, 0, 0); else intoTexture.TextureId = id;
            }
            Textures[intoTexture.TextureId] = (int[])rgbaPixels.Clone();
        }

        public void RenderMesh(MeshRef meshRef)
        {
            if (meshRef is Mesh m && !m.Deleted) Record(m.Indices);
        }

        public void RenderMesh(MeshRef meshRef, int[] indicesStarts, int[] indicesSizes, int groupCount)
        {
            if (meshRef is not Mesh m || m.Deleted) return;
            int n = 0;
            for (int i = 0; i < groupCount; i++) n += Math.Min(indicesSizes[i], Math.Max(0, m.Indices - indicesStarts[i]));
            Record(n);
        }

        public void UpdateMesh(MeshRef meshRef, MeshData updatedata)
        {
            if (meshRef is not Mesh m) return;
            m.Data = updatedata;
            m.Vertices = updatedata.VerticesCount;
            m.Indices = updatedata.IndicesCount;
        }

        public MeshRef UploadMesh(MeshData data)
        {
            var m = new Mesh { Id = nextMesh++, Data = data, Vertices = data.VerticesCount, Indices = data.IndicesCount };
            Meshes[m.Id] = m;
            return m;
        }
    }

    /// <summary>The game's particle manager: counts spawns by the properties object handed in.</summary>
    public partial class Particles : IAsyncParticleManager
    {
        public readonly Dictionary<IParticlePropertiesProvider, int> Spawns = new();
        public int Total;

        /// <summary>
        /// Nothing is spawned and 1 is returned on every call, unlike the game's manager, which
        /// creates the particles the properties describe and returns how many it spawned.
        /// </summary>
        public int Spawn(IParticlePropertiesProvider particleProperties)
        {
            Spawns[particleProperties] = Spawns.TryGetValue(particleProperties, out int n) ? n + 1 : 1;
            Total++;
            return 1;
        }
    }
}
