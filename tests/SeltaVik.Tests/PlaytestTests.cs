using System.Collections.Generic;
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
