using HarmonyLib;
using Xunit;

namespace TerraTag.Tests
{
    // One short test a job of jobs.md, driven as the example host drives it. Screen 1280x800: the full map
    // element fills y >= 30 and, at zoom 1, shows world (x, z) at screen (640 + x, 415 + z).
    public class JobTests
    {
        private const uint OutlineGreen = 0xFF33E659;

        [Fact]
        public void Job01_ModLoadsOnBothSidesAndQuitRemovesEverything()
        {
            string folder = GameHost.NewDataFolder();
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/entrance/door.ogg", GameHost.TinyOgg(1.0));
            using var host = new GameHost(folder);

            string started = host.NewOutput();
            Assert.Contains("[game] server started: WorldMapManager, TerraTagModSystem", started);
            Assert.Contains("[game] client started: WorldMapManager, TerraTagModSystem", started);
            Assert.Single(host.Session.ServerMapManager.MapLayers.OfType<TerraTagMapLayer>());
            Assert.Single(host.Session.ClientMapManager.MapLayers.OfType<TerraTagMapLayer>());
            Assert.Contains(PatchedMethodNames(), name => name == "OnMapLayerDataReceivedServer");
            Assert.Contains(PatchedMethodNames(), name => name == "OnGuiOpened");
            Assert.Contains("Global TerraTag edit privileges: root", host.Run("/terratag list global privilege"));
            var library = host.Session.ClientApi.ModLoader.GetModSystem<TerraTagModSystem>().SoundLibrary;
            Assert.Equal("terratagsounds:sounds/entrance/door.ogg", Assert.Single(library.AllEntranceSounds).ToString());

            host.Run("quit");

            Assert.Empty(PatchedMethodNames());
        }

        private static IEnumerable<string> PatchedMethodNames()
            => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Count > 0).Select(m => m.Name);

        [Fact]
        public void Job02_MapGetsTagButtonsThatToggleLassoMode()
        {
            using var host = new GameHost();

            Assert.DoesNotContain("Tag Region", host.Run("minimap"));
            Assert.Contains("[dialog] opened World Map: Tag Region Local | Tag Region Global", host.Run("map"));

            Assert.Contains("[hover] [TerraTag] Lasso: ready", host.Run("click Tag Region Local", "move 640 415"));
            Assert.True(TerraTagLassoState.Active);
            Assert.False(TerraTagLassoState.GlobalMode);
            host.Run("click Tag Region Local");
            Assert.False(TerraTagLassoState.Active);
            host.Run("click Tag Region Global");
            Assert.True(TerraTagLassoState.Active && TerraTagLassoState.GlobalMode);
            host.Run("click Tag Region Global");
            Assert.False(TerraTagLassoState.Active);

            host.Run("click Tag Region Local", "down 600 400", "move 700 400");
            Assert.NotEmpty(TerraTagMapLayer.ClientInstance.ViewPoints);
            host.Run("close");
            Assert.False(TerraTagLassoState.Active);
            Assert.Empty(TerraTagMapLayer.ClientInstance.ViewPoints);
        }

        [Fact]
        public void Job03_LoopNamedAndSavedShowsAsLocalTagOnTheMap()
        {
            using var host = new GameHost();
            host.Run("map", "click Tag Region Local");

            Assert.Contains("[dialog] opened TerraTag - Name area", host.Run(GameHost.Loop(600, 400, 700, 500)));
            host.Run("type Home", "color 3", "click Swap Outline", "click Hide Area", "click Outline thickness", "click Name visibility", "click Don't show title");
            host.Run("click 18", "click 24", "click Save");

            var home = host.Label("Home");
            Assert.NotNull(home);
            Assert.False(home.IsGlobal);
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
        }

