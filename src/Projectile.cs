/*
 * Moves a single shot, from the hero or from an enemy, resolves its hits against actors and
 * terrain, and applies damage, burning, blasts and ricochets. Create builds a reusable object with
 * glow, art, core, trail and light. Launch resets every per-flight field and reactivates the
 * object, and ConfigureVisual picks its look from source and variant. Retire deactivates it so it
 * can be launched again. The caller drives Tick each frame: it sweeps the shot through the world,
 * gathers each actor its path crossed, and applies hits nearest first until the shot retires.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public class Projectile : MonoBehaviour
    {
        private Game game;
        private Vector2 position, direction;
        private float damage, lifetime;
        private string source = "seltavik";
        private bool hostile, critical;
        private int variant;
        // Owns the character art, cast glow and trail. It is cosmetic only.
        private SpriteRenderer art, glow, core;
        private TrailRenderer trail;
        private Transform visual;
        /// <summary>
        /// Actors already struck this flight are skipped in later ticks, so a piercing shot damages
        /// each body once; Exclude seeds this set.
        /// </summary>
        private readonly HashSet<Actor> hit = new HashSet<Actor>();
        /// <summary>
        /// Per-tick scratch list of actors the path crossed, each paired with the distance along
        /// the path where it was entered; it is cleared at the start of every contact pass.
        /// </summary>
        private readonly List<(Actor actor, float distance)> contacts =
            new List<(Actor, float)>();
        private SpriteRenderer lamp;
        private float age;
        private Vector2 originOffset;
        public bool active;
        public string skillTag = "";
        /// <summary>
        /// A maxContacts above zero overrides the variant's pierce rule; ricochets counts how many
        /// more hops may be spawned.
        /// </summary>
        public int maxContacts, ricochets;
        private int contactCount;
        /// <summary>
        /// Extra damage fraction against burning targets, taken from the cinder_hunter perk.
        /// </summary>
        private float burningBonus;

        public float Damage { get { return damage; } }
        public bool Hostile { get { return hostile; } }
        public string Source { get { return source; } }

        public static Projectile Create(Game g, Transform parent)
        {
            var go = new GameObject("Projectile");
            go.transform.SetParent(parent, false);
            Projectile p = go.AddComponent<Projectile>();
            p.game = g;
            p.visual = new GameObject("Visual").transform;
            p.visual.SetParent(go.transform, false);
            p.glow = Art.Renderer(p.visual, "Glow", Art.Glow, Art.AdditiveMat, 26000);
            p.art = Art.Renderer(p.visual, "Art", Art.Tile(0), Art.AdditiveMat, 26001);
            p.core = Art.Renderer(p.visual, "Core", Art.Tile(2), Art.AdditiveMat, 26002);
            p.trail = p.visual.gameObject.AddComponent<TrailRenderer>();
            p.trail.sharedMaterial = Art.GlowMat;
            p.trail.time = 0.14f;
            p.trail.minVertexDistance = 6;
            p.trail.widthMultiplier = 1;
            p.trail.sortingOrder = 25999;
            p.trail.numCapVertices = 2;
            Lights.SetLayerRecursive(go, 9);
            p.lamp = Lights.Attach(p.visual, Color.white, 140, .9f);
            return p;
        }

        public void Launch(Vector2 pos, Vector2 dir, float amount, bool enemy, int style,
            bool crit, string sourceKind)
        {
            // Every per-flight field is reset here because a retired instance still holds its last
            // flight's values. Lifetime defaults to 1.8 s until SetReach changes it.
            position = pos; direction = dir.normalized; source = sourceKind;
            damage = amount; hostile = enemy; variant = style; critical = crit;
            lifetime = 1.8f;
            age = 0;
            originOffset = Vector2.zero;
            skillTag = "";
            maxContacts = 0;
            ricochets = 0;
            contactCount = 0;
            burningBonus = 0f;
            if (!enemy && source == "seltavik" && game.hero.perks.TryGetValue("cinder_hunter", out int tier))
                burningBonus = tier == 2 ? .35f : .18f;
            hit.Clear();
            active = true;
            gameObject.SetActive(true);
            transform.position = position;
            ConfigureVisual();
            // Clearing after the move keeps the trail from streaking from the previous flight's
            // last position.
            trail.Clear();
        }

        private Color Tint()
        {
            // Player shots from a class source use that class's skill slot colour when it has any
            // alpha; otherwise the shared projectile tint is used.
            if (!hostile && GameData.Classes.ContainsKey(source))
            {
                Color skill = StyleCatalog.SlotColor(source, "skill");
                if (skill.a > 0) return skill;
            }
            return GameData.ProjectileTint(source, variant, hostile);
        }

        private bool Tech { get { return !hostile && (source == "lyra" || source == "paladin"); } }
        private string DamageType
        {
            get
            {
                if (hostile) return "fire";
                if (source == "angela" || source == "lyra") return "magic";
                if (source == "paladin") return "holy";
                return "fire";
            }
        }

        private void ConfigureVisual()
        {
            Color tint = Tint();
            // The frame centres on the projectile point; its visual origin sits above it.
            float height = source == "patchwork_titan" ? 145f : 61f;
            visual.localPosition = new Vector3(0, height);
            visual.localRotation = Quaternion.Euler(0, 0, V.Angle(direction) * Mathf.Rad2Deg);
            glow.color = V.A(tint, 0.38f);
            Art.Fit(glow, new Vector2(110, 64));
            glow.transform.localPosition = Vector3.zero;
            core.enabled = false;
            art.transform.localRotation = Quaternion.identity;
            // Branches are checked in order, so variant 3 wins over the titan source, and variant
            // 2 wins over the tech look.
            if (variant == 3)
            {
                art.sprite = Art.Tile(8); Art.Fit(art, new Vector2(176, 176));
                art.transform.localRotation = Quaternion.Euler(0, 0, -90);
                art.transform.localPosition = new Vector3(0, 0);
                art.color = new Color(1, 1, 1, .95f);
            }
            else if (source == "patchwork_titan")
            {
                art.sprite = Art.Tile(9); Art.Fit(art, new Vector2(68, 52));
                art.transform.localPosition = new Vector3(-18f, 0);
                art.color = new Color(1f, .78f, .55f);
            }
            else if (variant == 2)
            {
                bool angela = source == "angela" && !hostile;
                art.sprite = Art.Tile(angela ? 1 : 0); Art.Fit(art, new Vector2(113, 44));
                art.transform.localPosition = new Vector3(-41.5f, 0);
                art.color = new Color(1, 1, 1, .75f);
                core.sprite = Art.Tile(angela ? 3 : 2); core.enabled = true;
                Art.Fit(core, new Vector2(56, 56)); core.color = Color.white;
            }
            else if (Tech)
            {
                bool support = source == "paladin";
                float width = variant == 1 ? 120 : 92;
                art.sprite = Art.Tile(1); Art.Fit(art, new Vector2(width, 36));
                // Offsetting the art by 41% of its width places most of it behind the point, so
                // the sprite trails back from the tip.
                art.transform.localPosition = new Vector3(-width * .41f, 0);
                art.color = support ? V.Hex("f1c26d") : V.Hex("c186ff");
                core.sprite = Art.Tile(3); core.enabled = true;
                Art.Fit(core, new Vector2(variant == 1 ? 42 : 35, variant == 1 ? 42 : 34));
                core.color = support ? V.Lighten(V.Hex("f1c26d"), .25f) : V.Hex("91f4ff");
            }
            else
            {
                bool angela = source == "angela" && !hostile;
                float width = variant == 1 ? 152 : 110;
                art.sprite = Art.Tile(angela ? 1 : 0); Art.Fit(art, new Vector2(width, 46));
                art.transform.localPosition = new Vector3(-width * .41f, 0);
                art.color = hostile ? V.Lighten(tint, .3f) : Color.white;
            }
            // Lamp radius (340, 210 or 140) and intensity grow with the variant; hostile shots
            // below variant 3 get 0.45.
            Lights.Set(lamp, tint, variant == 3 ? 340 : variant == 2 ? 210 : 140,
                variant == 3 ? .9f : hostile ? .45f : .55f);
            float tip = variant == 3 ? 46 : variant == 2 ? 26 : 14;
            // The trail tapers from the tip width to a fifth of it, and its colour fades to zero
            // alpha.
            trail.startWidth = tip; trail.endWidth = tip * .2f;
            trail.startColor = V.A(V.Lighten(tint, .4f), .5f); trail.endColor = V.A(tint, 0f);
        }

        // A longer reach earns a proportionally longer flight.
        public void SetReach(float reach)
        {
            // Lifetime equals reach over speed: 430 units/s for variant 2, 300 for other hostile
            // shots, 750 otherwise, matching Tick. For example a reach of 320 gives about 0.43 s.
            lifetime = Mathf.Max(0.1f, reach / (variant == 2 ? 430f : hostile ? 300f : 750f));
        }

        /// <summary>
        /// Pre-marks an actor as hit so this flight never damages it; Ricochet uses this to pass on
        /// the parent shot's hits.
        /// </summary>
        public void Exclude(Actor a) { if (a != null) hit.Add(a); }
        public void SetVisualOrigin(Vector2 worldPoint)
        {
            // The visual starts at the given point while the logical position
            // keeps the actual arrow tip.
            originOffset = worldPoint - (position + new Vector2(0, 61f));
            // The offset is measured from the default 61-unit visual height, so adding it back
            // places the visual exactly at worldPoint.
            visual.localPosition = new Vector3(originOffset.x, 61f + originOffset.y, 0);
            // An inherited point may be thousands of units away; erase that
            // instantaneous jump immediately so the trail only traces flight.
            trail.Clear();
        }

        public void Retire()
        {
            active = false;
            gameObject.SetActive(false);
        }

        public void Tick(float dt)
        {
            age += dt;
            // Only angela shots pull the visual back; the offset eases to zero over 0.18 s with
            // SmoothStep, reaching half at 0.09 s.
            if (source == "angela")
            {
                float lerp = 1f - Mathf.SmoothStep(0f, 1f, age / 0.18f);
                visual.localPosition = new Vector3(originOffset.x * lerp, 61f + originOffset.y * lerp, 0);
            }
            Vector2 before = position;
            // These speeds must match the divisors in SetReach, or lifetime will no longer equal
            // reach over speed.
            float speed = variant == 2 ? 430 : hostile ? 300 : 750;
            Vector2 intended = before + direction * speed * dt;
            position = game.world.Sweep(before, intended, 0);
            // Sweep returns a point short of intended when terrain blocks the path; a gap over 0.1
            // units (squared 0.01) counts as a wall hit.
            bool terrainHit = (position - intended).sqrMagnitude > 0.01f;
            lifetime -= dt;
            transform.position = position;
            if (core.enabled)
                core.transform.localRotation = Quaternion.Euler(0, 0, age * 86);
            if (variant == 3)
                art.transform.localScale = new Vector3(
                    art.transform.localScale.x, art.transform.localScale.y, 1);
            // An expired shot retires before any contact test, so its final step hits nothing.
            if (lifetime <= 0) { Retire(); return; }

            // Variant 3 widens every target's hit radius by 29.
            float extraRadius = variant == 3 ? 29f : 0f;
            contacts.Clear();
            float stepDistance = Vector2.Distance(before, position);
            if (hostile)
            {
                Hero player = game.hero;
                // Enemy shots test only the hero, with a fixed 26-unit radius.
                if (player != null && !player.dead && !hit.Contains(player))
                    TryContact(player, 26f + extraRadius, before, stepDistance);
            }
            else
                foreach (Foe candidate in game.Enemies())
                    if (!hit.Contains(candidate))
                        TryContact(candidate, candidate.HitRadius + extraRadius, before, stepDistance);
            // Hits are strictly sorted by actual travelled distance before use.
            // A secondary actor cannot skip an earlier body because enumeration
            // found it first.
            contacts.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach ((Actor struck, float travelled) in contacts)
            {
                if (struck == null || struck.dead || hit.Contains(struck)) continue;
                hit.Add(struck);
                // Burning targets take the perk bonus; for example, 20 damage with a 0.35 bonus
                // becomes 27.
                float amount = damage * (struck.burning > 0 ? 1 + burningBonus : 1);
                if (!hostile && struck is Foe skillFoe && game.hero != null)
                    amount = game.hero.SkillHit(skillFoe, this, amount);
                struck.TakeDamage(amount, before, critical, DamageType);
                if (!hostile && struck is Foe f)
                {
                    // seltavik shots build ember hits on the target. A fire hit ignites when the
                    // shot is variant 1 or higher or the target has 3 ember hits, and igniting
                    // resets the count.
                    if (source == "seltavik") f.emberHits++;
                    if (DamageType == "fire" &&
                        (variant > 0 || f.emberHits >= 3))
                    {
                        float previousBurn = f.burning > 0 ? f.burnDamage : 1;
                        f.burning = 4f;
                        // Burn lasts 4 s and never lowers an existing burn's damage; a fresh burn
                        // has a floor of 1. For example, 50 damage on a non-primary shot gives 7
                        // through the 0.14 factor.
                        f.burnDamage = Mathf.Max(previousBurn, damage * (skillTag == "primary" ? .08f : .14f));
                        f.emberHits = 0;
                    }
                    if (skillTag == "primary") game.hero.OnPrimaryHit(f);
                }
                game.Burst(struck.Position + new Vector2(0, 61f), variant > 0 ? 65 : 38,
                    Tint(), 0.38f, source == "angela" || source == "lyra" ? 3 : 2);
                game.sound.Play("impact");
                if (variant == 2)
                    game.Zone(before + direction * travelled, 130, damage * (hostile ? 1 : .45f),
                        0, .2f, hostile, "nova").element =
                        source == "angela" && !hostile ? "lightning" : "fire";
                contactCount++;
                if (!hostile && ricochets > 0 && struck is Foe foeHit)
                    Ricochet(foeHit, travelled, before);
                // With no explicit cap, variants 0 and 2 stop at the first body while variants 1
                // and 3 pierce.
                bool retireOnContact = maxContacts > 0
                    ? contactCount >= maxContacts
                    : variant == 0 || variant == 2;
                if (retireOnContact) { Retire(); return; }
            }
            // A wall/pillar impact spends a tiny projectile on terrain instead
            // of passing through the environment.
            if (terrainHit)
            {
                // Contacts were limited to the swept path, so bodies in front of the wall have
                // already been resolved when the shot dies here.
                game.Burst(position + new Vector2(0, 61f), 25, Tint(), .24f, 2);
                Retire();
            }
        }

        // A ricochet sends a weaker copy of the shot on to the nearest visible
        // enemy not yet hit.
        private void Ricochet(Foe from, float distance, Vector2 previous)
        {
            // The impact point is rebuilt from the tick's start plus the entry distance along the
            // direction.
            Vector2 impact = previous + direction * distance;
            Foe target = null;
            // Only enemies within 280 of the impact with a clear line of sight qualify; the struck
            // foe and earlier hits are skipped.
            float best = 280;
            foreach (Foe candidate in game.Enemies())
            {
                if (candidate == from || hit.Contains(candidate)) continue;
                float d = Vector2.Distance(candidate.Position, impact);
                if (d < best && game.world.ClearSight(impact, candidate.Position)) { best = d; target = candidate; }
            }
            if (target == null) return;
            // The copy is a non-critical variant 0 shot at 75% damage, so each hop weakens: 40,
            // then 30, then 22.5.
            Projectile deflected = game.Shoot(impact, (target.Position - impact).normalized,
                damage * .75f, false, 0, false, source);
            deflected.skillTag = skillTag;
            deflected.ricochets = ricochets - 1;
            deflected.SetReach(320);
            // Passing on every body this shot has hit, including the one just struck, stops the
            // copy from striking them again.
            foreach (Actor struck in hit) deflected.Exclude(struck);
            // Zeroing ricochets lets this shot spawn at most one hop, even if it goes on to pierce
            // more bodies.
            ricochets = 0;
        }

        // Segment-to-circle ingress distance: a hit counts when this tick's
        // path crosses the disc, rather than testing only the final endpoint.
        private void TryContact(Actor candidate, float radius, Vector2 previous, float travelled)
        {
            if (candidate.dead) return;
            Vector2 center = candidate.Position - previous;
            // direction is normalised, so along is the distance along the path to the point
            // nearest the centre, and lateralSquared is the squared miss distance.
            float along = Vector2.Dot(center, direction);
            float lateralSquared = center.sqrMagnitude - along * along;
            if (lateralSquared > radius * radius) return;
            float span = Mathf.Sqrt(Mathf.Max(0f, radius * radius - lateralSquared));
            // span is half the chord the path cuts through the disc, and ingress is where the path
            // enters it, clamped to 0 when the shot starts inside. For example, radius 30 with a
            // centre 40 ahead and 18 aside gives span 24 and ingress 16, so a 12.5-unit step
            // misses this tick.
            float ingress = Mathf.Max(0f, along - span);
            // Discs lying wholly behind the start, or entered beyond this tick's travel, are not
            // contacts this tick.
            if (along + span < 0f || ingress > travelled) return;
            // A blocked line of sight from the tick's start also rejects the contact.
            if (!game.world.ClearSight(previous, candidate.Position)) return;
            contacts.Add((candidate, ingress));
        }
    }
}
