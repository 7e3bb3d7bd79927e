// Stand-in for the Vintage Story game: the world map (Vintagestory.GameContent) — manager, layers, map dialog, map element and a plain terrain layer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public enum EnumMapAppSide { Server, Client }

    public interface IWorldMapManager
    {
        void SendMapDataToServer(MapLayer forMapLayer, byte[] data);
        void SendMapDataToClient(MapLayer forMapLayer, IServerPlayer forPlayer, byte[] data);
    }

    public class MapLayerData
    {
        public string ForMapLayer;
        public byte[] Data;
    }

    public class MapLayerUpdate
    {
        public MapLayerData[] Maplayers;
    }

    public abstract class MapLayer
    {
        protected ICoreAPI api;
        protected IWorldMapManager mapSink;

        protected MapLayer(ICoreAPI api, IWorldMapManager mapSink)
        {
            this.api = api;
            this.mapSink = mapSink;
        }

        public abstract string Title { get; }
        public abstract EnumMapAppSide DataSide { get; }
        public virtual string LayerGroupCode => Title;

        public virtual void OnLoaded() { }
        public virtual void Dispose() { }
        public virtual void OnMapOpenedClient() { }
        public virtual void OnMapOpenedServer(IServerPlayer fromPlayer) { }
        public virtual void OnViewChangedClient(List<FastVec2i> nowVisible, List<FastVec2i> nowHidden) { }
        public virtual void OnViewChangedServer(IServerPlayer fromPlayer, int x1, int z1, int x2, int z2) { }
        public virtual void OnDataFromServer(byte[] data) { }
        public virtual void OnDataFromClient(byte[] data) { }
        public virtual void Render(GuiElementMap mapElem, float dt) { }
        public virtual void OnMouseMoveClient(MouseEvent args, GuiElementMap mapElem, StringBuilder hoverText) { }
        public virtual void OnMouseUpClient(MouseEvent args, GuiElementMap mapElem) { }
    }

    public class WorldMapManager : ModSystem, IWorldMapManager
    {
        private readonly List<(string code, double position, Type type)> registry = new List<(string, double, Type)>();
        private readonly Dictionary<MapLayer, string> layerCodes = new Dictionary<MapLayer, string>();
        private ICoreAPI api;
        private GuiDialogWorldMap mapDialog, hudDialog;
        internal Vintagestory.Standin.GameSession Session;

        public List<MapLayer> MapLayers = new List<MapLayer>();

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            RegisterMapLayer<TerrainMapLayer>("terrain", 0);
        }

        public void RegisterMapLayer<T>(string code, double position) where T : MapLayer => registry.Add((code, position, typeof(T)));

        internal void LoadLayers()
        {
            foreach (var (code, _, type) in registry.OrderBy(r => r.position))
            {
                var layer = (MapLayer)Activator.CreateInstance(type, api, this);
                MapLayers.Add(layer);
                layerCodes[layer] = code;
            }
            foreach (var layer in MapLayers) layer.OnLoaded();
        }

        private MapLayer LayerOf(string code) => MapLayers.FirstOrDefault(l => layerCodes[l] == code);

        public void SendMapDataToServer(MapLayer forMapLayer, byte[] data)
        {
            // This stub hands the message straight to the server manager's handler through the
            // session queue, with the local server player as sender, where the game sends it to
            // the server as a packet on a network channel.
            var msg = new MapLayerUpdate { Maplayers = new[] { new MapLayerData { ForMapLayer = layerCodes[forMapLayer], Data = data } } };
            Session.Enqueue(() => Session.ServerMapManager.OnMapLayerDataReceivedServer(Session.LocalServerPlayer, msg));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMapLayerDataReceivedServer(IServerPlayer fromPlayer, MapLayerUpdate msg)
        {
            foreach (var data in msg.Maplayers) LayerOf(data.ForMapLayer)?.OnDataFromClient(data.Data);
        }

        public void SendMapDataToClient(MapLayer forMapLayer, IServerPlayer forPlayer, byte[] data)
        {
            string code = layerCodes[forMapLayer];
            // Players other than the local one get nothing in this stub but a printed line, unlike
            // the game, which sends the bytes over its network channel to whichever player is
            // named.
            if (forPlayer != Session.LocalServerPlayer)
            {
                Session.Print("[net] to " + forPlayer.PlayerName + ": map layer " + code + ", " + data.Length + " bytes");
                return;
            }
            Session.Enqueue(() => Session.ClientMapManager.LayerOf(code)?.OnDataFromServer(data));
        }

        // Client: the world map opened as a dialog or as the HUD minimap (opening again closes it).
        internal void ToggleMap(EnumDialogType type)
        {
            ref GuiDialogWorldMap dialog = ref (type == EnumDialogType.HUD ? ref hudDialog : ref mapDialog);
            if (dialog != null && dialog.IsOpened()) { dialog.TryClose(); return; }
            dialog = new GuiDialogWorldMap((ICoreClientAPI)api, this, MapLayers);
            dialog.ComposeDialog(type);
            dialog.TryOpen();
        }

        internal void OnMapOpened()
        {
            foreach (var layer in MapLayers) layer.OnMapOpenedClient();
            Session.Enqueue(() => { foreach (var layer in Session.ServerMapManager.MapLayers) layer.OnMapOpenedServer(Session.LocalServerPlayer); });
        }

        internal void OnViewChanged(List<FastVec2i> nowVisible, List<FastVec2i> nowHidden)
        {
            foreach (var layer in MapLayers) layer.OnViewChangedClient(nowVisible, nowHidden);
        }

        internal void SendViewToServer(int x1, int z1, int x2, int z2)
        {
            Session.Enqueue(() => { foreach (var layer in Session.ServerMapManager.MapLayers) layer.OnViewChangedServer(Session.LocalServerPlayer, x1, z1, x2, z2); });
        }

        public override void Dispose()
        {
            mapDialog?.TryClose();
            hudDialog?.TryClose();
            foreach (var layer in MapLayers) layer.Dispose();
        }
    }

    public class GuiDialogWorldMap : GuiDialogGeneric
    {
        private readonly WorldMapManager manager;
        private readonly List<MapLayer> mapLayers;
        private EnumDialogType dialogType;

        public GuiDialogWorldMap(ICoreClientAPI capi, WorldMapManager manager, List<MapLayer> mapLayers) : base("World Map", capi)
        {
            this.manager = manager;
            this.mapLayers = mapLayers;
        }

        public override EnumDialogType DialogType => dialogType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GuiComposer ComposeDialog(EnumDialogType dlgType)
        {
            dialogType = dlgType;
            bool hud = dlgType == EnumDialogType.HUD;
            ElementBounds dialogBounds = hud
                ? ElementBounds.Fixed(0, 0, 250, 250).WithAlignment(EnumDialogArea.RightTop)
                : ElementBounds.Fixed(0, 0, ElementBounds.ScreenWidth, ElementBounds.ScreenHeight);
            ElementBounds mapBounds = hud ? ElementBounds.Fixed(0, 0, 250, 250) : ElementBounds.Fixed(0, 30, ElementBounds.ScreenWidth, ElementBounds.ScreenHeight - 30);

            var mapElem = new GuiElementMap(mapLayers, capi, mapBounds);
            mapElem.viewChanged = manager.OnViewChanged;
            mapElem.viewChangedSync = manager.SendViewToServer;

            var composer = capi.Gui.CreateCompo(hud ? "worldmap-hud" : "worldmap", dialogBounds);
            if (!hud) composer.AddDialogTitleBar(DialogTitle, () => TryClose());
            composer.AddInteractiveElement(mapElem, "mapElem");
            SingleComposer = composer.Compose(false);
            return SingleComposer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            (SingleComposer.GetElement("mapElem") as GuiElementMap)?.CenterOnPlayer();
            manager.OnMapOpened();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGuiClosed() => base.OnGuiClosed();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryClose() => base.TryClose();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnMouseDown(MouseEvent args) => base.OnMouseDown(args);
    }

    public class GuiElementMap : GuiElement
    {
        private const double GroundHeight = 110;
        private readonly List<MapLayer> mapLayers;
        private int lastMouseX, lastMouseY;
        private string lastHoverText = "";

        public bool IsDragingMap;
        public float ZoomLevel = 1;
        public Cuboidd CurrentBlockViewBounds = new Cuboidd();
        public Cuboidi chunkViewBoundsBefore = new Cuboidi();
        public Action<List<FastVec2i>, List<FastVec2i>> viewChanged;
        public Action<int, int, int, int> viewChangedSync;

        public GuiElementMap(List<MapLayer> mapLayers, ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds)
        {
            this.mapLayers = mapLayers;
        }

        public override IEnumerable<(string text, double x, double y)> ClickTargets() => Enumerable.Empty<(string, double, double)>();

        internal void CenterOnPlayer()
        {
            var pos = Api.World.Player.Entity.Pos;
            double w = Bounds.InnerWidth / ZoomLevel, l = Bounds.InnerHeight / ZoomLevel;
            CurrentBlockViewBounds = new Cuboidd(pos.X - w / 2, 0, pos.Z - l / 2, pos.X + w / 2, 0, pos.Z + l / 2);
            EnsureMapFullyLoaded();
        }

        // View = pixels from the element's top-left.
        public void TranslateWorldPosToViewPos(Vec3d worldPos, ref Vec2f viewPos)
        {
            viewPos.X = (float)((worldPos.X - CurrentBlockViewBounds.X1) * ZoomLevel);
            viewPos.Y = (float)((worldPos.Z - CurrentBlockViewBounds.Z1) * ZoomLevel);
        }

        public void TranslateViewPosToWorldPos(Vec2f viewPos, ref Vec3d worldPos)
        {
            worldPos.X = CurrentBlockViewBounds.X1 + viewPos.X / ZoomLevel;
            worldPos.Y = GroundHeight;
            worldPos.Z = CurrentBlockViewBounds.Z1 + viewPos.Y / ZoomLevel;
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (args.Button != EnumMouseButton.Left) return;
            IsDragingMap = true;
            lastMouseX = args.X;
            lastMouseY = args.Y;
            args.Handled = true;
        }

        public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
        {
            if (IsDragingMap)
            {
                CurrentBlockViewBounds.Translate(-(args.X - lastMouseX) / ZoomLevel, 0, -(args.Y - lastMouseY) / ZoomLevel);
                lastMouseX = args.X;
                lastMouseY = args.Y;
                EnsureMapFullyLoaded();
            }

            if (!Bounds.PointInside(args.X, args.Y)) return;
            var hoverText = new StringBuilder();
            foreach (var layer in mapLayers) layer.OnMouseMoveClient(args, this, hoverText);
            string text = hoverText.ToString().Trim();
            if (text != lastHoverText && text.Length > 0) (api.Gui as Vintagestory.Standin.ClientGui)?.Print("[hover] " + text.Replace(Environment.NewLine, " / "));
            lastHoverText = text;
        }

        public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
        {
            IsDragingMap = false;
            foreach (var layer in mapLayers) layer.OnMouseUpClient(args, this);
        }

        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            float px = (float)((lastMouseX - Bounds.absX) / Bounds.InnerWidth), pz = (float)((lastMouseY - Bounds.absY) / Bounds.InnerHeight);
            ZoomAdd(args.delta * 0.25f, px, pz);
            args.SetHandled(true);
        }

        internal void SetMousePosition(int x, int y) { lastMouseX = x; lastMouseY = y; }

        // Vanilla zoom: within 0.1..10, keeping the point under the mouse where it is.
        public virtual void ZoomAdd(float zoomDiff, float px, float pz)
        {
            ZoomLevel = Math.Clamp(ZoomLevel + zoomDiff, 0.1f, 10f);
            double width = Bounds.InnerWidth / ZoomLevel, length = Bounds.InnerHeight / ZoomLevel;
            var view = CurrentBlockViewBounds;
            view.X1 += (view.Width - width) * px;
            view.Z1 += (view.Length - length) * pz;
            view.X2 = view.X1 + width;
            view.Z2 = view.Z1 + length;
            EnsureMapFullyLoaded();
        }

        // Chunk bounds of the view (32 blocks a chunk): the chunks newly in view are loaded, the ones out of view unloaded.
        public virtual void EnsureMapFullyLoaded()
        {
            Cuboidi now = CurrentBlockViewBounds.ToCuboidi().Div(32);
            Cuboidi before = chunkViewBoundsBefore;
            if (before.Equals(now)) return;
            viewChangedSync?.Invoke(now.X1, now.Z1, now.X2, now.Z2);

            bool first = before.SizeX == 0 && before.SizeZ == 0;
            var toLoad = new List<FastVec2i>();
            var toUnload = new List<FastVec2i>();
            for (int x = now.X1; x <= now.X2; x++)
            {
                for (int z = now.Z1; z <= now.Z2; z++)
                {
                    if (first || !before.ContainsOrTouches(new FastVec3i(x, 0, z))) toLoad.Add(new FastVec2i(x, z));
                }
            }
            for (int x = before.X1; !first && x <= before.X2; x++)
            {
                for (int z = before.Z1; z <= before.Z2; z++)
                {
                    if (!now.ContainsOrTouches(new FastVec3i(x, 0, z))) toUnload.Add(new FastVec2i(x, z));
                }
            }
            chunkViewBoundsBefore = now.Clone();
            viewChanged?.Invoke(toLoad, toUnload);
        }

        public override void RenderInteractiveElements(float deltaTime)
        {
            foreach (var layer in mapLayers) layer.Render(this, deltaTime);
        }

        public override void Draw(Context ctx)
        {
        }
    }

    public class MultiChunkMapComponent
    {
        public ICoreClientAPI capi;
        public FastVec2i chunkCoord;
        public float renderZ = 50;
        public LoadedTexture Texture;

        public MultiChunkMapComponent(ICoreClientAPI capi, FastVec2i chunkCoord)
        {
            this.capi = capi;
            this.chunkCoord = chunkCoord;
        }

        // A 32x32 blank placeholder stands for the chunks' colours.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void FinishSetChunks()
        {
            if (Texture != null) return;
            using var surface = new ImageSurface(Format.Argb32, 32, 32);
            using (var ctx = new Context(surface))
            {
                ctx.SetSourceRGBA(0.42, 0.5, 0.33, 1);
                ctx.Paint();
            }
            Texture = new LoadedTexture(capi, capi.Gui.LoadCairoTexture(surface, false), 32, 32);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Render(GuiElementMap map, float dt)
        {
            var viewPos = new Vec2f();
            map.TranslateWorldPosToViewPos(new Vec3d(chunkCoord.X * 32.0, 0, chunkCoord.Y * 32.0), ref viewPos);
            capi.Render.Render2DTexture(Texture.TextureId, (float)(map.Bounds.renderX + viewPos.X), (float)(map.Bounds.renderY + viewPos.Y), Texture.Width * map.ZoomLevel, Texture.Height * map.ZoomLevel, renderZ);
        }

        public void Dispose() => Texture?.Dispose();
    }

    // Stands for the game's chunk map layer: one component a chunk in view.
    public class TerrainMapLayer : MapLayer
    {
        private readonly Dictionary<(int, int), MultiChunkMapComponent> components = new Dictionary<(int, int), MultiChunkMapComponent>();

        public TerrainMapLayer(ICoreAPI api, IWorldMapManager mapSink) : base(api, mapSink) { }

        public override string Title => "Terrain";
        public override EnumMapAppSide DataSide => EnumMapAppSide.Client;

        public override void OnViewChangedClient(List<FastVec2i> nowVisible, List<FastVec2i> nowHidden)
        {
            foreach (var coord in nowHidden)
            {
                if (components.Remove((coord.X, coord.Y), out var component)) component.Dispose();
            }
            foreach (var coord in nowVisible)
            {
                if (components.ContainsKey((coord.X, coord.Y))) continue;
                var component = new MultiChunkMapComponent((ICoreClientAPI)api, coord);
                component.FinishSetChunks();
                components[(coord.X, coord.Y)] = component;
            }
        }

        public override void Render(GuiElementMap mapElem, float dt)
        {
            foreach (var component in components.Values) component.Render(mapElem, dt);
        }

        public override void Dispose()
        {
            foreach (var component in components.Values) component.Dispose();
            components.Clear();
        }
    }
}
