/*
 * Drives a GameHost with scripted input lines (mouse down, move and up, keys, clicks, typing) and
 * checks three things: the text it reports, the labels it stores and the lasso points left in the
 * client layer. Each test builds its own host and disposes it through using. Most tests first tag
 * a "Home" area and then draw a lasso or path next to it. The overlap theory sends every case
 * through one helper, so each relation is judged the same way: whether the dialog opened, how many
 * labels there are, and whether any lasso points are left over.
 */
using Xunit;

namespace TerraTag.Tests
{
    // The rules under jobs 3, 5 and 7 on the client: overlap, paths, snapping, discarding a selection, the context menu.
    public class LassoRuleTests
    {
        /// <summary>
        /// Expected in the run output when a lasso is accepted and naming begins; if it is absent,
        /// the lasso was dropped.
        /// </summary>
        private const string NamingDialog = "[dialog] opened TerraTag - Name area";

        // Home is the area at screen (600,400)-(700,500), world (-40,-15)-(60,85).
        [Theory]
        [InlineData("crossing", false, "down 650 450", "move 750 450", "move 750 550", "move 650 550", "up 650 550")]
        [InlineData("corner on its wall", false, "down 700 450", "move 800 400", "move 800 500", "up 800 500")]
        [InlineData("part of its wall shared", true, "down 700 420", "move 800 420", "move 800 480", "move 700 480", "up 700 480")]
        [InlineData("contained", true, "down 620 420", "move 680 420", "move 680 480", "move 620 480", "up 620 480")]
        [InlineData("crossing, Ctrl held", true, "key ctrl down", "down 650 450", "move 750 450", "move 750 550", "move 650 550", "up 650 550")]
        public void OverlapRule_AreaAgainstAnExistingArea(string relation, bool kept, params string[] lasso)
        {
            // The lasso lines are replayed as given, so the Ctrl case presses Ctrl before the
            // first point and relies on the helper to release it afterwards.
            AssertLassoNextToHome(relation, kept, lasso);
        }

        /// <summary>
        /// A kept lasso is expected to open the dialog and be saved as a second label named
        /// "Other"; a dropped one leaves Home as the only label.
        /// </summary>
        private static void AssertLassoNextToHome(string relation, bool kept, string[] lasso)
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);

            string shown = host.Run(lasso);
            // These steps run whether or not the dialog opened, so a dropped lasso must ignore the
            // typing and the click; the Ctrl release ends the last case's held key.
            host.Run("type Other", "click Save", "key ctrl up");

            // The failure message names the relation and what went wrong, for example "crossing
            // was kept".
            Assert.True(kept == shown.Contains(NamingDialog), relation + (kept ? " was dropped" : " was kept"));
            Assert.Equal(kept ? 2 : 1, host.Labels.Count);
            // Saving or dropping must both clear the selection from the client layer.
            Assert.Empty(TerraTagMapLayer.ClientInstance.ViewPoints);
        }

        [Fact]
        public void ShiftMakesAPathFromTwoPointsEvenAcrossAnArea()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);

            // Shift goes down after the move and before the release, so the release ends a
            // two-point path from x 550 to x 750 straight through Home, and the path dialog still
            // opens.
            string shown = host.Run("down 550 450", "move 750 450", "key shift down", "up 750 450", "key shift up");
            Assert.Contains("[dialog] opened TerraTag - Name path", shown);
            host.Run("type Road", "click Save");

            Assert.True(host.Label("Road").IsPath);
            // The path keeps just two points, one at the press and one at the release.
            Assert.Equal(2, host.Label("Road").PolygonWorldPoints.Count);
        }

        [Fact]
        public void AnAreaAcrossTheOpenEndOfAPathIsKept()
        {
            using var host = new GameHost();
            // Press at (500,300), drag to (650,500), then release with Shift at (800,300): a V of
            // three points whose open side lies on top between the two arm ends.
            host.Run("map", "click Tag Region Local", "down 500 300", "move 650 500", "key shift down", "up 800 300", "key shift up", "type Road", "click Save");
            Assert.Equal(3, host.Label("Road").PolygonWorldPoints.Count);

            // Across the line that would close the V, touching neither of its arms: the client and the server keep it.
            Assert.Contains(NamingDialog, host.Run(GameHost.Loop(600, 250, 700, 350)));
            host.Run("type Field", "click Save");
            Assert.NotNull(host.Label("Field"));
        }

        [Fact]
        public void CtrlSnapsLassoPointsOntoANearbyOutline()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);

            // Ctrl is held for the whole TagArea so every lasso point of Yard can snap.
            host.Run("key ctrl down");
            host.TagArea("Yard", 710, 420, 800, 480);
            host.Run("key ctrl up");

            // Home maps screen x 600..700 to world -40..60, so world x is screen x minus 640;
            // Yard's left points at screen 710 would be world 70, but snap to Home's wall at 60.
            Assert.Equal(60, host.Label("Yard").PolygonWorldPoints[0].X, 3);
            Assert.Equal(60, host.Label("Yard").PolygonWorldPoints[3].X, 3);
            // The far corner at screen 800 has no outline nearby and stays at 800 − 640 = 160.
            Assert.Equal(800 - 640, host.Label("Yard").PolygonWorldPoints[1].X, 3);
        }

        [Fact]
        public void TooFewPointsCancelAndEmptyNameDiscardTheSelection()
        {
            using var host = new GameHost();
            host.Run("map", "click Tag Region Local");

            // A press at (600,400) and a release at (700,400) give too few points for an area: no
            // dialog opens and no points stay behind.
            Assert.DoesNotContain(NamingDialog, host.Run("down 600 400", "up 700 400"));
            Assert.Empty(TerraTagMapLayer.ClientInstance.ViewPoints);
            // Both ways out of the naming dialog are tried on the same host: Cancel, and Save with
            // no name typed.
            string[][] discards = { new[] { "click Cancel" }, new[] { "click Save" } };
            foreach (string[] discard in discards)
            {
                Assert.Contains(NamingDialog, host.Run(GameHost.Loop(600, 400, 700, 500)));
                host.Run(discard);
                Assert.True(TerraTagMapLayer.ClientInstance.ViewPoints.Count == 0, string.Join(", ", discard) + " left the lasso points");
            }
            // Neither discard leaves a stored label.
            Assert.Empty(host.Labels);
        }

        [Fact]
        public void ContextMenuOpensOnlyOnTagsOfTheCurrentMode()
        {
            using var host = new GameHost();
            host.TagArea("Home", 600, 400, 700, 500);
            // Switches to global mode before tagging Town, so Home is local and Town is global.
            host.Run("click Tag Region Global");
            host.TagArea("Town", 800, 400, 900, 500);

            // In global mode, a right-click on local Home or on empty ground opens nothing; only
            // Town opens its edit dialog.
            Assert.DoesNotContain("[dialog] opened", host.Run(GameHost.RightClick(650, 450)));
            Assert.DoesNotContain("[dialog] opened", host.Run(GameHost.RightClick(300, 300)));
            Assert.Contains("[dialog] opened Town: Edit", host.Run(GameHost.RightClick(850, 450)));
            // A plain click away from Town closes its dialog.
            Assert.Contains("[dialog] closed Town", host.Run("down 300 300", "up 300 300"));
            host.Run("click Tag Region Local");
            // Back in local mode the roles swap: Town opens nothing and Home opens.
            Assert.DoesNotContain("[dialog] opened", host.Run(GameHost.RightClick(850, 450)));
            Assert.Contains("[dialog] opened Home: Edit", host.Run(GameHost.RightClick(650, 450)));
        }
    }
}
