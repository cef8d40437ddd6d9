using System.IO;
using Xunit;

namespace SeltaVik.Tests
{
    // The endgame and hub modes: each logs its PASS line and exits 0; the captures write their shots.
    public class EndgameHubModeTests
    {
        static PlayerRun Passes(string flag, string signal)
        {
            var run = PlayerRun.Start(flag);
            Assert.True(run.Code == 0 && run.Log.Contains(signal), "exit " + run.Code + "\n" + run.Log + run.Output);
            return run;
        }

        static void Wrote(PlayerRun run, params string[] shots)
        {
            foreach (var shot in shots)
                Assert.True(Directory.GetFiles(run.Out, shot + ".*").Length == 1, "no shot " + shot);
        }

        [Fact]
        public void EndgameTestPasses()
        {
            var run = Passes("--endgame-test", "ENDGAME_TEST_PASS");
            Assert.True(File.Exists(Path.Combine(run.Out, "fixtures", "v1_save.json")));
        }

        [Fact]
        public void HubTestPasses() => Passes("--hub-test", "HUB_TEST_PASS");

        [Fact]
        public void EndgameCaptureWritesItsShots() => Wrote(Passes("--endgame-capture", "ENDGAME_CAPTURE_PASS"),
            "eg_01_forge", "eg_02_upgrade_list", "eg_03_upgrade_short", "eg_04_upgrade_preview", "eg_05_reroll", "eg_06_inventory_tiers",
            "eg_07_contracts", "eg_08_deadnet_choice", "eg_09_deadnet_rescue", "eg_09_deadnet_defend", "eg_09_deadnet_escort",
            "eg_09_deadnet_generators", "eg_10_slam_commanders", "eg_10_slam_lanes", "eg_11_slam_decision", "eg_12_contract_tech", "eg_13_restored_camp");

        [Fact]
        public void HubCaptureWritesItsShots() => Wrote(Passes("--hub-capture", "HUB_CAPTURE_PASS"),
            "hub_01_arlington", "hub_02_transit", "23_capital_refuge", "24_sam_relay", "25_lookout", "26_capital_restored");
    }
}
