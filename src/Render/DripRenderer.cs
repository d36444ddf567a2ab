/*
 * Draws drips under roofs while it rains or hails. Every frame it eases Amount toward a target
 * worked out from the sky's rain, hail and temperature. The drawing is a fixed mesh of 3072 quads;
 * the lhwdrip shader places the drips using the surface map, the camera's cell, a wrapped map
 * origin and Amount. Amount keeps easing even on frames where drawing is skipped.
 */
using System;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;

namespace TalleDex.Render {
    // Drips under roofs while it rains. The mesh is built once; the shader places the drips from the
    // surface map, and live wetness is a uniform.
    public class DripRenderer : IRenderer, IDisposable {
        /// <summary>
        /// Fixed upper limit on the number of drips per frame. The mesh is built with this many
        /// quads once, in the constructor.
        /// </summary>
        private const int Slots = 3072;
        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly SurfaceMap map;
        public readonly Shader Shader;
        private MeshRef mesh;
        public float Amount;

        public double RenderOrder => 0.56;
        public int RenderRange => 9999;

        public DripRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map) {
            capi = api; this.sky = sky; this.map = map;
            Shader = new Shader(api, "lhwdrip");
            mesh = Common.IndexQuads(api, Slots);
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-drip");
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage) {
            // Capping dt stops a long frame stall from jumping Amount forward in one step.
            dt = Math.Min(dt, 0.25f);
            // Rain + hail, so a hail shower drips as well. Quick to start, slow to dry up.
            float rain = sky.Temperature < 0 ? 0 : Math.Min(1f, (sky.Rain + sky.Hail * 0.5f) * 1.5f);
            // Rising closes dt·0.5 of the gap each frame; drying closes only dt/90. Example: from
            // 0 toward 0.75 with dt = 0.016, Amount gains about 0.006 in that frame.
            Amount += rain > Amount ? (rain - Amount) * Math.Min(1f, dt * 0.5f)
                                    : (rain - Amount) * Math.Min(1f, dt / 90f);
            var cfg = WeatherMod.Config;
            // This check comes after the easing, so Amount keeps drying out while the effect is
            // off or the player is underwater.
            if (!cfg.On || !cfg.Drips || Amount < 0.01f || sky.Underwater || !Shader.Ok || mesh == null || !map.Ready) return;

            var p = Shader.Prog;
            p.Use();
            Common.SetFrame(p, capi, sky, map, 0);
            double gx = Math.Floor(sky.Cam.X), gz = Math.Floor(sky.Cam.Z);
            // The camera's block cell, given relative to the surface map's origin.
            p.Uniform("dripCell", (float)(gx - map.OriginX), (float)(gz - map.OriginZ));
            // Wrapped world positions keep the hash inputs within float precision.
            p.Uniform("mapWorld", (float)(map.OriginX & 0xFFFFF), (float)(map.OriginZ & 0xFFFFF));
            p.Uniform("dripAmt", Amount);
            capi.Render.GlDisableCullFace();
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            capi.Render.GLDepthMask(false);   // read depth for occlusion, but don't block the ground behind
            capi.Render.RenderMesh(mesh);
            // Restores the depth mask and culling for the renderers that draw after this one.
            capi.Render.GLDepthMask(true);
            capi.Render.GlEnableCullFace();
            p.Stop();
        }

        public void Dispose() {
            if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; }
            Shader.Dispose();
        }
    }
}
