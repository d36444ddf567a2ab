/*
 * Static helpers shared by the effect renderers. SetFrame loads camera, fog, light and time
 * uniforms and binds the surface map. SetDepth and SetScene bind the depth and colour textures of
 * framebuffer 0. IndexQuads builds a mesh whose quads a shader places by index. RenderFirst draws
 * only a prefix of such a mesh, falling back to the whole mesh when the prefix may not fit the
 * engine's shared index buffer, whose size is read once by reflection.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    // Общие куски: кадр шейдера, глубина и сцена, индексный меш из квадов для эффектов.
    public static class Common
    {
        /// <summary>
        /// These one-element arrays are reused for a single draw range starting at index 0, and
        /// partSize is rewritten on every RenderFirst call.
        /// </summary>
        static readonly int[] partStart = new int[1], partSize = new int[1];
        // частичный рендер: первые N индексов меша одной частью
        public static void SetFrame(IShaderProgram p, ICoreClientAPI capi, Sky sky, SurfaceMap map, int mapUnit = 0)
        {
            float[] proj = capi.Render.CurrentProjectionMatrix;
            p.UniformMatrix("projectionMatrix", proj);
            p.UniformMatrix("modelViewMatrix", capi.Render.CameraMatrixOriginf);
            p.Uniform("rgbaFogIn", capi.Ambient.BlendedFogColor);
            p.Uniform("fogMinIn", capi.Ambient.BlendedFogMin);
            p.Uniform("fogDensityIn", capi.Ambient.BlendedFogDensity);
            p.Uniform("flatFogDensity", capi.Ambient.BlendedFlatFogDensity);
            p.Uniform("flatFogStart", capi.Ambient.BlendedFlatFogYPosForShader - (float)sky.Cam.Y);
            float f = sky.Flash;
            // Lightning flash adds to the sky light, a little more in blue than in red.
            p.Uniform("skyLight", sky.SkyLight.X + f * 0.4f, sky.SkyLight.Y + f * 0.43f, sky.SkyLight.Z + f * 0.5f);
            p.Uniform("lampLight", sky.LampLight.X, sky.LampLight.Y, sky.LampLight.Z);
            p.Uniform("sunDir", sky.SunDir.X, sky.SunDir.Y, sky.SunDir.Z);
            // масштаб пикселя: из proj[5] и высоты кадра
            float zoom = proj[5];
            // proj[5] is the vertical scale term of the projection matrix. Example: 1.73 at 1080
            // rows gives 2/1868, about 0.00107.
            p.Uniform("pxScale", 2f / Math.Max(0.01f, zoom * Math.Max(1, capi.Render.FrameHeight)));
            // время по модулю 3600 с — без потери точности float32
            p.Uniform("time", (float)(sky.Time % 3600.0));
            // Example: 3725 s is sent as 125 s, so shader time jumps back once an hour.
            map.Bind(p, mapUnit, sky.Cam);
        }

        public static void SetDepth(IShaderProgram p, ICoreClientAPI capi, int unit)
        {
            // Depth and scene both come from framebuffer 0. The unit passed must differ from the
            // one used for the surface map.
            var fb = capi.Render.FrameBuffers[0];
            p.BindTexture2D("depthTex", fb.DepthTextureId, unit);
            p.Uniform("frameSize", (float)fb.Width, (float)fb.Height);
            p.Uniform("zRange", capi.Render.ShaderUniforms.ZNear, capi.Render.ShaderUniforms.ZFar);
        }

        public static void SetScene(IShaderProgram p, ICoreClientAPI capi, int unit)
        {
            var fb = capi.Render.FrameBuffers[0];
            p.BindTexture2D("sceneTex", fb.ColorTextureIds[0], unit);
            p.Uniform("frameSize", (float)fb.Width, (float)fb.Height);
        }

        public static MeshRef IndexQuads(ICoreClientAPI capi, int count)
        {
            var md = new MeshData(count * 4, count * 6, false, true, true, false);
            for (int i = 0; i < count; i++)
            {
                int v = md.VerticesCount;
                // Every vertex of quad i carries i as its x position and its corner in uv, so the
                // shader positions the quad. The indices form triangles (0,1,2) and (0,2,3).
                md.AddVertex(i, 0, 0, 0, 0, -1);
                md.AddVertex(i, 0, 0, 1, 0, -1);
                md.AddVertex(i, 0, 0, 1, 1, -1);
                md.AddVertex(i, 0, 0, 0, 1, -1);
                md.AddIndex(v); md.AddIndex(v + 1); md.AddIndex(v + 2);
                md.AddIndex(v); md.AddIndex(v + 2); md.AddIndex(v + 3);
            }
            return capi.Render.UploadMesh(md);
        }

        // квады смежны: N квадов — первые 6·N индексов
        public static void RenderQuads(ICoreClientAPI capi, MeshRef mesh, int quads) => RenderFirst(capi, mesh, quads * 6);

        // первые `indices` индексов меша; если не влезают в общий буфер индексов — весь меш
        public static void RenderFirst(ICoreClientAPI capi, MeshRef mesh, int indices)
        {
            if (indices <= 0) return;
            // Indices count as four bytes each; for example, 1000 quads make 6000 indices, or
            // 24000 bytes. An unknown shared size reads as 0, so with SSBOs on, every prefix falls
            // back to the whole mesh.
            if (capi.Render.UseSSBOs && indices * 4L > SharedIndexBytes(capi)) { capi.Render.RenderMesh(mesh); return; }
            partSize[0] = indices;
            capi.Render.RenderMesh(mesh, partStart, partSize, 1);
        }

        // размер общего буфера индексов движка читается через отражение; нет поля — 0
        static Func<int> sharedSize;
        static bool sharedTried;
        static int SharedIndexBytes(ICoreClientAPI capi)
        {
            if (!sharedTried)
            {
                // This is set before the attempt, so a failed lookup is neither retried nor logged
                // twice.
                sharedTried = true;
                try
                {
                    var platform = Type.GetType("Vintagestory.Client.NoObf.ClientPlatformAbstract, VintagestoryLib");
                    var field = platform?.GetField("singleIndexBufferSize", BindingFlags.Public | BindingFlags.Static);
                    // The static field is wrapped in a compiled lambda, so later reads skip
                    // reflection.
                    if (field != null && field.FieldType == typeof(int)) sharedSize = Expression.Lambda<Func<int>>(Expression.Field(null, field)).Compile();
                }
                catch (Exception e) { capi.Logger.Warning("[talledex] размер общего буфера индексов не прочитан: {0}", e.Message); }
                if (sharedSize == null) capi.Logger.Warning(
                    "[talledex] размер общего буфера индексов неизвестен — дождь, снег, брызги и пар рисуются целыми мешами");
            }
            return sharedSize != null ? sharedSize() : 0;
        }

        // свёртка по периоду в double: float32 теряет точность на больших значениях
        public static double Wrap(double x, double p) => x - Math.Floor(x / p) * p;
    }
}
