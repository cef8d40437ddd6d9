/*
 * Builds the data for one campaign chapter as nested JSON-style dictionaries and lists, working
 * per stage. Compose gets a chapter from Expand, which clones an authored chapter from lazily
 * loaded JSON tables, weaves four three-room missions into its beat list and rebalances its XP.
 * Compose then uses one seeded System.Random to place annex rooms and links, shuffle enemy rosters
 * and, from stage 2 on, merge the annex rooms into the chapter's room graph and jitter its layout.
 * Stage 0 takes its own path: it reorders beats from the comic config, front-loads XP and pins
 * beats to venue layout zones instead of annex rooms. Zone numbers tie beats to rooms. The mission
 * rooms and bonus rooms take zones m to m+15, and the final boss beat, authored at zone m, is
 * pushed to m+16, so the offsets in Expand, ApplyRoutes and Compose must stay in step.
 */
using System;
using System.Collections.Generic;
using SeltaVik;
using UnityEngine;

namespace SeltaVik
{
    public static class CampaignGen
    {
        /// <summary>
        /// Caches for the JSON tables behind the properties below; each is loaded on first use
        /// while still null and reused afterwards.
        /// </summary>
        static List<object> chapters;
        static List<object> missions;
        static Dictionary<string, object> routes;
        static Dictionary<string, object> comic;
        /// <summary>
        /// Zone counts for stages below 2, which come from venue layout files rather than the
        /// chapter's own room list.
        /// </summary>
        static readonly Dictionary<int, int> venueZones = new Dictionary<int, int>();
        /// <summary>
        /// Step roles that receive an enemy list in Expand; beats with any other role get an empty
        /// list.
        /// </summary>
        static readonly HashSet<string> CombatRoles = new HashSet<string> { "clear", "hazard", "relay", "assault", "breach", "champion" };

        static List<object> Chapters { get { return chapters ?? (chapters = J.Arr(Json.LoadAny("campaign/chapters"))); } }
        static List<object> Missions { get { return missions ?? (missions = J.Arr(Json.LoadAny("campaign/mission_chains36"))); } }
        static Dictionary<string, object> Routes { get { return routes ?? (routes = Json.Load("campaign/procedural_routes58")); } }
        static Dictionary<string, object> Comic { get { return comic ?? (comic = Json.Load("campaign/comic_con69")); } }
        /// <summary>
        /// Falls back to 6500 when the comic config has no warden_health entry.
        /// </summary>
        public static float ComicWardenHealth { get { return J.F(Comic, "warden_health", 6500f); } }

        public static Dictionary<string, object> Source(int stage)
        {
            // Stage is clamped to 0..5, so a negative stage reads chapter 0 and any stage above 5
            // reads chapter 5.
            return J.Obj(Chapters[Mathf.Clamp(stage, 0, 5)]);
        }

        static List<object> L(params object[] items) { return new List<object>(items); }
        /// <summary>
        /// Builds the two-element [x, y] list used for every position and size in the chapter data.
        /// </summary>
        static List<object> P(float x, float y) { return L(x, y); }

        public static int BaseZones(int stage)
        {
            // Returns the last room index, e.g. 11 rooms gives 10; that index is the final boss
            // zone, which Expand treats as m.
            if (stage >= 2) return J.Arr(Source(stage), "rooms").Count - 1;
            int cached;
            if (venueZones.TryGetValue(stage, out cached)) return cached;
            // Stage 0 reads the comic_con layout and stage 1 the gaming_cafe layout; the result is
            // cached per stage.
            int zones = J.Arr(Json.Load("environments/" + (stage == 0 ? "comic_con" : "gaming_cafe") + "/reference/layout"), "zones").Count - 1;
            return venueZones[stage] = zones;
        }

