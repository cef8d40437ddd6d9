using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SeltaVik.Tests
{
    // The playtest bot plays each run kind through the game's own input path to its PASS line and exit 0.
    public class PlaytestTests
    {
        [Fact]
        public void CampaignChapterPasses()
        {
            var run = PlayerRun.Passes("PLAYTEST_PASS", "--playtest", "--chapters", "1");
            Assert.Contains("CHAPTER 1 complete", run.Log);
        }

        // The pass line itself requires the final chapter completed within its target.
        [Fact]
        public void FinalChapterKeepsItsPace() => PlayerRun.Passes("FINALE_PACING_PASS", "--playtest", "--start-stage", "5", "--finale-pacing");

        [Fact]
        public void DeadnetRunClears()
        {
            var run = PlayerRun.Passes("DEADNET_PASS", "--playtest", "--deadnet", "--objective", "hunt");
            Assert.Contains("DEADNET cleared: depth 60 objective hunt", run.Log);
        }

        [Fact]
        public void ContractRunClears()
        {
            var run = PlayerRun.Passes("DEADNET_PASS", "--playtest", "--deadnet", "--contract", "bleed");
            Assert.Contains("CONTRACT bleed", run.Log);
        }

        [Fact]
        public void SlamRunEnds() => Assert.Contains("SLAM ended", PlayerRun.Passes("DEADNET_PASS", "--playtest", "--slam").Log);

        // --record with Debian's ffmpeg: one encoder gets every recorded frame but the last, which is still pending
        // when the run ends and is left out.
        [Fact]
        public void RecordedVideoHoldsItsFrames()
        {
            var video = Path.Combine(Directory.CreateTempSubdirectory("seltavik-video").FullName, "run.mp4");
            var run = PlayerRun.Start("--playtest", "--chapters", "1", "--record", "1", "--ffmpeg", "ffmpeg", "--video", video);
            int frames = int.Parse(Regex.Match(run.Log, @"RECORD: (\d+) frames").Groups[1].Value);
            var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 " + video) { RedirectStandardOutput = true });
            Assert.Equal((frames - 1).ToString(), probe.StandardOutput.ReadToEnd().Trim());
        }
    }

    // A hero pushed inside a wall (a mini-boss arena clamps it there) walks back out instead of freezing.
    [Collection("Engine")]
    public class WedgedMoveTests
    {
        [Fact]
        public void AnActorInsideAWallWalksOut()
        {
            EngineHost.Reset();
            var world = new GameObject("World").AddComponent<World>();
            world.BuildHaven(new Dictionary<string, object> { ["rooms"] = new List<object> {
                new Dictionary<string, object> { ["name"] = "R", ["at"] = new List<object> { 10.0, 10.0 }, ["size"] = new List<object> { 7.0, 7.0 } } } });
            Vector2 inWall = Iso.World(14.3f, 10f), inside = Iso.World(10, 10);
            Assert.False(world.Walkable(inWall));
            Assert.True(world.Walkable(world.Move(inWall, (inside - inWall).normalized * 120f, 19f)));
        }
    }
}
