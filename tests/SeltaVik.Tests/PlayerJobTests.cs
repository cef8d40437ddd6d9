/*
 * Boots the real game the way a player starts it, using engine frames stepped by EngineHost and
 * virtual Input System devices. Boot points the saves at a folder, resets the engine, adds a
 * keyboard and a mouse, runs the assembly's initialize methods and finds the Game they create.
 * Click presses the mouse at the centre of the first menu or HUD button whose text starts with a
 * label, and Press taps a key. Both release on a later frame and then step two more frames, so the
 * UI has reacted before the next step. NewGame and UseService chain these into the player's route
 * into play and onto a haven service.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;

namespace SeltaVik.Tests
{
    // Player jobs no test mode covers, started as the player starts the game and driven by its
    // devices: mouse clicks on the buttons it shows, keys for its hotkeys.
    [Collection("Engine")]
    public class PlayerJobTests
    {
        /// <summary>
        /// Set by Boot; each test works only through this instance after booting.
        /// </summary>
        Game game;
        Mouse mouse;
        Keyboard keyboard;
        /// <summary>
        /// Kept so a test can boot again on the same saves.
        /// </summary>
        string folder;

        static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Frame(); }

        // The start the player makes, on the given save folder (a fresh one when null).
        void Boot(string saves = null)
        {
            // Each fresh GUID-named folder starts without a save; passing the old folder back is
            // how ContinueResumesAfterARestart finds what it saved.
            folder = saves ?? Path.Combine(Path.GetTempPath(), "seltavik-player-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Set before the reset and the initialize methods, so the boot that follows writes its
            // save file into this folder, which SettingsAreSaved reads back.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", folder);
            EngineHost.Reset();
            // Devices are added after the reset and before the game starts, so the game finds them
            // when it initializes.
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse = InputSystem.AddDevice<Mouse>();
            EngineHost.RunInitializeMethods(typeof(Game).Assembly);
            Frames(2);
            game = UnityEngine.Object.FindAnyObjectByType<Game>();
        }

        void Click(string label)
        {
            // Menus are searched before the HUD, and First throws when no button matches. Because
            // matching is by prefix, a short label such as "Ember" takes the first button whose
            // text begins with it.
            var button = game.menus.GetComponentsInChildren<Button>().Concat(game.hud.GetComponentsInChildren<Button>())
                .First(b => b.GetComponentsInChildren<Text>().Any(t => t.text.StartsWith(label)));
            var corners = new Vector3[4];
            ((RectTransform)button.transform).GetWorldCorners(corners);
            // Corners 0 and 2 are the opposite corners of the rect, so their mean is the button's
            // centre.
            var at = (Vector2)(corners[0] + corners[2]) / 2;
            // Button held for one frame, then released at the same spot so the press and release
            // land on the button.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = at, buttons = 1 });
            Frames(1);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = at });
            Frames(2);
        }

        void Press(Key key)
        {
            // The state holds only this key. The empty state sent one frame later releases it, so
            // the game sees a single tap.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            Frames(1);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            Frames(2);
        }

        // Title -> NEW GAME -> hero -> chapter card -> prologue skipped with Escape.
        void NewGame()
        {
            Boot();
            Click("NEW GAME");
            Click("PLAY NIGHTFIRE");
            Click("ENTER");
            // Lets the chapter card give way to the prologue before Escape skips it.
            Frames(30);
            Press(Key.Escape);
            // The opening traverse beat clears at the start point.
            Frames(60);
            Assert.Equal(GameMode.Play, game.mode);
        }

        void UseService(string key)
        {
            // Outside the haven, the player first pauses and travels to the safehouse.
            if (!game.InHaven) { Press(Key.Escape); Click("TRAVEL TO SAFEHOUSE"); Frames(3); }
            // The hero is placed directly on the service's hub pickup, keyed "hub_" plus the
            // service name, and F interacts with it.
            game.hero.Position = game.pickups.First(p => p != null && p.key == "hub_" + key).Position;
            Press(Key.F);
        }

        // NightFire's Core (E) with Rapid Fire, aimed at a wolf, looses a salvo: the wolf takes more than one hit.
        [Fact]
        public void RapidFireLoosesASalvo()
        {
            NewGame();
            game.hero.level = 2; game.hero.resource = 100;
            var wolf = game.SpawnEnemy("wolf", game.hero.Position + new Vector2(160, 0));
            // A huge pool keeps the wolf alive for the whole 90-frame window, so every hit shows
            // as a drop in hp.
            wolf.maxHp = wolf.hp = 100000;
            // The cursor is put on the wolf's screen point in the same frame as E, so the skill
            // aims at it.
            Vector2 at = game.cam.WorldToScreenPoint(wolf.Position);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = at });
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.E));
            Frames(1);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            int hits = 0; float last = wolf.hp;
            // Counts frames in which hp fell. Several hits in one frame count once, so hits > 1
            // means hits landed on at least two separate frames.
            for (int i = 0; i < 90; i++) { Frames(1); if (wolf.hp < last) hits++; last = wolf.hp; }
            Assert.True(hits > 1, "hits " + hits);
        }

        [Fact]
        public void SettingsAreSaved()
        {
            Boot();
            Click("SETTINGS");
            Click("Difficulty: Normal");
            Click("SAVE & BACK");
            Assert.Equal(GameMode.Menu, game.mode);
            // One click moves difficulty from Normal to the stored value 2, read back from the
            // save file in the folder Boot made.
            Assert.Equal(2, J.I(J.Obj(Json.Parse(File.ReadAllText(Path.Combine(folder, "seltavik_save.json")))), "difficulty"));
        }

        [Fact]
        public void VendorBuysAndSells()
        {
            NewGame();
            game.hero.gold = 500;
            UseService("weapons");
            int bag = game.hero.backpack.Count;
            Click("Fine Ember Bow");
            // Buying costs 75: 500 → 425.
            Assert.Equal(500 - 75, game.hero.gold);
            Assert.Equal(bag + 1, game.hero.backpack.Count);
            Click("SELL Fine Ember Bow");
            // Selling back returns 18: 425 → 443. The later refill then costs 25: 443 → 418.
            Assert.Equal(500 - 75 + 18, game.hero.gold);
            Assert.Equal(bag, game.hero.backpack.Count);
            Click("RETURN TO TOWN");
            UseService("supplies");
            // Potions are dropped to 1 so the refill has something to restore.
            game.hero.potions = 1;
            Click("REFILL POTION BELT");
            Assert.Equal(game.hero.maxPotions, game.hero.potions);
            Assert.Equal(500 - 75 + 18 - 25, game.hero.gold);
        }

        [Fact]
        public void StyleAtelierSellsAttire()
        {
            NewGame();
            game.hero.gold = 400;
            UseService("style");
            Click("Ember");
            // 400 gold less the attire's price leaves 100, so the Ember item costs 300.
            Assert.Equal(100, game.hero.gold);
            Assert.Contains(game.menus.GetComponentsInChildren<Text>(), t => t.text.Contains("EQUIPPED"));
        }

        [Fact]
        public void ClinicRestoresLifeAndPotions()
        {
            NewGame();
            UseService("healer");
            // Life and potions are lowered after reaching the clinic, so only the rest can restore
            // them.
            game.hero.hp = 10; game.hero.potions = 0;
            Click("REST AND REFILL");
            Assert.Equal(game.hero.maxHp, game.hero.hp);
            Assert.Equal(game.hero.maxPotions, game.hero.potions);
            Assert.Equal(GameMode.Play, game.mode);
        }

        [Fact]
        public void GearAdviceOpensTheInventoryOnTheUpgrade()
        {
            NewGame();
            game.hero.backpack.Add(ItemCatalog.Make("ring", 4, false, "seltavik", 2, 2));
            // Leaves time for the game to react to the new ring before its GEAR UPGRADE button is
            // clicked.
            Frames(240);
            Click("GEAR UPGRADE");
            Assert.Equal(GameMode.Inventory, game.mode);
            Assert.Contains(game.menus.GetComponentsInChildren<Text>(), t => t.text.Contains("Suggested upgrade"));
        }

        // Sam's relay leads to the Breakline Lookout, whose Intel and Lounge posts open their panels.
        [Fact]
        public void LookoutIntelAndLounge()
        {
            NewGame();
            // Setting the flag directly makes the capital refuge a travel destination without
            // playing there.
            Prefs.gateway["capital_found"] = true;
            UseService("travel");
            Click("TRAVEL TO CAPITAL REFUGE");
            UseService("relay");
            Click("TO THE BREAKLINE LOOKOUT");
            Assert.Equal("lookout", game.HavenSite);
            foreach (string post in new[] { "hub_intel", "hub_lounge" })
                Assert.True(game.world.Reachable(game.hero.Position, game.pickups.First(p => p != null && p.key == post).Position), post);
            UseService("intel");
            Assert.Contains(game.menus.GetComponentsInChildren<Text>(), t => t.text == "BREAKLINE / TACTICAL INTEL");
            Click("BACK");
            UseService("lounge");
            Assert.Contains(game.menus.GetComponentsInChildren<Text>(), t => t.text == "SWEATBOX / BREAK ROOM");
        }

        [Fact]
        public void RecordsAndVault()
        {
            NewGame();
            Prefs.fullCampaignCompleted = true;
            game.hero.level = 30;
            EndgameAccount.Inbox.Clear(); // the account is static: earlier tests in this process may have filled it
            // One banked item, which the "VAULT (1)" label counts.
            EndgameAccount.Bank("test:vault", new[] { ItemCatalog.Make("ring", 4, false, "seltavik", 30, 30) }, 0);
            int bag = game.hero.backpack.Count;
            Press(Key.Escape);
            Click("ENDGAME");
            Click("RECORDS");
            Assert.Contains(game.menus.GetComponentsInChildren<Text>(), t => t.text == "ENDGAME RECORDS");
            Click("BACK");
            Click("VAULT (1)");
            // Claiming moves the item into the backpack and leaves the static inbox empty.
            Assert.Equal(bag + 1, game.hero.backpack.Count);
            Assert.Empty(EndgameAccount.Inbox);
        }

        [Fact]
        public void ContinueResumesAfterARestart()
        {
            NewGame();
            game.hero.gold = 123;
            Frames(60);
            // Encounter and gold are recorded before leaving, so the second boot on the same
            // folder must restore the hero kind, gold and encounter.
            int encounter = game.encounter;
            Press(Key.Escape);
            Click("MAIN MENU");
            // Boots again on the same save folder, standing in for a restart of the game.
            Boot(folder);
            Click("CONTINUE");
            Click("ENTER");
            Assert.Equal(GameMode.Play, game.mode);
            Assert.Equal(("seltavik", 123, encounter), (game.hero.kind, game.hero.gold, game.encounter));
        }

        // A Deadnet run entered at Arlington Haven's gate leaves the safehouse: its pause menu has no safehouse transit.
        [Fact]
        public void DeadnetFromTheHavenLeavesIt()
        {
            NewGame();
            Prefs.fullCampaignCompleted = true;
            game.hero.level = 30;
            UseService("deadnet");
            Click("ENTER THE DEADNET");
            Click("ENTER / STANDARD");
            Assert.True(game.InDeadnet && !game.InHaven);
            Press(Key.Escape);
            Assert.DoesNotContain(game.menus.GetComponentsInChildren<Text>(), t => t.text == "SAFEHOUSE TRANSIT");
        }

        [Fact]
        public void MainMenuFromTheDeadnetLeavesIt()
        {
            NewGame();
            Prefs.fullCampaignCompleted = true;
            game.hero.level = 30;
            // Starts the run directly rather than through the haven gate.
            Assert.True(game.StartDeadnet(1, 7));
            Frames(3);
            Press(Key.Escape);
            Click("MAIN MENU");
            // The saved game resumes outside the Deadnet after leaving it for the main menu.
            Click("CONTINUE");
            Click("ENTER");
            Assert.False(game.InDeadnet);
            Assert.Equal(GameMode.Play, game.mode);
        }
    }
}
