// Stand-in for the Vintage Story game: a single-player game session (server and client in one process), the APIs it hands to mods,
// and the input the example host types (one command a line). A plain stand-in for the game; not part of the mod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Cairo;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Standin
{
    public sealed class GameSession
    {
        private const int FrameMs = 20;
        private readonly Queue<Action> messages = new Queue<Action>();
        private readonly List<TickListener> tickListeners = new List<TickListener>();
        private readonly List<IRenderer> renderers = new List<IRenderer>();
        private readonly List<Player> onlinePlayers = new List<Player>();
        private readonly List<ModSystem> serverSystems, clientSystems;
        private readonly ServerApi sapi;
        private readonly ClientApi capi;
        private long nextListenerId = 1;
        private int mouseX, mouseY;

        public readonly TextWriter Output;
        public readonly string DataPath;
        public readonly Player LocalPlayer;
        public long ElapsedMilliseconds;
        public bool Stopped;
        public ImageSurface LastFrame;
        internal readonly List<LoadedSound> Sounds = new List<LoadedSound>();

        public ICoreServerAPI ServerApi => sapi;
        public ICoreClientAPI ClientApi => capi;
        public IServerPlayer LocalServerPlayer => LocalPlayer;
        public WorldMapManager ServerMapManager { get; private set; }
        public WorldMapManager ClientMapManager { get; private set; }
        public RenderApi Render => capi.RenderApi;
        public IEnumerable<GuiDialog> OpenDialogs => capi.GuiApi.OpenDialogs;

        // Starts the server, lets the local player join, starts the client and finalizes the level.
        public GameSession(string dataPath, string modDllPath, TextWriter output)
        {
            Output = output;
            DataPath = Path.GetFullPath(dataPath);
            Directory.CreateDirectory(DataPath);
            Assembly mod = Assembly.LoadFrom(modDllPath);
            string modinfo = Path.Combine(Path.GetDirectoryName(modDllPath), "modinfo.json");
            if (File.Exists(modinfo))
            {
                using var info = JsonDocument.Parse(File.ReadAllText(modinfo));
                Print("[game] loaded mod " + info.RootElement.GetProperty("modid").GetString() + " (" + info.RootElement.GetProperty("name").GetString() + ")");
            }

            LocalPlayer = new Player("local-player-uid", "LocalPlayer", Privilege.chat, Privilege.controlserver, Privilege.root);
            sapi = new ServerApi(this);
            serverSystems = StartSide(sapi, mod);
            onlinePlayers.Add(LocalPlayer);
            Print("[game] " + LocalPlayer.PlayerName + " joined");
            capi = new ClientApi(this);
            clientSystems = StartSide(capi, mod);
            capi.Events.FireLevelFinalize();
            Pump();
        }

        private List<ModSystem> StartSide(ICoreAPI api, Assembly mod)
        {
            var systems = new List<ModSystem> { new WorldMapManager { Session = this } };
            systems.AddRange(mod.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).Select(t => (ModSystem)Activator.CreateInstance(t)));
            ((ApiBase)api).ModLoader = new ModLoader(systems);
            foreach (var system in systems) system.Start(api);
            var mapManager = systems.OfType<WorldMapManager>().First();
            if (api.Side == EnumAppSide.Server) ServerMapManager = mapManager; else ClientMapManager = mapManager;
            mapManager.LoadLayers();
            foreach (var system in systems)
            {
                if (api is ICoreServerAPI serverApi) system.StartServerSide(serverApi); else system.StartClientSide((ICoreClientAPI)api);
            }
            Print("[game] " + api.Side.ToString().ToLowerInvariant() + " started: " + string.Join(", ", systems.Select(s => s.GetType().Name)));
            return systems;
        }

        public void Print(string line) => Output?.WriteLine(line);

        internal void Enqueue(Action message) => messages.Enqueue(message);

        // Delivers the queued network messages in order.
        public void Pump()
        {
            while (messages.Count > 0) messages.Dequeue()();
        }

        internal IPlayer[] AllOnlinePlayers => onlinePlayers.ToArray();

        internal long AddTickListener(Action<float> onTick, int intervalMs)
        {
            long id = nextListenerId++;
            tickListeners.Add(new TickListener { Id = id, OnTick = onTick, Interval = Math.Max(1, intervalMs), Last = ElapsedMilliseconds });
            return id;
        }

        internal void RemoveTickListener(long id) => tickListeners.RemoveAll(l => l.Id == id);
        internal void AddRenderer(IRenderer renderer) => renderers.Add(renderer);
        internal void RemoveRenderer(IRenderer renderer) => renderers.Remove(renderer);

        // Game time: ticks, sounds and a frame every 20 ms.
        public void Wait(int ms)
        {
            for (int left = ms; left > 0; left -= FrameMs)
            {
                int step = Math.Min(FrameMs, left);
                ElapsedMilliseconds += step;
                foreach (var listener in tickListeners.ToArray())
                {
                    if (ElapsedMilliseconds - listener.Last < listener.Interval || !tickListeners.Contains(listener)) continue;
                    float dt = (ElapsedMilliseconds - listener.Last) / 1000f;
                    listener.Last = ElapsedMilliseconds;
                    listener.OnTick(dt);
                }
                foreach (var sound in Sounds.ToArray()) sound.Advance(step / 1000f);
                RenderFrame(step / 1000f, null);
                Pump();
            }
        }

        // Open dialogs in draw order (HUD first), then the HUD renderers on top.
        private void RenderFrame(float dt, Context frame)
        {
            Render.Frame = frame;
            foreach (var dialog in capi.GuiApi.OpenDialogs.Reverse().ToArray())
            {
                if (dialog.SingleComposer == null) continue;
                foreach (var element in dialog.SingleComposer.DrawOrderElements.ToArray())
                {
                    frame?.Save();
                    if (frame != null)
                    {
                        element.Draw(frame);
                        frame.Rectangle(element.Bounds.absX, element.Bounds.absY, element.Bounds.OuterWidth, element.Bounds.OuterHeight);
                        frame.Clip();
                    }
                    element.RenderInteractiveElements(dt);
                    frame?.Restore();
                }
            }
            foreach (var renderer in renderers.OrderBy(r => r.RenderOrder).ToArray()) renderer.OnRenderFrame(dt, EnumRenderStage.Ortho);
            Render.Frame = null;
        }

        public ImageSurface CaptureFrame()
        {
            var surface = new ImageSurface(Format.Argb32, (int)ElementBounds.ScreenWidth, (int)ElementBounds.ScreenHeight);
            using var ctx = new Context(surface);
            ctx.SetSourceRGBA(0.1, 0.1, 0.1, 1);
            ctx.Paint();
            Render.Draws.Clear();
            RenderFrame(0, ctx);
            LastFrame?.Dispose();
            return LastFrame = surface;
        }

        public void Save()
        {
            sapi.Events.FireGameWorldSave();
            sapi.SaveGameData.Write();
            Print("[game] world saved");
        }

        // Saves, closes every dialog and disposes every mod system (client first).
        public void Stop()
        {
            if (Stopped) return;
            Save();
            foreach (var dialog in capi.GuiApi.OpenDialogs.ToArray()) dialog.TryClose();
            foreach (var system in clientSystems.Concat(serverSystems)) system.Dispose();
            LastFrame?.Dispose();
            Stopped = true;
            Print("[game] stopped");
        }

        // One line of the example host's input.
        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case var chat when chat.StartsWith("/"): ChatCommand(line.Substring(1)); break;
                    case "map": ClientMapManager.ToggleMap(EnumDialogType.Dialog); break;
                    case "minimap": ClientMapManager.ToggleMap(EnumDialogType.HUD); break;
                    case "close": InputDialogs().FirstOrDefault()?.TryClose(); break;
                    case "down": case "move": case "up": Mouse(words[0], Int(words, 1), Int(words, 2), words.Length > 3 ? words[3] : "left"); break;
                    case "wheel": Wheel(Int(words, 1)); break;
                    case "key": Key(words[1], words[2]); break;
                    case "click": Click(rest); break;
                    case "color": Color(Int(words, 1)); break;
                    case "type": Type(rest); break;
                    case "goto": LocalPlayer.Entity.Pos.X = Int(words, 1); LocalPlayer.Entity.Pos.Z = Int(words, 2); LocalPlayer.Entity.Pos.Y = 110; break;
                    case "wait": Wait(Int(words, 1)); break;
                    case "privileges": LocalPlayer.Privileges.Clear(); LocalPlayer.Privileges.AddRange(words.Skip(1)); break;
                    case "join": Join(rest); break;
                    case "frame": CaptureFrame().WriteToPng(rest); Print("[game] frame written to " + rest); break;
                    case "save": Save(); break;
                    case "quit": Stop(); break;
                    default: Print("[error] unknown command: " + words[0]); break;
                }
            }
            catch (Exception e)
            {
                Print("[error] " + line + ": " + e.Message);
            }
            Pump();
        }

        private static int Int(string[] words, int index) => int.Parse(words[index], CultureInfo.InvariantCulture);

        // Dialogs that take input, topmost first (higher draw order, then last opened).
        private IEnumerable<GuiDialog> InputDialogs() => capi.GuiApi.OpenDialogs.Where(d => d.DialogType != EnumDialogType.HUD);

        private void ChatCommand(string text)
        {
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var result = words.Length > 0 && sapi.Commands.Commands.TryGetValue(words[0], out var command)
                ? command.Execute(LocalPlayer, words, 1)
                : TextCommandResult.Error("Unknown command /" + (words.Length > 0 ? words[0] : ""));
            Print("[chat] " + (result.IsError ? "Error: " : "") + result.StatusMessage);
        }

        private void Mouse(string kind, int x, int y, string button)
        {
            mouseX = x;
            mouseY = y;
            var args = new MouseEvent(x, y, button == "right" ? EnumMouseButton.Right : button == "left" ? EnumMouseButton.Left : throw new ArgumentException(button));
            foreach (var dialog in InputDialogs().ToArray())
            {
                if (kind == "down") dialog.OnMouseDown(args);
                else if (kind == "up") dialog.OnMouseUp(args);
                else dialog.OnMouseMove(args);
                if (args.Handled) break;
            }
        }

        // One wheel event a notch.
        private void Wheel(int notches)
        {
            for (int i = 0; i < Math.Abs(notches); i++)
            {
                var args = new MouseWheelEventArgs { delta = Math.Sign(notches) };
                foreach (var dialog in InputDialogs().ToArray())
                {
                    foreach (var map in dialog.SingleComposer.Elements.OfType<GuiElementMap>()) map.SetMousePosition(mouseX, mouseY);
                    dialog.OnMouseWheel(args, mouseX, mouseY);
                    if (args.IsHandled) break;
                }
            }
        }

        private void Key(string key, string state)
        {
            bool down = state == "down" ? true : state == "up" ? false : throw new ArgumentException(state);
            if (key == "ctrl") LocalPlayer.Entity.Controls.CtrlKey = down;
            else if (key == "shift") LocalPlayer.Entity.Controls.ShiftKey = down;
            else throw new ArgumentException(key);
        }

        private void Click(string text)
        {
            foreach (var dialog in InputDialogs().ToArray())
            {
                foreach (var element in dialog.SingleComposer.Elements)
                {
                    foreach (var target in element.ClickTargets().Where(t => t.text == text))
                    {
                        Mouse("down", (int)target.x, (int)target.y, "left");
                        Mouse("up", (int)target.x, (int)target.y, "left");
                        return;
                    }
                }
            }
            Print("[error] nothing shows " + text);
        }

        private void Color(int index)
        {
            var picker = InputDialogs().Select(d => d.SingleComposer.Elements.OfType<GuiElementColorListPicker>().ToArray()).FirstOrDefault(p => p.Length > 0);
            if (picker == null || index < 0 || index >= picker.Length) { Print("[error] no colour " + index); return; }
            int x = (int)(picker[index].Bounds.absX + picker[index].Bounds.OuterWidth / 2), y = (int)(picker[index].Bounds.absY + picker[index].Bounds.OuterHeight / 2);
            Mouse("down", x, y, "left");
            Mouse("up", x, y, "left");
        }

        private void Type(string text)
        {
            var area = InputDialogs().Select(d => d.SingleComposer.FocusedElement).OfType<GuiElementTextArea>().FirstOrDefault();
            if (area == null) { Print("[error] no text area has the focus"); return; }
            area.SetValue(text);
        }

        private void Join(string name)
        {
            if (name.Length == 0) throw new ArgumentException(name);
            onlinePlayers.Add(new Player("uid-" + name, name, Privilege.chat));
            Print("[game] " + name + " joined");
        }

        private sealed class TickListener
        {
            public long Id;
            public Action<float> OnTick;
            public int Interval;
            public long Last;
        }
    }

    public sealed class Player : IServerPlayer, IClientPlayer, IPlayerRole
    {
        public Player(string uid, string name, params string[] privileges)
        {
            PlayerUID = uid;
            PlayerName = name;
            Privileges = new List<string>(privileges);
        }

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public IPlayerRole Role => this;
        public EntityPlayer Entity { get; } = new EntityPlayer();
        public List<string> Privileges { get; }
        public List<string> RuntimePrivileges { get; } = new List<string>();
        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);
    }

    public sealed class ModLoader : IModLoader
    {
        private readonly List<ModSystem> systems;
        public ModLoader(List<ModSystem> systems) { this.systems = systems; }
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => (T)systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    }

    public abstract class ApiBase : ICoreAPI, IWorldAccessor, ILogger
    {
        protected readonly GameSession Session;
        protected ApiBase(GameSession session) { Session = session; }
        public abstract EnumAppSide Side { get; }
        public IModLoader ModLoader { get; set; }
        public IWorldAccessor World => this;
        public virtual IPlayer[] AllOnlinePlayers => Session.AllOnlinePlayers;

        // The game's log: each error is one printed line.
        public ILogger Logger => this;
        public void Error(string format, params object[] args) => Session.Print("[log] error: " + string.Format(format, args));
    }

    // The world's save game: one JSON file in the data folder, read at server start and written on save.
    public sealed class WorldSave : ISaveGame, IWorldManagerAPI
    {
        private readonly string file;
        private readonly Dictionary<string, byte[]> data;

        public WorldSave(string file)
        {
            this.file = file;
            data = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllText(file)) : new Dictionary<string, byte[]>();
        }

        public ISaveGame SaveGame => this;
        public void StoreData(string key, byte[] value) => data[key] = value;
        public byte[] GetData(string key) => data.TryGetValue(key, out var value) ? value : null;
        public void StoreData<T>(string key, T value) => data[key] = JsonSerializer.SerializeToUtf8Bytes(value);
        public T GetData<T>(string key, T defaultValue = default) => data.TryGetValue(key, out var value) ? JsonSerializer.Deserialize<T>(value) : defaultValue;
        public void Write() => File.WriteAllText(file, JsonSerializer.Serialize(data));
    }

    public sealed class ServerEvents : IServerEventAPI
    {
        public event Action GameWorldSave;
        public void FireGameWorldSave() => GameWorldSave?.Invoke();
    }

    public sealed class ChatCommandApi : IChatCommandApi
    {
        public readonly Dictionary<string, ChatCommand> Commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new CommandArgumentParsers();

        public IChatCommand GetOrCreate(string name)
        {
            // The new command starts with no name and no privilege, so it stays Incomplete until
            // WithName and RequiresPrivilege are called. The dictionary key is the only link to
            // the name asked for, unlike the game, which names the command it creates.
            if (!Commands.TryGetValue(name, out var command)) Commands[name] = command = new ChatCommand(null, null);
            return command;
        }
    }

    public sealed class ServerApi : ApiBase, ICoreServerAPI
    {
        public readonly WorldSave SaveGameData;
        public readonly ServerEvents Events = new ServerEvents();
        public readonly ChatCommandApi Commands = new ChatCommandApi();

        public ServerApi(GameSession session) : base(session) { SaveGameData = new WorldSave(Path.Combine(session.DataPath, "savegame.json")); }

        public override EnumAppSide Side => EnumAppSide.Server;
        public IWorldManagerAPI WorldManager => SaveGameData;
        public IServerEventAPI Event => Events;
        public IChatCommandApi ChatCommands => Commands;

        public T LoadModConfig<T>(string filename)
        {
            string path = Path.Combine(Session.DataPath, "ModConfig", filename);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : default;
        }
    }

    public sealed class ClientEvents : IClientEventAPI
    {
        private readonly GameSession session;
        public ClientEvents(GameSession session) { this.session = session; }
        public event Action LevelFinalize;
        public void FireLevelFinalize() => LevelFinalize?.Invoke();
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => session.AddTickListener(onGameTick, millisecondInterval);
        public void UnregisterGameTickListener(long listenerId) => session.RemoveTickListener(listenerId);
        /// <summary>
        /// The render stage is ignored here: RenderFrame calls every registered renderer once a
        /// frame with the Ortho stage, sorted by RenderOrder. The game calls a renderer only in the
        /// stage it was registered for.
        /// </summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => session.AddRenderer(renderer);
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => session.RemoveRenderer(renderer);
    }

    // Dialogs: the open ones, topmost first; each prints its title and its elements' texts when it opens.
    public sealed class ClientGui : IGuiAPI
    {
        private readonly GameSession session;
        private readonly ClientApi capi;
        private readonly List<GuiDialog> opened = new List<GuiDialog>();

        public ClientGui(GameSession session, ClientApi capi) { this.session = session; this.capi = capi; }

        public IEnumerable<GuiDialog> OpenDialogs => opened.AsEnumerable().Reverse().OrderByDescending(d => d.DrawOrder);
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, dialogName, bounds);
        /// <summary>
        /// linearMag is ignored because the surface is only kept as a pixel copy. The game uses the
        /// flag to choose linear or nearest filtering when the texture is magnified.
        /// </summary>
        public int LoadCairoTexture(ImageSurface surface, bool linearMag) => capi.RenderApi.Load(surface);
        public void Print(string line) => session.Print(line);
        internal void Opened(GuiDialog dialog) => opened.Add(dialog);

        internal void Closed(GuiDialog dialog)
        {
            opened.Remove(dialog);
            Print("[dialog] closed " + dialog.DebugName);
        }

        internal void PrintOpened(GuiDialog dialog)
        {
            var texts = dialog.SingleComposer?.Elements.Select(e => e.Text).Where(t => t.Length > 0) ?? Enumerable.Empty<string>();
            Print("[dialog] opened " + dialog.DebugName + ": " + string.Join(" | ", texts));
        }
    }

    // The renderer (a plain stand-in): textures are kept as pixel copies and painted onto the frame being captured.
    public sealed class RenderApi : IRenderAPI
    {
        private readonly Dictionary<int, (byte[] data, int width, int height, int stride)> textures = new Dictionary<int, (byte[], int, int, int)>();
        private static int nextId = 1; // one texture name space for the process, names never given out twice
        internal Context Frame;
        public readonly List<(int textureId, float x, float y, float width, float height)> Draws = new List<(int, float, float, float, float)>();

        public int FrameWidth => (int)ElementBounds.ScreenWidth;
        public int FrameHeight => (int)ElementBounds.ScreenHeight;

        internal int Load(ImageSurface surface)
        {
            textures[nextId] = (surface.Data, surface.Width, surface.Height, surface.Stride);
            return nextId++;
        }

        public void BindTexture2d(int textureId) => GL.BindTexture(TextureTarget.Texture2D, textureId);

        public void GLDeleteTexture(int textureId)
        {
            textures.Remove(textureId);
            GL.DeleteTexture(textureId);
        }

        /// <summary>
        /// z is ignored, and color only supplies the paint alpha (1 when null). The game draws the
        /// quad at depth z and tints it by the whole colour.
        /// </summary>
        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
        {
            if (Frame == null || !textures.TryGetValue(textureid, out var texture)) return;
            Draws.Add((textureid, posX, posY, width, height));
            using var image = new ImageSurface(texture.data, Format.Argb32, texture.width, texture.height, texture.stride);
            Frame.Save();
            Frame.Translate(posX, posY);
            Frame.Scale(width / texture.width, height / texture.height);
            Frame.SetSourceSurface(image, 0, 0);
            Frame.PaintWithAlpha(color?.A ?? 1);
            Frame.Restore();
        }
    }

    public sealed class ClientApi : ApiBase, ICoreClientAPI, IClientWorldAccessor
    {
        public readonly ClientEvents Events;
        public readonly ClientGui GuiApi;
        public readonly RenderApi RenderApi = new RenderApi();
        public readonly AssetManager AssetManager;

        public ClientApi(GameSession session) : base(session)
        {
            Events = new ClientEvents(session);
            GuiApi = new ClientGui(session, this);
            AssetManager = new AssetManager(Path.Combine(session.DataPath, "assets"));
        }

        public override EnumAppSide Side => EnumAppSide.Client;
        public IClientEventAPI Event => Events;
        IClientWorldAccessor ICoreClientAPI.World => this;
        public IGuiAPI Gui => GuiApi;
        public IRenderAPI Render => RenderApi;
        public IAssetManager Assets => AssetManager;
        public IClientPlayer Player => Session.LocalPlayer;
        /// <summary>
        /// On the client side this stub lists only the local player, even after the host's join
        /// command adds players on the server side. The game's client lists every online player it
        /// knows of.
        /// </summary>
        public override IPlayer[] AllOnlinePlayers => new IPlayer[] { Session.LocalPlayer };
        public long ElapsedMilliseconds => Session.ElapsedMilliseconds;
        public void ShowChatMessage(string message) => Session.Print("[chat] " + message);

        // The sound device: null when the asset is not there.
        public ILoadedSound LoadSound(SoundParams param)
            => param.Location != null && AssetManager.AllAssets.TryGetValue(param.Location, out var asset) ? new LoadedSound(Session, param, asset.Data) : null;
    }
}
