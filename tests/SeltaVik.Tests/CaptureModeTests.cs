/*
 * Starts the player through PlayerRun with one capture flag per test and checks what the run
 * leaves behind. Ends asserts that the log holds a signal. Each test then checks either the exit
 * code or the log's FAIL lines, and either hands the expected shot names to Wrote or lists the
 * files in the output folder itself.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SeltaVik.Tests
{
    // The capture modes run to their end, write every file they name and fail no check but those that
    // need the pixels (or art) of a drawn scene, which the stand-in renderer does not make.
    public class CaptureModeTests
    {
        /// <summary>
        /// Contains is a substring test on the log. If the signal is missing, the failure message
        /// carries the exit code, the log and the output, so the run can be diagnosed from the test
        /// report alone.
        /// </summary>
        static PlayerRun Ends(string signal, params string[] flags)
        {
            var run = PlayerRun.Start(flags);
            Assert.True(run.Log.Contains(signal), "exit " + run.Code + "\n" + run.Log + run.Output);
            return run;
        }

        [Fact]
        public void CaptureWritesItsShots()
        {
            var run = Ends("CAPTURE_PASS", "--capture");
            Assert.Equal(0, run.Code);
            run.Wrote("01_title", "02_hero_select", "03_chapter_card", "04_comic_con_explore", "05_nightfire_combat", "06_loot", "07_inventory",
                "08_gaming_cafe", "09_purge_route", "10_arcade_crown", "11_build_farm", "12_inferno_protocol", "13_pause", "14_mission_district",
                "15_skill_tree", "16_cutscene", "17_archive", "18_bleed_enemies", "19_mission_guide", "20_comic_deserted", "21_miniboss_levelup",
                "22_mobile_inventory", "23_capital_refuge", "24_sam_relay", "25_lookout", "26_capital_restored");
        }

        [Fact]
        public void PolishCaptureWritesItsShots()
        {
            var run = Ends("POLISH_CAPTURE_PASS", "--polish-capture");
            Assert.Equal(0, run.Code);
            // Each size names two shots, for example details_844x390 and details_bottom_844x390,
            // so this loop expects twelve files.
            foreach (var size in new[] { "2560x1250", "1600x1000", "1280x720", "844x390", "640x360", "390x844" })
                run.Wrote("details_" + size, "details_bottom_" + size);
            run.Wrote("lighting_seltavik", "lighting_angela", "lighting_lyra", "player_occluded", "consolidated_feedback", "player_bursts");
        }

        [Fact]
        public void WalkCaptureWritesEveryScenarioAndPassesItsPathChecks()
        {
            // The prefix matches whichever WALK_CAPTURE_ line the run ends with. This test checks
            // no exit code; it judges the run by its FAIL lines instead.
            var run = Ends("WALK_CAPTURE_", "--walk-capture");
            // Blank frames are all the stand-in leaves failing.
            var failed = run.Log.Split('\n').Where(l => l.StartsWith("FAIL: ") && !l.TrimEnd().EndsWith(" walk capture contains a rendered scene")).ToList();
            Assert.True(failed.Count == 0, string.Join("\n", failed));
            Assert.True(File.Exists(Path.Combine(run.Out, "walk_log.txt")));
            foreach (var hero in new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" })
            {
                Assert.Contains("WALK " + hero + " frames", run.Log);
                // Each hero writes into its own subfolder of the output directory; only the bare
                // file names are compared.
                var files = Directory.GetFiles(Path.Combine(run.Out, hero)).Select(Path.GetFileName).ToList();
                foreach (var scenario in new[] { "E_attack_move", "A_eight_dirs", "F_motion_off", "B_start_stop", "C_turn_circle", "D_click_path" })
                    Assert.Contains(files, f => f.StartsWith(scenario + "_"));
                // Comparing two booleans checks both ways: G_transformed_ files must exist for
                // lyra and paladin and must be absent for the other three heroes.
                Assert.Equal(hero == "lyra" || hero == "paladin", files.Exists(f => f.StartsWith("G_transformed_")));
            }
        }
    }
}
