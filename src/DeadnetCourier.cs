/*
 * Builds an escort courier that walks a precomputed route and reports how far along it is. Create
 * turns each pair of waypoints into a walkable path from game.world, sums the route's length, and
 * then places the courier with its glow and light. Each Advance call moves the courier only when
 * the hero is alive and within 260 units and no live enemy is within 240 units. Any distance left
 * after reaching a waypoint carries on toward the next one, and afterwards the glow is recoloured.
 * Arrived and Progress read the leg index and the distance walked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The escort objective's data courier. It walks the ground route through its path's rooms, but
    /// only while the hero stays close, and halts while live enemies are near it.
    /// </summary>
    public class DeadnetCourier : MonoBehaviour
    {
        /// <summary>
        /// Speed is in units per second, so a dt of 0.5 gives a step of 70 units.
        /// </summary>
        const float Speed = 140f, EscortRange = 260f, ThreatRange = 240f;
        private Game game;
        private readonly List<Vector2> route = new List<Vector2>();
        /// <summary>
        /// leg is the index of the last waypoint reached, and travelled against length gives
        /// Progress.
        /// </summary>
        private float length, travelled; private int leg;
        private SpriteRenderer core, lamp;
        public Vector2 Position { get { return transform.position; } }
        /// <summary>
        /// An empty route, or one with a single point, counts as arrived at once.
        /// </summary>
        public bool Arrived { get { return route.Count == 0 || leg >= route.Count - 1; } }
        /// <summary>Distance walked over the route's length; 1 once arrived.</summary>
        public float Progress { get { return Arrived ? 1f : length > 0f ? Mathf.Clamp01(travelled / length) : 0f; } }

        public static DeadnetCourier Create(Game game, Transform parent, List<Vector2> path)
        {
            var go = new GameObject("DeadnetCourier"); go.transform.SetParent(parent, false);
            var self = go.AddComponent<DeadnetCourier>(); self.game = game;
            // Each leg follows the walkable way between two waypoints; a leg with no way is walked
            // straight.
            for (int i = 0; i < path.Count; i++)
            {
                if (i == 0) { self.route.Add(path[0]); continue; }
                var leg = game.world.FindPath(path[i - 1], path[i], false);
                if (leg.Count == 0) leg.Add(path[i]);
                // length sums each segment from the last route point, so it matches the distance
                // Advance covers.
                foreach (var point in leg) { self.length += Vector2.Distance(self.route[self.route.Count - 1], point); self.route.Add(point); }
            }
            go.transform.position = path.Count > 0 ? path[0] : Vector2.zero;
            self.core = Art.Renderer(go.transform, "Core", Art.Glow, Art.AdditiveMat, Depth.Of(self.Position.y));
            self.core.transform.localPosition = new Vector3(0f, 46f, 0f);
            Art.Fit(self.core, new Vector2(54f, 54f));
            self.lamp = Lights.Attach(go.transform, V.Hex("70ead0"), 200f, .7f, new Vector2(0f, 20f));
            return self;
        }

        public void Advance(float dt)
        {
            var hero = game.hero;
            bool escorted = hero != null && !hero.dead && Vector2.Distance(hero.Position, Position) <= EscortRange;
            bool threatened = false;
            // The scan stops at the first live enemy in range.
            foreach (var e in game.Enemies()) if (!e.dead && Vector2.Distance(e.Position, Position) < ThreatRange) { threatened = true; break; }
            bool moving = escorted && !threatened && !Arrived;
            if (moving)
            {
                float step = Speed * dt; Vector2 at = Position;
                // With a step of 70 and a 30-unit gap, the courier reaches that waypoint, leg goes
                // up by one, and the remaining 40 units go toward the next waypoint.
                while (step > 0f && !Arrived)
                {
                    // leg+1 stays in range because the loop stops once Arrived is true.
                    Vector2 next = route[leg + 1]; float gap = Vector2.Distance(at, next);
                    if (gap > step) { at = Vector2.MoveTowards(at, next, step); travelled += step; step = 0f; }
                    else { at = next; travelled += gap; step -= gap; leg++; }
                }
                transform.position = at;
            }
            // Steady teal while walking, amber while halted.
            var c = moving || Arrived ? V.Hex("70ead0") : V.Hex("f0b45a");
            // The sorting order is worked out again from y on every call, since the courier may
            // have moved.
            core.color = V.A(c, .85f); core.sortingOrder = Depth.Of(Position.y);
            Lights.Set(lamp, c, 200f, .7f);
        }
    }
}
