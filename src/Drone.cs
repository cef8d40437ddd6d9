/*
 * Spawns a homing drone that drifts toward a goal, locks onto the enemy nearest that goal, and
 * blasts an area on contact or when its fuse runs out. Create builds the object with its glow,
 * bobbing art and light. The drone has no Update, so the caller must drive Tick every frame.
 * Explode deals zone damage and refunds the owner's resource when the blast reaches an enemy, then
 * either rearms the fuse for another blast or destroys the drone.
 */
using UnityEngine;

namespace SeltaVik
{
    public class Drone : MonoBehaviour
    {
        private Game game;
        private Hero owner;
        private Vector2 position, goal;
        private float damage, age;
        public float fuse = 2f, blastRadius = 145f;
        private bool detonated, done;
        private SpriteRenderer art, glow, lamp;
        /// <summary>
        /// Number of blasts; each Explode spends one, and while any remain the drone survives with
        /// a fresh 0.45 s fuse.
        /// </summary>
        public int repeats = 1;

        public static Drone Create(Game g, Hero hero, Vector2 from, Vector2 target, float damage)
        {
            var go = new GameObject("Drone");
            go.transform.SetParent(hero.transform.parent, false);
            Drone p = go.AddComponent<Drone>();
            p.game = g; p.owner = hero; p.position = from; p.goal = target; p.damage = damage;
            go.transform.position = from;
            p.glow = Art.Renderer(go.transform, "Glow", Art.Glow, Art.AdditiveMat, 26000);
            p.glow.transform.localPosition = new Vector3(0, 70);
            p.glow.color = new Color(.75f, .5f, 1, .45f); Art.Fit(p.glow, new Vector2(80, 80));
            p.art = Art.Renderer(go.transform, "Art", Art.Cell("characters/lyra/tech_icons", 2, 4, 2), Art.SpriteMat, 26001);
            p.art.transform.localPosition = new Vector3(0, 70);
            if (p.art.sprite != null) Art.Fit(p.art, new Vector2(54, 54));
            p.lamp = Lights.Attach(go.transform, new Color(.75f, .5f, 1f), 140, .5f, new Vector2(0, 70));
            return p;
        }

        public void Tick(float dt)
        {
            if (done || game == null) return;
            age += dt;
            fuse -= dt;
            // Nearest enemy to the goal chases.
            Foe target = null;
            float best = 220f;
            foreach (Foe f in game.Enemies())
            {
                // Enemies are scored by distance to the goal until the drone is within 20 units of
                // it (squared 400), then by distance to the drone itself; only those under 220
                // units can become the target.
                float s = Vector2.Distance(f.Position, (position - goal).sqrMagnitude < 400 ? position : goal);
                if (s < best) { best = s; target = f; }
            }
            Vector2 to = target != null ? target.Position : goal;
            // Each tick moves at most 270 units per second toward the target, or toward the goal
            // when there is none, through the world's Move with radius 8.
            position = game.world.Move(position,
                Vector2.ClampMagnitude(to - position, 270f * dt), 8f);
            transform.position = position;
            art.transform.localPosition = new Vector3(0, 70 + Mathf.Sin(age * 12) * 4);
            art.sortingOrder = Depth.Of(position.y) + 1;
            glow.color = new Color(.75f, .5f, 1, .35f + .2f * Mathf.Sin(age * 18));
            // && binds tighter than ||, so a spent fuse triggers Explode even after detonation.
            // The proximity test runs only before the first blast, so later repeats are timed
            // purely by the fuse.
            if (!detonated && target != null && Vector2.Distance(position, target.Position) < 34 + target.HitRadius || fuse <= 0)
                Explode();
        }

        public void Explode()
        {
            if (done) return;
            bool landed = false;
            foreach (Foe f in game.Enemies())
                if (Vector2.Distance(f.Position, position) < blastRadius) { landed = true; break; }
            game.Zone(position, blastRadius, damage, 0, .2f, false, "nova", "magic");
            game.Burst(position + new Vector2(0, 40), blastRadius * .85f, new Color(.75f, .5f, 1), .5f, 3);
            game.sound.Play("impact");
            if (landed && owner != null && !owner.dead)
                owner.resource = Mathf.Min(100f, owner.resource + 6f);
            detonated = true;
            if (--repeats > 0) { fuse = .45f; return; }
            done = true;
            Destroy(gameObject);
        }
    }
}
