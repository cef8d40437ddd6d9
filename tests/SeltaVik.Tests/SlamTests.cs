/*
 * Runs Slam rounds on a Game built directly in a reset engine. Slam sets up a level-30 hero past
 * the campaign and starts a Slam, and ClearWave finishes one wave. Call uses reflection to reach
 * Game methods whatever their access. EndgameAccount is static and outlives each test, so every
 * check compares inbox and material counts with values read just before. Launching again after
 * EngineHost.Reset, with the same save folder still in the environment, stands in for a new
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SeltaVik.Tests
{
    [Collection("Engine")]
    public class SlamTests
    {
        static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Frame(); }

        /// <summary>
        /// The flags cover both public and non-public instance methods. An unknown name makes
        /// GetMethod return null and the call throw, and an overloaded name throws
        /// AmbiguousMatchException.
        /// </summary>
        static object Call(Game game, string name, params object[] args) =>
            typeof(Game).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(game, args);

        static Game Launch()
        {
            var game = new GameObject("Game").AddComponent<Game>();
            game.automated = true;
            Frames(2);
            return game;
        }

        // A level-30 hero past the campaign, standing in round 1 of a fresh Slam.
        static Game Slam(string save = null)
        {
            // The variable stays set after this call, so later Launch calls in the same test read
            // the same folder.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", save ?? Path.Combine(Path.GetTempPath(), "seltavik-tests-" + Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
            var game = Launch();
            game.NewGame("seltavik");
            Frames(2);
            // Confirms the pending continue prompt so the new game reaches play before the Slam
            // starts.
            game.menus.PendingContinue();
            Frames(3);
            Prefs.campaignComplete = Prefs.fullCampaignCompleted = true;
            game.hero.level = 30;
            game.hero.godMode = true;
            Assert.True((bool)Call(game, "StartSlam"));
            Frames(2);
            return game;
        }

        // Clears the live wave the way play does: every foe down, the uplink held until rerouted.
        static void ClearWave(Game game)
        {
            Call(game, "KillAll");
            // Capped at 400 frames so a wave whose uplink never completes cannot loop forever. A
            // wave without an uplink skips the loop.
            for (int i = 0; i < 400 && game.slam.uplink != null && !game.slam.uplink.completed; i++)
            {
                // The hero is put back on the uplink every frame, since holding it is what
                // reroutes it.
                game.hero.Position = game.slam.uplink.Position;
                Frames(1);
            }
            Frames(2);
        }

        static int Inbox => EndgameAccount.Inbox.Count;

        [Fact]
        public void RoundClearsAndPays()
        {
            var game = Slam();
            // Baselines taken now because the static account may already hold earlier tests' items
            // and materials.
            int materials = EndgameAccount.Materials, items = Inbox;
            for (int wave = 1; wave <= 3; wave++)
            {
                Assert.Equal(wave, game.slam.wave);
                ClearWave(game);
            }
            Assert.False(game.slam.running);
            Assert.Equal(GameMode.Pause, game.mode);
            // Clearing the three waves of round 1 adds exactly one item to the inbox.
            Assert.Equal(items + 1, Inbox);
            Assert.Equal(EndgameEconomy.SlamRoundMaterials(1, "seltavik"), game.slam.securedMaterials);
            Assert.Equal(materials + game.slam.securedMaterials, EndgameAccount.Materials);
            Assert.Equal(1, J.I(EndgameAccount.Data(), "slam_round"));
            Call(game, "ContinueSlamRound");
            Frames(2);
            // After continuing, the run is live again at round 2, wave 1.
            Assert.Equal((2, 1, true), (game.slam.round, game.slam.wave, game.slam.running));
        }

        [Fact]
        public void ExtractionBanksTheBonusOnce()
        {
            var game = Slam();
            for (int wave = 1; wave <= 3; wave++) ClearWave(game);
            int items = Inbox, materials = EndgameAccount.Materials, bonus = game.slam.bonusMaterials;
            game.FinishSlam(true);
            // The second call must bank nothing: the inbox and materials below grow by the bonus
            // only once.
            game.FinishSlam(true);
            Assert.Equal(items + game.slam.bonus.Count, Inbox);
            Assert.Equal(materials + bonus, EndgameAccount.Materials);
            // Finishing removes the saved record of an active run.
            Assert.False(EndgameAccount.Data().ContainsKey("slam_active"));
            Call(game, "LeaveSlam");
            Frames(2);
            game.menus.PendingContinue();
            Frames(2);
            Assert.Null(game.slam);
            Assert.NotNull(game.hero);
        }

        [Fact]
        public void DeathCostsALifeAndTheLastEndsTheRun()
        {
            var game = Slam();
            game.hero.godMode = false;
            // Each death takes a life: the counts run 2, 1 and then 0, and the third death ends
            // the run.
            for (int life = 2; life >= 0; life--)
            {
                game.hero.Die();
                Assert.Equal(life, game.slam.lives);
                Assert.Equal(GameMode.Dead, game.mode);
                // Restarting revives the hero even after the last life, with the run then
                // finished.
                game.RestartEncounter();
                Assert.False(game.hero.dead);
            }
            Assert.True(game.slam.finished);
            Assert.Equal(GameMode.Pause, game.mode);
            Assert.False(EndgameAccount.Data().ContainsKey("slam_active"));
        }

        [Fact]
        public void InterruptedRunIsSettledOnceAtLaunch()
        {
            string save = Path.Combine(Path.GetTempPath(), "seltavik-tests-" + Guid.NewGuid().ToString("N"));
            var game = Slam(save);
            for (int wave = 1; wave <= 3; wave++) ClearWave(game);
            int items = Inbox;
            // The process dies at the decision: the next launch banks the bonus cache.
            EngineHost.Reset();
            // No NewGame here: the launch alone must find and settle the unfinished run left in
            // the save folder.
            game = Launch();
            Assert.Contains("extraction point", game.pendingNotice);
            Assert.Equal(items + 1, Inbox);
            EngineHost.Reset();
            game = Launch();
            // A second launch finds nothing left to settle, so there is no notice and no second
            // item.
            Assert.Equal("", game.pendingNotice);
            Assert.Equal(items + 1, Inbox);
        }
    }
}
