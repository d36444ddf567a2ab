/*
 * Stand-in game engine: the game's own shader programs that a mod reaches by name (GetProgramByName),
 * "celestialobject" for the sun and the moon and "particlesquad" for the particles. As in the game
 * they are read from the "game" asset domain, where a mod's own assets/game/shaders files take the
 * place of the stand-in's: a uniform the mod's version adds is then declared (HasUniform). Binding
 * them for the game's draws keeps the values set on them, as GL keeps a program's uniforms. Each
 * frame the sky draws the sun and the moon, and the particles spawned that frame are drawn.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace StandIn
{
    public class GamePrograms : ModSystem, IRenderer
    {
        ClientApi capi;
        ShaderProgram celestial, particles;
        Mesh quad, quads;
        LoadedTexture sunTex, moonTex, particleTex;
        int seen;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override double ExecuteOrder() => 0;
        public double RenderOrder => 0.01;
        public int RenderRange => 9999;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = (ClientApi)api;
            celestial = Program("celestialobject");
            particles = Program("particlesquad");
            capi.ClientEvents.ReloadShader += () => celestial.Compile() & particles.Compile();
            quad = Quads(1);
            quads = Quads(512);
            foreach (var t in new[] { 0xFFFFF0E0u, 0xFFD8D8D0u, 0xC0B0B0B0u })
            {
                LoadedTexture tex = null;
                capi.RenderApi.LoadOrUpdateTextureFromRgba(new[] { (int)t }, true, 0, ref tex);
                if (sunTex == null) sunTex = tex; else if (moonTex == null) moonTex = tex; else particleTex = tex;
            }
            api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "sky");
            api.Event.RegisterRenderer(this, EnumRenderStage.OIT, "particles");
        }

        ShaderProgram Program(string name)
        {
            var p = (ShaderProgram)capi.ShaderApi.NewShaderProgram();
            p.AssetDomain = "game";
            p.VertexShader = capi.ShaderApi.NewShader(EnumShaderType.VertexShader);
            p.FragmentShader = capi.ShaderApi.NewShader(EnumShaderType.FragmentShader);
            capi.ShaderApi.RegisterFileShaderProgram(name, p);
            if (!p.Compile()) capi.Logger.Error("Game shader {0} did not compile", name);
            return p;
        }

        Mesh Quads(int n)
        {
            var md = new MeshData(n * 4, n * 6);
            for (int i = 0; i < n; i++)
            {
                int v = md.VerticesCount;
                for (int c = 0; c < 4; c++) md.AddVertex(i, 0, 0, c == 1 || c == 2 ? 1 : 0, c >= 2 ? 1 : 0, -1);
                foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) md.AddIndex(v + k);
            }
            return (Mesh)capi.RenderApi.UploadMesh(md);
        }

        /// <summary>Binds without Use's fresh record, so the uniforms set on the program earlier stay in it.</summary>
        bool Bind(ShaderProgram p)
        {
            if (!p.Compiled) return false;
            capi.RenderApi.CurrentProgram = p;
            var r = capi.RenderApi;
            p.UniformMatrix("projectionMatrix", r.CurrentProjectionMatrix);
            p.UniformMatrix("modelViewMatrix", r.CameraMatrixOriginf);
            return true;
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            var r = capi.RenderApi;
            if (stage == EnumRenderStage.OIT)
            {
                int n = capi.Game.Particles.Total - seen;
                seen = capi.Game.Particles.Total;
                if (n <= 0 || !Bind(particles)) return;
                particles.BindTexture2D("particleTex", particleTex.TextureId, 0);
                r.GlToggleBlend(true, EnumBlendMode.Standard);
                r.RenderMesh(quads, new[] { 0 }, new[] { System.Math.Min(n, 512) * 6 }, 1);
            }
            else if (Bind(celestial))
            {
                var cal = capi.Game.Calendar;
                r.GlToggleBlend(true, EnumBlendMode.Standard);
                Body(cal.SunPosition(), 0.05f, sunTex, 1f, 0f);
                Body(cal.GetMoonPosition(capi.Game.Player.Entity.CameraPos, cal.TotalDays), 0.035f, moonTex, cal.MoonPhaseBrightness, 1f);
            }
            r.CurrentProgram = null;
        }

        void Body(Vintagestory.API.MathTools.Vec3f dir, float size, LoadedTexture tex, float brightness, float isMoon)
        {
            if (dir.Y < -0.1f) return;
            celestial.Uniform("objectDir", dir.X, dir.Y, dir.Z);
            celestial.Uniform("objectSize", size);
            celestial.BindTexture2D("objectTex", tex.TextureId, 0);
            celestial.Uniform("brightness", brightness);
            celestial.Uniform("isMoon", isMoon);
            capi.RenderApi.RenderMesh(quad);
        }

        public override void Dispose() { }
    }
}
