/*
 * Each fact builds a GameHost on a fresh or pre-filled temp data folder, feeds it command lines,
 * and checks what comes back: printed game output, the client label list, captured pixels and draw
 * calls, saved bytes, GL texture parameters and Harmony's patch table. A tag drawn with
 * GameHost.Loop maps to world coordinates by subtracting (640, 415) at zoom 1, so a loop from
 * (600, 400) to (700, 500) covers world x -40..60 and z -15..85. Lasso and map state live in
 * statics such as TerraTagLassoState and TerraTagMapLayer.ClientInstance, so each test relies on
 * running alone. Job09 and Job10 share the HostWithTwoSoundedAreas setup.
 */
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.GameContent;
using Xunit;

namespace TerraTag.Tests
{
    // One short test a job of jobs.md, driven as the example host drives it. Screen 1280x800: the full map
    // element fills y >= 30 and, at zoom 1, shows world (x, z) at screen (640 + x, 415 + z).
    public class JobTests
    {
        /// <summary>
        /// Pixel value of a tag outline in its default style; Job04, Job06 and Job13 compare
        /// sampled outline pixels against it.
        /// </summary>
        private const uint OutlineGreen = 0xFF33E659;
        /// <summary>
        /// Raw GL enum values, written into a texture by Job16 to spoil it before checking that the
        /// mod sets the sharp parameters again.
        /// </summary>
        private const int GlLinearMipmapLinear = 9987, GlRepeat = 10497;

        [Fact]
        public void Job01_ModLoadsOnBothSidesAndQuitRemovesEverything()
        {
            // The sound asset is written before the host starts, so the mod's sound library can
            // find it at startup.
            string folder = GameHost.NewDataFolder();
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/entrance/door.ogg", GameHost.TinyOgg(1.0));
            using var host = new GameHost(folder);

            string started = host.NewOutput();
            Assert.Contains("[game] server started: WorldMapManager, TerraTagModSystem", started);
            Assert.Contains("[game] client started: WorldMapManager, TerraTagModSystem", started);
            Assert.Single(host.Session.ServerMapManager.MapLayers.OfType<TerraTagMapLayer>());
            Assert.Single(host.Session.ClientMapManager.MapLayers.OfType<TerraTagMapLayer>());
            // Harmony patches must be in place once the mod has loaded; this is checked against
            // the same list that the quit assertion later expects to be empty.
            Assert.Contains(PatchedMethodNames(), name => name == "OnMapLayerDataReceivedServer");
            Assert.Contains(PatchedMethodNames(), name => name == "OnGuiOpened");
            // With no config and no saved list, the global edit privilege list holds only root.
            Assert.Contains("Global TerraTag edit privileges: root", host.Run("/terratag list global privilege"));
            var library = host.Session.ClientApi.ModLoader.GetModSystem<TerraTagModSystem>().SoundLibrary;
            // Assert.Single also proves that exactly one entrance sound was found, the file
            // written above.
            Assert.Equal("terratagsounds:sounds/entrance/door.ogg", Assert.Single(library.AllEntranceSounds).ToString());

            host.Run("quit");

            // Quitting must remove every patch the mod applied, since Harmony patches stay
            // process-wide across tests.
            Assert.Empty(PatchedMethodNames());
        }

        [Fact]
        public void Job02_MapGetsTagButtonsThatToggleLassoMode()
        {
            using var host = new GameHost();

            // The minimap is a HUD-type map dialog, and the tag buttons are added only to the full
            // map.
            Assert.DoesNotContain("Tag Region", host.Run("minimap"));
            Assert.Contains("[dialog] opened World Map: Tag Region Local | Tag Region Global", host.Run("map"));

            // The hover text appears only once lasso mode is on and the pointer is over the map.
            Assert.Contains("[hover] [TerraTag] Lasso: ready", host.Run("click Tag Region Local", "move 640 415"));
            Assert.True(TerraTagLassoState.Active);
            Assert.False(TerraTagLassoState.GlobalMode);
            host.Run("click Tag Region Local");
            Assert.False(TerraTagLassoState.Active);
            host.Run("click Tag Region Global");
            Assert.True(TerraTagLassoState.Active && TerraTagLassoState.GlobalMode);
            host.Run("click Tag Region Global");
            Assert.False(TerraTagLassoState.Active);

            // Pressing and dragging while in lasso mode starts collecting lasso points, so closing
            // the map has something to discard.
            host.Run("click Tag Region Local", "down 600 400", "move 700 400");
            Assert.NotEmpty(TerraTagMapLayer.ClientInstance.ViewPoints);
            // Closing the map must turn lasso mode off and clear the half-drawn points, or a later
            // map opening would resume a stale lasso.
            host.Run("close");
            Assert.False(TerraTagLassoState.Active);
            Assert.Empty(TerraTagMapLayer.ClientInstance.ViewPoints);
        }

