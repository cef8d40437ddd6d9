/*
 * Runs the Server Slam endgame arena as a chain of rounds, each made of three waves, on a
 * disc-shaped map. StartSlam sets up the run, rolls modifiers, plans the round and starts wave
 * one. TickSlam then drives each frame and calls SlamRoundComplete once every hostile is down and
 * the uplink is done. After the third wave the round banks its secured rewards, adds to the bonus
 * cache and opens the decision, which leads to ContinueSlamRound or to FinishSlam. SaveSlamState
 * writes a "slam_active" record for the next launch to settle, and FinishSlam removes it. The slam
 * field holds the run; deadnet is set only briefly, while the arena is built and again when
 * leaving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ---------------------------------------------- Server Slam
        // Rounds of three waves in a round arena at cell (32,32), the centre SlamUplink aims its
        // surge lanes from. Secured rewards bank at each round's end; the bonus cache only on
        // extraction.
        const int SlamWaves = 3;
        /// <summary>
        /// This is the arena's centre cell. The arena disc, the edge spawn ring and the revive
        /// point are all measured from it.
        /// </summary>
        static readonly Vector2Int SlamCell = new Vector2Int(32, 32);

        public bool InSlam { get { return slam != null; } }

        /// <summary>Threat 3 per round, the same tier DamageScale reads for the Slam.</summary>
        int SlamThreat { get { return slam.round * 3; } }

        public void ShowSlamMenu()
        {
            // The arena opens only for an eligible hero with no Slam or Deadnet run already
            // active.
            var account = EndgameAccount.Data();
            bool open = EndgameAccount.Eligible(hero) && slam == null && deadnet == null;
            string body = open
                ? "Three lives. Each round is three assault waves and a rerouted uplink; challenges join after round five and every fifth round is a boss round.\n" +
                  "Each cleared round banks its secured rewards. The bonus cache is banked only when you extract.\n\n" +
                  "Best round " + J.I(account, "slam_round") + "  •  rounds contained " + J.I(account, "contained_rounds")
                : "Complete all six chapters and reach level 30 to open the Server Slam.";
            var options = new List<(string, Action)>();
            if (open) options.Add(("ENTER THE ARENA / ROUND 1", () => StartSlam()));
            // BACK resumes play inside a haven; elsewhere it returns to the endgame menu.
            options.Add(("BACK", InHaven ? (Action)Resume : menus.ShowEndgame));
            menus.ShowPanel("SERVER SLAM / ARENA UPLINK", body, options, "eli");
        }

        bool StartSlam()
        {
            if (hero == null || slam != null || deadnet != null) return false;
            if (!EndgameAccount.Eligible(hero)) { Toast("Complete the campaign and reach level 30 to enter the Server Slam"); return false; }
            // The loadout is saved and the hero is snapshotted before the stage build, then
            // restored after it.
            SaveLoadout(true);
            var carried = hero.Snapshot();
            var run = new SlamRun();
            // Seeding from a stable hash of the run id gives the same random sequence for the same
            // id.
            run.rng = new System.Random(PerkReroll.StableHash(run.id));
            // BuildDeadnetStage builds from the run record it is handed; the Slam lends it its arena.
            var arena = SlamArena(run.rng.Next());
            // The temporary DeadnetRun carries only the arena layout and is cleared before slam is
            // set, so the Deadnet and Slam checks never see both runs at once.
            deadnet = new DeadnetRun { layout = arena, seed = arena.seed };
            BuildDeadnetStage();
            deadnet = null;
            slam = run;
            hero.Restore(carried);
            // The run starts at full hp with the resource at 100.
            hero.hp = hero.maxHp; hero.resource = 100f;
            // Modifiers are rolled before the round is planned, and the plan comes before the
            // first wave, because NextSlamWave reads the challenge.
            RollSlamModifiers();
            PlanSlamRound();
            NextSlamWave();
            EnterPlay();
            // Saving with atDecision false records that a run is under way mid-round.
            SaveSlamState(false);
            return true;
        }

        /// <summary>One round room of ArenaRadius cells around SlamCell on a 64-cell square map.</summary>
        static DeadnetLayout SlamArena(int seed)
        {
            // The map is 64 by 64 cells and carries the round-one biome id.
            var arena = new DeadnetLayout { seed = seed, requestedSeed = seed, width = 64, height = 64, arenaCenter = SlamCell,
                biome = J.S(SlamBiome(1), "id", ""), objective = "" };
            arena.rooms.Add(new DeadnetLayout.Room { id = "boss_arena", center = SlamCell, main = true });
            int r = DeadnetLayout.ArenaRadius;
            // Only cells with dx*dx + dy*dy <= r*r are kept. With r = 2, for example, that gives
            // 13 cells, each added to both cells and arenaCells.
            for (int dx = -r; dx <= r; dx++)
                for (int dy = -r; dy <= r; dy++)
                    if (dx * dx + dy * dy <= r * r) { arena.cells.Add(SlamCell + new Vector2Int(dx, dy)); arena.arenaCells.Add(SlamCell + new Vector2Int(dx, dy)); }
            return arena;
        }

        // Biomes rotate by round and lend their foe pools and bosses.
        static Dictionary<string, object> SlamBiome(int round)
        {
            var rows = EndgameData.Rows("biomes");
            // Round 1 reads row 0 and later rounds wrap around the list; with 4 biomes, round 6
            // reads row 1. Rounds below 1 are read as round 1.
            return J.Obj(rows[Mathf.Max(0, round - 1) % rows.Count]);
        }

        static List<string> SlamPool(int round)
        {
            var pool = J.Strings(J.Get(SlamBiome(round), "pool"));
            // Three bleed kinds are added to every biome's pool, so a pool is never empty even
            // when a biome lists none.
            pool.Add("bleed_gamer"); pool.Add("bleed_trooper"); pool.Add("bleed_enforcer");
            return pool;
        }

        static string SlamBossKind(int round)
        {
            var bosses = J.Strings(J.Get(SlamBiome(round), "bosses"));
            // Rounds 1-4 pick boss 0, rounds 5-9 boss 1 and rounds 10-14 boss 2, wrapping around
            // the biome's list.
            return bosses[(round / 5) % bosses.Count];
        }

        static string SlamBossName(string kind)
        {
            string name = "RECOMPILED " + kind.Replace("_", " ").ToUpperInvariant();
            // Without a matching row the name is built from the kind, so "x_y" becomes "RECOMPILED
            // X Y". When several rows match, the last one wins.
            foreach (var row in EndgameData.Rows("bosses")) if (J.S(J.Obj(row), "kind", "") == kind) name = J.S(J.Obj(row), "name", name);
            return name;
        }

        static string SlamChallengeFor(int round)
        {
            // Every fifth round is a boss round; after round five the others rotate through the
            // challenges.
            return round % 5 == 0 ? "boss" : round > 5 ? SlamRotation[(round - 6) % SlamRotation.Length] : "";
        }

        string SlamChallengeName(string challengeId)
        {
            switch (challengeId)
            {
                case "commanders": return "ASSAULT COMMANDERS";
                case "nodes": return "RELAY NODES";
                case "lanes": return "SURGE LANES";
                case "hold": return "HOLD THE UPLINK";
                case "boss": return "BOSS ROUND";
                // An unknown id, or the empty id of a plain round, yields no name.
                default: return "";
            }
        }

        void RollSlamModifiers()
        {
            var s = slam;
            ChooseModifiers(s.modifiers, SlamThreat, s.rng);
            var fresh = new List<string>();
            // seenModifiers.Add is true only the first time a modifier appears in the run, so only
            // new ones are announced by name.
            foreach (var id in s.modifiers) if (s.seenModifiers.Add(id)) fresh.Add(J.S(EndgameData.Named("modifiers", id), "name", id));
            s.introducing = string.Join(", ", fresh);
            if (fresh.Count > 0) Comms("eli", "New interference on the grid: " + s.introducing + ".");
        }

        void PlanSlamRound()
        {
            var s = slam;
            s.challenge = SlamChallengeFor(s.round);
            // The boss name is worked out in advance only for boss rounds, so the wave that spawns
            // the boss can reuse it.
            s.bossPreview = s.challenge == "boss" ? SlamBossName(SlamBossKind(s.round)) : "";
            // Swift asks for the round inside its time; flawless for no life lost.
            s.task = s.rng.Next(2) == 0 ? "swift" : "flawless";
            // The swift time limit grows by 8 s a round: 98 s in round 1 and 170 s in round 10.
            s.taskTarget = 90f + 8f * s.round;
            // The lives count is noted here so the flawless task can check it when the round ends.
            s.taskFailed = false; s.livesAtRoundStart = s.lives; s.roundSeconds = 0f;
        }

        Vector2 SlamEdge()
        {
            var r = slam.rng;
            // Spawn points fall on a ring 9 to 13 cells from the centre at a random angle, snapped
            // to a walkable point.
            Vector2 cell = (Vector2)SlamCell + V.FromAngle((float)r.NextDouble() * Mathf.PI * 2f) * Mathf.Lerp(9f, 13f, (float)r.NextDouble());
            return world.NearestWalkable(Iso.World(cell));
        }

        Foe SpawnSlamFoe(string kind, Vector2 at, bool elite, bool isBoss)
        {
            // The shared enemy cap holds here too; callers handle null.
            if (Enemies().Count >= EndgameData.Capacity) return null;
            var foe = SpawnEnemy(kind, at, isBoss);
            ConfigureEndgameFoe(foe, elite, SlamThreat, slam.modifiers, false);
            return foe;
        }

        public void SpawnSlamReserve(string kind, Vector2 at, bool arcane)
        {
            // Reserves are ignored once the run has finished or when no Slam run is active.
            if (slam == null || slam.finished) return;
            var foe = SpawnSlamFoe(kind, at, arcane, false);
            // Arcane reserves spawn as elites and carry their own name.
            if (foe != null && arcane) foe.displayName = "ARCANE RESERVE";
        }

        void NextSlamWave()
        {
            var s = slam;
            // The wave counter rises before the spawns, so the first wave is wave 1.
            s.wave++;
            var pool = SlamPool(s.round);
            // Two kinds are drawn for the wave and may be the same one; spawns alternate between
            // them.
            var kinds = new List<string> { pool[s.rng.Next(pool.Count)], pool[s.rng.Next(pool.Count)] };
            // The count is 5 + round/2 + 2 per wave, capped at 16. Round 1 wave 1 gives 7; round
            // 10 wave 3 gives 16.
            int count = Mathf.Min(16, 5 + s.round / 2 + s.wave * 2);
            // Elites start in round 3 at 1 + round/10 per wave: 1 in round 3 and 2 in round 10.
            // The first spawns of the wave are the elites.
            int elites = s.round >= 3 ? 1 + s.round / 10 : 0;
            for (int i = 0; i < count; i++) SpawnSlamFoe(kinds[i % kinds.Count], SlamEdge(), i < elites, false);
            // Each wave gets a fresh uplink, and the previous one is destroyed first.
            if (s.uplink != null) Destroy(s.uplink.gameObject);
            s.uplink = SlamUplink.Create(this, combatRoot, UplinkPoint());
            // Ambient hazards run on the last wave, or on any wave whose modifiers include a
            // HazardStyles entry.
            s.waveHazard = s.wave == SlamWaves || s.modifiers.Exists(m => Array.IndexOf(HazardStyles, m) >= 0);
            s.lastWave = string.Join(", ", kinds);
            // The challenge is applied again on every wave, so commanders and nodes return each
            // wave.
            if (s.challenge.Length > 0) ApplySlamChallenge(kinds);
            Toast("ROUND " + s.round + " • WAVE " + s.wave + "/" + SlamWaves + (s.challenge.Length > 0 ? " • " + SlamChallengeName(s.challenge) : ""));
            // The bonus task is announced only on the round's first wave.
            if (s.wave == 1)
                Comms("eli", s.task == "swift" ? "Bonus task: contain this round inside " + FormatClock(s.taskTarget) + "."
                    : "Bonus task: contain this round without losing a life.");
        }

        /// <summary>
        /// The uplink cycles through UplinkCells by round plus wave, wrapping by the array length.
        /// </summary>
        Vector2 UplinkPoint() => world.NearestWalkable(Iso.World(UplinkCells[(slam.round + slam.wave) % UplinkCells.Length]));

        void ApplySlamChallenge(List<string> kinds)
        {
            var s = slam;
            // Challenges add one more foe for every 10 rounds.
            int extra = s.round / 10;
            s.challengeFoes.Clear();
            switch (s.challenge)
            {
                case "commanders":
                case "nodes":
                    bool nodes = s.challenge == "nodes";
                    // Spawns that hit the cap are skipped, so fewer than 2 + extra leaders can
                    // appear.
                    for (int i = 0; i < 2 + extra; i++)
                    {
                        var f = SpawnSlamFoe(nodes ? "signal_relay" : kinds[i % kinds.Count], SlamEdge(), true, false);
                        if (f == null) continue;
                        // Nodes get double hp and commanders 1.5 times; hp is refilled to the new
                        // maximum.
                        f.maxHp *= nodes ? 2f : 1.5f; f.hp = f.maxHp; f.displayName = nodes ? "RELAY NODE" : "ASSAULT COMMANDER";
                        s.challengeFoes.Add(f);
                    }
                    // The first reinforcement pulse comes after 6 s for nodes and 12 s for
                    // commanders.
                    s.nodeClock = nodes ? 6f : 12f;
                    break;
                case "hold":
                    // The uplink normally exists already from NextSlamWave; one is made here only
                    // if it is missing.
                    if (s.uplink == null) s.uplink = SlamUplink.Create(this, combatRoot, UplinkPoint());
                    // Defenders wait in reserve until the hero steps onto the uplink.
                    for (int i = 0; i < 2 + s.round / 8; i++)
                        s.uplink.reserves.Add((kinds[i % kinds.Count], world.NearestWalkable(s.uplink.Position + V.FromAngle(i * 2.1f) * 220f), i % 2 == 1));
                    break;
                case "lanes":
                    // The first surge lane comes 3 s into the wave.
                    s.laneClock = 3f;
                    break;
                case "boss":
                    // The announced boss leads the round's last wave.
                    if (s.wave < SlamWaves) break;
                    var b = SpawnSlamFoe(SlamBossKind(s.round), SlamEdge(), false, true);
                    if (b == null) break;
                    b.displayName = s.bossPreview; s.challengeFoes.Add(b);
                    Comms("eli", b.displayName + " is leading this assault. Drop it and the round is ours.");
                    break;
            }
        }

        void TickSlam(float dt)
        {
            var s = slam;
            // When the round is not running, play has resumed past a panel, so the result or
            // decision panel is shown again while the hero is alive.
            if (!s.running)
            {
                // Play resumed past the decision or result panel: nothing is left to fight, so it
                // comes back.
                if (hero != null && !hero.dead) { if (s.finished) ShowSlamResult(); else ShowSlamDecision(); }
                return;
            }
            if (hero == null || hero.dead) return;
            // Both the run clock and the round clock advance only while a wave is being fought.
            encounterActive = true; s.seconds += dt; s.roundSeconds += dt;
            s.xpClock -= dt;
            // Pending XP is flushed once a second rather than on every kill.
            if (s.xpClock <= 0f) { s.xpClock = 1f; FlushSlamXp(); }
            // Swift fails the first time the round clock passes its target; taskFailed keeps the
            // toast to a single showing.
            if (s.task == "swift" && !s.taskFailed && s.roundSeconds > s.taskTarget) { s.taskFailed = true; Toast("BONUS TASK FAILED • the round ran past " + FormatClock(s.taskTarget)); }
            if (s.uplink != null) s.uplink.Advance(dt);
            TickSlamChallenge(dt);
            TickSlamHazards(dt);
            int hostiles = Enemies().Count;
            // A missing uplink counts as done. A present one must be completed and have no
            // reserves left to release.
            bool uplinkDone = s.uplink == null || (s.uplink.completed && s.uplink.reserves.Count == 0);
            // The objective shows the uplink's text only while no hostiles remain and the uplink
            // is still pending.
            objective = "Wave " + s.wave + "/" + SlamWaves + "  •  " + (hostiles > 0 || uplinkDone ? hostiles + " hostiles left" : s.uplink.Copy());
            // A wave is contained once every hostile is down and its uplink is rerouted.
            if (hostiles == 0 && uplinkDone) SlamRoundComplete();
        }

        void TickSlamChallenge(float dt)
        {
            var s = slam;
            if (s == null || !s.running || hero == null) return;
            // Dead or destroyed leaders are dropped first, so pulses come only from live ones.
            s.challengeFoes.RemoveAll(f => f == null || f.dead);
            switch (s.challenge)
            {
                case "lanes":
                    s.laneClock -= dt;
                    if (s.laneClock > 0f) break;
                    // When too many warnings are already forming near the hero, the lane is tried
                    // again in 1 s.
                    if (!HazardFits(hero.Position)) { s.laneClock = 1f; break; }
                    // Lanes come every 9 - 0.15 * round seconds, never below 4.5: 7.5 s in round
                    // 10 and 4.5 s from round 30.
                    s.laneClock = Mathf.Max(4.5f, 9f - s.round * .15f);
                    // A lane of warnings crosses the arena through the hero at a random angle.
                    Vector2 dir = V.FromAngle((float)s.rng.NextDouble() * Mathf.PI);
                    for (int i = -4; i <= 4; i++)
                    {
                        Vector2 at = hero.Position + dir * (i * 110f);
                        // Nine zones sit 110 units apart, from -440 to +440, and are placed only
                        // on walkable points; each deals 20 + round.
                        if (world.Walkable(at)) Zone(at, 58f, 20f + s.round, 1.5f, .3f, true, "slam");
                    }
                    Toast("SURGE LANE • MOVE");
                    break;
                case "nodes":
                case "commanders":
                    // Each live node or commander calls two more foes in at every pulse.
                    s.nodeClock -= dt;
                    if (s.nodeClock > 0f) break;
                    // Nodes pulse every 10 s and commanders every 12 s.
                    s.nodeClock = s.challenge == "nodes" ? 10f : 12f;
                    var pool = SlamPool(s.round);
                    foreach (var f in new List<Foe>(s.challengeFoes))
                        for (int i = 0; i < 2 && Enemies().Count < 30; i++)
                            SpawnSlamFoe(pool[s.rng.Next(pool.Count)], world.NearestWalkable(f.Position + V.FromAngle((float)s.rng.NextDouble() * Mathf.PI * 2f) * 120f), false, false);
                    break;
            }
        }

        void TickSlamHazards(float dt)
        {
            var s = slam; Vector2 at = hero.Position;
            s.modifierClock -= dt; s.bossClock -= dt; s.hazardClock -= dt;
            if (s.modifierClock <= 0f)
            {
                // Every 20 s the hunter modifier adds an elite purge_hound while fewer than 40
                // foes are alive. The reinforce modifier adds operative, courier, operative when
                // foes remain and there are fewer than 35.
                s.modifierClock = 20f;
                if (s.modifiers.Contains("hunter") && Enemies().Count < 40) SpawnSlamFoe("purge_hound", SlamEdge(), true, false);
                if (s.modifiers.Contains("reinforce") && Enemies().Count > 0 && Enemies().Count < 35)
                    for (int i = 0; i < 3; i++) SpawnSlamFoe(i % 2 == 0 ? "operative" : "courier", SlamEdge(), false, false);
            }
            if (s.bossClock <= 0f)
            {
                // Boss pulses come every 9 - 0.1 * round seconds, never below 3. Each pulse places
                // four zones in a cross 110 units around the hero while a boss is alive.
                s.bossClock = Mathf.Max(3f, 9f - s.round * .1f);
                if (boss != null && !boss.dead && HazardFits(at))
                    for (int i = 0; i < 4; i++) Zone(world.NearestWalkable(at + V.FromAngle(i * Mathf.PI * .5f) * 110f), 65f, 23f, 1.35f, .35f, true, "slam");
            }
            if (s.hazardClock <= 0f)
            {
                s.hazardClock = 6f;
                if (s.waveHazard && HazardFits(at))
                    Zone(at, 85f, 20f + s.round, 1.25f, .25f, true, s.modifiers.Contains("static") ? "nova" : s.modifiers.Contains("ground") ? "rift" : "slam");
            }
        }

        /// <summary>Ambient hazards wait while TelegraphBudget warnings are already forming near the point.</summary>
        bool HazardFits(Vector2 at)
        {
            int warnings = 0;
            foreach (var z in zones)
                if (z != null && z.hostile && z.delay > 0f && z.duration > 0f && Vector2.Distance(z.transform.position, at) < 420f) warnings++;
            return warnings < TelegraphBudget;
        }

        void SlamKilled(Foe foe)
        {
            var s = slam;
            // Kills after the run has finished give no XP or drops.
            if (s.finished) return;
            // A boss gives 160 XP and any other foe 25; the XP is only queued here and the
            // per-second flush pays it out.
            s.kills++; s.pendingXp += foe.boss ? 160 : 25;
            s.challengeFoes.Remove(foe);
            Vector2 p = foe.Position;
            Drop(p + V.FromAngle(UnityEngine.Random.value * 6.28f) * 50f, "gold", 0, null, p);
            // Gold always drops. Globes drop from elites or on a 10% roll.
            if (foe.elite || UnityEngine.Random.value < 0.1f) Drop(p + V.FromAngle(UnityEngine.Random.value * 6.28f) * 70f, "globe", 0, null, p);
            // Health drops from bosses or on a 6% roll of the run rng, and only while fewer than 8
            // unopened health pickups lie on the map.
            if ((foe.boss || s.rng.NextDouble() < 0.06) && pickups.FindAll(x => x != null && x.kind == "health" && !x.opened).Count < 8) Drop(p, "health", 0, null, p);
            // With the mutation modifier, elites leave a hazard where they fall.
            if (s.modifiers.Contains("mutation") && foe.elite && HazardFits(p)) Zone(p, 90f, 26f, 1.2f, 0.25f, true, "slam");
            if (foe.boss) { ImpactShake(1f); Toast(foe.displayName + " DEFEATED"); }
        }

        void FlushSlamXp()
        {
            var s = slam; if (s.pendingXp <= 0) return;
            int gained = EndgameAccount.Gain(s.pendingXp, chosen); s.pendingXp = 0;
            // The rank toast shows only when Gain reports a positive result.
            if (gained > 0) Toast("OVERCLOCK RANK " + EndgameAccount.Rank);
        }

        /// <summary>Between waves this starts the next one; after the last it ends the round and opens the decision.</summary>
        void SlamRoundComplete()
        {
            var s = slam;
            if (s == null || !s.running) return;
            // Waves 1 and 2 just start the next wave; only the third wave ends the round.
            if (s.wave < SlamWaves) { NextSlamWave(); return; }
            s.running = false; s.contained++;
            if (s.uplink != null) { Destroy(s.uplink.gameObject); s.uplink = null; }
            // Hostile zones are expired so nothing lingers into the decision panel.
            foreach (var z in zones) if (z != null && z.hostile) z.Expire();
            var account = EndgameAccount.Data();
            // The account keeps the best round reached and a running total of contained rounds.
            account["slam_round"] = Mathf.Max(J.I(account, "slam_round"), s.round);
            account["contained_rounds"] = J.I(account, "contained_rounds") + 1;
            // A round pays 100 + 20 * round XP, so 200 in round 5.
            s.pendingXp += 100 + 20 * s.round;
            FlushSlamXp();
            // Secured rewards bank at once under the round's own ledger id, so they are neither
            // lost nor paid twice.
            int materials = EndgameEconomy.SlamRoundMaterials(s.round, chosen);
            int paid = materials + EndgameEconomy.SlamMilestone(s.round);
            var items = new List<Item> { EndgameLoot.Make(chosen, SlamThreat, s.rng) };
            // Boss rounds add a second item, made with an extra argument of 4.
            if (s.challenge == "boss") items.Add(EndgameLoot.Make(chosen, SlamThreat, s.rng, "", 4));
            // Items count as secured only when the ledger accepts the "slam:<id>:<round>" entry.
            if (EndgameAccount.Bank("slam:" + s.id + ":" + s.round, items, paid)) { s.secured.AddRange(items); s.securedMaterials += paid; }
            // The bonus cache grows every round and is banked only by extraction.
            s.bonus.Add(EndgameLoot.Make(chosen, SlamThreat, s.rng));
            // The bonus task adds half the round's materials to the cache, rounded down by integer
            // division: 45 gives 22.
            s.bonusMaterials += SettleSlamTask(materials);
            if (StyleCatalog.Unlock("slam:" + s.round) > 0) Toast("SERVER SLAM ROUND " + s.round + " STYLE UNLOCKED");
            // At this point the record marks the run as sitting at a decision.
            SaveSlamState(true);
            sound.Play("massacre");
            ShowSlamDecision();
        }

        /// <summary>Bonus materials for the round's task: half the round's materials when done, else nothing.</summary>
        int SettleSlamTask(int roundMaterials)
        {
            var s = slam;
            // Flawless needs no failure and no drop in lives since the round began. Swift needs no
            // failure and a round clock within the target.
            bool done = s.task == "flawless" ? !s.taskFailed && s.lives >= s.livesAtRoundStart
                : s.task == "swift" && !s.taskFailed && s.roundSeconds <= s.taskTarget;
            if (!done) return 0;
            s.tasksCompleted++;
            return roundMaterials / 2;
        }

        void ShowSlamDecision()
        {
            var s = slam;
            int next = s.round + 1; string coming = SlamChallengeFor(next);
            string body = "Banked so far: " + s.secured.Count + " items, " + s.securedMaterials + " materials.\n" +
                "Bonus cache: " + s.bonus.Count + " items, " + s.bonusMaterials + " materials. Extract to bank it; a failed run loses it.\n" +
                "Lives " + s.lives + "  •  bonus tasks " + s.tasksCompleted + "\n\nNext: round " + next + (coming.Length > 0 ? " • " + SlamChallengeName(coming) : "");
            menus.ShowPanel("SERVER SLAM / ROUND " + s.round + " CONTAINED", body, new List<(string, Action)> {
                ("EXTRACT / BANK THE BONUS CACHE", () => FinishSlam(true)),
                ("CONTINUE / ROUND " + next, ContinueSlamRound) }, "eli");
        }

        void ContinueSlamRound()
        {
            var s = slam;
            // This guards against starting a round twice, or continuing a run that has finished.
            if (s == null || s.running || s.finished) return;
            s.round++; s.wave = 0; s.running = true;
            // Each new round starts the hero at full hp.
            hero.hp = hero.maxHp;
            RollSlamModifiers();
            PlanSlamRound();
            NextSlamWave();
            // From here until the next decision, a quit keeps the secured rewards only.
            SaveSlamState(false);
            EnterPlay();
        }

        /// <summary>The save's record of a live run, which ResolveInterrupted settles at the next launch.</summary>
        void SaveSlamState(bool atDecision)
        {
            // The record keeps the run id, the decision flag, the bonus items as data, the bonus
            // materials and the round, for ResolveInterrupted to read at launch.
            var s = slam; var bonus = new List<object>();
            foreach (var it in s.bonus) bonus.Add(it.ToData());
            EndgameAccount.Data()["slam_active"] = new Dictionary<string, object> {
                { "run_id", s.id }, { "at_decision", atDecision }, { "bonus", bonus }, { "bonus_materials", s.bonusMaterials }, { "round", s.round } };
            Prefs.Save(false);
        }

        public void FinishSlam(bool extracted)
        {
            var s = slam;
            // The finished flag makes the ending run only once.
            if (s == null || s.finished) return;
            s.finished = true; s.running = false;
            FlushSlamXp();
            if (s.uplink != null) { Destroy(s.uplink.gameObject); s.uplink = null; }
            // The bonus ledger id is the one ResolveInterrupted uses, so it can never bank twice.
            if (extracted) EndgameAccount.Bank("slam:" + s.id + ":bonus", s.bonus, s.bonusMaterials);
            else { s.bonus.Clear(); s.bonusMaterials = 0; }
            // With the record removed, the next launch has nothing left to settle.
            EndgameAccount.Data().Remove("slam_active");
            SaveLoadout(true);
            Toast(extracted ? "EXTRACTED • rewards are in the vault" : "SLAM ENDED • the bonus cache is lost");
            // A dead hero sees the result after the death screen, through SlamReboot.
            if (!hero.dead) ShowSlamResult();
        }

        void ShowSlamResult()
        {
            var s = slam;
            // Extraction is read back from the ledger instead of being passed in.
            bool extracted = EndgameAccount.Banked("slam:" + s.id + ":bonus");
            string body = "Reached round " + s.round + " wave " + s.wave + "  •  " + s.kills + " kills  •  " + s.contained + " rounds contained\n" +
                "Banked: " + (s.secured.Count + s.bonus.Count) + " items, " + (s.securedMaterials + s.bonusMaterials) + " materials" +
                (extracted ? ", bonus cache included." : ". The bonus cache was lost.");
            menus.ShowPanel(extracted ? "SERVER SLAM / EXTRACTED" : "SERVER SLAM / RUN ENDED", body,
                new List<(string, Action)> { ("RETURN TO THE CAMPAIGN", LeaveSlam) }, "eli");
        }

        void LeaveSlam()
        {
            if (slam == null) return;
            // Leaving mid-run ends it first, and the bonus cache is lost.
            if (!slam.finished) FinishSlam(false);
            slam = null;
            // The way home is the Deadnet's, which closes the run record it is handed.
            deadnet = new DeadnetRun();
            LeaveDeadnet();
        }

        void SlamDied()
        {
            var s = slam;
            // Deaths outside a running round cost no life.
            if (!s.running) return;
            // Lives never drop below zero, and a death always fails the flawless task.
            s.lives = Mathf.Max(0, s.lives - 1);
            if (s.task == "flawless") s.taskFailed = true;
            Toast(s.lives > 0 ? "LIFE LOST • " + s.lives + (s.lives == 1 ? " LIFE LEFT" : " LIVES LEFT") : "NO LIVES LEFT");
            // Losing the last life ends the run without extraction.
            if (s.lives == 0) FinishSlam(false);
        }

        /// <summary>Death screen and pause-menu return: back to the arena centre, or to the result once the run is over.</summary>
        void SlamReboot()
        {
            var s = slam;
            // The hero revives at the arena centre, with invulnerability taken from the deadnet
            // rules (3 s by default).
            hero.Revive(world.NearestWalkable(Iso.World(SlamCell)), J.F(EndgameData.Obj("deadnet_rules"), "revive_invulnerability", 3f));
            hero.ClearQueue();
            companion?.Teleport(hero.Position);
            SnapCamera();
            // The panel that comes next follows the run's state: the result once finished, the
            // decision between rounds, otherwise play.
            if (s.finished) ShowSlamResult();
            else if (!s.running) ShowSlamDecision();
            else EnterPlay();
        }

        Vector2 SlamPosition()
        {
            var s = slam;
            // A pending uplink takes precedence. Otherwise the nearest enemy by squared distance
            // is used, and with no enemies the arena centre.
            if (s.uplink != null && !s.uplink.completed) return s.uplink.Position;
            Foe nearest = null;
            foreach (var foe in Enemies())
                if (nearest == null || (foe.Position - hero.Position).sqrMagnitude < (nearest.Position - hero.Position).sqrMagnitude) nearest = foe;
            return nearest != null ? nearest.Position : Iso.World(SlamCell);
        }
    }
}
