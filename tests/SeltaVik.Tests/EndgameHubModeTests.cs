/*
 * Each test starts the player through PlayerRun.Passes with one mode flag and its PASS signal,
 * then checks the files left in the run's output folder.
 */
using System.IO;
using Xunit;

namespace SeltaVik.Tests
{
    // The endgame and hub modes: each logs its PASS line and exits 0; the captures write their shots.
    public class EndgameHubModeTests
    {
        [Fact]
        public void EndgameTestPasses()
        {
            var run = PlayerRun.Passes("ENDGAME_TEST_PASS", "--endgame-test");
            // The fixture must be at fixtures/v1_save.json under the run's output folder.
            Assert.True(File.Exists(Path.Combine(run.Out, "fixtures", "v1_save.json")));
        }

        [Fact]
        public void HubTestPasses() => PlayerRun.Passes("HUB_TEST_PASS", "--hub-test");

        [Fact]
        public void EndgameCaptureWritesItsShots() => PlayerRun.Passes("ENDGAME_CAPTURE_PASS", "--endgame-capture").Wrote(
            "eg_01_forge", "eg_02_upgrade_list", "eg_03_upgrade_short", "eg_04_upgrade_preview", "eg_05_reroll", "eg_06_inventory_tiers",
            "eg_07_contracts", "eg_08_deadnet_choice", "eg_09_deadnet_rescue", "eg_09_deadnet_defend", "eg_09_deadnet_escort",
            "eg_09_deadnet_generators", "eg_10_slam_commanders", "eg_10_slam_lanes", "eg_11_slam_decision", "eg_12_contract_tech", "eg_13_restored_camp");

        /// <summary>
        /// The last four names are the same shots that --capture writes as 23 to 26.
        /// </summary>
        [Fact]
        public void HubCaptureWritesItsShots() => PlayerRun.Passes("HUB_CAPTURE_PASS", "--hub-capture").Wrote(
            "hub_01_arlington", "hub_02_transit", "23_capital_refuge", "24_sam_relay", "25_lookout", "26_capital_restored");
    }
}
