using System.IO;
using Xunit;

namespace SeltaVik.Tests
{
    // The story modes: the narrative checks and one hero's campaign walk pass, and the story capture
    // runs to its end and writes every shot it names.
    public class StoryModeTests
    {
        [Fact]
        public void StoryTestPassesForOneHeroWithAForcedChoice()
        {
            var run = PlayerRun.Start("--story-test", "--story-hero", "paladin", "--story-choice", "darius_keys=hold");
            Assert.True(run.Code == 0 && run.Log.Contains("STORY_TEST_PASS"), "exit " + run.Code + "\n" + run.Log + run.Output);
            Assert.Contains("decision:darius_keys=hold", run.Log);
        }

        [Fact]
        public void StoryCaptureWritesItsShots()
        {
            var run = PlayerRun.Start("--story-capture");
            Assert.True(run.Code == 0 && run.Log.Contains("STORY_CAPTURE_PASS"), "exit " + run.Code + "\n" + run.Log + run.Output);
            foreach (var shot in new[] { "st_01_prologue_00", "st_01_prologue_12", "st_02_relay_04", "st_03_surrender_04", "st_04_nightfire_fate_02",
                                         "st_05_ending_10", "st_06_decision_console", "st_07_comms_sam_route", "st_08_lookout_lightstorm",
                                         "st_09_lookout_lightstorm_more", "st_10_sam_relay" })
                Assert.True(File.Exists(Path.Combine(run.Out, shot + ".png")), "no shot " + shot);
        }
    }
}
