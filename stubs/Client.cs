// Stand-in for the Vintage Story game: the client API (Vintagestory.API.Client) that TerraTag calls.
using System;
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Only the Ortho stage exists here, so it has the value 0; in the game's enum, Ortho comes
    /// after the opaque, shadow and post-processing stages.
    /// </summary>
    public enum EnumRenderStage { Ortho }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IClientEventAPI
    {
        event Action LevelFinalize;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientPlayer : IPlayer
    {
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        long ElapsedMilliseconds { get; }
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        int LoadCairoTexture(ImageSurface surface, bool linearMag);
    }

    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        void BindTexture2d(int textureId);
        void GLDeleteTexture(int textureId);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        IGuiAPI Gui { get; }
        IRenderAPI Render { get; }
        IAssetManager Assets { get; }
        void ShowChatMessage(string message);
    }

    public interface ILoadedSound : IDisposable
    {
        float SoundLengthSeconds { get; }
        float PlaybackPosition { get; }
        bool IsReady { get; }
        bool IsPlaying { get; }
        bool HasStopped { get; }
        bool IsDisposed { get; }
        void Start();
        void Stop();
        void FadeOut(float seconds, Action<ILoadedSound> onFadedOut);
    }

    public class LoadedTexture : IDisposable
    {
        private readonly ICoreClientAPI capi;
        public int TextureId;
        public int Width;
        public int Height;
        public bool Disposed => TextureId == 0;

        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height)
        {
            this.capi = capi;
            TextureId = textureId;
            Width = width;
            Height = height;
        }

        public void Dispose()
        {
            if (TextureId != 0) capi.Render.GLDeleteTexture(TextureId);
            TextureId = 0;
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec4f
    {
        public float R, G, B, A;
        public Vec4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }
}