        // The game recomposes the map dialog when it switches between HUD and full map: the dropped map element must be freed.
        [Fact]
        public void Job02_MapElementDroppedByRecomposingIsFreed()
        {
            using var host = new GameHost();
            host.Run("map");
            // The only strong reference to the old element lives inside Recompose's frame, so once
            // the call returns nothing in the test keeps it alive.
            WeakReference dropped = Recompose(host.MapDialog);
            host.Run("close");

            // Collect, run finalizers, then collect again, so objects kept alive only by
            // finalizable ones are gone too before IsAlive is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(dropped.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps the element local inside its own frame; if it were inlined, the JIT
        /// could keep the reference live in the test method and the weak check would fail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference Recompose(GuiDialogWorldMap dialog)
        {
            var element = new WeakReference(dialog.SingleComposer.GetElement("mapElem"));
            // Recomposing builds a new map element, which leaves the one captured above
            // unreferenced by the dialog.
            dialog.ComposeDialog(EnumDialogType.Dialog);
            return element;
        }

        [Fact]
        public void Job03_LoopNamedAndSavedShowsAsLocalTagOnTheMap()
        {
            using var host = new GameHost();
            host.Run("map", "click Tag Region Local");

            // Releasing the mouse after a full loop opens the naming dialog straight away.
            Assert.Contains("[dialog] opened TerraTag - Name area", host.Run(GameHost.Loop(600, 400, 700, 500)));
            // Each option is clicked once; the asserts below show what one click of each does,
            // e.g. Hide Area turns FillEnabled on.
            host.Run("type Home", "color 3", "click Swap Outline", "click Hide Area", "click Outline thickness", "click Name visibility", "click Don't show title");
            // Clicking 24 after 18 shows that the last chosen font size wins.
            host.Run("click 18", "click 24", "click Save");

            var home = host.Label("Home");
            Assert.NotNull(home);
            Assert.False(home.IsGlobal);
            // The four drag points become four polygon corners: screen (600, 400) maps to world
            // (-40, -15) and (700, 500) to (60, 85).
            Assert.Equal(4, home.PolygonWorldPoints.Count);
            Assert.Equal(-40, home.PolygonWorldPoints.Min(p => p.X));
            Assert.Equal(85, home.PolygonWorldPoints.Max(p => p.Z));
            Assert.Equal(-26052, home.LineColor); // colour 3 of the palette
            Assert.True(home.LineDotted);
            Assert.True(home.FillEnabled);
            Assert.Equal(TerraTagLabel.NextOutlineThickness(TerraTagLabel.OutlineThicknessMode.Medium), home.OutlineThickness);
            Assert.Equal(TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly, home.NameVisibility);
            Assert.False(home.ShowTitleOnEnter);
            Assert.Equal(24, home.NameFontSize);
            Assert.Empty(TerraTagMapLayer.ClientInstance.ViewPoints);
            var frame = host.Session.CaptureFrame();
            // The top edge of the outline lies on screen row 400 between x 600 and 699, and one
            // pixel there must carry the chosen colour.
            Assert.Contains(0xFFFF9A3C, Enumerable.Range(600, 100).Select(x => frame.GetPixel(x, 400)));
        }

        [Fact]
        public void Job04_TagsAreDrawnInTheirStyleWithNamePlatesAndTheLassoWhileDragging()
        {
            using var host = new GameHost();
            host.Run("map", "click Tag Region Local");
            host.Run(GameHost.Loop(500, 400, 600, 500));
            host.Run("type Field", "click Hide Area", "click Save");
            host.Run(GameHost.Loop(700, 400, 800, 500));
            host.Run("type Wood", "click Name visibility", "click Name visibility", "click Save");

            var frame = host.Session.CaptureFrame();
            // A point away from both tags gives the plain terrain colour to compare fills against.
            uint terrain = frame.GetPixel(300, 300);
            Assert.Equal(OutlineGreen, frame.GetPixel(550, 400));
            Assert.Equal(OutlineGreen, frame.GetPixel(750, 400));
            // Field had Hide Area clicked, which turns fill on, so its inside differs from
            // terrain; Wood has no fill and keeps the terrain colour.
            Assert.NotEqual(terrain, frame.GetPixel(520, 480));
            Assert.Equal(terrain, frame.GetPixel(720, 480));
            // At zoom 1, chunk draws are 32 wide and the overlay is wider than 200, so what
            // remains are name plates; Wood's name was toggled hidden, leaving only Field's.
            var namePlates = host.Session.Render.Draws.Where(d => d.width < 200 && d.width != 32).ToList();
            Assert.Equal(host.Label("Field").NameTexture.TextureId, Assert.Single(namePlates).textureId);

            // The drag from (300, 200) to (400, 200) to (400, 300) draws a lasso line through
            // (400, 250) while the button is still down.
            host.Run("down 300 200", "move 400 200", "move 400 300");
            Assert.Equal(0xFFFFFFFF, host.Session.CaptureFrame().GetPixel(400, 250));
            host.Run("up 300 300");
            // Releasing the button ends the drag, after which the white line is no longer drawn.
            Assert.NotEqual(0xFFFFFFFF, host.Session.CaptureFrame().GetPixel(400, 250));
        }

        [Fact]
        public void Job05_ContextMenuEditRenamesSendsOptionsAndRedrawsOutline()
        {
            using var host = new GameHost();
            // TagArea opens the map, turns on local lasso mode and names the loop, leaving the map
            // open with lasso mode active.
            host.TagArea("Home", 600, 400, 700, 500);

            Assert.Contains("[dialog] opened Home: Edit | Sounds | Delete", host.Run(GameHost.RightClick(650, 450)));
            Assert.Contains("[dialog] opened TerraTag - Edit name: Home", host.Run("click Edit"));
            host.Run("type Manor", "click Save");
            // Each option alone, then Cancel and a restart: only what the option sent at once is kept.
            foreach (string option in new[] { "Swap Outline", "Hide Area", "Outline thickness", "Name visibility", "Don't show title" })
            {
                // Right-clicking inside the tag (world 10, 35) opens its context menu again for
                // the next option.
                host.Run(GameHost.RightClick(650, 450));
                host.Run("click Edit", "click " + option, "click Cancel");
                // The restart drops all client state, so any option that survives it must already
                // have been sent and saved when it was clicked.
                host.Restart();
                // Puts the open map and local lasso mode back as they were before the restart, so
                // the next right-click meets the same state.
                host.Run("map", "click Tag Region Local");
            }

            var manor = host.Label("Manor");
            Assert.NotNull(manor);
            Assert.True(manor.LineDotted);
            Assert.True(manor.FillEnabled);
            Assert.Equal(TerraTagLabel.NextOutlineThickness(TerraTagLabel.OutlineThicknessMode.Medium), manor.OutlineThickness);
            Assert.Equal(TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly, manor.NameVisibility);
            Assert.False(manor.ShowTitleOnEnter);

            host.Run(GameHost.RightClick(650, 450));
            host.Run("click Edit");
            // Redraw closes the edit dialog and waits for a new loop, which replaces the polygon
            // instead of asking for a name.
            Assert.Contains("[dialog] closed TerraTag - Edit name", host.Run("click Redraw"));
            Assert.DoesNotContain("[dialog] opened", host.Run(GameHost.Loop(800, 400, 900, 500)));
            // The new loop starts at screen x 800, which is world x 800 - 640 = 160.
            Assert.Equal(160, host.Label("Manor").PolygonWorldPoints.Min(p => p.X));
        }

        [Fact]
        public void Job06_ContextMenuDeleteRemovesTagFromMapAndSave()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);
            // The outline top edge at screen y 400 proves the tag is drawn before the deletion.
            Assert.Equal(OutlineGreen, host.Pixel(650, 400));

