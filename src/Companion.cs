/*
 * A companion dog that trails the hero and bites foes near him. Create builds one instance,
 * slicing a sprite sheet through a frame manifest into eight-direction clips keyed as
 * action_direction, and the owner must then call Tick every frame. Tick re-picks a target every
 * quarter second and runs each bite as a short wind-up followed by a delayed hit check. It then
 * moves toward the target or toward a spot beside the hero, and picks the clip and frame from the
 * resulting action and facing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>Bitsy: the hero's hound, following at his side and biting nearby foes.</summary>
    public class Companion : MonoBehaviour
    {
        /// <summary>
        /// Clip keys end with one of these names, so an index into this array selects the direction
        /// suffix.
        /// </summary>
        static readonly string[] Dirs = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
        readonly Dictionary<string, Sprite[]> clips = new Dictionary<string, Sprite[]>();
        Hero hero; Game game; SpriteRenderer art, shadow;
        Foe target, biteTarget;
        Vector2 facing = Vector2.down;
        float think, cooldown, windup, biteTime;
        float clock, stride;
        bool moving;
        string lastAction = "";
        int direction = 2;

        /// <summary>
        /// Maps a manifest row and direction to a pose list and entry for the painted sheet, whose
        /// layout is not row by direction; for example row 0 with dir 1 gives (0, 7). Rows 1 and 2
        /// facing dir 0 reuse (0, 0), and the other rows take dirs 3 and 5 from pose list 1.
        /// </summary>
        static Vector2Int Pose(int row, int dir)
        {
            if (row == 0) return new Vector2Int(0, new[] { 0, 7, 2, 3, 4, 3, 6, 1 }[dir]);
            if (row == 1 || row == 2) return dir == 0 ? new Vector2Int(0, 0) : new Vector2Int(row, new[] { 0, 7, 6, 5, 4, 3, 1, 0 }[dir]);
            if (dir == 3 || dir == 5) return new Vector2Int(1, dir == 3 ? 5 : 3);                           // diagonals
            return new Vector2Int(3, new[] { 0, 6, 5, 5, 4, 3, 2, 1 }[dir]);                               // row 3
        }

        public static Companion Create(Game g, Hero owner, Transform parent)
        {
            var go = new GameObject("Bitsy");
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<Companion>(); c.game = g; c.hero = owner;
            // Spawns offset from the owner and snapped to walkable ground; Teleport and the far
            // catch-up in Tick use the same offset.
            c.transform.position = g.world.NearestWalkable(owner.Position + new Vector2(42, -22));
            var cast = Resources.Load<Texture2D>("companions/cast/bitsy");
            // The cast sheet is preferred. asCast also decides which manifest is read and whether
            // Pose remaps indices.
            bool asCast = cast != null; if (cast == null) cast = Resources.Load<Texture2D>("companions/painted/bitsy");
            var manifest = Json.Load(asCast ? "companions/cast/frames" : "companions/painted/frames");
            var bitsy = J.Obj(J.Obj(manifest, "dogs"), "bitsy");
            var poses = J.Arr(bitsy, "poses");
            Vector2 anchor = J.V2(J.Get(manifest, "anchor"));
            // Each clip lists manifest rows per frame, so walk has four frames, bite six, and only
            // bite uses row 3.
            var rows = new Dictionary<string, int[]> { { "idle", new[] { 0 } }, { "walk", new[] { 1, 0, 1, 2 } }, { "run", new[] { 1, 2, 1, 2 } }, { "bite", new[] { 1, 2, 3, 3, 1, 0 } } };
            foreach (var row in rows) for (int d = 0; d < 8; d++)
            {
                var arr = new Sprite[row.Value.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    var q = asCast ? new Vector2Int(row.Value[i], d) : Pose(row.Value[i], d);
                    var f = J.Obj(J.Arr(poses[q.x])[q.y]);
                    arr[i] = SpriteLibrary.Frame(cast, J.R(J.Get(f, "region")), J.R(J.Get(f, "margin")), anchor);
                }
                c.clips[row.Key + "_" + Dirs[d]] = arr;
            }
            c.shadow = Art.Renderer(go.transform, "Shadow", Art.Glow, Art.SpriteMat, -30990);
            c.shadow.color = new Color(0, 0, 0, 0.7f); Art.Fit(c.shadow, new Vector2(56, 22));
            c.art = Art.Renderer(go.transform, "Art", c.clips["idle_S"][0], Art.CharacterMat, 0);
            c.art.transform.localScale = Vector3.one * J.F(bitsy, "scale", 0.44f);
            return c;
        }

        /// <summary>
        /// Clearing target stops the dog from chasing a foe left behind at the old place.
        /// </summary>
        public void Teleport(Vector2 near) { transform.position = game.world.NearestWalkable(near + new Vector2(42, -22)); target = null; }

        /// <summary>
        /// Range and sight are measured from the hero, not the dog, so a foe is kept only while it
        /// is alive, within 300 units of him and in his clear view.
        /// </summary>
        bool Available(Foe foe) => foe != null && !foe.dead && Vector2.Distance(foe.Position, hero.Position) < 300 && game.world.ClearSight(hero.Position, foe.Position);

        public void Tick(float dt)
        {
            Vector2 p = transform.position, origin = p;
            art.enabled = shadow.enabled = !hero.dead;
            // Returning here freezes every timer while the hero is dead.
            if (hero.dead) return;
            cooldown = Mathf.Max(0f, cooldown - dt); biteTime = Mathf.Max(0f, biteTime - dt);
            think -= dt;
            if (think <= 0)
            {
                think = 0.25f;
                if (!Available(target)) target = null;
                // A new target is sought only when none is held. It picks the closest foe within
                // 260 of the hero, which is tighter than the 300 that Available keeps, so a target
                // may drift out to 300 before being dropped.
                if (target == null) { float nearest = 260f; foreach (var f in game.Enemies()) { float d = Vector2.Distance(f.Position, hero.Position); if (d < nearest && Available(f)) { target = f; nearest = d; } } }
            }
            // The bite lands when the wind-up expires, but only if the foe is still available and
            // within 62 of the dog at that moment; otherwise the bite is lost.
            if (windup > 0) { windup -= dt; if (windup <= 0 && Available(biteTarget) && Vector2.Distance(biteTarget.Position, p) < 62f) { biteTarget.TakeDamage(hero.Power() * 0.22f, p, false, "physical"); game.Burst(biteTarget.Position + new Vector2(0, 22), 35, V.Hex("a6d4ff"), 0.16f, 3, V.Angle(facing)); biteTarget = null; } }
            if (!Available(target)) target = null;
            // Without a target the dog heads 58 units behind the hero along his facing and 36 to
            // the side.
            Vector2 spot = target != null ? target.Position : game.world.NearestWalkable(hero.Position - hero.facing * 58 + V.Orthogonal(hero.facing) * 36);
            float distance = Vector2.Distance(p, spot), contact = target != null ? 42f : 16f;
            // A bite starts within 52 units once the cooldown is zero: damage comes 0.22 s in, the
            // pose lasts 0.5 s, and the next bite waits 1.25 s.
            if (target != null && distance < 52 && cooldown <= 0)
            {
                facing = (target.Position - p).normalized; windup = 0.22f; biteTime = 0.5f; cooldown = 1.25f; biteTarget = target; clock = 0;
            }
            moving = false;
            if (distance > contact && biteTime <= 0)
            {
                // The dog runs at 1.45 times the hero's speed beyond 220 units and 1.1 times
                // otherwise. The step is capped so it never passes the contact distance; with
                // speed 200 and dt 0.5, travel allows 110, but at distance 100 with contact 16 it
                // moves only 84.
                float travel = hero.stats.speed * (distance > 220 ? 1.45f : 1.1f);
                var move = (spot - p).normalized * Mathf.Min(distance - contact, travel * dt);
                p = distance > 900 ? game.world.NearestWalkable(hero.Position + new Vector2(42, -22)) : game.world.Move(p, move, 10);
                facing = move.sqrMagnitude > 0.001f ? move.normalized : facing; moving = true;
            }
            transform.position = p;
            direction = V.StableDir(direction, facing);
            // Rotates the index by two, so direction 2 reads Dirs[0], S.
            int d2 = new[] { 6, 7, 0, 1, 2, 3, 4, 5 }[direction];
            string action = biteTime > 0 ? "bite" : moving ? (distance > 220 ? "run" : "walk") : "idle";
            var frames = clips[action + "_" + Dirs[d2]];
            float moved = Vector2.Distance(origin, p);
            // Stride wraps once every 85 units moved; 42.5 units adds 0.5. Jumps of 400 or more,
            // such as the far catch-up, are left out.
            if (moved < 400) stride = Mathf.Repeat(stride + moved / 85f, 1f);
            // When the world blocked the step, moving is cleared so the idle bob applies.
            moving = moving && moved > 0.1f;
            if (action != lastAction) { clock = 0; lastAction = action; }
            clock += dt;
            // Bite plays once at 12 frames a second and holds its last frame, so 0.3 s into six
            // frames gives frame 3. Moving frames follow stride, and idle cycles at 3 frames a
            // second.
            int index = action == "bite" ? Mathf.Min(frames.Length - 1, (int)(clock * 12f)) : (moving ? (int)(stride * frames.Length) : (int)(clock * 3f)) % frames.Length;
            art.sprite = frames[index];
            float bob = moving ? 0f : Mathf.Sin(clock * 2.2f) * 0.6f;
            // Snap rises from 0 to 1 and back over the 0.5 s bite, lunging the art up to 5 units
            // along facing.
            float snap = biteTime > 0 ? Mathf.Sin((1f - biteTime / 0.5f) * Mathf.PI) : 0f;
            art.transform.localPosition = new Vector3(facing.x * snap * 5f, bob + facing.y * snap * 5f);
            art.transform.localRotation = Quaternion.identity;
            art.sortingOrder = Depth.Of(p.y);
        }
    }
}
