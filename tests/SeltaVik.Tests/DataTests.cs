/*
 * Loads the shipped data through the game's static generators and catalogs, in loops over stages,
 * seeds and heroes, and asserts on what comes back. The three story tests instead call private
 * check methods of Game by reflection through RunChecks. RunChecks sets only the log field, reads
 * failures back and returns the logged text when any check failed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>The shipped data under src/Resources, driven through the game's own generators and checks.</summary>
    [Collection("Engine")]
    public class DataTests
    {
        // Runs one of Game's own story check methods on a bare Game and returns its failure lines.
        static string RunChecks(string method)
        {
            // GetUninitializedObject runs no constructor or field initializer, so no engine object
            // is built, and failures starts at the int default of 0.
            var game = (Game)RuntimeHelpers.GetUninitializedObject(typeof(Game));
            var text = new MemoryStream();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // AutoFlush pushes every write into the memory stream, so ToArray later sees the whole
            // log.
            typeof(Game).GetField("log", flags).SetValue(game, new StreamWriter(text) { AutoFlush = true });
            var result = typeof(Game).GetMethod(method, flags).Invoke(game, null);
            // A check written as an iterator does nothing until enumerated, so the steps are
            // drained here and any yielded waits pass at once.
            if (result is IEnumerator steps) while (steps.MoveNext()) { }
            int failures = (int)typeof(Game).GetField("failures", flags).GetValue(game);
            var lines = System.Text.Encoding.UTF8.GetString(text.ToArray());
            // Lines logged by passing checks are dropped, so each story test compares the result
            // with "".
            return failures == 0 ? "" : lines;
        }

        [Fact]
        public void EveryChapterComposesWithItsBossLast()
        {
            // Six stages times seeds 1 to 20 gives 120 composed chapters.
            for (int stage = 0; stage < 6; stage++)
                for (int seed = 1; seed <= 20; seed++)
                {
                    var c = CampaignGen.Compose(stage, seed);
                    var beats = J.Arr(c, "beats");
                    var boss = J.Obj(beats[beats.Count - 1]);
                    Assert.True(J.B(boss, "campaign_boss"), "stage " + stage + " ends on its boss");
                    // Stages 0 and 1 are checked only for the boss flag; the zone checks apply
                    // from stage 2 on.
                    if (stage < 2) continue;
                    // The boss room stays last after the expansion rooms are inserted before it.
                    int rooms = J.Arr(c, "rooms").Count;
                    // For example, 5 rooms put the boss in zone 4, and every beat's zone must lie
                    // in 0 to 4.
                    Assert.Equal(rooms - 1, J.I(boss, "zone"));
                    foreach (var b in beats) Assert.InRange(J.I(J.Obj(b), "zone"), 0, rooms - 1);
                }
        }

        [Fact]
        public void EveryFoeKindInTheDataIsAProfile()
        {
            var kinds = new List<string>();
            for (int stage = 0; stage < 6; stage++)
            {
                var c = CampaignGen.Source(stage);
                kinds.AddRange(J.Strings(J.Get(c, "roster")));
                foreach (var b in J.Arr(c, "beats")) kinds.AddRange(J.Strings(J.Get(J.Obj(b), "enemies")));
            }
            foreach (var row in EndgameData.Rows("biomes")) { kinds.AddRange(J.Strings(J.Get(J.Obj(row), "pool"))); kinds.AddRange(J.Strings(J.Get(J.Obj(row), "bosses"))); }
            foreach (var row in EndgameData.Rows("nemeses")) kinds.Add(J.S(J.Obj(row), "kind"));
            foreach (var pool in J.Arr(J.Obj(J.Obj(Json.LoadAny("narrative/finale")), "summons"), "pools")) kinds.AddRange(J.Strings(pool));
            // An unknown kind silently becomes a wolf in SpawnEnemy.
            foreach (var kind in kinds) Assert.True(kind == "boss" || kind == "warden" || GameData.Profiles.ContainsKey(kind), kind);
        }

        [Fact]
        public void DeadnetLayoutsAreValidAndMixAllObjectives()
        {
            var kinds = new HashSet<string>();
            for (int t = 0; t < 300; t++)
            {
                // The first argument runs 13, 7932, 15851 and so on. The second cycles 1 to 120,
                // so t = 120 starts over at 1.
                var layout = DeadnetGen.Compose(t * 7919 + 13, 1 + t % 120);
                // Validate returns the layout's problems; an empty result means the layout is
                // valid.
                Assert.Empty(DeadnetGen.Validate(layout));
                Assert.Equal("event_room", layout.rooms[layout.objectiveRoom].id);
                kinds.Add(Game.ObjectiveKind(layout.objective));
            }
            // Exactly six distinct objective kinds must turn up across the 300 layouts.
            Assert.Equal(6, kinds.Count);
        }

        [Fact]
        public void PerfectedLootRollsAHeroSetAndAPerk()
        {
            // A fixed seed makes the rolls repeat, and the heroes draw from the one generator in
            // this order.
            var rng = new System.Random(7);
            foreach (var hero in new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" })
            {
                var item = EndgameLoot.Make(hero, 60, rng, "", 5);
                Assert.Contains(EndgameLoot.SetsFor(hero), s => J.S(s, "id") == item.setId);
                Assert.NotEmpty(J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "name"));
            }
        }

        // Ids the code names for a data file: the Deadnet filler rooms, the Comic-Con story events, Lyra's support routes.
        [Fact]
        public void EveryIdTheCodeNamesHasData()
        {
            // Fillers is a private static array, read by reflection; each of its room ids must
            // have module data.
            var fillers = (string[])typeof(DeadnetGen).GetField("Fillers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (var room in fillers) Assert.True(DeadnetGen.Module(room).Count > 0, room);
            foreach (var id in new[] { "rescue", "attendees", "exhibition", "signal", "sam" })
                Assert.True(NarrativeCatalog.Event("comic69_" + id, "seltavik").Count > 0, id);
            Assert.NotEmpty(NarrativeCatalog.Obj("lyra_support"));
        }

        [Fact]
        public void StoryRowsPassTheStoryDataChecks() { Assert.Equal("", RunChecks("StoryDataChecks")); }

        [Fact]
        public void DecisionsBranchTheStory() { Assert.Equal("", RunChecks("StoryBranchChecks")); }

        [Fact]
        public void EveryMemberHasHubTalk() { Assert.Equal("", RunChecks("StoryHubChecks")); }
    }
}
