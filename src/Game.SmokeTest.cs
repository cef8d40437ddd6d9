/*
 * Runs in-game self-tests as coroutines on the Game component and ends the process with a pass or
 * fail result. SmokeTest first checks shipped audio and sprite data and the pure rules in
 * ControlsProgressionChecks. It then drives each playable class through casting, the skill tree,
 * Core attacks and enemy damage, plays all six chapters at level 30, and visits the haven, the
 * capital hub and a Slam run. Every assertion goes through Check, and the closing lines read the
 * shared failures count to choose the log line and exit code. HubTest runs only the capital hub
 * part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Covers key binding profiles, Core upgrade gating, loot rarity floors and the XP curve. The
    /// binding part swaps in empty preferences, and the finally block puts the real ones back even
    /// if a check throws.
    /// </summary>
    void ControlsProgressionChecks() {
        var oldBindings = Prefs.pcBindings;
        bool oldClick = Prefs.clickToMove;
        try {
            // An empty dictionary leaves every action at its default binding, which the
            // point-click check below relies on when it expects Skill1 to read "Key:Digit1".
            Prefs.pcBindings = new Dictionary<string, object>();
            Prefs.clickToMove = false;
            string conflict;
            // Z is free in the WASD profile, so binding it to Skill1 must succeed. Binding the
            // same key to Skill2 must then fail because Z is already taken. The conflict output is
            // not inspected.
            Check(PcBindings.TrySet(Act.Skill1, false, "Key:Z", out conflict),
                "WASD binding accepts unused key");
            Check(!PcBindings.TrySet(Act.Skill2, false, "Key:Z", out conflict),
                "Duplicate key rejected");
            Prefs.clickToMove = true;
            Check(PcBindings.Get(Act.Skill1, false) == "Key:Digit1",
                "Point-click profile independent");
            Check(PcBindings.TrySet(Act.Skill1, false, "Mouse:Middle", out conflict),
                "Point-click mouse binding");
            Prefs.clickToMove = false;
            Check(PcBindings.Get(Act.Skill1, false) == "Key:Z",
                "Switch preserves WASD binding");
        } finally {
            Prefs.pcBindings = oldBindings;
            Prefs.clickToMove = oldClick;
        }

        // For each class, each of the three branches yields a Core, and the set must end with
        // three entries, so no two branches may share one. The && in the first check
        // short-circuits: UpgradeCore is only attempted when the Core's required level is 2.
        foreach (string heroKind in GameData.Classes.Keys) {
            var upgradeTypes = new HashSet<int>();
            for (int branch = 0; branch < 3; branch++) {
                var tree = new SkillTree(heroKind) { level = 2 };
                int core = tree.CoreForBranch(branch);
                upgradeTypes.Add(core);
                Check(SkillTree.SustainedLevels[core] == 2 && tree.UpgradeCore(core),
                    heroKind + " style Core upgrades at level 2");
                // At level 2 a second upgrade must be refused. Once the level is raised to 5, it
                // must succeed and bring the rank to 2, with both points counted in that branch.
                Check(!tree.UpgradeCore(core), "Second Core upgrade requires level 5");
                tree.level = 5;
                Check(tree.UpgradeCore(core) && tree.CoreRank(core) == 2,
                    "Core reaches max rank independently");
                Check(tree.BranchSpent(branch) == 2, "Core points count in corresponding style");
                // The copy gets the same level 5 before Restore, so the rank-2 Core is restored
                // under the same level it was bought at.
                var restored = new SkillTree(heroKind) { level = 5 };
                restored.Restore(tree.Snapshot());
                Check(restored.CoreRank(core) == 2, "Core upgrade save roundtrip");
            }
            Check(upgradeTypes.Count == 3, heroKind + " has three distinct style Cores");
        }

        // This checks 6 stages by 5 rarities at hero level 4. Every rarity 0–4 needs at least one
        // eligible item, and every stage needs a minimum rarity above 0.
        for (int stage = 0; stage < 6; stage++) {
            for (int rarity = 0; rarity < 5; rarity++) {
                Check(ItemCatalog.Eligible(rarity, 4) > 0 &&
                    ItemCatalog.MinimumRarity(stage, 4) > 0,
                    "No grey generated gear at level 4");
            }
        }
        // The first level must need at most 90 XP, and level 29 must need more than twice what
        // level 10 needs.
        Check(GameData.XpNeeded(1) <= 90 && GameData.XpNeeded(29) > GameData.XpNeeded(10) * 2,
            "Fast opening and slower later XP curve");
        // These are exact float comparisons, so the multiplier must return the literal constants:
        // 1.20 for levels 1–3, 1.10 for levels 4–5, and 1.00 from level 6 on, checked at 6 and 30.
        Check(GameData.OpeningXpMultiplier(1) == 1.20f && GameData.OpeningXpMultiplier(3) == 1.20f &&
            GameData.OpeningXpMultiplier(4) == 1.10f && GameData.OpeningXpMultiplier(5) == 1.10f &&
            GameData.OpeningXpMultiplier(6) == 1.00f && GameData.OpeningXpMultiplier(30) == 1.00f,
            "Modest opening XP boost tapers completely at level six");
        // The arguments are an enemy count of 10 and stages 0 to 2: stages 0 and 1 keep 30% (3
        // fodder) and stage 2 keeps 40% (4).
        Check(GameData.CampaignFodderCount(10, 0) == 3 && GameData.CampaignFodderCount(10, 1) == 3 &&
            GameData.CampaignFodderCount(10, 2) == 4,
            "Early ambient spawns eased; later supplemental packs unchanged");
        Log("TEST: controls / Core / loot / XP data checks complete");
    }

    /// <summary>
    /// Simulates a gamepad Y press on the skill screen at level 2 with a freshly reset tree. The
    /// press must be handled and must raise Core 0 to rank 1 at the cost of exactly one point. The
    /// finally block removes the virtual pad and puts back the level, the tree, play state,
    /// equipment and the saved loadout.
    /// </summary>
    void ControllerSkillLearnCheck() {
        var oldTree = hero.tree.Snapshot();
        int oldLevel = hero.level;
        var pad = InputSystem.AddDevice<Gamepad>();
        try {
            hero.level = 2;
            hero.tree.Reset();
            ShowSkills();
            int startingPoints = hero.tree.Points();
            // QueueStateEvent only queues the press. InputSystem.Update applies it, so Y reads as
            // pressed when HandleControllerInput polls.
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.Y, true));
            InputSystem.Update();
            Check(skillScreen.HandleControllerInput(), "Controller Y reaches skill menu handler");
            Check(hero.tree.CoreRank(0) == 1 && hero.tree.Points() == startingPoints - 1,
                "Controller Y upgrades focused Core once");
        } finally {
            InputSystem.RemoveDevice(pad);
            hero.level = oldLevel;
            // The tree keeps its own level, separate from the hero's, so both are reset, and the
            // tree's level is set before its snapshot is restored.
            hero.tree.level = oldLevel;
            hero.tree.Restore(oldTree);
            Resume();
            hero.RecalculateEquipment();
            SaveLoadout(true);
        }
    }

    // No civilian or convention sprite may be visible in the Comic-Con level.
    void CheckDesertedComicCon(string context) {
        // Any sprite drawn from the civilian atlas or from a convention role texture counts as
        // human. The GetComponentsInChildren(true) call includes inactive renderers, so a disabled
        // human sprite also counts.
        var humanTextures = new HashSet<Texture2D> {
            Resources.Load<Texture2D>("characters/civilians/atlas"),
        };
        foreach (string role in ConventionPeople.Roles) {
            humanTextures.Add(Resources.Load<Texture2D>("characters/convention_sprites/" + role));
        }
        int visible = 0;
        foreach (SpriteRenderer renderer in levelRoot.GetComponentsInChildren<SpriteRenderer>(true)) {
            if (renderer.sprite != null && renderer.sprite.texture != null &&
                humanTextures.Contains(renderer.sprite.texture)) visible++;
        }
        Check(visible == 0, "Comic-Con has no human NPC visuals " + context + " (" + visible + ")");
    }

    // Headless campaign verification: drives the real game through every
    // class, every chapter, the haven and a Slam run.
    IEnumerator SmokeTest() {
        // Every modern score cue must be a long stereo clip of at least 32 kHz.
        foreach (var clip in Resources.LoadAll<AudioClip>("audio/modern")) {
            // !(frequency < 32000) accepts any rate of 32 kHz or more. Each clip must also be
            // longer than 40 seconds and stereo.
            Check(clip.length > 40f && clip.channels == 2 && !(clip.frequency < 32000),
                "modern score metadata " + clip.name);
        }
        // The count must be exactly 43, so adding or removing a clip in that folder fails this
        // check.
        Check(Resources.LoadAll<AudioClip>("audio/modern").Length == 43,
            "all 43 modern level, scene and activity cues are shipped");
        // Five frames pass before any gameplay so that startup can settle.
        yield return Frames(5);
        Log("TEST: begin campaign integration suite");

        ControlsProgressionChecks();

        // Sprite-sheet audit: frame counts per animation for every hero and enemy sprite.
        var seen = new HashSet<string>();
        // The hero sprite kinds are combined with every enemy profile's sprite. The seen set logs
        // each kind once, and kinds with no sprite set are skipped without failing.
        var kinds = new List<string> { "seltavik", "angela", "lyra", "lyra_mech",
            "paladin", "codebreaker" };
        foreach (var profile in GameData.Profiles.Values) kinds.Add(profile.sprite);
        foreach (string kind in kinds) {
            if (!seen.Add(kind)) continue;
            var set = SpriteLibrary.Get(kind);
            if (set == null) continue;
            Log(string.Format("  ANIM {0,-22} walk {1,2}  attack {2,2}  idle {3,2}  hurt {4,2}  death {5,2}",
                kind, set.Frames("walk"), set.Frames("attack"), set.Frames("idle"),
                set.Frames("hurt"), set.Frames("death")));
        }
        // The sprite library's own counters must show at least one animation fix applied and none
        // skipped.
        Check(SpriteLibrary.FixesApplied > 0 && SpriteLibrary.FixesSkipped == 0,
            "animation fixes match their frames (applied " + SpriteLibrary.FixesApplied +
            ", skipped " + SpriteLibrary.FixesSkipped + ")");

        // Playable-class smoke: every spell, the skill tree, Core attacks
        // and enemy damage.
        foreach (string heroKind in new[] { "seltavik", "angela", "lyra", "paladin", "codebreaker" }) {
            // PendingContinue is called after the new game starts, and three frames later the mode
            // must be Play. The controller check runs only during the first class.
            NewGame(heroKind);
            yield return Frames(2);
            menus.PendingContinue();
            if (heroKind == "seltavik") ControllerSkillLearnCheck();
            yield return Frames(3);
            Check(mode == GameMode.Play && hero != null, heroKind + " starts playing");
            hero.level = 10;
            hero.RecalculateEquipment();
            var start = hero.Position;
            // A wolf 160 units to the right is the aim target for the five basic casts.
            var dummy = SpawnEnemy("wolf", hero.Position + new Vector2(160f, 0f), false);
            autoAim = dummy.Position;
            // For each slot, resource is refilled and the loop waits until the hero is not busy.
            // The first cast must succeed and start a cooldown, and an immediate recast must be
            // refused.
            for (int slot = 0; slot < 5; slot++) {
                hero.resource = 100f;
                while (hero.Busy) yield return null;
                hero.facing = Vector2.right;
                Check(hero.Cast(slot), heroKind + " casts slot " + slot);
                Check(hero.cooldowns[slot] > 0f, heroKind + " slot " + slot + " goes on cooldown");
                Check(!hero.Cast(slot), heroKind + " slot " + slot + " rejects recast");
                yield return Seconds(0.5f);
            }
            // Slot 4 is the last one cast, so Lyra and the Paladin must now be transformed. Their
            // cooldown is not reset here, so the second Cast(4) must be allowed while transformed,
            // and for the Paladin that cast must end the protocol within 0.6 s.
            if (heroKind == "lyra" || heroKind == "paladin") {
                Check(hero.InMech || hero.InProtocol, heroKind + " ultimate transforms");
                yield return Seconds(1.1f);
                while (hero.Busy) yield return null;
                Check(hero.Cast(4), heroKind + " recasts the ultimate");
                yield return Seconds(0.6f);
                if (heroKind == "paladin") Check(!hero.InProtocol, "Judgment ends the protocol");
            }
            // At level 30, each branch is tested from a reset tree. Ranks 0–3 are bought with
            // checks and then bought again without checking the result.
            hero.level = 30;
            hero.RecalculateEquipment();
            for (int branch = 0; branch < 3; branch++) {
                hero.tree.Reset();
                for (int rank = 0; rank < 4; rank++)
                    Check(hero.tree.Buy(branch, rank), heroKind + " buys " +
                        hero.tree.Title(branch, rank));
                for (int rank = 0; rank < 4; rank++) hero.tree.Buy(branch, rank);
                // Each index 0–6 is bought repeatedly until Buy returns false, so these loops end
                // only when Buy refuses. After that, the branch must report mastery.
                for (int core = 0; core < 7; core++) while (hero.tree.Buy(branch, core)) {}
                Check(hero.tree.Mastery(branch), heroKind + " reaches " +
                    hero.tree.BranchName(branch) + " mastery");
                hero.RecalculateEquipment();
                // Four wolves spawn at x offsets of 150, 180, 210 and 240 and y offsets of −100,
                // −50, 0 and 50.
                for (int foe = 0; foe < 4; foe++) SpawnEnemy("wolf", hero.Position +
                    new Vector2(150 + foe * 30, (foe - 2) * 50), false);
                // Slots are cast in the order 0, 1, 3, 2, 4, with cooldowns zeroed so each cast is
                // tested on its own. The aim goes to the first enemy returned, or 200 units to the
                // right when none remain.
                foreach (int slot in new[] { 0, 1, 3, 2, 4 }) {
                    hero.resource = 100f;
                    hero.cooldowns[slot] = 0f;
                    while (hero.Busy) yield return null;
                    var enemies = Enemies();
                    autoAim = enemies.Count > 0 ? enemies[0].Position
                        : hero.Position + Vector2.right * 200f;
                    hero.facing = (autoAim.Value - hero.Position).normalized;
                    Check(hero.Cast(slot), heroKind + " " + hero.tree.BranchName(branch) +
                        " casts slot " + slot);
                    yield return Seconds(0.45f);
                }
                yield return Seconds(1.1f);
                while (hero.Busy) yield return null;
                hero.resource = 100f;
                // The ultimate is recast only when the hero holds an ultimate or is transformed,
                // with its cooldown cleared first.
                if (hero.ultimate != null || hero.InMech || hero.InProtocol) {
                    hero.cooldowns[4] = 0f;
                    Check(hero.Cast(4), heroKind + " " + hero.tree.BranchName(branch) +
                        " recasts the ultimate");
                    yield return Seconds(0.6f);
                }
                // Each of the three Core attack options fires.
                for (int model = 0; model < 3; model++) {
                    // Each sustained option 0–2 is selected in turn. Resource and the attack timer
                    // are reset before each CoreAttack.
                    hero.tree.sustained = model;
                    hero.resource = 100f;
                    hero.attackTimer = 0f;
                    while (hero.Busy) yield return null;
                    Check(hero.CoreAttack(), heroKind + " fires Core " +
                        Hero.CoreOption(heroKind, model).name);
                    yield return Seconds(0.7f);
                }
                // Leftover wolves are cleared before the next branch is set up.
                KillAll();
                yield return Seconds(0.2f);
            }
            // Resetting the tree and sustained option returns the class to its defaults for the
            // enemy checks below.
            hero.tree.Reset();
            hero.tree.sustained = 0;

            // Lightstorm's staff-tip cast origin.
            if (heroKind == "angela") {
                Check(Vector2.Distance(hero.CastOrigin, hero.Center) < 180f,
                    "Lightstorm staff socket stays attached to the hero");
                // The bolt is shot and moved to the staff tip, and its Visual child must end up
                // within 0.01 of CastOrigin.
                var bolt = Shoot(hero.Position, Vector2.right, 1f, false, 0, false, "angela");
                bolt.SetVisualOrigin(hero.CastOrigin);
                Check(Vector2.Distance(bolt.transform.Find("Visual").position,
                    hero.CastOrigin) < 0.01f, "Lightstorm bolt begins at staff tip");
                // Return it to its pool before launching an Arrow shot. This verifies the
                // visual pivot is cleared and not merely that the first launch was correct.
                bolt.Retire();
                // After the bolt is retired, relaunching it as a non-staff shot must put Visual
                // back at the hero's Center. This shows that the pool reset drops the staff
                // offset.
                bolt.Launch(hero.Position, Vector2.right, 1f, false, 0, false, "seltavik");
                Check(Vector2.Distance(bolt.transform.Find("Visual").position,
                    hero.Center) < 0.01f, "pooled bolt clears the staff offset");
                bolt.Retire();
            }
            autoAim = null;

            // Every enemy kind takes damage and dies.
            foreach (string enemy in new[] { "wolf", "fox_mage", "bear", "bleed_gamer",
                "bleed_enforcer", "bleed_trooper", "purge_hound", "patchwork_titan",
                "patchwork_fighter", "codebreaker", "carnage" }) {
                // Each enemy kind spawns 200 units right of the hero's start. A 20-point hit must
                // lower its hp, and a 9,999,999-point hit must kill it.
                var foe = SpawnEnemy(enemy, start + new Vector2(200f, 0f), false);
                foe.TakeDamage(20f, start, false, "physical");
                Check(foe.hp < foe.maxHp, enemy + " takes damage");
                foe.TakeDamage(9999999f, start, false, "physical");
                Check(foe.dead, enemy + " dies");
            }
            KillAll();
            // The mini-boss runs its JSON kit.
            if (heroKind == "seltavik") {
                // The ranked tyrant must run its kit. A hit before LockArena must leave hp full
                // unless the arena is already locked, and a hit after locking must land.
                var mini = SpawnEnemy("ranked_tyrant", start + new Vector2(600, 0), false);
                Check(mini.IsKitMiniBoss, "mini-boss uses its Godot JSON kit");
                yield return Frames(2);
                // Arena-locked: not even open ground lets you hurt it.
                mini.TakeDamage(50f, start, false, "physical");
                Check(mini.hp >= mini.maxHp || mini.ArenaLocked, "mini-boss cannot be hurt from outside its arena");
                mini.LockArena();
                mini.TakeDamage(50f, start, false, "physical");
                Check(mini.hp < mini.maxHp, "mini-boss takes damage once its arena locks");
                KillAll();
            }
            yield return Seconds(0.3f);
            Log("TEST: abilities, sprites and enemy damage for " + heroKind);
        }

        // ---- Comic-Con recovery, campaign chapters, haven and Slam ----
        NewGame("seltavik");
        yield return Frames(2);
        menus.PendingContinue();
        yield return Frames(3);
        // A fresh run must show no human sprites in the Comic-Con level.
        CheckDesertedComicCon("on a new run");
        // A historically inconsistent save can still be marked visited with
        // only partial recovery progress. Rebuilding the stage must restore
        // the visible state instead of continuing to play in a deserted hall.
        foreach (var recoveryBeat in new[] { "rescue", "attendees", "exhibition", "human", "sam", "signal" }) {
            // Each recovery beat not yet done is marked seen under the "comic69:" prefix. The
            // stage is then rebuilt, must stay free of human sprites, and must show the
            // stage-console transfer text.
            if (!ComicDone(recoveryBeat)) NarrativeCatalog.List("seen").Add("comic69:" + recoveryBeat);
        }
        BuildStage();
        EnterPlay();
        yield return Frames(3);
        CheckDesertedComicCon("after loading legacy recovery flags");
        Check(comicControl != null && comicTransmission != null &&
            comicTransmission.text == "SWEATBOX / ACTIVE TEST TRANSFER",
            "legacy Comic-Con recovery flags restore the stage-console transfer");
        // Full campaign run at level 30.
        NewGame("seltavik");
        yield return Frames(2);
        menus.PendingContinue();
        yield return Frames(3);
        hero.level = 30;
        hero.RecalculateEquipment();

        // The hero must be in chapter s when each pass begins. Chapter 0 with an annex must also
        // join zone 0 and the annex's first zone by a walkable path.
        for (int s = 0; s < 6; s++) {
            Check(stage == s, "reached chapter " + (s + 1));
            Log("TEST: chapter " + (s + 1) + " " + GameData.StageNames[s] +
                " beats=" + beats.Count + " zones=" + world.zones.Count);
            if (s == 0 && world.annexFirstZone > 0) {
                Check(world.Reachable(world.NearestWalkable(Iso.World(world.zones[0].at)),
                    world.NearestWalkable(Iso.World(world.zones[world.annexFirstZone].at))),
                    "Comic-Con concourse joins the arrival hall to the exhibition halls on foot");
            }
            // God mode keeps the hero alive for the whole chapter. Each beat allows up to three
            // moves to the objective, and each lift found there is collected before the hero
            // retries.
            for (int e = 0; e < beats.Count; e++) {
                hero.godMode = true;
                for (int guard = 0; guard < 3; guard++) {
                    Check(world.Reachable(hero.Position, ObjectivePosition()),
                        "chapter " + (s + 1) + " encounter " + e + " is reachable");
                    hero.Position = world.NearestWalkable(ObjectivePosition());
                    yield return Frames(3);
                    var lift = Lift();
                    if (lift == null) break;
                    lift.Collect();
                    yield return Frames(2);
                }
                // If the encounter has not started after the lifts, one more move onto the
                // objective is made before the check.
                if (!encounterActive) {
                    hero.Position = world.NearestWalkable(ObjectivePosition());
                    yield return Frames(3);
                }
                Check(encounterActive, "chapter " + (s + 1) + " encounter " + e + " begins (" +
                    J.S(Beat, "role", "") + ")");

                // Setting hp to 60% of max must move the boss to phase 2, and 25% must move it to
                // phase 3.
                if (boss != null && !boss.dead) {
                    boss.hp = boss.maxHp * 0.6f;
                    yield return Seconds(0.1f);
                    Check(boss.phase == 2, "boss phase two");
                    boss.hp = boss.maxHp * 0.25f;
                    yield return Seconds(0.1f);
                    Check(boss.phase == 3, "boss phase three");
                    // In phase three the Codebreaker deploys a bounded wave of robotic fighters.
                    if (boss.kind == "codebreaker") {
                        // The Codebreaker gets 1.7 s to spawn fighters, and there must be 1 to 4
                        // of them. Each patchwork_fighter must be non-boss and reachable, and must
                        // have walk and attack views in every direction.
                        var codebreaker = boss;
                        yield return Seconds(1.7f);
                        Check(codebreaker.RoboticFighterCount > 0,
                            "Codebreaker deploys warned robotic fighters");
                        Check(codebreaker.RoboticFighterCount <= 4,
                            "Codebreaker reinforcement pressure remains bounded");
                        foreach (var minion in Enemies()) {
                            if (minion.kind != "patchwork_fighter") continue;
                            Check(!minion.boss, "robotic fighters do not replace the tracked boss");
                            Check(world.Reachable(hero.Position, minion.Position),
                                "robotic fighter spawn is reachable");
                            var pilot = SpriteLibrary.Get(minion.profile.sprite);
                            foreach (string direction in Dirs.Names)
                                Check(pilot.Has("walk_" + direction) && pilot.Has("attack_" + direction),
                                    "robot walk and attack views " + direction);
                        }
                    }
                }
                // Clear the encounter; a finale boss is also checked for its
                // healing thresholds and the Deadcode Void.
                var finale = boss != null && boss.IsFinale ? boss : null;
                bool sawVoid = false;
                int observedFinaleTier = -1;
                // This runs up to 900 passes of 0.05 s, about 45 s, and stops as soon as the
                // encounter index advances or play mode ends. Healing thresholds are checked once
                // per finale tier, when finaleNext is negative. That check runs before KillAll so
                // the finale is still alive for it.
                for (int frame = 0; frame < 900 && encounter == e; frame++) {
                    if (finale != null && !finale.dead && finale.finaleNext < 0 && finale.finaleTier != observedFinaleTier) {
                        CheckFinaleHealingThresholds(finale);
                        observedFinaleTier = finale.finaleTier;
                    }
                    KillAll();
                    if (finale != null && FindAnyObjectByType<DeadcodeVoid>() != null) sawVoid = true;
                    if (mode != GameMode.Play) break;
                    // Once no enemies remain, the hero is moved onto an unopened mission or node
                    // pickup and collects it, which can advance the encounter.
                    var objectivePickup = pickups.Find(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened);
                    if (objectivePickup != null && Enemies().Count == 0) {
                        hero.Position = objectivePickup.Position;
                        objectivePickup.Collect();
                    }
                    yield return Seconds(0.05f);
                }
                Check(encounter == e + 1, "chapter " + (s + 1) + " encounter " + e +
                    " clears (role " + role + ")");
                if (s == 0) CheckDesertedComicCon("after encounter " + e);
                // A finale must have reached tier 2, and the Deadcode Void must have appeared at
                // least once during the clear loop.
                if (finale != null) Check(finale.finaleTier == 2, "the finale reaches Deadcode Incarnate before it falls");
                if (finale != null) Check(sawVoid, "the Deadcode Void replaces the boardroom for the forced fusion");
                if (encounter != e + 1) break;
            }
            Check(bossDefeated, "chapter " + (s + 1) + " boss defeated");
            // If no portal appears, the campaign loop stops. Otherwise, the hero walks onto it and
            // interacts.
            var portal = PortalPickup();
            Check(portal != null, "chapter " + (s + 1) + " portal appears");
            if (portal == null) break;
            Check(world.Reachable(hero.Position, portal.Position),
                "chapter " + (s + 1) + " portal reachable");
            hero.Position = portal.Position;
            yield return Frames(2);
            Interact();
            yield return Frames(2);
            // Chapters 1–5 must lead to the stage card, which is continued past. The sixth must
            // complete the campaign, and completion must be saved.
            if (s < 5) {
                Check(mode == GameMode.StageCard, "chapter " + (s + 1) + " portal opens the next chapter");
                menus.PendingContinue();
                yield return Frames(3);
            } else {
                Check(mode == GameMode.Complete, "campaign completes");
            }
        }
        Check(Prefs.campaignComplete, "completion saved");

        // ---- Arlington Haven transit hub ----
        EnterHaven(true, null);
        // The haven must contain at least nine service pickups. The clinic tile at iso (17, 17)
        // must be reachable from where the hero arrives.
        yield return Frames(3);
        int services = pickups.FindAll(p => p != null && p.kind == "service").Count;
        Check(InHaven && services >= 9, "Arlington Haven builds with services and endgame gates (" + services + ")");
        Check(world.Reachable(hero.Position, Iso.World(new Vector2(17f, 17f))),
            "the clinic is reachable from the transit gate");
        LeaveHaven();
        yield return Frames(2);
        Check(!InHaven && mode == GameMode.Play, "leaving Arlington returns to the campaign");
        // Yielding the hub coroutine runs all of it before the Slam part continues.
        yield return CapitalHubChecks();
        hero.level = 30;
        // Level 30 and the completed-campaign flag are set before StartSlam.
        Prefs.fullCampaignCompleted = true;
        Check(StartSlam(), "Server Slam starts");
        yield return Frames(5);
        // The first wave must be live with enemies and an uplink. Forcing a successful finish must
        // mark the run finished, and leaving it must clear slam and rebuild the campaign.
        Check(slam != null && slam.wave == 1 && Enemies().Count > 0 &&
            slam.uplink != null, "the first Slam wave and uplink are live");
        FinishSlam(true);
        Check(slam != null && slam.finished, "Slam extraction completes");
        LeaveSlam();
        yield return Frames(2);
        menus.PendingContinue();
        yield return Frames(3);
        Check(slam == null && hero != null, "leaving Slam rebuilds the campaign");

        // Any failure gives exit code 1 and a message with the failure count. The log is closed
        // before Quit.
        Log(failures == 0 ? "SMOKE_TEST_PASS" : "SMOKE_TEST_FAIL failures=" + failures);
        if (log != null) log.Close();
        Application.Quit(failures == 0 ? 0 : 1);
    }

    // Each finale form drops one healing potion per health threshold, and only once.
    void CheckFinaleHealingThresholds(Foe finale) {
        // Invincibility and blocking are cleared and hp is refilled, so every hit lands from full
        // health. Potions are counted as unopened health pickups only.
        finale.invincible = 0f;
        finale.blockTime = 0f;
        finale.hp = finale.maxHp;
        int before = pickups.FindAll(p => p != null && p.kind == "health" && !p.opened).Count;
        float[] thresholdHp = { 0.74f, 0.49f, 0.24f };
        for (int threshold = 0; threshold < thresholdHp.Length; threshold++) {
            // The hit is the gap from current hp down to the threshold, plus armor × 0.35, with a
            // minimum of 1. With maxHp 1000 and armor 100, the first hit is 1000 − 740 + 35 = 295.
            float damage = (finale.hp - finale.maxHp * thresholdHp[threshold]) + finale.armor * 0.35f;
            finale.TakeDamage(Mathf.Max(1f, damage), finale.Position, false, "burn");
            int after = pickups.FindAll(p => p != null && p.kind == "health" && !p.opened).Count;
            // The count is cumulative: it must be before+1, before+2 and before+3 after the three
            // thresholds.
            Check(after == before + threshold + 1, "finale form " + (finale.finaleTier + 1) +
                " drops one healing potion at threshold " + (threshold + 1));
            // A further small hit below the same threshold must not add another potion.
            finale.TakeDamage(1f + finale.armor * 0.35f, finale.Position, false, "burn");
            Check(pickups.FindAll(p => p != null && p.kind == "health" && !p.opened).Count == after,
                "finale form " + (finale.finaleTier + 1) + " does not repeat a consumed healing threshold");
        }
    }

    /// <summary>
    /// Runs only the capital hub checks after five frames, then logs a pass or fail line and quits
    /// with exit code 0 or 1 in the same way as SmokeTest.
    /// </summary>
    IEnumerator HubTest() {
        yield return Frames(5);
        Log("TEST: focused capital hub suite");
        yield return CapitalHubChecks();
        Log(failures == 0 ? "HUB_TEST_PASS" : "HUB_TEST_FAIL failures=" + failures);
        if (log != null) log.Close();
        Application.Quit(failures == 0 ? 0 : 1);
    }
}
}
