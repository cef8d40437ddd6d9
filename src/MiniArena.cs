/*
 * Builds the boundary of a mini-boss fight as a four-cornered polygon in world space, tests and
 * clamps points against it, and shows or hides its outline. Create reads the room rectangle for
 * the boss kind from narrative data. If that data is unusable, it falls back to the world room
 * holding the boss, or to a 13x13 cell square around it. Contains and ClampInside only read the
 * polygon, so they work whether or not the arena is locked. Lock lays one stretched sprite along
 * each edge.
 */
using System;
using UnityEngine;

namespace SeltaVik
{
    // Arena walls are drawn as a red rhombus outline. Release simply hides
    // the four edges.
    public class MiniArena : MonoBehaviour
    {
        /// <summary>
        /// Corners are kept in order around the rectangle, so index and (index + 1) mod 4 form each
        /// edge.
        /// </summary>
        private readonly Vector2[] polygon = new Vector2[4];
        private readonly SpriteRenderer[] edges = new SpriteRenderer[4];
        public bool locked;

        public static MiniArena Create(Foe foe)
        {
            Game game = Game.I;
            var go = new GameObject("MiniBossArena");
            go.transform.SetParent(game.world.transform, false);
            var arena = go.AddComponent<MiniArena>();
            var rooms = J.Arr(J.Obj(Json.Load("narrative/minibosses"), foe.kind), "room");
            // Room data is x, y, width, height in cells, inset by 0.55 on each side. For example,
            // [10, 20, 8, 6] gives a rect at (10.55, 20.55) sized 6.9 by 4.9.
            Rect bounds = rooms.Count == 4
                ? new Rect(Convert.ToSingle(rooms[0]) + .55f, Convert.ToSingle(rooms[1]) + .55f,
                    Convert.ToSingle(rooms[2]) - 1.1f, Convert.ToSingle(rooms[3]) - 1.1f)
                : default;
            arena.SetBounds(bounds);
            // Data with the wrong count, or that leaves the boss outside, is replaced; with a bad
            // count the default rect set above is simply overwritten.
            if (rooms.Count != 4 || !arena.Contains(foe.Position))
            {
                Vector2Int c = Iso.Cell(foe.Position);
                RectInt? room = null;
                foreach (RectInt candidate in game.world.RoomRects)
                    if (candidate.Contains(c)) { room = candidate; break; }
                // The fallback square spans cells c-6 through c+6.
                RectInt actual = room ?? new RectInt(c.x - 6, c.y - 6, 13, 13);
                arena.SetBounds(new Rect(actual.x + .55f, actual.y + .55f,
                    actual.width - 1.1f, actual.height - 1.1f));
            }
            for (int index = 0; index < 4; index++)
            {
                arena.edges[index] = Art.Renderer(go.transform, "Edge", Art.Square, Art.AdditiveMat,
                    -30950);
                arena.edges[index].enabled = false;
            }
            return arena;
        }

        private void SetBounds(Rect bounds)
        {
            polygon[0] = Iso.World(bounds.position);
            polygon[1] = Iso.World(bounds.position + new Vector2(bounds.width, 0));
            polygon[2] = Iso.World(bounds.max);
            polygon[3] = Iso.World(bounds.position + new Vector2(0, bounds.height));
        }

        public bool Contains(Vector2 point)
        {
            bool inside = false;
            for (int index = 0, previous = 3; index < 4; previous = index++)
            {
                // Even-odd ray cast: each edge that straddles the point's y and crosses to its
                // right flips inside. The straddle test guarantees the two y values differ, so the
                // division never divides by zero.
                if ((polygon[index].y > point.y) != (polygon[previous].y > point.y) &&
                    point.x < (polygon[previous].x - polygon[index].x) *
                              (point.y - polygon[index].y) /
                              (polygon[previous].y - polygon[index].y) + polygon[index].x)
                    inside = !inside;
            }
            return inside;
        }

        public Vector2 ClampInside(Vector2 point)
        {
            if (Contains(point)) return point;
            Vector2 center = (polygon[0] + polygon[1] + polygon[2] + polygon[3]) * .25f;
            Vector2 best = point;
            float distance = float.MaxValue;
            for (int index = 0; index < 4; index++)
            {
                Vector2 a = polygon[index], b = polygon[(index + 1) % 4];
                Vector2 ab = b - a;
                // t is the projection onto the edge clamped to 0..1, giving the closest point on
                // the segment rather than on the infinite line.
                float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude);
                Vector2 candidate = a + ab * t;
                float candidateDistance = Vector2.Distance(point, candidate);
                if (candidateDistance < distance)
                {
                    distance = candidateDistance;
                    best = candidate;
                }
            }
            // The nearest edge point is pushed 6 units toward the centre, so the result lands
            // inside rather than on the wall.
            return best + (center - best).normalized * 6f;
        }

        public void Lock()
        {
            if (locked) return;
            locked = true;
            for (int index = 0; index < 4; index++)
            {
                Vector2 a = polygon[index], b = polygon[(index + 1) % 4];
                SpriteRenderer edge = edges[index];
                edge.enabled = true;
                edge.transform.position = (a + b) * .5f;
                // Each edge sprite sits at its segment's midpoint, rotated to the segment's angle
                // and stretched to its length at 3 units thick.
                edge.transform.localRotation = Quaternion.Euler(0, 0, V.Angle(b - a) * Mathf.Rad2Deg);
                Art.Fit(edge, new Vector2((b - a).magnitude, 3f));
                edge.color = new Color(.8f, .16f, .25f, .55f);
            }
        }

        public void Release()
        {
            locked = false;
            foreach (SpriteRenderer edge in edges)
                if (edge != null) edge.enabled = false;
        }
    }
}
