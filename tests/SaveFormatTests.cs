/*
 * Builds world save bytes with BinaryWriter for each older label format and loads them through a
 * GameHost. The first test checks the fields each format carries and the defaults for the ones it
 * lacks. WorldData writes the version number, a global section from v3 on, and one player section
 * with one local label; WriteLabel adds each version's fields in the order they are read. The
 * second test feeds in truncated data and data marked with a newer version, and checks the error
 * path: logged, empty, kept apart.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace TerraTag.Tests
{
    // Job 13's older world saves: each format v1..v7 crafted byte by byte (layouts of TerraTagLabelStore.ReadLabelV1..V7
    // and DecodeWorldDataInto) must load on the server and reach the client layer with the fields that format carries.
    public class SaveFormatTests
    {
        /// <summary>
        /// The line colour written into labels from v4 on; earlier formats expect a different fixed
        /// value instead.
        /// </summary>
        private const int PaletteColour3 = -26052;
        private const string DoorSound = "terratagsounds:sounds/entrance/door.ogg";

        [Fact]
        public void WorldSavesOfEveryFormatVersionLoad()
        {
            // Each version gets its own folder and host, so nothing carries over from one format
            // to the next.
            for (int version = 1; version <= 7; version++)
            {
                string folder = GameHost.NewDataFolder();
                var save = new Dictionary<string, byte[]> { ["terratag:labels_v1"] = WorldData(version) };
                GameHost.WriteFile(folder, "savegame.json", JsonSerializer.SerializeToUtf8Bytes(save));
                using var host = new GameHost(folder);

                var home = host.Label("V" + version + " home");
                Assert.True(home != null, "v" + version + " local label missing");
                Assert.False(home.IsGlobal);
                Assert.Equal(60, home.PolygonWorldPoints.Max(p => p.X));
                // Formats before v2 have no font size field and load with 18; from v2 the written
                // 24 comes back.
                Assert.Equal(version >= 2 ? 24 : 18, home.NameFontSize);
                Assert.Equal(version >= 3, home.LineDotted);
                Assert.Equal(version >= 4 ? PaletteColour3 : -13375911, home.LineColor);
                Assert.Equal(version >= 4, home.FillEnabled);
                Assert.Equal(version >= 5 ? TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly : TerraTagLabel.NameVisibilityMode.ShowEverywhere, home.NameVisibility);
                Assert.Equal(version >= 6 ? DoorSound : "", home.EntranceSound);
                // Formats without the flag load it as true; v7 writes false.
                Assert.Equal(version < 7, home.ShowTitleOnEnter);
                // Town exists only from v3 on; with `?. == true`, a missing label counts as not
                // global.
                Assert.Equal(version >= 3, host.Label("V" + version + " town")?.IsGlobal == true);
            }
        }

        // A cut-off save, and one of a newer format: the tags start empty, the error is logged and the data is kept apart from the next save.
        [Fact]
        public void UnreadableWorldDataIsLoggedAndKeptApart()
        {
            byte[] newer = WorldData(7);
            // BinaryWriter writes the version int little-endian, so the first byte is its low byte
            // and setting it to 8 marks the data as version 8.
            newer[0] = 8;
            // `[..^10]` cuts the last ten bytes off a v7 save, so reading ends partway through the
            // outline.
            foreach (byte[] data in new[] { WorldData(7)[..^10], newer })
            {
                string folder = GameHost.NewDataFolder();
                GameHost.WriteFile(folder, "savegame.json", JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, byte[]> { ["terratag:labels_v1"] = data }));
                using var host = new GameHost(folder);

                Assert.Contains("[log] error: [TerraTag] Could not load the tags, starting without them; their data is kept under 'terratag:labels_v1_unreadable'", host.NewOutput());
                Assert.Empty(host.Labels);
                host.Run("save");
                var saved = JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllText(Path.Combine(folder, "savegame.json")));
                // The unreadable bytes must come back unchanged under the separate key.
                Assert.Equal(data, saved["terratag:labels_v1_unreadable"]);
            }
        }

        private static byte[] WorldData(int version)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(version);
            if (version >= 3)
            {
                // Count of global labels, one.
                writer.Write(1);
                WriteLabel(writer, version, "V" + version + " town", global: true);
            }
            // One player section, then that player's uid and a label count of one.
            writer.Write(1);
            writer.Write("local-player-uid");
            writer.Write(1);
            WriteLabel(writer, version, "V" + version + " home", global: false);
            writer.Flush();
            return stream.ToArray();
        }

        // The fields in the order each version's reader takes them.
        private static void WriteLabel(BinaryWriter writer, int version, string name, bool global)
        {
            writer.Write("id-" + name);
            writer.Write(name);
            if (version >= 2) writer.Write(24);
            if (version >= 4) writer.Write(PaletteColour3);
            // The flags byte has 1 for global and 2 always, which matches LineDotted being
            // expected from v3; it adds 8 from v4, which matches FillEnabled.
            if (version >= 3) writer.Write((byte)((global ? 1 : 0) | 2 | (version >= 4 ? 8 : 0)));
            if (version >= 5) writer.Write((byte)TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly);
            // The false here is what makes v7 load ShowTitleOnEnter as false.
            if (version >= 7) writer.Write(false);
            if (version >= 6)
            {
                writer.Write(DoorSound);
                writer.Write("");
            }
            // Three doubles written ahead of the outline, the same for every version.
            foreach (double value in new double[] { 10, 110, 35 }) writer.Write(value);
            double[][] corners = { new double[] { -40, -15 }, new double[] { 60, -15 }, new double[] { 60, 85 }, new double[] { -40, 85 } };
            writer.Write(corners.Length);
            // Each corner is written as x, then 110, then the second coordinate, giving three
            // doubles per corner.
            foreach (double[] corner in corners)
            {
                writer.Write(corner[0]);
                writer.Write(110.0);
                writer.Write(corner[1]);
            }
        }
    }
}
