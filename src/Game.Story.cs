/*
 * Handles the story side of Game: ending practice sessions, hub briefing panels, one-time
 * narrative events, deferred cinematics, lore terminals and branching story arcs. Each story entry
 * point records its key in storyTrace, then checks a NarrativeCatalog "seen" list so a line
 * narrates once per save. Prefs.Save persists the change. Cinematics found on a cleared beat
 * either play at once or wait in cinematicPending until TickStory sees no fighting. Arc beats can
 * raise a decision, which a player picks in a panel or which resolves itself from a command-line
 * choice or the spec's default.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Closes a range or simulation session; the early return makes a second call do nothing.
        /// It clears practice actors and puts the hero back from the practice* values.
        /// </summary>
        public void FinishLookoutPractice(bool completed)
        {
            if (!LookoutPractice) return;
            LookoutPractice = false;
            if (completed) {
                // Records are kept per hero and per mode, for example "seltavik:range" and
                // "seltavik:simulation", so the two modes never overwrite each other.
                string key = chosen + (lookoutSimulation ? ":simulation" : ":range");
                // Simulation scores count kills, and range scores round the damage, so 1234.6
                // damage scores 1235.
                int score = lookoutSimulation ? practiceKills : Mathf.RoundToInt(practiceDamage);
                // Only the better of the stored and new score is kept.
                LookoutRecords[key] = Mathf.Max(J.I(LookoutRecords, key, 0), score);
                // The DPS figure divides damage by 30, so 2400 damage shows "80 DPS".
                Toast("SESSION COMPLETE / " + score + (lookoutSimulation ? " targets" : " damage / " + Mathf.RoundToInt(practiceDamage / 30f) + " DPS"));
            }
            // Loops over a copy because removing from foes while iterating it would throw. Only
            // foes flagged practice are removed.
            foreach (var f in new List<Foe>(foes)) if (f != null && f.practice) { foes.Remove(f); Destroy(f.gameObject); }
            // Set back to the same -1 the field starts with, now that foes has changed.
            enemyFrame = -1;
            foreach (var p in projectiles) if (p != null) Destroy(p.gameObject);
            projectiles.Clear();
            foreach (var z in zones) if (z != null) Destroy(z.gameObject);
            zones.Clear();
            if (hero != null) {
                hero.Restore(practiceLoadout);
                hero.godMode = practiceGodMode;
                // Clamped so the restored hp never exceeds the hero's current maxHp.
                hero.hp = Mathf.Min(practiceHp, hero.maxHp);
                hero.resource = practiceResource;
                hero.potions = practicePotions;
                // Status timers and motion are zeroed so nothing from the session carries into the
                // hub.
                hero.burning = hero.stagger = hero.chill = 0f;
                hero.knock = hero.velocity = Vector2.zero;
                // The saved return point is snapped to walkable ground before teleporting hero and
                // companion.
                hero.Position = world.NearestWalkable(practiceReturn);
                hero.ClearQueue();
                companion?.Teleport(hero.Position);
                objective = HavenObjective(); SaveLoadout(true); SnapCamera();
            }
        }

        void LookoutIntel()
        {
            int intelStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
            // A stage of 4 or more selects the later briefing.
            string body = intelStage >= 4
                ? "BUILD FARM / Expect dense ranged pressure, breach anchors and protected relay units. Keep moving, interrupt channels, and save your defensive skill for the committed attacks."
                : "ARCADE CROWN / Codebreaker controls the next sector. Watch breach lanes and reinforcement warnings; clear the humanoid fighters before committing to another damage window.";
            // A finished campaign replaces either stage briefing.
            if (Prefs.campaignComplete) body = "POST-CAMPAIGN / The Deadnet tests your damage window and route choices. Server Slam tests sustained pressure. Rehearse your set bonuses at the range before committing a run.";
            menus.ShowPanel("BREAKLINE / TACTICAL INTEL", body + "\n\nNightFire scouts routes, Lightstorm watches the signal, Darius holds evacuation corridors, and Lyra runs the simulation floor.", new List<(string, Action)> { ("REVIEW SKILL TREE", ShowSkills), ("CAMPAIGN TRANSIT", TravelMenu), ("BACK", Resume) }, "lyra");
        }

        void LookoutLounge()
        {
            // Reads the records under the same hero:mode keys FinishLookoutPractice writes,
            // showing 0 when none exist. The rest option heals before resuming.
            menus.ShowPanel("SWEATBOX / BREAK ROOM", "The rigs survived the move. Rest here before the next route, or compare your current hero's range and simulation records.\n\nRange best: " + J.I(LookoutRecords, chosen + ":range", 0) + " damage / Simulation best: " + J.I(LookoutRecords, chosen + ":simulation", 0) + " targets.", new List<(string, Action)> { ("COFFEE BREAK / REST AND REFILL", () => { HavenHeal(); Resume(); }), ("TARGET RANGE", () => LookoutPracticeMenu(false)), ("BUILD SIMULATOR", () => LookoutPracticeMenu(true)), ("BACK", Resume) }, "lyra");
        }
        /// <summary>
        /// Shows one row on comms and appends a who/text copy to history, trimming the oldest
        /// entries past 140, so 145 entries lose the first 5.
        /// </summary>
        void Narrate(Dictionary<string, object> row)
        {
            Comms(J.S(row, "who", "eli"), J.S(row, "text", ""), 0f);
            var history = NarrativeCatalog.List("history");
            history.Add(new Dictionary<string, object> { { "who", J.S(row, "who", "") }, { "text", J.S(row, "text", "") } });
            if (history.Count > 140) history.RemoveRange(0, history.Count - 140);
        }
        /// <summary>
        /// The trace records every call, repeats included, while narration and saving happen only
        /// the first time the key is seen.
        /// </summary>
        public void EmitStory(string key)
        {
            storyTrace.Add("event:" + key);
            if (NarrativeCatalog.Has("seen", key)) return;
            NarrativeCatalog.List("seen").Add(key);
            foreach (var row in NarrativeCatalog.Event(key, chosen)) Narrate(row);
            Prefs.Save(false);
        }
        /// <summary>
        /// Unlike EmitStory, this clears comms and narrates every time, even for seen keys. Only
        /// the first showing marks the key and saves.
        /// </summary>
        public void PriorityStory(string key)
        {
            hud.ClearComms();
            storyTrace.Add("event:" + key);
            bool fresh = !NarrativeCatalog.Has("seen", key);
            if (fresh) NarrativeCatalog.List("seen").Add(key);
            foreach (var row in NarrativeCatalog.Event(key, chosen)) Narrate(row);
            if (fresh) Prefs.Save(false);
        }
        void StoryStageReady()
        {
            ComicStageReady();
            // The stage intro fires only when entering at encounter 0.
            if (encounter == 0) EmitStory("stage_" + stage);
            SpawnLoreTerminals();
        }
        void StoryBegin(Dictionary<string, object> beat)
        {
            ComicPrepare(beat);
            // A negative authored_index silences all story for the beat.
            int index = J.I(beat, "authored_index", encounter);
            if (index < 0) return;
            string key = "begin_" + stage + "_" + index;
            // Boss, miniboss and identity-echo beats use the priority path, which clears comms and
            // always replays.
            bool big = J.B(beat, "campaign_boss", false) || J.Has(beat, "miniboss") || J.B(beat, "identity_echo", false);
            if (big) PriorityStory(key);
            else EmitStory(key);
            // The miniboss intro and reply are separate keys, each gated by its own seen entry.
            if (J.Has(beat, "miniboss")) { EmitStory(J.S(beat, "miniboss", "") + "_intro"); EmitStory(J.S(beat, "miniboss", "") + "_reply"); }
            // The echo spawns offset from the objective, snapped to walkable ground, and takes the
            // hero's level.
            if (J.B(beat, "identity_echo", false) && hero != null) SpawnEnemy("identity_echo", world.NearestWalkable(ObjectivePosition() + new Vector2(50f, -60f)), false).level = hero.level;
        }
        void StoryCleared(Dictionary<string, object> beat, int clearedIndex)
        {
            var state = NarrativeCatalog.State;
            string completion = stage + ":" + clearedIndex;
            // Completion is stored as "stage:clearedIndex", such as "2:3", before the
            // authored_index check, so it is recorded even when story is silenced.
            if (!NarrativeCatalog.Has("completed", completion)) NarrativeCatalog.List("completed").Add(completion);
            int index = J.I(beat, "authored_index", clearedIndex);
            if (index < 0) return;
            EmitStory("clear_" + stage + "_" + index);
            // The cinematic trigger table is keyed "stage:index"; an empty result means no scene
            // for this beat.
            string scene = J.S(J.Obj(NarrativeCatalog.Obj("cinematics"), "triggers"), stage + ":" + index, "");
            if (scene.Length == 0 || NarrativeCatalog.Has("seen", "cinema:" + scene)) return;
            var rows = NarrativeCatalog.Scene(scene, chosen);
            if (rows.Count == 0) return;
            // Field scenes play over gameplay now; others wait in cinematicPending and in
            // Prefs.pendingStory with storyLine reset to 0, so the save keeps them.
            if (NarrativeCatalog.FieldScene(scene)) PlayFieldScene(scene);
            else { cinematicPending = scene; Prefs.pendingStory = scene; Prefs.storyLine = 0; }
            Prefs.Save(false);
        }
        void PlayFieldScene(string scene)
        {
            string seen = "cinema:" + scene;
            storyTrace.Add(seen);
            if (!NarrativeCatalog.Has("seen", seen))
            {
                NarrativeCatalog.List("seen").Add(seen);
                var rows = NarrativeCatalog.Scene(scene, chosen);
                float sceneDuration = 0f;
                // Each row lasts 2.5 s plus 0.045 s per character, clamped to 3.5–8 s. A
                // 100-character line gives 7 s, 20 characters 3.5 s, 200 characters 8 s.
                foreach (var row in rows) sceneDuration += Mathf.Clamp(2.5f + J.S(row, "text", "").Length * 0.045f, 3.5f, 8f);
                sound?.PlayStoryCue(scene, sceneDuration);
                foreach (var row in rows) Narrate(row);
            }
            // The pending marker is cleared even when the scene was already seen.
            if (Prefs.pendingStory == scene) { Prefs.pendingStory = ""; Prefs.storyLine = 0; }
            cinematicPending = "";
            Prefs.Save(false);
        }
        void TickStory()
        {
            // Waits until no encounter is running, no enemies remain and the mode is Play. The
            // field is emptied before ShowStory so the scene starts once.
            if (cinematicPending.Length == 0 || encounterActive || Enemies().Count > 0 || mode != GameMode.Play) return;
            string scene = cinematicPending;
            cinematicPending = "";
            ShowStory(scene);
        }
        public void StoryMiniBossDefeated(string kind)
        {
            // The defeated list makes this once per kind. It also files the enemy and unlocks the
            // miniboss's lore entry if one is named.
            if (NarrativeCatalog.Has("defeated", kind)) return;
            NarrativeCatalog.List("defeated").Add(kind);
            EmitStory(kind + "_defeat");
            if (!NarrativeCatalog.Has("enemy_files", kind)) NarrativeCatalog.List("enemy_files").Add(kind);
            string lore = J.S(J.Obj(NarrativeCatalog.Obj("minibosses"), kind), "lore", "");
            if (lore.Length > 0) DiscoverLore(lore);
        }
        void SpawnLoreTerminals()
        {
            // Rebuilt for each stage: only lore entries whose chapter equals stage and whose zone
            // index is within world.zones get a terminal.
            loreTerminals.Clear();
            foreach (var pair in NarrativeCatalog.Obj("lore"))
            {
                var entry = J.Obj(pair.Value);
                if (J.I(entry, "chapter", -1) != stage) continue;
                int zoneIndex = J.I(entry, "zone", 0);
                if (zoneIndex < 0 || zoneIndex >= world.zones.Count) continue;
                // Stage 0 zone 1 uses its own offset; every other terminal sits at (1,1) from the
                // zone anchor, converted by Iso.World and snapped to walkable ground.
                Vector2 offset = stage == 0 && zoneIndex == 1 ? new Vector2(-4f, -2f) : new Vector2(1f, 1f);
                Vector2 spot = world.NearestWalkable(Iso.World(world.zones[zoneIndex].at + offset));
                var p = Pickup.Create(this, actorsRoot, spot, "lore");
                p.key = pair.Key;
                p.title = "ARCHIVE / " + J.S(entry, "title", "").ToUpperInvariant();
                pickups.Add(p); loreTerminals.Add(p);
            }
        }
        public void UseLoreTerminal(Pickup terminal)
        {
            var entry = J.Obj(NarrativeCatalog.Obj("lore"), terminal.key);
            if (encounterActive || Enemies().Count > 0) { Toast("Clear the nearby threat before reading the terminal."); return; }
            // A record with after 2 stays locked until encounter reaches 3.
            if (encounter <= J.I(entry, "after", 0)) { Toast("ENCRYPTED / Complete this sector to recover its record."); return; }
            DiscoverLore(terminal.key);
            // Automated runs still discover the lore but skip the archive screen.
            if (!automated) menus.ShowArchive(terminal.key);
        }
        public void DiscoverLore(string key)
        {
            // This "lore" list holds discovered keys; the catalog's "lore" object holds the
            // entries themselves.
            if (NarrativeCatalog.Has("lore", key)) return;
            NarrativeCatalog.List("lore").Add(key);
            Toast("ARCHIVE RECOVERED / " + J.S(J.Obj(NarrativeCatalog.Obj("lore"), key), "title", ""));
            Prefs.Save(false);
        }


        bool ArcsActive {
            // Arcs are off for the alternate timeline, for codebreaker, during deadnet or slam
            // runs, and in the haven.
            get { return !AlternateTimeline.Active(chosen) && chosen != "codebreaker" && deadnet == null && slam == null && !InHaven; }
        }

        void ArcBegin(Dictionary<string, object> beat) { EmitArc(StoryArcs.Key(beat, "begin")); }
        void ArcClear(Dictionary<string, object> beat) { EmitArc(StoryArcs.Key(beat, "clear")); }

        void ArcNode(Dictionary<string, object> beat, int ordinal) { EmitArc(StoryArcs.Key(beat, ordinal.ToString())); }

        /// <summary>
        /// The trace is added before the seen check. Rows the hero isn't allowed are skipped, the
        /// rest are narrated and their "sets" flags applied, and then any decision tied to the key
        /// is offered.
        /// </summary>
        public void EmitArc(string key)
        {
            if (string.IsNullOrEmpty(key) || !ArcsActive) return;
            storyTrace.Add("arc:" + key);
            if (NarrativeCatalog.Has("seen", "arc:" + key)) return;
            NarrativeCatalog.List("seen").Add("arc:" + key);
            foreach (var raw in J.Arr(StoryArcs.Beats, key))
            {
                var row = J.Obj(raw);
                if (!StoryArcs.Allowed(row, chosen)) continue;
                Narrate(NarrativeCatalog.Resolve(row, chosen));
                foreach (var flag in J.Strings(J.Get(row, "sets"))) StoryArcs.Set(flag);
            }
            Prefs.Save(false);
            string decision = StoryArcs.DecisionFor(key);
            if (decision.Length > 0) OfferDecision(decision, key);
        }

        void OfferDecision(string id, string key)
        {
            // A decision that already has an answer is never offered again.
            if (StoryArcs.Decision(id).Length > 0) return;
            var spec = J.Obj(StoryArcs.Decisions, id);
            string forced = ForcedChoice(id);
            // Forced, automated, other-hero or hero-less cases resolve without a panel, using the
            // forced option or else the spec's default.
            if (forced.Length > 0 || automated || J.S(spec, "hero", "") != chosen || hero == null)
            {
                ResolveDecision(id, key, forced.Length > 0 ? forced : J.S(spec, "default", ""));
                return;
            }
            var picks = new List<(string, Action)>();
            foreach (var raw in J.Arr(spec, "options"))
            {
                var o = J.Obj(raw);
                string pick = J.S(o, "id", "");
                // pick is declared inside the loop, so each button's closure keeps its own option
                // id.
                picks.Add((J.S(o, "label", ""), () => { ResolveDecision(id, key, pick); Resume(); }));
            }
            // The beat this decision belongs to must show again when you return.
            NarrativeCatalog.List("seen").Remove("arc:" + key);
            Prefs.Save(false);
            menus.ShowPanel(J.S(spec, "title", ""), J.S(spec, "body", ""), picks, chosen);
        }

        void ResolveDecision(string id, string key, string option)
        {
            StoryArcs.Decide(id, option);
            // Re-marks the beat as seen, undoing the removal made when the panel opened.
            if (!NarrativeCatalog.Has("seen", "arc:" + key)) NarrativeCatalog.List("seen").Add("arc:" + key);
            storyTrace.Add("decision:" + id + "=" + option);
            // The follow-up beat key is the arc key plus "#" and the option, as in "key#spare".
            EmitArc(key + "#" + option);
            Prefs.Save(false);
        }

        public List<(float, string, string)> FinaleSequence(string id)
        {
            hud.ClearComms();
            storyTrace.Add("finale:" + id);
            var steps = StoryArcs.Finale(id, chosen);
            // The steps are returned in the reverse of the order StoryArcs.Finale gives them.
            steps.Reverse();
            return steps;
        }

        /// <summary>
        /// Writes history directly, not through Narrate, and holds the line on comms for 3 seconds
        /// instead of 0.
        /// </summary>
        public void FinaleLine(string who, string text)
        {
            var row = new Dictionary<string, object> { { "who", who }, { "text", text } };
            NarrativeCatalog.List("history").Add(row);
            Comms(who, text, 3f);
        }

        /// <summary>
        /// With arguments "--story-choice trust=spare" and id "trust", this returns "spare"; with
        /// no match it returns an empty string.
        /// </summary>
        string ForcedChoice(string id)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--story-choice" && args[i + 1].StartsWith(id + "=")) return args[i + 1].Substring(id.Length + 1);
            return "";
        }

        /// <summary>
        /// The hero id used in record keys, story resolution and decision ownership.
        /// </summary>
        public string chosen = "seltavik";
        public readonly List<Foe> foes = new List<Foe>();
        public readonly List<Pickup> pickups = new List<Pickup>();
        readonly List<Projectile> projectiles = new List<Projectile>();
        readonly List<DamageZone> zones = new List<DamageZone>();
        readonly List<Spark> sparks = new List<Spark>();
        readonly List<Afterimage> echoes = new List<Afterimage>();
        List<Foe> enemyCache = new List<Foe>();
        readonly Dictionary<Vector2Int, List<Foe>> enemyCells = new Dictionary<Vector2Int, List<Foe>>();
        int enemyFrame = -1;
        List<object> beats = new List<object>();
        string role = "";
        public string objective = "";
        public Vector2 lastPadAim = Vector2.right;
        public string pendingNotice = "";
        int rumblePriority = -1;
        readonly List<Foe> nearby = new List<Foe>();
        readonly List<FinaleHazard> hazards = new List<FinaleHazard>();
        readonly HashSet<int> nodesDone = new HashSet<int>();
        string sideActive = "", walkScenario = "";
        int contractRank = 1;
        readonly Dictionary<string, ComicProp> comicShutters = new Dictionary<string, ComicProp>();
        string comicWaiting = "";
        public string HavenSite { get; private set; } = "arlington";
        public string cinematicPending = "";
        readonly List<Pickup> loreTerminals = new List<Pickup>();
        /// <summary>
        /// Every story, arc, cinematic, decision and finale key attempted, including repeats
        /// already seen.
        /// </summary>
        public readonly HashSet<string> storyTrace = new HashSet<string>();
        /// <summary>
        /// Playtest counters and timers; the finale arrays are sized for three tiers and two
        /// transitions.
        /// </summary>
        class Playtest {
            public int chapters = 6, deaths, stuckEvents, timeouts;
            public float openingClear = -1f, simTime, encounterTime, chapterTime,
                pathClock, stuckClock;
            public Vector2 stuckAnchor, pathGoal;
            public bool finalePacing;
            public readonly bool[] finaleTiersSeen = new bool[3];
            public readonly float[] finaleTierSeconds = new float[3], finaleTierHealth = new float[3];
            public readonly float[] finaleTransitionSeconds = new float[2];
            public int lastFinaleTier = -1;
            public float finaleSeconds;
            public int offPlayFrames;
            public bool finaleFinished;
            public List<Vector2> path = new List<Vector2>();
            public bool done, captureFailed;
            public int lastEncounter = -1, lastStage = -1;
        }
    }
}
