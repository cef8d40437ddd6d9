/*
 * Sets up the single Game instance and then drives the session frame by frame. Awake loads and
 * normalizes the save, builds the camera, sound and the three UI canvases, shows the title menu
 * and, when an automation flag is passed, starts the matching test coroutine. The public Show and
 * Start methods move the game between modes by setting `mode`, and Update reads that mode to
 * choose what runs each frame. Update handles controls, rumble, menu input, HUD refresh and
 * delayed saves, and it advances the world only in Play (or animates it while the death timer
 * runs). BuildStage and ClearLevel own the level lists that TickWorld, the hover queries and
 * Enemies() read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Example: Gear(kind, 5, hero) for a set-capable slot returns a piece of the hero's first
        /// set with perk "execution". For any other slot, ItemCatalog.Make is given rarity 4 and
        /// the item's rarity is then written back as 5, with perk "duplicator".
        /// </summary>
        private Item Gear(string kind, int rarity, string heroKind, int level = 30)
        {
            // Rare loot in a set-capable slot becomes a set piece; everything
            // else is a regular item with its rarity forced afterwards.
            if (rarity >= 4 && EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot))
            {
                var sets = EndgameLoot.SetsFor(heroKind);
                // Index 0 is taken without a check, so SetsFor must return at least one set for
                // this hero.
                var item = EndgameLoot.SetPiece(kind, heroKind, J.S(sets[0], "id"), rarity);
                if (rarity >= 5) item.perfectedPerk = "execution";
                return item;
            }
            // Make never sees a rarity above 4; the requested rarity is written back on the next
            // line.
            var legacy = ItemCatalog.Make(kind, Mathf.Min(rarity, 4), false, heroKind, level, 30);
            legacy.rarity = rarity;
            if (rarity >= 5) legacy.perfectedPerk = "duplicator";
            return legacy;
        }

        public InventoryScreen Inventory => inventory;

        /// <summary>
        /// Refreshed from the HUD on each Play frame in Update, before TickWorld reads it to turn
        /// off hover targeting.
        /// </summary>
        public bool PointerOverUI { get; private set; }

        /// <summary>
        /// inputGuard counts frames: EnterPlay sets it to 2 and the end of a cutscene sets it to 3,
        /// and Update lowers it by one per frame.
        /// </summary>
        public bool CombatReady => inputGuard <= 0;

        private void Awake()
        {
            // A second Game destroys its own GameObject and returns before it reads the save or
            // builds anything.
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
            Application.targetFrameRate = 144;
            QualitySettings.vSyncCount = 1;

            string[] args = Environment.GetCommandLineArgs();
            // True if any command-line argument exactly equals any of the given flags.
            bool Has(params string[] flags) => Array.Exists(args, a => Array.IndexOf(flags, a) >= 0);
            string[] automationFlags =
            {
                "--polish-capture", "--capture", "--smoke-test", "--playtest", "--hub-test", "--hub-capture",
                "--endgame-test", "--endgame-capture", "--story-test", "--story-capture", "--walk-capture",
                "--sprite-audit", "--controller-test"
            };
            // The switch happens before Prefs.Load, so automated runs load the file that
            // UseTestFile selects.
            if (Has(automationFlags)) Prefs.UseTestFile();

            Prefs.Load();
            chosen = Prefs.chosenClass;
            // Notices are joined with single spaces and kept until EnterPlay can deliver them over
            // comms once a hero exists.
            pendingNotice = EndgameEconomy.ResolveInterrupted();
            int returned = EndgameAccount.Normalize();
            if (returned > 0)
                pendingNotice += (pendingNotice.Length > 0 ? " " : "") + returned + " Overclock points above the new caps were returned for you to reallocate.";
            if (Prefs.migrationRefund > 0)
                pendingNotice += (pendingNotice.Length > 0 ? " " : "") + "Forge calibration became upgrade tiers; " + Prefs.migrationRefund + " surplus materials were refunded.";
            // Saves once if anything was resolved or refunded, so the normalized values persist
            // even if the player quits at the title.
            if (pendingNotice.Length > 0 || Prefs.migrationRefund > 0) Prefs.Save(false);

            // Orthographic camera at z -100, with clip planes 0.1 to 1000, so 2D content at z 0 is
            // in view.
            var camObject = new GameObject("Camera");
            cam = camObject.AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 435f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.025f, 0.03f, 0.044f);
            cam.transform.position = new Vector3(0f, 0f, -100f);
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 1000f;
            camObject.AddComponent<AudioListener>();
            presentation = Presentation.Create(cam);
            sound = new GameObject("Sound").AddComponent<SoundBank>();
            // Creates an EventSystem with the Input System UI module only when the scene has none.
            if (EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<EventSystem>().gameObject.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();

            // Sort orders 0, 10 and 20 stack world labels under the HUD and the HUD under menus.
            labelCanvas = UI.Canvas("WorldLabels", 0, null);
            labels = WorldLabels.Create(this, labelCanvas);
            hudCanvas = UI.Canvas("HUD", 10, null);
            hud = Hud.Create(this, hudCanvas.transform);
            TouchHud.Create(this);
            menuCanvas = UI.Canvas("Menus", 20, null);
            menus = Menus.Create(this, menuCanvas);
            HeroCursor.Create(this);
            // The title menu is shown before the automation checks, so each test coroutine starts
            // from mode Menu.
            ShowMenu();

            automated = Has(automationFlags);
            // Flags are checked in this order, and each branch returns after starting its
            // coroutine, so only the first match runs; --playtest comes last and does not return.
            if (Has("--polish-capture")) { StartCoroutine(PolishCapture()); return; }
            if (Has("--controller-test")) { StartCoroutine(ControllerTest()); return; }
            if (Has("--sprite-audit")) { StartCoroutine(SpriteAudit()); return; }
            if (Has("--walk-capture")) { StartCoroutine(WalkCapture()); return; }
            if (Has("--story-test")) { StartCoroutine(StoryTest()); return; }
            if (Has("--story-capture")) { StartCoroutine(StoryCapture()); return; }
            if (Has("--endgame-capture")) { StartCoroutine(EndgameCapture()); return; }
            if (Has("--endgame-test")) { StartCoroutine(EndgameTest()); return; }
            if (Has("--hub-test")) { StartCoroutine(HubTest()); return; }
            if (Has("--hub-capture")) { StartCoroutine(HubCapture()); return; }
            if (Has("--polish-capture", "--capture")) { StartCoroutine(Capture()); return; }
            if (Has("--smoke-test")) { StartCoroutine(SmokeTest()); return; }
            if (Has("--playtest")) StartPlaytest(args);
        }

        /// <summary>
        /// The loadout is saved only when a hero exists and the mode is part of a run; from Story,
        /// Dead or StageCard nothing is saved here.
        /// </summary>
        public void ShowMenu()
        {
            StopRumble();
            FinishLookoutPractice(false);
            if (hero != null && (mode == GameMode.Play || mode == GameMode.Pause || mode == GameMode.Inventory || mode == GameMode.Skills))
                SaveLoadout(true);
            CloseInventory();
            mode = GameMode.Menu;
            menus.ShowTitle();
        }

        /// <summary>
        /// The id of the running cutscene, or an empty string when none plays.
        /// </summary>
        public string MusicScene => cutscene != null ? cutscene.SceneId : "";

        /// <summary>
        /// Field scenes play in the world and call `after` at once. Cinematic scenes are marked
        /// seen and then skipped in automated runs or when they have no lines for the chosen hero.
        /// Otherwise the id and line are saved before playback so an interrupted scene can resume.
        /// </summary>
        public void ShowStory(string id, Action after = null)
        {
            if (NarrativeCatalog.FieldScene(id))
            {
                PlayFieldScene(id);
                after?.Invoke();
                return;
            }
            string seenKey = "cinema:" + id;
            storyTrace.Add(seenKey);
            // The seen list gets the key only once, however often the scene plays.
            if (!NarrativeCatalog.Has("seen", seenKey)) NarrativeCatalog.List("seen").Add(seenKey);
            if (automated || NarrativeCatalog.Scene(id, chosen).Count == 0)
            {
                Prefs.pendingStory = "";
                after?.Invoke();
                return;
            }
            GameMode previous = mode;
            mode = GameMode.Story;
            menus.Clear();
            CloseInventory();
            int line = Prefs.pendingStory == id ? Prefs.storyLine : 0;
            Prefs.pendingStory = id;
            Prefs.storyLine = line;
            Prefs.Save(false);
            cutscene = Cutscene.Play(this, menuCanvas.transform, id, line, () =>
            {
                cutscene = null;
                Prefs.pendingStory = "";
                Prefs.storyLine = 0;
                Prefs.Save(false);
                // Three guard frames keep the input that closed the cutscene from also acting in
                // gameplay.
                inputGuard = 3;
                if (after != null)
                {
                    after();
                    return;
                }
                // With no callback, play resumes if the scene began from Play, or if nothing
                // switched the mode away from Story while it ran.
                if (previous == GameMode.Play || mode == GameMode.Story) EnterPlay();
            });
        }

        /// <summary>
        /// Does nothing without a saved run; otherwise resumes the saved stage and encounter and
        /// keeps the loadout.
        /// </summary>
        public void ContinueGame()
        {
            if (!Prefs.hasRun) return;
            StartRun(Prefs.chosenClass, Prefs.stage, Prefs.encounter, true);
        }

        /// <summary>
        /// Clears campaign progress and only this hero's saved loadout; other heroes' loadouts
        /// stay.
        /// </summary>
        public void NewGame(string heroKind)
        {
            Prefs.gateway = new Dictionary<string, object>();
            Prefs.loadouts.Remove(heroKind);
            Prefs.campaignComplete = false;
            Prefs.seeds.Clear();
            Prefs.claimed.Clear();
            Prefs.districtMission = "";
            NarrativeCatalog.NewRun();
            Prefs.pendingStory = "";
            Prefs.storyLine = 0;
            StartRun(heroKind, 0, 0, false);
        }

        /// <summary>
        /// Saving first puts the current gear into Prefs.loadouts, which StartRun reads back with
        /// keepLoadout true.
        /// </summary>
        public void ReplayCampaign()
        {
            SaveLoadout(true);
            StartRun(chosen, 0, 0, true);
        }

        /// <summary>
        /// Progress is saved before the stage card shows, and the world is built only in the card's
        /// callback. The stage is clamped to 0..5 here, but the encounter can only be clamped once
        /// the beats exist.
        /// </summary>
        private void StartRun(string heroKind, int fromStage, int fromEncounter, bool keepLoadout)
        {
            // A Deadnet or Slam left through MAIN MENU ends here, so the new run is the campaign.
            deadnet = null; slam = null;
            chosen = heroKind;
            Prefs.chosenClass = heroKind;
            Prefs.hasRun = true;
            Prefs.stage = stage = Mathf.Clamp(fromStage, 0, 5);
            Prefs.encounter = fromEncounter;
            Prefs.Save(false);
            // Read before the card shows, from the saved loadouts rather than from a live hero.
            var carried = keepLoadout ? J.Obj(J.Get(Prefs.loadouts, heroKind)) : null;
            mode = GameMode.StageCard;
            menus.ShowStageCard(stage, ChapterTitle(stage), () =>
            {
                BuildStage();
                if (carried != null && carried.Count > 0) hero.Restore(carried);
                if (fromEncounter > 0)
                {
                    // Example: fromEncounter 9 with 6 beats gives encounter 5.
                    encounter = Mathf.Clamp(fromEncounter, 0, beats.Count - 1);
                    // The hero is put 100 units left of the objective, moved to the nearest
                    // walkable point.
                    hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100f, 0f));
                    objective = Instruction(encounter);
                    SnapCamera();
                }
                EnterPlay();
                Toast(fromEncounter > 0 ? "JOURNEY RESUMED • " + objective : "CHAPTER " + (stage + 1) + " • " + GameData.StageNames[stage]);
                SaveLoadout(true);
                // A saved run that was in the hub goes straight back to Haven.
                if (keepLoadout && J.B(Prefs.gateway, "hub_active", false)) EnterHaven(true, null);
                // Only a new game from stage 0, encounter 0, outside automation, plays the
                // prologue.
                if (!keepLoadout && fromStage == 0 && fromEncounter == 0 && !automated)
                {
                    Prefs.prologueSeen = true;
                    Prefs.Save(false);
                    ShowStory("prologue", null);
                }
                // A story interrupted in an earlier session replays, unless it is a chapter story
                // or "surrender".
                if (keepLoadout && Prefs.pendingStory.Length > 0 && Array.IndexOf(ChapterStories, Prefs.pendingStory) < 0 && Prefs.pendingStory != "surrender")
                    ShowStory(Prefs.pendingStory, null);
            });
        }

        /// <summary>
        /// The alternate timeline's title wins when active; a stage past the chapter list gives "".
        /// The chapter JSON is loaded on every call.
        /// </summary>
        private string ChapterTitle(int s)
        {
            var chapters = J.Arr(Json.LoadAny("campaign/chapters"));
            if (AlternateTimeline.Active(chosen)) return AlternateTimeline.Title(s);
            if (s >= chapters.Count) return "";
            return J.S(J.Obj(chapters[s]), "title", "");
        }

        /// <summary>
        /// Sets two guard frames, clears queued hero actions, and delivers any pending notice once
        /// over comms.
        /// </summary>
        private void EnterPlay()
        {
            menus.Clear();
            mode = GameMode.Play;
            inputGuard = 2;
            hero?.ClearQueue();
            if (pendingNotice.Length > 0 && hero != null)
            {
                Comms("eli", pendingNotice, 0f);
                pendingNotice = "";
            }
        }

        public void Resume()
        {
            CloseInventory();
            EnterPlay();
        }

        public void ShowPause()
        {
            StopRumble();
            mode = GameMode.Pause;
            menus.ShowPause();
        }

        /// <summary>
        /// One inventory screen exists at a time because CloseInventory runs first; the touch HUD
        /// gets MobileInventory, otherwise InventoryScreen goes under the menus canvas.
        /// </summary>
        public void ShowInventory()
        {
            StopRumble();
            if (hero == null) return;
            FinishLookoutPractice(false);
            menus.Clear();
            CloseInventory();
            mode = GameMode.Inventory;
            if (TouchHud.Instance != null && TouchHud.Instance.Active)
            {
                mobileInventory = MobileInventory.Create(this);
                return;
            }
            inventory = InventoryScreen.Create(this, menuCanvas.transform);
        }

        /// <summary>
        /// Each field is nulled whether or not it held a screen, so the call does nothing when no
        /// screen is open.
        /// </summary>
        private void CloseInventory()
        {
            if (inventory != null) Destroy(inventory.gameObject);
            inventory = null;
            if (mobileInventory != null) Destroy(mobileInventory.gameObject);
            mobileInventory = null;
            if (skillScreen != null) Destroy(skillScreen.gameObject);
            skillScreen = null;
        }

        public void ShowSkills()
        {
            StopRumble();
            if (hero == null) return;
            FinishLookoutPractice(false);
            menus.Clear();
            CloseInventory();
            mode = GameMode.Skills;
            skillScreen = SkillTreeScreen.Create(this, menuCanvas.transform);
        }

        /// <summary>
        /// Destroying levelRoot removes every level object, and the lists are emptied so no
        /// destroyed object stays referenced. enemyFrame -1 makes the next Enemies() call rebuild.
        /// </summary>
        private void ClearLevel()
        {
            FinishLookoutPractice(false);
            if (levelRoot != null) Destroy(levelRoot.gameObject);
            foes.Clear();
            pickups.Clear();
            projectiles.Clear();
            zones.Clear();
            sparks.Clear();
            echoes.Clear();
            enemyCache.Clear();
            enemyCells.Clear();
            enemyFrame = -1;
            Spark.live = 0;
            boss = null;
            hero = null;
            world = null;
        }

        /// <summary>
        /// Order matters: the old level is cleared, then the roots are made, the world is built,
        /// and only then is the hero placed at zone 0 and set up. Dressing and lights use the stage
        /// look, and a companion is created only for "angela".
        /// </summary>
        private void BuildStage()
        {
            InHaven = false;
            ClearLevel();
            levelRoot = new GameObject("Level").transform;
            actorsRoot = new GameObject("Actors").transform;
            actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform;
            combatRoot.SetParent(levelRoot, false);
            BuildCampaignWorld();
            var heroObject = new GameObject("Hero");
            heroObject.transform.SetParent(actorsRoot, false);
            hero = heroObject.AddComponent<Hero>();
            hero.Position = world.NearestWalkable(Iso.World(world.zones[0].at));
            hero.Setup(this, chosen);
            StageLook look = StageLook.For(stage);
            presentation.look = look;
            Atmosphere.Create(levelRoot, hero.transform, look);
            world.Dress(stage, chapterSeed, look);
            world.AddLights(look);
            companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
            encounter = 0;
            encounterActive = false;
            bossDefeated = false;
            wavesLeft = 0;
            missionPending = missionDone = false;
            role = "";
            objective = Instruction(0);
            // Chest zones by stage: 0 uses 2, 3, 6; 1 uses 5, 6, 11; later stages use 1, 2, 3.
            // Indices past the world's zone count are skipped.
            int[] chestZones = stage == 0 ? new[] { 2, 3, 6 } : stage == 1 ? new[] { 5, 6, 11 } : new[] { 1, 2, 3 };
            foreach (int zone in chestZones)
            {
                if (zone < world.zones.Count)
                    Drop(Iso.World(world.zones[zone].at) + new Vector2(100f, -25f), "chest", 0, null, null);
            }
            // From stage 1 on, a health pickup is placed beside the starting point.
            if (stage > 0) Drop(hero.Position + new Vector2(80f, -15f), "health", 0, null, null);
            SetupCampaignExtras();
            hud.ClearComms();
            StoryStageReady();
            SnapCamera();
        }

        /// <summary>
        /// Past the last beat the text points to the portal. Otherwise the beat's zone is clamped
        /// into range, and the beat's own instruction is used if set, else "Reach " plus the zone
        /// name.
        /// </summary>
        private string Instruction(int index)
        {
            if (index >= beats.Count)
                return stage != 0 ? "The next descent awaits. Enter the portal." : "Go to Sweatbox Gaming Cafe. Enter the portal.";
            var beat = J.Obj(beats[index]);
            int zone = Mathf.Clamp(J.I(beat, "zone", 0), 0, world.zones.Count - 1);
            string fallback = "Reach " + Capitalize(world.zones[zone].name);
            return J.S(beat, "instruction", fallback);
        }

        private static string Capitalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Keeps the first character and lowercases the rest: "NORTH YARD" becomes "North
            // yard".
            return s.Substring(0, 1) + s.Substring(1).ToLowerInvariant();
        }

        private static string TitleCase(string s)
        {
            // Lowercased first because .NET's ToTitleCase leaves all-uppercase words unchanged.
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        }

        private void Update()
        {
            Controls.Tick();
            // Losing the pad pauses a running game and stops rumble.
            if (Controls.PadDisconnected)
            {
                StopRumble();
                if (mode == GameMode.Play) ShowPause();
                Toast("Controller disconnected • reconnect or use keyboard / touch");
            }
            // In bot playtests the bot runs the frame at its fixed step, input guarding is off,
            // and HUD and labels refresh only while recording.
            if (bot != null)
            {
                inputGuard = 0;
                PlaytestFrame();
                if (recording)
                {
                    labels.Refresh(BotStep);
                    hud.Refresh();
                    RecordFrame();
                }
                return;
            }
            // When captureFramerate is set, each frame advances a fixed 1/rate: 60 gives about
            // 0.0167 seconds.
            float dt = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : Time.unscaledDeltaTime;
            TickRumble(dt);
            if (inputGuard > 0) inputGuard--;
            HandleMenuInput();
            labels.Refresh(Mathf.Min(dt, 0.05f));
            hud.Refresh();
            // Saves are delayed: saveTimer counts down while saveDirty is set, and the save
            // happens when it reaches zero.
            if (saveDirty)
            {
                saveTimer -= dt;
                if (saveTimer <= 0f) SaveLoadout(true);
            }
            // After death the world animates without simulation until the timer ends, then the
            // death menu opens.
            if (mode == GameMode.Dead && deathTimer > 0f)
            {
                deathTimer -= dt;
                TickWorld(Mathf.Min(dt, BotStep), false);
                if (deathTimer <= 0f) menus.ShowDeath();
                return;
            }
            if (mode != GameMode.Play || hero == null) return;
            // Capping the step at BotStep keeps a slow frame from moving the world in one large
            // jump.
            float step = Mathf.Min(dt, BotStep);
            PointerOverUI = hud.PointerOverHudControl();
            TickWorld(step, true);
            Encounters(step);
        }

        /// <summary>
        /// The controls page and the skill screen's own pad input come first, then the guard
        /// frames, then the inventory, skill and pause toggles, and finally the pad's east button
        /// backs out of inventory or skills.
        /// </summary>
        private void HandleMenuInput()
        {
            if (menus != null && menus.PollControlsPage()) return;
            if (mode == GameMode.Skills && skillScreen != null && skillScreen.HandleControllerInput()) return;
            if (inputGuard > 0) return;
            if (Controls.Pressed(Act.Inventory))
            {
                if (mode == GameMode.Inventory)
                {
                    Resume();
                    return;
                }
                if (mode == GameMode.Play || mode == GameMode.Pause || mode == GameMode.Skills) ShowInventory();
                return;
            }
            // While the inventory is open, the skill key counts only if
            // PcBindings.Check(Act.SkillTree, true) also passes.
            if (Controls.Pressed(Act.SkillTree) && (mode != GameMode.Inventory || PcBindings.Check(Act.SkillTree, true)))
            {
                if (mode == GameMode.Skills)
                {
                    Resume();
                    return;
                }
                if (mode == GameMode.Play || mode == GameMode.Pause || mode == GameMode.Inventory) ShowSkills();
                return;
            }
            // In inventory, pause needs the PC binding check or the pad's select button; from
            // Select or Settings it returns to the title.
            if (Controls.Pressed(Act.Pause) && (mode != GameMode.Inventory || PcBindings.Check(Act.Pause, true) ||
                Gamepad.current != null && Gamepad.current.selectButton.wasPressedThisFrame))
            {
                if (mode == GameMode.Play)
                {
                    ShowPause();
                    return;
                }
                if (mode == GameMode.Pause || mode == GameMode.Inventory || mode == GameMode.Skills)
                {
                    Resume();
                    return;
                }
                if (mode == GameMode.Select || mode == GameMode.Settings) ShowMenu();
                return;
            }
            if ((mode == GameMode.Inventory || mode == GameMode.Skills) &&
                Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame)
                Resume();
        }

        /// <summary>
        /// With simulate false, as on the death screen, actors only animate. Hover targeting is off
        /// for pad, bot or pointer over the HUD.
        /// </summary>
        private void TickWorld(float dt, bool simulate)
        {
            hoveredFoe = Controls.UsingPad || Controls.Bot != null || PointerOverUI ? null : HoverEnemy();
            if (simulate) hero.Tick(dt);
            else hero.UpdateAnimation(dt);
            if (simulate && companion != null) companion.Tick(dt);
            BeginTactics();
            // Backwards so RemoveAt is safe; the bounds check covers a tick that removes several
            // foes at once.
            for (int i = foes.Count - 1; i >= 0; i--)
            {
                if (i >= foes.Count) continue;
                Foe foe = foes[i];
                if (foe == null) foes.RemoveAt(i);
                else if (foe.dead)
                {
                    // Dead foes stay in the list until their corpse tick ends.
                    if (!foe.TickCorpse(dt)) foes.RemoveAt(i);
                }
                else if (simulate) foe.Tick(dt);
                else foe.UpdateAnimation(0f);
            }
            if (simulate)
            {
                // Projectiles are iterated forwards and never removed here; inactive ones are
                // skipped.
                for (int i = 0; i < projectiles.Count; i++)
                    if (projectiles[i].active) projectiles[i].Tick(dt);
                for (int i = zones.Count - 1; i >= 0; i--)
                    if (zones[i] == null || !zones[i].Tick(dt)) zones.RemoveAt(i);
            }
            // Sparks and echoes tick even without simulation, so effects finish on the death
            // screen.
            for (int i = sparks.Count - 1; i >= 0; i--)
                if (sparks[i] == null || !sparks[i].Tick(dt)) sparks.RemoveAt(i);
            for (int i = echoes.Count - 1; i >= 0; i--)
                if (echoes[i] == null || !echoes[i].Tick(dt)) echoes.RemoveAt(i);
            for (int i = pickups.Count - 1; i >= 0; i--)
            {
                Pickup pickup = pickups[i];
                if (pickup == null) pickups.RemoveAt(i);
                else if (simulate && !pickup.Tick(dt)) pickups.RemoveAt(i);
            }
            if (simulate)
            {
                TickStreak(dt);
                TickStory();
                TickLookoutPractice(dt);
            }
            if (simulate)
            {
                for (int i = hazards.Count - 1; i >= 0; i--)
                {
                    if (i >= hazards.Count) continue;
                    if (hazards[i] == null || !hazards[i].Tick(dt)) hazards.RemoveAt(i);
                }
            }
            UpdateCamera(dt);
            world.Reveal(hero.Position);
            world.UpdateFades(hero.Position, dt);
        }

        /// <summary>
        /// Example at 1920x1080 (aspect 0.5625): stages 0–1 give 0.5 × min(870, 843.75) = 421.9;
        /// later stages give 0.5 × min(780, 759.4) = 379.7.
        /// </summary>
        private void UpdateCamera(float dt)
        {
            if (captureWide) return;
            float aspect = (float)Screen.height / Mathf.Max(1, Screen.width);
            bool wide = stage < 2;
            cam.orthographicSize = zoomOverride > 0f ? zoomOverride : 0.5f * Mathf.Min(wide ? 870f : 780f, (wide ? 1500f : 1350f) * aspect);
            // Trauma falls by 2.6 per second, so 1 reaches 0 in about 0.38 s. Shake is squared:
            // trauma 0.5 at impactShake 1 gives 0.25, an offset of up to 2.25 units.
            trauma = Mathf.Max(0f, trauma - dt * 2.6f);
            float shake = Prefs.impactShake * trauma * trauma;
            Vector2 offset = shake > 0.002f
                ? new Vector2(Mathf.Sin(Time.time * 71f), Mathf.Cos(Time.time * 59f)) * 9f * shake
                : Vector2.zero;
            Vector2 target = hero.Position + new Vector2(0f, 40f) + offset;
            cam.transform.position = new Vector3(target.x, target.y, -100f);
            UpdateCharacterLighting();
        }

        /// <summary>
        /// The rim colour is the stage highlight tint moved halfway to white with alpha 0.22, and
        /// the lamp position follows the hero 50 units higher.
        /// </summary>
        private void UpdateCharacterLighting()
        {
            Color tint = presentation != null ? presentation.look.highlightTint : new Color(1f, 0.75f, 0.5f);
            Shader.SetGlobalVector("_InfernoKeyDir", new Vector4(-0.45f, 0.55f, 0.7f, 0f));
            Shader.SetGlobalVector("_InfernoRimColor", new Vector4(Mathf.Lerp(tint.r, 1f, 0.5f), Mathf.Lerp(tint.g, 1f, 0.5f), Mathf.Lerp(tint.b, 1f, 0.5f), 0.22f));
            Shader.SetGlobalVector("_InfernoLamp", new Vector4(hero.Position.x, hero.Position.y + 50f, 430f, 0.6f));
            Shader.SetGlobalColor("_InfernoLampColor", new Color(1f, 0.82f, 0.6f));
            Shader.SetGlobalFloat("_InfernoVolume", 1f);
        }

        /// <summary>
        /// Matches UpdateCamera's framing without shake, for placing the view right after a build
        /// or a move.
        /// </summary>
        private void SnapCamera()
        {
            if (hero == null) return;
            cam.transform.position = new Vector3(hero.Position.x, hero.Position.y + 40f, -100f);
        }

        public void ImpactShake(float amount)
        {
            // Trauma adds up and is capped at 1.
            trauma = Mathf.Min(1f, trauma + amount);
        }

        internal int RumbleCount { get; private set; }

        /// <summary>
        /// Runs only in Play with an attached, enabled pad and no recent touch. A lower priority
        /// cannot cut into a running rumble, and switching pads stops the old one. Input System
        /// takes the low-frequency motor first, so `strong` drives it.
        /// </summary>
        public void Rumble(float weak, float strong, float duration, int priority = 0)
        {
            Gamepad pad = Controls.ActivePad;
            if (mode != GameMode.Play || !Controls.UsingPad || Controls.TouchRecent || pad == null || !pad.added || !Prefs.rumble) return;
            if (rumbleTime > 0f && priority < rumblePriority) return;
            if (rumblePad != null && rumblePad != pad) StopRumble();
            rumblePad = pad;
            // The duration is kept between 0.01 and 0.6 seconds.
            rumbleTime = Mathf.Clamp(duration, 0.01f, 0.6f);
            rumblePriority = priority;
            RumbleCount++;
            pad.SetMotorSpeeds(Mathf.Clamp01(strong), Mathf.Clamp01(weak));
        }

        public void StopRumble()
        {
            if (rumblePad != null && rumblePad.added) rumblePad.ResetHaptics();
            rumblePad = null;
            rumbleTime = 0f;
            // Priority -1 lets any later rumble of priority 0 or more win.
            rumblePriority = -1;
        }

        private void TickRumble(float dt)
        {
            if (rumbleTime <= 0f) return;
            rumbleTime -= dt;
            // Stops early if any condition Rumble requires no longer holds.
            if (rumbleTime <= 0f || mode != GameMode.Play || !Controls.UsingPad || Controls.TouchRecent || !Prefs.rumble || rumblePad == null || !rumblePad.added)
                StopRumble();
        }

        public bool OnScreen(Vector2 pos)
        {
            Vector3 view = cam.WorldToViewportPoint(pos);
            // Insets: 3% on the left and right, 4% at the bottom and 3% at the top.
            return view.x > 0.03f && view.x < 0.97f && view.y > 0.04f && view.y < 0.97f;
        }

        public Vector2 MouseWorld()
        {
            return cam.ScreenToWorldPoint(Controls.MouseScreen());
        }

        public Vector2 ResolveMouseAim()
        {
            Foe foe = HoverEnemy();
            return foe != null ? foe.Position : MouseWorld();
        }

        /// <summary>
        /// Picks the nearest interactive pickup within 60 units (3600 is 60²), measured to a point
        /// 80 above portals and 25 above others.
        /// </summary>
        public Pickup HoverPickup()
        {
            Vector2 mouse = MouseWorld();
            Pickup best = null;
            float bestDistance = 3600f;
            foreach (Pickup pickup in pickups)
            {
                if (pickup == null || !pickup.Interactive) continue;
                float distance = (mouse - (pickup.Position + new Vector2(0f, pickup.kind == "portal" ? 80 : 25))).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = pickup;
                }
            }
            return best;
        }

        /// <summary>
        /// Each foe gets a box ±40 wide and from 10 below to 150 above its feet, scaled 1.7 for
        /// bosses, and needs a clear line from the hero. The winner is nearest to a point 60 (boss
        /// 102) above its feet.
        /// </summary>
        public Foe HoverEnemy()
        {
            Vector2 mouse = MouseWorld();
            Foe best = null;
            float bestDistance = float.MaxValue;
            foreach (Foe foe in Enemies())
            {
                float scale = foe.boss ? 1.7f : 1f;
                Vector2 delta = mouse - foe.Position;
                if (Mathf.Abs(delta.x) > 40f * scale || delta.y < -10f || delta.y > 150f * scale) continue;
                if (!world.ClearSight(hero.Position, foe.Position)) continue;
                float distance = (delta - new Vector2(0f, 60f * scale)).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = foe;
                }
            }
            return best;
        }

        public List<Foe> Enemies()
        {
            // The list and 64-unit cells are rebuilt once per frame, the list as a new one so a
            // kill inside a loop over the old one does not break that loop; further calls that
            // frame share the same list, so callers must not modify it.
            if (enemyFrame == Time.frameCount) return enemyCache;
            enemyFrame = Time.frameCount;
            enemyCache = new List<Foe>();
            // Cell lists are emptied, not removed, so empty cells stay in the dictionary and are
            // reused.
            foreach (List<Foe> cell in enemyCells.Values) cell.Clear();
            foreach (Foe foe in foes)
            {
                if (foe == null || foe.dead) continue;
                enemyCache.Add(foe);
                // Example: a foe at (130, -10) lands in cell (2, -1).
                var key = new Vector2Int(Mathf.FloorToInt(foe.Position.x / 64f), Mathf.FloorToInt(foe.Position.y / 64f));
                if (!enemyCells.TryGetValue(key, out var list))
                    enemyCells[key] = list = new List<Foe>();
                list.Add(foe);
            }
            return enemyCache;
        }
    }
}
