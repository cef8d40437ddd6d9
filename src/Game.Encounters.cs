/*
 * Runs the campaign encounter loop in this part of Game. Each frame, Encounters reads the current
 * beat. It spawns an entry lift when one is needed and starts the encounter once the hero is close
 * to the objective point with a clear line of sight. It then works through waves, hazard pulses,
 * node interactions or a mission terminal, and ClearEncounter advances to the next beat. The
 * per-encounter fields (encounterActive, role, wavesLeft, nodesDone, nodesTotal, missionPending,
 * missionDone) are reset in BeginEncounter and ClearEncounter. They are also read by the HUD text
 * methods, ObjectivePosition and the pickup callbacks UseNode, CompleteMission and UseBonus.
 * Deadnet, slam and haven modes take over first in each entry point, before any campaign logic
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Creates the entry lift for a beat. It returns at once when Lift() already finds one, so
        /// Encounters can call it every frame while entry is needed without stacking lifts. The
        /// entry_zone value is clamped into the valid zone range, so an out-of-range value falls
        /// back to the first or last zone.
        /// </summary>
        void EnsureLift(Dictionary<string, object> beat)
        {
            if (Lift() != null) return;
            int zoneIndex = Mathf.Clamp(J.I(beat, "entry_zone"), 0, world.zones.Count - 1);
            // The search centre is the walkable point nearest the zone anchor shifted one cell
            // along both axes.
            Vector2 center = world.NearestWalkable(Iso.World(world.zones[zoneIndex].at + new Vector2(1f, 1f)));
            Vector2 serviceLift = center;
            // Place the lift in clear sight of the zone, away from unopened pickups.
            for (int n = 0; n < 96; n++)
            {
                // This is a golden-angle spiral: step n turns by about 2.4 radians and lies
                // sqrt(n)*38 units out, so n=4 is 76 units away and n=95 is about 370. The first
                // candidate that passes both tests wins. If none of the 96 passes, the lift stays
                // at the centre.
                Vector2 candidate = world.NearestWalkable(center + V.FromAngle(n * 2.39996f) * Mathf.Sqrt(n) * 38f);
                if (!world.ClearSight(center, candidate)) continue;
                bool separated = true;
                foreach (var pickup in pickups)
                {
                    // Null and already opened pickups are ignored. Any unopened pickup closer than
                    // 140 units rejects the candidate.
                    if (pickup != null && !pickup.opened && Vector2.Distance(pickup.Position, candidate) < 140f)
                    {
                        separated = false;
                        break;
                    }
                }
                if (separated)
                {
                    serviceLift = candidate;
                    break;
                }
            }
            var lift = Pickup.Create(this, actorsRoot, serviceLift, "lift");
            // The comic69 flag replaces both the lift title and the objective text. Otherwise
            // mission_name is used, with an empty default.
            lift.title = J.B(beat, "comic69")
                ? "EAST EXHIBITION WING"
                : "SERVICE LIFT / " + J.S(beat, "mission_name", "").ToUpperInvariant();
            pickups.Add(lift);
            objective = J.B(beat, "comic69")
                ? "Enter the east exhibition wing"
                : "Enter the service lift / " + J.S(beat, "mission_name", "");
        }

        /// <summary>
        /// Called with the lift the hero used. It records the beat's mission_id as the district
        /// mission, moves the hero 150 units left of the beat zone's anchor, consumes the lift,
        /// sets the objective from the beat's instruction and saves.
        /// </summary>
        public void EnterDistrict(Pickup lift)
        {
            var beat = Beat;
            if (beat == null) return;
            Prefs.districtMission = J.S(beat, "mission_id");
            int zoneIndex = J.I(beat, "zone");
            hero.Position = world.NearestWalkable(Iso.World(world.zones[zoneIndex].at) + new Vector2(-150f, 0f));
            // The companion follows the hero, and the camera snaps instead of easing across the
            // jump.
            companion?.Teleport(hero.Position);
            SnapCamera();
            lift.opened = true;
            // The lift is taken out of the pickups list before its GameObject is destroyed, so
            // later scans of the list never meet a destroyed entry.
            pickups.Remove(lift);
            UnityEngine.Object.Destroy(lift.gameObject);
            sound.Play("portal");
            if (!J.B(beat, "comic69"))
                Comms("eli", J.S(beat, "brief", "Clear the district and keep the route open."), 0f);
            objective = J.S(beat, "instruction");
            Toast(J.S(beat, "mission_name", "").ToUpperInvariant() + " • " + objective);
            SaveLoadout(true);
        }

        /// <summary>
        /// Picks the HUD title by priority: deadnet, slam, haven, optional cache, then the current
        /// beat. With no beat left, the title depends on bossDefeated. The boss name comes from
        /// AlternateTimeline when it is active for the chosen hero, and from GameData.BossNames by
        /// stage otherwise.
        /// </summary>
        public string ObjectiveTitle()
        {
            if (deadnet != null) return DeadnetTitle();
            if (slam != null) return "Server Slam  •  Round " + slam.round;
            if (InHaven) return HavenTitle;
            if (!string.IsNullOrEmpty(sideActive)) return "Optional Cache";
            var beat = Beat;
            if (beat == null) return bossDefeated ? "The Way Is Open" : "Defeat " + (AlternateTimeline.Active(chosen)
                ? AlternateTimeline.BossName(stage) : GameData.BossNames[stage]);
            // Expansion steps are shown 1-based, so mission_step 0 of 3 steps reads "name  1/3".
            if (J.Has(beat, "expansion_id") && !J.B(beat, "comic69"))
                return J.S(beat, "mission_name", "") + "  " + (J.I(beat, "mission_step") + 1) + "/" + J.I(beat, "mission_steps");
            return J.S(beat, "name", "Objective");
        }

        /// <summary>
        /// The encounter count is capped at the beat count, so the text reads "N / N objectives"
        /// after the last beat.
        /// </summary>
        public string ProgressText()
        {
            if (deadnet != null) return DeadnetProgress();
            if (slam != null) return slam.kills + " kills  •  " + slam.lives + " lives";
            if (InHaven) return LookoutPractice ? LookoutPracticeProgress() : "Safe district";
            int total = beats.Count;
            // The suffix only appears during an active encounter. wavesLeft 1 gives "1 wave
            // incoming" and 2 gives "2 waves incoming".
            string wave = encounterActive && wavesLeft > 0 ? "  •  " + wavesLeft + " wave" + (wavesLeft > 1 ? "s" : "") + " incoming" : "";
            string node = encounterActive && nodesTotal > 0 ? "  •  " + nodesDone.Count + "/" + nodesTotal + " secured" : "";
            return Mathf.Min(encounter, total) + " / " + total + " objectives" + wave + node;
        }
        /// <summary>
        /// Gives the point the encounter logic measures against. Encounters uses it as the start
        /// trigger, and BeginEncounter, SpawnWave and TickConTraversal place foes around it. It
        /// returns the origin while no world is loaded.
        /// </summary>
        public Vector2 ObjectivePosition()
        {
            if (world == null) return Vector2.zero;
            if (deadnet != null) return DeadnetPosition();
            if (slam != null) return SlamPosition();
            // Haven uses one of two fixed cells, chosen by HavenSite.
            if (InHaven) return Iso.World(HavenSite == "arlington" ? new Vector2(35f, 59f) : new Vector2(52f, 20f));
            var beat = Beat;
            if (beat != null)
            {
                // While the beat still needs entry, the target is the lift, or the entry zone
                // anchor if the lift does not exist yet.
                if (NeedsEntry(beat))
                {
                    var lift = Lift();
                    int zoneIndex = Mathf.Clamp(J.I(beat, "entry_zone"), 0, world.zones.Count - 1);
                    return lift != null ? lift.Position : Iso.World(world.zones[zoneIndex].at);
                }
                // Once a node encounter has no enemies left, the target becomes the nearest
                // unopened node. On routing beats, only the node whose index equals the number of
                // secured nodes counts, so the target follows the circuit order. If no node
                // qualifies, the zone point is used.
                if (encounterActive && nodesTotal > 0 && Enemies().Count == 0)
                {
                    Pickup best = null;
                    float bestDistance = float.MaxValue;
                    foreach (var p in pickups)
                    {
                        if (p == null || p.kind != "node" || p.opened || hero == null) continue;
                        if (role == "routing" && p.index != nodesDone.Count) continue; // sequential circuit
                        float d = Vector2.Distance(p.Position, hero.Position);
                        if (d < bestDistance) { bestDistance = d; best = p; }
                    }
                    if (best != null) return best.Position;
                }
                // A route_cell on the beat overrides the zone anchor.
                int zone = Mathf.Clamp(J.I(beat, "zone"), 0, world.zones.Count - 1);
                if (J.Has(beat, "route_cell"))
                    return world.NearestWalkable(Iso.World(J.V2(J.Get(beat, "route_cell"))));
                return Iso.World(world.zones[zone].at);
            }
            // After the final beat the target is the last zone, which is where ClearEncounter
            // drops the portal.
            return Iso.World(world.zones[world.zones.Count - 1].at);
        }
        /// <summary>
        /// The per-frame driver. It runs con traversal spawns and optional cache completion first.
        /// It then either waits to start the current beat, or advances the active encounter through
        /// traversal, hazards, waves, nodes and the mission terminal before clearing it.
        /// </summary>
        void Encounters(float dt)
        {
            if (deadnet != null) { TickDeadnet(dt); return; }
            if (slam != null) { TickSlam(dt); return; }
            if (InHaven) return;
            TickConTraversal(dt);
            // The optional cache completes when its guards are all gone. The key is claimed, XP is
            // 250 + 60*stage (370 at stage 2), and the objective returns to the current beat's
            // instruction.
            if (!string.IsNullOrEmpty(sideActive) && Enemies().Count == 0)
            {
                Prefs.claimed.Add(sideActive);
                sideActive = "";
                hero.GainXp(250 + stage * 60);
                Drop(hero.Position + new Vector2(45f, 0f), "equipment", stage < 2 ? 2 : 3);
                Comms("eli", "Cache secured. That warden was guarding more than supplies.", 0f);
                objective = Instruction(encounter);
                SaveLoadout(true);
            }
            var beat = Beat;
            if (beat == null) return;
            Vector2 target = ObjectivePosition();
            // Before the encounter starts, the order matters. The lift comes first, then the cache
            // must be finished, and finally the hero must be within 310 units with clear sight of
            // the target.
            if (!encounterActive)
            {
                if (NeedsEntry(beat)) { EnsureLift(beat); return; }
                if (!string.IsNullOrEmpty(sideActive)) return; // finish the optional cache first
                if (Vector2.Distance(hero.Position, target) < 310f && world.ClearSight(hero.Position, target))
                    BeginEncounter();
                return;
            }
            if (role == "traverse")
            {
                // Linear-city companion beats are timed story windows, not kill locks.
                conBeatTime += dt;
                // In sector 2, traversal holds while any foe stands within 520 units of the
                // target.
                if (J.Has(beat, "comic_sector") && J.I(beat, "comic_sector") == 2)
                {
                    foreach (var foe in Enemies())
                        if (Vector2.Distance(foe.Position, target) < 520f) return;
                }
                if (conBeatTime >= 0.20f
                    && Vector2.Distance(hero.Position, target) < 150f
                    && world.ClearSight(hero.Position, target)
                    && ComicReady(beat, dt))
                    ClearEncounter();
                return;
            }
            // Hazard pulses fire every 4.5 s, with the first at 3.5 s from BeginEncounter. Damage
            // grows with stage: hazard deals 18+2*stage, so 22 at stage 2. Sabotage pulses only
            // while nodes remain, and champion pulses only while an elite lives, at most one pulse
            // per tick.
            hazardClock -= dt;
            if (hazardClock <= 0f)
            {
                hazardClock = 4.5f;
                if (role == "hazard") Zone(hero.Position, 72f, 18 + stage * 2, 1.2f, 0.35f, true, "rift");
                if (role == "sabotage" && nodesDone.Count < nodesTotal)
                    Zone(hero.Position, 65f, 12 + stage * 2, 1.3f, 0.25f, true, "rift");
                if (role == "champion")
                {
                    foreach (var foe in Enemies())
                        if (foe.elite) { Zone(hero.Position, 80f, 15 + stage * 3, 1.4f, 0.25f, true, "nova"); break; }
                }
            }
            // Any living foe rearms the delay, so the next wave arrives 1.2 s after the last foe
            // dies.
            if (Enemies().Count > 0) { waveDelay = 1.2f; return; }
            if (wavesLeft > 0)
            {
                waveDelay -= dt;
                if (waveDelay <= 0f)
                {
                    // The wave index is total minus wavesLeft. With waves=3, BeginEncounter
                    // spawned index 0 and left 2. The first reinforcement then spawns index 1 and
                    // announces "Wave 2 of 3".
                    int total = Mathf.Max(1, J.I(beat, "waves", 1));
                    SpawnWave(beat, total - wavesLeft);
                    wavesLeft--;
                    Toast("REINFORCEMENTS • Wave " + (total - wavesLeft) + " of " + total);
                }
                return;
            }
            // Node encounters hold here until every node has been secured.
            if (nodesTotal > 0 && nodesDone.Count < nodesTotal) return;
            // Mission roles without an expansion_id get a single terminal. missionPending stops a
            // new terminal from being spawned each frame, and the encounter waits until
            // CompleteMission sets missionDone.
            if (MissionRoles.Contains(role) && !J.Has(beat, "expansion_id") && !missionDone)
            {
                if (!missionPending)
                {
                    missionPending = true;
                    string task = J.S(beat, "instruction", "Secure the area");
                    // Arrival spawns the active gadget terminal instead of ending from reaching a point.
                    var terminal = Pickup.Create(this, actorsRoot, world.NearestWalkable(target), "mission");
                    terminal.title = task.ToUpperInvariant();
                    pickups.Add(terminal);
                    objective = task + " • F / LB";
                    Toast("AREA SECURE • " + task);
                }
                return;
            }
            if (!ComicReady(beat, dt)) return;
            ClearEncounter();
        }
        /// <summary>
        /// Spawns roadside foes for stage 0 short_con chapters. It stops once the beats are used
        /// up, the hero is dead, or a living boss exists.
        /// </summary>
        void TickConTraversal(float dt)
        {
            // Short-con chapters spawn stragglers along the route as the hero travels.
            if (stage != 0 || !J.B(chapter, "short_con") || hero == null || hero.dead
                || encounter >= beats.Count || (boss != null && !boss.dead)) return;
            float moved = Vector2.Distance(hero.Position, conLastPosition);
            conLastPosition = hero.Position;
            // Per-frame moves of 120 units or more are not counted as travel, while
            // conLastPosition still follows the hero.
            if (moved < 120f) conTravel += moved;
            // A spawn needs 300 units of travel. Spawning stops after 32 foes in total or while 6
            // enemies are alive.
            if (conTravel < 300f || conSpawns >= 32 || Enemies().Count >= 6) return;
            Vector2 dir = (ObjectivePosition() - hero.Position).normalized;
            // The spawn point is 290 units ahead toward the objective, 110 units to one side, and
            // the side alternates with conSpawns parity. A rejected point keeps conTravel, so the
            // next frame tries again.
            Vector2 candidate = world.NearestWalkable(hero.Position + dir * 290f
                + V.Orthogonal(dir) * (conSpawns % 2 == 0 ? 110f : -110f));
            if (Vector2.Distance(candidate, hero.Position) < 150f || !world.ClearSight(hero.Position, candidate)) return;
            conTravel = 0f;
            var roster = J.Strings(J.Get(chapter, "roster"));
            // The roster start is offset by the seed. C# % can be negative, so Abs is applied:
            // seed -7 with 5 kinds gives 2, so the first spawn is roster[2]. HP is then forced
            // into 350–450 whatever the kind.
            var foe = SpawnEnemy(roster[(conSpawns + Mathf.Abs(chapterSeed % roster.Count)) % roster.Count], candidate, false);
            foe.maxHp = Mathf.Clamp(foe.maxHp, 350f, 450f);
            foe.hp = foe.maxHp;
            conSpawns++;
        }
        /// <summary>
        /// Starts the current beat. It resets the per-encounter state, spawns wave 0 unless the
        /// role is traverse, and adds role extras and nodes. It then runs the story and arc hooks
        /// and seals the arena when a living boss exists.
        /// </summary>
        void BeginEncounter()
        {
            var beat = Beat;
            encounterActive = true;
            role = J.S(beat, "role", "clear");
            int waves = Mathf.Max(1, J.I(beat, "waves", 1));
            // wavesLeft counts only reinforcements, because wave 0 is spawned here.
            wavesLeft = waves - 1;
            waveDelay = 1.2f;
            hazardClock = 3.5f;
            missionPending = missionDone = false;
            nodesDone.Clear();
            nodesTotal = 0;
            conBeatTime = 0f;
            if (role != "traverse") SpawnWave(beat, 0);
            Vector2 target = ObjectivePosition();
            // The sector 0 traverse ambush places three foes 120° apart, 160 units from the
            // target. The roster is rotated by comic_district and HP is clamped to 550–650.
            if (role == "traverse" && J.Has(beat, "comic_sector")
                && J.I(beat, "comic_sector") == 0)
            {
                var ambush = J.Strings(J.Get(chapter, "roster"));
                for (int ambushIndex = 0; ambushIndex < 3; ambushIndex++)
                {
                    Vector2 p = world.NearestWalkable(target + V.FromAngle(
                        ambushIndex * Mathf.PI * 2f / 3f) * 160f);
                    var foe = SpawnEnemy(ambush[(ambushIndex + J.I(beat, "comic_district")) % ambush.Count], p);
                    foe.maxHp = Mathf.Clamp(foe.maxHp, 550f, 650f);
                    foe.hp = foe.maxHp;
                }
            }
            int zone = Mathf.Clamp(J.I(beat, "zone"), 0, world.zones.Count - 1);
            Vector2 zoneCenter = world.zones[zone].at;
            // Roles supply the pressure mechanic. Core missions reward normal enemy progression.
            if (role == "relay") { SpawnEnemy("signal_relay", target + new Vector2(0f, 100f)).displayName = "GATEWAY RELAY"; Toast("RELAY DETECTED • Destroy it to cut off reinforcements"); }
            if (role == "isolation" || role == "breach")
            {
                for (int isolationIndex = 0; isolationIndex < 3; isolationIndex++)
                {
                    // Three relays spawn 120° apart on a 175-unit ring around the target.
                    var relay = SpawnEnemy("signal_relay", target + V.FromAngle(isolationIndex * Mathf.PI * 2f / 3f) * 175f);
                    relay.displayName = (role == "breach" ? "ISOLATION ANCHOR / " : "UPLINK RELAY / ") + (isolationIndex + 1);
                }
                Toast(role == "breach" ? "BREACH • Destroy the three isolation anchors" : "ISOLATE THE CITY • Destroy all three uplink relays");
            }
            // The first eligible foe (not a boss, not a relay) gets MakeElite level 2 with rolled
            // affixes and a role-based name. Up to three later non-fodder foes get level 3 with no
            // affixes as minions.
            if (role == "elite" || role == "champion")
            {
                Foe first = null; int elites = 0;
                foreach (var foe in new List<Foe>(Enemies()))
                {
                    if (foe.boss || foe.kind == "signal_relay") continue;
                    if (first == null)
                    {
                        first = foe;
                        foe.MakeElite(2, Foe.RollAffixes(AffixCount()),
                            role == "champion"
                                ? J.S(beat, "mission_name", "").ToUpperInvariant() + " / FIELD COMMANDER"
                                : Foe.RareName().ToUpperInvariant());
                    }
                    else if (elites < 3 && !foe.fodder)
                    {
                        foe.MakeElite(3, null, foe.displayName + " MINION"); elites++;
                    }
                }
            }
            if (NodeRoles.Contains(role))
            {
                // Defaults to 3 nodes, with a minimum of 1. The offsets cycle every three nodes,
                // so node 3 reuses node 0's offset before the walkable snap. node.index is what
                // routing order and UseNode check.
                nodesTotal = Mathf.Max(1, J.I(beat, "interaction_count", 3));
                Vector2[] offsets = {
                    new Vector2(-3f, 2f), new Vector2(3f, 2f), new Vector2(0f, -3f)
                };
                for (int i = 0; i < nodesTotal; i++)
                {
                    var node = Pickup.Create(this, actorsRoot, world.NearestWalkable(Iso.World(zoneCenter + offsets[i % 3])), "node");
                    node.index = i;
                    node.title = (role == "routing" ? "CIRCUIT NODE " : "") + J.S(beat, "instruction", "").ToUpperInvariant() + " / " + (i + 1);
                    pickups.Add(node);
                }
                objective = J.S(beat, "instruction") + " / 0 OF " + nodesTotal;
            }
            else objective = J.S(beat, "instruction", objective);
            // The beat line only plays when the beat has no record object. Evidence beats show the
            // record when a node is used.
            string line = J.S(beat, "line");
            // Comic beats begin on the terminal screen; context belongs after "RECORD DECRYPTED."
            if (line.Length > 0 && J.Obj(beat, "record").Count == 0) Comms("eli", line, 0f);
            StoryBegin(beat);
            ArcBegin(beat);
            // A living boss seals the arena and replaces the objective with "Defeat <name>".
            if (boss != null && !boss.dead)
            {
                world.SealArena(true);
                objective = "Defeat " + TitleCase(boss.displayName);
                sound.Play("boss");
                ImpactShake(0.5f);
                Toast(boss.displayName);
            }
            else Toast(J.S(beat, "name", world.zones[zone].name) + " • Corruption detected");
        }
        /// <summary>
        /// Without a spawn_room, foes sit evenly on a 115-unit ring around the zone centre. Inside
        /// a room, formations set an offset that is then fitted into the room's cells.
        /// </summary>
        Vector2 SpawnPosition(Dictionary<string, object> beat, int index, int count, int wave)
        {
            Vector2 zoneCenter = Iso.World(world.zones[Mathf.Clamp(J.I(beat, "zone"), 0, world.zones.Count - 1)].at);
            if (!J.Has(beat, "spawn_room"))
                return zoneCenter + V.FromAngle(index * Mathf.PI * 2f / Mathf.Max(1, count)) * 115f;
            var room = J.Obj(beat, "spawn_room");
            // The radius grows by 12 per foe from 120 and is capped at 280: 5 foes give 180, and
            // 14 or more give 280. The default encircle ring turns 0.65 rad per wave.
            float radius = Mathf.Min(280f, 120f + count * 12f);
            Vector2 offset = V.FromAngle(index * Mathf.PI * 2f / Mathf.Max(1, count) + wave * 0.65f) * radius;
            switch (J.S(beat, "formation", "encircle"))
            {
                // Crossfire uses two columns, with rows 80 units apart centred on the group. For 4
                // foes, index 3 is at x=+radius and y=-(1-0.75)*80=-20.
                case "crossfire": offset = new Vector2((index % 2 == 0 ? -1f : 1f) * radius,
                                                       -(index / 2 - (count - 1) / 4f) * 80f); break;
                // Wedge spaces foes 65 units apart across and drops 36 units for each step from
                // the middle. For 5 foes, index 0 is at (-130, radius-72).
                case "wedge": offset = new Vector2((index - (count - 1) * 0.5f) * 65f,
                                                  radius - Mathf.Abs(index - (count - 1) * 0.5f) * 36f); break;
                // Staggered uses three columns 125 units apart, with rows 100 units apart centred
                // on the group.
                case "staggered": offset = new Vector2((index % 3 - 1) * 125f, -(index / 3 - (count - 1) / 6f) * 100f); break;
            }
            // Up to 24 tries, each turning the offset by the golden angle and shrinking it by n/30
            // (n=23 keeps about 23%). The first walkable point inside the room wins. Otherwise the
            // spot nearest the zone centre is used.
            for (int n = 0; n < 24; n++)
            {
                Vector2 candidate = zoneCenter + V.Rotated(offset, n * 2.39996f) * (1f - n / 30f);
                var cell = Iso.Cell(candidate);
                if (world.Walkable(candidate) && CampaignGen.Contains(room, cell.x, cell.y))
                    return candidate;
            }
            return world.NearestWalkable(zoneCenter);
        }
        /// <summary>
        /// May swap a roster kind for a bleed recruit. Boss waves, bosses, wardens, relays,
        /// mini-bosses, unknown kinds and kinds over 330 HP are always kept.
        /// </summary>
        string BleedRecruit(string kind, bool bossWave)
        {
            // The outlaws are lightweight recruits, never mini-bosses.
            if (bossWave || kind == "boss" || kind == "warden" || kind == "signal_relay"
                || GameData.IsMiniBoss(kind)) return kind;
            if (!GameData.Profiles.ContainsKey(kind) || GameData.Profile(kind).hp > 330f) return kind;
            float r = UnityEngine.Random.value;
            // Stage 0 swaps 35% of eligible kinds and stage 1 swaps 45%, always to bleed_gamer.
            // From stage 2, 10% become bleed_gamer, 32% become trooper (ranged) or enforcer
            // (melee), and 58% stay unchanged.
            if (stage < 2) return r < (stage == 0 ? 0.35f : 0.45f) ? "bleed_gamer" : kind;
            if (r < 0.10f) return "bleed_gamer";
            if (r < 0.42f) return GameData.Profile(kind).ranged ? "bleed_trooper" : "bleed_enforcer";
            return kind;
        }
        /// <summary>
        /// Stage 0 gives 1 affix, stages 1–2 give 2, and stage 3 or higher gives 3.
        /// </summary>
        int AffixCount() { return Mathf.Clamp(1 + (stage + 1) / 2, 1, 3); }
        /// <summary>
        /// Spawns one wave of a beat: roster choice, recruit swaps, placement, boss flagging, a
        /// possible champion pack, then weakened fodder.
        /// </summary>
        void SpawnWave(Dictionary<string, object> beat, int wave)
        {
            var waveRosters = J.Arr(beat, "wave_rosters");
            // wave_rosters[wave] is used when present. Otherwise the beat's plain enemies list is
            // used.
            var enemies = wave < waveRosters.Count ? J.Strings(waveRosters[wave]) : J.Strings(J.Get(beat, "enemies"));
            bool bossIntro = J.B(beat, "campaign_boss");
            for (int i = 0; i < enemies.Count; i++)
                enemies[i] = BleedRecruit(enemies[i], bossIntro);
            Vector2 target = ObjectivePosition();
            for (int i = 0; i < enemies.Count; i++)
            {
                Vector2 p = SpawnPosition(beat, i, enemies.Count, wave);
                // A spot that is not walkable or not visible from the target collapses onto the
                // target itself.
                if (!world.Walkable(p) || !world.ClearSight(target, p)) p = target;
                // A foe counts as a boss for boss and warden kinds, or for the first foe of wave 0
                // on a campaign_boss beat. The flag is dropped while a boss already lives.
                bool bossWave = enemies[i] == "boss" || enemies[i] == "warden"
                                || (bossIntro && wave == 0 && i == 0);
                if (bossWave && boss != null && !boss.dead) bossWave = false; // never two bosses at once
                var foe = SpawnEnemy(enemies[i], p, bossWave);
                if (GameData.IsMiniBoss(foe.kind)) EmitStory(foe.kind + "_intro");
                if (wave > 0) Burst(world.NearestWalkable(p), 70f, new Color(1f, 0.4f, 0.15f), 0.5f, 2);
            }
            // An arena's first full ambush can spawn a named enhanced threat.
            if (!bossIntro && wave == 0 && enemies.Count >= 3 && boss == null
                && J.S(beat, "role") != "elite" && J.S(beat, "role") != "champion"
                && (stage > 0 || encounter >= 8) && UnityEngine.Random.value < 0.18f + stage * 0.03f)
            {
                // The chance is 0.18 + 0.03*stage, so 24% at stage 2, and it needs stage above 0
                // or encounter 8 or later. Up to three eligible living foes share one affix roll
                // and get MakeElite level 1.
                var affixes = Foe.RollAffixes(AffixCount());
                int promoted = 0;
                foreach (var foe in new List<Foe>(Enemies()))
                {
                    if (promoted >= 3) break;
                    if (foe.boss || foe.elite || foe.kind == "signal_relay"
                        || GameData.IsMiniBoss(foe.kind)) continue;
                    foe.MakeElite(1, affixes, "CHAMPION / " + foe.displayName);
                    promoted++;
                }
                if (promoted > 0)
                    Toast("CHAMPION PACK  •  " + string.Join(" / ", affixes).ToUpperInvariant());
            }

            // Pad the wave with weakened fodder drawn from its weak kinds and a bleed recruit.
            if (bossIntro || enemies.Count == 0) return;
            // Weak kinds are wave entries with 160 HP or less, so duplicates weigh more. One
            // stage-based recruit kind is always appended.
            var weak = enemies.FindAll(k => GameData.Profiles.ContainsKey(k)
                && GameData.Profile(k).hp <= 160f && k != "signal_relay");
            weak.Add(stage < 2 ? "bleed_gamer"
                : (UnityEngine.Random.value < 0.5f ? "bleed_trooper" : "bleed_enforcer"));
            if (weak.Count == 0) return;
            // Fodder spawns 150–260 units from the target in random directions, at 70% HP, cycling
            // through the weak list.
            int fodder = GameData.CampaignFodderCount(enemies.Count, stage);
            for (int i = 0; i < fodder; i++)
            {
                Vector2 p = target + V.FromAngle(UnityEngine.Random.value * Mathf.PI * 2f)
                                 * UnityEngine.Random.Range(150f, 260f);
                if (!world.Walkable(p) || !world.ClearSight(target, p)) p = target;
                var foe = SpawnEnemy(weak[i % weak.Count], p);
                foe.maxHp *= 0.7f;
                foe.hp = foe.maxHp;
                foe.fodder = true; // never a mini-boss
            }
        }
        /// <summary>
        /// Finishes the current beat. It awards XP (default 100), runs arc and story hooks,
        /// advances encounter, persists progress and clears role and node state.
        /// </summary>
        void ClearEncounter()
        {
            var beat = Beat;
            hero.GainXp(J.I(beat, "xp", 100));
            encounterActive = false;
            ArcClear(beat);
            StoryCleared(beat, encounter);
            encounter++;
            Prefs.stage = stage;
            // After the final beat, encounter equals beats.Count, but the saved value is capped at
            // the last beat index.
            Prefs.encounter = Mathf.Min(encounter, beats.Count - 1);
            // The hero heals 65 HP (capped at max) and resource refills, except on traverse beats
            // in short_con chapters.
            if (!J.B(chapter, "short_con") || J.S(beat, "role") != "traverse")
            {
                hero.hp = Mathf.Min(hero.maxHp, hero.hp + 65f);
                hero.resource = 100f;
            }
            role = "" ;
            nodesTotal = 0;
            nodesDone.Clear();
            // Runs on the last step of an expansion mission (mission_step equals mission_steps -
            // 1). For comic69 beats it runs only when comic_district is 3. It clears the district
            // mission and, outside short_con chapters, returns the hero 90 units right of the
            // entry zone anchor.
            if (J.Has(beat, "expansion_id") && J.I(beat, "mission_step") == J.I(beat, "mission_steps") - 1)
            {
                if (!J.B(beat, "comic69") || J.I(beat, "comic_district") == 3)
                {
                    Prefs.districtMission = "";
                    string outcome = J.S(beat, "mission_outcome");
                    if (!J.B(beat, "comic69")) Comms("eli", "The district's clear. " + outcome + ". The main route's open.", 0f);
                    // Hero and companion both return to a safe spot through the gate.
                    if (!J.B(chapter, "short_con"))
                    {
                        hero.Position = world.NearestWalkable(Iso.World(world.zones[J.I(beat, "entry_zone")].at) + new Vector2(90f, 0f));
                        companion?.Teleport(hero.Position);
                    }
                    SnapCamera();
                    Toast("DISTRICT SECURED • " + outcome);
                }
            }
            // The clear toast is skipped when the next beat needs entry, because EnsureLift sets
            // that objective. After the last beat, a portal drops at the last zone and a chest
            // beside the hero.
            if (encounter < beats.Count)
            {
                objective = Instruction(encounter);
                if (!NeedsEntry(Beat)) Toast("ENCOUNTER CLEARED • " + objective);
            }
            else
            {
                objective = Instruction(encounter);
                Drop(Iso.World(world.zones[world.zones.Count - 1].at), "portal");
                Drop(hero.Position + new Vector2(60f, 0f), "chest");
                Toast("THE WAY IS OPEN");
            }
            SaveLoadout(true);
        }
        /// <summary>
        /// Called from a mission terminal. Setting missionDone lets later Encounters frames pass
        /// the mission gate and clear the beat.
        /// </summary>
        public void CompleteMission(Pickup terminal)
        {
            missionDone = true; missionPending = false;
            sound.Play("portal");
            Burst(terminal.Position + new Vector2(0, 40), 90f, new Color(1f, 0.7f, 0.35f), 0.6f, 5);
        }

        /// <summary>
        /// Returns false, without recording anything, when no encounter is active, enemies remain,
        /// or a routing node is used out of order. Returns true once the node is recorded and
        /// rewarded.
        /// </summary>
        public bool UseNode(Pickup node)
        {
            if (deadnet != null) return DeadnetTerminal(node);
            var beat = Beat;
            if (beat == null || !encounterActive) return false;
            if (Enemies().Count > 0) { Toast("Clear the interception team before securing this node"); return false; }
            if (role == "routing")
            {
                if (node.index != nodesDone.Count)
                {
                    Toast("NEXT CIRCUIT NODE / " + (nodesDone.Count + 1) + " / no charge consumed");
                    sound.Play("denied"); return false;
                }
            }
            nodesDone.Add(node.index);
            ArcNode(beat, nodesDone.Count - 1);
            sound.Play("portal");
            Burst(node.Position + new Vector2(0, 40), 80f, new Color(0.45f, 0.85f, 1f), 0.55f, 3);
            if (role == "evidence")
            {
                var record = J.Obj(beat, "record");
                Comms("eli", record.Count > 0 ? J.S(record, "title") + " / " + J.S(record, "text")
                    : J.S(beat, "line", "Original record preserved."), 0f);
            }
            // Rescue and intercept nodes each call in two attackers at (100,90) and (180,90) from
            // the node, with the roster rotated by node index.
            if (role == "rescue_path" || role == "intercept")
            {
                var attackers = J.Strings(J.Get(chapter, "roster"));
                for (int i = 0; i < 2; i++)
                    SpawnEnemy(attackers[(node.index + i) % attackers.Count],
                               world.NearestWalkable(node.Position + new Vector2(100f + i * 80f, 90f)));
            }
            objective = J.S(beat, "instruction") + " / " + nodesDone.Count + " OF " + nodesTotal;
            Toast("SECURED / " + nodesDone.Count + " OF " + nodesTotal);
            SaveLoadout(false);
            return true;
        }
        /// <summary>
        /// Refused during any encounter or while enemies live. Supply caches pay out at once. Other
        /// caches start a guarded fight that Encounters completes once the guards are gone.
        /// </summary>
        public bool UseBonus(Pickup cache)
        {
            if (encounterActive || Enemies().Count > 0)
            { Toast("Clear the nearby encounter first"); return false; }
            // The supply payout is 120 + 40*stage gold, two potions capped at the maximum, an
            // equipment drop, and the cache key claimed.
            if (cache.mode == "supply")
            {
                Prefs.claimed.Add(cache.key);
                hero.gold += 120 + stage * 40;
                hero.potions = Mathf.Min(hero.maxPotions, hero.potions + 2);
                Drop(cache.Position + new Vector2(40f, 0f), "equipment", stage < 2 ? 2 : 3, null, cache.Position);
                Toast("SIDE CACHE SECURED / Gold, gear and two potions");
                SaveLoadout(true);
                return true;
            }
            // 4+stage guards spawn evenly on a 190-unit ring, and the first becomes the elite
            // cache warden.
            sideActive = cache.key;
            objective = "Clear the optional cache guards";
            var guards = J.Strings(J.Get(chapter, "roster"));
            for (int i = 0; i < 4 + stage; i++)
            {
                var foe = SpawnEnemy(guards[i % guards.Count],
                                     cache.Position + V.FromAngle(i * Mathf.PI * 2 / (4 + stage)) * 190f);
                if (i == 0) foe.MakeElite(2, Foe.RollAffixes(AffixCount()),
                                          "CACHE WARDEN / " + Foe.RareName().ToUpperInvariant());
            }
            Toast("OPTIONAL CACHE / Defeat the warden and its guards");
            return true;
        }
        /// <summary>
        /// Keeps a fractional carry so that Density scales kill XP without rounding loss. With
        /// Density 0.5 and raw 3, the first kill awards 1 and keeps 0.5, and the next awards 2.
        /// Boss kills skip the scaling.
        /// </summary>
        int KillXp(int raw, bool bossKill)
        {
            if (bossKill) return raw;
            killXpCredit += raw * Density;
            int award = Mathf.FloorToInt(killXpCredit);
            killXpCredit -= award;
            return award;
        }
        /// <summary>
        /// Returns quietly when there is no story or no entry for the key.
        /// </summary>
        void StoryEvent(string key)
        {
            if (story == null) return;
            var events = J.Obj(story, "events");
            if (!events.TryGetValue(key, out var v)) return;
            // An event can be a single line object or a list of them. A list plays each line in
            // order.
            if (v is List<object> list) foreach (var one in list) StoryLine(J.Obj(one));
            else StoryLine(J.Obj(v));
        }
        /// <summary>
        /// The speaker defaults to eli, and "hero" maps to the chosen character.
        /// </summary>
        void StoryLine(Dictionary<string, object> line)
        {
            string who = J.S(line, "who", "eli");
            if (who == "hero") who = chosen;
            Comms(who, J.S(line, "text", ""));
        }
        /// <summary>
        /// Null or empty text is dropped before it reaches the HUD.
        /// </summary>
        public void Comms(string who, string text, float duration = 0f)
        {
            if (string.IsNullOrEmpty(text)) return;
            hud.Comms(who, text, duration);
        }
        /// <summary>
        /// Reads the integer that follows a flag. The fallback is returned when the flag is absent,
        /// is the last argument, or is followed by a non-integer. For example, ["-seed","42"] gives
        /// 42.
        /// </summary>
        static int IntArg(string[] args, string name, int fallback)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out int value) ? value : fallback;
        }
    }
}
