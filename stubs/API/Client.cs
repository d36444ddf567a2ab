/*
 * Stand-in for the game's client API (Vintagestory.API.Client): the client core API, rendering,
 * shaders, meshes, textures, sounds, input, network and the perception effect the mod patches. The
 * stand-in engine implements the interfaces and records what is drawn and heard.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumBlendMode { Standard = 0, Multiply = 1, Brighten = 2, PremultipliedAlpha = 3, Glow = 4, Overlay = 5, Disabled = 6 }
    public enum EnumFrameBuffer { Primary = 0 }
    public enum EnumRenderStage { Before = 0, Opaque = 1, OIT = 2, AfterOIT = 3, ShadowFar = 4, ShadowFarDone = 5, ShadowNear = 6, ShadowNearDone = 7, AfterPostProcessing = 8, AfterBlit = 9, Ortho = 10, AfterFinalComposition = 11, Done = 12 }
    public enum EnumShaderType { FragmentShader = 35632, VertexShader = 35633, GeometryShader = 36313 }
    public enum GlKeys { Keypad5 = 72 }
    public enum HotkeyType { MovementControls = 0, MouseModifiers = 1, CharacterControls = 4, GUIOrOtherControls = 5 }

    public delegate void NetworkServerMessageHandler<T>(T packet);

    public abstract class CustomMeshDataPart<T>
    {
        public T[] Values;
        public int Count;
        public int InterleaveStride;
        public int[] InterleaveOffsets;
        public int[] InterleaveSizes;

        protected CustomMeshDataPart(int arraySize) { Values = new T[arraySize]; }

        public void Add(params T[] values)
        {
            if (Count + values.Length > Values.Length) Array.Resize(ref Values, Math.Max(Values.Length * 2, Count + values.Length));
            Array.Copy(values, 0, Values, Count, values.Length);
            Count += values.Length;
        }
    }

    public class CustomMeshDataPartFloat : CustomMeshDataPart<float>
    {
        public CustomMeshDataPartFloat(int arraySize) : base(arraySize) { }
    }

    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public byte[] Rgba;
        public int[] Indices;
        public int VerticesCount;
        public int IndicesCount;
        public CustomMeshDataPartFloat CustomFloats;

        /// <summary>
        /// The withNormals and withFlags arguments are ignored in this stub, which has no normal or
        /// flag arrays at all, whereas the game's MeshData allocates those arrays when the
        /// arguments are true.
        /// </summary>
        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            xyz = new float[capacityVertices * 3];
            if (withUv) Uv = new float[capacityVertices * 2];
            if (withRgba) Rgba = new byte[capacityVertices * 4];
            Indices = new int[capacityIndices];
        }

        public void AddVertex(float x, float y, float z, float u, float v, int color)
        {
            int n = VerticesCount;
            if ((n + 1) * 3 > xyz.Length)
            {
                Array.Resize(ref xyz, Math.Max(3, xyz.Length * 2));
                if (Uv != null) Array.Resize(ref Uv, xyz.Length / 3 * 2);
                if (Rgba != null) Array.Resize(ref Rgba, xyz.Length / 3 * 4);
            }
            xyz[n * 3] = x; xyz[n * 3 + 1] = y; xyz[n * 3 + 2] = z;
            if (Uv != null) { Uv[n * 2] = u; Uv[n * 2 + 1] = v; }
            if (Rgba != null)
            {
                Rgba[n * 4] = (byte)color; Rgba[n * 4 + 1] = (byte)(color >> 8);
                Rgba[n * 4 + 2] = (byte)(color >> 16); Rgba[n * 4 + 3] = (byte)(color >> 24);
            }
            VerticesCount++;
        }

        public void AddIndex(int index)
        {
            if (IndicesCount >= Indices.Length) Array.Resize(ref Indices, Math.Max(6, Indices.Length * 2));
            Indices[IndicesCount++] = index;
        }
    }

    public abstract class MeshRef
    {
        public abstract bool Initialized { get; }
    }

    public class DefaultShaderUniforms
    {
        public float FrostVignetting;
        public Vec3f LightPosition3D = new Vec3f(0, 1, 0);
        public Vec3f SunPosition3D = new Vec3f(0, 1, 0);
        public float[] PointLightColors3 = new float[300];
        public float[] PointLights3 = new float[300];
        public int PointLightsCount;
        public float ZFar = 1500f;
        public float ZNear = 0.1f;
    }

    public class FrameBufferRef
    {
        public int[] ColorTextureIds;
        public int DepthTextureId;
        public int FboId;
        public int Height;
        public int Width;
    }

    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
    }

    public class LoadedTexture : IDisposable
    {
        protected ICoreClientAPI capi;
        public int TextureId;
        public int Width, Height;
        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }
        /// <summary>
        /// Dispose only sets the id to zero in this stub, while the game's LoadedTexture also
        /// deletes the texture from the graphics card.
        /// </summary>
        public virtual void Dispose() { TextureId = 0; }
    }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool DisposeOnFinish = true;
        public float LowPassFilter = 1f;
        public float Pitch = 1f;
        public Vec3f Position;
        public float Range = 32f;
        public float ReferenceDistance = 3f;
        public bool ShouldLoop;
        public EnumSoundType SoundType;
        public float Volume { get; set; } = 1f;
    }

    public interface ILoadedSound : IDisposable
    {
        bool IsDisposed { get; }
        bool IsPlaying { get; }
        float PlaybackPosition { get; set; }
        void SetPosition(Vec3f position);
        void SetVolume(float val);
        void Start();
        void Stop();
    }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IShader
    {
        EnumShaderType Type { get; }
        string Code { get; set; }
    }

    public interface IShaderProgram : IDisposable
    {
        string AssetDomain { get; set; }
        IShader FragmentShader { get; set; }
        IShader VertexShader { get; set; }
        bool LoadError { get; }
        void BindTexture2D(string samplerName, int textureId, int textureNumber);
        bool Compile();
        bool HasUniform(string uniformName);
        void Stop();
        void Uniform(string uniformName, Vec4f value);
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, float valueX, float valueY);
        void Uniform(string uniformName, float valueX, float valueY, float valueZ);
        void Uniform(string uniformName, float valueX, float valueY, float valueZ, float valueW);
        void Uniform(string uniformName, int value);
        void UniformMatrix(string uniformName, float[] matrix);
        void Uniforms4(string uniformName, int count, float[] values);
        void Use();
    }

    public interface IShaderAPI
    {
        IShaderProgram GetProgramByName(string name);
        IShader NewShader(EnumShaderType shaderType);
        IShaderProgram NewShaderProgram();
        int RegisterFileShaderProgram(string name, IShaderProgram program);
    }

    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        List<FrameBufferRef> FrameBuffers { get; }
        int FrameHeight { get; }
        int FrameWidth { get; }
        DefaultShaderUniforms ShaderUniforms { get; }
        bool UseSSBOs { get; }
        void DeleteMesh(MeshRef vao);
        void GLDepthMask(bool on);
        void GlDisableCullFace();
        void GLDisableDepthTest();
        void GlEnableCullFace();
        void GLEnableDepthTest();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture);
        void RenderMesh(MeshRef meshRef);
        void RenderMesh(MeshRef meshRef, int[] indicesStarts, int[] indicesSizes, int groupCount);
        void UpdateMesh(MeshRef meshRef, MeshData updatedata);
        MeshRef UploadMesh(MeshData data);
    }

    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
    }

    public interface ISettings
    {
        ISettingsClass<int> Int { get; }
    }

    public interface IInputAPI
    {
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }

    public interface IClientEventAPI : IEventAPI
    {
        event ActionBoolReturn ReloadShader;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        IClientNetworkChannel GetChannel(string channelName);
    }

    public interface IClientGameCalendar : IGameCalendar { }

    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        new IClientGameCalendar Calendar { get; }
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        IAmbientManager Ambient { get; }
        long ElapsedMilliseconds { get; }
        new IClientEventAPI Event { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        new IClientNetworkAPI Network { get; }
        IRenderAPI Render { get; }
        ISettings Settings { get; }
        IShaderAPI Shader { get; }
        new IClientWorldAccessor World { get; }
    }

    public interface IAsyncParticleManager
    {
        int Spawn(IParticlePropertiesProvider particleProperties);
    }

    public abstract class EntityRenderer
    {
        protected Entity entity;
        protected ICoreClientAPI capi;
        protected EntityRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
    }

    public abstract class PerceptionEffect
    {
        protected ICoreClientAPI capi;
        protected PerceptionEffect(ICoreClientAPI capi) { this.capi = capi; }
        public virtual void OnBeforeGameRender(float dt) { }
    }
}