        // Chapter-local branch zones, southern annexes, stable missions, boss beats and XP.
        public static Dictionary<string, object> Expand(int stage)
        {
            // Source stays unedited so XP and enemy totals can be compared against it later; all
            // changes go to c.
            Dictionary<string, object> source = Source(stage);
            Dictionary<string, object> c = (Dictionary<string, object>)Json.Clone(source);
            List<object> authoredMissions = J.Arr(Missions[stage]);
            int m = BaseZones(stage);
            List<string> roster = J.Strings(J.Get(c, "roster"));
            c["expansion_rooms"] = new List<object>();
            c["expansion_missions"] = authoredMissions;
            List<object> rooms = J.Arr(c, "expansion_rooms");
            List<object> original = J.Arr(c, "beats");
            List<object> beats = new List<object>();
            // Authored beat indices after which missions 0..3 are inserted, e.g. with 9 beats the
            // missions follow beats 0, 2, 4 and 7.
            List<int> entries = new List<int> { 0, 2, 4, original.Count - 2 };
            for (int i = 0; i < original.Count; i++)
            {
                Dictionary<string, object> b = J.Obj(Json.Clone(original[i]));
                b["authored_index"] = i;
                // The beat in the final boss zone m moves to m+12, because the twelve mission
                // rooms take zones m..m+11.
                if (J.I(b, "zone", 0) == m) b["zone"] = m + 12;
                beats.Add(b);
                int mi = entries.IndexOf(i);
                if (mi < 0) continue;
                Dictionary<string, object> mission = J.Obj(authoredMissions[mi]);
                List<string> areas = J.Strings(J.Get(mission, "areas"));
                // Three rooms per mission, one per sector. Position and size are placeholders:
                // ApplyRoutes replaces them, and Compose empties the list for stage 0.
                for (int s = 0; s < 3; s++)
                    rooms.Add(new Dictionary<string, object>
                    {
                        ["name"] = areas[s],
                        ["at"] = P(0, 0),
                        ["size"] = P(13, 13),
                        ["mission"] = J.S(mission, "id", ""),
                        ["sector"] = s,
                        ["kit"] = J.S(mission, "kit", "")
                    });
                List<object> steps = J.Arr(mission, "steps");
                for (int w = 0; w < steps.Count; w++)
                {
                    Dictionary<string, object> step = J.Obj(steps[w]);
                    // E.g. stage 2, mission 1 gives 2*5+1+1 = 12, kept within 1..30.
                    int level = Mathf.Clamp(stage * 5 + 1 + mi, 1, 30);
                    List<object> enemies = new List<object>();
                    string role = J.S(step, "role", "");
                    if (CombatRoles.Contains(role))
                        for (int q = 0; q < J.I(step, "count", 5); q++) enemies.Add(roster[(q + mi + w) % roster.Count]);
                    beats.Add(new Dictionary<string, object>
                    {
                        ["zone"] = m + mi * 3 + J.I(step, "sector", 0),
                        ["name"] = J.S(step, "name", ""),
                        ["role"] = role,
                        ["variant"] = J.S(step, "variant", ""),
                        ["record"] = J.Get(step, "record") ?? new Dictionary<string, object>(),
                        ["enemies"] = enemies,
                        ["waves"] = J.I(step, "waves", 1),
                        ["campaign_boss"] = false,
                        ["enemy_level"] = level,
                        ["enemy_xp"] = J.I(b, "enemy_xp", 0),
                        ["boss_xp"] = J.I(b, "boss_xp", 0),
                        ["xp"] = 1,
                        ["line"] = J.S(step, "line", ""),
                        ["instruction"] = J.S(step, "instruction", J.S(step, "name", "")),
                        ["expansion_id"] = J.S(mission, "id", "") + ":" + w,
                        ["mission_id"] = J.S(mission, "id", ""),
                        ["mission_name"] = J.S(mission, "name", ""),
                        ["mission_step"] = w,
                        ["mission_steps"] = steps.Count,
                        ["entry_zone"] = J.I(b, "zone", 0),
                        ["interaction_count"] = J.I(step, "nodes", 3),
                        ["mission_kit"] = J.S(mission, "kit", ""),
                        ["mission_outcome"] = J.S(mission, "outcome", ""),
                        ["brief"] = J.S(mission, "brief", ""),
                        ["authored_index"] = -1
                    });
                }
            }
            c["beats"] = beats;
            // Stage 0 reordering runs before XP is split, so the weights count only the beats it
            // keeps.
            if (stage == 0) ComicConPacing(c, m);
            int originalXp = 0; foreach (object beat in J.Arr(source, "beats")) originalXp += J.I(J.Obj(beat), "xp", 0);
            beats = J.Arr(c, "beats");
            // Authored beats (authored_index 0 or more, or missing) weigh 2 and mission beats
            // weigh 1.
            float total = 0; foreach (object beat in beats) total += J.I(J.Obj(beat), "authored_index", 0) >= 0 ? 2 : 1;
            int awarded = 0;
            foreach (object beat in beats)
            {
                Dictionary<string, object> item = J.Obj(beat);
                // E.g. originalXp 100 with one authored and five mission beats gives total 7, so
                // 29 for the authored beat and 14 for each mission beat, 99 in all.
                int xp = Mathf.RoundToInt(originalXp * (J.I(item, "authored_index", 0) >= 0 ? 2f : 1f) / total);
                item["xp"] = xp; awarded += xp;
            }
            Dictionary<string, object> boss = J.Obj(beats[beats.Count - 1]);
            // The last beat takes the rounding remainder (+1 in that example), so the chapter
            // total stays equal to originalXp.
            boss["xp"] = J.I(boss, "xp", 0) + originalXp - awarded;
            if (stage == 0) FrontloadXp(beats);
            // Ratio of authored to expanded enemy load, e.g. 40 enemies in the source and 100
            // after expansion gives 0.4; stage 0 is fixed at 1.
            c["reward_density"] = stage == 0 ? 1f : EnemyCount(source) / (float)Mathf.Max(1, EnemyCount(c));
            return c;
        }

