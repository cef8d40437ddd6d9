/*
 * Drives a Deadnet run from first objective to exit, with all shared state held in the `deadnet`
 * run record plus the `objective` HUD string, `pickups` and `foes`. SetupDeadnetObjective builds
 * the objective. TickDeadnetObjective advances it each frame and calls CompleteDeadnetObjective,
 * which fills the surge or completes a contract. DeadnetKilled counts kills, feeds the surge and
 * drops loot; on the boss kill it banks the rewards and spawns a chest. OpenDeadnetChest then
 * delivers the rewards and places the exit portal. DeadnetDied, DeadnetRevive and FinishDeadnet
 * handle time penalties and failure, and LeaveDeadnet returns to the normal stage flow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ---------------------------------------------- Deadnet
        private void DeadnetKilled(Foe foe)
        {
            // The run record is used without a null check, so this handler expects a run to be
            // active.
            var r = deadnet;
            // Once finished is set (chest opened or run terminated), later kills neither count nor
            // drop anything.
            if (r.finished) return;
            // foeRoom links a foe to the room it was placed in, and groups tracks that room's
            // defeat count. A pending branch entry is removed only when CreditBranch returns true,
            // so a failed credit is tried again on the next kill in the same room.
            if (r.foeRoom.TryGetValue(foe, out int roomIndex) && r.groups.TryGetValue(roomIndex, out DeadnetRun.RoomGroup grp))
            { grp.defeated++; if (r.branchPending.Contains(roomIndex) && CreditBranch(roomIndex)) r.branchPending.Remove(roomIndex); }
            r.foeRoom.Remove(foe);
            r.kills++; if (foe.elite) r.elites++;
            // Read before the entry is removed below, because the surge bonus and the gear cache
            // both depend on it.
            bool nemesis = r.nemesisEscape.ContainsKey(foe);
            // Kills only feed the surge outside the Core, before it is full, and when the
            // objective is absent or is the plain surge. Other objective kinds fill it all at once
            // through CompleteDeadnetObjective.
            if (!r.inCore && !r.surgeFull && (r.objective == null || r.objective.kind == "surge"))
            {
                // A nemesis adds 10, an elite 4 and any other foe 1, clamped to SurgeTarget. For
                // example, being 3 short of the target and killing an elite clamps to the target
                // and triggers the transfer below.
                r.surge = Mathf.Min(SurgeTarget, r.surge + (nemesis ? 10 : foe.elite ? 4 : 1));
                // These are the same three assignments CompleteDeadnetObjective makes, so both
                // paths lead into the Core the same way.
                if (r.surge >= SurgeTarget) { r.surgeFull = true; r.transferClock = 3f; Toast("SURGE COMPLETE • The Core is pulling you in"); sound.Play("massacre"); }
            }
            Vector2 p = foe.Position;
            // Gold lands 50 units from the corpse at a random angle (6.28 is roughly a full turn),
            // and the corpse position is passed as the drop origin.
            Drop(p + V.FromAngle(UnityEngine.Random.value * 6.28f) * 50f, "gold", 0, null, p);
            // A globe always drops from an elite and has a 10% chance from other foes. This roll
            // uses UnityEngine.Random, not r.rng.
            if (foe.elite || UnityEngine.Random.value < 0.1f)
                Drop(p + V.FromAngle(UnityEngine.Random.value * 6.28f) * 70f, "globe", 0, null, p);
            // Bosses always pass the first test, and other foes pass 6% of the time on r.rng. The
            // inner count cap of fewer than 8 unopened health pickups still applies to bosses.
            if (foe.boss || r.rng.NextDouble() < 0.06)
                if (pickups.FindAll(x => x != null && x.kind == "health" && !x.opened).Count < 8) Drop(p, "health", 0, null, p);
            if (r.modifiers.Contains("mutation") && foe.elite) Zone(p, 90f, 26f, 1.2f, 0.25f, true, "slam");
            if (nemesis)
            {
                r.nemesisEscape.Remove(foe);
                // Two cache items are queued, each rolled at a depth of at least 25, so a nemesis
                // killed at depth 12 rolls as depth 25.
                for (int i = 0; i < 2; i++) r.pendingCache.Add(EndgameLoot.Make(chosen, Mathf.Max(25, r.depth), r.rng, r.targetSet, 3));
                Toast("NEMESIS DESTROYED • double gear cache added to the boss chest");
            }
            // XP only accumulates here and is paid out by FlushDeadnetXp.
            r.pendingXp += foe.boss ? 160 : 25;
            // The bossDefeated check makes this payout branch run once even if the boss is
            // reported killed again.
            if (foe == boss && r.bossSpawned && !r.bossDefeated)
            {
                // Clearing running makes DeadnetDied ignore later deaths, so nothing after the
                // kill can cost time.
                r.bossDefeated = true; r.running = false;
                var loot = J.Obj(EndgameData.Obj("loot"), "deadnet");
                // The item count comes from data (default 3), plus one on overload.
                int count = J.I(loot, "items", 3) + (r.overload ? 1 : 0);
                // At depth 25 or more with a target set, one regular roll is swapped for a
                // targeted roll, so the total stays the same. For example, overload at depth 30
                // gives 4 items: one targeted and three regular.
                if (r.targetSet.Length > 0 && r.depth >= 25)
                { r.secured.Add(EndgameLoot.Make(chosen, r.depth, r.rng, r.targetSet, 4)); count -= 1; }
                for (int i = 0; i < count; i++) r.secured.Add(EndgameLoot.Make(chosen, r.depth, r.rng, r.targetSet));
                // Overload multiplies materials by 1.4 before rounding.
                r.materials += Mathf.RoundToInt(EndgameEconomy.DeadnetMaterials(r.depth, chosen) * (r.overload ? 1.4f : 1f));
                // Integer division steps the multiplier per 10 depths, capped at depth 100. Depth
                // 37 gives 1 + 3 = 4, so 500 × 4 = 2000 XP; the maximum multiplier is 11.
                r.pendingXp += J.I(loot, "xp", 500) * (1 + Mathf.Min(r.depth, 100) / 10);
                FlushDeadnetXp();
                r.milestone = EndgameEconomy.DeadnetMilestone(r.depth);
                // The record time and the recovered-profile tally update only when Bank returns
                // true for this run id.
                if (EndgameAccount.Bank("deadnet:" + r.id, r.secured, r.materials + r.milestone))
                {
                    // The recorded time includes death penalties, matching the time shown in the
                    // defeat toast.
                    EndgameAccount.Record(r.depth, r.seconds + r.penaltySeconds, chosen);
                    var data = EndgameAccount.Data();
                    data["recovered_profiles"] = J.I(data, "recovered_profiles", 0) + r.profiles;
                }
                SaveLoadout(true);
                // Iterates a copy because foes is modified inside the loop. The boss itself is
                // kept so its body remains where the chest is placed.
                foreach (var f in new List<Foe>(Enemies())) if (f != foe) { foes.Remove(f); UnityEngine.Object.Destroy(f.gameObject); }
                foreach (var z in zones) if (z != null && z.hostile) z.Expire();
                enemyFrame = -1;
                ImpactShake(1f);
                Toast(foe.displayName + " DEFEATED • " + FormatClock(r.seconds + r.penaltySeconds));
                // The chest is placed on the walkable point nearest the boss, so it can be reached
                // even if the boss died over a blocked cell.
                var chest = Pickup.Create(this, actorsRoot, world.NearestWalkable(foe.Position), "chest");
                chest.key = "deadnet"; chest.title = "DEADNET REWARD CHEST";
                pickups.Add(chest);
                objective = "Open the Deadnet reward chest";
                Comms("eli", "Boss is down. Everything you earned is in that chest. Grab it and we extract.");
            }
        }

        /// <summary>
        /// Pays out the boss rewards and opens the exit. chestOpened guarantees a single payout
        /// even if the chest is activated again.
        /// </summary>
        public void OpenDeadnetChest(Pickup chest)
        {
            var r = deadnet;
            if (r == null || r.chestOpened) return;
            r.chestOpened = true;
            sound.Play("chest");
            // Eight gold drops sit on a ring of radius 80 at 0.8-radian steps, covering 0 to 5.6
            // radians.
            for (int i = 0; i < 8; i++) Drop(chest.Position + V.FromAngle(i * 0.8f) * 80f, "gold", 0, null, chest.Position);
            // Deliver reports how many items fit in the backpack, and the toast tells the player
            // the rest went to the vault when that is fewer than secured.Count.
            int added = EndgameAccount.Deliver(hero);
            PresentRewards(r.secured);
            Toast("DEADNET CACHE • " + r.secured.Count + " items (" + added + " to your backpack"
                + (added < r.secured.Count ? ", rest in the vault" : "") + ") • +" + (r.materials + r.milestone) + " materials"
                + (r.milestone > 0 ? " incl. first-clear bonus" : ""));
            SaveLoadout(true);
            // Setting finished here stops DeadnetKilled from counting, and turns any later
            // FinishDeadnet(false) into a no-op.
            r.finished = true;
            // Unscaled time, so the stamp is unaffected by any time-scale change.
            r.chestClock = Time.unscaledTime;
            // The exit portal is offset from the chest so the two pickups do not overlap.
            var exit = Pickup.Create(this, actorsRoot, world.NearestWalkable(chest.Position + new Vector2(-160f, 40f)), "portal");
            exit.key = "deadnet";
            pickups.Add(exit);
            objective = "Collect your rewards, then take the portal home";
        }

        /// <summary>
        /// Applies a time penalty per death and fails the run when the clock runs out. It does
        /// nothing unless the run is running, so deaths after the boss kill or after termination
        /// are free.
        /// </summary>
        private void DeadnetDied()
        {
            var r = deadnet;
            if (!r.running) return;
            r.deaths++;
            var pen = J.Arr(EndgameData.Obj("deadnet_rules"), "death_penalties");
            // The penalty index is clamped to the last table entry, so with three entries the
            // first death uses entry 0 and the fifth repeats entry 2.
            int add = J.I(pen[Mathf.Min(r.deaths - 1, pen.Count - 1)], 0);
            r.penaltySeconds += add;
            // The penalty is charged twice: once to the recorded time, and once off the remaining
            // clock, which is floored at zero.
            r.remaining = Mathf.Max(0f, r.remaining - add);
            Toast("DEATH " + r.deaths + " • -" + add + " SECONDS");
            // With a bot attached, the death is logged with the killing blow and the enemy nearest
            // to hero.lastOrigin, found by squared distance.
            if (bot != null)
            {
                Foe nearest = null;
                foreach (var f in Enemies()) if (nearest == null || (f.Position - hero.lastOrigin).sqrMagnitude < (nearest.Position - hero.lastOrigin).sqrMagnitude) nearest = f;
                Log("  DEADNET death " + r.deaths + " at t=" + r.seconds.ToString("0") + (r.inCore ? " in the Core" : "")
                    + " killing blow " + hero.lastHitAmount.ToString("0") + " " + hero.lastHitType
                    + " from " + hero.lastHitFrom.ToString("0") + " life, nearest "
                    + (nearest != null ? nearest.kind + (nearest.boss ? "(boss)" : "") : "-")
                    + " zones " + zones.FindAll(z => z != null && z.hostile).Count);
            }
            // Failure is routed through FinishDeadnet, which shows the reason and, because the
            // hero is dead here, leaves leaving to the revive step.
            if (r.remaining <= 0f) { r.failure = "TIME EXPIRED / DEATH PENALTY"; FinishDeadnet(false); }
        }

        /// <summary>
        /// Chooses where the hero comes back. A run that is finished without a boss kill is a
        /// failed run, so reviving there leaves the Deadnet instead.
        /// </summary>
        private void DeadnetRevive()
        {
            var r = deadnet;
            if (r.finished && !r.bossDefeated) { LeaveDeadnet(); return; }
            Vector2 at;
            // Inside the Core the hero always returns to the arena entry.
            if (r.inCore) at = Iso.World(r.layout.ArenaEntry);
            else
            {
                at = RoomCenter(0);
                // Room 0 is the fallback even with enemies nearby. A visited room replaces it only
                // if it is strictly closer to the hero and no enemy is within 330 units of its
                // center.
                float best = (hero.Position - at).sqrMagnitude;
                foreach (int i in r.visited)
                {
                    var c = RoomCenter(i);
                    if (Enemies().Exists(f => Vector2.Distance(f.Position, c) < 330f)) continue;
                    if ((hero.Position - c).sqrMagnitude < best) { at = c; best = (hero.Position - c).sqrMagnitude; }
                }
            }
            // Invulnerability length comes from data, defaulting to 3.
            hero.Revive(world.NearestWalkable(at), J.F(EndgameData.Obj("deadnet_rules"), "revive_invulnerability", 3f));
            hero.ClearQueue();
            // The companion is moved only when one exists.
            companion?.Teleport(hero.Position);
            SnapCamera();
            EnterPlay();
        }

        /// <summary>
        /// Ends the run. A second call is ignored unless extracted is true, so the extraction path
        /// still runs after OpenDeadnetChest has set finished.
        /// </summary>
        private void FinishDeadnet(bool extracted)
        {
            var r = deadnet;
            if (r == null || (r.finished && !extracted)) return;
            r.finished = true; r.running = false;
            // Pending XP is paid out and preferences saved before any branch, so a failed run
            // keeps the XP it earned.
            FlushDeadnetXp();
            Prefs.Save(false);
            if (!extracted)
            {
                Toast("RUN TERMINATED • " + (r.failure.Length > 0 ? r.failure : "rewards lost"));
                // A living hero leaves at once; a dead one leaves through DeadnetRevive, which
                // sees finished without a boss kill.
                if (!hero.dead) LeaveDeadnet();
            }
        }

        /// <summary>
        /// Returns to the regular stage. The hero snapshot is taken before deadnet is cleared, and
        /// it is restored after BuildStage inside the stage-card callback.
        /// </summary>
        public void LeaveDeadnet()
        {
            if (deadnet == null) return;
            SaveLoadout(true);
            var carried = hero.Snapshot();
            deadnet = null;
            mode = GameMode.StageCard;
            // The saved stage is clamped to 0..5 before it picks the card and chapter title.
            stage = Mathf.Clamp(Prefs.stage, 0, 5);
            menus.ShowStageCard(stage, ChapterTitle(stage), delegate
            {
                BuildStage();
                hero.Restore(carried);
                // The hero returns at full life regardless of the life it had when the run ended.
                hero.hp = hero.maxHp;
                EnterPlay();
                if (!automated) EnterHaven();
            });
        }

        /// <summary>
        /// Formats seconds as MM:SS, rounding up so that 59.2 shows 01:00. Negative input shows
        /// 00:00, and minutes are not capped, so 6000 seconds shows 100:00.
        /// </summary>
        public static string FormatClock(float seconds)
        {
            int s = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        public string DeadnetTitle()
        {
            // Contract runs show the contract name; other runs show the depth.
            if (deadnet.contract.Length > 0)
                return deadnet.bossDefeated ? "Contract Complete" : "Contract: " + ContractName(deadnet.contract) + "  •  " + FormatClock(deadnet.remaining);
            return deadnet.bossDefeated ? "Deadnet Cleared" : "Deadnet Depth " + deadnet.depth + "  •  " + FormatClock(deadnet.remaining);
        }

        /// <summary>
        /// The checks run in priority order: boss defeated, then in the Core, then an unfinished
        /// non-surge objective, and finally surge percent.
        /// </summary>
        public string DeadnetProgress()
        {
            var r = deadnet;
            if (r.bossDefeated) return "Boss defeated in " + FormatClock(r.seconds + r.penaltySeconds) + "  •  deaths " + r.deaths;
            if (r.inCore) return "The Core  •  deaths " + r.deaths;
            var obj = r.objective;
            if (obj != null && obj.kind != "surge" && !r.surgeFull) return obj.title + " " + ObjectiveCounter(obj) + "  •  deaths " + r.deaths;
            // The percent is floored, so it reads 100 only when surge has reached SurgeTarget.
            return "Surge " + Mathf.FloorToInt(r.surge / SurgeTarget * 100f) + "%  •  deaths " + r.deaths;
        }

        /// <summary>Fill fraction: surge progress, or objective completion.</summary>
        public float DeadnetSurgeFill()
        {
            // Returns -1 with no run or inside the Core, meaning there is no bar to fill.
            if (deadnet == null || deadnet.inCore) return -1f;
            var obj = deadnet.objective;
            if (obj == null || obj.kind == "surge" || deadnet.surgeFull) return deadnet.surge / SurgeTarget;
            return obj.Fill;
        }

        /// <summary>
        /// Maps a layout objective name to an objective kind. Hunt and assassinate share one kind,
        /// and anything unlisted, including null, becomes surge.
        /// </summary>
        public static string ObjectiveKind(string layoutObjective)
        {
            switch (layoutObjective)
            {
                case "hunt": case "assassinate": return "hunt";
                case "purge": return "generators";
                case "override": return "rescue";
                case "defend": return "defend";
                case "escort": return "escort";
                default: return "surge";
            }
        }

        /// <summary>
        /// Spreads count picks evenly over the eligible rooms: main rooms from index 2 up to
        /// objectiveRoom (capped at 5 for contracts) that are reachable from room 0.
        /// </summary>
        private List<int> ObjectiveRooms(int count)
        {
            var r = deadnet;
            var rooms = new List<int>();
            int maxIndex = r.contract.Length > 0
                ? Mathf.Min(r.layout.objectiveRoom, 5)
                : r.layout.objectiveRoom;
            for (int i = 2; i < r.layout.rooms.Count && i <= maxIndex; i++)
                if (r.layout.rooms[i].main && world.Reachable(RoomCenter(0), RoomCenter(i))) rooms.Add(i);
            // If no room qualifies, every pick falls back to room 1.
            if (rooms.Count == 0) rooms.Add(1);
            var picks = new List<int>();
            // Pick i is taken at index (i+1)×n/(count+1). With 6 rooms and 3 picks that is indices
            // 1, 3 and 4. When there are fewer rooms than picks, rooms repeat: 2 rooms and 3 picks
            // give indices 0, 1, 1.
            for (int i = 0; i < count; i++) picks.Add(rooms[Mathf.Min(rooms.Count - 1, (i + 1) * rooms.Count / (count + 1))]);
            return picks;
        }

        private void SetupDeadnetObjective()
        {
            var r = deadnet;
            // A contract overrides the layout's objective kind.
            string kind = r.contract == "survivors" ? "rescue" :
                          r.contract == "tech" ? "tech" :
                          r.contract == "bleed" ? "rifts" :
                          ObjectiveKind(r.layout.objective);
            // Assigning r.objective here also resets any earlier objective's progress and flags.
            var o = r.objective = new DeadnetObjective { kind = kind };
            var pool = BiomePool();
            switch (kind)
            {
                case "tech":
                {
                    o.title = "RECOVER TECHNOLOGY"; o.target = 3;
                    o.instruction = "Recover the three tech caches (F / LB), then return to the extraction beacon";
                    foreach (int i in ObjectiveRooms(3))
                    {
                        var p = Pickup.Create(this, actorsRoot, world.NearestWalkable(RoomCenter(i) + new Vector2(50f, -30f)), "node");
                        p.key = "dn:tech"; p.title = "RECOVER TECH CACHE"; pickups.Add(p); o.pods.Add(p);
                        // Guard packs grow with integer depth/15, so depth 31 queues 4 + 2 = 6.
                        // The last argument changes from 0 to 1 at depth 25.
                        QueueRoom(i, 4 + r.depth / 15, pool, r.depth >= 25 ? 1 : 0);
                    }
                    // The target is reset to the number of pods actually created. ObjectiveRooms
                    // always returns three picks, so pods can share a room and position.
                    o.target = o.pods.Count;
                    break;
                }
                case "hunt":
                {
                    o.title = "PRIORITY HUNT"; o.target = 3;
                    o.instruction = "Find and destroy the three marked targets";
                    foreach (int i in ObjectiveRooms(3))
                    {
                        // The foe type rotates on the number of successful spawns, so a failed
                        // spawn does not skip a type.
                        var t = SpawnDeadnet(new[] { "bear", "operative", "bleed_enforcer" }[o.marked.Count % 3],
                            world.NearestWalkable(RoomCenter(i)), true, false);
                        if (t == null) continue;
                        t.maxHp *= 1.6f; t.hp = t.maxHp; t.displayName = "MARKED TARGET " + (o.marked.Count + 1);
                        // Registering the room lets DeadnetKilled credit that room's group when
                        // the target dies.
                        o.marked.Add(t); r.foeRoom[t] = i;
                    }
                    // If every spawn failed, the target is still 1. The marked list is empty, so
                    // the next tick completes the objective at once.
                    o.target = Mathf.Max(1, o.marked.Count);
                    break;
                }
                case "rifts":
                {
                    o.title = "SEAL THE BLEED"; o.target = 3;
                    o.instruction = "Destroy the Reality Bleed rifts; each keeps spawning Bleed enemies until sealed";
                    foreach (int i in ObjectiveRooms(3))
                    {
                        var rift = SpawnDeadnet("reality_shard", world.NearestWalkable(RoomCenter(i) + new Vector2(0f, 40f)), true, false);
                        if (rift == null) continue;
                        // Rifts get double life and zero move speed, so they stay where they were
                        // placed.
                        rift.maxHp *= 2f; rift.hp = rift.maxHp; rift.moveSpeed = 0f; rift.displayName = "BLEED RIFT";
                        o.marked.Add(rift); r.foeRoom[rift] = i;
                    }
                    o.target = Mathf.Max(1, o.marked.Count);
                    break;
                }
                case "generators":
                {
                    o.title = "DISABLE GENERATORS"; o.target = 3;
                    o.instruction = "Destroy the corruption generators powering the Core";
                    foreach (int i in ObjectiveRooms(3))
                    {
                        var g = SpawnDeadnet("signal_relay", world.NearestWalkable(RoomCenter(i) + new Vector2(0f, 40f)), true, false);
                        if (g == null) continue;
                        g.maxHp *= 2.2f; g.hp = g.maxHp; g.displayName = "CORRUPTION GENERATOR";
                        o.marked.Add(g); r.foeRoom[g] = i;
                        // Generator rooms also receive guard packs, with the last argument
                        // switching at depth 20.
                        QueueRoom(i, 5 + r.depth / 15, pool, r.depth >= 20 ? 1 : 0);
                    }
                    o.target = Mathf.Max(1, o.marked.Count);
                    break;
                }
                case "rescue":
                {
                    o.title = "RESCUE PROFILES"; o.target = 4;
                    o.instruction = "Clear each pod's guards, then release the trapped profile (F / LB)";
                    foreach (int i in ObjectiveRooms(4))
                    {
                        var pod = Pickup.Create(this, actorsRoot, world.NearestWalkable(RoomCenter(i) + new Vector2(-60f, 30f)), "node");
                        pod.key = "dn:pod"; pod.title = "RELEASE TRAPPED PROFILE"; pickups.Add(pod); o.pods.Add(pod);
                        QueueRoom(i, 4 + r.depth / 15, pool, r.depth >= 25 ? 1 : 0);
                    }
                    o.target = o.pods.Count;
                    break;
                }
                case "defend":
                {
                    o.title = "DEFEND THE UPLINK"; o.target = 30;
                    o.instruction = "Stand at the relay uplink to transmit; keep attackers off it";
                    // The uplink goes in the first pick. Its target of 30 is compared against
                    // uplink.transmitted during each tick.
                    o.uplink = DeadnetUplink.Create(this, combatRoot, world.NearestWalkable(RoomCenter(ObjectiveRooms(1)[0])));
                    break;
                }
                case "escort":
                {
                    o.title = "ESCORT RECOVERED DATA"; o.target = 100;
                    o.instruction = "Stay close to the data courier; it only moves with you and stops under attack";
                    var path = new List<Vector2>();
                    // ObjectiveRooms(2) always returns two entries, so index 1 exists. The courier
                    // path runs through every main room from 0 to that pick, in index order.
                    int last = ObjectiveRooms(2)[1];
                    for (int i = 0; i <= last; i++) if (r.layout.rooms[i].main) path.Add(world.NearestWalkable(RoomCenter(i)));
                    o.courier = DeadnetCourier.Create(this, combatRoot, path);
                    break;
                }
                default:
                    o.title = "PURGE"; o.target = 100;
                    o.instruction = "Purge hostile processes to fill the surge";
                    break;
            }
            objective = o.instruction;
            Comms("eli", ObjectiveBriefing(o.kind));
        }

        private static string ObjectiveBriefing(string kind)
        {
            switch (kind)
            {
                case "hunt": return "Three marked processes are holding the Core shut. They're on your map. Take them down.";
                case "generators": return "Corruption generators are feeding the Core. Break all three and the door opens.";
                case "rescue": return "There are people trapped in profile pods out there. Clear the guards and get them out.";
                case "defend": return "I need the relay uplink alive for thirty seconds. Stand on it and keep them off it.";
                case "escort": return "That courier is carrying recovered data. Walk it home. It won't move without you.";
                case "tech": return "Three caches of recoverable tech, all guarded. Grab them and get back to the beacon. They'll come for you on the way out.";
                case "rifts": return "Bleed rifts are tearing this block open. Every one you seal stops the reinforcements it feeds.";
                default: return "Deadcode's network is crawling with hostile processes. Purge enough of them and the surge pulls you into the Core.";
            }
        }

        /// <summary>
        /// Completion guard: it does nothing once completed or once the surge is already full.
        /// Contracts end through CompleteContract instead of the surge.
        /// </summary>
        private void CompleteDeadnetObjective()
        {
            var r = deadnet;
            if (r.objective.complete || r.surgeFull) return;
            r.objective.complete = true;
            if (r.contract.Length > 0) { CompleteContract(); return; }
            // Forces the surge to full so the Core transfer starts the same way as the kill path
            // in DeadnetKilled.
            r.surge = SurgeTarget; r.surgeFull = true; r.transferClock = 3f;
            Toast(r.objective.title + " COMPLETE • The Core is pulling you in");
            sound.Play("massacre");
        }

        /// <summary>
        /// Per-frame objective update. It recomputes progress from world state, spawns waves and
        /// calls CompleteDeadnetObjective when the goal is met.
        /// </summary>
        private void TickDeadnetObjective(float dt)
        {
            var r = deadnet;
            var o = r.objective;
            if (o == null || o.complete || o.kind == "surge") return;
            switch (o.kind)
            {
                case "hunt":
                case "generators":
                    // Destroyed or dead targets are pruned, so progress equals the target minus
                    // the survivors.
                    o.marked.RemoveAll(f => f == null || f.dead);
                    o.progress = o.target - o.marked.Count;
                    if (o.marked.Count == 0) CompleteDeadnetObjective();
                    break;
                case "rescue":
                    // Pods that are null count as done, because only non-null unopened pods are
                    // subtracted.
                    o.progress = o.target - o.pods.FindAll(p => p != null && !p.opened).Count;
                    if (o.progress >= o.target) CompleteDeadnetObjective();
                    break;
                case "tech":
                    o.progress = o.target - o.pods.FindAll(p => p != null && !p.opened).Count;
                    // The returning flag makes the ambush spawn once, halfway between the hero and
                    // room 0. Completion then needs the hero within 220 units of room 0.
                    if (o.progress >= o.target && !r.returning)
                    {
                        r.returning = true;
                        o.instruction = "Return to the extraction beacon";
                        var mid = Vector2.Lerp(hero.Position, RoomCenter(0), 0.5f);
                        SpawnPack(world.NearestWalkable(mid), 5 + r.depth / 15, BiomePool(), r.depth >= 20 ? 1 : 0);
                        Toast("ALL TECH RECOVERED • ambush between you and the beacon");
                    }
                    if (r.returning && Vector2.Distance(hero.Position, RoomCenter(0)) < 220f) CompleteDeadnetObjective();
                    break;
                case "rifts":
                    o.marked.RemoveAll(f => f == null || f.dead);
                    o.progress = o.target - o.marked.Count;
                    o.waveClock -= dt;
                    // Waves wait while 30 or more enemies exist. The clock stays at or below zero,
                    // so the wave fires on the first tick under the cap.
                    if (o.waveClock <= 0f && Enemies().Count < 30)
                    {
                        o.waveClock = 7f;
                        // Each rift within 900 units of the hero spawns 2 Bleed enemies every 7
                        // seconds. Distant rifts stay quiet.
                        foreach (var rift in o.marked)
                            if (Vector2.Distance(rift.Position, hero.Position) < 900f)
                                SpawnPack(rift.Position, 2, new[] { "bleed_gamer", "bleed_trooper", "bleed_enforcer" }, 0, -1);
                    }
                    if (o.marked.Count == 0) CompleteDeadnetObjective();
                    break;
                case "defend":
                    o.uplink.Advance(dt);
                    o.progress = Mathf.FloorToInt(o.uplink.transmitted);
                    // Defense waves come only while the uplink is transmitting: every 9 seconds,
                    // 380 units out in a random direction, with 3 + depth/25 foes.
                    if (o.uplink.transmitting)
                    {
                        o.waveClock -= dt;
                        if (o.waveClock <= 0f && Enemies().Count < 30)
                        {
                            o.waveClock = 9f;
                            var at = o.uplink.Position + V.FromAngle((float)r.rng.NextDouble() * Mathf.PI * 2f) * 380f;
                            SpawnPack(world.NearestWalkable(at), 3 + r.depth / 25, BiomePool(), r.depth >= 30 ? 1 : 0);
                        }
                    }
                    if (o.uplink.transmitted >= o.target) CompleteDeadnetObjective();
                    break;
                case "escort":
                    o.courier.Advance(dt);
                    o.progress = Mathf.FloorToInt(o.courier.Progress * 100f);
                    o.waveClock -= dt;
                    // Escort waves keep coming every 13 seconds, 340 units from the courier,
                    // whether or not it is moving.
                    if (o.waveClock <= 0f && Enemies().Count < 30)
                    {
                        o.waveClock = 13f;
                        var at = o.courier.Position + V.FromAngle((float)r.rng.NextDouble() * Mathf.PI * 2f) * 340f;
                        SpawnPack(world.NearestWalkable(at), 3 + r.depth / 25, BiomePool(), 0);
                    }
                    if (o.courier.Arrived) CompleteDeadnetObjective();
                    break;
            }
            // Rewritten every tick, so the HUD text always shows the current instruction and
            // counter.
            objective = o.instruction + "  •  " + ObjectiveCounter(o);
        }

        private static string ObjectiveCounter(DeadnetObjective o)
        {
            switch (o.kind)
            {
                // Defend and escort counters are clamped so overshoot never shows past the target.
                case "defend": return Mathf.Min(o.progress, o.target) + " / " + o.target + " s transmitted";
                case "escort": return "data " + Mathf.Min(o.progress, 100) + "% home";
                default: return o.progress + " / " + o.target;
            }
        }

        /// <summary>Terminal press. Returns true if an objective terminal was activated.</summary>
        public bool DeadnetTerminal(Pickup node)
        {
            var r = deadnet;
            // Only objective pods and tech caches respond, and only while an objective exists.
            if (r == null || (node.key != "dn:pod" && node.key != "dn:tech") || r.objective == null) return false;
            // A live enemy within 260 units that has clear sight of the node blocks activation.
            // Enemies behind walls do not count.
            var guard = Enemies().Exists(f => !f.dead && Vector2.Distance(f.Position, node.Position) < 260f && world.ClearSight(node.Position, f.Position));
            if (guard) { Toast("Clear the guards around it first"); return false; }
            Burst(node.Position + new Vector2(0f, 40f), 90f, V.Hex("66d4d1"), 0.5f, 2);
            sound.Play("portal");
            if (node.key == "dn:tech")
            {
                r.tech++;
                // progress is recomputed only by TickDeadnetObjective, so the +1 includes this
                // activation before the next tick counts it.
                Toast("TECH RECOVERED • " + (r.objective.progress + 1) + " / " + r.objective.target);
            }
            else
            {
                // The profile tally is added to the account when the boss rewards are banked.
                r.profiles++;
                Toast((r.contract.Length > 0 ? "SURVIVOR FREED • " : "PROFILE RELEASED • ") + (r.objective.progress + 1) + " / " + r.objective.target);
            }
            return true;
        }

        /// <summary>Nearest relevant Deadnet target.</summary>
        private Vector2? DeadnetObjectivePosition()
        {
            // Picks the point closest to the hero by squared distance, and returns null for an
            // empty list.
            Vector2? Nearest(IEnumerable<Vector2> points)
            {
                Vector2? best = null;
                float bestD = float.MaxValue;
                foreach (var p in points)
                {
                    var d = (p - hero.Position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
                return best;
            }
            var r = deadnet; var o = r.objective;
            // No marker is shown for surge objectives or once the objective is complete.
            if (o == null || o.complete || o.kind == "surge") return null;
            switch (o.kind)
            {
                case "hunt": case "generators":
                {
                    var ps = new List<Vector2>();
                    foreach (var m in o.marked) if (m != null && !m.dead) ps.Add(m.Position);
                    return Nearest(ps);
                }
                case "rifts":
                {
                    var ps = new List<Vector2>();
                    foreach (var m in o.marked) if (m != null && !m.dead) ps.Add(m.Position);
                    return Nearest(ps);
                }
                case "tech":
                    // After all tech is recovered, the marker points at the beacon in room 0
                    // instead of the pods.
                    return r.returning ? RoomCenter(0) : Nearest(OpenPodPositions(o));
                case "rescue": return Nearest(OpenPodPositions(o));
                case "defend": return o.uplink.Position;
                case "escort": return o.courier.Position;
            }
            return null;
            // Local helper listing unopened, non-null pods. Because it is a local function, it can
            // be declared after the return.
            List<Vector2> OpenPodPositions(DeadnetObjective oo)
            {
                var ps = new List<Vector2>();
                foreach (var p in oo.pods) if (p != null && !p.opened) ps.Add(p.Position);
                return ps;
            }
        }
    }
}
