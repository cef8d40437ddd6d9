/*
 * Runs the endgame dungeon mode on the partial Game class, from the entry menu to the boss and the
 * reward trail. StartDeadnet snapshots the hero, rebuilds the stage from a layout generated from
 * the seed, and creates the run object that holds all per-run state, including one seeded random
 * generator that every later roll draws from. TickDeadnet then drives either the network phase or
 * the core phase. In the network phase, rooms queue enemy packs when the hero first comes near;
 * these are pumped in under the global enemy cap, risk rooms earn gear caches, and reinforcements
 * and nemeses appear until the surge fills. EnterCore clears the map, secures the earned caches
 * and hands over to the boss arena, while modifier hazards tick in both phases.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {

    public partial class Game : MonoBehaviour {

        /// <summary>
        /// Generates the layout only to read its objective, falling back to "elimination" when Make
        /// returns null. The dictionary indexer throws for any kind other than its six keys, so
        /// ObjectiveKind must map into that set.
        /// </summary>
        public void ChooseDeadnetRisk(int depth, int seed, string targetSet)
        {
            string kind = ObjectiveKind(DeadnetGen.Make(seed, Mathf.Max(1, depth))?.objective ?? "elimination");
            string text = "Objective this run: " + new Dictionary<string,string>{{"surge","PURGE (fast combat route)"},{"hunt","PRIORITY HUNT"},{"generators","DISABLE GENERATORS"},{"rescue","RESCUE PROFILES"},{"defend","DEFEND THE UPLINK"},{"escort","ESCORT RECOVERED DATA"}}[kind] + "\n\nSTANDARD: the normal modifiers and rewards.\nOVERLOAD: one extra hostile modifier, +40% materials and one extra gear item from the boss.";
            menus.ShowPanel("THE DEADNET / DEPTH " + depth, text, new List<(string, Action)> {
                ("ENTER / STANDARD", () => StartDeadnet(depth, seed, targetSet)),
                ("ENTER / OVERLOAD (HARDER, BETTER REWARDS)", () => StartDeadnet(depth, seed, targetSet, true)),
                ("BACK", menus.ShowEndgame)
            }, "eli");
        }

        /// <summary>
        /// Returns false without changing anything when there is no hero, a run is already active,
        /// or the generator rejects the seed. Depth is clamped to at least 1 for both generation
        /// and the stored run.
        /// </summary>
        public bool StartDeadnet(int depth, int seed, string targetSet = "", bool overload = false, string contract = "", int contractRank = 0)
        {
            if (hero == null || deadnet != null) return false;
            var layout = DeadnetGen.Make(seed, Mathf.Max(1, depth));
            if (layout == null) { Toast("Layout rejected; try another seed."); return false; }
            // Character growth is preserved across the failed limited entry when
            // you leave and choose the class again. Save before replacing the live
            // hero with a fresh run snapshot or that protection disappears.
            SaveLoadout(true);
            // BuildDeadnetStage replaces the Hero component with a new one, so the snapshot must
            // be taken first and restored onto the new hero afterwards.
            var carried = hero.Snapshot();
            // Contract runs get a fixed 600-second clock; other runs read clear_seconds from the
            // rules and default to 900.
            deadnet = new DeadnetRun {
                layout = layout, depth = Mathf.Max(1,depth), seed = seed, targetSet=targetSet,
                rng = new System.Random(seed), remaining = contract.Length > 0 ? 600f : J.F(EndgameData.Obj("deadnet_rules"),"clear_seconds",900f), overload = overload, contract = contract, contractRank = contractRank
            };
            BuildDeadnetStage();
            hero.Restore(carried);
            // Preserve progression while simulating one fresh, uninterrupted run.
            hero.hp = hero.maxHp; hero.resource = 100f;
            // Runs after the run object exists, because modifier selection draws from its seeded
            // rng and reads its depth and overload flag.
            ChooseDeadnetModifiers();
            EnterPlay();
            Toast(contract.Length > 0
                ? "RECOVERY CONTRACT • " + ContractName(contract) + " • RANK " + contractRank
                : "THE DEADNET • DEPTH " + deadnet.depth + (overload ? " • OVERLOAD" : ""));
            // Objective setup comes last, after the stage, hero and modifiers are in place.
            SetupDeadnetObjective();
            return true;
        }

        /// <summary>
        /// Tears down the current level and builds a fresh hierarchy: Level holds Actors, Combat
        /// and World. The hero spawns at the walkable point nearest the centre of room 0, which is
        /// why later room scans start at index 1. Biomes whose decor is "factory" use stage look 4;
        /// all others use look 3.
        /// </summary>
        void BuildDeadnetStage()
        {
            InHaven = false;
            ClearLevel();
            stage = 5;
            levelRoot = new GameObject("Level").transform;
            actorsRoot = new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform; combatRoot.SetParent(levelRoot, false);
            chapter = new Dictionary<string, object>{{"reward_density",0.6f}}; beats=new List<object>();
            var world = new GameObject("World"); world.transform.SetParent(levelRoot, false);
            this.world = world.AddComponent<World>();
            this.world.BuildDeadnet(deadnet.layout);
            var h = new GameObject("Hero"); h.transform.SetParent(actorsRoot, false); hero = h.AddComponent<Hero>();
            hero.Position = this.world.NearestWalkable(Iso.World(deadnet.layout.rooms[0].center));
            hero.Setup(this, chosen);
            var look = StageLook.For(J.S(EndgameData.Named("biomes",deadnet.layout.biome),"decor","") == "factory" ? 4 : 3);
            presentation.look = look;
            Atmosphere.Create(levelRoot, hero.transform, look);
            // Dressing is seeded from the run seed, not from run.rng, so it does not shift the rng
            // sequence used for spawns and modifiers.
            this.world.Dress(4, deadnet.seed, look);
            this.world.AddLights(look);
            companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
            // Resets encounter flags left over from the previous level so boss and wave logic
            // start clean.
            encounter = 0; encounterActive = true; bossDefeated = false; wavesLeft = 0;
            role = "";
            objective = "Purge hostile processes to fill the surge";
            hud.ClearComms();
            SnapCamera();
        }

        /// <summary>
        /// Room and arena centres are stored in layout coordinates and converted to world space
        /// through Iso.World.
        /// </summary>
        Vector2 RoomCenter(int index) => Iso.World(deadnet.layout.rooms[index].center);
        Vector2 CoreCenter => Iso.World(deadnet.layout.arenaCenter);

        void ChooseDeadnetModifiers()
        {
            // Overload adds 25 to the level that picks the modifier count. For example, depth 10
            // normally gives 1 modifier, but 10 + 25 = 35 falls in the 26–50 band and gives 3.
            ChooseModifiers(deadnet.modifiers, deadnet.depth + (deadnet.overload ? 25 : 0), deadnet.rng);
        }

        /// <summary>
        /// Joins display names in the order the modifiers were chosen. A modifier row without a
        /// name contributes an empty entry between separators.
        /// </summary>
        public string DeadnetModifierText()
        {
            var names = new List<string>();
            foreach (var id in deadnet.modifiers) names.Add(J.S(EndgameData.Named("modifiers", id), "name", ""));
            return string.Join("  •  ", names);
        }

        /// <summary>
        /// Picks the guide target in strict priority order. After the boss: the contract portal or
        /// the unopened deadnet chest. In the core: the living boss. Otherwise: the objective
        /// point, the nearest enemy, the nearest unvisited room, and finally the last room. When no
        /// portal exists yet, it falls back to the hero's own position.
        /// </summary>
        public Vector2 DeadnetPosition()
        {
            var run = deadnet;
            if (run.bossDefeated && run.contract.Length > 0) {
                // Contracts end at the debrief portal; cutting to a later room would
                // look like the run skipped combat and objective decisions.
                var portal = pickups.Find(p => p != null && p.kind == "portal");
                return portal != null ? portal.Position : hero.Position;
            }
            if (run.bossDefeated) {
                // Steer to the reward the boss actually placed, rather than a fixed
                // arena anchor that may already be empty.
                var chest = pickups.Find(p => p != null && p.kind == "chest" && p.key == "deadnet" && !p.opened);
                return chest != null ? chest.Position : CoreCenter;
            }
            if (run.inCore) return boss != null && !boss.dead ? boss.Position : CoreCenter;
            Vector2? objective = DeadnetObjectivePosition();
            if (objective.HasValue) return objective.Value;
            Foe nearestFoe = null;
            foreach (var foe in Enemies()) {
                if (nearestFoe == null || (foe.Position - hero.Position).sqrMagnitude < (nearestFoe.Position - hero.Position).sqrMagnitude) nearestFoe = foe;
            }
            if (nearestFoe != null) return nearestFoe.Position;
            Vector2? nearestUnexplored = null;
            float best = float.MaxValue;
            for (int i = 1; i < run.layout.rooms.Count; i++) {
                if (run.visited.Contains(i)) continue;
                var center = RoomCenter(i);
                float distance = (center - hero.Position).sqrMagnitude;
                if (distance < best) { best = distance; nearestUnexplored = center; }
            }
            return nearestUnexplored ?? RoomCenter(run.layout.rooms.Count - 1);
        }

        /// <summary>
        /// Returns null once the live enemy count reaches EndgameData.Capacity. Callers treat null
        /// as "cap full" and retry later or skip.
        /// </summary>
        Foe SpawnDeadnet(string kind, Vector2 at, bool elite, bool isBoss)
        {
            if (Enemies().Count >= EndgameData.Capacity) return null;
            var foe = SpawnEnemy(kind, at, isBoss);
            ConfigureEndgameFoe(foe, elite, deadnet.depth, deadnet.modifiers, true);
            if (isBoss) {
                foe.displayName = "RECOMPILED " + kind.Replace("_", " ").ToUpperInvariant();
                // Scans every boss row, so the last row whose kind matches sets the name. Without
                // a match the kind is used: "fox_mage" becomes "RECOMPILED FOX MAGE".
                foreach (var row in EndgameData.Rows("bosses")) if (J.S(J.Obj(row), "kind", "") == kind) foe.displayName = J.S(J.Obj(row), "name", "");
            }
            return foe;
        }

        /// <summary>
        /// Scales a spawned foe by threat. With pit set, level is 30 + min(70, threat/2): at threat
        /// 40 that is 50, and it caps at 100 from threat 140. Without pit it is 30 + min(10,
        /// threat/10). Elites get 1, 2 or 3 affixes at threat below 15, from 15 up, and from 50 up.
        /// </summary>
        void ConfigureEndgameFoe(Foe foe, bool elite, int threat, List<string> modifiers, bool pit)
        {
            var difficulty = EndgameData.Obj("difficulty");
            string role = foe.boss ? "boss" : (elite ? "elite" : "normal");
            foe.level = 30 + Mathf.Min(pit ? 70 : 10, pit ? threat / 2 : threat / 10);
            if (elite && !foe.boss) foe.MakeElite(1, Foe.RollAffixes(threat >= 50 ? 3 : (threat >= 15 ? 2 : 1)), "ELITE " + foe.kind.Replace("_", " ").ToUpperInvariant());
            // Base health comes from the role row (boss, elite or normal) and is multiplied by the
            // health curve. Pit foes also get DeadnetHealthScale, and bosses a further 1.25. A
            // role missing from the row yields 0 health.
            foe.maxHp = J.F(J.Obj(difficulty, "base_health"), role, 0) * EndgameData.Curve("health", threat) * (pit ? DeadnetHealthScale(threat) * (foe.boss ? 1.25f : 1f) : 1f);
            foe.hp = foe.maxHp;
            bool overclocked = modifiers.Contains("overclocked");
            foe.moveSpeed *= EndgameData.Curve("movement", threat) * (overclocked ? J.F(difficulty, "overclocked_movement", 1.12f) : 1f);
            // Pit armour grows by threat/12 and stops adding past 10, reached at threat 120.
            if (pit) foe.armor += Mathf.Min(10f, threat / 12f);
        }

        /// <summary>
        /// Clears the list, then fills it from a Fisher–Yates shuffle of all modifier rows using
        /// the given rng, so the same seed and level give the same picks. Rows whose min exceeds
        /// the level are skipped. A row is also skipped when its own excludes list names an already
        /// chosen id; only the candidate's list is checked. At most two hazard styles are allowed.
        /// If too few rows pass, fewer than the target count are chosen.
        /// </summary>
        static void ChooseModifiers(List<string> into, int level, System.Random rng)
        {
            into.Clear();
            int count = level < 11 ? 1 : (level < 26 ? 2 : (level < 51 ? 3 : (level < 76 ? 4 : 5)));
            var candidates = new List<object>(EndgameData.Rows("modifiers"));
            for (int i = candidates.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (candidates[i], candidates[j]) = (candidates[j], candidates[i]); }
            foreach (var candidateValue in candidates) {
                var candidate = J.Obj(candidateValue); string id = J.S(candidate, "id"); if (J.I(candidate, "min") > level) continue;
                bool conflicts = false; foreach (var chosen in into) if (J.Strings(J.Get(candidate, "excludes")).Contains(chosen)) conflicts = true; if (conflicts) continue;
                if (Array.IndexOf(HazardStyles, id) >= 0 && into.FindAll(m => Array.IndexOf(HazardStyles, m) >= 0).Count >= 2) continue;
                into.Add(id); if (into.Count >= count) return;
            }
        }

        /// <summary>
        /// Capacity is measured once before the loop, so the pack is cut to the free slots. Each
        /// foe lands at a random angle 80–240 units from the centre, snapped to walkable ground.
        /// The first eliteCount foes are elite.
        /// </summary>
        void SpawnPack(Vector2 center, int count, IList<string> pool, int eliteCount = 0, int room = -1)
        {
            int capacity = EndgameData.Capacity - Enemies().Count;
            for (int i = 0; i < Mathf.Min(count, capacity); i++) {
                Vector2 at = world.NearestWalkable(center + V.FromAngle((float)deadnet.rng.NextDouble() * Mathf.PI * 2f) * Mathf.Lerp(80f, 240f, (float)deadnet.rng.NextDouble()));
                var foe = SpawnDeadnet(pool[deadnet.rng.Next(pool.Count)], at, i < eliteCount, false);
                // Foes are only tied to a room when a room index is given; reinforcement packs
                // leave room at -1.
                if (foe != null && room >= 0) deadnet.foeRoom[foe] = room;
            }
        }

        List<string> BiomePool()
        {
            var pool = J.Strings(J.Get(EndgameData.Named("biomes", deadnet.layout.biome), "pool"));
            pool.Add("bleed_gamer"); pool.Add("bleed_trooper"); pool.Add("bleed_enforcer");
            return pool;
        }

        /// <summary>
        /// A room is queued at most once. Kinds, positions (80–260 units out) and elite flags are
        /// rolled now, at queue time, so the rng is consumed in visit order even if spawning is
        /// delayed by the cap.
        /// </summary>
        void QueueRoom(int index, int count, List<string> pool, int eliteCount)
        {
            var run = deadnet; if (run.groups.ContainsKey(index)) return;
            var center = RoomCenter(index);
            var group = new DeadnetRun.RoomGroup();
            for (int i = 0; i < count; i++) group.pending.Add(new DeadnetRun.Spawn{ kind = pool[run.rng.Next(pool.Count)], at = world.NearestWalkable(center + V.FromAngle((float)run.rng.NextDouble()*Mathf.PI*2)*Mathf.Lerp(80f,260f,(float)run.rng.NextDouble())), elite = i < eliteCount });
            group.expected = group.pending.Count;
            run.groups[index] = group; run.spawnOrder.Add(index);
        }

        void PumpRoomSpawns()
        {
            var run = deadnet;
            // Iterates a copy because finished rooms are removed from spawnOrder inside the loop.
            foreach (int index in new List<int>(run.spawnOrder)) {
                var group = run.groups[index];
                while (group.pending.Count > 0) {
                    var spawn = group.pending[0]; var foe = SpawnDeadnet(spawn.kind, spawn.at, spawn.elite, false);
                    // A null spawn means the enemy cap is full. Returning here leaves the pending spawn at
                    // the head of its group, so the next pump resumes in the same room order
                    // instead of skipping it.
                    if (foe == null) return; run.foeRoom[foe] = index; group.pending.RemoveAt(0); group.created++;
                }
                // A room leaves the order only after every pending spawn in it has been created.
                run.spawnOrder.Remove(index);
            }
        }

        /// <summary>
        /// Grants a room's bonus cache once, and only when every expected foe has been created,
        /// none are pending, and at least as many were defeated as expected. The cache goes to
        /// pendingCache and becomes secured only when EnterCore moves it over.
        /// </summary>
        bool CreditBranch(int index)
        {
            var run = deadnet;
            if (run.branchCredit.Contains(index) || !run.groups.TryGetValue(index, out var group)) return false;
            if (group.expected <= 0 || group.created != group.expected || group.pending.Count > 0 || group.defeated < group.expected) return false;
            run.branchCredit.Add(index);
            run.pendingCache.Add(EndgameLoot.Make(chosen, run.depth, run.rng, run.targetSet, -1));
            Toast("RISK ROUTE CLEARED • bonus gear cache added to the boss chest (lost if the run fails)");
            return true;
        }

        /// <summary>
        /// Does nothing unless the run is running and the hero is alive. The timer is clamped at
        /// zero, and expiry records the failure and finishes the run before any other tick.
        /// </summary>
        void TickDeadnet(float dt)
        {
            var run = deadnet;
            if (!run.running || hero == null || hero.dead) return;
            run.remaining = Mathf.Max(0f, run.remaining - dt);
            if (run.remaining <= 0f) { run.failure = "TIME EXPIRED"; FinishDeadnet(false); return; }
            encounterActive = true; run.seconds += dt;
            run.xpClock -= dt;
            // Pending XP is sent to the account at most once per second, not per kill.
            if (run.xpClock <= 0f) { run.xpClock = 1f; FlushDeadnetXp(); }
            if (run.inCore) TickCore(dt); else TickNetwork(dt);
            TickDeadnetModifiers(dt);
        }

        void TickNetwork(float dt)
        {
            var run = deadnet; var layout = run.layout;
            // Once the surge is full, the network phase only counts down transferClock and then
            // calls EnterCore; no spawning or objective ticks happen meanwhile.
            if (run.surgeFull) {
                run.transferClock -= dt;
                objective = "Surge complete • transferring to the Core";
                if (run.transferClock <= 0f) EnterCore();
                return;
            }
            var pool = BiomePool();
            // A room counts as visited the first time the hero comes within 360 units of its
            // centre. Room 0, the spawn room, is never scanned.
            for (int i=1;i<layout.rooms.Count;i++) if (!run.visited.Contains(i) && Vector2.Distance(hero.Position,RoomCenter(i))<=360f) {
                run.visited.Add(i); var room=layout.rooms[i];
                // Treasure, secret, off-main-path and risk rooms are added to branchPending, so
                // clearing their packs can later earn a cache.
                if (room.id=="treasure_room" || room.id=="secret_room" || !room.main || room.risk) { run.branchPending.Add(i); Toast("RISK ROUTE • bonus cache after clearing its pack"); }
                bool intense = room.id=="elite_room" || room.id=="miniboss_room" || room.id=="boss_arena";
                // Pack size is 8 + depth/10, capped at 18. Depth 25 gives 10 foes, and depth 100
                // and beyond give 18.
                int count = Mathf.Min(18, 8 + run.depth/10);
                QueueRoom(i, count, pool, intense ? 2 : (run.depth >= 15 ? 1 : 0));
                // Only one nemesis can appear per run, from depth 5 and with fewer than 40 live
                // enemies. Its table chance is doubled, its health is doubled, and it gets an
                // escape timer that defaults to 50 seconds.
                if (run.nemesisCount == 0 && run.depth >= 5 && Enemies().Count < 40) { var nemeses = EndgameData.Rows("nemeses"); var n = J.Obj(nemeses[run.rng.Next(nemeses.Count)]); if (run.rng.NextDouble() < J.F(n,"chance",0)*2) { var nem=SpawnDeadnet(J.S(n,"kind"),RoomCenter(i),true,false); if (nem!=null) { nem.maxHp*=2; nem.hp=nem.maxHp; nem.displayName=J.S(n,"name"); run.nemesisEscape[nem]=J.F(n,"escape_seconds",50); run.nemesisCount++; Toast("UNAUTHORIZED ENTITY DETECTED • " + nem.displayName); } } }
            }
            PumpRoomSpawns();
            // Reinforcement checks run every 5 seconds during the surge and every 10 seconds
            // otherwise. They are held back while the hero is within 420 units of an unopened pod
            // or the uplink is transmitting, and when enough foes are already within 700 units (6
            // while surging, 3 otherwise).
            run.reinforceClock -= dt;
            if (run.reinforceClock <= 0f) {
                bool surging = run.objective == null || run.objective.kind == "surge";
                run.reinforceClock = surging ? 5f : 10f;
                int hostiles = 0; foreach(var foe in Enemies()) if (Vector2.Distance(foe.Position,hero.Position)<700f) hostiles++;
                bool objectiveActionNear = run.objective != null && (run.objective.pods.Exists(p=>p!=null&&!p.opened&&Vector2.Distance(p.Position,hero.Position)<420f) || (run.objective.uplink!=null&&run.objective.uplink.transmitting));
                if (!objectiveActionNear && hostiles < (surging ? 6 : 3)) {
                    // The pack is aimed 420 units away at a random angle; if that point is
                    // unreachable, it is mirrored to 300 units on the opposite side without a
                    // second reachability check.
                    float angle = (float)run.rng.NextDouble()*Mathf.PI*2f; var at = world.NearestWalkable(hero.Position + V.FromAngle(angle)*420f); if (!world.Reachable(hero.Position,at)) at = world.NearestWalkable(hero.Position + V.FromAngle(angle+Mathf.PI)*300f);
                    // Pack size is 5 + depth/20, so depth 40 gives 7, and depth 30 or more adds
                    // one elite.
                    SpawnPack(at,5+run.depth/20,pool,run.depth>=30?1:0);
                }
            }
            // Branches are iterated from a copy because credited ones are removed in the loop.
            foreach (int branch in new List<int>(run.branchPending)) if (CreditBranch(branch)) run.branchPending.Remove(branch);
            // Dead or destroyed nemeses just drop out. A living nemesis whose timer runs out is
            // removed from the foe list and destroyed without a kill, and enemyFrame is reset to
            // -1, as EnterCore also does after removing foes.
            foreach (Foe nemesis in new List<Foe>(run.nemesisEscape.Keys)) if (nemesis == null || nemesis.dead) run.nemesisEscape.Remove(nemesis); else { run.nemesisEscape[nemesis]-=dt; if (run.nemesisEscape[nemesis]<=0) { run.nemesisEscape.Remove(nemesis); foes.Remove(nemesis); Destroy(nemesis.gameObject); enemyFrame=-1; Toast("Unauthorized entity escaped."); } }
            // Surge runs, or runs without an objective, only refresh the prompt; any other
            // objective kind is ticked by TickDeadnetObjective.
            if (run.objective == null || run.objective.kind == "surge") { objective = "Purge hostile processes to fill the surge"; return; }
            TickDeadnetObjective(dt);
        }

        /// <summary>
        /// Moving caches from pending to secured here is what keeps risk-route rewards earned
        /// before the boss. Every remaining foe, hostile zone, room mapping and nemesis timer is
        /// cleared so nothing from the network follows the hero into the arena.
        /// </summary>
        void EnterCore()
        {
            var run = deadnet;
            run.inCore = true; run.bossDelay = 2.5f;
            run.secured.AddRange(run.pendingCache); run.pendingCache.Clear();
            foreach (var foe in new List<Foe>(Enemies())) { foes.Remove(foe); Destroy(foe.gameObject); }
            foreach (var zone in zones) if (zone != null && zone.hostile) zone.Expire();
            run.foeRoom.Clear(); run.nemesisEscape.Clear(); enemyFrame = -1;
            Burst(hero.Position, 120f, V.Hex("9b7bff"), 0.6f, 5);
            hero.Position = world.NearestWalkable(Iso.World(run.layout.ArenaEntry));
            // A brief invincibility window of at least 1.5 seconds covers the teleport into the
            // arena.
            hero.invincible = Mathf.Max(hero.invincible, 1.5f);
            companion?.Teleport(hero.Position);
            SnapCamera(); Burst(hero.Position, 140f, V.Hex("9b7bff"), 0.7f, 5); ImpactShake(0.5f); sound.Play("portal");
            Toast("THE CORE • The overclocked boss is compiling"); objective = "Defeat the overclocked boss";
        }

        /// <summary>
        /// Waits bossDelay, set to 2.5 seconds by EnterCore, then picks a boss from the biome list
        /// with the run rng. If the enemy cap blocks the spawn, bossSpawned stays false and the
        /// spawn is retried on the next tick.
        /// </summary>
        void TickCore(float dt)
        {
            var run = deadnet; if (run.bossDefeated) return;
            if (!run.bossSpawned) {
                run.bossDelay -= dt; if (run.bossDelay > 0f) return;
                var bosses = J.Strings(J.Get(EndgameData.Named("biomes", run.layout.biome), "bosses"));
                run.bossKind = bosses[run.rng.Next(bosses.Count)]; var spawned = SpawnDeadnet(run.bossKind, CoreCenter, false, true); if (spawned == null) return; run.bossSpawned=true; Comms("eli", spawned.displayName + " is overclocked. Everything you built is for this. Break it.");
                return;
            }
            run.bossSeconds += dt; run.reinforceClock -= dt;
            if (run.reinforceClock <= 0f) {
                // The core reinforcement interval is 16 − 0.08·depth with a 7-second floor: depth
                // 50 gives 12 seconds, and from depth 112.5 it stays at 7. Packs only come from
                // depth 20 and while fewer than 14 enemies are alive.
                run.reinforceClock = Mathf.Max(7f, 16f - run.depth*0.08f);
                if (run.depth >= 20 && Enemies().Count < 14) SpawnPack(CoreCenter,2+run.depth/25,new[]{"fox_mage","wolf","bleed_trooper","bleed_enforcer","bleed_gamer","broadcast_drone"},run.depth>=60?1:0);
            }
        }

        /// <summary>
        /// Runs three independent clocks. The 20-second modifier clock spawns hunter hounds and
        /// reinforce packs, but only outside the core. The boss clock rings slam zones around the
        /// hero while a boss lives, from depth 10. The 6-second hazard clock places modifier
        /// hazards.
        /// </summary>
        void TickDeadnetModifiers(float dt)
        {
            var run = deadnet;
            run.modifierClock -= dt; run.bossClock -= dt;
            if (run.modifierClock <= 0f) { run.modifierClock = 20f;
                if (!run.inCore && run.modifiers.Contains("hunter") && Enemies().Count < 40) SpawnDeadnet("purge_hound", world.NearestWalkable(hero.Position+new Vector2(450,0)), true, false);
                if (!run.inCore && run.modifiers.Contains("reinforce") && Enemies().Count > 0 && Enemies().Count < 35) SpawnPack(hero.Position,3,new[]{"operative","courier"});
            }
            // The boss interval is 9 − 0.05·depth with a 3-second floor; depth 60 gives 6 seconds.
            // The ring has 2, 4 or 6 zones, split at depth 50 and 90, spaced evenly 110 units from
            // the hero.
            if (run.bossClock <= 0f) { run.bossClock = Mathf.Max(3f,9f-run.depth*0.05f);
                if (boss != null && !boss.dead && run.depth >= 10) { int count = run.depth < 50 ? 2 : (run.depth < 90 ? 4 : 6); for (int i = 0; i < count; i++) Zone(world.NearestWalkable(hero.Position + V.FromAngle(i*Mathf.PI*2f/count)*110f),65,23,1.35f,0.35f,true,"slam"); }
            }
            run.hazardClock -= dt; if (run.hazardClock <= 0f) { run.hazardClock = 6f;
                if (run.modifiers.Contains("static") || run.modifiers.Contains("meltdown")) Zone(hero.Position, 85, 24, 1.25f, 0.25f, true, run.modifiers.Contains("static") ? "nova" : "slam");
                if (run.modifiers.Contains("ground") && !run.inCore) Zone(NearestHazardAnchor(), 100f, 18, 1.4f, 2f, true, "rift");
                // The failure zone lands 100 units from the hero on the side facing away from the
                // boss; if the two positions coincide, the zero direction places it on the hero.
                if (boss != null && !boss.dead && run.modifiers.Contains("failure")) Zone(hero.Position+(hero.Position-boss.Position).normalized*100f,100f,32,1.4f,0.3f,true,"slam");
                // The null modifier drains 12 resource, floored at 0, each hazard tick while the
                // hero is within 130 units of the nearest anchor.
                if (run.modifiers.Contains("null") && !run.inCore && Vector2.Distance(hero.Position,NearestHazardAnchor())<130) hero.resource=Mathf.Max(0,hero.resource-12);
            }
        }

        /// <summary>
        /// Anchor offsets are added to the room centre in layout coordinates before Iso.World
        /// converts the sum. If no module defines anchors, the centre of room 0 is returned.
        /// </summary>
        Vector2 NearestHazardAnchor()
        {
            Vector2 best = RoomCenter(0); float bestD = float.MaxValue;
            foreach (var room in deadnet.layout.rooms) foreach (var anchor in J.Arr(DeadnetGen.Module(room.id), "hazard_anchors")) {
                var offset = J.Arr(anchor); Vector2 at = Iso.World((Vector2)room.center + new Vector2(J.F(offset[0]), J.F(offset[1])));
                float d = (at - hero.Position).sqrMagnitude; if (d < bestD) { bestD = d; best = at; }
            }
            return best;
        }

        /// <summary>
        /// The pending XP is cleared whatever Gain returns; the rank toast only shows when Gain
        /// reports a positive value.
        /// </summary>
        void FlushDeadnetXp()
        {
            var run = deadnet; if (run.pendingXp <= 0) return;
            int gained = EndgameAccount.Gain(run.pendingXp, chosen); run.pendingXp = 0;
            if (gained > 0) Toast("OVERCLOCK RANK " + EndgameAccount.Rank);
        }
    }
}
