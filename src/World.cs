/*
 * Builds a level as a grid of floor cells and answers the movement, sight and path questions
 * actors ask of it. BuildVenue, BuildDistrict and BuildHaven queue rooms and corridors in roomPlan
 * and corridorPlan, and Rebuild sizes the grid and carves them. BuildDeadnet sets cells straight
 * from a layout. Both routes end in Finish, which makes a new Pathfinder, marks reachability
 * labels stale and rebuilds the chunked floor, shell and wall meshes. Reveal marks cells and
 * chunks explored, and UpdateFades fades each chunk's meshes toward that state. SealArena adds
 * sealed cells that WalkableCell, and so every query, treats as solid until it is called again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The playable level: a grid of floor cells carved from rooms and corridors (or taken from a
    /// Deadnet layout), its named zones, what the hero has explored, and the queries actors move,
    /// aim and path-find with. Cells are Iso grid cells; positions are world units (Iso.World).
    /// Every cell that is not floor is solid.
    /// </summary>
    public class World : MonoBehaviour
    {
        /// <summary>
        /// Each AddRoom appends one zone in plan order, so a zone's index is its room's index in
        /// the layout list. AddAnnex moves the last zone behind the annex rooms. BuildDeadnet adds
        /// one zone per room and then the Core.
        /// </summary>
        public List<Zone> zones = new List<Zone>();
        /// <summary>
        /// annexFirstZone is -1 when there is no annex. exploredRevision goes up whenever Reveal
        /// marks new cells or Finish rebuilds the grid, so watchers can compare it to spot changes.
        /// width and depth count cells and are at least 3.
        /// </summary>
        public int annexFirstZone = -1, width, depth, exploredRevision;
        /// <summary>
        /// Filled by Rebuild or BuildDeadnet and emptied by Allocate, so it always describes the
        /// current grid.
        /// </summary>
        public IEnumerable<RectInt> RoomRects => rooms;

        /// <summary>
        /// Chunk is the side in cells of both a mesh chunk and a chunkSeen entry. RevealRadius is
        /// in cells. PathBudget caps FindPath, while FindRoute gives the pathfinder the whole grid.
        /// </summary>
        const int Chunk = 16, RevealRadius = 9, PathBudget = 4096;
        /// <summary>
        /// World-unit heights of a wall block's front faces and of the floor slab's edge below open
        /// sides.
        /// </summary>
        const float WallHeight = 56f, ShellDrop = 34f;
        /// <summary>
        /// All per-cell arrays are indexed x + y * width. chunkSeen is indexed chunkX + chunkY *
        /// ChunksX.
        /// </summary>
        bool[] floor, sealedCell, explored, chunkSeen;
        /// <summary>
        /// Connected-region label per cell; 0 means solid, and labels start at 1.
        /// </summary>
        int[] component;
        /// <summary>
        /// Set by Finish and SealArena. Reachable relabels lazily, only when it is next asked.
        /// </summary>
        bool componentsDirty = true;
        Pathfinder pathfinder;
        readonly List<RectInt> rooms = new List<RectInt>();
        /// <summary>
        /// The plans keep everything added so far, so each Rebuild carves the whole plan again,
        /// which lets AddAnnex grow an existing venue.
        /// </summary>
        readonly List<Dictionary<string, object>> roomPlan = new List<Dictionary<string, object>>();
        readonly List<(List<Vector2> points, int width)> corridorPlan = new List<(List<Vector2>, int)>();
        readonly List<Vector2Int> seals = new List<Vector2Int>();
        /// <summary>
        /// focus is the last point given to Reveal or UpdateFades, and SealArena picks its room
        /// from it. lastReveal starts at int.MinValue so the first Reveal always scans.
        /// </summary>
        Vector2 focus; Vector2Int lastReveal = new Vector2Int(int.MinValue, 0);
        Transform geometry, sealRoot;

        /// <summary>
        /// One renderer per chunk and kind. Its alpha is the current fade, which AddPiece seeds
        /// from chunkSeen.
        /// </summary>
        class Piece { public MeshRenderer renderer; public int chunk; public bool wall, shell; public float alpha = -1f; }
        readonly List<Piece> pieces = new List<Piece>();
        Color ambient = Color.white, wallTint = Color.white, floorTint = Color.white;
        /// <summary>
        /// One 4x4 white texture, made on first use and shared by every mesh material.
        /// </summary>
        static Texture2D white;

        // ---------------- building ----------------
        /// <summary>The Comic-Con hall (or the gaming cafe): its layout zones become rooms joined by
        /// the layout's links, or in order by corridors whose bends the seed picks.</summary>
        public void BuildVenue(bool cafe, int seed)
        {
            // The file name depends on cafe; only the zones and links lists and the width and
            // depth fields are read.
            var layout = Json.Load("environments/" + (cafe ? "gaming_cafe" : "comic_con") + "/reference/layout");
            var list = J.Arr(layout, "zones");
            // Every layout zone becomes both a planned room and a zone, in layout order.
            foreach (object raw in list) AddRoom(J.Obj(raw));
            var dice = new System.Random(seed);
            // With links in the layout the rooms join as those links say. Otherwise each zone
            // joins the one before it by a 5-wide corridor, and dice.Next(2) == 0 puts its bend
            // along x about half the time.
            if (J.Arr(layout, "links").Count > 0) AddLinks(list, J.Arr(layout, "links"));
            else for (int i = 1; i < list.Count; i++) AddCorridor(At(list[i - 1]), At(list[i]), null, 5, dice.Next(2) == 0);
            // The layout's size is only a minimum; Rebuild grows the grid to fit everything
            // planned.
            Rebuild(J.I(layout, "width", 0), J.I(layout, "depth", 0));
        }

        /// <summary>A later chapter: the composed rooms (mission annex included) and their links.</summary>
        public void BuildDistrict(Dictionary<string, object> chapter, int stage)
        {
            var list = J.Arr(chapter, "rooms");
            foreach (object raw in list) AddRoom(J.Obj(raw));
            AddLinks(list, J.Arr(chapter, "links"));
            int annex = J.Arr(chapter, "expansion_rooms").Count;
            // Expansion rooms sit just before the final boss room, which stays last.
            annexFirstZone = annex > 0 ? list.Count - 1 - annex : -1;
            Rebuild(J.I(chapter, "width", 0), J.I(chapter, "depth", 0));
        }

        /// <summary>A hub: its rooms and links, or without rooms one small room around the spawn and
        /// each service, each joined to the spawn room; then the placements its restoration allows.</summary>
        public void BuildHaven(Dictionary<string, object> layout)
        {
            var list = J.Arr(layout, "rooms");
            if (list.Count > 0) { foreach (object raw in list) AddRoom(J.Obj(raw)); AddLinks(list, J.Arr(layout, "links")); }
            else
            {
                // A layout with no spawn falls back to cell (35, 57).
                Vector2 spawn = J.Has(layout, "spawn") ? J.V2(J.Get(layout, "spawn")) : new Vector2(35, 57);
                // The spawn room is always 9x9 and named Transit.
                AddRoom(new Dictionary<string, object> { ["name"] = "Transit", ["at"] = new List<object> { spawn.x, spawn.y }, ["size"] = new List<object> { 9.0, 9.0 } });
                // Normal and endgame services are placed alike, each as its own 9x9 room.
                var services = new List<object>(J.Arr(layout, "services")); services.AddRange(J.Arr(layout, "endgame_services"));
                foreach (object raw in services)
                {
                    var service = J.Obj(raw); Vector2 at = J.V2(J.Get(service, "at"));
                    AddRoom(new Dictionary<string, object> { ["name"] = J.S(service, "title", ""), ["at"] = new List<object> { at.x, at.y }, ["size"] = new List<object> { 9.0, 9.0 } });
                    // Every service gets its own 4-wide corridor straight from the spawn, bent
                    // along x when not aligned.
                    AddCorridor(spawn, at, null, 4, true);
                }
            }
            Rebuild(J.I(layout, "width", 0), J.I(layout, "depth", 0));
            // Capital props appear as the refuge is restored.
            var placements = J.Arr(layout, "placements");
            // Without placements no Props object is made.
            if (placements.Count == 0) return;
            var props = new GameObject("Props").transform; props.SetParent(transform, false);
            // The restoration level is read once, and each placement is checked against it.
            var modules = Json.Load("environments/capital/modules"); int level = Game.RestorationLevel();
            foreach (object raw in placements)
            {
                var placement = J.Obj(raw);
                // A placement with no requirement counts as 0 and always shows; one needing more
                // than the current level is skipped.
                if (J.I(placement, "requires_restoration", 0) > level) continue;
                var module = J.Obj(modules, J.S(placement, "prop", "")); Vector2 at = Iso.World(J.V2(J.Get(placement, "at")));
                // Resources.Load takes paths without an extension, hence the stripped ".png".
                var tex = Resources.Load<Texture2D>("environments/capital/" + J.S(module, "texture", "").Replace(".png", ""));
                Vector2 anchor = J.V2(J.Get(module, "anchor"));
                // The module anchor is in pixels from the top-left, while a sprite pivot is a
                // fraction from the bottom-left, so y is flipped. An anchor of (64, 120) on a
                // 128x128 texture gives pivot (0.5, 0.0625). At 1 pixel per unit a pixel is one
                // world unit. A missing texture still yields a renderer, with no sprite.
                var sprite = tex == null ? null : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(anchor.x / tex.width, 1 - anchor.y / tex.height), 1f);
                // Sorting follows the prop's screen height, as for other depth-sorted art.
                var prop = Art.Renderer(props, "Prop", sprite, Art.SpriteMat, Depth.Of(at.y));
                prop.transform.position = at; prop.transform.localScale = Vector3.one * J.F(module, "native_scale", 1f);
            }
        }

        /// <summary>The venue's mission annex: its rooms go in as zones before the venue's last zone,
        /// matching the zone numbers CampaignGen gives the mission beats.</summary>
        public void AddAnnex(Dictionary<string, object> chapter)
        {
            var list = J.Arr(chapter, "expansion_rooms");
            // No annex rooms, or a world with no zones yet, leaves the world unchanged.
            if (list.Count == 0 || zones.Count == 0) return;
            // With 6 zones, zone 5 is lifted out, the annex rooms become zones 5 onward, and the
            // old zone 5 goes back on the end.
            annexFirstZone = zones.Count - 1;
            var last = zones[annexFirstZone]; zones.RemoveAt(annexFirstZone);
            foreach (object raw in list) AddRoom(J.Obj(raw));
            zones.Add(last);
            // Link indices here count within expansion_rooms, not the venue's zones.
            AddLinks(list, J.Arr(chapter, "annex_links"));
            // The grid never shrinks, but Allocate makes fresh arrays, so exploration and seals
            // start over and every planned room and corridor is carved again.
            Rebuild(Mathf.Max(width, J.I(chapter, "width", 0)), Mathf.Max(depth, J.I(chapter, "depth", 0)));
        }

        /// <summary>Marks the annex rooms with pulsing floor decals: gold for bonus rooms, cyan for
        /// mission sectors.</summary>
        public void DecorateAnnex(Dictionary<string, object> chapter)
        {
            var list = J.Arr(chapter, "expansion_rooms");
            if (list.Count == 0) return;
            var dressing = Dressing();
            for (int i = 0; i < list.Count; i++)
            {
                var room = J.Obj(list[i]); var rect = RectOf(room);
                // Shares the Dressing parent with Dress, so both kinds of decal live under one
                // object.
                var decal = Art.Renderer(dressing, "AnnexMark", Art.Ring, Art.AdditiveMat, Depth.Ground);
                decal.transform.position = Iso.World(At(room));
                // Sized in the 2:1 isometric ratio: a 13x13 room gives a 806x403 decal.
                Art.Fit(decal, new Vector2(rect.width * 62f, rect.height * 31f));
                // The i * 0.7 phase staggers the pulses so neighbouring annex rooms do not blink
                // together.
                decal.gameObject.AddComponent<DecalPulse>().Setup(decal, J.B(room, "bonus") ? new Color(1f, .75f, .35f) : new Color(.45f, .85f, 1f), i * .7f);
            }
        }

        /// <summary>A Deadnet domain: the layout's navigation cells and the separate Core arena.</summary>
        public void BuildDeadnet(DeadnetLayout layout)
        {
            // A Deadnet grid takes its size straight from the layout and uses no room or corridor
            // plan.
            Allocate(layout.width, layout.height);
            foreach (var c in layout.cells) SetFloor(c.x, c.y);
            foreach (var c in layout.arenaCells) SetFloor(c.x, c.y);
            foreach (var room in layout.rooms)
            {
                // Each Deadnet room counts as a 15x15 rect around its centre, for SealArena and
                // RoomRects.
                rooms.Add(new RectInt(room.center.x - 7, room.center.y - 7, 15, 15));
                // A room id such as "data_vault" becomes the zone name "DATA VAULT".
                zones.Add(new Zone { name = room.id.Replace('_', ' ').ToUpperInvariant(), at = room.center });
            }
            int r = DeadnetLayout.ArenaRadius;
            // The arena rect spans 2r+1 cells on each side, centred on the arena.
            rooms.Add(new RectInt(layout.arenaCenter.x - r, layout.arenaCenter.y - r, r * 2 + 1, r * 2 + 1));
            zones.Add(new Zone { name = "THE CORE", at = layout.arenaCenter });
            Finish();
        }

        /// <summary>
        /// Only records the room. Its cells are carved later by Rebuild.
        /// </summary>
        void AddRoom(Dictionary<string, object> room)
        {
            roomPlan.Add(room);
            zones.Add(new Zone { name = J.S(room, "name", ""), at = At(room) });
        }

        void AddLinks(List<object> list, List<object> links)
        {
            foreach (object raw in links)
            {
                var link = J.Obj(raw); int a = J.I(link, "a", 0), b = J.I(link, "b", 0);
                // Links naming a room outside the list are skipped.
                if (a < 0 || b < 0 || a >= list.Count || b >= list.Count) continue;
                // Link width defaults to 5, and an unaligned link without via points bends along
                // x.
                AddCorridor(At(list[a]), At(list[b]), J.Arr(link, "via"), J.I(link, "width", 5), true);
            }
        }

        /// <summary>A corridor through the via points; without any, unaligned ends get one bend.</summary>
        void AddCorridor(Vector2 from, Vector2 to, List<object> via, int corridorWidth, bool bendAlongX)
        {
            var points = new List<Vector2> { from };
            if (via != null && via.Count > 0) foreach (object p in via) points.Add(J.V2(p));
            else if (from.x != to.x && from.y != to.y) points.Add(bendAlongX ? new Vector2(to.x, from.y) : new Vector2(from.x, to.y));
            points.Add(to);
            // A width below 1 is raised to 1 so the brush always stamps at least one cell.
            corridorPlan.Add((points, Mathf.Max(1, corridorWidth)));
        }

        static Vector2 At(object room) => J.V2(J.Get(J.Obj(room), "at"));

        static RectInt RectOf(Dictionary<string, object> room)
        {
            // Rooms without a size are 13x13.
            Vector2 at = At(room), size = J.Has(room, "size") ? J.V2(J.Get(room, "size")) : new Vector2(13, 13);
            // Half sizes are taken in whole cells and the rect is 2h+1 wide, so an even size grows
            // by one. Size 10 gives 11 cells; size 9 at x 20 gives cells 16 to 24.
            int hx = (int)size.x / 2, hy = (int)size.y / 2;
            return new RectInt((int)at.x - hx, (int)at.y - hy, hx * 2 + 1, hy * 2 + 1);
        }

        /// <summary>Sizes the grid to hold every planned room and corridor, then carves them.</summary>
        void Rebuild(int minWidth, int minDepth)
        {
            int w = minWidth, d = minDepth;
            // Three cells of margin past each room's far edge keep rooms clear of the solid outer
            // ring.
            foreach (var room in roomPlan) { var r = RectOf(room); w = Mathf.Max(w, r.x + r.width + 3); d = Mathf.Max(d, r.y + r.height + 3); }
            // Corridor points add their brush width plus the same margin.
            foreach (var c in corridorPlan) foreach (var p in c.points) { w = Mathf.Max(w, (int)p.x + c.width + 3); d = Mathf.Max(d, (int)p.y + c.width + 3); }
            Allocate(w, d);
            foreach (var room in roomPlan)
            {
                var r = RectOf(room); rooms.Add(r);
                for (int y = r.y; y < r.y + r.height; y++)
                    for (int x = r.x; x < r.x + r.width; x++)
                        if (CampaignGen.Contains(room, x, y)) SetFloor(x, y);
            }
            foreach (var c in corridorPlan)
            {
                // A square brush of the corridor's width is stamped every quarter cell along each
                // segment.
                int lo = -(c.width - 1) / 2, hi = c.width / 2;
                for (int s = 1; s < c.points.Count; s++)
                {
                    Vector2 a = c.points[s - 1], b = c.points[s];
                    // Four samples per cell of the longer axis plus one: a 10-cell leg takes 41
                    // steps. A zero-length leg still takes one step and stamps its point.
                    int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)) * 4f) + 1;
                    for (int i = 0; i <= steps; i++)
                    {
                        Vector2 p = Vector2.Lerp(a, b, i / (float)steps);
                        int px = Mathf.RoundToInt(p.x), py = Mathf.RoundToInt(p.y);
                        for (int dy = lo; dy <= hi; dy++) for (int dx = lo; dx <= hi; dx++) SetFloor(px + dx, py + dy);
                    }
                }
            }
            Finish();
        }

        void Allocate(int w, int d)
        {
            // A minimum of 3 leaves at least one interior cell, since SetFloor keeps the outer
            // ring solid.
            width = Mathf.Max(3, w); depth = Mathf.Max(3, d);
            floor = new bool[width * depth]; sealedCell = new bool[width * depth]; explored = new bool[width * depth];
            // Ceiling division per axis: a 70x50 grid has 5x4 = 20 chunks.
            chunkSeen = new bool[ChunksX * ((depth + Chunk - 1) / Chunk)];
            // Rooms are re-added by the caller after every Allocate, so old rects never outlive a
            // rebuild.
            rooms.Clear(); seals.Clear();
        }

        // The outer ring of cells always stays solid.
        void SetFloor(int x, int y) { if (x > 0 && y > 0 && x < width - 1 && y < depth - 1) floor[x + y * width] = true; }

        void Finish()
        {
            // A new pathfinder for the new grid size, reading cells through WalkableCell.
            pathfinder = new Pathfinder(width, depth, WalkableCell);
            // Resetting lastReveal makes the next Reveal scan even if the hero has not moved.
            componentsDirty = true; exploredRevision++; lastReveal = new Vector2Int(int.MinValue, 0);
            BuildGeometry();
        }

        // ---------------- cells ----------------
        bool IsFloor(int x, int y) => x >= 0 && y >= 0 && x < width && y < depth && floor[x + y * width];
        /// <summary>
        /// Walkable means carved as floor and not sealed by SealArena. Sealed cells remain floor,
        /// so unsealing can restore them.
        /// </summary>
        public bool WalkableCell(int x, int y) => IsFloor(x, y) && !sealedCell[x + y * width];
        /// <summary>
        /// Cells outside the grid count as solid.
        /// </summary>
        public bool IsSolid(int x, int z) => !WalkableCell(x, z);
        public bool IsExplored(int x, int z) => x >= 0 && z >= 0 && x < width && z < depth && explored[x + z * width];
        public bool ZoneExplored(int zone)
        {
            if (zone < 0 || zone >= zones.Count) return false;
            // A zone counts as explored when the cell at its centre is explored.
            var c = Iso.Cell(Iso.World(zones[zone].at));
            return IsExplored(c.x, c.y);
        }

        /// <summary>Iso.Cell without rounding: the continuous cell coordinate of a world point.</summary>
        static Vector2 CellOf(Vector2 p) => new Vector2(p.x / 96f - p.y / 48f, -p.y / 48f - p.x / 96f);

        // ---------------- exploration ----------------
        public void Reveal(Vector2 at)
        {
            // focus updates even when the cell is unchanged, so SealArena sees the latest point.
            focus = at;
            var c = Iso.Cell(at);
            // Skips the scan while standing in the same cell or before any grid exists.
            if (c == lastReveal || floor == null) return;
            lastReveal = c;
            bool changed = false;
            for (int y = Mathf.Max(0, c.y - RevealRadius); y <= Mathf.Min(depth - 1, c.y + RevealRadius); y++)
                for (int x = Mathf.Max(0, c.x - RevealRadius); x <= Mathf.Min(width - 1, c.x + RevealRadius); x++)
                {
                    int dx = x - c.x, dy = y - c.y;
                    // Cells within a circle: with radius 9, any cell with dx² + dy² ≤ 81.
                    if (dx * dx + dy * dy > RevealRadius * RevealRadius || explored[x + y * width]) continue;
                    // A chunk is seen once any of its cells is seen, and its meshes then fade in
                    // whole.
                    explored[x + y * width] = true; chunkSeen[x / Chunk + y / Chunk * ChunksX] = true; changed = true;
                }
            // The revision only moves when a cell was newly explored.
            if (changed) exploredRevision++;
        }

        /// <summary>Explored chunks of floor and wall fade in; unexplored ones stay dark.</summary>
        public void UpdateFades(Vector2 focus, float dt)
        {
            this.focus = focus;
            foreach (var p in pieces)
            {
                // Target alpha is 1 for seen chunks and 0 for unseen ones.
                float target = chunkSeen[p.chunk] ? 1f : 0f;
                if (p.alpha == target) continue;
                // At 2.5 per second a full fade takes 0.4 s.
                p.alpha = Mathf.MoveTowards(p.alpha, target, dt * 2.5f);
                Tint(p);
            }
        }

        // ---------------- arena seal ----------------
        /// <summary>Closes (or reopens) the doorways of the room the hero last stood in.</summary>
        public void SealArena(bool seal)
        {
            // Existing seals are always lifted first, so SealArena(false) simply reopens the
            // doorways.
            foreach (var c in seals) sealedCell[c.x + c.y * width] = false;
            seals.Clear();
            if (sealRoot != null) { Destroy(sealRoot.gameObject); sealRoot = null; }
            componentsDirty = true;
            // Reachability is stale after any change, including an unseal.
            if (!seal || rooms.Count == 0) return;
            var at = Iso.Cell(focus); RectInt room = rooms[0]; float best = float.MaxValue;
            foreach (var r in rooms)
            {
                // The room containing the focus cell scores -1, which beats any distance.
                // Otherwise the room whose centre is nearest by squared distance wins, and ties
                // keep the earlier room.
                float d = r.Contains(at) ? -1f : (new Vector2(r.x + (r.width - 1) * .5f, r.y + (r.height - 1) * .5f) - (Vector2)at).sqrMagnitude;
                if (d < best) { best = d; room = r; }
            }
            sealRoot = new GameObject("ArenaSeal").transform; sealRoot.SetParent(transform, false);
            // Scans the ring of cells just outside the chosen room.
            for (int y = room.y - 1; y <= room.y + room.height; y++)
                for (int x = room.x - 1; x <= room.x + room.width; x++)
                {
                    var c = new Vector2Int(x, y);
                    // Only floor cells outside the room can be doorways.
                    if (room.Contains(c) || !IsFloor(x, y)) continue;
                    bool door = false;
                    foreach (var n in new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
                        if (room.Contains(c + n) && IsFloor(c.x + n.x, c.y + n.y)) door = true;
                    if (!door) continue;
                    // Sealing marks sealedCell only, and the cell is listed so the next call can
                    // clear it.
                    sealedCell[x + y * width] = true; seals.Add(c);
                    var barrier = Art.Renderer(sealRoot, "Seal", Art.SoftSquare, Art.AdditiveMat, Depth.Ground + 5);
                    // Each barrier is a translucent red 90x45 diamond over the sealed cell.
                    barrier.transform.position = Iso.World(c); Art.Fit(barrier, new Vector2(90f, 45f)); barrier.color = new Color(1f, .25f, .2f, .6f);
                }
        }

        // ---------------- world-space queries ----------------
        public bool Walkable(Vector2 p) { var c = Iso.Cell(p); return WalkableCell(c.x, c.y); }

        /// <summary>
        /// The radius is checked along x and at half the radius along y, matching the 2:1 squash of
        /// isometric ground.
        /// </summary>
        bool Fits(Vector2 p, float radius) => Walkable(p) && (radius <= 0f ||
            (Walkable(p + new Vector2(radius, 0f)) && Walkable(p - new Vector2(radius, 0f)) &&
             Walkable(p + new Vector2(0f, radius * .5f)) && Walkable(p - new Vector2(0f, radius * .5f))));

        /// <summary>True when no solid cell lies on the segment, sampled every quarter cell.</summary>
        public bool ClearSight(Vector2 a, Vector2 b)
        {
            // Unrounded cell coordinates let the samples follow the true line between the points.
            Vector2 ca = CellOf(a), cb = CellOf(b);
            int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(cb.x - ca.x), Mathf.Abs(cb.y - ca.y)) * 4f);
            for (int i = 0; i <= steps; i++)
            {
                // When both points share a spot, steps is 0 and only the start is tested.
                Vector2 c = steps == 0 ? ca : Vector2.Lerp(ca, cb, i / (float)steps);
                if (!WalkableCell(Mathf.RoundToInt(c.x), Mathf.RoundToInt(c.y))) return false;
            }
            return true;
        }

        /// <summary>The point itself when walkable, else the centre of the nearest walkable cell.</summary>
        public Vector2 NearestWalkable(Vector2 p)
        {
            // Before any grid exists the point comes back unchanged.
            if (Walkable(p) || floor == null) return p;
            var c = Iso.Cell(p);
            // Points off the grid search from the nearest edge cell.
            c = new Vector2Int(Mathf.Clamp(c.x, 0, width - 1), Mathf.Clamp(c.y, 0, depth - 1));
            Vector2 best = p; float bestDistance = float.MaxValue;
            // Each ring is the square of cells at Chebyshev distance ring from the start cell.
            for (int ring = 0; ring < width + depth; ring++)
            {
                // A ring's nearest cell is at least 48 units per step away, so the search stops
                // once no further ring can beat the best found.
                if (bestDistance < float.MaxValue && 48f * (ring - 1) > Mathf.Sqrt(bestDistance)) break;
                for (int y = c.y - ring; y <= c.y + ring; y++)
                    for (int x = c.x - ring; x <= c.x + ring; x++)
                    {
                        // Only the ring's perimeter is tested, since inner cells were tested by
                        // earlier rings.
                        if (Mathf.Max(Mathf.Abs(x - c.x), Mathf.Abs(y - c.y)) != ring || !WalkableCell(x, y)) continue;
                        Vector2 w = Iso.World(x, y); float d = (w - p).sqrMagnitude;
                        if (d < bestDistance) { bestDistance = d; best = w; }
                    }
            }
            // With no walkable cell at all, p itself is returned.
            return best;
        }

        /// <summary>Moves by delta in small steps; a blocked step slides along the cell axes, which are
        /// the directions walls run in. Something already wedged in a wall may move to any open cell.</summary>
        public Vector2 Move(Vector2 from, Vector2 delta, float radius)
        {
            float length = delta.magnitude;
            if (length < 1e-5f) return from;
            // Steps are at most 12 units long: a move of 30 takes 3 steps of 10.
            int steps = Mathf.CeilToInt(length / 12f);
            Vector2 step = delta / steps, p = from;
            // wedged is true when the start does not fit its radius. It is fixed for the whole
            // move.
            bool wedged = !Fits(from, radius);
            // When wedged, any step into a walkable point is allowed, and so is any step taken
            // while still standing in solid, so the actor can get free. Otherwise the full radius
            // must fit.
            bool Allowed(Vector2 q) => wedged ? Walkable(q) || !Walkable(p) : Fits(q, radius);
            // Splits the step into cell axes with the same formula as CellOf.
            float du = step.x / 96f - step.y / 48f, dv = -step.y / 48f - step.x / 96f;
            // These turn each cell-axis part back into world units, so either can be tried on its
            // own as a slide along a wall.
            Vector2 alongU = du * new Vector2(48f, -24f), alongV = dv * new Vector2(-48f, -24f);
            // The larger axis is tried first, so a slide keeps as much of the intended motion as
            // it can.
            if (Mathf.Abs(dv) > Mathf.Abs(du)) (alongU, alongV) = (alongV, alongU);
            for (int i = 0; i < steps; i++)
            {
                // Try the full step, then each axis in turn; if none fits, the move stops where it
                // is.
                if (Allowed(p + step)) p += step;
                else if (Allowed(p + alongU)) p += alongU;
                else if (Allowed(p + alongV)) p += alongV;
                else break;
            }
            return p;
        }

        /// <summary>Travels from toward to and stops at the last point that fits (that is open, when
        /// the start itself is already too close to a wall); returns to exactly when nothing is in
        /// the way.</summary>
        public Vector2 Sweep(Vector2 from, Vector2 to, float radius = 0)
        {
            // A start outside walkable ground does not move.
            if (!Walkable(from)) return from;
            // A start already too close to a wall is swept as a point, so it is not stopped at
            // once.
            if (!Fits(from, radius)) radius = 0f;
            // Samples every 8 units. When from equals to there are no steps and to is returned.
            int steps = Mathf.CeilToInt(Vector2.Distance(from, to) / 8f);
            Vector2 p = from;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 q = Vector2.Lerp(from, to, i / (float)steps);
                if (!Fits(q, radius)) return p;
                p = q;
            }
            return to;
        }

        /// <summary>Whether walking can join the walkable ground nearest to each point.</summary>
        public bool Reachable(Vector2 a, Vector2 b)
        {
            if (floor == null) return false;
            if (componentsDirty) LabelComponents();
            // Both ends snap to walkable ground first, so points in walls still get an answer.
            var ca = Iso.Cell(NearestWalkable(a)); var cb = Iso.Cell(NearestWalkable(b));
            if (!WalkableCell(ca.x, ca.y) || !WalkableCell(cb.x, cb.y)) return false;
            // Same label means the same connected region.
            return component[ca.x + ca.y * width] == component[cb.x + cb.y * width];
        }

        void LabelComponents()
        {
            component = new int[width * depth];
            var queue = new Queue<int>(); int label = 0;
            for (int start = 0; start < component.Length; start++)
            {
                if (component[start] != 0 || !WalkableCell(start % width, start / width)) continue;
                // Each unlabelled walkable cell starts a new region and floods it breadth-first.
                component[start] = ++label; queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int i = queue.Dequeue(), x = i % width, y = i / width;
                    foreach (int n in new[] { i + 1, i - 1, i + width, i - width })
                    {
                        int nx = n % width, ny = n / width;
                        // Rejects neighbours off the array, and wraps across rows: i + 1 at the
                        // end of a row lands on x 0 of the next row, which is not at distance 1.
                        if (n < 0 || n >= component.Length || Mathf.Abs(nx - x) + Mathf.Abs(ny - y) != 1) continue;
                        if (component[n] == 0 && WalkableCell(nx, ny)) { component[n] = label; queue.Enqueue(n); }
                    }
                }
            }
            componentsDirty = false;
        }

        /// <summary>Cell-centre waypoints after the start cell, ending on the goal itself; empty when
        /// there is no way there (with partial, the way to the cell closest to the goal).</summary>
        public List<Vector2> FindPath(Vector2 from, Vector2 to, bool partial) => Path(from, to, partial, PathBudget);

        /// <summary>The whole way to a goal, shortened to the corners that block sight.</summary>
        public List<Vector2> FindRoute(Vector2 from, Vector2 to)
        {
            // Partial, with a budget of the whole grid, so an unreachable goal still gives the way
            // to its closest cell.
            var path = Path(from, to, true, width * depth);
            var route = new List<Vector2>(); Vector2 anchor = from;
            // Greedy corner cutting: from each anchor the route jumps to the farthest later
            // waypoint still in sight. If path[2] is visible but path[3] is not, path[2] is kept
            // and becomes the next anchor. The last waypoint is always kept.
            for (int i = 0; i < path.Count;)
            {
                int j = i;
                while (j + 1 < path.Count && ClearSight(anchor, path[j + 1])) j++;
                route.Add(path[j]); anchor = path[j]; i = j + 1;
            }
            return route;
        }

        List<Vector2> Path(Vector2 from, Vector2 to, bool partial, int budget)
        {
            var result = new List<Vector2>();
            if (pathfinder == null) return result;
            // The goal snaps to walkable ground; when reached, this snapped point ends the path.
            Vector2 goal = NearestWalkable(to);
            Vector2Int a = Iso.Cell(NearestWalkable(from)), b = Iso.Cell(goal);
            if (!WalkableCell(a.x, a.y) || !WalkableCell(b.x, b.y)) return result;
            var cells = pathfinder.Find(a, b, budget, partial);
            // Index 0 is the start cell and is skipped.
            for (int i = 1; i < cells.Count; i++) result.Add(Iso.World(cells[i]));
            // Only a path that reaches the goal cell ends on the exact goal point. A partial one
            // ends on the closest cell's centre.
            if (cells.Count > 0 && cells[cells.Count - 1] == b)
            {
                // When start and goal share a cell, the path is just the goal.
                if (result.Count > 0) result[result.Count - 1] = goal; else result.Add(goal);
            }
            return result;
        }

        /// <summary>World positions of the floor cells inside an area of cells.</summary>
        public List<Vector2> FloorCentres(RectInt area)
        {
            // The area may stick out of the grid, since IsFloor checks bounds. Sealed floor cells
            // are included.
            var list = new List<Vector2>();
            for (int y = area.y; y < area.y + area.height; y++)
                for (int x = area.x; x < area.x + area.width; x++)
                    if (IsFloor(x, y)) list.Add(Iso.World(x, y));
            return list;
        }

        // ---------------- on screen ----------------
        /// <summary>Stage dressing: a pulsing decal in the stage's zone colour on every zone.</summary>
        public void Dress(int stage, int seed, StageLook look)
        {
            // Ambient changes take effect at once on every existing mesh.
            ambient = look.ambient; TintAll();
            // Only the pulse phases are random, so one seed always gives the same phases.
            var dice = new System.Random(seed);
            var dressing = Dressing();
            foreach (var zone in zones)
            {
                var decal = Art.Renderer(dressing, "ZoneMark", Art.Ring, Art.AdditiveMat, Depth.Ground);
                decal.transform.position = Iso.World(zone.at);
                // Every zone mark is 300x150, whatever the room's size.
                Art.Fit(decal, new Vector2(300f, 150f));
                decal.gameObject.AddComponent<DecalPulse>().Setup(decal, look.zoneColor, (float)dice.NextDouble() * Mathf.PI * 2f);
            }
        }

        /// <summary>Ambient light on floor and walls, and a flickering lamp over every zone.</summary>
        public void AddLights(StageLook look)
        {
            // Calling both Dress and AddLights sets the same ambient twice.
            ambient = look.ambient; TintAll();
            var lamps = new GameObject("Lamps").transform; lamps.SetParent(transform, false);
            foreach (var zone in zones)
            {
                // Each lamp sits 30 units above its zone centre, with radius 360 and intensity
                // 0.45.
                var lamp = Lights.Attach(lamps, look.zoneColor, 360f, .45f, Iso.World(zone.at) + new Vector2(0f, 30f));
                lamp.gameObject.AddComponent<LightFlicker>().Setup(look.zoneColor * .45f, .06f);
            }
        }

        /// <summary>Tints walls and floor; white and white restore the normal look.</summary>
        public void SetVoidTint(Color walls, Color ground) { wallTint = walls; floorTint = ground; TintAll(); }

        Transform Dressing()
        {
            // Reuses an existing Dressing child, so repeated dressing calls share one parent.
            var found = transform.Find("Dressing");
            if (found != null) return found;
            var t = new GameObject("Dressing").transform; t.SetParent(transform, false); return t;
        }

        /// <summary>
        /// Chunk columns, rounded up.
        /// </summary>
        int ChunksX => (width + Chunk - 1) / Chunk;

        /// <summary>One mesh per chunk of cells for each of the floor (diamonds), its shell (the slab
        /// edge under open sides) and the walls (raised blocks on solid cells that touch floor).</summary>
        void BuildGeometry()
        {
            // The old meshes are destroyed and their pieces dropped before new ones are made.
            if (geometry != null) Destroy(geometry.gameObject);
            pieces.Clear();
            geometry = new GameObject("Geometry").transform; geometry.SetParent(transform, false);
            // A cell's diamond is 96 units wide and 48 tall.
            Vector2 top = new Vector2(0f, 24f), right = new Vector2(48f, 0f), bottom = new Vector2(0f, -24f), left = new Vector2(-48f, 0f), up = new Vector2(0f, WallHeight);
            for (int cy = 0; cy < depth; cy += Chunk)
                for (int cx = 0; cx < width; cx += Chunk)
                {
                    var ground = new Shape(); var shell = new Shape(); var walls = new Shape();
                    for (int y = cy; y < Mathf.Min(depth, cy + Chunk); y++)
                        for (int x = cx; x < Mathf.Min(width, cx + Chunk); x++)
                        {
                            Vector2 c = Iso.World(x, y);
                            if (IsFloor(x, y))
                            {
                                ground.Quad(c + top, c + right, c + bottom, c + left);
                                // Shell edges fall only from the +x and +y sides, below floor that
                                // has no floor beyond it.
                                if (!IsFloor(x + 1, y)) shell.Drop(c + right, c + bottom, ShellDrop);
                                if (!IsFloor(x, y + 1)) shell.Drop(c + bottom, c + left, ShellDrop);
                                continue;
                            }
                            bool touches = false;
                            // A wall block is drawn only on a solid cell with floor among its 8
                            // neighbours. Deeper solid cells stay empty.
                            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) touches |= IsFloor(x + dx, y + dy);
                            if (!touches) continue;
                            // The top sits WallHeight above the cell and its two front faces drop
                            // back to the ground.
                            walls.Quad(c + top + up, c + right + up, c + bottom + up, c + left + up);
                            walls.Drop(c + right + up, c + bottom + up, WallHeight);
                            walls.Drop(c + bottom + up, c + left + up, WallHeight);
                        }
                    // Same chunk index as chunkSeen, so a piece fades with its chunk's
                    // exploration.
                    int chunk = cx / Chunk + cy / Chunk * ChunksX;
                    AddPiece(ground, "Floor", Depth.Floor, chunk, false, false);
                    AddPiece(shell, "Shell", Depth.Shell, chunk, false, true);
                    // Walls sort above floor-level decals, and seal barriers at Depth.Ground + 5
                    // sit beneath them.
                    AddPiece(walls, "Wall", Depth.Ground + 10, chunk, true, false);
                }
        }

        void AddPiece(Shape shape, string name, int order, int chunk, bool wall, bool isShell)
        {
            // A chunk with no geometry of one kind gets no object for it. This also keeps ToMesh
            // from seeing an empty list.
            if (shape.vertices.Count == 0) return;
            if (white == null)
            {
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var pixels = new Color32[16]; for (int i = 0; i < 16; i++) pixels[i] = new Color32(255, 255, 255, 255);
                white.SetPixels32(pixels); white.Apply();
            }
            var go = new GameObject(name); go.transform.SetParent(geometry, false);
            go.AddComponent<MeshFilter>().sharedMesh = shape.ToMesh();
            // Colour comes from a per-renderer property block set in Tint, so the shared material
            // stays white.
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = Art.MeshMat(white); r.sortingOrder = order;
            // Alpha starts from the chunk's current seen state.
            var piece = new Piece { renderer = r, chunk = chunk, wall = wall, shell = isShell, alpha = chunkSeen[chunk] ? 1f : 0f };
            pieces.Add(piece); Tint(piece);
        }

        void TintAll() { foreach (var p in pieces) Tint(p); }

        void Tint(Piece p)
        {
            // A wall at ambient r 0.62 under a white tint gets 0.72 × 0.62 = 0.446 in red. Floor
            // uses 0.52 and shell 0.26, so the slab edge reads darker.
            float shade = p.wall ? .72f : p.shell ? .26f : .52f; Color tint = p.wall ? wallTint : floorTint;
            // The -1 initial alpha is clamped to 0, and the tint's alpha scales the fade.
            var colour = new Color(shade * ambient.r * tint.r, shade * ambient.g * tint.g, shade * ambient.b * tint.b, Mathf.Max(0f, p.alpha) * tint.a);
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", colour); p.renderer.SetPropertyBlock(block);
        }

        /// <summary>Triangles in world units, each wound clockwise as the camera sees it.</summary>
        class Shape
        {
            public readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<int> triangles = new List<int>();
            public void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d) { Triangle(a, b, c); Triangle(a, c, d); }
            public void Drop(Vector2 a, Vector2 b, float height) => Quad(a, b, b - new Vector2(0f, height), a - new Vector2(0f, height));
            void Triangle(Vector2 a, Vector2 b, Vector2 c)
            {
                // A positive cross product means counter-clockwise in y-up space, so two corners
                // are swapped to keep each triangle clockwise.
                if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) > 0f) (b, c) = (c, b);
                // Each triangle gets its own three vertices; none are shared.
                int n = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                triangles.Add(n); triangles.Add(n + 1); triangles.Add(n + 2);
            }
            public Mesh ToMesh()
            {
                // Needs at least one vertex, which AddPiece guarantees.
                Vector3 min = vertices[0], max = vertices[0];
                foreach (var v in vertices) { min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), 0f); max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), 0f); }
                // UVs are all zero since the texture is plain white. The bounds get one extra unit
                // per axis so a flat shape still has non-zero size.
                return new Mesh { vertices = vertices.ToArray(), uv = new Vector2[vertices.Count], triangles = triangles.ToArray(), bounds = new Bounds((min + max) * .5f, max + min * -1f + Vector3.one) };
            }
        }
    }
}
