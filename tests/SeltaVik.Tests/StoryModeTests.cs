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
            var run = PlayerRun.Passes("STORY_TEST_PASS", "--story-test", "--story-hero", "paladin", "--story-choice", "darius_keys=hold");
            Assert.Contains("decision:darius_keys=hold", run.Log);
        }

        [Fact]
        public void StoryCaptureWritesItsShots()
        {
            PlayerRun.Passes("STORY_CAPTURE_PASS", "--story-capture").Wrote("st_01_prologue_00", "st_01_prologue_12", "st_02_relay_04",
                "st_03_surrender_04", "st_04_nightfire_fate_02", "st_05_ending_10", "st_06_decision_console", "st_07_comms_sam_route",
                "st_08_lookout_lightstorm", "st_09_lookout_lightstorm_more", "st_10_sam_relay");
        }
    }
}