        static int EnemyCount(Dictionary<string, object> chapter)
        {
            int count = 0;
            foreach (object raw in J.Arr(chapter, "beats"))
            {
                Dictionary<string, object> beat = J.Obj(raw);
                // Each enemy counts once per wave; relay adds 1, breach adds 3, and rescue_path or
                // intercept add 2 per interaction (6 by default).
                count += J.Arr(beat, "enemies").Count * J.I(beat, "waves", 1);
                string role = J.S(beat, "role", "");
                if (role == "relay") count += 1;
                if (role == "breach") count += 3;
                if (role == "rescue_path" || role == "intercept") count += J.I(beat, "interaction_count", 3) * 2;
            }
            return count;
        }

        /// <summary>
        /// Rewrites stage 0 beats from the comic config. Authored beats become traverse beats with
        /// no enemies, except authored index 7, which becomes the boss. Mission beats are trimmed
        /// to the listed steps and moved in behind authored beat 2.
        /// </summary>
        static void ComicConPacing(Dictionary<string, object> chapter, int baseZones)
        {
            Dictionary<string, object> data = Comic;
            List<string> labels = J.Strings(J.Get(data, "authored_labels"));
            List<object> waves = J.Arr(data, "authored_waves");
            List<object> kept = J.Arr(data, "kept_steps");
            List<object> missionLabels = J.Arr(data, "district_labels");
            List<string> districtNames = J.Strings(J.Get(data, "district_names"));
            List<object> missionWaves = J.Arr(data, "district_waves");
            List<object> authored = new List<object>();
            List<object> missions = new List<object>();
            List<object> rawBeats = J.Arr(chapter, "beats");
            for (int index = 0; index < rawBeats.Count; index++)
            {
                Dictionary<string, object> beat = J.Obj(rawBeats[index]);
                // legacy_index records each beat's position before the reordering below.
                beat["legacy_index"] = index; beat["comic69"] = true; beat["combat_crawl"] = true;
                if (!J.Has(beat, "expansion_id"))
                {
                    int authoredIndex = J.I(beat, "authored_index", 0);
                    beat["role"] = authoredIndex == 7 ? "boss" : "traverse";
                    // Labels are looked up by authored index, so the config needs one label per
                    // authored beat.
                    beat["instruction"] = labels[authoredIndex]; beat["name"] = labels[authoredIndex]; beat["waves"] = 1;
                    if (authoredIndex != 7) beat["enemies"] = new List<object>();
                    authored.Add(beat);
                    continue;
                }
                int sector = -1;
                // kept lists the mission step numbers to keep, and a step's position in kept
                // becomes its sector; steps that are not listed are dropped.
                for (int k = 0; k < kept.Count; k++) if (J.I(kept[k], 0) == J.I(beat, "mission_step", 0)) { sector = k; break; }
                if (sector < 0) continue;
                // The district number comes from the fourth '_'-separated part of mission_id and
                // places the beat in venue zone 2 + district.
                int mi = int.Parse(J.S(beat, "mission_id", "").Split('_')[3]);
                beat["zone"] = 2 + mi;
                beat["entry_zone"] = 3;
                beat["role"] = "traverse";
                beat["variant"] = "";
                beat["interaction_count"] = 0;
                string instruction = J.S(J.Arr(missionLabels[mi])[sector], "");
                beat["instruction"] = instruction; beat["name"] = instruction;
                beat["mission_name"] = districtNames[mi]; beat["mission_outcome"] = "Exhibition route secured"; beat["line"] = "";
                beat["waves"] = 1;
                beat["enemies"] = new List<object>();
                beat["comic_district"] = mi;
                beat["comic_sector"] = sector;
                missions.Add(beat);
            }
            List<object> beats = new List<object>();
            foreach (object item in authored)
            {
                beats.Add(item);
                // The final order is the authored beats, with every kept mission beat placed right
                // after authored beat 2.
                if (J.I(J.Obj(item), "authored_index", 0) == 2) beats.AddRange(missions);
            }
            chapter["beats"] = beats;
            chapter["short_con"] = true;
            chapter["pacing_revision"] = J.I(data, "revision", 0);
        }

