/*
 * Runs the game in-process: each test builds a fresh Game through Play, steps it with Frames
 * through EngineHost, and then checks its state directly. Private members are reached through
 * reflection, either with Call or by reading a field. Play points the save path at a new temporary
 * folder and resets the engine before creating the Game, so each test's save lands in its own
 * folder. The frame counts after each step give the game time to act on it before the assertions
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// The Engine collection keeps these tests from running in parallel with each other or with
    /// WedgedMoveTests, which also uses the static EngineHost that Play resets.
    /// </summary>
    [Collection("Engine")]
    public class GameTests
    {
        static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Frame(); }

        // A new run on the title screen's path, with the save in a fresh temporary folder.
        static Game Play(string hero = "seltavik")
        {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "seltavik-tests-" + Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
            var game = new GameObject("Game").AddComponent<Game>();
            game.automated = true;
            Prefs.fullCampaignCompleted = false;
            Frames(2);
            game.NewGame(hero);
            Frames(2);
            game.menus.PendingContinue();
            Frames(3);
            return game;
        }

        /// <summary>
        /// Looks up the method by name across public and non-public, instance and static members;
        /// pass null as the target for a static method, as VendorPricesRiseWithRarity does with
        /// Price.
        /// </summary>
        static object Call(object target, string name, params object[] args) =>
            typeof(Game).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        [Fact]
        public void HubsKeepTheCampaignSpot()
        {
            var game = Play();
            // A restarted encounter stands the hero at its checkpoint, where travel is allowed.
            game.RestartEncounter();
            // Before capital_found is set, entering the capital leaves the hero outside the haven.
            game.EnterHaven(false, "capital");
            Assert.False(game.InHaven);

            Prefs.gateway["capital_found"] = true;
            foreach (string site in new[] { "arlington", "capital" })
            {
                game.RestartEncounter();
                // The stage, encounter and hero position recorded here must all survive the round
                // trip through the haven, and the position may drift by less than one unit.
                int stage = game.stage, encounter = game.encounter;
                Vector2 at = game.hero.Position;
                game.EnterHaven(false, site);
                Frames(2);
                Assert.True(game.InHaven);
                Assert.Equal(site, game.HavenSite);
                if (site == "capital")
                {
                    Call(game, "SwitchHaven", "lookout");
                    Frames(2);
                    Assert.Equal("lookout", game.HavenSite);
                    Assert.Contains(game.pickups, p => p != null && p.key == "hub_hero_angela");
                }
                game.LeaveHaven();
                Frames(2);
                Assert.False(game.InHaven);
                Assert.Equal((stage, encounter), (game.stage, game.encounter));
                Assert.True(Vector2.Distance(at, game.hero.Position) < 1f);
            }
        }

        [Fact]
        public void ContractPaysOnce()
        {
            var game = Play();
            Prefs.campaignComplete = Prefs.fullCampaignCompleted = true;
            game.hero.level = 30;
            // The backpack is emptied so that any item found in it at the end counts toward the
            // single reward the last assertion expects.
            game.hero.backpack.Clear();
            var account = EndgameAccount.Data();
            // Baselines are read before the contract starts, so completing it twice must add
            // exactly one contract, one restoration point and one payment of materials.
            int materials = EndgameAccount.Materials, completed = J.I(account, "contracts_completed", 0), restoration = Game.Restoration;
            Assert.True(game.StartContract("tech", 2));
            Frames(2);
            Call(game, "CompleteContract");
            Call(game, "CompleteContract");
            Assert.True(game.deadnet.finished);
            Assert.Equal(completed + 1, J.I(account, "contracts_completed", 0));
            Assert.Equal(restoration + 1, Game.Restoration);
            Assert.Equal(materials + EndgameEconomy.ContractMaterials(2, "seltavik"), EndgameAccount.Materials);
            Assert.Equal(1, game.hero.backpack.Count + EndgameAccount.Inbox.Count);
        }

        // A campaign boss that falls in phase 3 takes its rifts with it, so none holds the way to the exit portal.
        [Fact]
        public void AFallenBossLeavesNoRifts()
        {
            var game = Play();
            // zones is a private field, so it is read through reflection.
            var zones = (List<DamageZone>)typeof(Game).GetField("zones", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
            var boss = game.SpawnEnemy("boss", game.hero.Position + new Vector2(400f, 0f), true);
            // Dropping the boss to a fifth of its health must, two frames later, show a hostile
            // rift zone in the list.
            boss.hp = boss.maxHp * .2f;
            Frames(2);
            Assert.Contains(zones, z => z != null && z.hostile && z.style == "rift");
            // invincible is cleared so the 1e6 hit lands, and the 120 frames give the boss's death
            // time to remove its zones.
            boss.invincible = 0;
            boss.TakeDamage(1e6f, boss.Position);
            Frames(120);
            Assert.DoesNotContain(zones, z => z != null && z.hostile);
        }

        // A field pulse that fells the boss clears the arena and goes on ticking.
        [Fact]
        public void AFieldPulseThatFellsTheBossEndsItsTick()
        {
            var game = Play();
            Vector2 at = game.hero.Position + new Vector2(120f, 0f);
            var boss = game.SpawnEnemy("boss", at, true);
            var minion = game.SpawnEnemy("wolf", at);
            boss.invincible = minion.invincible = 0;
            boss.hp = 1;
            // A pulse of 1e6 at the spawn point must kill both the boss and the wolf, and Tick
            // must still return true.
            Assert.True(SkillField.Create(game, game.hero, at, "gravity", 1e6f, 300f).Tick(.1f));
            Assert.True(boss.dead && minion.dead);
        }

        // A Halo Sweep that connects after Protective Field's stronger ward has run out blocks its own 15%.
        [Fact]
        public void HaloSweepWardsFifteenPercent()
        {
            var game = Play("paladin");
            var hero = game.hero;
            hero.level = 10; hero.tree.sustained = 2;
            // Hit refills health, takes 100 damage from a point 100 units behind the hero, and
            // returns the health lost. If a bare hit costs 40, a warded hit must cost 34.
            float Hit() { hero.hp = hero.maxHp; hero.TakeDamage(100, hero.Position - hero.facing.normalized * 100); return hero.maxHp - hero.hp; }
            Assert.True(hero.Cast(1));
            // The 600 frames let Protective Field's ward run out, so bare is measured with no ward
            // active.
            Frames(600);
            Assert.Equal(0, hero.wardTime);
            float bare = Hit();
            var wolf = game.SpawnEnemy("wolf", hero.Position + new Vector2(60f, 0f));
            // The wolf's large health keeps it alive so the sweep can be seen landing, and the
            // full resource pays for the attack.
            wolf.maxHp = wolf.hp = 100000;
            hero.resource = 100;
            Assert.True(hero.CoreAttack());
            Frames(20);
            Assert.True(hero.wardTime > 0 && wolf.hp < wolf.maxHp);
            // The third argument compares the two values to two decimal places.
            Assert.Equal(bare * .85f, Hit(), 2);
        }

        // Chapter 4's sabotage beat, resumed and started as play starts it, places its nodes and counts them in the objective.
        [Fact]
        public void SabotagePlacesItsNodes()
        {
            var game = Play();
            // Stage index 3 is chapter 4; its beats are composed with SeedFor(3), and the index of
            // the sabotage beat becomes the saved encounter to resume.
            var beats = J.Arr(CampaignGen.Compose(3, game.SeedFor(3)), "beats");
            Prefs.stage = 3;
            Prefs.encounter = beats.FindIndex(b => J.S(J.Obj(b), "role") == "sabotage");
            game.ContinueGame();
            game.menus.PendingContinue();
            Frames(3);
            Assert.Equal("Clear sector 9 / 0 OF 3", game.objective);
            Assert.Equal(3, game.pickups.FindAll(p => p != null && p.kind == "node").Count);
        }

        [Fact]
        public void VendorPricesRiseWithRarity()
        {
            Play();
            int last = 0;
            for (int rarity = 0; rarity <= 6; rarity++)
            {
                // Make receives a rarity of at most 4, and the rarity is then overwritten, so
                // rarities 0 to 6 are all priced.
                var item = ItemCatalog.Make("bow", Mathf.Min(rarity, 4), false, "seltavik", 10, 10);
                item.rarity = rarity;
                int price = (int)Call(null, "Price", item);
                // The price must rise strictly through rarity 5, starting above 0, and rarity 6
                // must cost exactly what rarity 5 does.
                if (rarity <= 5) Assert.True(price > last);
                else Assert.Equal(last, price);
                last = price;
            }
        }
    }
}
