/*
 * Checks the global edit privilege list through chat commands on a GameHost started from a data
 * folder prepared on disk. The mod config and the world save's privilege entry are written as JSON
 * before the host starts, so the tests can see how entries are normalised and which source wins.
 * Other tests change the player's own privileges with "privileges" commands to check command
 * errors, and to check that the server drops global changes from a player who is no longer allowed
 * to make them.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace TerraTag.Tests
{
    // The rules under jobs 7, 11 and 12: the global edit list (normalising, bootstrap, command errors) and the server's checks.
    public class PrivilegeRuleTests
    {
        private const string ListCommand = "/terratag list global privilege";

        [Fact]
        public void ListIsNormalisedForCaseBlanksAndDuplicates()
        {
            string folder = GameHost.NewDataFolder();
            // The raw list has padding, an empty entry and a case duplicate; the expected listing
            // "admin, root" has them trimmed, lower-cased and merged, with the blank dropped.
            WriteModConfig(folder, "[\" Admin \", \"\", \"ADMIN\", \"root\"]");
            using var host = new GameHost(folder);

            Assert.Contains("[chat] Global TerraTag edit privileges: admin, root", host.Run(ListCommand));
            // Matching ignores case: adding ADMIN finds the existing admin, removing Admin removes
            // it, and a second removal reports it as missing.
            Assert.Contains("[chat] Privilege 'admin' is already in the global edit list.", host.Run("/terratag set global privilege ADMIN"));
            Assert.Contains("[chat] Removed 'admin'. Current list: root", host.Run("/terratag remove global privilege Admin"));
            Assert.Contains("[chat] Privilege 'admin' was not in the global edit list.", host.Run("/terratag remove global privilege admin"));
            host.Run("save");
            // After saving, the world entry holds only root, as a JSON array.
            Assert.Equal("[\"root\"]", host.SavedText("terratag:privileges_v1"));
        }

        [Fact]
        public void WorldListIsNormalisedAndNotOverriddenByModConfig()
        {
            string folder = GameHost.NewDataFolder();
            // The world entry " Builder", "builder", "" reduces to builder alone, and the config's
            // admin is not added to it.
            var save = new Dictionary<string, byte[]> { ["terratag:privileges_v1"] = Encoding.UTF8.GetBytes("[\" Builder\", \"builder\", \"\"]") };
            GameHost.WriteFile(folder, "savegame.json", JsonSerializer.SerializeToUtf8Bytes(save));
            WriteModConfig(folder, "[\"admin\"]");
            using var host = new GameHost(folder);

            Assert.Contains("[chat] Global TerraTag edit privileges: builder", host.Run(ListCommand));
            // The local player is not on this list, so it cannot edit global tags.
            Assert.False(TerraTagPrivilegeInterop.ServerPlayerCanEditGlobalTags(host.Session.LocalServerPlayer));
        }

        [Fact]
        public void CommandErrorsLeaveTheListAsItWas()
        {
            using var host = new GameHost();

            // A missing argument, an unknown verb and a missing keyword each answer with an error.
            Assert.Contains("[chat] Error: Missing argument: privilege", host.Run("/terratag set global privilege"));
            Assert.Contains("[chat] Error: ", host.Run("/terratag rename global privilege builder"));
            Assert.Contains("[chat] Error: ", host.Run("/terratag set global"));
            // Leaves the player with only chat, so the next two commands fail for lack of
            // privilege.
            host.Run("privileges chat");
            Assert.Contains("[chat] Error: No privilege", host.Run("/terratag set global privilege chat"));
            Assert.Contains("[chat] Error: No privilege", host.Run("/terratag reset global privilege"));
            host.Run("privileges chat controlserver");
            // With controlserver back, the list is still just root, so none of the failed commands
            // changed it.
            Assert.Contains("[chat] Global TerraTag edit privileges: root", host.Run(ListCommand));
        }

        // What a player's client still sends after the rights were dropped while its dialogs were open: a sound pick, a redrawn outline.
        [Fact]
        public void ServerIgnoresGlobalChangesFromAPlayerOffTheList()
        {
            string folder = GameHost.NewDataFolder();
            // A sound file under the mod's assets, so the Sounds dialog offers "door".
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/entrance/door.ogg", GameHost.TinyOgg(1.0));
            using var host = new GameHost(folder);
            host.TagArea("Town", 600, 400, 700, 500, "Tag Region Global");

            host.Run(GameHost.RightClick(650, 450));
            // Rights are dropped while the Sounds dialog is open, and then door is picked.
            host.Run("click Sounds", "privileges chat", "click door", "close");
            host.Run("privileges chat root");
            host.Run(GameHost.RightClick(650, 450));
            // Rights are restored long enough to open Edit and start Redraw, then dropped before
            // the new loop at x 800 to 900 is drawn.
            host.Run("click Edit", "click Redraw", "privileges chat");
            host.Run(GameHost.Loop(800, 400, 900, 500));
            // Restarting reloads from the save, so the checks see only what the server kept.
            host.Restart();

            var town = Assert.Single(host.Labels);
            Assert.Equal("Town", town.Name);
            Assert.Equal("", town.EntranceSound);
            // A maximum world x of 60 is screen 700 minus 640, which is the original outline, not
            // the redrawn one.
            Assert.Equal(60, town.PolygonWorldPoints.Max(p => p.X));
        }

        /// <summary>
        /// Wraps the list under the GlobalEditPrivileges key of a JSON object.
        /// </summary>
        private static void WriteModConfig(string folder, string privilegesJson)
            => GameHost.WriteFile(folder, "ModConfig/TerraTagPrivileges.json", Encoding.UTF8.GetBytes("{\"GlobalEditPrivileges\": " + privilegesJson + "}"));
    }
}