        [Fact]
        public void Job05_ContextMenuEditRenamesSendsOptionsAndRedrawsOutline()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);

            Assert.Contains("[dialog] opened Home: Edit | Sounds | Delete", host.Run(GameHost.RightClick(650, 450)));
            Assert.Contains("[dialog] opened TerraTag - Edit name: Home", host.Run("click Edit"));
            host.Run("click Swap Outline", "click Hide Area", "click Outline thickness", "click Name visibility", "click Don't show title");
            host.Run("type Manor", "click Save");
            host.Restart();

            var manor = host.Label("Manor");
            Assert.NotNull(manor);
            Assert.True(manor.LineDotted);
            Assert.True(manor.FillEnabled);
            Assert.Equal(TerraTagLabel.NextOutlineThickness(TerraTagLabel.OutlineThicknessMode.Medium), manor.OutlineThickness);
            Assert.Equal(TerraTagLabel.NameVisibilityMode.HideOnMinimapOnly, manor.NameVisibility);
            Assert.False(manor.ShowTitleOnEnter);

            host.Run("map", "click Tag Region Local");
            host.Run(GameHost.RightClick(650, 450));
            host.Run("click Edit");
            Assert.Contains("[dialog] closed TerraTag - Edit name", host.Run("click Redraw"));
            Assert.DoesNotContain("[dialog] opened", host.Run(GameHost.Loop(800, 400, 900, 500)));
            Assert.Equal(160, host.Label("Manor").PolygonWorldPoints.Min(p => p.X));
        }

        [Fact]
        public void Job06_ContextMenuDeleteRemovesTagFromMapAndSave()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);
            Assert.Equal(OutlineGreen, host.Pixel(650, 400));

            host.Run(GameHost.RightClick(650, 450));
            host.Run("click Delete", "save");

            Assert.Empty(host.Labels);
            Assert.NotEqual(OutlineGreen, host.Pixel(650, 400));
            Assert.DoesNotContain("Home", host.SavedText("terratag:labels_v1"));
            host.Restart();
            Assert.Empty(host.Labels);
        }

        [Fact]
        public void Job07_GlobalTagsGoToEveryoneAndOnlyFromListedPlayers()
        {
            using var host = new GameHost();
            host.Run("join Bob");

            string added = host.TagArea("Town", 600, 400, 700, 500, "Tag Region Global");
            Assert.Contains("[net] to Bob: map layer terratag,", added);
            Assert.True(host.Label("Town").IsGlobal);
            host.Run(GameHost.RightClick(650, 450));
            Assert.Contains("[net] to Bob: map layer terratag,", host.Run("click Delete"));
            Assert.Empty(host.Labels);

            // Rights dropped while naming a global tag: the server must not take it.
            host.Run(GameHost.Loop(600, 400, 700, 500));
            host.Run("privileges chat", "type Town", "click Save");
            Assert.Empty(host.Labels);
            host.Run("close");
            Assert.Equal("[dialog] opened World Map: Tag Region Local", host.Run("map").Trim());
        }

        [Fact]
        public void Job08_SoundPickerListsTerraTagSoundsAndSetsThemOnTheTag()
        {
            string folder = GameHost.NewDataFolder();
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/entrance/door.ogg", GameHost.TinyOgg(1.0));
            GameHost.WriteFile(folder, "assets/terratagsounds/sounds/ambience/wind.ogg", GameHost.TinyOgg(2.0));
            GameHost.WriteFile(folder, "assets/othermod/sounds/entrance/bell.ogg", GameHost.TinyOgg(1.0));
            using var host = new GameHost(folder);
            host.TagArea("Home", 600, 400, 700, 500);

            host.Run(GameHost.RightClick(650, 450));
            Assert.Contains("[dialog] opened Home: Entrance [on] | Ambience [off] | None (Selected) | door | Preview | Stop Preview", host.Run("click Sounds"));
            host.Run("click door");
            Assert.Contains("[sound] start terratagsounds:sounds/entrance/door.ogg", host.Run("click Preview"));
            Assert.Contains("[sound] stop terratagsounds:sounds/entrance/door.ogg", host.Run("click Stop Preview"));
            host.Run("click Ambience", "click wind");

            Assert.Equal("terratagsounds:sounds/entrance/door.ogg", host.Label("Home").EntranceSound);
            Assert.Equal("terratagsounds:sounds/ambience/wind.ogg", host.Label("Home").AmbienceSound);
        }
    }
}
