/*
 * Runs in-game self-tests of the story and of the hero's walk animation, then logs a pass or fail
 * line and quits with exit code 1 when the failures count is nonzero. StoryTest runs in a fixed
 * order: static data checks, decision branch checks, hub talk checks, interruption and resume
 * checks, then a full campaign walk for each hero. Every result goes through Check. WalkCapture is
 * a separate entry point that steers the hero with a bot input through fixed movement scenarios,
 * writing one log line and one cropped JPEG per frame. Both share game state such as mode, hero,
 * storyTrace, walkFrame and walkScenario, so each run resets what it reads before using it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static SeltaVik.V;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>Every story row has a known speaker, fits its panel and can be reached;
        /// every decision has its trigger and follow-ups; every hero's key scenes resolve to keyframes.</summary>
        void StoryDataChecks()
        {
            // The miniboss keys count as valid speakers alongside Speakers, so a row voiced by a
            // boss passes the speaker check.
            var bosses = NarrativeCatalog.Obj("minibosses");
            // Collects every condition a row may legally require: a "decision=option" pair for
            // each option of each decision, plus every flag that some beat lists under "sets". For
            // example, decision "nf_console" with option "lock" adds "nf_console=lock".
            var decisionKeys = new HashSet<string>();
            foreach (var kv in StoryArcs.Decisions)
                foreach (var o in J.Arr(J.Obj(kv.Value), "options")) decisionKeys.Add(kv.Key + "=" + J.S(J.Obj(o), "id", ""));
            // Beats can raise flags through their "sets" lists, and those flag names are
            // satisfiable conditions too.
            foreach (var kv in StoryArcs.Beats)
                foreach (var add in J.Arr(kv.Value))
                    foreach (var s in J.Strings(J.Get(J.Obj(add), "sets"))) decisionKeys.Add(s);
            int total = 0;
            // Each tuple carries an origin label for messages, the row, and a flag that chooses
            // the full scene panel over the comms panel, going by how Item3 is used below.
            foreach (var scene in AllRows())
            {
                var origin = scene.Item1;
                var row = scene.Item2;
                bool full = scene.Item3;
                total++;
                // A row with no "who" is checked as speaker "eli".
                string who = J.S(row, "who", "eli");
                Check(Speakers.Contains(who) || bosses.ContainsKey(who), origin + " has a known speaker (" + who + ")");
                // The narrator may speak only in full scenes. A narrator row in the comms panel
                // fails.
                if (!full) Check(who != "narrator", origin + " keeps narrator lines out of the comms panel");
                // The width limit follows the panel: SceneLimit for full scenes, CommsLimit for
                // comms rows.
                int limit = full ? SceneLimit : CommsLimit;
                // The main text, the postgame text and every variant must each fit. Missing fields
                // come back as empty strings, which always pass the length test.
                var texts = new List<string>();
                texts.Add(J.S(row, "text", ""));
                texts.Add(J.S(row, "postgame", ""));
                foreach (var v in J.Obj(row, "variants").Values) texts.Add(J.S(v, ""));
                foreach (var text in texts)
                    Check(text.Length <= limit, origin + " line fits its panel (" + text.Length + " > " + limit + "): " + text.Substring(0, Mathf.Min(40, text.Length)));
                foreach (var text in texts)
                    Check(!text.ToUpperInvariant().Contains("TRAINING DATA"), origin + " no longer undoes the victory");
                Check(J.S(row, "caption", "").Length <= 260, origin + " caption fits");
                // Both "requires" and "unless" conditions must be reachable. Any "seen:" condition
                // is accepted without lookup, and the rest must appear in decisionKeys.
                foreach (var cond in J.Strings(J.Get(row, "requires")).Concat(J.Strings(J.Get(row, "unless"))))
                    Check(cond.StartsWith("seen:") || decisionKeys.Contains(cond), origin + " condition can be met: " + cond);
            }
            // Each decision's "key" must name an existing beat that triggers it. Each option needs
            // a follow-up beat named key + "#" + option id, for example key "K" with option "x"
            // needs beat "K#x".
            foreach (var kv in StoryArcs.Decisions)
            {
                var d = J.Obj(kv.Value);
                Check(StoryArcs.Beats.ContainsKey(J.S(d, "key", "")), kv.Key + " decision has a trigger beat");
                Check(J.S(d, "body", "").Length <= PanelLimit, kv.Key + " decision text fits the panel");
                foreach (var o in J.Arr(d, "options"))
                    Check(StoryArcs.Beats.ContainsKey(J.S(d, "key", "") + "#" + J.S(J.Obj(o), "id", "")), kv.Key + " option " + J.S(J.Obj(o), "id", "") + " has a follow-up");
            }
            // Every line in every hub_talk pool and act must fit PanelLimit. A failure names only
            // the pool, not the act.
            foreach (var pool in J.Obj(StoryArcs.Data, "hub_talk"))
                foreach (var act in J.Arr(pool.Value))
                    foreach (var l in J.Strings(J.Get(J.Obj(act), "lines")))
                        Check(l.Length <= PanelLimit, "hub line fits: " + pool.Key);
            // This covers 4 heroes times 10 key scenes, 40 pairs in all. Each pair must have lines
            // and resolve to at least two keyframes.
            foreach (var arcHero in new[] { "seltavik", "angela", "paladin", "lyra" })
                foreach (var key in new[] { "prologue", "relay", "aftermath", "crown_arrival", "surrender", "build_farm",
                                            "protocol", "carnage_intro", "ending", "overclock_unlock" })
                {
                    var scene = NarrativeCatalog.Scene(key, arcHero);
                    Check(scene.Count > 0, key + " has lines for " + arcHero);
                    Check(Cutscene.Frames(key, arcHero, scene).Count >= 2, key + " keyframes resolve for " + arcHero);
                }
            // nightfire_fate must resolve to exactly two keyframes for seltavik and have no lines
            // at all for angela.
            var fate = NarrativeCatalog.Scene("nightfire_fate", "seltavik");
            Check(Cutscene.Frames("nightfire_fate", "seltavik", fate).Count == 2, "nightfire_fate keyframes resolve");
            Check(NarrativeCatalog.Scene("nightfire_fate", "angela").Count == 0, "nightfire_fate is NightFire's alone");
            // total counts only the rows yielded by AllRows, not the decisions, hub lines or key
            // scenes checked after the loop.
            Log("TEST: story data checks over " + total + " rows");
        }

        /// <summary>A decision's chosen word changes its own scene and the next story notice.</summary>
        void StoryBranchChecks()
        {
            // Copies the session's flags so the finally block can put them back even if a check
            // throws midway.
            var before = new List<object>(StoryArcs.Flags);
            try
            {
                foreach (var kv in StoryArcs.Decisions)
                {
                    var key = kv.Key;
                    var d = J.Obj(kv.Value);
                    foreach (var o in J.Arr(d, "options"))
                    {
                        var id = J.S(J.Obj(o), "id", "");
                        // Clearing before each Decide isolates one option from every earlier
                        // choice, so a follow-up cannot pass on a flag left by another option.
                        StoryArcs.Flags.Clear();
                        StoryArcs.Decide(key, id);
                        // The follow-up is looked up as trigger key + "#" + option id for the
                        // decision's own hero, and it must yield at least one row.
                        Check(StoryArcs.Rows(J.S(d, "key", "") + "#" + id, J.S(d, "hero", "")).Count > 0, key + "=" + id + " follow-up plays");
                    }
                }
                // The same row key is read under opposite choices, so the assertions pair up:
                // "hold" must add the pinned line and "keys" must not.
                StoryArcs.Flags.Clear();
                StoryArcs.Decide("darius_keys", "hold");
                Check(StoryArcs.Rows("2:1:rescue_path:0", "angela").Exists(r => J.S(r, "text", "").Contains("pinned")), "holding the crossing pins the convoy");
                StoryArcs.Flags.Clear();
                StoryArcs.Decide("darius_keys", "keys");
                Check(!StoryArcs.Rows("2:1:rescue_path:0", "angela").Exists(r => J.S(r, "text", "").Contains("pinned")), "giving Tess the keys avoids the strike");
                StoryArcs.Flags.Clear();
                StoryArcs.Decide("lyra_archive", "public");
                // A public archive must yield exactly two rows for this key, not merely at least
                // one.
                Check(StoryArcs.Rows("4:0:evidence:0", "lyra").Count == 2, "a public archive puts contestants in the Build Farm");
                // The learned flag is set on top of the decision before the ending reaction is
                // read. The ending checks here run with both in place.
                StoryArcs.Set("lyra_learned");
                Check(StoryArcs.EndingReaction("lyra").Contains("published"), "Lyra's ending reflects publishing");
                StoryArcs.Flags.Clear();
                StoryArcs.Decide("angela_crossing", "main");
                StoryArcs.Set("angela_learned");
                // One flag state feeds two readers: the ending reaction and the stage-3 lookout
                // talk toward seltavik must both reflect deferring.
                Check(StoryArcs.EndingReaction("angela").Contains("probably"), "Lightstorm's ending reflects deferring");
                Check(StoryArcs.HubTalk("angela", 3, false, "seltavik")[0].Contains("probably"), "lookout talk remembers the crossing");
                StoryArcs.Flags.Clear();
                StoryArcs.Decide("nf_console", "lock");
                Check(StoryArcs.Rows("1:0:trace:clear", "seltavik").Exists(r => J.S(r, "text", "").Contains("froze")), "NightFire's lock traps Theo");
                StoryArcs.Flags.Clear();
                // With no flags at all, the paladin reaction is expected to fall back to a default
                // that still names Tess.
                Check(StoryArcs.EndingReaction("paladin").Contains("Tess"), "default ending reactions name the people");
                // At stage 0 without a rescue the news must be empty, and at stage 5 with a rescue
                // it must hold at least four items.
                Check(StoryArcs.RefugeNews(0, false).Count == 0 && StoryArcs.RefugeNews(5, true).Count >= 4, "refuge news only after the people are rescued");
            }
            finally
            {
                // Clear then AddRange restores the same contents in the same order, undoing every
                // Decide and Set above.
                StoryArcs.Flags.Clear();
                StoryArcs.Flags.AddRange(before);
            }
            Log("TEST: story branch checks");
        }

        /// <summary>
        /// Plays one hero's whole campaign under god mode, teleporting to each objective, killing
        /// enemies and collecting caches until the encounter counter advances, then taking each
        /// chapter's portal. Afterwards it compares storyTrace with the arc beats, scenes and
        /// events the run should have produced. A stalled encounter skips the rest of that
        /// chapter's beats, and a missing portal ends the chapter loop.
        /// </summary>
        IEnumerator StoryWalk(string heroKind)
        {
            // storyTrace is cleared so keys reached by a previous hero cannot satisfy this hero's
            // checks.
            storyTrace.Clear();
            NewGame(heroKind);                                  // every hero in turn
            yield return Frames(2);
            menus.PendingContinue.Invoke();                     // the prologue overlays the opening phase
            yield return Frames(3);
            ShowStory("prologue");
            // The prologue line count is fixed at 13 for every hero.
            Check(NarrativeCatalog.Scene("prologue", heroKind).Count == 13, heroKind + " prologue has its 13 lines");
            // The hero is raised to level 30 and the gear stats are recomputed before any
            // fighting.
            hero.level = 30;
            hero.RecalculateEquipment();
            // At the start of each chapter, stage is expected to equal s. A mismatch is logged but
            // the walk goes on.
            for (int s = 0; s < 6; s++)
            {
                Check(stage == s, heroKind + " reached chapter " + (s + 1));
                // Encounters are expected to advance one at a time: encounter i must become i + 1
                // before the next beat.
                for (int i = 0; i < beats.Count; i++)
                {
                    hero.godMode = true;                         // this walk tests content, not survival
                    // Up to three service lifts are taken on the way to one objective; a null
                    // from Lift means no lift is left and ends the loop.
                    for (int hop = 0; hop < 3; hop++)
                    {
                        // The objective position is snapped to the nearest walkable point before
                        // the hero is placed on it.
                        hero.Position = world.NearestWalkable(ObjectivePosition());
                        yield return Frames(3);
                        var lift = Lift();
                        if (lift == null) break;
                        lift.Collect();                          // the capstone walks like any pickup
                        yield return Frames(2);
                    }
                    // When the lifts did not start an encounter, the hero is moved onto the
                    // objective once more to trigger it.
                    if (!encounterActive) { hero.Position = world.NearestWalkable(ObjectivePosition()); yield return Frames(3); }
                    if (mode == GameMode.Pause) Resume();
                    bool escalated = false;                                 // WARDEN’s finale, watched first
                    // Up to 900 passes of 0.05 s each gives the encounter roughly 45 seconds. The
                    // loop stops as soon as encounter moves past i.
                    for (int t = 0; t < 900 && encounter == i; t++)
                    {
                        // Before the finale boss at tier 2 with no next tier pending is killed,
                        // its hp is dropped to 50% and then 20%, with a 0.3 s pause after each.
                        // This crosses each threshold separately, and escalated limits this to
                        // once per encounter.
                        if (!escalated && boss != null && !boss.dead && boss.IsFinale && boss.finaleTier == 2 && boss.finaleNext < 0)
                        {
                            boss.hp = boss.maxHp * 0.5f; yield return Seconds(0.3f);
                            boss.hp = boss.maxHp * 0.2f; yield return Seconds(0.3f);
                            escalated = true;
                        }
                        KillAll();
                        if (mode == GameMode.Pause) Resume();
                        // Leaving Play, for instance when a scene or brief opens, ends the loop.
                        // The check below then decides whether the encounter counted as cleared.
                        if (mode != GameMode.Play) break;
                        // Unopened mission or node pickups are collected only when no enemies
                        // remain.
                        var rest = pickups.Find(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened);
                        if (rest != null && Enemies().Count == 0) { hero.Position = rest.Position; rest.Collect(); }  // caches
                        yield return Seconds(0.05f);
                    }
                    // When encounter did not advance, a failure is recorded and the remaining
                    // beats of this chapter are skipped, but the portal search still runs.
                    if (encounter != i + 1)
                    {
                        Check(false, heroKind + " chapter " + (s + 1) + " encounter " + i + " clears");
                        break;
                    }
                }
                // A missing portal records a failure and abandons all later chapters.
                var portal = PortalPickup();
                if (portal == null)
                {
                    Check(false, heroKind + " chapter " + (s + 1) + " portal");
                    break;
                }
                hero.Position = portal.Position; yield return Frames(2);
                Interact();                                      // to the brief
                yield return Frames(2);
                // After the sixth chapter (s == 5) no continue is pressed. The brief is the last
                // step of the walk.
                if (s < 5)
                {
                    menus.PendingContinue.Invoke();
                    yield return Frames(3);
                }
            }
            Check(Prefs.campaignComplete, heroKind + " completes the campaign");
            // Builds the expected "decision=option" pairs. A non-empty ForcedChoice overrides the
            // decision's "default" option.
            var expectedDecisions = new HashSet<string>();
            foreach (var kv in StoryArcs.Decisions)
                expectedDecisions.Add(kv.Key + "=" + (ForcedChoice(kv.Key).Length > 0 ? ForcedChoice(kv.Key) : J.S(J.Obj(kv.Value), "default", "")));
            int expectedBeats = 0;
            foreach (var key in StoryArcs.Beats.Keys)
            {
                // A beat key containing '#' is an option follow-up and counts only when its
                // decision resolved to that option. For example "K#x" is expected only if the
                // decision for "K" ended on x. A key that starts with '#' has hash 0 and is
                // treated as a plain beat.
                int hash = key.IndexOf('#');
                if (hash > 0 && !expectedDecisions.Contains(StoryArcs.DecisionFor(key.Substring(0, hash)) + "=" + key.Substring(hash + 1))) continue;
                expectedBeats++;
                Check(storyTrace.Contains("arc:" + key), heroKind + " reaches arc beat " + key);
            }
            foreach (var kv in StoryArcs.Decisions)
                Check(StoryArcs.Decision(kv.Key).Length > 0, heroKind + " resolves decision " + kv.Key);
            // Cinematic scenes every hero must reach, each recorded in storyTrace as "cinema:" +
            // key.
            var shown = new List<string> { "prologue", "relay", "aftermath", "crown_arrival", "surrender", "build_farm",
                                           "protocol", "ending", "credits", "overclock_unlock", "queue_burn", "shelter_strike",
                                           "founder_record", "crew_release", "sovereign_network", "memory_names" };
            // Only seltavik has the nightfire_fate scene, matching the data check that angela
            // has no lines for it.
            if (heroKind == "seltavik") shown.Add("nightfire_fate");
            foreach (var key in shown)
                Check(storyTrace.Contains("cinema:" + key), heroKind + " reaches scene " + key);
            // Each of the six chapters must log its opening event, stage_0 through stage_5.
            for (int s = 0; s < 6; s++)
                Check(storyTrace.Contains("event:stage_" + s), heroKind + " hears the chapter " + (s + 1) + " opening");
            foreach (var key in new[] { "event:begin_0_7", "event:comic69_signal", "event:begin_1_3", "event:clear_1_3", "event:ranked_tyrant_defeat",
                                        "event:begin_2_11", "event:begin_3_11", "event:begin_5_11", "finale:transition_1", "finale:transition_2", "event:finale_escalate_2", "event:finale_escalate_3" })
                Check(storyTrace.Contains(key), heroKind + " reaches " + key);      // nothing skipped mid-boss
            Log("TEST: " + heroKind + " walk reached " + storyTrace.Count + " story keys (" + expectedBeats + " arc beats expected)");
            // Only arc, cinema and decision keys are printed, sorted, so traces from different
            // heroes line up.
            Log("  STORY TRACE " + heroKind + ": " + string.Join(" ", storyTrace.Where(k => k.StartsWith("arc:") || k.StartsWith("cinema:") || k.StartsWith("decision:")).OrderBy(k => k)));
        }

        /// <summary>A scene interrupted by quit or death resumes where it was, already
        /// seen lines stay seen, and an open decision waits before the credits move on.</summary>
        IEnumerator StoryInterruptionChecks()
        {
            // One hero is enough, because only scene persistence and decision handling are under
            // test here.
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            // automated is switched off for these checks. The finally block restores it, including
            // on the early yield break below, because a finally inside an iterator runs when the
            // iterator exits.
            bool wasAutomated = automated;
            automated = false;
            try
            {
                // A mid-chapter scene: jump to its closing line, save through Prefs, reload, continue.
                ShowStory("nightfire_fate");
                Check(cutscene != null && mode == GameMode.Story, "a mid-chapter scene opens");
                if (cutscene != null) cutscene.Jump(2);
                Check(Prefs.pendingStory == "nightfire_fate" && Prefs.storyLine == 2, "the scene saves its line");
                Prefs.Save(false);
                // The scene is aborted and dropped, so only the saved prefs can bring it back
                // after the reload.
                if (cutscene != null) cutscene.Abort();
                cutscene = null;
                Prefs.Load();
                Check(Prefs.pendingStory == "nightfire_fate" && Prefs.storyLine == 2, "the saved line survives a reload");
                ContinueGame();
                yield return Frames(2);
                menus.PendingContinue.Invoke();
                yield return Frames(3);
                Check(cutscene != null && cutscene.Index == 2, "Continue resumes the scene at the saved line");
                if (cutscene != null) cutscene.Skip();
                yield return Frames(2);
                // Skip must end the scene, return to Play and clear pendingStory.
                Check(cutscene == null && mode == GameMode.Play && Prefs.pendingStory == "", "skipping returns to play and clears the pending scene");
                // Reloading again proves the cleared pending scene was persisted, so Continue
                // opens no scene.
                Prefs.Load();
                ContinueGame();
                yield return Frames(2);
                menus.PendingContinue.Invoke();
                yield return Frames(3);
                Check(cutscene == null && mode == GameMode.Play, "a finished scene does not replay after reload");

                // The hand belongs to the scene it was given at.
                Prefs.pendingStory = "surrender"; Prefs.storyLine = 4;
                ShowStory("build_farm");
                Check(cutscene != null && cutscene.Index == 0, "a different scene starts from its first line");
                if (cutscene != null) cutscene.Skip();
                yield return Frames(2);

                // Nothing cast against an open panel, and the credits do not open on it.
                if (ForcedChoice("nf_console").Length > 0) { Log("TEST: decision panel check skipped (forced choice)"); yield break; }
                // Flags are cleared and the seen mark removed, so the beat counts as new and
                // nf_console as undecided.
                StoryArcs.Flags.Clear();
                NarrativeCatalog.List("seen").Remove("arc:1:0:clear:begin");
                // Emitting the beat is expected to pause on the open decision without marking the
                // beat seen.
                EmitArc("1:0:clear:begin");
                Check(mode == GameMode.Pause && StoryArcs.Decision("nf_console") == "" && !NarrativeCatalog.Has("seen", "arc:1:0:clear:begin"),
                      "an open decision is not marked seen");
                // After a reload the beat must still be unseen, so the decision will be offered
                // again.
                Prefs.Load();
                Check(!NarrativeCatalog.Has("seen", "arc:1:0:clear:begin"), "an open decision survives a reload unseen");
                // Resolving with "hand" must record the decision and the seen mark together.
                ResolveDecision("nf_console", "1:0:clear:begin", "hand");
                Resume();
                Check(StoryArcs.Decision("nf_console") == "hand" && NarrativeCatalog.Has("seen", "arc:1:0:clear:begin"), "resolving the decision records it");
                // Re-emitting a resolved beat must leave the game in Play, with no second panel.
                EmitArc("1:0:clear:begin");
                Check(mode == GameMode.Play, "a resolved decision is not offered again");
            }
            finally
            {
                automated = wasAutomated;
            }
            Log("TEST: story interruption checks");
        }

        /// <summary>Every party member has something to say at every asked stage, and the
        /// refuge news names only what has happened by then.</summary>
        IEnumerator StoryHubChecks()
        {
            // Five askers times four stages, each asking the four other members.
            foreach (var asker in new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" })
                foreach (int askedStage in new[] { 3, 4, 5, 6 })
                {
                    // Asked stage 6 means memory talk. The stage passed on is capped at 5, so
                    // stage 6 queries stage 5 with memory set.
                    bool memory = askedStage == 6;
                    foreach (var member in new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" })
                    {
                        if (member == asker) continue;
                        // Codebreaker is skipped only at asked stage 3, the one stage below 4
                        // without memory.
                        if (member == "codebreaker" && askedStage < 4 && !memory) continue;
                        var lines = StoryArcs.HubTalk(member, Mathf.Min(askedStage, 5), memory, asker);
                        Check(lines.Count > 0, member + " has lookout talk for " + asker + " at stage " + askedStage);
                    }
                }
            // A single frame yield between the talk checks and the news check.
            yield return null;
            // At stage 4 without a rescue, no news item may contain either of the two later names.
            Check(StoryArcs.RefugeNews(4, false).TrueForAll(n => !n.Contains("Noor") && !n.Contains("memorial")),
                  "refuge news at the Build Farm stage stays in its time");
            Log("TEST: story hub checks");
        }

        /// <summary>
        /// Entry point for the story suite. It waits 5 frames, then runs the checks and walks in a
        /// fixed order, and quits with exit code 1 on any failure.
        /// </summary>
        IEnumerator StoryTest()
        {
            yield return Frames(5);
            Log("TEST: STORY-001 suite");
            StoryDataChecks();
            StoryBranchChecks();
            yield return StoryHubChecks();
            yield return StoryInterruptionChecks();
            // "--story-hero name" limits the walk to one hero. A flag with no value after it falls
            // back to all four arc heroes.
            var args = Environment.GetCommandLineArgs();
            int idx = Array.IndexOf(args, "--story-hero");
            var heroes = idx >= 0 && idx + 1 < args.Length ? new[] { args[idx + 1] }
                         : new[] { "seltavik", "angela", "paladin", "lyra" };
            foreach (var heroName in heroes)
                yield return StoryWalk(heroName);
            Log(failures == 0 ? "STORY_TEST_PASS" : "STORY_TEST_FAIL failures=" + failures);
            // The log is closed before quitting so its last lines are written.
            if (log != null) log.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Captures one frame after rendering finishes: it renders the presentation into a
        /// temporary texture, reads it back, crops around the hero and writes a JPEG.
        /// </summary>
        IEnumerator WalkShot(string heroKind)
        {
            yield return new WaitForEndOfFrame();
            var rt = RenderTexture.GetTemporary(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
            presentation.RenderPreview(rt);
            // The active render texture is saved and restored around ReadPixels, so later
            // rendering keeps its target.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            // One body-width of the play scene, centred on where the rendered hero stands (centre, 40
            // texels above the focus point — Presentation's framing contract): a +x motion moves the
            // body to the right half and a -x motion to the left, so mirrored or reversed frames show.
            float ppu = Screen.height / (2f * cam.orthographicSize);
            // ppu is screen pixels per world unit. For example, with a height of 720 and an
            // orthographic size of 360, ppu is 1, bodyRow is 360 − 40 = 320 and cy0 is 260, within
            // the clamp range of 0 to 720 − 380 = 340.
            int bodyRow = Mathf.RoundToInt(Screen.height / 2f - 40f * ppu);
            // The crop is 360 by 380 texels, shrunk to the screen when the screen is smaller. The
            // clamps keep the crop inside the texture.
            int cw = Mathf.Min(360, tex.width), ch = Mathf.Min(380, tex.height);
            int cx0 = Mathf.Clamp(tex.width / 2 - cw / 2, 0, tex.width - cw);
            int cy0 = Mathf.Clamp(bodyRow - 60, 0, tex.height - ch);
            var crop = new Texture2D(cw, ch, TextureFormat.RGB24, false);
            crop.SetPixels(tex.GetPixels(cx0, cy0, cw, ch, 0)); crop.Apply();
            // Only the first frame of each hero checks contrast: every 97th pixel's red channel is
            // sampled, and the range must exceed 10.
            if (walkFrame == 0)
            {
                var px = crop.GetPixels32();
                int mn = 255, mx = 0;
                for (int i = 0; i < px.Length; i += 97) { mn = Mathf.Min(mn, px[i].r); mx = Mathf.Max(mx, px[i].r); }
                Check(mx - mn > 10, heroKind + " walk capture contains a rendered scene");
            }
            var dir = System.IO.Path.Combine(OutDir(), heroKind);
            System.IO.Directory.CreateDirectory(dir);
            // Files are named "<scenario>_<frame>.jpg" under the hero's folder, with the frame
            // padded to four digits and quality 88. walkFrame keeps counting across scenarios
            // within one hero.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, walkScenario + "_" + walkFrame.ToString("0000") + ".jpg"), crop.EncodeToJPG(88));
            // Both textures are destroyed on every call. Nothing persists between captures.
            Destroy(tex); Destroy(crop);
        }

        /// <summary>
        /// Per frame, waits one frame, checks foot contact when the hero is in a walking pose,
        /// appends a log line, captures a shot, then advances walkFrame.
        /// </summary>
        IEnumerator WalkFrames(string heroKind, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
                if (hero.WalkingPose)
                {
                    var foot = Mathf.Abs(hero.VisualFootHeight);
                    // A NaN foot height, or an absolute height above 0.15, fails the frame. The
                    // worst value is kept in maxFootError.
                    Check(!float.IsNaN(foot) && foot <= 0.15f, heroKind + " " + walkScenario + " frame " + walkFrame + " feet planted: " + foot);
                    maxFootError = Mathf.Max(maxFootError, foot);
                    groundedFrames++;
                }
                // The line holds hero, scenario, padded frame, animation debug text, position to
                // whole units and facing to two decimals.
                walkLog.WriteLine(string.Format("{0} {1} {2:0000} {3} pos({4:0},{5:0}) face({6:0.00},{7:0.00})", heroKind, walkScenario, walkFrame, hero.AnimDebug, hero.Position.x, hero.Position.y, hero.facing.x, hero.facing.y));
                yield return WalkShot(heroKind);
                walkFrame++;
            }
        }

        /// <summary>Drive the deployed presentation itself and capture each hero's walk: moving
        /// while attacking, an eight-direction ring in the open refuge, motion effects off, the transformed
        /// form, start/stop, a turn, and click travel in the lookout.</summary>
        IEnumerator WalkCapture()
        {
            // Drives each hero through fixed scenarios with the bot input and captures every
            // frame, then quits with exit code 1 on any failure.
            yield return Frames(5);
            Prefs.difficulty = 1; Prefs.motionEffects = true;
            walkLog = new System.IO.StreamWriter(System.IO.Path.Combine(OutDir(), "walk_log.txt"), false) { AutoFlush = true };
            var args = Environment.GetCommandLineArgs();
            int hi = Array.IndexOf(args, "--hero");
            var heroes = hi >= 0 && hi + 1 < args.Length ? new[] { args[hi + 1] } : new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" };
            // captureFramerate 30 makes every frame advance game time by 1/30 s regardless of real
            // speed, so 36 frames are always 1.2 s of movement.
            Time.captureFramerate = 30; zoomOverride = 230f;            // zoomed body, steady frames
            var input = new BotInput();
            foreach (var heroKind in heroes)
            {
                NewGame(heroKind);                                  // every hero, the new body
                yield return Frames(2);
                menus.PendingContinue.Invoke();                     // past the prologue, into the world
                yield return Frames(4);
                hero.godMode = true;
                walkFrame = 0; groundedFrames = 0; maxFootError = 0;
                // Movement and attack now come from the bot input until Controls.Bot is cleared.
                Controls.Bot = input;
                // The aim point is fixed 400 units above the starting position while the hero
                // moves.
                autoAim = hero.Position + new Vector2(0, 400);      // attack and move together
                input.attack = true; walkScenario = "E_attack_move"; input.move = Vector2.right;
                yield return WalkFrames(heroKind, 36);              // two strides; bottom row stays fixed
                input.move = Vector2.left; yield return WalkFrames(heroKind, 36);
                input.attack = false; input.move = Vector2.zero; autoAim = null;
                yield return Frames(20);                             // stopped on a ready frame
                // The capital flag is set before EnterHaven goes to the capital site, which the
                // next check confirms.
                Prefs.gateway["capital_found"] = true;
                EnterHaven(true, "capital"); yield return Frames(4);
                Check(InHaven && HavenSite == "capital", heroKind + " walk fixture entered the open refuge");
                var origin = hero.Position;
                // Every facing is its own ring: walk each way in turn, so a direction whose pose looks
                // off cannot hide behind the same hero's other directions.
                walkScenario = "A_eight_dirs";
                // Eight directions at 45° steps. FromAngle(k · π / 4) gives 0 for k = 0 and π / 2
                // for k = 2.
                for (int k = 0; k < 8; k++)
                {
                    // Position and camera are reset, and the hero stands still for 6 frames, so
                    // each direction starts from rest at the same spot.
                    hero.Position = origin;
                    SnapCamera();
                    input.move = Vector2.zero;
                    yield return Frames(6);
                    input.move = FromAngle(k * Mathf.PI / 4f);
                    yield return WalkFrames(heroKind, 30);
                }
                hero.Position = origin;
                input.move = Vector2.zero;
                yield return Frames(6);
                // The low-motion path: capture the body itself, stepping right, then stopped.
                walkScenario = "F_motion_off";
                Prefs.motionEffects = false;
                hero.Position = origin;
                input.move = Vector2.right;
                yield return WalkFrames(heroKind, 36);
                input.move = Vector2.zero;
                yield return WalkFrames(heroKind, 12);              // stopped on a ready frame
                Prefs.motionEffects = true;
                // Only lyra and paladin get the transformed capture.
                if (heroKind == "lyra" || heroKind == "paladin")
                {
                    // The form has its own body now, so its walk is captured too.
                    hero.level = 30; hero.RecalculateEquipment();
                    // Full resource and a zero cooldown on slot 4 let Cast(4) start the form. The
                    // loop first waits out any busy state.
                    hero.resource = 100f; hero.cooldowns[4] = 0f;
                    while (hero.Busy) yield return null;
                    Check(hero.Cast(4), heroKind + " starts transformed walk fixture");
                    yield return Frames(18);
                    while (!(hero.InMech || hero.InProtocol) && hero.Busy) yield return null;
                    Check(hero.InMech || hero.InProtocol, heroKind + " form active");
                    walkScenario = "G_transformed";
                    for (int k = 0; k < 8; k++)
                    {
                        hero.Position = origin;
                        input.move = FromAngle(k * Mathf.PI / 4f);
                        yield return WalkFrames(heroKind, 12);
                    }
                    input.move = Vector2.zero;
                    Check(hero.InMech || hero.InProtocol, heroKind + " form remains active through eight directions");
                    yield return Frames(12);
                }
                walkScenario = "B_start_stop";                      // stepping on and back off the spot
                for (int k = 0; k < 3; k++)
                {
                    input.move = Vector2.right; yield return WalkFrames(heroKind, 10);
                    input.move = Vector2.zero; yield return WalkFrames(heroKind, 8);
                }
                hero.Position = origin;
                walkScenario = "C_turn_circle";                     // a lap, turning through every angle
                // 90 steps of 4°, one frame each, make a full lap in 90 frames, 3 s at 30 fps.
                for (int k = 0; k < 90; k++)
                {
                    input.move = FromAngle(k * Mathf.PI * 2f / 90f);
                    yield return WalkFrames(heroKind, 1);
                }
                input.move = Vector2.zero; yield return Frames(6);
                SwitchHaven("lookout"); yield return Frames(4);
                Check(InHaven && HavenSite == "lookout", heroKind + " click fixture entered the separate lookout");
                origin = hero.Position;
                // The bot input is detached so the click move is not overridden by held bot
                // controls.
                Controls.Bot = null;                                // a click is a press and release, not Space held down
                // Point-and-click as its own walk group — a traversable floor cell far from the
                // hero, walked to through the same TryMove path, sampled unaccelerated for its whole length.
                bool scheme = Prefs.clickToMove; Prefs.clickToMove = true;
                // Looks for a goal more than 900 units away, out of clear sight and reachable, so
                // the route has to bend around obstacles.
                hero.Position = origin;
                Vector2 goal = origin;
                // Zone anchors are tried first. The search takes the first match in list order.
                foreach (var zoneNode in world.zones)
                {
                    var cand = world.NearestWalkable(Iso.World(zoneNode.at));
                    if (Vector2.Distance(cand, origin) > 900f && !world.ClearSight(origin, cand) && world.Reachable(origin, cand)) { goal = cand; break; }
                }
                // The fallback scans every other cell in both axes. The goal == origin tests in
                // both loop conditions stop the scan at the first match.
                if (goal == origin)
                    for (int cy = 1; cy < world.depth - 1 && goal == origin; cy += 2)
                        for (int cx = 1; cx < world.width - 1 && goal == origin; cx += 2)
                            if (world.WalkableCell(cx, cy))
                            {
                                var cand = Iso.World(cx, cy);
                                if (Vector2.Distance(cand, origin) > 900f && !world.ClearSight(origin, cand) && world.Reachable(origin, cand)) goal = cand;
                            }
                walkScenario = "D_click_path";
                Check(Vector2.Distance(goal, origin) > 900f, heroKind + " obstructed click-path fixture found");
                hero.DebugClickMove(goal);
                // The walk must shorten the remaining distance by more than 100 units within 150
                // frames.
                float before = Vector2.Distance(hero.Position, goal);
                yield return WalkFrames(heroKind, 150);             // a full route, walked frame by frame, unaccelerated
                Check(Vector2.Distance(hero.Position, goal) < before - 100f, heroKind + " click path advances around obstacles");
                // The player's click-to-move setting is restored and the pointer intent cleared
                // before leaving.
                Prefs.clickToMove = scheme;
                hero.ClearPointerIntent();
                LeaveHaven();
                yield return Frames(3);
                // Grounded frames are summed over every scenario of this hero. Without the
                // transform the hero samples 72 + 240 + 48 + 54 + 90 + 150 = 654 frames, and more
                // than 250 must be in a walking pose.
                Check(groundedFrames > 250, heroKind + " sampled walking contact");
                Log("WALK " + heroKind + " frames " + walkFrame + " grounded " + groundedFrames + " maxFootError " + maxFootError.ToString("0.000"));
            }
            // After all heroes, the bot input, capture rate and zoom are reset and the walk log is
            // closed.
            Controls.Bot = null;
            Time.captureFramerate = 0; zoomOverride = 0f;
            walkLog.Close();
            Log(failures == 0 ? "WALK_CAPTURE_PASS" : "WALK_CAPTURE_FAIL failures=" + failures);
            if (log != null) log.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

    /// <summary>
    /// True whenever a deadnet run object is set.
    /// </summary>
    public bool InDeadnet { get { return deadnet != null; } }

    /// <summary>
    /// Linear scaling by depth: depth 10 gives health ×1.3 and damage ×1.06, and depth 0 gives 1
    /// for both.
    /// </summary>
    public static float DeadnetHealthScale(int depth) { return 1f + depth * 0.03f; }
    public static float DeadnetDamageScale(int depth) { return 1f + depth * 0.006f; }
    }
}