            host.Run(GameHost.RightClick(650, 450));
            // The explicit save writes the world file at once, so the key can be checked without a
            // restart.
            host.Run("click Delete", "save");

            Assert.Empty(host.Labels);
            Assert.NotEqual(OutlineGreen, host.Pixel(650, 400));
            // Label bytes hold the names as text, so the absence of "Home" shows the deleted tag
            // was left out of the saved list.
            Assert.DoesNotContain("Home", host.SavedText("terratag:labels_v1"));
            // A restart reloads from the save and must not bring the tag back.
            host.Restart();
            Assert.Empty(host.Labels);
        }

        [Fact]
        public void Job07_GlobalTagsGoToEveryoneAndOnlyFromListedPlayers()
        {
            using var host = new GameHost();
            // A second player is needed to see whether global changes are sent to other clients.
            host.Run("join Bob");

            string added = host.TagArea("Town", 600, 400, 700, 500, "Tag Region Global");
            // Adding a global tag must send the map layer to the other player.
            Assert.Contains("[net] to Bob: map layer terratag,", added);
            Assert.True(host.Label("Town").IsGlobal);
            host.Run(GameHost.RightClick(650, 450));
            Assert.Contains("[net] to Bob: map layer terratag,", host.Run("click Delete"));
            Assert.Empty(host.Labels);

            // Rights dropped while naming a global tag: the server must not take it.
            host.Run(GameHost.Loop(600, 400, 700, 500));
            // Rights are removed after the loop but before Save, so the server receives the
            // request from a player who is no longer allowed.
            host.Run("privileges chat", "type Town", "click Save");
            Assert.Empty(host.Labels);
            host.Run("close");
            // Without the global right, the full map offers only the local tag button.
            Assert.Equal("[dialog] opened World Map: Tag Region Local", host.Run("map").Trim());
        }

