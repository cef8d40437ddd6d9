using System.IO;
using Xunit;

namespace SeltaVik.Tests
{
    // The player's self-check modes: each must log its PASS line and exit 0.
    public class CheckModeTests
    {
        static PlayerRun Passes(string flag, string signal)
        {
            var run = PlayerRun.Start(flag);
            Assert.True(run.Code == 0 && run.Log.Contains(signal), "exit " + run.Code + "\n" + run.Log + run.Output);
            return run;
        }

        [Fact]
        public void SmokeTestPasses() => Passes("--smoke-test", "SMOKE_TEST_PASS");

        [Fact]
        public void ControllerTestPasses() => Passes("--controller-test", "CONTROLLER_TEST_PASS");

        [Fact]
        public void SpriteAuditPassesAndWritesSprites()
        {
            var run = Passes("--sprite-audit", "SPRITE_AUDIT_PASS");
            Assert.True(File.Exists(Path.Combine(run.Out, "sprites.json")));
        }
    }
}
