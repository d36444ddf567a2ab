/*
 * Stand-in for OpenTK's OpenGL bindings (OpenTK.Graphics.OpenGL), only the calls FrostRenderer
 * makes: no GPU; it hands out texture and framebuffer ids and records binds, blits and deletes so
 * the stand-in game can show them.
 */
using System;
using System.Collections.Generic;

namespace OpenTK.Graphics.OpenGL
{
    /// <summary>
    /// Records calls instead of reaching a GPU: ids count up from 5001, the two framebuffer
    /// bindings are kept for GetInteger, and the last 200 calls and a blit count feed the frame
    /// report.
    /// </summary>
    public enum TextureTarget { Texture2D = 0x0DE1 }
    public enum PixelInternalFormat { Rgba16f = 0x881A }
    public enum PixelFormat { Rgba = 0x1908 }
    public enum PixelType { HalfFloat = 0x140B }
    public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
    public enum TextureMinFilter { Linear = 0x2601 }
    public enum TextureMagFilter { Linear = 0x2601 }
    public enum TextureWrapMode { ClampToEdge = 0x812F }
    public enum GetPName { DrawFramebufferBinding = 0x8CA6, ReadFramebufferBinding = 0x8CAA }
    public enum FramebufferTarget { ReadFramebuffer = 0x8CA8, DrawFramebuffer = 0x8CA9 }
    public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0 }
    public enum DrawBufferMode { ColorAttachment0 = 0x8CE0 }
    public enum ReadBufferMode { ColorAttachment0 = 0x8CE0 }
    [Flags] public enum ClearBufferMask { ColorBufferBit = 0x4000 }
    public enum BlitFramebufferFilter { Nearest = 0x2600 }

    public static class GL
    {
        static int nextId = 5000;
        static int drawFb, readFb;
        /// <summary>What was called, in order, for the stand-in's frame report.</summary>
        public static readonly List<string> Calls = new();
        public static int Blits;

        static void Log(string s) { lock (Calls) { Calls.Add(s); if (Calls.Count > 200) Calls.RemoveAt(0); } }

        public static int GenTexture() { int id = ++nextId; Log("GenTexture " + id); return id; }
        public static void BindTexture(TextureTarget target, int texture) => Log("BindTexture " + texture);
        public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) =>
            Log($"TexImage2D {width}x{height} {internalformat}");
        /// <summary>
        /// Ignored here, whereas OpenGL sets the bound texture's filtering or wrapping.
        /// </summary>
        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }

        public static void GetInteger(GetPName pname, out int data) =>
            data = pname == GetPName.DrawFramebufferBinding ? drawFb : readFb;

        public static int GenFramebuffer() { int id = ++nextId; Log("GenFramebuffer " + id); return id; }

        public static void BindFramebuffer(FramebufferTarget target, int framebuffer)
        {
            if (target == FramebufferTarget.DrawFramebuffer) drawFb = framebuffer; else readFb = framebuffer;
        }

        public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, int texture, int level) =>
            Log("FramebufferTexture2D " + texture);
        public static void DrawBuffer(DrawBufferMode buf) { }
        public static void ReadBuffer(ReadBufferMode src) { }

        public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1, ClearBufferMask mask, BlitFramebufferFilter filter)
        {
            // No pixels are copied, unlike OpenGL's blit.
            Blits++;
            Log($"Blit {readFb}->{drawFb} {srcX1}x{srcY1}");
        }

        public static void DeleteFramebuffer(int framebuffers) => Log("DeleteFramebuffer " + framebuffers);
        public static void DeleteTexture(int textures) => Log("DeleteTexture " + textures);
    }
}