        [Fact]
        public void Job08_SoundPickerListsTerraTagSoundsAndSetsThemOnTheTag()
        {
            string folder = GameHost.NewDataFolder();
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/entrance/door.ogg", GameHost.TinyOgg(1.0));
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/ambience/wind.ogg", GameHost.TinyOgg(2.0));
            // Another mod's entrance sound is present so the picker can be shown to ignore it;
            // only door is listed.
            GameHost.WriteFile(folder, "assets/othermod/sounds/entrance/bell.ogg", GameHost.TinyOgg(1.0));
            using var host = new GameHost(folder);
            host.TagArea("Home", 600, 400, 700, 500);

            host.Run(GameHost.RightClick(650, 450));
            // The picker opens on the entrance tab with no sound chosen and lists sounds from that
            // tab's folder.
            Assert.Contains("[dialog] opened Home: Entrance [on] | Ambience [off] | None (Selected) | door | Preview | Stop Preview", host.Run("click Sounds"));
            host.Run("click door");
            Assert.Contains("[sound] start terratagsounds:sounds/entrance/door.ogg", host.Run("click Preview"));
            Assert.Contains("[sound] stop terratagsounds:sounds/entrance/door.ogg", host.Run("click Stop Preview"));
            // Switching to the ambience tab lists the ambience sounds, and wind is set as the
            // ambience sound while door stays set as the entrance.
            host.Run("click Ambience", "click wind");

            Assert.Equal("terratagsounds:sounds/entrance/door.ogg", host.Label("Home").EntranceSound);
            Assert.Equal("terratagsounds:sounds/ambience/wind.ogg", host.Label("Home").AmbienceSound);
        }

        // Home (world -40..60, -15..85) has an entrance (1 s) and a looping ambience (2 s); Yard (160..260) only an entrance and no title.
        private static GameHost HostWithTwoSoundedAreas()
        {
            string folder = GameHost.NewDataFolder();
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/entrance/door.ogg", GameHost.TinyOgg(1.0));
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/ambience/wind.ogg", GameHost.TinyOgg(2.0));
            var host = new GameHost(folder);
            // Home spans world x -40..60 and z -15..85.
            host.TagArea("Home", 600, 400, 700, 500);
            // TagArea left lasso mode on, so a second loop can be drawn without clicking the
            // button again; it spans world x 160..260.
            host.Run(GameHost.Loop(800, 400, 900, 500));
            host.Run("type Yard", "click Don't show title", "click Save");
            host.Run(GameHost.RightClick(650, 450));
            host.Run("click Sounds", "click door", "click Ambience", "click wind", "close");
            host.Run(GameHost.RightClick(850, 450));
            // The first close shuts the sound dialog and the second the map; the player then waits
            // at world (500, 500), outside both tags, so entering later is a fresh event.
            host.Run("click Sounds", "click door", "close", "close", "goto 500 500", "wait 500");
            return host;
        }

