/*
 * Scripted automation runs that drive the game without a player: Capture tours the title, menus,
 * combat, loot, inventory, skill tree, cutscene, archive, stages and pause, saving a named
 * screenshot at each stop. PolishCapture measures the inventory detail layout at several
 * resolutions and checks the player silhouette and damage-label merging. SpriteAudit exports
 * sprite textures and writes JSON describing every clip. StoryCapture shoots cutscene lines and
 * story menus. Each is a coroutine that sets shared Game state directly (hero, mode, stage,
 * chosen, autoAim, encounter), waits with Seconds or Frames so the scene settles, then shoots or
 * checks. Each ends by logging a pass or fail marker, closing the log and quitting with exit code
 * 1 when failures is nonzero, else 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Shots are saved in the order they are taken, not by their number prefix: 15 to 22 come
        /// before 08 to 12, and 13_pause is taken last. Each section teleports the hero, spawns
        /// foes or drops, waits, then shoots.
        /// </summary>
        private IEnumerator Capture()
        {
            Prefs.difficulty = 1; // canonical Normal screenshots
            yield return Seconds(1.5f);
            yield return Shot("01_title", true);
            menus.ShowSelect();
            yield return Seconds(0.6f);
            yield return Shot("02_hero_select", true);
            // NewGame starts a run as seltavik, and its chapter card is what appears in the 03
            // shot.
            NewGame("seltavik");
            yield return Seconds(0.6f);
            yield return Shot("03_chapter_card", true);
            // skip for capture
            menus.PendingContinue();
            yield return Seconds(0.8f);

            // Exploration around the Comic-Con objective.
            hero.level = 12;
            // hp is filled only after the recalculation, so it uses the maxHp that call leaves at
            // level 12.
            hero.RecalculateEquipment();
            hero.hp = hero.maxHp;
            Vector2 first = ObjectivePosition();
            // NearestWalkable moves the offset point onto walkable ground, so an offset that lands
            // in a wall still gives a usable position.
            hero.Position = world.NearestWalkable(first + new Vector2(-260, -40));
            hero.godMode = true;
            yield return Seconds(1.2f);
            yield return Shot("04_comic_con_explore", true);

            // Combat frame: a rare elite and two minions.
            hero.Position = world.NearestWalkable(first + new Vector2(-150, -20));
            yield return Seconds(0.4f);
            Foe rare = null;
            for (int i = 0; i < 3; i++)
            {
                // The foes are placed at first plus (80,0) for the bear, then (140,40) and
                // (200,80) for the two wolves.
                Foe f = SpawnEnemy(i == 0 ? "bear" : "wolf", first + new Vector2(80 + i * 60, i * 40));
                if (i == 0)
                {
                    rare = f;
                    // Only the first foe gets two affixes and a custom name; the wolves get a null
                    // affix list and their own name with MINION appended.
                    f.MakeElite(2, new List<string> { "molten", "frozen" }, "GRIM MAW THE UNBROKEN");
                }
                else
                {
                    f.MakeElite(3, null, f.displayName + " MINION");
                }
            }
            // There are 26 ticks of 0.09 s, about 2.3 s in all. t % 6 gives Cast(0) at t = 0, 6,
            // 12, 18, 24 and Cast(1) at t = 3, 9, 15, 21; the other 17 ticks are basic attacks.
            // resource is refilled every tick, so it never runs down during the loop.
            for (int t = 0; t < 26; t++)
            {
                var foes = Enemies();
                // With no foes left, autoAim keeps its last value. Facing falls back to
                // Vector2.right only while autoAim is still null.
                if (foes.Count > 0) autoAim = foes[0].Position;
                hero.facing = autoAim.HasValue
                    ? (autoAim.Value - hero.Position).normalized : Vector2.right;
                hero.resource = 100f;
                if (t % 6 == 0) hero.Cast(0);
                else if (t % 6 == 3) hero.Cast(1);
                else hero.BasicAttack();
                yield return Seconds(0.09f);
            }
            // keep the elite marked
            if (rare != null && !rare.dead)
            {
                lastStruck = rare;
                lastStruckTime = Time.unscaledTime;
                // hoveredFoe is cleared so that only lastStruck points at the elite when the shot
                // is taken.
                hoveredFoe = null;
            }
            yield return Shot("05_nightfire_combat", true);

            // autoAim is cleared before KillAll so later sections don't aim at a position from
            // this fight.
            autoAim = null;
            KillAll();
            yield return Seconds(0.8f);

            // loot: equipment, gold, a globe and a chest
            hero.level = 20;
            Vector2 c = hero.Position + new Vector2(60, 40);
            for (int k = 0; k < 5; k++)
                Drop(hero.Position + new Vector2((k - 2) * 120, k % 2 == 0 ? 90 : -50), "equipment", k, null, c);
            for (int k = 0; k < 6; k++)
                Drop(hero.Position + V.FromAngle(k * 1.1f) * 140, "gold", 0, null, c);
            Drop(hero.Position + new Vector2(150, -120), "globe", 0, null, c);
            Drop(hero.Position + new Vector2(-200, -90), "chest", 0, null, null);
            // The streak text is fixed for the frame and doesn't come from any real kill count.
            hud.Streak("MASSACRE!", "14 kills  •  +210 XP");
            yield return Seconds(0.9f);
            yield return Shot("06_loot", true);

            // inventory with a few equipped pieces
            foreach (string kind in ItemCatalog.LootKinds(hero.kind))
            {
                // Random.Range with int arguments excludes the maximum, so the second argument is
                // 1 to 4.
                var gear = ItemCatalog.Make(kind, UnityEngine.Random.Range(1, 5), false, hero.kind, 20, 20);
                // An item is equipped only if AddItem accepted it and its kind is gloves, boots,
                // amulet or quiver. Every other kind stays in the backpack.
                if (hero.AddItem(gear) && (kind == "gloves" || kind == "boots" || kind == "amulet" || kind == "quiver"))
                    hero.Equip(gear.uid);
            }
            ShowInventory();
            yield return Seconds(0.5f);
            yield return Shot("07_inventory", true);

            // skill tree, demo-built
            Resume();
            // The tree level is set to the hero's level of 20 before buying. The list makes seven
            // purchases, with (0,0) and (0,4) each bought twice.
            hero.tree.level = hero.level;
            foreach (var (tier, slot) in new[] {
                (0, 0), (0, 1), (0, 0), (1, 0), (0, 2), (0, 4), (0, 4) })
                hero.tree.Buy(tier, slot);
            hero.tree.UpgradeCore(0);
            hero.RecalculateEquipment();
            ShowSkills();
            yield return Seconds(0.4f);
            yield return Shot("15_skill_tree", true);
            Resume();

            // Play may return null, which is why the Destroy below checks scene. The 2.5 s wait
            // lets the cutscene get going before the shot.
            Cutscene scene = Cutscene.Play(this, menuCanvas.transform, "aftermath", 1);
            yield return Seconds(2.5f);
            yield return Shot("16_cutscene", true);
            if (scene != null) Destroy(scene.gameObject);

            // archive with one lore entry
            foreach (var kv in NarrativeCatalog.Obj("lore"))
            {
                // The break keeps only the first lore key in enumeration order.
                DiscoverLore(kv.Key);
                break;
            }
            menus.ShowArchive();
            yield return Seconds(0.4f);
            yield return Shot("17_archive", true);
            Resume();

            KillAll();
            hero.godMode = true;
            // bleeding enemies, frame
            foreach (var (kind, at) in new[] {
                ("bleed_gamer", new Vector2(-150, 60)),
                ("bleed_enforcer", new Vector2(10, 110)),
                ("bleed_trooper", new Vector2(170, 50)) })
                SpawnEnemy(kind, world.NearestWalkable(hero.Position + at + new Vector2(0, 40)));
            yield return Seconds(1.4f);
            yield return Shot("18_bleed_enemies", true);
            KillAll();

            // ----- mission guide
            encounter = Mathf.Max(0, beats.FindIndex(b => J.Has(J.Obj(b), "expansion_id")));
            objective = Instruction(encounter);
            // The hero is placed at the first zone and the camera is snapped to the new spot.
            // Comms and toasts are cleared so earlier messages don't show in the guide shot.
            hero.Position = world.NearestWalkable(Iso.World(world.zones[0].at));
            SnapCamera();
            hud.ClearComms();
            hud.ClearToast();
            yield return Seconds(1f);
            yield return Shot("19_mission_guide", true);

            foreach (string lesson in new[] { "rescue", "attendees", "exhibition", "human", "sam", "signal" })
                if (!ComicDone(lesson)) NarrativeCatalog.List("seen").Add("comic69:" + lesson);
            BuildStage();
            EnterPlay();
            hero.level = 12; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
            hero.godMode = true;
            // The hero is placed near the fourth zone after the rebuild, with level and health set
            // again because EnterPlay comes first.
            hero.Position = world.NearestWalkable(Iso.World(world.zones[3].at) + new Vector2(-30, -10));
            SnapCamera();
            hud.ClearComms();
            hud.ClearToast();
            yield return Seconds(1f);
            // The string passed here labels any failed deserted check in the log.
            CheckDesertedComicCon("in the legacy checkpoint capture");
            yield return Shot("20_comic_deserted", true);
            KillAll();

            // The tyrant spawns 200 units right of the hero, and the hero is then moved 150 units
            // left of it before the arena locks.
            Foe miniboss = SpawnEnemy("ranked_tyrant", world.NearestWalkable(hero.Position + new Vector2(200, 30)));
            hero.Position = world.NearestWalkable(miniboss.Position + new Vector2(-150, -20));
            miniboss.LockArena();
            hud.ClearComms();
            yield return Seconds(1.7f);
            hud.AnnounceLevel(6);
            yield return Seconds(0.5f);
            yield return Shot("21_miniboss_levelup", true);
            KillAll();

            // The touch setting is saved here and restored after the shot. Each change is followed
            // by three frames so the UI can rebuild.
            int touchPref = Prefs.touchControls;
            Prefs.touchControls = 1;
            yield return Frames(3);
            ShowInventory();
            yield return Frames(3);
            // The first backpack item is selected only when the mobile inventory exists and the
            // backpack isn't empty.
            if (mobileInventory != null && hero.backpack.Count > 0) mobileInventory.Select(hero.backpack[0].uid);
            yield return Seconds(0.4f);
            yield return Shot("22_mobile_inventory", true);
            Resume();
            Prefs.touchControls = touchPref;
            yield return Frames(3);

            // Index 0 is an empty placeholder, so names[s] lines up with s = 1..5.
            string[] names = { "", "08_gaming_cafe", "09_purge_route", "10_arcade_crown", "11_build_farm", "12_inferno_protocol" };
            for (int s = 1; s <= 5; s++)
            {
                // The hero cycles through s % 4: stage 1 uses angela, stage 4 uses seltavik,
                // stage 5 uses angela again. The level is 10 + 4s, which gives 14 to 30.
                stage = s; chosen = new[] { "seltavik", "angela", "lyra", "paladin" }[s % 4];
                BuildStage(); EnterPlay();
                // The level is 10 + 4s: 14, 18, 22, 26 and 30 for stages 1 to 5.
                hero.level = 10 + s * 4; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
                hero.godMode = true;
                // The last beat is used as the objective, so each stage's shot is taken near its
                // final encounter.
                encounter = beats.Count - 1;
                Vector2 target = ObjectivePosition();
                hero.Position = world.NearestWalkable(target + new Vector2(-300, -60));
                SnapCamera();
                yield return Seconds(0.8f);
                hero.Position = world.NearestWalkable(target + new Vector2(-180, -40));
                foreach (var (kind, at) in new[] { ("bleed_gamer", new Vector2(120, 90)), ("bleed_enforcer", new Vector2(170, -10)), ("bleed_trooper", new Vector2(90, -110)) })
                    if (s <= 2) SpawnEnemy(kind, world.NearestWalkable(hero.Position + at));
                yield return Seconds(1f);
                // There are 24 ticks of 0.08 s, about 1.9 s of scripted attacks per stage.
                for (int t = 0; t < 24; t++)
                {
                    var foes = Enemies();
                    if (foes.Count > 0) autoAim = foes[0].Position;
                    hero.facing = autoAim.HasValue ? (autoAim.Value - hero.Position).normalized : Vector2.right;
                    hero.resource = 100f;
                    // seltavik casts 1 then 0. Other heroes cast 3, 4 and then 1 at t = 16.
                    if (t == 4) hero.Cast(chosen == "seltavik" ? 1 : 3);
                    else if (t == 10) hero.Cast(chosen == "seltavik" ? 0 : 4);
                    else if (t == 16 && chosen != "seltavik") hero.Cast(1);
                    else hero.BasicAttack();
                    yield return Seconds(0.08f);
                }
                yield return Shot(names[s], true);
                autoAim = null;
            }

            // Stage 3 is rebuilt once more with seltavik for the mission district shot.
            stage = 3; chosen = "seltavik";
            BuildStage(); EnterPlay();
            hero.level = 20; hero.RecalculateEquipment(); hero.hp = hero.maxHp; hero.godMode = true;
            // Here encounter is not clamped, so a stage with no expansion_id beat gets -1.
            encounter = beats.FindIndex(b => J.Has(J.Obj(b), "expansion_id"));
            objective = Instruction(encounter);
            hero.Position = world.NearestWalkable(ObjectivePosition());
            yield return Seconds(0.3f);
            // Lift may return null, and the null-conditional then skips Collect.
            Lift()?.Collect();
            yield return Seconds(0.3f);
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-200, -40));
            SnapCamera();
            yield return Seconds(1.2f);
            // There are 30 ticks of 0.08 s, with Cast(1) at t = 6 and Cast(0) at t = 14; the rest
            // are basic attacks.
            for (int t = 0; t < 30; t++)
            {
                var foes = Enemies();
                if (foes.Count > 0) autoAim = foes[0].Position;
                hero.facing = autoAim.HasValue ? (autoAim.Value - hero.Position).normalized : Vector2.right;
                hero.resource = 100f;
                if (t == 6) hero.Cast(1);
                else if (t == 14) hero.Cast(0);
                else hero.BasicAttack();
                yield return Seconds(0.08f);
            }
            yield return Shot("14_mission_district", true);
            autoAim = null;

            // Yielding the nested coroutine makes Unity run CapitalCapture to completion before
            // the pause section.
            yield return CapitalCapture();

            // ---- pause screen
            mode = GameMode.Pause;
            menus.ShowPause();
            yield return Seconds(0.4f);
            yield return Shot("13_pause", true);

            Log(failures == 0 ? "CAPTURE_PASS" : "CAPTURE_FAIL failures=" + failures);
            log?.Close();
            // The exit code tells an outside runner whether any check failed.
            Application.Quit(failures != 0 ? 1 : 0);
        }

        // ---------------------------------------------------------------- polish capture

        private IEnumerator PolishCapture()
        {
            // Checks the inventory detail panel at six window sizes, then takes paused lighting
            // frames for three players, then checks the player silhouette against an overlapping
            // bear and bursts, and that twenty hits from one source collapse into two labels.
            yield return Frames(5);
            Prefs.difficulty = 1;
            NewGame("lyra");
            yield return Frames(3);
            menus.PendingContinue();
            yield return Frames(5);
            Prefs.touchControls = 1;
            // The deserted check runs once before the resolution sweep, under its own label.
            CheckDesertedComicCon("in polish fixture");

            // Verify readable inventory layouts across landscape, portrait, and mobile-scale viewports.
            foreach (var size in new[] { new Vector2Int(2560, 1250), new Vector2Int(1600, 1000), new Vector2Int(1280, 720), new Vector2Int(844, 390), new Vector2Int(640, 360), new Vector2Int(390, 844) })
            {
                // The sizes run from 2560x1250 down to a 390x844 portrait window, all windowed.
                // Ten frames let the canvas adapt before the inventory opens.
                Screen.SetResolution(size.x, size.y, false);
                yield return Frames(10);
                // Each size is opened three times to show that repeated opening gives the same
                // bounds. Screenshots are taken only on the first pass.
                for (int repeat = 0; repeat < 3; repeat++)
                {
                    ShowInventory();
                    yield return Frames(6);
                    // The selection relies on the backpack holding an item of kind headset.
                    mobileInventory.Select(hero.backpack.Find(i => i.kind == "headset").uid);
                    mobileInventory.OpenDetails();
                    yield return Frames(4);

                    // Settle the layout before measuring.
                    Canvas.ForceUpdateCanvases();
                    // The detail view is found by its hierarchy path under the mobile inventory.
                    var view = mobileInventory.transform.Find("Surface/Inspector/DetailView") as RectTransform;
                    var content = view.Find("Content") as RectTransform;
                    Text text = content.GetComponentInChildren<Text>();
                    var corners = new Vector3[4];
                    // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so
                    // indices 0 and 2 give the text's horizontal extent.
                    text.rectTransform.GetWorldCorners(corners);
                    var left = view.InverseTransformPoint(corners[0]);
                    var right = view.InverseTransformPoint(corners[2]);
                    // Both edges are brought into the view's local space and need a 7-unit margin.
                    // For example, with a view rect from -200 to 200 the text must lie within -193
                    // to 193.
                    Check(left.x >= view.rect.xMin + 7f && right.x <= view.rect.xMax - 7f, "Details left/right text bounds inside mask " + size + " repeat " + repeat);
                    Check(text.text.Contains("Signal Headset") && text.text.Contains("Life") && text.text.Contains("Armor"), "Headset name/stats retained");
                    Log("DETAIL_BOUNDS " + size + " repeat=" + repeat + " view=" + view.rect + " textX=" + left.x + ".." + right.x + " contentHeight=" + content.rect.height);

                    if (repeat == 0)
                        yield return Shot("details_" + size.x + "x" + size.y, true);

                    // Scroll shows a different vertical view without ever visibly moving text sideways.
                    var scroll = view.GetComponent<ScrollRect>();
                    // A verticalNormalizedPosition of 0 scrolls to the bottom and 1 to the top.
                    // The check after scrolling back needs the content's x anchor to stay within
                    // 0.1 of zero.
                    scroll.verticalNormalizedPosition = 0f;
                    yield return Frames(4);
                    if (repeat == 0)
                        yield return Shot("details_bottom_" + size.x + "x" + size.y, true);
                    scroll.verticalNormalizedPosition = 1f;
                    yield return Frames(3);
                    Check(Mathf.Abs(content.anchoredPosition.x) < 0.1f, "Vertical scrolling never moves details horizontally");

                    Resume();
                    yield return Frames(3);
                }
            }
            // The sweep leaves the window at 1600x1000 with touch controls off before the lighting
            // shots.
            Screen.SetResolution(1600, 1000, false);
            Prefs.touchControls = 0;
            yield return Frames(10);

            // Lighting/tint comparison: one paused gameplay frame per player.
            foreach (string player in new[] { "seltavik", "angela", "lyra" })
            {
                NewGame(player);
                yield return Frames(3);
                menus.PendingContinue();
                yield return Frames(4);
                // Pausing and clearing menus, toasts and comms leaves only the lit scene in each
                // player frame.
                mode = GameMode.Pause;
                menus.Clear();
                hud.ClearToast();
                hud.ClearComms();
                yield return Shot("lighting_" + player, true);
            }

            // Airborne burst versus occluded player silhouette.
            mode = GameMode.Play;
            // The bear spawns 45 units below the hero, and moveSpeed 0 keeps it there so the two
            // stay overlapped.
            Foe overlap = SpawnEnemy("bear", hero.Position + new Vector2(0, -45));
            overlap.moveSpeed = 0f;
            hero.burning = 3f;
            // Updating both animations with zero delta applies the burning state without advancing
            // time.
            hero.UpdateAnimation(0f);
            overlap.UpdateAnimation(0f);
            mode = GameMode.Pause; // freezes the scene so the captured frame is reproducible
            yield return Frames(2);
            var silhouette = hero.transform.Find("Body/PlayerSilhouette").GetComponent<SpriteRenderer>();
            Check(silhouette.enabled && silhouette.sprite != null, "Occluded/burning player has matching foreground silhouette");
            yield return Shot("player_occluded", true);
            // All twenty labels share the bear's entity id: twelve non-critical hits of 7 and
            // eight critical hits of 9. The check expects them to merge into exactly two active
            // Damage labels.
            EntityId owner = overlap.GetEntityId();
            for (int i = 0; i < 12; i++) labels.Spawn(hero.Center, 7, false, false, false, owner);
            for (int i = 0; i < 8; i++) labels.Spawn(hero.Center, 9, true, false, false, owner);
            labels.Refresh(0f);
            int damageLabels = 0;
            foreach (var text in labels.GetComponentsInChildren<Text>())
                if (text.name == "Damage" && text.gameObject.activeInHierarchy) damageLabels++;
            Check(damageLabels == 2, "Twenty same-actor hits consolidate into regular and critical totals");
            yield return Shot("consolidated_feedback", true);
            hero.burning = 0f;
            // The bear is moved 500 units away so the burst frame tests the silhouette against the
            // bursts alone.
            overlap.Position += new Vector2(500, 0);
            for (int i = 0; i < 3; i++)
                Burst(hero.Center, 130f, new Color(0.55f, 0.5f, 1f), 0.7f, 3);
            hero.UpdateAnimation(0f);
            yield return Frames(2);
            // Besides being enabled, the silhouette must sit on layer 9.
            Check(silhouette.gameObject.layer == 9 && silhouette.enabled, "Player silhouette renders above overlapping airborne bursts");
            yield return Shot("player_bursts", true);

            Log(failures == 0 ? "POLISH_CAPTURE_PASS" : "POLISH_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        // Exports the game's sprite art: every texture once as a PNG, plus each
        // character's clips and the clip that every state and direction plays.
        private IEnumerator SpriteAudit()
        {
            // The sprite kinds to audit are the fixed list plus every profile sprite not already
            // in it. kinds.Count in the final log counts these merged entries.
            yield return Frames(3);
            string root = OutDir();
            string texDir = Path.Combine(root, "textures");
            Directory.CreateDirectory(texDir);
            var kinds = new List<string> { "seltavik", "angela", "paladin", "lyra", "lyra_mech",
                "codebreaker", "sam_warden69", "patchwork_titan", "patchwork_fighter",
                "carnage_dragon", "carnage_fusion", "bleed_gamer", "bleed_enforcer", "bleed_trooper" };
            foreach (var p in GameData.Profiles.Values)
                if (!kinds.Contains(p.sprite)) kinds.Add(p.sprite);

            // Each texture is exported once: the first frame that uses it gets id t0, the next new
            // texture t1, and so on, and later frames reuse that id.
            var textures = new Dictionary<Texture2D, string>();
            var json = new StringBuilder("{\n");
            bool firstKind = true;
            foreach (string kind in kinds)
            {
                SpriteSet set = null;
                // A failing or null SpriteLibrary.Get is recorded as a failed check, and that kind
                // is left out of sprites.json.
                try { set = SpriteLibrary.Get(kind); }
                catch (Exception e) { Check(false, "AUDIT " + kind + " failed: " + e.Message); }
                if (set == null) { Check(false, "AUDIT " + kind + " has no sprite set"); continue; }
                // The first flags put commas only between entries, so the hand-built JSON stays
                // valid.
                if (!firstKind) json.Append(",\n");
                firstKind = false;
                // The round-trip R format and the invariant culture write scale with a dot decimal
                // point and enough digits to read it back exactly.
                json.Append("\"" + kind + "\": {\"scale\": " +
                    set.scale.ToString("R", CultureInfo.InvariantCulture) + ", \"clips\": {");
                bool firstClip = true;
                foreach (var entry in set.clips)
                {
                    Check(entry.Value.frames.Length > 0, kind + " " + entry.Key + " has frames");
                    if (!firstClip) json.Append(", ");
                    firstClip = false;
                    json.Append("\"" + entry.Key + "\": {\"fps\": " +
                        entry.Value.fps.ToString(CultureInfo.InvariantCulture) +
                        ", \"loop\": " + (entry.Value.loop ? "true" : "false") + ", \"frames\": [");
                    for (int f = 0; f < entry.Value.frames.Length; f++)
                    {
                        Sprite s = entry.Value.frames[f];
                        if (f > 0) json.Append(", ");
                        // A missing frame is written as JSON null so the frame indices of the rest
                        // still line up.
                        if (s == null) { Check(false, kind + " " + entry.Key + " frame " + f + " is missing"); json.Append("null"); continue; }
                        if (!textures.TryGetValue(s.texture, out string id))
                        {
                            id = "t" + textures.Count;
                            textures[s.texture] = id;
                            ExportTexture(s.texture, Path.Combine(texDir, id + ".png"));
                        }
                        Rect r = s.rect;
                        // Each frame becomes [id, x, y, width, height, pivotX, pivotY], for
                        // example ["t0", 0, 64, 32, 32, 16, 0].
                        json.AppendFormat(CultureInfo.InvariantCulture,
                            "[\"{0}\", {1}, {2}, {3}, {4}, {5}, {6}]",
                            id, r.x, r.y, r.width, r.height, s.pivot.x, s.pivot.y);
                    }
                    json.Append("]}");
                }
                json.Append("}, \"plays\": {");
                bool firstPlay = true;
                // For every state and direction, the clip that set.Get picks is matched back to
                // its name by reference. If it is not among set.clips, an empty string is written.
                foreach (string state in AuditStates)
                    foreach (string dir in Dirs.Names)
                    {
                        Clip clip = set.Get(state, dir);
                        string name = "";
                        foreach (var c in set.clips) if (ReferenceEquals(c.Value, clip)) { name = c.Key; break; }
                        if (!firstPlay) json.Append(", ");
                        firstPlay = false;
                        json.Append("\"" + state + "_" + dir + "\": \"" + name + "\"");
                    }
                json.Append("}}");
                // Yielding once per kind spreads the export over frames.
                yield return null;
            }
            json.Append("\n}\n");

            // textures.json maps each short id back to the source texture's name.
            var texturesJson = new StringBuilder("{");
            bool firstTex = true;
            foreach (var kv in textures)
            {
                if (!firstTex) texturesJson.Append(", ");
                firstTex = false;
                texturesJson.Append("\"" + kv.Value + "\": \"" + kv.Key.name + "\"");
            }
            texturesJson.Append("}");
            File.WriteAllText(Path.Combine(root, "sprites.json"), json.ToString());
            File.WriteAllText(Path.Combine(root, "textures.json"), texturesJson.ToString());
            Check(SpriteLibrary.FixesSkipped == 0, "animation fix rectangles still match their frames");
            Log((failures == 0 ? "SPRITE_AUDIT_PASS" : "SPRITE_AUDIT_FAIL failures=" + failures) + " kinds " + kinds.Count + " textures " + textures.Count + " fixes applied " + SpriteLibrary.FixesApplied + " skipped " + SpriteLibrary.FixesSkipped);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// ReadPixels reads from the active RenderTexture, so the texture is first blitted into a
        /// temporary ARGB32 sRGB target of the same size. That target is made active and read, and
        /// the previous active one is restored before release. The CPU copy is encoded to PNG and
        /// then destroyed.
        /// </summary>
        private static void ExportTexture(Texture2D tex, string path)
        {
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, copy.EncodeToPNG());
            Destroy(copy);
        }

        // ---------------------------------------------------------------- story capture

        // Jumps through the given lines of one cutscene and shoots each of them.
        private IEnumerator SceneShots(string scene, int[] lineIndices, string prefix)
        {
            ShowStory(scene);
            yield return Seconds(0.4f);
            foreach (int line in lineIndices)
            {
                if (cutscene == null) break;
                cutscene.Jump(line);
                yield return Seconds(4.2f);
                yield return Shot(prefix + "_" + line.ToString("00"), true);
            }
            cutscene?.Skip();
            yield return Frames(3);
        }

        // Cutscene frames, the live decision console, the comms and the
        // lookout and relay menus.
        private IEnumerator StoryCapture()
        {
            // Shoots five cutscenes, then emits arc beats for the decision console and comms, then
            // sets story state and opens the lookout and capital haven menus.
            yield return Frames(5);
            Prefs.difficulty = 1;
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(4);
            // automated is turned off for the story section and set back to true before logging.
            automated = false;
            yield return SceneShots("prologue", new[] { 0, 8, 10, 11, 12 }, "st_01_prologue");
            yield return SceneShots("relay", new[] { 1, 4 }, "st_02_relay");
            yield return SceneShots("surrender", new[] { 0, 3, 4 }, "st_03_surrender");
            yield return SceneShots("nightfire_fate", new[] { 0, 2 }, "st_04_nightfire_fate");
            yield return SceneShots("ending", new[] { 1, 2, 5, 9, 10 }, "st_05_ending");

            EnterPlay();
            // Arc progress is reset before the emits below: seen entries starting with arc: are
            // removed and the story flags are cleared.
            NarrativeCatalog.List("seen").RemoveAll(o => J.S(o).StartsWith("arc:"));
            StoryArcs.Flags.Clear();
            EmitArc("1:0:clear:begin");
            yield return Seconds(1.2f);
            yield return Shot("st_06_decision_console", true);
            // The decision is resolved with hand before the next arc is emitted, so the console
            // doesn't carry into the comms shot.
            ResolveDecision("nf_console", "1:0:clear:begin", "hand");
            Resume();
            hud.ClearComms();
            EmitArc("2:0:trace:0");
            yield return Seconds(1.5f);
            yield return Shot("st_07_comms_sam_route", true);
            stage = 4;
            // capital_found and the two decisions are set before entering the haven, so the
            // lookout and relay screens open with them in place.
            Prefs.gateway["capital_found"] = true;
            StoryArcs.Decide("angela_crossing", "bypass");
            StoryArcs.Decide("lyra_archive", "private");
            EnterHaven(false, "lookout");
            yield return Seconds(0.8f);
            // The same Angela conversation is shown at index 0 and index 1 for the two lookout
            // shots.
            LookoutTalk("angela", 0);
            yield return Seconds(0.4f);
            yield return Shot("st_08_lookout_lightstorm", true);
            LookoutTalk("angela", 1);
            yield return Seconds(0.4f);
            yield return Shot("st_09_lookout_lightstorm_more", true);
            SwitchHaven("capital");
            yield return Seconds(0.6f);
            CapitalRelayMenu();
            yield return Seconds(0.4f);
            yield return Shot("st_10_sam_relay", true);
            Resume();
            automated = true;
            Log(failures == 0 ? "STORY_CAPTURE_PASS" : "STORY_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }
    }
}