        /// <summary>
        /// Raises the first beat's XP to opening_clear_xp (78 by default) and takes the difference
        /// back from later beats.
        /// </summary>
        static void FrontloadXp(List<object> beats)
        {
            int need = J.I(Comic, "opening_clear_xp", 78);
            Dictionary<string, object> first = J.Obj(beats[0]);
            // E.g. a first beat holding 50 XP needs 28 more; it is set to 78 and 28 points are
            // then removed from later beats.
            int delta = Mathf.Max(0, need - J.I(first, "xp", 0));
            first["xp"] = J.I(first, "xp", 0) + delta;
            while (delta > 0)
            {
                int released = 0;
                // Each pass takes 1 XP from each later beat in order until delta is spent, so the
                // removal is spread across the chapter.
                for (int i = 1; i < beats.Count && delta > 0; i++)
                {
                    Dictionary<string, object> beat = J.Obj(beats[i]);
                    // Beats at 1 XP or less are skipped, so no donor drops below 1.
                    if (J.I(beat, "xp", 0) <= 1) continue;
                    beat["xp"] = J.I(beat, "xp", 0) - 1; delta--; released++;
                }
                // Stops once no beat can give; any remainder that could not be taken stays added
                // to the chapter total.
                if (released == 0) break;
            }
        }

