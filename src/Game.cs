/*
 * Holds the director's shared state and contains a scripted controls check plus a relaunch step.
 * ControllerTest runs as a coroutine: it starts a game, adds virtual gamepad, keyboard and mouse
 * devices to the Input System, and drives them one state at a time through PadState or paired
 * QueueStateEvent/Update/Controls.Tick calls. After each state it asserts on Controls, the hero,
 * HUD and menu text, and rumble fields. The player's rumble, scheme and binding preferences are
 * saved first and restored in the finally block. It then logs a pass or fail line and quits with a
 * matching exit code. Relaunch reloads preferences and restores the chosen hero loadout.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// Top-level director. Mirrors the role of game.gd: positions every scene, runs the combat tick,
    /// manages encounters and the boss, presents UI, and persists across launches.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        public static Game I;

        /// <summary>
        /// Starts at Title. ControllerTest reads it after HandleMenuInput to confirm that D-pad
        /// presses leave an open inventory in Inventory mode.
        /// </summary>
        public GameMode mode = GameMode.Title;
        public int stage = 1;
        public World world;
        public Hero hero;
        public Foe boss;
        public Camera cam;
        public Presentation presentation;
        Companion companion;
        public SoundBank sound;
        public Hud hud;
        public Menus menus;
        public WorldLabels labels;
        InventoryScreen inventory;

        Canvas hudCanvas, menuCanvas, labelCanvas;
        Transform levelRoot, actorsRoot, combatRoot;

        public Dictionary<string, object> chapter;
        public int encounter = -1;
        public bool encounterActive;
        public bool bossDefeated;
        int wavesLeft;
        float waveDelay;
        float hazardClock;
        bool missionPending, missionDone;
        float trauma;
        float deathTimer;
        int inputGuard;
        bool saveDirty;
        float saveTimer;

        public Vector2? autoAim;
        public bool automated;
        Cutscene cutscene;
        MobileInventory mobileInventory;
        SkillTreeScreen skillScreen;
        public float zoomOverride;
        /// <summary>
        /// ControllerTest expects this to be positive right after Rumble starts.
        /// </summary>
        float rumbleTime;
        /// <summary>
        /// The pad that the current rumble was sent to. The checks expect it to be the active pad
        /// after Rumble, and null after the duration runs out, after ShowPause, and after focus
        /// loss.
        /// </summary>
        Gamepad rumblePad;
        int activeAttacks, activeShooters;

        /// <summary>Foe under the pointer this frame, or null.</summary>
        public Foe hoveredFoe;
        /// <summary>The spirit currently being struck, and when.</summary>
        public Foe lastStruck;
        public float lastStruckTime;
        static readonly string[] ChapterStories = { "ep1_jungle", "ep2_coast", "ep3_marsh", "ep4_citadel", "ep5_ember", "ep6_foundry" };

        int streak, burst;
        float streakClock, burstClock;

        /// <summary>
        /// Five of these six roles also appear in NodeRoles. Only "hunt" is a mission role that is
        /// not a node role.
        /// </summary>
        static readonly HashSet<string> MissionRoles = new HashSet<string> { "relay", "terminal", "cache", "beacon", "uplink", "hunt" };
        static readonly HashSet<string> NodeRoles = new HashSet<string> { "relay", "terminal", "cache", "beacon", "uplink", "routing", "evidence", "rescue_path", "intercept", "sabotage" };
        int nodesTotal;
        float killXpCredit;
        int chapterSeed;
        Dictionary<string, object> story;
        Vector2 conLastPosition;
        float conTravel;
        float conBeatTime;
        int conSpawns;

        Playtest bot;
        /// <summary>
        /// A fixed step of 1/30 s, about 0.033 s. ControllerTest uses one BotStep as a single hero
        /// tick when it checks what one button press does.
        /// </summary>
        const float BotStep = 1f / 30f;
        /// <summary>
        /// With eight fixed steps per frame, a frame advances 8/30 s, about 0.27 s of simulation.
        /// </summary>
        const int BotStepsPerFrame = 8;

        // One-take gameplay recording.
        float recordSeconds, recordWarmup;
        int recordFrame, startStage, startEncounter;
        bool recording, recordStarted, levelBoosted;
        string videoEncoder, videoPath, outDir;
        System.Diagnostics.Process videoProcess;
        /// <summary>
        /// Closed with a null-conditional call at the end of ControllerTest, so a missing log does
        /// not stop the exit.
        /// </summary>
        StreamWriter log;
        /// <summary>
        /// Read at the end of ControllerTest to choose the pass or fail log line and the process
        /// exit code.
        /// </summary>
        int failures;
        bool captureWide;

        static readonly string[] AuditStates = { "idle", "walk", "attack", "ability", "hurt", "death" };
        static readonly HashSet<string> Speakers = new HashSet<string> { "hero", "narrator", "meridian", "deadcode", "eric", "eli", "mara", "medic", "sam", "seltavik", "angela", "paladin", "lyra", "guardian", "codebreaker", "carnage" };
        const int CommsLimit = 170;
        const int SceneLimit = 240;
        const int PanelLimit = 340;
        StreamWriter walkLog;
        int walkFrame;
        int groundedFrames;
        float maxFootError;
        public DeadnetRun deadnet;
        public const float SurgeTarget = 100f;
        static readonly string[] HazardStyles = { "static", "meltdown", "ground", "failure" };
        int deadnetDepth;
        bool slamTest;
        int slamLastRound;
        bool deadnetEntry;
        bool deadnetStarted;
        float deadnetAfter;
        float deadnetReport;
        public const int ForgeSetCost = 80;
        public const int TransmuteCost = 60;
        public static readonly string[] ContractKinds = { "survivors", "tech", "bleed" };
        public static readonly int[] RestorationMilestones = { 3, 6, 9, 12, 15 };
        public SlamRun slam;
        /// <summary>
        /// The four cells are placed symmetrically around (32, 32), each 10 cells away along one
        /// axis: left, right, below and above.
        /// </summary>
        static readonly Vector2Int[] UplinkCells = { new Vector2Int(22, 32), new Vector2Int(42, 32), new Vector2Int(32, 22), new Vector2Int(32, 42) };
        static readonly string[] SlamRotation = { "commanders", "nodes", "lanes", "hold" };
        public const int TelegraphBudget = 5;
        ComicProp comicControl;
        Text comicTransmission;
        float comicReveal;
        Dictionary<string, object> havenLayout;
        Dictionary<string, object> capitalLayout;
        Dictionary<string, object> lookoutLayout;
        /// <summary>
        /// Six ascending tiers that roughly double each step, for example 340 to 700 to 1400.
        /// </summary>
        static readonly int[] VendorPrices = { 30, 75, 160, 340, 700, 1400 };
        bool lookoutSimulation;
        bool practiceGodMode;
        float practiceTime;
        float practiceDamage;
        float practiceHp;
        float practiceResource;
        int practiceKills;
        int practicePotions;
        Vector2 practiceReturn;
        Dictionary<string, object> practiceLoadout;

        /// <summary>Operator-only controls proof: keyboard schemes, controller mapping, prompts, loot,
        /// and rumble, with the player's preferences restored afterward.</summary>
        IEnumerator ControllerTest()
        {
            // Frame waits separate NewGame, the continue action and the level setup, so each step
            // runs on a later frame than the one before.
            yield return Frames(5);
            NewGame("seltavik");
            yield return Frames(2);
            // Calls the pending continue action directly instead of simulating a menu press.
            // RecalculateEquipment runs after the level is set to 30.
            menus.PendingContinue.Invoke();
            yield return Frames(5);
            KillAll();
            hero.level = 30;
            hero.RecalculateEquipment();

            // These virtual devices exist only for this run. The finally block removes them, and
            // it removes the pad only if it is still added, because the pad is removed on purpose
            // near the end.
            var pad = InputSystem.AddDevice<Gamepad>();
            var keyboard = InputSystem.AddDevice<Keyboard>();
            var mouse = InputSystem.AddDevice<Mouse>();
            // The two arrays are parallel and both have twelve entries: actions[i] is expected to
            // fire from buttons[i]. For example, index 10 pairs Pause with Select.
            var actions = new[] { Act.Attack, Act.Core, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4,
                Act.Ultimate, Act.Interact, Act.Inventory, Act.Potion, Act.Pause, Act.SkillTree };
            var buttons = new[] { GamepadButton.South, GamepadButton.West, GamepadButton.LeftTrigger,
                GamepadButton.RightShoulder, GamepadButton.East, GamepadButton.North,
                GamepadButton.RightTrigger, GamepadButton.LeftShoulder, GamepadButton.Start,
                GamepadButton.DpadUp, GamepadButton.Select, GamepadButton.DpadRight };
            // Saved here and restored twice: once before the controller section, so prompts there
            // use the player's own bindings, and again in finally for exits that skip that point.
            bool savedRumble = Prefs.rumble, savedScheme = Prefs.clickToMove;
            var savedBindings = Prefs.pcBindings;
            try
            {
                // WASD means keyboard+mouse, not keyboard plus click intent.
                Prefs.pcBindings = new Dictionary<string, object>();
                Prefs.clickToMove = false;
                // The Input System applies a queued state only on InputSystem.Update.
                // Controls.Tick must run after that so Controls sees the new state; every input
                // change below follows this order.
                InputSystem.QueueStateEvent(keyboard,
                    new KeyboardState(Key.D)); InputSystem.Update(); Controls.Tick();
                Check((Controls.Move().x > .9f), "WASD scheme enables keyboard movement");

                Prefs.clickToMove = true;
                hero.ClearPointerIntent();
                hero.ClearQueue();
                // Each queued KeyboardState holds only the one key, so it replaces the previous
                // key's state rather than adding to it.
                foreach (var key in new[] { Key.W, Key.A, Key.S, Key.D })
                {
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
                    InputSystem.Update(); Controls.Tick();
                    Check(Controls.Move() == Vector2.zero, "Point-click ignores movement key " + key);
                }
                // After 0.1 s of ticking with keys pressed, the hero must have moved less than 0.1
                // units.
                Vector2 startPosition = hero.Position;
                hero.Tick(.1f);
                Check(Vector2.Distance(hero.Position, startPosition) < .1f,
                    "Point-click keyboard input does not move the hero");

                Prefs.clickToMove = false;
                // The false argument binds the primary slot and true binds the alternate. This
                // matches the menu check later, which expects "Z" as the primary and "UpArrow" as
                // the alternate.
                Check(PcBindings.TrySet(Act.MoveRight, false, "Key:Z", out _), "Movement can be rebound in WASD");
                Check(PcBindings.TrySet(Act.MoveUp, true, "Key:UpArrow", out _), "Movement supports an alternate in WASD");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Z));
                InputSystem.Update(); Controls.Tick();
                Check((Controls.Move().x > .9f), "WASD uses rebound movement");

                Prefs.clickToMove = true;
                // No new Tick runs here. Changing the scheme flag alone must zero the still-held Z
                // key.
                Check(Controls.Move() == Vector2.zero, "Point-click also ignores rebound movement");
                Check(!PcBindings.TrySet(Act.MoveRight, false, "Key:C", out _),
                    "Point-click does not offer keyboard movement bindings");

                // Each non-keyboard source is set, checked, and then cleared before the next one,
                // so only one source drives Move in each check.
                Controls.Touch.move = Vector2.up;
                Check((Controls.Move().y > .9f), "Point-click preference preserves touch movement");
                Controls.Touch.move = Vector2.zero;
                PadState(pad, new GamepadState { leftStick = Vector2.right });
                Check((Controls.Move().x > .9f), "Point-click preference preserves controller movement");
                PadState(pad, new GamepadState());
                Controls.Bot = new BotInput { move = Vector2.left };
                Check((Controls.Move().x < -.9f), "Point-click preference preserves isolated bot movement");
                Controls.Bot = null;
                // An empty keyboard state releases every key before the menus are inspected.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                InputSystem.Update(); Controls.Tick();

                ShowPause(); menus.ShowControls();
                yield return Frames(3);
                // Every Text under the menus is scanned. The mouse-help check needs the exact
                // MovementHelp string, and any "Move up" or "Move right" label counts as a stale
                // keyboard prompt.
                bool mentionsMouse = false, stalePrompt = false;
                foreach (var text in menus.GetComponentsInChildren<Text>())
                {
                    mentionsMouse |= text.text == PcBindings.MovementHelp
                        && text.text.Contains("Keyboard movement is off");
                    stalePrompt |= text.text == "Move up" || text.text == "Move right";
                }
                Check(mentionsMouse && !stalePrompt,
                    "Point-click menu shows mouse movement and active bindings only");
                yield return Shot("controls_point_click", true);

                Prefs.clickToMove = false;
                menus.ShowControls();
                yield return Frames(3);
                bool mentionsWasd = false, showsPrimary = false, showsAlternate = false;
                foreach (var text in menus.GetComponentsInChildren<Text>())
                {
                    mentionsWasd |= text.text == PcBindings.MovementHelp && text.text.Contains("Z");
                    showsPrimary |= text.text == "Z";
                    showsAlternate |= text.text == "UpArrow";
                }
                Check(mentionsWasd && showsPrimary && showsAlternate,
                    "WASD menu shows actual primary and alternate bindings");
                yield return Shot("controls_wasd_rebound", true);

                Prefs.clickToMove = savedScheme;
                Prefs.pcBindings = savedBindings;
                Resume();
                Log("PC_SCHEMES_CHECKED keyboard exclusive, rebound keys, menu primary/alternate, independent touch/controller/bot");

                // The pad returns to a neutral state before each press, so every action sees a
                // fresh press. Triggers are analog, so they are driven as a full axis value
                // instead of through WithButton.
                for (int i = 0; i < actions.Length; i++)
                {
                    PadState(pad, new GamepadState());
                    var state = new GamepadState();
                    if (buttons[i] == GamepadButton.LeftTrigger) state.leftTrigger = 1f;
                    else if (buttons[i] == GamepadButton.RightTrigger) state.rightTrigger = 1f;
                    else state = state.WithButton(buttons[i]);
                    PadState(pad, state);
                    Check(Controls.UsingPad && Controls.ActivePad == pad,
                        actions[i] + " switches prompts to the active pad");
                    Check(Controls.Pressed(actions[i]) && Controls.Held(actions[i]),
                        actions[i] + " Godot button fires");
                    // Checks that exactly one action fires for each button, with no duplicate
                    // mapping.
                    foreach (var other in actions)
                        if (other != actions[i]) Check(!Controls.Pressed(other),
                            actions[i] + " does not fire " + other);
                }
                PadState(pad, new GamepadState()); PadState(pad, new GamepadState { rightStick = Vector2.up });
                Check((Controls.AimStick().y > .9f), "Right stick aim");
                PadState(pad, new GamepadState { leftStick = Vector2.right });
                Check((Controls.Move().x > .9f), "Left stick movement");
                // Pause is mapped to Select in the table above, so this checks that D-pad down
                // also pauses.
                PadState(pad, new GamepadState()); PadState(pad, new GamepadState().WithButton(GamepadButton.DpadDown));
                Check(Controls.Pressed(Act.Pause), "Godot D-pad down pause fallback");
                PadState(pad, new GamepadState());

                hud.Refresh();
                var prompts = hud.root.Find("Bottom");
                // Indexed by slot number: slot 0 is "A" and slot 5 is "RT".
                string[] expectedPrompt = { "A", "LT", "RB", "B", "Y", "RT" };
                float previousX = float.NegativeInfinity;
                // Visiting slots in the order 4, 3, 2, 1, 5, 0 and requiring increasing x fixes
                // the left-to-right layout as Y, B, RB, LT, RT, A, with Core after A. previousX
                // starts at negative infinity, so the first slot always passes.
                foreach (int slot in new[] { 4, 3, 2, 1, 5, 0 })
                {
                    var prompt = (RectTransform)prompts.Find("Slot" + slot);
                    Check(prompt.anchoredPosition.x > previousX, "Godot HUD visual order slot " + slot);
                    Check(prompt.Find("Key").GetComponent<Text>().text == expectedPrompt[slot],
                        "HUD label slot " + slot);
                    previousX = prompt.anchoredPosition.x;
                }
                var core = (RectTransform)prompts.Find("Core");
                Check(core.anchoredPosition.x > previousX && core.Find("Key").GetComponent<Text>().text == "X",
                    "Core last with X prompt");

                // The gear drops 20 units to the right, within pickup reach. One BotStep tick with
                // A held must open it without attacking or spawning projectiles.
                var gear = Drop(hero.Position + new Vector2(20, 0), "equipment", 3);
                yield return Frames(3);
                hero.ClearQueue();
                PadState(pad, new GamepadState().WithButton(GamepadButton.South));
                int projectilesBefore = projectiles.Count;
                hero.Tick(BotStep);
                Check(gear.opened, "A collects nearby gear");
                Check(!hero.Busy && projectiles.Count == projectilesBefore, "Loot press does not attack");
                // A is still held for another 0.1 s. The same press must not turn into an attack.
                hero.Tick(.1f);
                Check(!hero.Busy && projectiles.Count == projectilesBefore,
                    "Holding loot A does not leak into attack");
                // Only a release followed by a new press, with no loot in reach, may attack.
                PadState(pad, new GamepadState());
                hero.Tick(.1f);
                PadState(pad, new GamepadState().WithButton(GamepadButton.South));
                hero.Tick(.1f);
                Check(hero.Busy || projectiles.Count > projectilesBefore,
                    "A attacks after release away from loot");
                PadState(pad, new GamepadState());
                while (hero.Busy || hero.attackTimer > 0f) yield return null;

                // The bag is copied first. Forty added rings fill it, and assigning the copy back
                // later discards them.
                var savedBag = new List<Item>(hero.backpack);
                for (int i = 0; i < 40; i++) hero.AddItem(ItemCatalog.Make("ring", 0, false, hero.kind, 1, -1));
                var blockedLoot = Drop(hero.Position + new Vector2(15, 0), "equipment", 3);
                yield return Frames(3);
                hero.ClearQueue();
                projectilesBefore = projectiles.Count;
                PadState(pad, new GamepadState().WithButton(GamepadButton.South));
                hero.Tick(BotStep);
                // With no room in the bag, the A press must still be used up by the loot without
                // opening it and without attacking.
                Check(!blockedLoot.opened && !hero.Busy && projectiles.Count == projectilesBefore,
                    "Full backpack consumes loot A without attacking");
                PadState(pad, new GamepadState()); hero.Tick(.1f);
                hero.backpack = savedBag;
                // The blocked pickup is removed from the list and destroyed, so it cannot affect
                // the later label checks.
                pickups.Remove(blockedLoot);
                Destroy(blockedLoot.gameObject);

                Prefs.rumble = true;
                StopRumble();
                int before = RumbleCount;
                // Full resource lets West release Core. The loop then waits up to 120 frames for
                // the resource to drop below 100.
                hero.resource = 100f;
                PadState(pad, new GamepadState().WithButton(GamepadButton.West));
                hero.Tick(BotStep);
                for (int i = 0; i < 120 && hero.resource >= 100f; i++) yield return null;
                Check(hero.resource < 100f && RumbleCount > before, "X releases Core with Godot rumble");
                PadState(pad, new GamepadState());
                yield return Frames(16);
                StopRumble();
                before = RumbleCount;
                hero.invincible = 0; hero.godMode = false;
                // The hit is 20% of max HP, coming from 50 units to the right. Invincibility and
                // god mode are cleared first so the damage lands.
                hero.TakeDamage(hero.maxHp * .2f, hero.Position + Vector2.right * 50f);
                Check(RumbleCount > before && rumblePriority == 2, "Damage emits priority-two rumble");
                StopRumble();
                before = RumbleCount;
                Check(hero.UsePotion() && RumbleCount > before, "Potion emits Godot recovery rumble");

                Drop(hero.Position + new Vector2(20, 0), "equipment", 3);
                // A chest 35 units away supplies the service label. On the pad it must begin with
                // "LB /".
                var service = Drop(hero.Position + new Vector2(35, 0), "chest", 0);
                Check(service.Label.StartsWith("LB /"), "Controller service label uses LB");
                PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder));
                hud.Refresh(); labels.Refresh(0f);
                yield return Shot("controller_hud_and_loot", true);
                PadState(pad, new GamepadState());

                // Rumble state is stopped first, so RumbleCount changes are measured from a known
                // baseline.
                Prefs.rumble = true; StopRumble();
                int countBefore = RumbleCount;
                Rumble(.3f, .8f, .4f, 3);
                Check(rumblePad == pad && rumbleTime > 0f && RumbleCount == countBefore + 1,
                    "Rumble routes to active pad");
                // A priority-0 request made while the priority-3 rumble is running must neither
                // raise the count nor replace the priority.
                Rumble(.1f, .1f, .05f, 0);
                Check(RumbleCount == countBefore + 1 && rumblePriority == 3,
                    "Weak attack cannot interrupt strong impact");
                // Advancing 0.5 s must end the strong rumble started just above.
                TickRumble(.5f);
                Check(rumblePad == null, "Rumble duration stops motors");
                Rumble(.3f, .8f, .4f, 3);
                ShowPause();
                Check(rumblePad == null, "Pause stops motors immediately");
                Resume();
                Prefs.rumble = false;
                countBefore = RumbleCount;
                Rumble(1f, 1f, .3f, 0);
                Check(RumbleCount == countBefore, "Rumble preference disables feedback");
                Prefs.rumble = true;

                // A keyboard key makes the keyboard the active input again. The Core prompt must
                // then show the PcBindings label, and the service label must use the Interact
                // binding.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                InputSystem.Update(); Controls.Tick(); hud.Refresh();
                Check(!Controls.UsingPad && core.Find("Key").GetComponent<Text>().text
                    == PcBindings.Label(Act.Core), "Keyboard restores rebound keyboard prompts");
                Check(service.Label.StartsWith(Controls.Label(Act.Interact) + " /"),
                    "Keyboard service label follows binding");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                InputSystem.Update();
                PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder));
                hud.Refresh();
                Check(Controls.UsingPad && core.Find("Key").GetComponent<Text>().text == "X",
                    "LB-only input restores controller prompts");
                // PromptText must strip the keyboard part of a "key / button" objective, so "F /
                // LB" becomes just "LB".
                objective = "Recover caches (F / LB)"; hud.Refresh();
                Check(Controls.PromptText(objective) == "Recover caches (LB)",
                    "Objective removes keyboard prompt on controller");
                PadState(pad, new GamepadState());
                // A right mouse button alone must take input ownership back from the pad and count
                // as holding Core.
                InputSystem.QueueStateEvent(mouse,
                    new MouseState().WithButton(MouseButton.Right));
                InputSystem.Update(); Controls.Tick();
                Check(!Controls.UsingPad && Controls.Held(Act.Core),
                    "Right mouse switches input ownership and Core prompt");
                InputSystem.QueueStateEvent(mouse, new MouseState());
                InputSystem.Update();
                PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder));
                // LB makes the pad active before the inventory opens, so the controller help text
                // is the one expected.
                ShowInventory(); yield return Frames(2);
                bool controllerHelp = false;
                foreach (var text in inventory.GetComponentsInChildren<Text>())
                    if (text.text.StartsWith("D-pad move")) controllerHelp = true;
                Check(controllerHelp, "Inventory controller help");
                PadState(pad, new GamepadState());
                PadState(pad, new GamepadState().WithButton(GamepadButton.DpadRight));
                // inputGuard is cleared before HandleMenuInput is called directly, outside the
                // normal frame loop.
                inputGuard = 0; HandleMenuInput();
                Check(mode == GameMode.Inventory, "Inventory D-pad right stays in inventory");
                PadState(pad, new GamepadState());
                PadState(pad, new GamepadState().WithButton(GamepadButton.DpadDown));
                HandleMenuInput();
                Check(mode == GameMode.Inventory, "Inventory D-pad down stays in inventory");
                PadState(pad, new GamepadState());
                // The keyboard becomes active while the inventory is open. The help text must
                // switch to the keyboard version without reopening the inventory.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                InputSystem.Update(); Controls.Tick();
                yield return Frames(2);
                bool keyboardHelp = false;
                foreach (var text in inventory.GetComponentsInChildren<Text>())
                    if (text.text.StartsWith("Left-click")) keyboardHelp = true;
                Check(keyboardHelp, "Open inventory updates help when input changes");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                InputSystem.Update();
                Resume();

                PadState(pad, new GamepadState());
                PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder));
                Rumble(.3f, .8f, .4f, 3);
                // Focus loss is simulated by calling the Unity focus callback directly.
                OnApplicationFocus(false);
                Check(rumblePad == null, "Focus loss stops motors");
                PadState(pad, new GamepadState());
                PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder));
                // The pad is removed while LB is held. The next Controls.Tick must report the
                // disconnect and clear the active pad.
                InputSystem.RemoveDevice(pad);
                Controls.Tick();
                Check(Controls.PadDisconnected && !Controls.UsingPad && Controls.ActivePad == null,
                    "Disconnect clears active controller");
                Log("CONTROLLER checks: mapping, no duplicate actions, HUD/inventory/objective prompts, A loot/hold/release, aim/move, Core/damage/potion rumble, routing/priority/duration/pause/focus/setting/disconnect");
            }
            finally
            {
                Controls.Bot = null; Controls.Touch.move = Vector2.zero;
                Prefs.clickToMove = savedScheme; Prefs.pcBindings = savedBindings;
                StopRumble();
                Prefs.rumble = savedRumble;
                // pad.added is false once the pad has been removed above, so this guard avoids
                // removing it twice.
                if (pad.added) InputSystem.RemoveDevice(pad);
                InputSystem.RemoveDevice(keyboard);
                InputSystem.RemoveDevice(mouse);
                Controls.Tick();
            }
            Log(failures == 0 ? "CONTROLLER_TEST_PASS" : "CONTROLLER_TEST_FAIL failures=" + failures);
            // The log is closed before the quit. The exit code is 1 when any check failed and 0
            // otherwise.
            log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// `in` passes the state struct by read-only reference. Calling Update and then
        /// Controls.Tick makes the new pad state visible to Controls as soon as this returns.
        /// </summary>
        void PadState(Gamepad pad, in GamepadState state)
        {
            InputSystem.QueueStateEvent(pad, state);
            InputSystem.Update(); Controls.Tick();
        }

        /// <summary>A relaunch never reads the wrong clock over the right memory: clamp first, and
        /// resolve a departure the process was killed inside of from what the clock then says.</summary>
        void Relaunch()
        {
            // Preferences load before anything below reads them.
            Prefs.Load();
            // Any notice from ResolveInterrupted is kept in pendingNotice rather than shown here.
            pendingNotice = EndgameEconomy.ResolveInterrupted();
            // The restore is skipped when there is no hero yet or no loadout is stored under
            // chosen, which leaves the hero unchanged.
            if (hero != null && Prefs.loadouts.ContainsKey(chosen)) hero.Restore(J.Obj(Prefs.loadouts, chosen));
        }
    }
}
