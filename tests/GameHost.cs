using System.Text;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.GameContent;
using Vintagestory.Standin;

// Harmony patches and the mod's statics are process-wide: one session at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TerraTag.Tests
{
    // Plays the example host's part: the stand-in game on a temp data folder with the built mod,
    // one command a line, returning what the game printed since the last call. Disposing quits.
    internal sealed class GameHost : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Length of the output already handed back, so NewOutput returns only what was printed
        /// after the previous call.
        /// </summary>
        private int printedUpTo;

        public readonly string DataPath;
        public GameSession Session { get; private set; }

        public GameHost(string dataPath = null)
        {
            DataPath = dataPath ?? NewDataFolder();
            Start();
        }

        /// <summary>
        /// A fresh temp folder per host, so no save or config leaks between tests; Dispose deletes
        /// it.
        /// </summary>
        public static string NewDataFolder() => Directory.CreateTempSubdirectory("terratag-tests-").FullName;

        // A file under the data folder (assets/..., ModConfig/...), written before the session starts.
        public static void WriteFile(string dataPath, string relativePath, byte[] content)
        {
            string path = Path.Combine(dataPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        /// <summary>
        /// The mod is loaded from the assembly that holds TerraTagModSystem, so the session runs
        /// the built mod.
        /// </summary>
        private void Start() => Session = new GameSession(DataPath, typeof(TerraTagModSystem).Assembly.Location, output);

        // `quit`, then the host started again on the same data folder.
        public string Restart()
        {
            // Stop saves first, so the new session reads back the world the old one wrote.
            Session.Stop();
            Start();
            return NewOutput();
        }

        public string Run(params string[] lines)
        {
            foreach (string line in lines) Session.Execute(line);
            return NewOutput();
        }

        public string NewOutput()
        {
            string all = output.ToString();
            string fresh = all.Substring(printedUpTo);
            printedUpTo = all.Length;
            return fresh;
        }

        // A left-drag around the screen rectangle, as a player draws a lasso.
        public static string[] Loop(int left, int top, int right, int bottom) => new[]
        {
            $"down {left} {top}", $"move {right} {top}", $"move {right} {bottom}", $"move {left} {bottom}", $"up {left} {bottom}",
        };

        public static string[] RightClick(int x, int y) => new[] { $"down {x} {y} right", $"up {x} {y} right" };

        // Opens the map, draws the loop in the given mode and saves it under the name.
        public string TagArea(string name, int left, int top, int right, int bottom, string button = "Tag Region Local")
        {
            // The map is opened only when no map dialog is showing, so an open map is reused.
            if (MapDialog == null) Run("map");
            // The mode button is clicked only when no lasso is active yet.
            if (!TerraTagLassoState.Active) Run("click " + button);
            Run(Loop(left, top, right, bottom));
            return Run("type " + name, "click Save");
        }

        public IReadOnlyList<TerraTagLabel> Labels => TerraTagMapLayer.ClientInstance.Labels;

        public TerraTagLabel Label(string name) => Labels.SingleOrDefault(l => l.Name == name);

        public GuiDialogWorldMap MapDialog => Session.OpenDialogs.OfType<GuiDialogWorldMap>().FirstOrDefault(d => d.DialogType == EnumDialogType.Dialog);

        public GuiElementMap MapElement => (GuiElementMap)MapDialog.SingleComposer.GetElement("mapElem");

        // The chunk textures drawn in a newly captured frame (the tag overlay covers the whole map element).
        public List<(int textureId, float x, float y, float width, float height)> CaptureChunkDraws()
        {
            Session.CaptureFrame();
            return Session.Render.Draws.Where(d => d.width != 1280 || d.height != 770).ToList();
        }

        // Premultiplied 0xAARRGGBB of a newly captured frame.
        public uint Pixel(int x, int y) => Session.CaptureFrame().GetPixel(x, y);

        // What the world save file holds under the key, decoded as text (names show in the label bytes).
        public string SavedText(string key)
        {
            // Reads the file on disk, so only what the last save wrote shows here.
            var saved = JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllText(Path.Combine(DataPath, "savegame.json")));
            return saved.TryGetValue(key, out var bytes) ? Encoding.UTF8.GetString(bytes) : "";
        }

        // The least Ogg file the sound device reads: a Vorbis identification header and a last page's granule position.
        public static byte[] TinyOgg(double seconds, int sampleRate = 44100)
        {
            // Page header at 0, then after its 27 bytes and one segment-table byte the Vorbis
            // packet at 28; a second page starts at 44.
            var bytes = new byte[64];
            Encoding.ASCII.GetBytes("OggS").CopyTo(bytes, 0);
            Encoding.ASCII.GetBytes("\u0001vorbis").CopyTo(bytes, 28);
            // Channel count: the packet type, "vorbis" and the 4-byte version take offsets 0 to
            // 10.
            bytes[28 + 11] = 1;
            BitConverter.GetBytes((uint)sampleRate).CopyTo(bytes, 28 + 12);
            Encoding.ASCII.GetBytes("OggS").CopyTo(bytes, 44);
            // Granule position of the last page, in samples: 2 seconds at 44100 Hz gives 88200.
            BitConverter.GetBytes((long)(seconds * sampleRate)).CopyTo(bytes, 44 + 6);
            return bytes;
        }

        public void Dispose()
        {
            Session.Stop();
            // A failed delete is ignored so that Dispose never throws after the session has
            // stopped.
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
