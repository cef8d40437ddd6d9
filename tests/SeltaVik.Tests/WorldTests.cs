/*
 * Builds small hand-made haven maps and generated campaign and Deadnet layouts, then checks how
 * the World handles movement, sight, sweeps, path finding, nearest walkable points and arena
 * sealing. Level gives two linked rooms and one unlinked room, which the first four tests share.
 * The last test boots a full Game to drive a Deadnet courier along two zone anchors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace SeltaVik.Tests
{
    [Collection("Engine")]
    public class WorldTests
    {
        /// <summary>
        /// Coordinates are stored as doubles, matching what Json.Parse yields for numbers.
        /// </summary>
        static List<object> P(float x, float y) => new List<object> { (double)x, (double)y };
        static Dictionary<string, object> Room(float x, float y) => new Dictionary<string, object> { ["name"] = "R", ["at"] = P(x, y), ["size"] = P(7, 7) };

        // Rooms A (10,10) and B (30,10) with solid ground between them, joined by a corridor that
        // bends south through y 25; room C (30,40) has no way in.
        static World Level()
        {
            EngineHost.Reset();
            var world = new GameObject("World").AddComponent<World>();
            // The link joins rooms by index, 0 and 1, and its via points bend the corridor through
            // y 25. Room 2 has no link.
            world.BuildHaven(new Dictionary<string, object>
            {
                ["rooms"] = new List<object> { Room(10, 10), Room(30, 10), Room(30, 40) },
                ["links"] = new List<object> { new Dictionary<string, object> { ["a"] = 0, ["b"] = 1, ["width"] = 3, ["via"] = new List<object> { P(10, 25), P(30, 25) } } }
            });
            return world;
        }

        /// <summary>
        /// World positions of the three rooms' anchors.
        /// </summary>
        static readonly Vector2 A = Iso.World(10, 10), B = Iso.World(30, 10), C = Iso.World(30, 40);

        [Fact]
        public void WallsStopMovementAndSight()
        {
            var world = Level();
            Vector2 moved = world.Move(A, B - A, 20f);
            // Movement stops inside room A: the cell x stays at or below 13, though the hero still
            // covers more than 100 units.
            Assert.True(world.Walkable(moved) && Iso.Cell(moved).x <= 13);
            Assert.True(Vector2.Distance(moved, A) > 100f);
            Assert.False(world.ClearSight(A, B));
            Assert.True(world.ClearSight(A, Iso.World(12, 8)));
            Vector2 swept = world.Sweep(A, B, 0);
            // The sweep toward B halts at the wall and ends on walkable ground over 500 units
            // short.
            Assert.True(world.Walkable(swept) && Vector2.Distance(swept, B) > 500f);
            // With nothing in the way the sweep ends exactly at the target.
            Assert.Equal(Iso.World(12, 8), world.Sweep(A, Iso.World(12, 8)));
        }

        [Fact]
        public void PathsGoRoundWallsAndNeverIntoAClosedRoom()
        {
            var world = Level();
            var path = world.FindPath(A, B, false);
            Assert.Equal(B, path[path.Count - 1]);
            Assert.All(path, p => Assert.True(world.Walkable(p)));
            // Reaching a cell with y 24 or more shows the path takes the southern corridor instead
            // of crossing the solid ground at y 10.
            Assert.Contains(path, p => Iso.Cell(p).y >= 24);
            Assert.True(world.Reachable(A, B));
            // An unreachable target gives an empty path, not null.
            Assert.Empty(world.FindPath(A, C, false));
            Assert.False(world.Reachable(A, C));
            var route = world.FindRoute(A, B);
            // The route has fewer points than the path and still ends exactly at B.
            Assert.True(route.Count < path.Count && route[route.Count - 1] == B);
        }

        [Fact]
        public void NearestWalkableFromInsideAWall()
        {
            var world = Level();
            // Cell (16,10) lies in the solid ground east of room A.
            Assert.False(world.Walkable(Iso.World(16, 10)));
            // Nearest in world units: on the iso diamond, cell (13,8) of room A is closer than (13,10).
            Assert.Equal(Iso.World(13, 8), world.NearestWalkable(Iso.World(16, 10)));
            Assert.Equal(A, world.NearestWalkable(A));
        }

        [Fact]
        public void SealingClosesTheRoomTheHeroStandsIn()
        {
            var world = Level();
            // B is revealed first. Sealing then cuts B off from A while B itself stays walkable,
            // and unsealing restores the link.
            world.Reveal(B);
            world.SealArena(true);
            Assert.False(world.Reachable(A, B));
            Assert.True(world.Walkable(B));
            world.SealArena(false);
            Assert.True(world.Reachable(A, B));
        }

        [Fact]
        public void AChapterRouteBuildsWithEveryZoneReachable()
        {
            // Seeds 1236 and 1239, one per stage.
            foreach (int stage in new[] { 2, 5 })
            {
                EngineHost.Reset();
                var chapter = CampaignGen.Compose(stage, 1234 + stage);
                var world = new GameObject("World").AddComponent<World>();
                world.BuildDistrict(chapter, stage);
                world.DecorateAnnex(chapter);
                var rooms = J.Arr(chapter, "rooms");
                // Every room in the composed chapter becomes one zone.
                Assert.Equal(rooms.Count, world.zones.Count);
                Assert.Equal(CampaignGen.BaseZones(stage), world.annexFirstZone);
                // The start is snapped to walkable ground before reachability is checked.
                Vector2 start = world.NearestWalkable(Iso.World(world.zones[0].at));
                foreach (var zone in world.zones)
                    Assert.True(world.Reachable(start, Iso.World(zone.at)), "stage " + stage + " zone " + zone.name);
            }
        }

        [Fact]
        public void TheCafeAnnexTakesTheMissionZones()
        {
            EngineHost.Reset();
            var chapter = CampaignGen.Compose(1, 77);
            var world = new GameObject("World").AddComponent<World>();
            world.BuildVenue(true, 77);
            int venue = world.zones.Count;
            world.AddAnnex(chapter);
            Assert.Equal(CampaignGen.BaseZones(1), world.annexFirstZone);
            // The annex for chapter 1 with seed 77 adds 16 zones after the venue's own.
            Assert.Equal(venue + 16, world.zones.Count);
            foreach (object raw in J.Arr(chapter, "beats"))
            {
                var beat = J.Obj(raw);
                // Only beats that name a spawn room are checked.
                if (!J.Has(beat, "spawn_room")) continue;
                var zone = world.zones[J.I(beat, "zone")];
                // Each such beat's zone is placed at its spawn room's anchor, and that anchor is
                // walkable.
                Assert.Equal(J.V2(J.Get(J.Obj(beat, "spawn_room"), "at")), zone.at);
                Assert.True(world.Walkable(Iso.World(zone.at)));
            }
        }

        [Fact]
        public void ADeadnetLayoutBuildsWithEveryRoomReachable()
        {
            EngineHost.Reset();
            var layout = DeadnetGen.Make(4242, 5);
            Assert.NotNull(layout);
            var world = new GameObject("World").AddComponent<World>();
            world.BuildDeadnet(layout);
            Vector2 start = Iso.World(layout.rooms[0].center);
            foreach (var room in layout.rooms) Assert.True(world.Reachable(start, Iso.World(room.center)), room.id);
            // The arena entry must also be walkable, beyond the room centres.
            Assert.True(world.Walkable(Iso.World(layout.ArenaEntry)));
        }

        [Fact]
        public void TheCourierOnlyMovesWithTheHeroAndStopsUnderAttack()
        {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "seltavik-tests-" + Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
            // The same boot as SlamTests uses: a fresh save folder, a Game created directly, a new
            // game and its continue prompt.
            var game = new GameObject("Game").AddComponent<Game>();
            game.automated = true;
            for (int i = 0; i < 2; i++) EngineHost.Frame();
            game.NewGame("seltavik");
            for (int i = 0; i < 2; i++) EngineHost.Frame();
            game.menus.PendingContinue();
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            var world = game.world;
            Vector2 from = world.NearestWalkable(Iso.World(world.zones[0].at)), to = world.NearestWalkable(Iso.World(world.zones[1].at));
            var courier = DeadnetCourier.Create(game, world.transform, new List<Vector2> { from, to });
            // With the hero 2000 units away the courier does not advance.
            game.hero.Position = from + new Vector2(0f, 2000f);
            courier.Advance(1f);
            Assert.Equal(0f, courier.Progress);
            game.hero.Position = from;
            courier.Advance(1f);
            Assert.True(courier.Progress > 0f);
            // A wolf spawned 60 units from the courier holds its progress unchanged.
            var foe = game.SpawnEnemy("wolf", courier.Position + new Vector2(60f, 0f), false);
            float held = courier.Progress;
            courier.Advance(1f);
            Assert.Equal(held, courier.Progress);
            // A damage value of 1e9 kills the wolf, so the courier may move again.
            foe.TakeDamage(1e9f, foe.Position, false, "physical");
            // Up to 200 steps, with the hero kept on the courier so it always has company.
            for (int i = 0; i < 200 && !courier.Arrived; i++) { game.hero.Position = courier.Position; courier.Advance(1f); }
            Assert.True(courier.Arrived && courier.Progress == 1f);
            // Arrival puts the courier within 1 unit of the second point, with progress exactly 1.
            Assert.True(Vector2.Distance(courier.Position, to) < 1f);
        }
    }
}
