using System.IO;
using Xunit;

namespace SeltaVik.Tests
{
    // The player's self-check modes: each must log its PASS line and exit 0.
    public class CheckModeTests
    {
        [Fact]
        public void SmokeTestPasses() => PlayerRun.Passes("SMOKE_TEST_PASS", "--smoke-test");

        [Fact]
        public void ControllerTestPasses() => PlayerRun.Passes("CONTROLLER_TEST_PASS", "--controller-test");

        [Fact]
        public void SpriteAuditPassesAndWritesSprites()
        {
            var run = PlayerRun.Passes("SPRITE_AUDIT_PASS", "--sprite-audit");
            Assert.True(File.Exists(Path.Combine(run.Out, "sprites.json")));
        }
    }
}
