/*
 * Generates a seeded grid layout of room modules, checks it, and supports the uplink objective and
 * the data tables the generator reads. Make calls Compose with a series of derived seeds and
 * returns the first layout that Validate accepts. Compose draws every random choice from one
 * System.Random, so the same seed and the same tables give the same layout. Room modules, biomes,
 * objectives and difficulty curves are read through EndgameData, which loads each table once and
 * keeps it in a static cache. DeadnetUplink must be built through Create, and Advance must then be
 * called each frame to change its transmission and integrity values.
 */
using System.Collections.Generic;
using UnityEngine;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace SeltaVik
{
    /// <summary>
    /// Assembles one domain from authored room modules; the route, doors, boss approach and objective are
    /// generated deterministically from the seed.
    /// </summary>
    public static class DeadnetGen
    {
        /// <summary>
        /// Grid step for each compass letter; y grows toward S, so N is negative y. Opposite gives
        /// the side a neighbour must open to meet a given side.
        /// </summary>
        public static readonly Dictionary<string, Vector2Int> Dirs = new Dictionary<string, Vector2Int>
        { { "E", new Vector2Int(1, 0) }, { "W", new Vector2Int(-1, 0) }, { "S", new Vector2Int(0, 1) }, { "N", new Vector2Int(0, -1) } };
        public static readonly Dictionary<string, string> Opposite = new Dictionary<string, string>
        { { "E", "W" }, { "W", "E" }, { "S", "N" }, { "N", "S" } };

        /// <summary>
        /// Pool for main-route rooms with no fixed role; a pick that lacks a socket the route needs
        /// is replaced below.
        /// </summary>
        private static readonly string[] Fillers = { "server_room", "corporate_office", "cyber_lab", "factory",
            "maintenance_space", "small_arena", "medium_arena", "large_arena", "security_checkpoint",
            "corrupted_digital_chamber", "hazard_room", "four_way_hub", "wide_corridor", "bridge", "straight_corridor" };

        public static D Module(string id) { return EndgameData.Named("rooms", id); }
        /// <summary>
        /// True when the module's named socket list, exit_sockets or entrance_sockets, holds the
        /// compass letter.
        /// </summary>
        private static bool Has(string id, string list, string socket)
        { return J.Strings(J.Get(Module(id), list)).Contains(socket); }

        /// <summary>
        /// Makes up to 12 attempts, each with seed runSeed + attempt*104729; runSeed 5 tries 5,
        /// then 104734, then 209463. Rejected seeds are logged, and null is returned if all twelve
        /// fail. requestedSeed keeps the caller's seed, while seed keeps the seed actually built
        /// from.
        /// </summary>
        public static DeadnetLayout Make(int runSeed, int depth)
        {
            for (int attempt = 0; attempt < 12; attempt++)
            {
                var layout = Compose(runSeed + attempt * 104729, depth);
                var rejects = Validate(layout);
                if (rejects.Count == 0) { layout.requestedSeed = runSeed; return layout; }
                Debug.LogWarning("Deadnet rejected seed " + (runSeed + attempt * 104729) + ": " + string.Join(", ", rejects));
            }
            return null;
        }

        /// <summary>
        /// Builds in a fixed order: main route, at most one loop detour, side leaves, a fallback
        /// leaf, random shortcuts, biome and objective, then nav cells and the boss arena. Changing
        /// the order or the number of rng draws changes every layout for a given seed.
        /// </summary>
        public static DeadnetLayout Compose(int runSeed, int depth)
        {
            var rng = new System.Random(runSeed);
            // Inclusive at both ends, unlike Random.Next, so Range(8, 12) can return 12.
            int Range(int a, int b) { return rng.Next(a, b + 1); }
            var layout = new DeadnetLayout { seed = runSeed, depth = depth };
            var rooms = layout.rooms; var links = layout.links;
            var occupied = new HashSet<Vector2Int>();
            // Grid position of the next room. Each room's world center is (14,14) plus 20 per grid
            // step, so grid (1,2) centers at (34,54).
            var grid = new Vector2Int(1, 2);
            int mainLength = Range(8, 12);
            var moves = new List<string>();
            // The first two steps are always E, and S is allowed only before index mainLength-3,
            // so the last two steps are E. Since only E and S occur, the route never revisits a
            // cell.
            for (int i = 0; i < mainLength - 1; i++)
                moves.Add(i < 2 ? "E" : (i < mainLength - 3 && rng.NextDouble() < 0.4 ? "S" : "E"));
            for (int i = 0; i < mainLength; i++)
            {
                // Fixed roles by index. With mainLength 10: start 0, elite 3, event 7, approach 8,
                // boss 9. mainLength-3 is at least 5, so the elite and event slots never coincide.
                string id = i == 0 ? "start_room" : i == mainLength - 1 ? "boss_arena"
                    : i == mainLength - 2 ? "boss_approach" : i == 3 ? "elite_room"
                    : i == mainLength - 3 ? "event_room" : "";
                if (id == "") id = Fillers[Range(0, Fillers.Length - 1)];
                // Sockets this room must open: the side facing the previous room and the side of
                // the next step.
                var needed = new List<string>();
                if (i > 0) needed.Add(Opposite[moves[i - 1]]);
                if (i < mainLength - 1) needed.Add(moves[i]);
                // Any room lacking a socket the route needs is swapped for four_way_hub, whose module
                // opens on all four sides.
                foreach (var n in needed) if (!Has(id, "exit_sockets", n)) id = "four_way_hub";
                rooms.Add(new DeadnetLayout.Room { id = id, grid = grid, center = new Vector2Int(14, 14) + grid * 20, main = true, variant = Range(0, 3) });
                occupied.Add(grid);
                if (i > 0) links.Add(new DeadnetLayout.Link { a = i - 1, b = i, dir = moves[i - 1] });
                if (i < mainLength - 1) grid += Dirs[moves[i]];
            }
            var perpendicular = new List<int>();
            // Candidate indices for a two-room loop run from 1 to mainLength-5; with mainLength 8
            // that is 1 to 3. The random offset rotates which index is tried first.
            for (int i = 1; i < mainLength - 4; i++) perpendicular.Add(i);
            int startOffset = Range(0, perpendicular.Count - 1);
            for (int n = 0; n < perpendicular.Count; n++)
            {
                int index = perpendicular[(n + startOffset) % perpendicular.Count];
                // The detour runs N beside an E step and W beside an S step, parallel to the route
                // and one cell away.
                string dir = moves[index]; string branch = dir == "E" ? "N" : "W";
                Vector2Int mid = rooms[index].grid + Dirs[branch]; Vector2Int dest = rooms[index + 1].grid + Dirs[branch];
                // A cell beside the route can already hold an earlier room. After an S step
                // followed by an E step, the cell N of the middle room is the previous room.
                if (occupied.Contains(mid) || occupied.Contains(dest)) continue;
                // Both ends become hubs so they have the branch socket. The three links form a
                // loop around the step, giving one more link than the two added rooms.
                rooms[index].id = "four_way_hub"; rooms[index + 1].id = "four_way_hub";
                int start = rooms.Count;
                foreach (var g in new[] { mid, dest })
                { rooms.Add(new DeadnetLayout.Room { id = "four_way_hub", grid = g, center = new Vector2Int(14, 14) + g * 20, risk = true, variant = Range(0, 3) }); occupied.Add(g); }
                links.Add(new DeadnetLayout.Link { a = index, b = start, dir = branch });
                links.Add(new DeadnetLayout.Link { a = start, b = start + 1, dir = dir });
                links.Add(new DeadnetLayout.Link { a = start + 1, b = index + 1, dir = Opposite[branch] });
                break;
            }
            // Anchor 2 always tries for a leaf, while anchors 4 and 5 are skipped 45% of the time.
            // The leaf goes on the first free side, in N, W, S, E order, that the anchor's module
            // exits on.
            foreach (int anchor in new[] { 2, 4, 5 })
            {
                if (anchor >= mainLength - 2 || (anchor != 2 && rng.NextDouble() < 0.45)) continue;
                string branch = ""; foreach (string d in new[] { "N", "W", "S", "E" })
                    if (Has(rooms[anchor].id, "exit_sockets", d) && !occupied.Contains(rooms[anchor].grid + Dirs[d])) { branch = d; break; }
                if (branch == "") continue;
                // rooms.Count is read before the Add, so the link's b is the new leaf's index.
                var g = rooms[anchor].grid + Dirs[branch]; string leaf = new[] { "treasure_room", "secret_room", "miniboss_room" }[Range(0, 2)];
                links.Add(new DeadnetLayout.Link { a = anchor, b = rooms.Count, dir = branch });
                rooms.Add(new DeadnetLayout.Room { id = leaf, grid = g, center = new Vector2Int(14, 14) + g * 20, variant = Range(0, 3) }); occupied.Add(g);
            }
            // When neither the detour nor any leaf was placed, room 2 becomes a hub and a treasure
            // room goes on a free side, so the room count exceeds mainLength.
            if (rooms.Count == mainLength)
            {
                rooms[2].id = "four_way_hub";
                foreach (var d in Dirs)
                { var g = rooms[2].grid + d.Value; if (occupied.Contains(g)) continue;
                    links.Add(new DeadnetLayout.Link { a = 2, b = rooms.Count, dir = d.Key });
                    rooms.Add(new DeadnetLayout.Room { id = "treasure_room", grid = g, center = new Vector2Int(14, 14) + g * 20 }); break; }
            }
            // Adds shortcut links, each with 35% chance, between grid-adjacent rooms not already
            // linked. Room 0 and the event, approach and boss rooms are excluded, so the route's
            // end keeps its single path. Linked rooms become hubs so they have the needed sockets.
            for (int i = 1; i < rooms.Count; i++)
                for (int j = i + 1; j < rooms.Count; j++)
                {
                    if ((i >= mainLength - 3 && i < mainLength) || (j >= mainLength - 3 && j < mainLength)) continue;
                    if (links.Exists(l => (l.a == i && l.b == j) || (l.a == j && l.b == i))) continue;
                    var delta = rooms[j].grid - rooms[i].grid; string dir = null;
                    foreach (var d in Dirs) if (d.Value == delta) dir = d.Key;
                    if (dir == null || rng.NextDouble() > 0.35) continue;
                    rooms[i].id = "four_way_hub"; rooms[j].id = "four_way_hub";
                    links.Add(new DeadnetLayout.Link { a = i, b = j, dir = dir });
                }
            // Picks from the first six biome rows and the first nine objective rows; these draws
            // come after all layout draws.
            layout.biome = J.S(J.Obj(EndgameData.Rows("biomes")[Range(0, 5)]), "id", "");
            layout.objective = J.S(J.Obj(EndgameData.Rows("objectives")[Range(0, 8)]), "id", "");
            for (int i = 0; i < rooms.Count; i++)
            {
                var room = rooms[i];
                foreach (var l in links)
                {
                    // A link opens its dir on room a and the opposite side on room b. A link from
                    // 2 to 3 going E opens E on 2 and W on 3.
                    if (l.a == i) room.open.Add(l.dir); else if (l.b == i) room.open.Add(Opposite[l.dir]);
                }
                foreach (object navRaw in J.Arr(Module(room.id), "nav_cells"))
                {
                    var p = J.Arr(navRaw); var n = new Vector2Int(J.I(p[0], 0), J.I(p[1], 0));
                    // Module nav cells are offsets from the room center. Cells 8 or more out on a
                    // side are dropped unless that side is open, so unlinked sides stay closed.
                    if ((n.x >= 8 && !room.open.Contains("E")) || (n.x <= -8 && !room.open.Contains("W")) ||
                        (n.y >= 8 && !room.open.Contains("S")) || (n.y <= -8 && !room.open.Contains("N"))) continue;
                    layout.cells.Add(room.center + n);
                }
            }
            // The objective room is the event room at index mainLength-3.
            layout.start = 0; layout.boss = mainLength - 1; layout.objectiveRoom = mainLength - 3;
            // Map bounds before the arena is added; mainLength 10 gives 260 by 280.
            layout.width = (mainLength + 3) * 20; layout.height = (mainLength + 4) * 20;
            // The boss arena is a separate disc to the right of the rooms. Its center sits the
            // radius plus 6 cells past the map width and the radius plus 8 cells below the top.
            int arenaRadius = DeadnetLayout.ArenaRadius; layout.arenaCenter = new Vector2Int(layout.width + arenaRadius + 6, arenaRadius + 8);
            for (int dx = -arenaRadius; dx <= arenaRadius; dx++)
                for (int dy = -arenaRadius; dy <= arenaRadius; dy++)
                    if (dx * dx + dy * dy <= arenaRadius * arenaRadius)
                        layout.arenaCells.Add(layout.arenaCenter + new Vector2Int(dx, dy));
            // Width grows by the diameter plus 14, so the disc's right edge, at the old width plus
            // 2r+6, keeps an 8 cell margin. Height must cover the disc's far edge at 2r+8 plus 10.
            layout.width += arenaRadius * 2 + 14; layout.height = Mathf.Max(layout.height, arenaRadius * 2 + 18);
            return layout;
        }

        /// <summary>Lists the reasons a layout is rejected; empty when the layout is sound.</summary>
        public static List<string> Validate(DeadnetLayout layout)
        {
            var rejects = new List<string>();
            var rooms = layout.rooms;
            // A tree of n rooms has n-1 links, so this demands at least one loop. For example, 10
            // main rooms plus one leaf, with no detour or shortcut, gives 11 rooms and 10 links
            // and is rejected.
            if (layout.links.Count < rooms.Count) rejects.Add("missing reconnecting route");
            if (rooms.Count < 9 || rooms.Count > 20) rejects.Add("map length");
            if (rooms[0].id != "start_room") rejects.Add("missing start");
            if (rooms[layout.boss].id != "boss_arena") rejects.Add("missing boss");
            var occupied = new HashSet<Vector2Int>();
            foreach (var room in rooms)
            {
                // HashSet.Add returns false for a repeated grid cell.
                if (!occupied.Add(room.grid)) rejects.Add("overlap");
                if (J.Arr(Module(room.id), "nav_cells").Count == 0) rejects.Add("missing navigation");
            }
            foreach (var l in layout.links)
            {
                var a = rooms[l.a]; var b = rooms[l.b];
                // Each link must leave a by an exit socket and enter b by the opposite entrance
                // socket. b must also sit exactly one grid step from a in dir.
                if (!Has(a.id, "exit_sockets", l.dir) || !Has(b.id, "entrance_sockets", Opposite[l.dir])) rejects.Add("invalid exits");
                if (b.grid - a.grid != Dirs[l.dir]) rejects.Add("socket placement");
            }
            // Flood fill over nav cells from the start room center in four directions. Every nav
            // cell and every room center must be reached.
            var reached = new HashSet<Vector2Int> { rooms[0].center }; var queue = new Queue<Vector2Int>(); queue.Enqueue(rooms[0].center);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                foreach (var d in Dirs.Values)
                { var q = p + d; if (layout.cells.Contains(q) && reached.Add(q)) queue.Enqueue(q); }
            }
            if (reached.Count != layout.cells.Count) rejects.Add("disconnected navigation");
            foreach (var room in rooms)
                if (!reached.Contains(room.center)) rejects.Add("unreachable room " + room.id);
            return rejects;
        }
    }

    public class DeadnetObjective
    {
        public string kind = "surge", title = "", instruction = "";
        public int progress, target; public bool complete;
        public DeadnetUplink uplink; public DeadnetCourier courier; public float waveClock;
        public readonly List<Foe> marked = new List<Foe>(); public readonly List<Pickup> pods = new List<Pickup>();
        /// <summary>
        /// Fraction of the target done. It is 1 when complete and otherwise progress/target clamped
        /// to 0..1, so 3 of 4 gives 0.75. It is 0 when target is not positive.
        /// </summary>
        public float Fill { get { return complete ? 1f : target > 0 ? Mathf.Clamp01((float)progress / target) : 0f; } }
    }

    public class DeadnetUplink : MonoBehaviour
    {
        /// <summary>
        /// transmitted accumulates seconds of transmission; integrity starts at 100 and resets when
        /// it reaches 0.
        /// </summary>
        private Game game; public float transmitted, integrity = 100f; public bool transmitting;
        private LineRenderer ring; private SpriteRenderer core;
        public Vector2 Position { get { return transform.position; } }

        /// <summary>
        /// Builds the uplink object under parent at a world point. game is set only here, so
        /// Advance needs an uplink made through Create.
        /// </summary>
        public static DeadnetUplink Create(Game g, Transform parent, Vector2 at)
        {
            var go = new GameObject("DeadnetUplink"); go.transform.SetParent(parent, false); go.transform.position = at;
            var self = go.AddComponent<DeadnetUplink>(); self.game = g;
            var ringObject = new GameObject("Ring"); ringObject.transform.SetParent(go.transform, false);
            self.ring = ringObject.AddComponent<LineRenderer>(); self.ring.sharedMaterial = Art.GlowMat; self.ring.useWorldSpace = false;
            self.ring.positionCount = 64; self.ring.startWidth = self.ring.endWidth = 3f; self.ring.sortingOrder = -30839;
            // Dividing by 63 for 64 points makes the last point match the first and close the
            // ellipse; the y radius is halved for the isometric ground, and 150 is the transmit
            // range checked in Advance.
            for (int i = 0; i < 64; i++) { var a = i * Mathf.PI * 2f / 63f; self.ring.SetPosition(i, new Vector3(Mathf.Cos(a) * 150f, Mathf.Sin(a) * 75f, 0)); }
            // The ring goes on layer 9, and the core sprite sorts one step behind it at -30840.
            Lights.SetLayerRecursive(ringObject, 9); self.core = Art.Renderer(go.transform, "Core", Art.Glow, Art.AdditiveMat, -30840);
            Art.Fit(self.core, new Vector2(60f, 30f)); Lights.Attach(go.transform, V.Hex("8ddcf0"), 240f, .8f, new Vector2(0f, 20f));
            return self;
        }

        public void Advance(float dt)
        {
            // The hero transmits within 150 units, the ring's radius. Living enemies within 130
            // contest the uplink.
            var h = game.hero; transmitting = h != null && Vector2.Distance(h.Position, Position) <= 150f;
            int contested = 0; foreach (var e in game.Enemies()) if (!e.dead && Vector2.Distance(e.Position, Position) < 130f) contested++;
            // Contested transmission runs at 75% speed. Integrity falls 1.5 per second per
            // contesting enemy, counting at most four. For example, three enemies over dt 0.5 add
            // 0.375 to transmitted and cost 2.25 integrity.
            if (transmitting) transmitted += dt * (contested > 0 ? .75f : 1f);
            integrity = Mathf.Max(0f, integrity - Mathf.Min(contested, 4) * 1.5f * dt);
            // Overload cuts transmitted to 75% and restores full integrity, so it can happen
            // again.
            if (integrity <= 0f) { transmitted *= .75f; integrity = 100f; game.Toast("UPLINK OVERLOADED • transmission set back"); }
            // Alpha runs from 0.35 at zero integrity to 0.85 at full. The hue switches while the
            // hero is transmitting.
            var c = V.A(transmitting ? V.Hex("84dcb9") : V.Hex("8ddcf0"), .35f + .5f * integrity / 100f);
            ring.startColor = ring.endColor = c; core.color = c;
        }
    }

    /// <summary>Authored endgame container access.</summary>
    public static class EndgameData
    {
        /// <summary>
        /// Parsed tables by key, shared by all callers; each file under endgame/ is loaded only on
        /// its first request.
        /// </summary>
        private static readonly Dictionary<string, object> cache = new Dictionary<string, object>();
        public static object Table(string key)
        { object value; if (!cache.TryGetValue(key, out value)) cache[key] = value = Json.LoadAny("endgame/" + key); return value; }
        public static List<object> Rows(string key) { return J.Arr(Table(key)); }
        public static Dictionary<string, object> Obj(string key) { return J.Obj(Table(key)); }
        /// <summary>
        /// Linear scan that returns the first row whose id matches. No match yields a new empty
        /// dictionary rather than null.
        /// </summary>
        public static Dictionary<string, object> Named(string table, string id)
        { foreach (object raw in Rows(table)) { var row = J.Obj(raw); if (J.S(row, "id", "") == id) return row; } return new Dictionary<string, object>(); }
        /// <summary>
        /// Piecewise linear over [tier, value] points ordered by tier, with tier clamped to at
        /// least 1. Beyond the last point, the value grows by ln(1 + extra/100) times
        /// post_curve_&lt;key&gt;_growth. With points (1,1) and (10,2), tier 5.5 gives 1.5, and
        /// tier 110 gives 2 + ln 2 × growth.
        /// </summary>
        public static float Curve(string key, int tier)
        {
            var row = Obj("difficulty"); var pts = J.Arr(row, key); float t = Mathf.Max(1, tier);
            for (int i = 1; i < pts.Count; i++)
            {
                var a = J.Arr(pts[i - 1]); var b = J.Arr(pts[i]);
                if (t <= J.F(b[0], 0f)) { float f = Mathf.InverseLerp(J.F(a[0], 0f), J.F(b[0], 0f), t); return Mathf.Lerp(J.F(a[1], 0f), J.F(b[1], 0f), f); }
            }
            var last = J.Arr(pts[pts.Count - 1]);
            return J.F(last[1], 0f) + Mathf.Log(1f + (t - J.F(last[0], 0f)) / 100f) * J.F(row, "post_curve_" + key + "_growth", 0f);
        }
        /// <summary>
        /// Enemy cap from the difficulty table; 48 when the key is absent.
        /// </summary>
        public static int Capacity { get { return J.I(Obj("difficulty"), "maximum_active_enemies", 48); } }
    }
}