        /// <summary>
        /// Places the twelve mission rooms and four bonus rooms on a grid, links them, and points
        /// mission beats at their rooms. Each layout choice draws from dice.
        /// </summary>
        static void ApplyRoutes(int stage, Dictionary<string, object> c, System.Random dice)
        {
            Dictionary<string, object> data = Routes;
            Dictionary<string, object> chapter = J.Obj(J.Arr(data, "chapters")[stage]);
            List<object> links = new List<object>();
            List<object> bonus = new List<object>();
            c["annex_links"] = links; c["annex_bonus"] = bonus;
            c["expansion_theme"] = J.S(chapter, "theme", "");
            List<object> rooms = J.Arr(c, "expansion_rooms");
            List<object> centers = J.Arr(data, "center_x");
            List<string> shapes = J.Strings(J.Get(data, "shapes"));
            List<object> sizes = J.Arr(chapter, "sizes");
            List<string> kits = J.Strings(J.Get(chapter, "kits"));
            List<string> roomNames = J.Strings(J.Get(chapter, "bonus"));
            for (int m = 0; m < 4; m++)
            {
                int y = J.I(data, "mission_y", 0) + m * J.I(data, "mission_spacing", 0);
                // forward is -5, 0 or 5. Sector 1 shifts by +forward, while sector 2 and the bonus
                // room shift by -forward.
                int forward = dice.Next(-1, 2) * 5;
                for (int s = 0; s < 3; s++)
                {
                    // Mission rooms keep indices m*3+s, because bonus rooms are appended after
                    // them at indices 12..15.
                    Dictionary<string, object> room = J.Obj(rooms[m * 3 + s]);
                    room["at"] = P(J.I(centers[s], 0) + dice.Next(-1, 2), y + (s == 1 ? forward : s == 2 ? -forward : 0));
                    List<object> size = J.Arr(sizes[s]);
                    room["size"] = P(J.I(size[0], 0) + dice.Next(0, 2) * 2, J.I(size[1], 0));
                    room["shape"] = shapes[dice.Next(0, shapes.Count)];
                    room["scenery_variant"] = dice.Next(0, 3);
                }
                Dictionary<string, object> bonusRoom = new Dictionary<string, object>
                {
                    ["name"] = roomNames[m],
                    ["at"] = P(J.I(data, "bonus_x", 0), y - forward),
                    ["size"] = P(15, 15), ["shape"] = "court", ["kit"] = kits[m % 3],
                    ["mission"] = J.S(J.Obj(rooms[m * 3]), "mission", ""), ["sector"] = 3,
                    ["bonus"] = true, ["scenery_variant"] = m % 3
                };
                rooms.Add(bonusRoom);
                // Room 12+m matches the order in which bonus rooms are appended; even missions get
                // supply mode and odd missions get champion mode.
                bonus.Add(new Dictionary<string, object> { ["room"] = 12 + m, ["name"] = roomNames[m], ["mission"] = m, ["mode"] = m % 2 == 0 ? "supply" : "champion" });
                AddLink(rooms, links, m * 3, m * 3 + 1, dice);
                AddLink(rooms, links, m * 3 + 1, m * 3 + 2, dice);
                // The loop bends twice along y-16, 16 units off the mission row, to join sectors 0
                // and 2.
                if (dice.NextDouble() < 0.65) // an outer loop
                {
                    Vector2 source = J.V2(J.Get(J.Obj(rooms[m * 3]), "at"));
                    Vector2 destination = J.V2(J.Get(J.Obj(rooms[m * 3 + 2]), "at"));
                    int beyondMissions = y - 16;
                    links.Add(new Dictionary<string, object>
                    {
                        ["a"] = m * 3, ["b"] = m * 3 + 2, ["width"] = 5, ["via"] = L(P(source.x, beyondMissions), P(destination.x, beyondMissions)), ["optional_loop"] = true
                    });
                }
                AddLink(rooms, links, m * 3 + 2, 12 + m, dice);
            }
            // Chains sector 0 rooms of consecutive missions: 0-3, 3-6 and 6-9.
            for (int s = 0; s < 3; s++) AddLink(rooms, links, s * 3, (s + 1) * 3, dice);
            if (stage == 0 && J.I(c, "pacing_revision", 0) >= 69)
                foreach (int east in new[] { 0, 2 }) AddLink(rooms, links, east * 3 + 2, (east + 1) * 3 + 2, dice);
            int baseZones = BaseZones(stage);
            int firstExpansion = baseZones + 12;
            List<string> formations = J.Strings(J.Get(data, "formations"));
            foreach (object raw in J.Arr(c, "beats"))
            {
                Dictionary<string, object> beat = J.Obj(raw);
                // The final boss beat, already at m+12 from Expand, moves past the four bonus
                // rooms to m+16.
                if (!J.Has(beat, "expansion_id")) { if (J.I(beat, "zone", 0) == firstExpansion) beat["zone"] = firstExpansion + 4; continue; }
                int mission = int.Parse(J.S(beat, "mission_id", "").Split('_')[3]);
                // Expansion beats sit at baseZones + mission*3 + sector, so the remainder mod 3
                // gives the sector, and the result indexes this mission's room.
                int zone = mission * 3 + (J.I(beat, "zone", 0) - baseZones) % 3;
                beat["formation"] = formations[dice.Next(0, formations.Count)];
                beat["spawn_room"] = Json.Clone(rooms[zone]);
            }
            c["width"] = Mathf.Max(J.I(c, "width", 0), J.I(data, "width", 0));
            c["depth"] = J.I(data, "depth", 0);
        }

