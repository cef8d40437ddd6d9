/*
 * Spawns, runs and resolves timed area fields owned by a hero. Create applies a per-mode cap by
 * ending older fields, then builds the visuals and registers the field in the hero's list. Each
 * frame the owner's code is expected to call Tick, which applies continuous pulls and lures, deals
 * pulsed effects every 0.55 s, redraws, and returns false once the field has ended. End runs the
 * mode's final effect only when resolving and unregisters the field. The static Chain, Arc, Chill
 * and Shatter helpers take a hero or game directly rather than a field instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Timed spell fields placed by a hero. Each field applies its mode's effect
    /// to enemies in range and line of sight, and may resolve with a final effect.
    public class SkillField : MonoBehaviour
    {
        public string mode = "gravity"; // gravity, collapse, orbit, ward, winter, storm, pulse, decoy

        Game game;
        Hero owner;
        float damage;
        float radius;
        /// <summary>
        /// life counts down to expiry, age counts up from spawn for fades and animation, and tick
        /// counts down to the next pulse; tick starts at zero, so the first Tick pulses at once.
        /// </summary>
        float life, age, tick;
        SpriteRenderer glow, ring, decoy;
        readonly List<SpriteRenderer> motes = new List<SpriteRenderer>();

        /// Decoy and orbit fields are limited to one per hero, other modes to
        /// three; the oldest fields of the same mode end to make room.
        public static SkillField Create(Game g, Hero hero, Vector2 at, string mode, float damage, float radius, float life = 3f)
        {
            // The loop ends the first Count - cap + 1 matches, which are the oldest if hero.fields
            // only appends: with cap 3 and three existing, index 0 ends, leaving two plus the new
            // one.
            int configuredCap = mode == "decoy" || mode == "orbit" ? 1 : 3;
            // FindAll returns a separate list, so End removing entries from hero.fields cannot
            // disturb this loop.
            var existing = hero.fields.FindAll(field => field != null && field.mode == mode);
            for (int i = 0; i <= existing.Count - configuredCap; i++) existing[i].End(false);
            var obj = new GameObject("Field_" + mode);
            obj.transform.SetParent(hero.transform.parent, false);
            obj.transform.position = at;
            var field = obj.AddComponent<SkillField>();
            field.game = g;
            field.owner = hero;
            field.mode = mode;
            field.damage = damage;
            field.radius = radius;
            field.life = life;
            field.Build();
            hero.fields.Add(field);
            return field;
        }

        bool Ice => mode == "winter" || mode == "ward";
        /// <summary>
        /// The paladin gold overrides every mode's colour.
        /// </summary>
        Color Tint => owner.kind == "paladin" ? V.Hex("f1c26d") : Ice ? V.Hex("8ddaff") : mode == "storm" ? V.Hex("8adfff") : mode == "decoy" ? V.Hex("ff7a35") : V.Hex("b48cff");

        void Build()
        {
            // The glow and ring use fixed sorting orders and sit below the motes at 26000.
            glow = Art.Renderer(transform, "Glow", Art.Glow, Art.AdditiveMat, -30850);
            ring = Art.Renderer(transform, "Ring", Art.Tile(Ice ? 5 : 6), Art.AdditiveMat, -30849);
            int moteCount = mode == "orbit" ? 3 : 10;
            for (int i = 0; i < moteCount; i++)
                motes.Add(Art.Renderer(transform, "Mote", Art.Tile(mode == "orbit" ? 1 : 3), Art.AdditiveMat, 26000));
            if (mode == "decoy")
            {
                var clip = SpriteLibrary.Get(owner.kind).Get("idle", "S");
                decoy = Art.Renderer(transform, "Decoy", clip != null ? clip.frames[0] : null, Art.AdditiveMat, 0);
                decoy.transform.localScale = Vector3.one * SpriteLibrary.Get(owner.kind).scale;
                decoy.color = new Color(1f, 0.45f, 0.12f, 0.6f);
            }
            Lights.Attach(transform, Tint, radius * 1.6f, 0.35f);
            Draw();
        }

        public bool Tick(float dt)
        {
            // Catches a field that End has already destroyed while a caller still holds it.
            if (this == null) return false;
            if (owner == null || owner.dead) { End(false); return false; }
            age += dt;
            life -= dt;
            tick -= dt;
            // Orbit, ward and pulse fields follow the owner each frame.
            if (mode == "orbit" || mode == "ward" || mode == "pulse") transform.position = owner.Position;
            var center = (Vector2)transform.position;
            bool pulseReady = tick <= 0f;
            // Iterates over a copy because TakeDamage can remove enemies from the live collection.
            foreach (var foe in new List<Foe>(game.Enemies()))
            {
                // Terrain blocks field effects.
                if (Vector2.Distance(foe.Position, center) > radius || !game.world.ClearSight(center, foe.Position)) continue;
                // The pull is reset every frame the foe stays inside; a boss gets 45 instead of
                // 160.
                if (mode == "gravity" || mode == "collapse") foe.knock = (center - foe.Position).normalized * (foe.boss ? 45 : 160);
                // The 0.2 s lure is refreshed each frame, so it lapses shortly after the foe
                // leaves range or sight.
                if (mode == "decoy" && !foe.boss) { foe.lurePos = center; foe.lureTime = 0.2f; }
                if (!pulseReady) continue;
                // Per pulse, winter and ward chill for 2 s, while gravity, orbit and pulse deal
                // direct damage; decoy, collapse and storm deal none here.
                if (mode == "winter" || mode == "ward") Chill(foe, 2);
                else if (mode != "decoy" && mode != "collapse" && mode != "storm") foe.TakeDamage(damage, center, false, owner.kind == "paladin" ? "holy" : "magic");
            }
            // Storm fields chain lightning on each pulse.
            if (pulseReady)
            {
                // Storm fields deal no per-foe damage; each pulse starts a three-jump chain from
                // the field centre instead.
                if (mode == "storm") Chain(owner, center, damage, 3);
                tick = 0.55f;
            }
            // Expiry resolves with the final effect, unlike an owner death or a cap eviction,
            // which pass false.
            if (life <= 0f) { End(true); return false; }
            Draw();
            return true;
        }

        /// Expire (with final effect) and notify the hero.
        public void End(bool resolve)
        {
            if (this == null) return; // Unity null: Tick ended, and Destroy has not completed yet.
            if (resolve && owner != null)
            {
                var center = (Vector2)transform.position;
                // The event_horizon bonus is checked separately from the chain below, so gravity
                // gets only this nova, scaled by perk level: level 2 deals 4x damage.
                if (mode == "gravity" && owner.perks.TryGetValue("event_horizon", out int lv))
                    game.Zone(center, radius, damage * 2 * lv, 0, 0.25f, false, "nova");
                if (mode == "winter") Shatter(owner, center, radius, damage);
                else if (mode == "collapse" || mode == "decoy")
                    game.Zone(center, radius, damage, 0, 0.2f, false, "nova");
                else if (mode == "orbit")
                {
                    // Fires a short volley along the owner's facing.
                    for (int i = 0; i < 3; i++)
                    {
                        // Three shots are spread at offsets -0.13, 0 and +0.13 around the facing
                        // direction.
                        var dir = V.Rotated(owner.facing.normalized, (i - 1) * 0.13f);
                        game.Shoot(game.world.Sweep(owner.Position, owner.Position + dir * 25f), dir, damage, false, 0, false, owner.kind);
                    }
                }
            }
            // The field is unregistered before destruction so the hero's list and the Create cap
            // never count it.
            owner?.fields.Remove(this);
            Destroy(gameObject);
        }

        void Draw()
        {
            // Alpha fades in over spawn and out over the last third of a second: at age 0 the
            // second factor is 0.2 and it reaches 1 at age 0.16, while life 0.1 gives 0.3.
            float a = Mathf.Min(1f, life * 3) * Mathf.Min(1f, age * 5f + 0.2f);
            Color tint = Tint;
            glow.color = V.A(tint, 0.18f * a);
            // The height is half the width, so the circle is drawn as a flattened ellipse.
            Art.Fit(glow, new Vector2(radius * 2, radius));
            ring.color = V.A(tint, 0.45f * a);
            Art.Fit(ring, new Vector2(radius * 2, radius));
            ring.transform.localRotation = Quaternion.Euler(0, 0, age * 12f);
            for (int i = 0; i < motes.Count; i++)
            {
                var m = motes[i];
                if (mode == "orbit")
                {
                    // Orbit motes are spaced a third of a turn apart and circle at 2.2 rad/s on an
                    // ellipse squashed to half height, raised 65 units.
                    float ang = age * 2.2f + i * Mathf.PI * 2f / 3f;
                    var p = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.5f) * (radius * 0.65f);
                    m.transform.localPosition = p + new Vector2(0f, 65f);
                    // Adding 90 degrees to the orbit angle turns each mote tangent to its path.
                    m.transform.localRotation = Quaternion.Euler(0, 0, ang * Mathf.Rad2Deg + 90f);
                    Art.Fit(m, new Vector2(62, 28));
                    m.color = V.A(Color.white, a);
                }
                else // rising cinders
                {
                    // Each cinder loops with period 1 / 0.35 ≈ 2.86 s, staggered by 0.113 of a
                    // cycle per mote.
                    float t = Mathf.Repeat(age * 0.35f + i * 0.113f, 1f);
                    // The spiral pulls inward as it rises, from the full radius at t = 0 to 0.3 of
                    // the radius at t = 1.
                    var p = V.FromAngle(i * 2.399f + age * 0.1f) * (radius * (1f - t * 0.7f));
                    m.transform.localPosition = new Vector2(p.x, p.y * 0.5f + t * 60f);
                    Art.Fit(m, new Vector2(8, 20));
                    // sin(t·π) fades each cinder in and out over its loop.
                    m.color = V.A(tint, Mathf.Sin(t * Mathf.PI) * a);
                }
                m.sortingOrder = 26000;
            }
            // Decoy: the hero's shadow flickering at the spot.
            if (decoy != null)
            {
                // Decoy alpha flickers between 0.30 and 0.60.
                decoy.color = new Color(1f, 0.45f, 0.12f, 0.45f + 0.15f * Mathf.Sin(age * 6f));
                // The decoy sorts by its ground y like other actors, unlike the fixed-order glow
                // and motes.
                decoy.sortingOrder = Depth.Of(transform.position.y);
            }
        }

        // ---------------- shared element primitives ----------------

        /// Strikes the nearest visible enemy in range, then jumps onward with
        /// falling damage, never hitting the same enemy twice.
        public static void Chain(Hero hero, Vector2 origin, float power, int jumps)
        {
            Game game = hero.game;
            bool paladin = hero.kind == "paladin";
            var struck = new List<Foe>();
            Vector2 from = origin;
            for (int jump = 0; jump < jumps; jump++)
            {
                // Starting best at 330 caps each jump's reach at 330 units from the previous hit.
                Foe target = null; float best = 330f;
                foreach (var t in game.Enemies())
                {
                    float d = Vector2.Distance(from, t.Position);
                    // Because best shrinks to each accepted distance, the nearest candidate wins,
                    // and a later foe at an equal distance replaces an earlier one.
                    if (struck.Contains(t) || d > best || !game.world.ClearSight(from, t.Position)) continue;
                    best = d; target = t;
                }
                // The chain stops early once no unstruck foe is in range and sight.
                if (target == null) break;
                struck.Add(target);
                if (paladin)
                    game.Burst(target.Position + new Vector2(0, 70), 46, V.Hex("f1c26d"), 0.36f, 7);
                else
                    Arc(game, from, target.Position);
                // Damage falls by 0.8 per jump: full, then 0.8, then 0.64 of power for three
                // jumps.
                target.TakeDamage(power * Mathf.Pow(0.8f, jump), from, false, paladin ? "holy" : "lightning");
                from = target.Position;
            }
        }

        public static void Arc(Game game, Vector2 from, Vector2 to)
        {
            for (int s = 0; s < 5; s++)
            {
                // The five sparks sit at 0.1, 0.3, 0.5, 0.7 and 0.9 of the way along, lifted 48
                // units and jittered up to 6.
                Vector2 p = Vector2.Lerp(from, to, (s + 0.5f) / 5f) + new Vector2(0f, 48f) + Random.insideUnitCircle * 6f;
                game.Burst(p, 26, V.Hex("8adfff"), 0.2f, 3, V.Angle(to - from));
            }
        }

        /// <summary>Chills the target; a boss instead fills a frost meter that stuns it
        /// when full and then grants a short immunity.</summary>
        public static void Chill(Foe target, float seconds)
        {
            // Max keeps a longer existing chill rather than shortening it.
            target.chill = Mathf.Max(target.chill, seconds);
            if (target.boss && target.frostGuard <= 0f)
            {
                // Six calls reach 0.96, so the seventh call fills the meter; from a winter field
                // pulsing every 0.55 s, that is the seventh pulse.
                target.frostMeter += 0.16f;
                if (target.frostMeter >= 1f)
                {
                    target.frostMeter = 0f;
                    // frostGuard blocks further meter gain here while it stays above zero.
                    target.frostGuard = 6f;
                    target.frostStun = 1.1f;
                }
            }
        }

        public static void Shatter(Hero hero, Vector2 at, float radius, float damage)
        {
            Game game = hero.game;
            bool keystone = hero.tree != null && hero.tree.keystone == 2;
            bool deep = hero.tree != null && hero.tree.Mastery(2);
            // Iterate over a snapshot so a death callback cannot break the loop.
            foreach (var target in new List<Foe>(game.Enemies()))
            {
                if (Vector2.Distance(target.Position, at) > radius || !game.world.ClearSight(at, target.Position)) continue;
                // Chilled foes take 2x damage, or 2.6x with keystone 2; unchilled foes take 1x, or
                // 0.7x with the keystone.
                float bonus = target.chill > 0f ? (keystone ? 2.6f : 2f) : (keystone ? 0.7f : 1f);
                target.TakeDamage(damage * bonus, at, false, "ice");
                // Shattering consumes chill, leaving 0.75 s only when mastery 2 is held.
                target.chill = deep ? 0.75f : 0f;
            }
            game.Burst(at + new Vector2(0, 30), radius, V.Hex("8ddaff"), 0.65f, 3);
        }
    }
}