        [Fact]
        public void Job09_EnteringAnAreaShowsItsTitleAndPlaysEntranceThenAmbience()
        {
            using var host = HostWithTwoSoundedAreas();

            // World (0, 30) lies inside Home, and after 300 ms only the entrance sound has
            // started.
            string entering = host.Run("goto 0 30", "wait 300");
            Assert.Contains("[sound] start terratagsounds:sounds/entrance/door.ogg", entering);
            Assert.DoesNotContain("wind", entering);
            host.Run("wait 500");
            host.Session.CaptureFrame();
            // The title is drawn at 12% of the 800-pixel screen height, y = 96.
            Assert.Contains(host.Session.Render.Draws, d => d.y == 800 * 0.12f);
            // By 1.8 s after entering, the 1-second entrance sound has ended and the ambience has
            // started looping.
            Assert.Contains("[sound] start terratagsounds:sounds/ambience/wind.ogg (loop)", host.Run("wait 1000"));

            // World (200, 30) lies inside Yard, so moving there leaves Home and enters Yard.
            string switching = host.Run("goto 200 30", "wait 300");
            Assert.Contains("[sound] fade-out terratagsounds:sounds/ambience/wind.ogg", switching);
            Assert.Contains("[sound] start terratagsounds:sounds/entrance/door.ogg", switching);
            host.Session.CaptureFrame();
            // Yard was saved with its title off, so nothing is drawn at y = 96.
            Assert.DoesNotContain(host.Session.Render.Draws, d => d.y == 800 * 0.12f);

            // Leaving every tag fades out the sound still playing.
            Assert.Contains("[sound] fade-out terratagsounds:sounds/entrance/door.ogg", host.Run("goto 500 500", "wait 300"));
        }

        [Fact]
        public void Job10_ExternalOverrideSilencesTheSoundsUntilTheLeaseIsDisposed()
        {
            using var host = HostWithTwoSoundedAreas();
            host.Run("goto 0 30", "wait 300");

            // Taking the lease fades the playing sound at once over the given time, without
            // needing a game tick.
            var lease = TerraTagSoundInterop.AcquireExternalOverride(1f);
            Assert.Contains("[sound] fade-out terratagsounds:sounds/entrance/door.ogg over 1s", host.NewOutput());
            // While the lease is held, even leaving and re-entering Home starts no sound.
            Assert.DoesNotContain("[sound] start", host.Run("goto 500 500", "wait 300", "goto 0 30", "wait 3000"));

            lease.Dispose();
            // The player is still inside Home, so disposing the lease lets the entrance sound
            // start again on the next tick.
            Assert.Contains("[sound] start terratagsounds:sounds/entrance/door.ogg", host.Run("wait 100"));
        }

        [Fact]
        public void Job11_PrivilegeInteropAnswersForServerAndClientPlayer()
        {
            using var host = new GameHost();
            // The set command adds to the list, which keeps root, so the interop returns builder
            // and root together.
            host.Run("/terratag set global privilege builder");

            Assert.Equal(new[] { "builder", "root" }, TerraTagPrivilegeInterop.GetAllowedGlobalEditPrivileges());
            // Giving the player builder makes them a member of the list, which both the server and
            // client checks must see.
            host.Run("privileges chat builder");
            Assert.True(TerraTagPrivilegeInterop.ServerPlayerCanEditGlobalTags(host.Session.LocalServerPlayer));
            Assert.True(TerraTagPrivilegeInterop.ClientPlayerCanEditGlobalTags(host.Session.ClientApi));
            // With only chat left, the player holds no listed privilege.
            host.Run("privileges chat");
            Assert.False(TerraTagPrivilegeInterop.ServerPlayerCanEditGlobalTags(host.Session.LocalServerPlayer));
            Assert.False(TerraTagPrivilegeInterop.ClientPlayerCanEditGlobalTags(host.Session.ClientApi));
        }