        static void AddLink(List<object> rooms, List<object> links, int a, int b, System.Random dice)
        {
            Vector2 A = J.V2(J.Get(J.Obj(rooms[a]), "at")), B = J.V2(J.Get(J.Obj(rooms[b]), "at"));
            List<object> via = new List<object>();
            // Rooms that differ on both axes get one elbow, e.g. (10,20) to (30,40) bends at
            // (30,20) or (10,40); aligned rooms get a straight link.
            if (A.x != B.x && A.y != B.y) via.Add(dice.Next(2) == 0 ? P(B.x, A.y) : P(A.x, B.y));
            links.Add(new Dictionary<string, object> { ["a"] = a, ["b"] = b, ["width"] = 5, ["via"] = via });
        }

        // Walkable tests trace the room's own shape, not the full rectangle,
        // so cut corners and round galleries are handled.
        public static bool Contains(Dictionary<string, object> room, int x, int y)
        {
            Vector2 center = J.V2(J.Get(room, "at")), size = J.V2(J.Get(room, "size"));
            int dx = Mathf.Abs(x - (int)center.x), dy = Mathf.Abs(y - (int)center.y);
            // Half sizes use integer division, e.g. size 13 gives 6.
            int hx = (int)size.x / 2, hy = (int)size.y / 2;
            if (dx > hx || dy > hy) return false;
            switch (J.S(room, "shape", "hall"))
            {
                // With size 13, cross keeps cells where dx<=2 or dy<=2, a plus shape; gallery and
                // court cut smaller corners, and any other shape fills the whole rectangle.
                case "cross": return dx <= hx - 4 || dy <= hy - 4;
                case "gallery": return dx <= hx - 3 || dy <= hy - 3;
                case "court": return dx <= hx - 2 || dy <= hy - 2;
                default: return true;
            }
        }

