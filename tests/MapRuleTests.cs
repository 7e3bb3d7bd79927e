using Xunit;

namespace TerraTag.Tests
{
    // Rules under job 16 over texture lifetimes: texture ids are given out again once freed (the stand-in restarts them
    // for each world, OpenGL reuses deleted names), and a reused id is a new texture that needs the parameters again.
    public class MapRuleTests
    {
        // KNOWN DEFECT (src/RimworldMapSanity/Source/TerraTag/TerraTagMapMipmapClampPatches.cs): `alreadyApplied` remembers
        // texture ids for the whole process and never forgets a deleted one, so a new texture under a used id keeps the
        // default parameters until the next zoom.
        [Fact]
        [Trait("KnownDefect", "src")]
        public void ChunkTexturesAreSharpInAWorldJoinedAfterAnother()
        {
            using (var first = new GameHost())
            {
                first.Run("map");
                first.CaptureChunkDraws();
            }
            using var second = new GameHost();
            second.Run("map");

            JobTests.AssertSharp(second.CaptureChunkDraws()[0].textureId);
        }
    }
}