        [Fact]
        public void Job12_PrivilegeCommandsChangeTheListKeepItInTheWorldAndResendIt()
        {
            using var host = new GameHost();
            host.Run("join Bob");

            // One command both answers in chat and sends the new list to the other connected
            // player.
            string added = host.Run("/terratag set global privilege builder");
            Assert.Contains("[chat] Added 'builder'. Current list: builder, root", added);
            Assert.Contains("[net] to Bob: map layer terratag,", added);
            Assert.Contains("[chat] Global TerraTag edit privileges: builder, root", host.Run("/terratag list global privilege"));
            string removed = host.Run("/terratag remove global privilege root");
            Assert.Contains("[chat] Removed 'root'. Current list: builder", removed);
            Assert.Contains("[net] to Bob: map layer terratag,", removed);
            // Once root is removed, the local player no longer has a listed privilege, so the
            // global button disappears.
            Assert.Equal("[dialog] opened World Map: Tag Region Local", host.Run("map").Trim());

            // The list survives a restart because it is stored in the world save.
            host.Restart();
            Assert.Contains("[chat] Global TerraTag edit privileges: builder", host.Run("/terratag list global privilege"));
            // Reset brings back the one default entry, root, and the second restart shows that
            // this is saved too.
            Assert.Contains("[chat] Reset to defaults. Current list: root", host.Run("/terratag reset global privilege"));
            host.Restart();
            Assert.Contains("[chat] Global TerraTag edit privileges: root", host.Run("/terratag list global privilege"));
        }

        [Fact]
        public void Job12_ModConfigSeedsAWorldThatHasOnlyTheDefault()
        {
            string folder = GameHost.NewDataFolder();
            // A config file present before the first start seeds the world's list instead of the
            // default.
            GameHost.WriteFile(folder, "ModConfig/TerraTagPrivileges.json", Encoding.UTF8.GetBytes("{\"GlobalEditPrivileges\": [\"admin\", \"root\"]}"));
            using var host = new GameHost(folder);

            Assert.Contains("[chat] Global TerraTag edit privileges: admin, root", host.Run("/terratag list global privilege"));
            // With the config removed, the restart must still show the seeded list, which proves
            // it was copied into the world save.
            File.Delete(Path.Combine(folder, "ModConfig/TerraTagPrivileges.json"));
            host.Restart();
            Assert.Contains("[chat] Global TerraTag edit privileges: admin, root", host.Run("/terratag list global privilege"));
        }

