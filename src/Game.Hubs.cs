/*
 * Runs the safehouse hubs, the chapter-one Comic-Con recovery beats, the banking of a finished
 * recovery contract, screenshots, and the scripted hub test and capture runs. Safehouse state sits
 * in InHaven, HavenSite and the Prefs.gateway keys "hub_site", "capital_found" and "hub_return".
 * SwitchHaven only rebuilds the stage when the hero is already inside a haven, and hands off to
 * EnterHaven otherwise. The Comic-Con beats share comicWaiting and comicReveal: ComicStageReady
 * resets them and builds the props, ComicPrepare queues a lesson, and ComicReady then runs that
 * lesson's reveal over several frames before recording it in the "seen" list. CompleteContract
 * works on the live deadnet run record and returns early unless one is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ---------------------------------------------- safehouses: Arlington, the Capital Refuge and the lookout
        public bool InHaven { get; private set; }
        /// <summary>
        /// Only "capital" and "lookout" get their own titles; any other HavenSite value reads as
        /// Arlington Haven.
        /// </summary>
        public string HavenTitle => HavenSite == "capital" ? "Capital Refuge" : HavenSite == "lookout" ? "Breakline Lookout" : "Arlington Haven";
        /// <summary>The capital and the lookout open once the refuge is found, or for good after the campaign.</summary>
        bool CapitalAvailable => J.B(Prefs.gateway, "capital_found", false) || Prefs.campaignComplete || Prefs.fullCampaignCompleted;

        /// <summary>Pause-menu travel: the transit panel inside a safehouse, otherwise the trip there.</summary>
        public void HavenTransit()
        {
            // Inside a safehouse the pause menu opens the travel panel. Outside one, the game
            // first leaves the pause and then enters a haven.
            if (InHaven) { TravelMenu(); return; }
            Resume();
            // The capital is picked only when the stage is above 3 and the capital is open. At
            // stage 2, for example, this goes to Arlington even if the refuge was already found.
            EnterHaven(false, stage > 3 && CapitalAvailable ? "capital" : "arlington");
        }

        /// <summary>
        /// Moves between safehouses without touching hub_return, so leaving any of them still
        /// returns to the campaign spot saved on entry.
        /// </summary>
        void SwitchHaven(string site)
        {
            // Outside any haven, switching simply enters the chosen site through EnterHaven.
            if (!InHaven) { EnterHaven(false, site); return; }
            // Arlington is always reachable; the capital and the lookout are refused until
            // CapitalAvailable holds.
            if (site != "arlington" && !CapitalAvailable) { Toast("The Capital relay opens after The Purge Route"); return; }
            FinishLookoutPractice(false);
            // The snapshot and hp are taken before BuildHavenStage and put back after it, so the
            // hero keeps the same state across the switch.
            var snap = hero.Snapshot();
            float hp = hero.hp;
            // Unknown names fall back to "arlington", so HavenSite only ever gets one of three
            // values here.
            HavenSite = site == "lookout" ? "lookout" : site == "capital" ? "capital" : "arlington";
            Prefs.gateway["hub_site"] = HavenSite;
            BuildHavenStage();
            hero.Restore(snap);
            // Hp is capped after the restore; a saved 140 with a maxHp of 120 comes back as 120.
            hero.hp = Mathf.Min(hp, hero.maxHp);
            EnterPlay();
            SaveLoadout(true);
            Toast(HavenTitle.ToUpperInvariant() + " • " + (HavenSite == "lookout" ? "The Breakline is on watch" : "Sanctuary established"));
        }

        /// <summary>Reached at the start of Arcade Crown: the refuge is found and entered.</summary>
        void DiscoverCapital()
        {
            // The toast shows only on the first discovery. The flag is then set every time, so
            // later calls stay silent.
            if (!J.B(Prefs.gateway, "capital_found", false)) Toast("CAPITAL REFUGE FOUND • Sam's relay links both safehouses");
            Prefs.gateway["capital_found"] = true;
            EnterHaven(false, "capital");
        }

        void CapitalRelayMenu()
        {
            int level = RestorationLevel();
            // The news stage is the "stage" stored in hub_return, falling back to the current
            // stage and clamped to 0..5; the panel shows only the last news line.
            var news = StoryArcs.RefugeNews(Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5), Prefs.campaignComplete);
            var options = new List<(string, Action)> { ("TO THE BREAKLINE LOOKOUT", () => SwitchHaven("lookout")), ("TRAVEL TO ARLINGTON HAVEN", () => SwitchHaven("arlington")) };
            // Recovery contracts appear in the relay only once EndgameAccount.Unlocked() is true.
            if (EndgameAccount.Unlocked()) options.Add(("RECOVERY CONTRACTS", ShowContracts));
            options.Add(("BACK", Resume));
            menus.ShowPanel("SAM / CAPITAL RELAY", "The relay keeps the refuge, the lookout and Arlington on one line.\n\nRestoration level " + level + " of " + RestorationMilestones.Length + "."
                + (news.Count > 0 ? "\n\n" + news[news.Count - 1] : ""), options, "sam");
        }

        /// <summary>One line of a Breakline member's talk, with MORE while lines remain.</summary>
        void LookoutTalk(string member, int line)
        {
            // The talk follows the campaign stage stored in hub_return (or the current stage if it
            // has none), clamped to 0..5.
            int storyStage = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            var lines = StoryArcs.HubTalk(member, storyStage, Prefs.campaignComplete, chosen);
            // Hero classes show their class name in upper case; any other member shows its
            // narrative speaker name.
            string name = GameData.Classes.TryGetValue(member, out var c) ? c.name.ToUpperInvariant() : NarrativeCatalog.Speaker(member);
            if (lines.Count == 0) { Toast(name + " is busy on the watch floor"); return; }
            line = Mathf.Clamp(line, 0, lines.Count - 1);
            var options = new List<(string, Action)>();
            if (line + 1 < lines.Count) options.Add(("MORE", () => LookoutTalk(member, line + 1)));
            options.Add(("BACK", Resume));
            menus.ShowPanel("BREAKLINE / " + name, lines[line], options, member);
        }

        /// <summary>The other heroes stand on the lookout floor; Codebreaker joins from the Build Farm on.</summary>
        void AddLookoutHeroes()
        {
            int storyStage = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            int slot = 0;
            foreach (var pair in GameData.Classes)
            {
                // The chosen hero is left out. Codebreaker stands here only from story stage 4, or
                // once the campaign is complete.
                if (pair.Key == chosen || (pair.Key == "codebreaker" && storyStage < 4 && !Prefs.campaignComplete)) continue;
                // Heroes line up 4 cells apart from cell (46,16), at x = 46, 50, 54 and so on,
                // each snapped to the nearest walkable point.
                Vector2 pos = world.NearestWalkable(Iso.World(new Vector2(46 + slot++ * 4, 16)));
                // The "hub_hero_" key prefix is what CapitalHubChecks counts to confirm the
                // Breakline is present.
                pickups.Add(Pickup.CreateService(this, actorsRoot, pos, "hub_hero_" + pair.Key, "TALK / " + pair.Value.name.ToUpperInvariant(), "hero:" + pair.Key, ""));
            }
        }

        // ---------------------------------------------- Comic-Con 69 (chapter 1)
        const float ComicRevealSeconds = 1.15f;
        public float ComicReveal => comicReveal;

        /// <summary>The recovery step an authored beat opens, or "" for none; the boss beat holds the signal.</summary>
        static string ComicLesson(Dictionary<string, object> beat)
        {
            // Only comic69 beats without an expansion_id qualify. A boss role takes precedence
            // over the authored index.
            if (!J.B(beat, "comic69") || J.Has(beat, "expansion_id")) return "";
            if (J.S(beat, "role") == "boss") return "signal";
            // Authored indexes 1, 3 and 5 map to the three shutters; any other index opens
            // nothing.
            switch (J.I(beat, "authored_index", -1)) { case 1: return "rescue"; case 3: return "attendees"; case 5: return "exhibition"; default: return ""; }
        }
        /// <summary>
        /// Completion lives in the narrative "seen" list under a "comic69:" prefix, which
        /// ComicReady and ComicDefeated also write.
        /// </summary>
        bool ComicDone(string id) { return NarrativeCatalog.Has("seen", "comic69:" + id); }

        /// <summary>Builds the hall shutters and the stage console, open or locked from the seen flags.</summary>
        void ComicStageReady()
        {
            // The state is cleared before the early return, so leaving chapter one or entering a
            // haven drops any stale shutters, console or pending reveal.
            comicShutters.Clear(); comicControl = null; comicTransmission = null; comicWaiting = ""; comicReveal = 0f;
            if (stage != 0 || InHaven) return;
            foreach (object raw in beats)
            {
                var beat = J.Obj(raw);
                string lesson = ComicLesson(beat);
                if (lesson.Length == 0) continue;
                // Each prop stands 90 units above its beat's zone anchor, with the zone index
                // clamped to the valid range, and is snapped to a walkable point.
                Vector2 at = world.NearestWalkable(Iso.World(world.zones[Mathf.Clamp(J.I(beat, "zone"), 0, world.zones.Count - 1)].at) + new Vector2(0f, 90f));
                var o = new GameObject("Comic_" + lesson); o.transform.SetParent(levelRoot, false); o.transform.position = at;
                var prop = o.AddComponent<ComicProp>();
                prop.cells.Add(Iso.Cell(at));
                prop.statusLight = Lights.Attach(o.transform, V.Hex("ff5a4a"), 90f, .6f, new Vector2(0f, 40f));
                // The signal beat becomes the stage console and gets a text plate; every other
                // lesson is stored in comicShutters under its lesson name.
                if (lesson == "signal") { comicControl = prop; comicTransmission = labels.AddPlate(o.transform, new Vector2(0f, 110f), "", UI.Gold); }
                else comicShutters[lesson] = prop;
                // The starting state comes from the seen flags, so recoveries already finished
                // come back open when the stage is rebuilt.
                SetComic(lesson, ComicDone(lesson));
            }
        }
        void SetComic(string lesson, bool open)
        {
            // An unknown lesson, or a console that was never built, finds no prop and changes
            // nothing.
            var prop = lesson == "signal" ? comicControl : comicShutters.TryGetValue(lesson, out var p) ? p : null;
            if (prop == null) return;
            prop.open = open;
            // The status light switches between its open and locked colours.
            Lights.Set(prop.statusLight, open ? V.Hex("7dff9a") : V.Hex("ff5a4a"), 90f, .6f);
            if (prop == comicControl && comicTransmission != null) comicTransmission.text = open ? "SWEATBOX / ACTIVE TEST TRANSFER" : "STAGE CONSOLE / SIGNAL LOCKED";
        }
        void ComicPrepare(Dictionary<string, object> beat)
        {
            string lesson = ComicLesson(beat);
            // Beats with no lesson, or with one already done, queue nothing, so ComicReady lets
            // them clear at once.
            if (lesson.Length == 0 || ComicDone(lesson)) return;
            // A reveal of zero marks the next ComicReady call as the first tick of this lesson.
            comicWaiting = lesson; comicReveal = 0f;
        }

        /// <summary>
        /// Holds a beat's clear while its recovery plays: the shutter or console opens, its event
        /// plays, and the beat clears once the reveal has run.
        /// </summary>
        bool ComicReady(Dictionary<string, object> beat, float dt)
        {
            // With nothing queued, or for a beat outside Comic-Con, the clear is never held back.
            if (comicWaiting.Length == 0 || !J.B(beat, "comic69")) return true;
            // The prop opens and the story event fires only on the first tick, while comicReveal
            // is still zero.
            if (comicReveal <= 0f) { SetComic(comicWaiting, true); EmitStory("comic69_" + comicWaiting); }
            comicReveal += dt;
            // The beat is held for 1.15 s of dt, which is about 69 frames at 60 fps.
            if (comicReveal < ComicRevealSeconds) return false;
            // The lesson is added to the seen list only when it is missing, so it is never
            // duplicated; the save follows right after.
            if (!ComicDone(comicWaiting)) NarrativeCatalog.List("seen").Add("comic69:" + comicWaiting);
            comicWaiting = "";
            Prefs.Save(false);
            return true;
        }

        /// <summary>The Warden falls and is Sam again.</summary>
        void ComicDefeated(Foe foe)
        {
            // This acts only for the chapter-one boss, outside any haven, contract or Slam run,
            // and only until "sam" is seen.
            if (stage != 0 || foe != boss || InHaven || deadnet != null || slam != null || ComicDone("sam")) return;
            // Both the "human" and "sam" beats are marked seen, each only if it is missing.
            foreach (var id in new[] { "human", "sam" }) if (!ComicDone(id)) NarrativeCatalog.List("seen").Add("comic69:" + id);
            EmitStory("comic69_sam");
        }

        // ---------------------------------------------- recovery contracts
        /// <summary>Banks a finished contract once: materials, one Legendary-or-better item, a restoration point.</summary>
        void CompleteContract()
        {
            var r = deadnet;
            // The bossDefeated flag makes the payout happen once per run.
            if (r == null || r.bossDefeated) return;
            r.bossDefeated = true; r.running = false; r.finished = true;
            r.secured.Add(EndgameLoot.Make(chosen, r.depth, r.rng, r.targetSet, 3));
            r.materials = EndgameEconomy.ContractMaterials(r.contractRank, chosen);
            FlushDeadnetXp();
            // The account counters rise only when Bank accepts the "contract:<id>" ledger entry,
            // so a repeated entry is not counted twice.
            if (EndgameAccount.Bank("contract:" + r.id, r.secured, r.materials))
            {
                var data = EndgameAccount.Data();
                data["contracts_completed"] = J.I(data, "contracts_completed", 0) + 1;
                data["restoration"] = Restoration + 1;
                data["recovered_profiles"] = J.I(data, "recovered_profiles", 0) + r.profiles;
                data["tech_recovered"] = J.I(data, "tech_recovered", 0) + r.tech;
            }
            // Deliver returns how many items reached the backpack; zero is reported as the item
            // staying in the vault.
            int added = EndgameAccount.Deliver(hero);
            PresentRewards(r.secured);
            SaveLoadout(true);
            // The loop runs over a copy so each foe can be removed from foes while iterating.
            foreach (var f in new List<Foe>(Enemies())) { foes.Remove(f); Destroy(f.gameObject); }
            enemyFrame = -1;
            r.chestOpened = true; r.chestClock = Time.unscaledTime;
            // The exit portal is placed 160 units left of and 40 up from the hero, snapped to a
            // walkable point, and keyed "deadnet".
            var exit = Pickup.Create(this, actorsRoot, world.NearestWalkable(hero.Position + new Vector2(-160f, 40f)), "portal");
            exit.key = "deadnet";
            pickups.Add(exit);
            objective = "Contract complete • take the portal home";
            Toast("CONTRACT COMPLETE • " + ContractName(r.contract) + " • +" + r.materials + " materials • " + (added > 0 ? "item to your backpack" : "item in the vault"));
            sound.Play("chest");
        }

        /// <summary>Calls out the best of the secured items.</summary>
        void PresentRewards(List<Item> items)
        {
            if (items.Count == 0) return;
            Item best = items[0];
            // The highest rarity wins and the first item wins a tie; every item is also noted to
            // the HUD.
            foreach (var item in items) { hud.NoteUpgrade(item); if (item.rarity > best.rarity) best = item; }
            // Rarity is clamped to 0..5 for the name lookup. Three items read as "<best> + 2
            // more".
            hud.Streak(ItemCatalog.RarityNames[Mathf.Clamp(best.rarity, 0, 5)].ToUpperInvariant() + " SECURED", best.name + (items.Count > 1 ? " + " + (items.Count - 1) + " more" : ""));
        }

        // ---------------------------------------------- screenshots
        /// <summary>Writes &lt;out&gt;/&lt;name&gt;.png of the finished frame.</summary>
        IEnumerator Shot(string name, bool withUi)
        {
            // Waiting for the end of the frame means the frame is fully drawn before it is
            // captured.
            yield return new WaitForEndOfFrame();
            var tex = RenderScreenshot(withUi);
            File.WriteAllBytes(Path.Combine(OutDir(), name + ".png"), tex.EncodeToPNG());
            // The texture is destroyed once its PNG bytes are written.
            Destroy(tex);
        }

        /// <summary>Renders the camera into a readable texture; the overlay canvases join it for the one render when withUi.</summary>
        Texture2D RenderScreenshot(bool withUi)
        {
            int w = Screen.width, h = Screen.height;
            var rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            // Without withUi no canvases are touched and only the world is rendered.
            var canvases = withUi ? new[] { labelCanvas, hudCanvas, menuCanvas } : new Canvas[0];
            // In ScreenSpaceCamera mode the canvases are drawn by cam during the one Render call;
            // afterwards they are always set back to ScreenSpaceOverlay.
            foreach (var c in canvases) { c.renderMode = RenderMode.ScreenSpaceCamera; c.worldCamera = cam; c.planeDistance = 1f; }
            // The camera's own target is kept and restored so normal rendering carries on
            // afterwards.
            var target = cam.targetTexture;
            cam.targetTexture = rt;
            cam.Render();
            cam.targetTexture = target;
            foreach (var c in canvases) c.renderMode = RenderMode.ScreenSpaceOverlay;
            // RenderTexture.active is swapped in only for ReadPixels and then restored before the
            // temporary texture is released.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return tex;
        }

        // ---------------------------------------------- hub test and captures
        /// <summary>
        /// The capital refuge from discovery to departure: its services, Sam's relay, the lookout
        /// and its heroes, restoration props, and the campaign spot kept on leaving.
        /// </summary>
        IEnumerator CapitalHubChecks()
        {
            // Safety is where the run (re)starts: a fresh run, or the current encounter restarted.
            if (hero == null) { NewGame("seltavik"); yield return Frames(2); menus.PendingContinue(); }
            else RestartEncounter();
            // The campaign spot is noted before discovery so it can be compared after leaving the
            // safehouses.
            int spotStage = stage, spotEncounter = encounter;
            DiscoverCapital();
            yield return Frames(3);
            Check(CapitalAvailable && InHaven && HavenSite == "capital", "the capital refuge opens once discovered");
            var services = pickups.FindAll(p => p != null && p.kind == "service");
            foreach (string key in new[] { "hub_relay", "hub_lookout", "hub_travel" })
                Check(services.Exists(p => p.key == key), "the capital offers " + key);
            foreach (var service in services)
                Check(world.Reachable(hero.Position, service.Position), service.key + " is reachable in the capital");
            var relay = services.Find(p => p.key == "hub_relay");
            // Using the relay has to put the game into Pause; Resume then closes the panel.
            if (relay != null) { UseService(relay); Check(mode == GameMode.Pause, "Sam's relay opens its panel"); Resume(); }
            int restoration = Restoration;
            // Restoration is set to 0 and then to the last milestone, with the capital rebuilt
            // each time. Counting SpriteRenderers, inactive ones included, shows whether props
            // were added. The real value is restored afterwards.
            EndgameAccount.Data()["restoration"] = 0;
            SwitchHaven("capital");
            yield return Frames(2);
            int bare = levelRoot.GetComponentsInChildren<SpriteRenderer>(true).Length;
            EndgameAccount.Data()["restoration"] = RestorationMilestones[RestorationMilestones.Length - 1];
            SwitchHaven("capital");
            yield return Frames(2);
            int restored = levelRoot.GetComponentsInChildren<SpriteRenderer>(true).Length;
            Check(restored > bare, "restoration adds props to the capital (" + bare + " -> " + restored + ")");
            EndgameAccount.Data()["restoration"] = restoration;
            SwitchHaven("lookout");
            yield return Frames(3);
            var heroes = pickups.FindAll(p => p != null && p.key.StartsWith("hub_hero_"));
            // At least three hero pickups must stand on the lookout floor.
            Check(InHaven && HavenSite == "lookout" && heroes.Count >= 3, "the lookout holds the Breakline (" + heroes.Count + ")");
            SwitchHaven("arlington");
            yield return Frames(2);
            Check(InHaven && HavenSite == "arlington", "the relay returns to Arlington Haven");
            LeaveHaven();
            yield return Frames(2);
            // Leaving has to restore both the stage and the encounter that were noted before
            // discovery.
            Check(!InHaven && mode == GameMode.Play && stage == spotStage && encounter == spotEncounter,
                "leaving the safehouses returns to the campaign spot");
            Log("TEST: capital hub");
        }

        /// <summary>Capital refuge, Sam's relay, the lookout and the fully restored refuge, then back to the campaign.</summary>
        IEnumerator CapitalCapture()
        {
            // The refuge is marked found so the capture can enter the capital directly.
            Prefs.gateway["capital_found"] = true;
            KillAll();
            hud.ClearComms();
            yield return Frames(2);
            EnterHaven(true, "capital");
            yield return Seconds(.8f);
            Check(InHaven && HavenSite == "capital", "capture enters the capital refuge");
            yield return Shot("23_capital_refuge", true);
            CapitalRelayMenu();
            yield return Seconds(.4f);
            yield return Shot("24_sam_relay", true);
            Resume();
            SwitchHaven("lookout");
            yield return Seconds(.8f);
            yield return Shot("25_lookout", true);
            int restoration = Restoration;
            // Restoration is raised to the last milestone only for the restored shot, then set
            // back.
            EndgameAccount.Data()["restoration"] = RestorationMilestones[RestorationMilestones.Length - 1];
            SwitchHaven("capital");
            yield return Seconds(.8f);
            yield return Shot("26_capital_restored", true);
            EndgameAccount.Data()["restoration"] = restoration;
            LeaveHaven();
            yield return Frames(3);
        }

        /// <summary>--hub-capture: Arlington, its transit panel, then the capital and lookout shots.</summary>
        IEnumerator HubCapture()
        {
            yield return Frames(5);
            // The capture runs on difficulty 1 from a fresh "seltavik" game.
            Prefs.difficulty = 1;
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(4);
            RestartEncounter();
            EnterHaven(false, "arlington");
            yield return Seconds(.8f);
            Check(InHaven && HavenSite == "arlington", "capture enters Arlington Haven");
            yield return Shot("hub_01_arlington", true);
            HavenTransit();
            yield return Seconds(.4f);
            yield return Shot("hub_02_transit", true);
            Resume();
            LeaveHaven();
            yield return Frames(3);
            yield return CapitalCapture();
            Log(failures == 0 ? "HUB_CAPTURE_PASS" : "HUB_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            // The application exits with code 1 if any check failed, and 0 otherwise.
            Application.Quit(failures != 0 ? 1 : 0);
        }
    }
}
