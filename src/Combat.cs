/*
 * Spawns and animates short-lived combat effects: damage zones that pulse damage on targets in
 * range, burst and charge-up effects, and fading sprite copies. Each type's static Create attaches
 * the component to a new GameObject, fills its fields, builds its renderers and draws once. After
 * that, Tick(dt) advances its timers and redraws it. Once its time runs out, Tick destroys the
 * object and returns false. DamageZone damages either the hero or the enemies depending on
 * hostile, and Spark keeps a static list of live bursts so callers can ask whether any of them
 * covers the hero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// An area that waits out delay, then pulses damage every 0.4 s until duration runs out. A trap
    /// instead waits until a target comes into range.
    /// </summary>
    public class DamageZone : MonoBehaviour
    {
        public float radius = 100f;
        public bool hostile;
        /// <summary>
        /// delay and duration are countdowns that Tick changes in place. damage can also shrink
        /// after each pulse or be scaled by Detonate.
        /// </summary>
        public float damage = 20f, delay = 0.5f, duration = 1f;
        /// <summary>
        /// Keeps the starting delay so that Draw can turn the remaining delay into a 0..1 progress
        /// value.
        /// </summary>
        public float initialDelay = 0.5f;
        public string style = "rift";
        public string element = "fire";
        Game game;
        /// <summary>
        /// Element must be set before Build runs, because Build reads Storm and Arcane to choose
        /// tiles and BaseColor to colour the lamp.
        /// </summary>
        public static DamageZone Create(Game g, Transform parent, Vector2 pos, float radius, float damage, float delay, float duration, bool hostile, string style, string element = null)
        {
            var z = new GameObject("Zone_" + style); z.transform.SetParent(parent, false); z.transform.position = pos;
            var zone = z.AddComponent<DamageZone>();
            zone.game = g; zone.radius = radius; zone.damage = damage; zone.delay = delay; zone.initialDelay = delay;
            zone.duration = duration; zone.hostile = hostile; zone.style = style;
            // Friendly novas take their element from the hero's kind and otherwise keep the "fire"
            // default. An explicit element argument, applied next, overrides both.
            if (!hostile && g.hero != null && style == "nova")
                zone.element = g.hero.kind == "angela" || g.hero.kind == "lyra" ? "magic" : g.hero.kind == "paladin" ? "holy" : zone.element;
            if (element != null) zone.element = element;
            zone.Build(); return zone;
        }
        bool Storm { get { return element == "lightning" && !hostile; } }
        /// <summary>
        /// Any non-hostile nova counts as arcane, and so does a friendly lightning zone of any
        /// style.
        /// </summary>
        bool Arcane { get { return (style == "nova" || Storm) && !hostile; } }
        bool Holy { get { return element == "holy" && !hostile; } }
        Color HostileColor { get { switch (element) { case "frost": return new Color(0.45f, 0.75f, 1f); case "poison": return new Color(0.45f, 1f, 0.3f); default: return new Color(1f, 0.23f, 0.1f); } } }
        /// <summary>
        /// Hostile zones are coloured by element; friendly ones are gold if holy, violet if arcane,
        /// and orange otherwise.
        /// </summary>
        Color BaseColor { get { return hostile ? HostileColor : Holy ? new Color(1f, 0.78f, 0.38f) : Arcane ? new Color(0.6f, 0.45f, 1f) : new Color(1f, 0.5f, 0.14f); } }
        SpriteRenderer glow, ringArt, inner, meteor, meteorGlow;
        SpriteRenderer lamp;
        readonly List<SpriteRenderer> pieces = new List<SpriteRenderer>();
        void Build()
        {
            // Base sorting order for the ground layers; glow, ring, inner and nova sprite stack on
            // top of it at +0 to +3.
            int B = -30800;
            glow = Art.Renderer(transform, "Glow", Art.Glow, Art.AdditiveMat, B);
            ringArt = Art.Renderer(transform, "Ring", Art.Tile(Arcane ? 5 : 4), Art.AdditiveMat, B + 1);
            inner = Art.Renderer(transform, "Inner", Art.Tile(Arcane ? 6 : 7), Art.AdditiveMat, B + 2);
            // Each style gets a fixed pool of hidden sprites: 7 flames, 8 arrows or 1 nova. Draw
            // only enables and places them once the delay is over.
            if (style == "rift" || style == "trap" || style == "meteor")
                for (int i = 0; i < 7; i++)
                {
                    var t = Art.Renderer(transform, "Flame", Art.Tile(Storm ? 1 : 7), Art.AdditiveMat, 0);
                    t.enabled = false;
                    pieces.Add(t);
                }
            else if (style == "volley")
                for (int i = 0; i < 8; i++)
                {
                    var t = Art.Renderer(transform, "Arrow", Art.Tile(0), Art.AdditiveMat, 26000);
                    t.enabled = false;
                    pieces.Add(t);
                }
            else if (style == "nova")
            {
                var t = Art.Renderer(transform, "Nova", Art.Tile(3), Art.AdditiveMat, B + 3);
                t.enabled = false;
                pieces.Add(t);
            }
            if (style == "meteor")
            {
                meteorGlow = Art.Renderer(transform, "MeteorGlow", Art.Glow, Art.AdditiveMat, 26000);
                meteor = Art.Renderer(transform, "Meteor", Art.Tile(Storm ? 3 : 9), Art.AdditiveMat, 26001);
            }
            // Light radius is 1.7 times the zone radius; Draw keeps updating this same light.
            lamp = Lights.Attach(transform, BaseColor, radius * 1.7f, 0.4f);
            Draw();
        }
        public void Detonate(float multiplier)
        {
            // Setting triggered makes the next Tick skip both the trap wait and the
            // first-activation bursts and shake. The zone then pulses at once for half a second.
            triggered = true; delay = 0f; duration = 0.5f; damage *= multiplier;
        }
        /// <summary>
        /// Zeroing duration makes the next Tick that gets past the delay destroy the zone after
        /// running its pulse check.
        /// </summary>
        public void Expire() { duration = 0f; }
        /// <summary>
        /// Counts down to the next pulse. It starts at 0, so the first active Tick deals damage
        /// immediately.
        /// </summary>
        float tick;
        float age;        // seconds since the zone appeared; drives all motion
        float activeAge;  // seconds since its damage pulse began
        bool triggered;

        /// <summary>
        /// Returns false only after the zone has destroyed itself. Phases run in order: delay
        /// countdown, then the trap wait (traps only), then a one-time trigger, then pulsing.
        /// </summary>
        public bool Tick(float dt)
        {
            age += dt;
            // This runs before triggered is set below, so activeAge starts counting on the Tick
            // after activation.
            if (delay <= 0f && triggered) activeAge += dt;
            if (delay > 0) { delay -= dt; Draw(); return true; }
            // While it waits, a trap's duration is its lifetime: if no target enters the radius
            // with clear sight before it reaches 0, the trap vanishes unfired. On a hit, duration
            // resets to 2 s and damage begins on the next Tick.
            if (style == "trap" && !triggered)
            {
                duration -= dt;
                foreach (var t in Targets())
                    if (Vector2.Distance(t.Position, transform.position) < radius && game.world.ClearSight(transform.position, t.Position))
                    { triggered = true; duration = 2f; game.Burst(transform.position, radius, new Color(1f, 0.4f, 0.08f), 0.5f, 4); break; }
                Draw();
                if (duration <= 0) { Destroy(gameObject); return false; }
                return true;
            }
            // One-time activation effects. A trap arrives here already triggered, so it never gets
            // them.
            if (!triggered)
            {
                triggered = true;
                if (style == "nova")
                    game.Burst(transform.position, radius * 0.7f,
                        Holy ? new Color(1f, 0.8f, 0.45f) : new Color(0.55f, 0.5f, 1f),
                        0.7f, Holy ? 2 : 3);
                if (style == "meteor" || style == "slam")
                {
                    var h = game.hero;
                    if (h != null)
                    {
                        var d = Vector2.Distance(h.Position, transform.position);
                        // Shake falls off linearly with distance: a hero 325 units away gets 0.45
                        // × (1 − 325/650) = 0.225, and anything at 650 or more gets none.
                        if (d < 650f)
                        {
                            game.ImpactShake(0.45f * Mathf.Clamp01(1 - d / 650f));
                            game.Rumble(0.65f, 0.95f, 0.3f, 3);
                        }
                    }
                    game.sound.Play("boss");
                    if (Storm)
                    {
                        game.Burst(transform.position, radius * 1.15f, new Color(0.55f, 0.75f, 1f), 0.65f, 3);
                        game.Burst(transform.position, radius, new Color(0.6f, 0.5f, 1f), 0.7f, 5);
                    }
                    else
                    {
                        game.Burst(transform.position, radius * 1.15f, new Color(1f, 0.65f, 0.25f), 0.65f, style == "slam" ? 11 : 2);
                        game.Burst(transform.position, radius, new Color(1f, 0.5f, 0.12f), 0.7f, 4);
                    }
                }
            }
            duration -= dt; tick -= dt;
            if (tick <= 0f)
            {
                // Adding the interval instead of setting it keeps the cadence steady when a frame
                // overshoots.
                tick += 0.4f;
                foreach (var t in Targets())
                {
                    // Targets() reuses one shared list, so nothing in this loop may call it again.
                    if (t == null || t.dead) continue;
                    if (Vector2.Distance(t.Position, transform.position) < radius && game.world.ClearSight(transform.position, t.Position))
                    {
                        if (hostile)
                        {
                            t.TakeDamage(damage, transform.position, false, element);
                            if (element == "frost") t.chill = Mathf.Max(t.chill, 1.6f);
                        }
                        else
                        {
                            // Friendly zones take their targets from game.Enemies(), so each one
                            // is handled as a Foe.
                            var f = (Foe)t;
                            // The hero's Opening turns the base damage into the amount actually
                            // dealt.
                            var o = game.hero.Opening(f, damage);
                            f.TakeDamage(o, transform.position, false, element);
                            if (style == "meteor" || style == "slam")
                                f.impactPause = Mathf.Max(f.impactPause, 0.045f * Prefs.hitstop);
                            // Burning is extended to at least 2 s. Burn damage only rises: e.g.
                            // damage 50 gives 5, or 1 if the foe was not burning and that is
                            // larger.
                            if (element == "fire") { var was = f.burning > 0 ? f.burnDamage : 1f; f.burning = Mathf.Max(f.burning, 2f); f.burnDamage = Mathf.Max(was, damage * 0.10f); }
                            if (style == "trap") f.chill = Mathf.Max(f.chill, 1f);
                            if (style == "nova" && (element == "magic" || element == "holy") && !f.boss)
                            {
                                // Pushes the foe straight out from the zone centre at 190 units
                                // and briefly stuns it; bosses are exempt.
                                f.knock = (f.Position - (Vector2)transform.position).normalized * 190f;
                                f.frostStun = Mathf.Max(f.frostStun, 0.35f);
                            }
                            // Non-boss foes end up with stagger 0.6 and bosses with exactly 0.035,
                            // whatever value they had before.
                            if (style == "meteor")
                                f.stagger = Mathf.Min(f.boss ? 0.035f : 0.6f, Mathf.Max(f.stagger, 0.6f));
                        }
                    }
                }
                // These styles fade after their first hit: damage 100 deals 100, then 22, then
                // 4.84 on the next pulses.
                if (style == "meteor" || style == "nova" || style == "slam") damage *= 0.22f;
            }
            Draw();
            if (duration <= 0) { Destroy(gameObject); return false; }
            return true;
        }
        readonly List<Actor> targets = new List<Actor>();
        /// <summary>
        /// A hostile zone targets only the living hero; a friendly one targets every enemy. The
        /// same list is cleared and refilled on each call.
        /// </summary>
        List<Actor> Targets()
        {
            targets.Clear();
            if (hostile) { if (game.hero != null && !game.hero.dead) targets.Add(game.hero); }
            else foreach (var f in game.Enemies()) targets.Add(f);
            return targets;
        }
        void Draw()
        {
            var c = BaseColor;
            // A zone is "forming" during its delay, and a trap stays forming until it fires.
            bool forming = delay > 0 || (style == "trap" && !triggered);
            // Every piece starts hidden, and only the active branch for the zone's style turns its
            // pieces back on.
            foreach (var p in pieces) p.enabled = false;
            // While forming, light brightness ramps from 0.18 to 0.42 (0.30 at half the delay), or
            // holds at 0.2 for a trap. Once active, it is 0.5 and fades to 0 over the last third
            // of a second.
            if (lamp != null)
                Lights.Set(lamp, c, radius * 1.7f, forming
                    ? (style == "trap" ? 0.2f : 0.18f + Mathf.Clamp01(1 - delay / Mathf.Max(initialDelay, 0.01f)) * 0.24f)
                    : Mathf.Min(1f, duration * 3f) * 0.5f);
            if (forming)
            {
                // f is the delay progress (0 to 1) and drives how opaque the glow, ring and inner
                // disc are and how large the inner disc grows.
                float f = Mathf.Clamp01(1 - delay / Mathf.Max(initialDelay, 0.01f));
                // A trap has no delay to show progress, so it pulses between 0.3 and 0.7 instead.
                if (style == "trap") f = 0.5f + Mathf.Sin(age * 4f) * 0.2f;
                glow.color = c.A(0.12f + f * 0.12f);
                Art.Fit(glow, Vector2.one * radius * 2f);
                ringArt.color = c.Lighten(0.65f).A(0.32f + f * 0.32f);
                Art.Fit(ringArt, Vector2.one * radius * 2f);
                ringArt.transform.localRotation = Quaternion.Euler(0, 0, -age * 0.12f * Mathf.Rad2Deg);
                inner.enabled = true;
                inner.color = c.A(0.18f + f * 0.16f);
                Art.Fit(inner, Vector2.one * radius * (0.3f + f * 0.8f));
                inner.transform.localRotation = Quaternion.Euler(0, 0, age * 0.4f * Mathf.Rad2Deg);
            }
            else
            {
                inner.enabled = false;
                // a is 1 until the last third of a second, then falls linearly to 0, fading every
                // active layer.
                float a = Mathf.Min(1f, duration * 3f);
                // The ring breathes by ±2.5% around 96% of the radius.
                float gr = radius * (0.96f + Mathf.Sin(age * 4f) * 0.025f);
                ringArt.color = Color.white.A(a * 0.3f);
                Art.Fit(ringArt, Vector2.one * gr * 2f);
                ringArt.transform.localRotation = Quaternion.Euler(0, 0, -age * 0.12f * Mathf.Rad2Deg);
                glow.color = c.A(a * (hostile ? 0.2f : 0.1f));
                Art.Fit(glow, Vector2.one * radius * 2.1f);
                if (style == "rift" || style == "trap" || style == "meteor")
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var p = pieces[i];
                        p.enabled = true;
                        var dir = V.FromAngle(i * 2.399f);
                        // Flames spread outward from the centre: piece 0 sits at the centre and
                        // piece 7 at about 0.67 of the radius.
                        var basePoint = dir * radius * Mathf.Sqrt(i / 8f) * 0.72f;
                        if (Storm)
                        {
                            // A flickering, spinning arc: bright when the noise is high, faint otherwise.
                            float flx = Mathf.PerlinNoise(age * 9f, i * 3.1f);
                            p.transform.localPosition = new Vector3(basePoint.x, basePoint.y + 20f);
                            // Storm arcs spin at 400 degrees per second, each offset by 77
                            // degrees.
                            p.transform.localRotation = Quaternion.Euler(0, 0, (age * 400f + i * 77f) % 360f);
                            Art.Fit(p, new Vector2(60f + 40f * flx, 20f));
                            p.color = new Color(0.75f, 0.9f, 1f, a * (flx > 0.45f ? 0.95f : 0.15f));
                            p.sortingOrder = Depth.Of(transform.position.y + basePoint.y);
                        }
                        else
                        {
                            // Flame height swings between 40 and 90 and width between 34 and 54.
                            // The pieces use different phases, so they flicker out of step.
                            var size = 65f + 25f * Mathf.Sin(age * 7f + i * 1.7f);
                            var w = 44f + 10f * Mathf.Sin(age * 5f + i);
                            p.transform.localPosition = new Vector3(basePoint.x, basePoint.y + size * 0.5f);
                            Art.Fit(p, new Vector2(w, size));
                            p.color = Color.white.A(a * 0.65f);
                            // Flames within 100 units of the hero's centre are drawn at half
                            // opacity.
                            if (game.hero != null && Vector2.Distance(p.transform.position, game.hero.Center) < 100f) p.color = p.color.A(p.color.a * 0.5f);
                            p.sortingOrder = Depth.Of(transform.position.y + basePoint.y);
                        }
                    }
                else if (style == "volley")
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var arrow = pieces[i];
                        arrow.enabled = true;
                        // A stream, not a burst: each arrow has its own place in the
                        // cycle, so they keep landing while the zone lasts. The
                        // constants below only have to scatter them.
                        float m = Mathf.Repeat(activeAge * 2.8f + i * 0.137f, 1f);
                        // Each arrow repeats every 1/2.8 ≈ 0.36 s.
                        var dir = V.FromAngle(i * 2.399f);
                        var basePoint = dir * radius * Mathf.Sqrt((i + 1) / 9f) * 0.8f;
                        // m runs from 0 to 1, so an arrow falls from 230 units above its landing
                        // point down to that point. Its opacity follows sin(m·π), so it is
                        // brightest mid-fall and invisible at both ends.
                        var drop = (1f - m) * 230f;
                        arrow.transform.localPosition = new Vector3(basePoint.x + 25f, basePoint.y + drop);
                        arrow.transform.localRotation = Quaternion.Euler(0, 0, -104.4f);
                        Art.Fit(arrow, new Vector2(105f, 26f));
                        arrow.color = Color.white.A(Mathf.Sin(m * Mathf.PI));
                    }
                else if (style == "nova" && pieces.Count > 0)
                {
                    var p = pieces[0];
                    p.enabled = true;
                    // The nova shell grows from 40% to the full radius in its first 1/7 s of
                    // activity.
                    float k = radius * (0.4f + 0.6f * Mathf.Min(activeAge * 7f, 1f));
                    Art.Fit(p, Vector2.one * k * 2f);
                    p.color = (Arcane ? Color.white : c.Lighten(0.3f)).A(a * 0.8f);
                }
            }
            // Only meteor zones have this renderer; it is visible only during the delay.
            if (meteor != null)
            {
                bool falling = delay > 0;
                meteor.enabled = meteorGlow.enabled = falling;
                if (falling)
                {
                    // m goes from 1 down to 0 over the delay, so the meteor slides from (−180,
                    // 470) to the zone centre and lands as the delay ends.
                    float m = Mathf.Clamp01(delay / Mathf.Max(initialDelay, 0.01f));
                    var off = new Vector2(-180f, 470f) * m;
                    meteorGlow.transform.localPosition = off;
                    Art.Fit(meteorGlow, new Vector2(130f, 130f));
                    meteorGlow.color = new Color(1f, 0.45f, 0.1f, 0.65f);
                    meteor.transform.localPosition = off + new Vector2(-50f, 50f);
                    Art.Fit(meteor, new Vector2(190f, 190f));
                }
            }
        }
    }

    /// <summary>
    /// A timed visual effect: either an outward burst that fades, or, when charging, a gathering
    /// effect that shrinks and brightens while it can follow an actor.
    /// </summary>
    public class Spark : MonoBehaviour
    {
        /// <summary>
        /// Number of live sparks: raised in Create and lowered when Tick expires one.
        /// </summary>
        public static int live;
        Game game;
        float radius, duration, age, angle;
        readonly List<SpriteRenderer> motes = new List<SpriteRenderer>();
        readonly List<Vector2> moteDirections = new List<Vector2>();
        SpriteRenderer glow, art, accent;
        SpriteRenderer lamp;
        Color color;
        int tile;
        bool compact;
        bool charging;
        bool arcane;
        Actor follow;
        Vector2 followOffset;
        Sprite[] flipbook;
        /// <summary>
        /// Shared across all sparks. Create adds each spark and OnDestroy removes it.
        /// </summary>
        static readonly List<Spark> visibleBursts = new List<Spark>();

        public static bool ObscuresHero(Hero hero)
        {
            // Destroyed Unity objects compare equal to null, so stale entries are pruned before
            // the scan.
            visibleBursts.RemoveAll(burst => burst == null);
            foreach (var burst in visibleBursts) if (burst.OverHero(hero)) return true;
            return false;
        }
        bool OverHero(Hero hero)
        {
            // Only full-size, non-charging flipbook bursts of tiles 2, 3 or 6 can cover the hero.
            if (hero == null || charging || compact) return false;
            if (tile != 2 && tile != 3 && tile != 6) return false;
            // The hit range grows with the burst: radius 100 covers anything within 175 units.
            return Vector2.Distance(transform.position, hero.Center) < radius * 1.3f + 45f;
        }
        void OnDestroy() { visibleBursts.Remove(this); }
        public static Spark Create(Game g, Transform parent, Vector2 pos, float radius,
            Color color, float duration, int tile, float angle, bool charging = false,
            Actor follow = null, Vector2 followOffset = default)
        {
            var go = new GameObject("Spark"); go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var s = go.AddComponent<Spark>();
            s.game = g; s.radius = radius; s.color = color;
            s.duration = duration; s.tile = tile; s.angle = angle; s.charging = charging;
            s.follow = follow; s.followOffset = followOffset;
            // Small, brief bursts count as compact. Radius 50 lasting 0.3 s qualifies; radius 60
            // lasting 0.4 s does not, because the second rule needs a radius of 40 or less.
            s.compact = (radius <= 65f && duration <= 0.35f) || (radius <= 40f && duration <= 0.4f);
            // Bluer-than-red colours switch the spark to the arcane flipbook and tiles.
            s.arcane = color.b > color.r;
            s.Build(); visibleBursts.Add(s); live++; return s;
        }
        void Build()
        {
            int order = 26_010;
            // Non-charging tiles 4, 5 and 11 are drawn at a low sorting order; everything else
            // draws at 26010 and above.
            if (!charging && (tile == 4 || tile == 5 || tile == 11)) order = -30700;
            glow = Art.Renderer(transform, "Glow", Art.Glow, Art.AdditiveMat, order);
            // These tiles play a flipbook, and their duration is raised to a minimum so the
            // animation has time to show: 0.1 s when compact, 0.48 s for tile 6, 0.62 s otherwise.
            if (!charging && (tile == 2 || tile == 3 || tile == 6 || tile == 11))
            {
                duration = Mathf.Max(duration, compact ? 0.1f : tile == 6 ? 0.48f : 0.62f);
                flipbook = Art.Flipbook(arcane);
                art = Art.Renderer(transform, "Flipbook", flipbook[0], Art.SpriteMat, order + 1);
                // Compact bursts are drawn smaller, and tile 11 is wider and squashed to 55%
                // height.
                float size = radius * (compact ? 1.35f : tile == 11 ? 2f : 1.8f);
                Art.Fit(art, new Vector2(size, tile == 11 ? size * 0.55f : size));
                art.transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
            }
            else
            {
                art = Art.Renderer(transform, "Tile", Art.Tile(tile), Art.AdditiveMat, order + 1);
                if (charging) accent = Art.Renderer(transform, "Accent", Art.Tile(arcane ? 6 : 7), Art.AdditiveMat, order + 2);
            }
            // Motes are spread around the circle starting from angle; there are 2 for compact
            // sparks, 4 when charging and 5 otherwise.
            int count = compact ? 2 : charging ? 4 : 5;
            for (int i = 0; i < count; i++)
            {
                var mote = Art.Renderer(transform, "Mote", Art.Tile(arcane ? 3 : 7), Art.AdditiveMat, order + 3);
                motes.Add(mote);
                moteDirections.Add(V.FromAngle(i * 2.399f + angle));
            }
            // The low-order tiles 4, 5 and 11 keep their default layer; every other spark is moved
            // to layer 9.
            if (charging || (tile != 4 && tile != 5 && tile != 11)) Lights.SetLayerRecursive(gameObject, 9);
            lamp = Lights.Attach(transform, color, Mathf.Max(60f, radius * 2.4f), 1f);
            Draw();
        }
        public bool Tick(float dt)
        {
            // A charging spark tracks its actor each frame: for an "angela" hero it sits at
            // CastOrigin, and otherwise at the actor's position plus followOffset.
            if (charging && follow != null)
                transform.position = follow is Hero casting && casting.kind == "angela" ? casting.CastOrigin : follow.Position + followOffset;
            age += dt;
            if (age >= duration) { live--; Destroy(gameObject); return false; }
            Draw(); return true;
        }
        void Draw()
        {
            // u is life progress from 0 to 1, with the divisor kept at 0.01 or above so a zero
            // duration cannot divide by zero.
            float u = Mathf.Clamp01(age / Mathf.Max(duration, 0.01f));
            float obscured = OverHero(game.hero) ? 0.35f : 1f;
            // A burst fades as (1−u)^1.5, so at u = 0.5 it is at 0.35. A burst over the hero is
            // cut further, to 35%.
            float fade = Mathf.Pow(1f - u, 1.5f) * obscured;
            // A burst eases out from 0.38 to 1.28 times the radius; at u = 0.5 it is about 1.17.
            float r = radius * (0.38f + 0.9f * (1f - Mathf.Pow(1f - u, 3f)));
            // Charging runs the other way: it shrinks from 1.35 to 0.42 times the radius while its
            // opacity rises from 0.2 to 0.85.
            if (charging) { r = radius * Mathf.Lerp(1.35f, 0.42f, u); fade = 0.2f + u * 0.65f; }
            glow.color = color.A(fade * 0.14f); Art.Fit(glow, Vector2.one * radius * 2f);
            if (lamp != null) Lights.Set(lamp, color, Mathf.Max(60f, radius * 2.4f), (charging ? 0.2f : 0.35f) * fade);
            if (flipbook != null)
            {
                // Progress picks the frame: u = 0.5 shows frame 7.
                int frame = Mathf.Clamp(Mathf.FloorToInt(u * 15f), 0, 15);
                art.sprite = flipbook[frame];
                float presence = V.Smoothstep(1f, 0.68f, u) * (compact ? 0.65f : 1f);
                Color tint = tile == 11 ? new Color(0.62f, 0.56f, 0.48f, 0.8f)
                    : tile == 6 ? new Color(0.64f, 0.57f, 0.94f, 0.85f) : Color.white;
                art.color = tint.A(tint.a * presence * obscured);
            }
            else
            {
                // Non-charging tiles 4 and 5 are drawn flattened, about half as tall as they are
                // wide.
                Art.Fit(art, new Vector2(r * 2f, r * ((tile == 4 || tile == 5) && !charging ? 1.05f : 2f)));
                art.color = Color.white.A(fade * 0.75f);
                // Charging art spins at +0.75 rad/s and bursts at −0.25 rad/s, both starting from
                // angle.
                art.transform.localRotation = Quaternion.Euler(0, 0, (angle + age * (charging ? 0.75f : -0.25f)) * Mathf.Rad2Deg);
                if (accent != null)
                {
                    accent.transform.localPosition = new Vector3(0f, r * 0.2f);
                    Art.Fit(accent, new Vector2(r * 1.7f, r * 2.3f));
                    accent.color = Color.white.A(0.55f * fade);
                }
            }
            for (int i = 0; i < motes.Count; i++)
            {
                var dir = moteDirections[i];
                // Motes travel different distances: i = 3 goes 1.22 times the radius, and i = 4
                // wraps back to 0.65.
                float travel = radius * (0.65f + i % 4 * 0.19f);
                // Burst motes ease outward; charging motes start at full distance and move in to
                // the centre as u goes to 1.
                float p = charging ? 1f - u : 1f - Mathf.Pow(1f - u, 2f);
                // Burst motes also sink by up to 28 units, as if falling.
                var off = dir * travel * p + new Vector2(0f, charging ? 0f : -u * u * 28f);
                // Charging motes grow from 5 to 13 while burst motes shrink from 14 to 3, and each
                // is drawn 2.2 times as wide as it is tall.
                float size = charging ? Mathf.Lerp(5f, 13f, u) : Mathf.Lerp(14f, 3f, u);
                motes[i].transform.localPosition = off;
                motes[i].transform.localRotation = Quaternion.Euler(0, 0, V.Angle(dir) * Mathf.Rad2Deg);
                Art.Fit(motes[i], new Vector2(size * 2.2f, size));
                motes[i].color = color.Lighten(0.35f).A(fade * 0.75f);
            }
        }
    }

    /// <summary>
    /// A one-off additive copy of a sprite's current frame that fades out in 0.3 s.
    /// </summary>
    public class Afterimage : MonoBehaviour
    {
        float age;
        SpriteRenderer art;
        public static Afterimage Create(Transform parent, SpriteRenderer source, Color tint)
        {
            var go = new GameObject("Afterimage"); go.transform.SetParent(parent, false);
            go.transform.position = source.transform.position;
            // Copies the source's world position and scale, so the copy starts where the source
            // was drawn.
            go.transform.localScale = source.transform.lossyScale;
            var a = go.AddComponent<Afterimage>();
            a.art = go.AddComponent<SpriteRenderer>();
            a.art.sprite = source.sprite; a.art.flipX = source.flipX;
            a.art.sharedMaterial = Art.AdditiveMat;
            // One step below the source in sorting order, so the copy draws behind it.
            a.art.sortingOrder = source.sortingOrder - 1;
            a.art.color = tint; go.layer = 9; return a;
        }
        public bool Tick(float dt)
        {
            age += dt;
            if (age > 0.3f) { Destroy(gameObject); return false; }
            // Opacity falls linearly from 0.45 to 0 across the 0.3 s lifetime; at 0.15 s it is
            // 0.225.
            var c = art.color; c.a = 0.45f * (1f - age / 0.3f); art.color = c;
            return true;
        }
    }
}
