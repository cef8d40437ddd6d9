/*
 * Drives a live Game inside the test engine, advancing time only by stepping EngineHost frames and
 * feeding keys as queued keyboard state events. Start gives each test a fresh persistent-data
 * folder, resets the engine and builds a Game for seltavik. Current reads the Game's private
 * cutscene field by reflection. The tests also read and write the static Prefs fields pendingStory
 * and storyLine, which the cutscene keeps in step with its line.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters because EngineHost and
    /// Prefs are static and shared.
    /// </summary>
    [Collection("Engine")]
    public class CutsceneTests
    {
        const string Scene = "nightfire_fate";

        /// <summary>
        /// The tests count 60 frames as one second.
        /// </summary>
        static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Frame(); }

        static Game Start()
        {
            // A new GUID folder on every start keeps one test's saved data from being seen by the
            // next.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "seltavik-tests-" + Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
            var game = new GameObject("Game").AddComponent<Game>();
            game.chosen = "seltavik";
            Frames(2);
            return game;
        }

        static Cutscene Current(Game game) =>
            (Cutscene)typeof(Game).GetField("cutscene", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);

        /// <summary>
        /// The queued state holds exactly the given keys down, so Press(kb) with no keys releases
        /// everything. One frame then lets the input be read.
        /// </summary>
        static void Press(Keyboard kb, params Key[] keys)
        {
            InputSystem.QueueStateEvent(kb, new KeyboardState(keys));
            Frames(1);
        }

        [Fact]
        public void LinesPlayInOrderAndSaveTheirLine()
        {
            var game = Start();
            Prefs.pendingStory = Scene; Prefs.storyLine = 0;
            bool ended = false;
            var scene = Cutscene.Play(game, UI.Canvas("Stage", 0).transform, Scene, 0, () => ended = true);
            Assert.Equal(0, scene.Index);
            // With no input a line holds for at least 5 s, then the next one follows.
            Frames(60 * 4);
            Assert.Equal(0, scene.Index);
            // Steps at most 720 more frames (12 s), one at a time, stopping on the first frame the
            // index moves.
            for (int i = 0; i < 60 * 12 && scene.Index == 0; i++) Frames(1);
            Assert.Equal(1, scene.Index);
            Assert.Equal(1, Prefs.storyLine);
            scene.Jump(2);
            Assert.Equal((2, 2), (scene.Index, Prefs.storyLine));
            // Abort keeps the pending scene and its line, and runs no continuation.
            scene.Abort();
            Frames(1);
            // The local reference is never cleared, so this relies on the engine's == reporting a
            // destroyed object as null.
            Assert.True(scene == null);
            Assert.False(ended);
            Assert.Equal((Scene, 2), (Prefs.pendingStory, Prefs.storyLine));
        }

        [Fact]
        public void ConfirmFinishesTheLineThenAdvancesAndSkipEndsTheStory()
        {
            var game = Start();
            game.automated = true;
            game.NewGame("seltavik");
            Frames(2);
            game.menus.PendingContinue();
            Frames(3);
            game.automated = false;
            var kb = InputSystem.AddDevice<Keyboard>();
            game.ShowStory(Scene, null);
            var scene = Current(game);
            Assert.Equal(GameMode.Story, game.mode);
            Frames(30);
            // The seltavik text of the scene's first line, or "" if the row has none.
            string line = J.S(NarrativeCatalog.Scene(Scene, "seltavik")[0], "text", "");
            // The first press shows the whole line, the second moves on.
            scene.Jump(0);
            // Each Enter is followed by a release, so the next Enter counts as a new press.
            Press(kb, Key.Enter);
            Press(kb);
            Assert.Equal(0, scene.Index);
            // The full line is expected in some Text under the cutscene after the first press.
            Assert.Contains(scene.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == line);
            Press(kb, Key.Enter);
            Press(kb);
            Assert.Equal(1, scene.Index);
            Assert.Equal((Scene, 1), (Prefs.pendingStory, Prefs.storyLine));
            // Unlike Abort, Skip clears the cutscene, returns the game to Play and empties
            // pendingStory.
            scene.Skip();
            Frames(2);
            Assert.Null(Current(game));
            Assert.Equal(GameMode.Play, game.mode);
            Assert.Equal("", Prefs.pendingStory);
        }

        [Fact]
        public void ASceneWithoutLinesForTheHeroDoesNotOpen()
        {
            var game = Start();
            game.chosen = "angela";
            // The continuation argument is left out here; Play returns null because angela has no
            // lines in this scene.
            Assert.Null(Cutscene.Play(game, UI.Canvas("Stage", 0).transform, Scene, 0));
        }
    }
}