        /// <summary>
        /// Builds a full chapter for a stage and seed. All randomness comes from dice in a fixed
        /// order, so reordering any draw changes the layout produced by a given seed.
        /// </summary>
        public static Dictionary<string, object> Compose(int stage, int seed)
        {
            Dictionary<string, object> data = Source(stage);
            Dictionary<string, object> c = Expand(stage);
            System.Random dice = new System.Random(seed);
            if (stage != 0) ApplyRoutes(stage, c, dice);
            else
            {
                // Stage 0 uses no annex rooms. Beats are tied to venue layout zones and given a
                // route_cell instead.
                c["expansion_rooms"] = new List<object>(); c["annex_links"] = new List<object>(); c["annex_bonus"] = new List<object>();
                List<object> zones = J.Arr(Json.Load("environments/comic_con/reference/layout"), "zones");
                foreach (object raw in J.Arr(c, "beats"))
                {
                    Dictionary<string, object> beat = J.Obj(raw);
                    int zone = Mathf.Clamp(J.I(beat, "zone", 0), 0, zones.Count - 1);
                    beat["zone"] = zone;
                    Vector2 center = J.V2(J.Get(J.Obj(zones[zone]), "at"));
                    // Mission beats are spread around their zone centre: sector 0 by (-3,2),
                    // sector 1 by (0,-2) and sector 2 by (3,2).
                    if (J.Has(beat, "expansion_id")) center += new Vector2((J.I(beat, "comic_sector", 0) - 1) * 3, J.I(beat, "comic_sector", 0) == 1 ? -2 : 2);
                    beat["route_cell"] = P(center.x, center.y);
                }
            }
            List<object> roster = J.Arr(c, "roster");
            foreach (object raw in J.Arr(c, "beats"))
            {
                Dictionary<string, object> beat = J.Obj(raw);
                // Only mission beats that have enemies are reshuffled; authored beats keep their
                // enemy lists.
                if (!J.Has(beat, "expansion_id") || J.Arr(beat, "enemies").Count == 0) continue;
                List<object> pool = new List<object>(roster);
                // Fisher–Yates shuffle of a roster copy, drawing from dice once per position.
                for (int i = pool.Count - 1; i > 0; i--) { int swap = dice.Next(0, i + 1); object item = pool[i]; pool[i] = pool[swap]; pool[swap] = item; }
                List<object> entries = J.Arr(beat, "enemies");
                for (int i = 0; i < entries.Count; i++) entries[i] = pool[i % pool.Count];
                List<object> waves = new List<object>();
                for (int wave = 0; wave < J.I(beat, "waves", 1); wave++)
                {
                    List<object> rotated = new List<object>();
                    // Each wave shifts the pool by one, e.g. pool [A,B,C] with two entries gives
                    // [A,B] then [B,C].
                    for (int i = 0; i < entries.Count; i++) rotated.Add(pool[(i + wave) % pool.Count]);
                    waves.Add(rotated);
                }
                beat["wave_rosters"] = waves;
            }

            c["generation_seed"] = seed;
            // Stages 0 and 1 end here; only later stages merge the annex into the room graph.
            if (stage < 2) return c;

            List<object> rooms = J.Arr(c, "rooms"), links = J.Arr(c, "links");
            int bossIndex = rooms.Count - 1; object finalBoss = rooms[bossIndex];
            // After this, base rooms keep 0..bossIndex-1, annex rooms take bossIndex..bossIndex+15
            // to match the beat zones, and the boss room is last.
            rooms.RemoveAt(bossIndex); rooms.AddRange(J.Arr(c, "expansion_rooms").ConvertAll<object>(Json.Clone)); rooms.Add(finalBoss);
            foreach (object rawLink in links)
            {
                Dictionary<string, object> link = J.Obj(rawLink);
                // Existing links that pointed at the boss room follow it to the new last index.
                if (J.I(link, "a", 0) == bossIndex) link["a"] = rooms.Count - 1;
                if (J.I(link, "b", 0) == bossIndex) link["b"] = rooms.Count - 1;
            }
            foreach (object raw in J.Arr(c, "annex_links"))
            {
                Dictionary<string, object> link = J.Obj(Json.Clone(raw));
                // Annex link ends are indices into the annex list, so they are offset by
                // bossIndex.
                link["a"] = J.I(link, "a", 0) + bossIndex; link["b"] = J.I(link, "b", 0) + bossIndex; link["expansion_route"] = true;
                links.Add(link);
            }
            // Joins base room 5 to the first annex room (mission 0, sector 0), which now sits at
            // bossIndex.
            links.Add(new Dictionary<string, object> { ["a"] = 5, ["b"] = bossIndex, ["width"] = 5, ["via"] = new List<object>() });
            c["width"] = Mathf.Max(J.I(c, "width", 124), 132);
            c["depth"] = 288;

            List<Vector2> anchors = new List<Vector2>();
            // Positions recorded before swapping, used below to move placement markers along with
            // their rooms.
            foreach (object raw in rooms) anchors.Add(J.V2(J.Get(J.Obj(raw), "at")));
            // Zone 0 is seeded here so it never swaps or resizes.
            HashSet<int> districtBosses = new HashSet<int> { 0 };
            foreach (object raw in J.Arr(c, "beats"))
            {
                Dictionary<string, object> beat = J.Obj(raw);
                if (J.Has(beat, "expansion_id")) continue;
                if (J.Has(beat, "miniboss") || J.B(beat, "campaign_boss", false) || J.S(beat, "role", "") == "boss") districtBosses.Add(J.I(beat, "zone", 0));
            }
            foreach (int[] pair in new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5, 6 }, new[] { 7, 8 }, new[] { 9, 10 } })
            {
                // Paired rooms swap positions with about 54% chance, unless either one holds a
                // boss beat. Zone 0 is always excluded.
                if (districtBosses.Contains(pair[0]) || districtBosses.Contains(pair[1]) || dice.NextDouble() > 0.54) continue;
                // The dice draw is skipped when a boss blocks a pair, so which zones hold bosses
                // also shifts every later draw for the same seed.
                Dictionary<string, object> a = J.Obj(rooms[pair[0]]), b = J.Obj(rooms[pair[1]]);
                object swap = a["at"]; a["at"] = b["at"]; b["at"] = swap;
            }
            HashSet<string> semantic = new HashSet<string> { "ARRIVAL", "THE FINAL BOARDROOM", "BUILD OVERSEER", "CODEBREAKER", "MARSHAL PLATFORM", "EXIT UPLINK" };
            for (int i = 0; i < rooms.Count; i++)
            {
                Dictionary<string, object> room = J.Obj(rooms[i]);
                // Boss zones, annex rooms (which carry a mission) and the named rooms keep their
                // sizes.
                if (districtBosses.Contains(i) || J.Has(room, "mission") || semantic.Contains(J.S(room, "name", ""))) continue;
                Vector2 size = J.V2(J.Get(room, "size"));
                // Each axis changes by -2, 0 or +2 with a floor of 9, e.g. 11 becomes 9, 11 or 13.
                room["size"] = P(Mathf.Max(9, (int)size.x + dice.Next(-1, 2) * 2), Mathf.Max(9, (int)size.y + dice.Next(-1, 2) * 2));
            }
            foreach (object raw in links)
            {
                Dictionary<string, object> link = J.Obj(raw);
                // Annex links keep their ApplyRoutes width and path; all other links are redrawn
                // from the positions after swapping.
                if (J.B(link, "expansion_route", false)) continue;
                Vector2 A = J.V2(J.Get(J.Obj(rooms[J.I(link, "a", 0)]), "at")), B = J.V2(J.Get(J.Obj(rooms[J.I(link, "b", 0)]), "at"));
                link["width"] = dice.Next(4, 7);
                List<object> via = new List<object>();
                // Rooms within 1 unit on either axis get a straight link with no elbow.
                if (Mathf.Abs(A.x - B.x) > 1 && Mathf.Abs(A.y - B.y) > 1) via.Add(dice.Next(2) == 0 ? P(B.x, A.y) : P(A.x, B.y));
                link["via"] = via;
            }
            // Authored sizes are used for hit tests because the room sizes in c may have just been
            // jittered.
            List<object> sourceRooms = J.Arr(data, "rooms");
            foreach (object raw in J.Arr(c, "placements"))
            {
                Dictionary<string, object> marker = J.Obj(raw);
                Vector2 at = J.V2(J.Get(marker, "at"));
                int zone = -1; float best = float.MaxValue;
                // Only rooms 1..10 are searched, the only ones whose positions can have swapped;
                // the nearest centre wins when several contain the marker.
                for (int i = 1; i < Mathf.Min(11, rooms.Count) && i < sourceRooms.Count; i++)
                {
                    Vector2 size = J.V2(J.Get(J.Obj(sourceRooms[i]), "size"));
                    Vector2 anchor = anchors[i];
                    if (Mathf.Abs(at.x - anchor.x) > size.x * .5f || Mathf.Abs(at.y - anchor.y) > size.y * .5f) continue;
                    float distance = (at - anchor).sqrMagnitude;
                    if (distance < best) { best = distance; zone = i; }
                }
                // The marker moves by its room's shift, e.g. a room moved from (40,20) to (60,30)
                // takes a marker at (42,21) to (62,31); markers outside every room stay put.
                if (zone >= 0) { Vector2 delta = J.V2(J.Get(J.Obj(rooms[zone]), "at")) - anchors[zone]; marker["at"] = P(at.x + delta.x, at.y + delta.y); }
            }
            return c;
        }

        /// <summary>
        /// Unity's integer Range excludes the upper bound, so seeds fall in 1..int.MaxValue-1.
        /// </summary>
        public static int NewSeed() { return UnityEngine.Random.Range(1, int.MaxValue); }
    }
}
