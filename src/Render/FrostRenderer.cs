/*
 * Draws a full-screen frost overlay whose strength follows the player's freezingEffectStrength
 * attribute. Every frame it eases frost toward that value, sets VanillaPatches.HideVanillaFrost,
 * and zeroes the frost fields on the player's EntityShapeRenderer while this effect is enabled,
 * giving the renderer its own frost source back when it is not.
 * When frost is visible it blits the scene's colour into a private RGBA16F texture (recreated when
 * the frame size changes), binds it as sceneTex, and draws one quad. It also passes a heartbeat
 * pulse whose rate slows as the frost deepens.
 */
using System;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex.Render {
    // Full-screen frost overlay for a freezing player, drawn over a copy of the scene. While it is on,
    // vanilla's own frost effect on the player is suppressed.
    public class FrostRenderer : IRenderer, IDisposable {
        public readonly Shader Shader;
        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly SurfaceMap map;
        private MeshRef quad;

        // Scene copy: the shader can't sample the framebuffer it draws into, so the scene is blitted
        // into our own texture first.
        private int copyFbo, copyTex, copyW, copyH;
        /// <summary>
        /// Eased copy of the player's freezing strength, in the range 0–1.
        /// </summary>
        private float frost;
        /// <summary>
        /// Phase within one heartbeat, always kept in [0, 1).
        /// </summary>
        private double beatPhase;

        public double RenderOrder => 0.99;
        public int RenderRange => 9999;
        public float Frost => frost;

        public FrostRenderer(ICoreClientAPI api, Sky sky, SurfaceMap map) {
            capi = api; this.sky = sky; this.map = map;
            Shader = new Shader(api, "lhwfrost");
            quad = Common.IndexQuads(api, 1);
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-frost");
        }

        // Shared delegate that always reports no frost.
        private static readonly OnGetFrostAlpha NoFrost = () => 0f;
        // The player renderer's own frost source, given back when the overlay is off.
        private OnGetFrostAlpha ownFrost;

        public void OnRenderFrame(float dt, EnumRenderStage stage) {
            dt = Math.Min(dt, 0.25f);
            var cfg = WeatherMod.Config;
            var player = capi.World.Player?.Entity;
            if (player == null) return;

            bool mine = cfg.On && cfg.Frost && Shader.Ok;
            // Written every frame, including false, so switching the effect off lets vanilla's
            // frost show again.
            VanillaPatches.HideVanillaFrost = mine;
            // Zero the frost on the player's own renderer so vanilla's doesn't show under ours.
            if (mine && player.Properties?.Client?.Renderer is EntityShapeRenderer ren) {
                if (ren.getFrostAlpha != NoFrost) ownFrost = ren.getFrostAlpha;
                ren.getFrostAlpha = NoFrost;
                ren.targetFrostAlpha = 0f;
                ren.frostAlpha = 0f;
            } else if (player.Properties?.Client?.Renderer is EntityShapeRenderer own && own.getFrostAlpha == NoFrost) {
                own.getFrostAlpha = ownFrost;
            }

            float target = GameMath.Clamp(player.WatchedAttributes.GetFloat("freezingEffectStrength", 0), 0, 1);
            // Frost builds at 0.25 per second and thaws at 0.5 per second. Example: dt = 0.1,
            // target 1, frost 0 gives frost 0.025.
            frost += (target - frost) * Math.Min(1f, dt * (target > frost ? 0.25f : 0.5f));
            // The easing above runs before this early return, so frost keeps fading while nothing
            // is drawn.
            if (!mine || frost < 0.005f || quad == null) return;

            var p = Shader.Prog;
            p.Use();
            p.Uniform("frost", frost);
            // Math.Max keeps the division safe when the frame height is zero.
            p.Uniform("aspect", (float)capi.Render.FrameWidth / Math.Max(1, capi.Render.FrameHeight));
            p.Uniform("skyLight", sky.SkyLight.X, sky.SkyLight.Y, sky.SkyLight.Z);
            p.Uniform("lampLight", sky.LampLight.X, sky.LampLight.Y, sky.LampLight.Z);
            // Wraps every hour of sky time.
            p.Uniform("time", (float)(sky.Time % 3600));   // keep its argument small for float precision
            // Heartbeat pulse, slowing from 70 to 30 BPM as the frost deepens.
            float beat = 70f - 40f * frost;
            // Example: frost 0 gives 70/60 ≈ 1.17 beats per second; frost 1 gives 30/60 = 0.5.
            beatPhase = (beatPhase + dt * beat / 60f) % 1;
            float b = (float)beatPhase;
            // Two Gaussian bumps, a full one at phase 0.05 and a 0.6-high one at 0.2, summed and
            // capped at 1. Example: at b = 0.05 the result is about 1, and around b = 0.5 it is
            // about 0.
            p.Uniform("beat", Math.Min(1f, (float)(Math.Exp(-Math.Pow((b - 0.05) / 0.04, 2))
                                                 + 0.6 * Math.Exp(-Math.Pow((b - 0.2) / 0.05, 2)))));
            var fb = capi.Render.FrameBuffers[0];
            // If the copy fails, the program is stopped and nothing is drawn this frame.
            if (!CopyScene(fb)) { p.Stop(); return; }
            p.BindTexture2D("sceneTex", copyTex, 1);
            p.Uniform("frameSize", (float)fb.Width, (float)fb.Height);
            capi.Render.GlDisableCullFace();
            capi.Render.GLDisableDepthTest();
            capi.Render.GLDepthMask(false);
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            capi.Render.RenderMesh(quad);
            capi.Render.GLDepthMask(true);
            capi.Render.GLEnableDepthTest();
            capi.Render.GlEnableCullFace();
            p.Stop();
        }

        // Blit the scene's colour attachment into our own texture, restoring the bound framebuffers after.
        private bool CopyScene(FrameBufferRef fb) {
            // With no framebuffer, or FboId 0, there is nothing to blit from, so the overlay is
            // skipped.
            if (fb == null || fb.FboId == 0) return false;

            // The copy target is built on first use and rebuilt whenever the scene's size changes,
            // so the blit below always covers matching sizes.
            if (copyFbo == 0 || copyW != fb.Width || copyH != fb.Height) {
                FreeCopy();
                copyW = fb.Width; copyH = fb.Height;
                copyTex = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, copyTex);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, copyW, copyH, 0,
                    PixelFormat.Rgba, PixelType.HalfFloat, System.IntPtr.Zero);   // 16F carries the scene's own HDR range through
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
                GL.BindTexture(TextureTarget.Texture2D, 0);

                int prev; GL.GetInteger(GetPName.DrawFramebufferBinding, out prev);   // never leave the renderer's target swapped
                copyFbo = GL.GenFramebuffer();
                GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, copyFbo);
                GL.FramebufferTexture2D(FramebufferTarget.DrawFramebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, copyTex, 0);
                // Selects colour attachment 0 as copyFbo's draw buffer, once, while copyFbo is
                // bound.
                GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
                GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, prev);
            }

            int readPrev, drawPrev;
            GL.GetInteger(GetPName.ReadFramebufferBinding, out readPrev);
            GL.GetInteger(GetPName.DrawFramebufferBinding, out drawPrev);
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, fb.FboId);
            GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
            GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, copyFbo);
            // Source and destination sizes are equal, so Nearest gives a 1:1 copy of colour only.
            GL.BlitFramebuffer(0, 0, copyW, copyH, 0, 0, copyW, copyH, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
            // Both bindings are restored so the renderer's own targets are unchanged after the
            // copy.
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, readPrev);
            GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, drawPrev);
            return true;
        }

        private void FreeCopy() {
            if (copyFbo != 0) GL.DeleteFramebuffer(copyFbo);
            if (copyTex != 0) GL.DeleteTexture(copyTex);
            // Zeroed so the next CopyScene rebuilds both objects and a second FreeCopy deletes
            // nothing.
            copyFbo = copyTex = 0;
        }

        public void Dispose() {
            FreeCopy();
            if (quad != null) { capi.Render.DeleteMesh(quad); quad = null; }
            Shader.Dispose();
        }
    }
}