        [Fact]
        public void Job13_LocalAndGlobalTagsAreThereAfterRestart()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);
            // Lasso mode is still active after TagArea, so this click switches it to global and
            // TagArea skips its own button click.
            host.Run("click Tag Region Global");
            host.TagArea("Town", 800, 400, 900, 500);

            host.Restart();

            Assert.False(host.Label("Home").IsGlobal);
            Assert.True(host.Label("Town").IsGlobal);
            host.Run("map");
            // Both outlines are drawn again after the restart, at the top edges of their loops.
            Assert.Equal(OutlineGreen, host.Pixel(650, 400));
            Assert.Equal(OutlineGreen, host.Pixel(850, 400));
        }

        [Fact]
        public void Job14_FullMapZoomStopsAt6AndStepsFinelyDownTo005()
        {
            using var host = new GameHost();
            host.Run("map", "move 640 415");

            // More wheel steps than needed show that zoom stops at 6.
            host.Run("wheel 30");
            Assert.Equal(6f, host.MapElement.ZoomLevel);
            // Twenty-three steps down from 6 land on 0.25, i.e. 0.25 per step above that point.
            host.Run("wheel -23");
            Assert.Equal(0.25f, host.MapElement.ZoomLevel, 0.0001f);
            // Below 0.25 each step is 0.025, so one step gives 0.225.
            host.Run("wheel -1");
            Assert.Equal(0.225f, host.MapElement.ZoomLevel, 0.0001f);
            // Seven 0.025 steps reach 0.05, and the remaining steps are ignored at that floor.
            host.Run("wheel -20");
            Assert.Equal(0.05f, host.MapElement.ZoomLevel, 0.0001f);
            var chunks = host.MapElement.chunkViewBoundsBefore;
            // The chunk range may be no wider than a zoom-0.25 view: 1280 / 0.25 / 32 + 2 = 162
            // columns, and ceil(770 / 0.25 / 32) + 2 = 97 + 2 = 99 rows.
            Assert.InRange(chunks.X2 - chunks.X1 + 1, 1, 1280 / 0.25 / 32 + 2);
            Assert.InRange(chunks.Z2 - chunks.Z1 + 1, 1, Math.Ceiling(770 / 0.25 / 32) + 2);

            // The wheel turned while a lasso drag is in progress must leave the zoom unchanged.
            host.Run("click Tag Region Local", "down 600 400", "move 700 400", "wheel 1");
            Assert.Equal(0.05f, host.MapElement.ZoomLevel, 0.0001f);
        }

        [Fact]
        public void Job15_ChunksAreDrawnAtWholePixelsSnappedOutwards()
        {
            using var host = new GameHost();
            // Zooming around a point one pixel off centre leaves the view origin at a fractional
            // screen position, which the two asserts below confirm.
            host.Run("map", "move 641 416", "wheel 1");
            var view = host.MapElement.CurrentBlockViewBounds;
            float zoom = host.MapElement.ZoomLevel;
            Assert.NotEqual(0, view.X1 * zoom % 1);
            Assert.NotEqual(0, view.Z1 * zoom % 1);

            var chunkDraws = host.CaptureChunkDraws();

            Assert.NotEmpty(chunkDraws);
            Assert.All(chunkDraws, d =>
            {
                // Maps the draw's x back to world space, rounds it to the nearest 32-block chunk
                // edge, and converts that edge to a screen position.
                double left = (Math.Round((d.x / zoom + view.X1) / 32) * 32 - view.X1) * zoom;
                double top = 30 + (Math.Round(((d.y - 30) / zoom + view.Z1) / 32) * 32 - view.Z1) * zoom;
                // Left and top are floored and right and bottom ceiled, e.g. a chunk from 10.4 to
                // 50.4 is drawn from 10 to 51, so neighbours overlap instead of leaving gaps.
                Assert.Equal(Math.Floor(left), d.x);
                Assert.Equal(Math.Floor(top), d.y);
                Assert.Equal(Math.Ceiling(left + 32 * zoom), d.x + d.width);
                Assert.Equal(Math.Ceiling(top + 32 * zoom), d.y + d.height);
            });
        }

        [Fact]
        public void Job16_ChunkTexturesGetSharpParametersWhenDrawnAndAgainAfterEachZoom()
        {
            using var host = new GameHost();
            host.Run("map", "move 640 415", "wheel 1");
            // Picks the chunk whose draw covers the screen centre.
            int textureId = host.CaptureChunkDraws().First(d => d.x <= 640 && 640 < d.x + d.width && d.y <= 415 && 415 < d.y + d.height).textureId;
            AssertSharp(textureId);

            GL.BindTexture(TextureTarget.Texture2D, textureId);
            // Spoils the texture with mipmap filtering and repeat wrapping, so the check after the
            // next zoom shows the mod sets the parameters again.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, GlLinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, GlRepeat);
            host.Run("wheel 1");
            host.CaptureChunkDraws();

            AssertSharp(textureId);
        }

        private static void AssertSharp(int textureId)
        {
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            // Sharp means a single mip level, nearest magnification, linear minification and edge
            // clamping on both axes.
            var expected = new Dictionary<TextureParameterName, int>
            {
                [TextureParameterName.TextureBaseLevel] = 0,
                [TextureParameterName.TextureMaxLevel] = 0,
                [TextureParameterName.TextureMinFilter] = (int)TextureMinFilter.Linear,
                [TextureParameterName.TextureMagFilter] = (int)TextureMagFilter.Nearest,
                [TextureParameterName.TextureWrapS] = (int)TextureWrapMode.ClampToEdge,
                [TextureParameterName.TextureWrapT] = (int)TextureWrapMode.ClampToEdge,
            };
            foreach (var (name, value) in expected)
            {
                // Reads the parameter from the texture bound just above.
                GL.GetTexParameter(TextureTarget.Texture2D, name, out int actual);
                Assert.True(value == actual, $"texture {textureId}: {name} is {actual}, expected {value}");
            }
        }

        /// <summary>
        /// Only methods that still have an owner are listed, so a method whose patches were all
        /// removed does not count.
        /// </summary>
        private static IEnumerable<string> PatchedMethodNames()
            => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Count > 0).Select(m => m.Name);
    }
}
