/*
 * Runs a hero's ultimate ability as a temporary scene object whose behavior depends on the hero
 * kind and on the branch equipped for skill slot 4. Start creates the object, stores it in
 * hero.ultimate and calls Build for the opening effects. After that, the caller drives Tick each
 * frame until it returns false; Tick moves the object, fires periodic attacks and calls Draw.
 * OnHit and OnRelease are called from outside and build up marks, charges and echo shots. Finish
 * (run when life reaches zero, or called directly) spends that build-up, sets the full slot-4
 * cooldown and destroys the object; Cancel ends it with no payoff, and the ended flag stops every
 * entry point afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
    public class HeroUltimate : MonoBehaviour {
        /// <summary>
        /// Display names per hero kind, indexed by the selected branch; Title falls back to the
        /// hero's fourth-index skill name for any other kind.
        /// </summary>
        public static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]> {
            { "seltavik", new[] { "Phoenix Ascendant", "Last Light", "Nightfall Hunt" } },
            { "angela", new[] { "Crown of the Storm", "Event Horizon", "Cathedral of Frost" } }
        };
        /// <summary>
        /// life is the remaining duration in seconds, starting at 6; age counts up from zero for
        /// fades; tick counts down to the next periodic effect.
        /// </summary>
        Hero hero; Game game; public int branch; float strength, age, tick, life = 6f;
        public int charges; bool enhanced, mastery, ended;
        /// <summary>
        /// Mark stacks per foe: at most 12 foes, with up to 5 stacks each, or 8 when enhanced.
        /// </summary>
        readonly Dictionary<Foe,int> marks = new Dictionary<Foe,int>();
        /// <summary>
        /// Three orbit points, filled only by PositionEchoes, which only the seltavik branch-2
        /// paths call.
        /// </summary>
        readonly List<Vector2> echoes = new List<Vector2>();
        float orbitOffset;
        SpriteRenderer art;
        /// <summary>
        /// A pool of 12 renderers that Draw reuses every frame for marks, echoes and orbiting
        /// icons.
        /// </summary>
        readonly List<SpriteRenderer> pieces = new List<SpriteRenderer>();
        /// <summary>
        /// Shared by all instances and built lazily by Atlas.
        /// </summary>
        static Sprite[] atlas;

        /// <summary>
        /// Without a skill tree the branch is 0, and negative results are raised to 0.
        /// </summary>
        public static int Selected(Hero p) => Mathf.Max(0, p.tree != null ? p.tree.EquippedBranch(4) : 0);
        public static string Title(Hero p) => Names.TryGetValue(p.kind, out var n) ? n[Selected(p)] : p.stats.skills[4];
        public static Sprite Atlas(int index) {
            if (atlas == null) {
                atlas = new Sprite[8];
                var texture = Resources.Load<Texture2D>("vfx/ultimate_atlas");
                if (texture != null) {
                    // The texture is cut into a 4-column, 2-row grid; index i takes column i % 4
                    // and row i / 4, so index 6 is column 2, row 1. If the texture is missing, the
                    // array stays all null and is not reloaded, because atlas is no longer null.
                    float width = texture.width / 4f, height = texture.height / 2f;
                    for (int i = 0; i < 8; i++) atlas[i] = Art.Region("vfx/ultimate_atlas", new Rect(i % 4 * width, i / 4 * height, width, height), new Vector2(.5f, .5f));
                }
            }
            return atlas[Mathf.Clamp(index, 0, 7)];
        }

        /// <summary>
        /// Returns at once if the hero already has a running ultimate, so only one exists per hero.
        /// </summary>
        public static void Start(Hero p, Vector2 at, float power) {
            if (p.ultimate != null) return;
            // Parented to the hero's parent rather than the hero, so the object does not inherit
            // the hero's transform.
            var go = new GameObject("Ultimate"); go.transform.SetParent(p.transform.parent, false);
            var u = go.AddComponent<HeroUltimate>();
            u.hero = p; u.game = p.game; u.branch = Selected(p); u.strength = power;
            u.enhanced = p.tree != null && p.tree.keystone == u.branch; u.mastery = p.tree != null && p.tree.Mastery(u.branch);
            // Angela's ultimate lands at the walkable point nearest the target; seltavik's lands
            // on the hero. The loop then pulls the point 20 units toward the hero while sight is
            // blocked, e.g. 100 away becomes 80, 60, 40, 20, stopping within 20 units even if
            // sight is still blocked.
            var place = p.kind == "angela" ? p.game.world.NearestWalkable(at) : p.Position;
            while (!p.game.world.ClearSight(p.Position, place) && Vector2.Distance(place, p.Position) > 20f) place = Vector2.MoveTowards(place, p.Position, 20f);
            // A short 0.5-second lockout on slot 4; the full cooldown is only applied in Finish.
            go.transform.position = place; p.ultimate = u; p.cooldowns[4] = .5f; u.Build();
            p.game.Toast(Title(p) + " • Recast R / RB to finish");
        }
        void Build() {
            // The art renderer sorts at 25998, just below the pool pieces at 25999.
            art = Art.Renderer(transform, "Art", null, Art.AdditiveMat, 25998);
            for (int i = 0; i < 12; i++) {
                var piece = Art.Renderer(transform, "Piece", null, Art.AdditiveMat, 25999); piece.enabled = false; pieces.Add(piece);
            }
            Lights.Attach(transform, hero.kind == "angela" ? V.Hex("8adfff") : V.Hex("ff9a3c"), 320f, .5f, new Vector2(0f, 60f));
            if (hero.kind == "seltavik" && branch == 0) {
                // Seltavik branch 0 opens with a shot at three times strength, plus a rift zone at
                // 90, 180 and 270 units ahead where each point is walkable and visible.
                game.Shoot(hero.Position + hero.attackFacing * 25f, hero.attackFacing, strength * 3f, false, 3, false, hero.kind);
                for (int i = 0; i < 3; i++) {
                    var point = hero.Position + hero.attackFacing * (90 + i * 90);
                    if (game.world.Walkable(point) && game.world.ClearSight(hero.Position, point)) game.Zone(point, 65f, strength * .2f, .1f + i * .15f, 3f, false, "rift");
                }
            } else if (hero.kind == "seltavik" && branch == 2) PositionEchoes();
            else if (hero.kind != "seltavik") game.Burst((Vector2)transform.position + new Vector2(0f, 40f), 160f, V.Hex("8adfff"), .6f, branch == 2 ? 3 : 5, 0f);
        }
        public void Mark(Foe foe) {
            // Once 12 foes are tracked, new foes are ignored, but foes already tracked still gain
            // stacks.
            if (!marks.ContainsKey(foe) && marks.Count >= 12) return;
            marks.TryGetValue(foe, out int c); marks[foe] = Mathf.Min(enhanced ? 8 : 5, c + 1);
        }
        void PositionEchoes() {
            echoes.Clear();
            // Three points 120 degrees apart on a 90-unit circle around the hero, rotated by
            // orbitOffset and snapped to walkable ground.
            for (int i = 0; i < 3; i++) echoes.Add(game.world.NearestWalkable(hero.Position + V.FromAngle(orbitOffset + i * Mathf.PI * 2f / 3f) * 90f));
        }
        public void OnHit(Foe foe, Projectile shot) {
            // Shots tagged as echo shots are ignored here, so echoes cannot add marks.
            if (ended || shot.skillTag == "ultimate_echo") return;
            if (hero.kind == "seltavik") {
                if (branch == 0) { foe.burning = Mathf.Max(foe.burning, 4f); Mark(foe); }
                else if (branch == 1) Mark(foe);
            }
            else if (Vector2.Distance(foe.Position, transform.position) < 260f) {
                if (branch == 1) charges = Mathf.Min(12, charges + 1);
                else if (branch == 2) { Mark(foe); SkillField.Chill(foe, 2f); }
            }
        }
        public void OnRelease(int slot, Vector2 aim, float power) {
            if (ended) return;
            // Angela branch 0 gains a charge from each release on any slot except 2, capped at 12.
            if (hero.kind == "angela" && branch == 0 && slot != 2) charges = Mathf.Min(12, charges + 1);
            // A slot-2 release turns the echo ring by 60 degrees and snaps the echoes to their new
            // points.
            if (hero.kind == "seltavik" && branch == 2 && slot == 2) { orbitOffset += Mathf.PI / 3f; PositionEchoes(); }
            // Slot -1 makes each visible echo fire a copy of the aimed shot at 23% power, or 32%
            // when enhanced.
            if (hero.kind == "seltavik" && branch == 2 && slot == -1)
                foreach (var echo in echoes) if (game.world.ClearSight(hero.Position, echo)) {
                    var s = game.Shoot(echo + aim * 20f, aim, power * (enhanced ? .32f : .23f), false, 0, false, hero.kind); s.skillTag = "ultimate_echo";
                }
        }

        public bool Tick(float dt) {
            // The this == null test relies on Unity reporting destroyed components as null.
            if (ended || this == null) return false;
            // If the hero dies, the ultimate is cancelled with no payoff.
            if (hero == null || hero.dead) { Cancel(); return false; }
            age += dt; life -= dt; tick -= dt;
            if (hero.kind == "seltavik") {
                transform.position = hero.Position;
                // Echoes glide toward their orbit points at 320 units per second instead of
                // jumping there.
                if (branch == 2) for (int i = 0; i < echoes.Count; i++) echoes[i] = Vector2.MoveTowards(echoes[i], game.world.NearestWalkable(hero.Position + V.FromAngle(orbitOffset + i * Mathf.PI * 2f / 3f) * 90f), dt * 320f);
                // Seltavik branch 1 fires every 0.4 s (0.25 s when enhanced), using the first
                // ChooseTarget(true) result and falling back to ChooseTarget(false).
                if (branch == 1 && tick <= 0f) {
                    tick = enhanced ? .25f : .4f;
                    var direction = (hero.aimTarget - hero.Position).normalized;
                    var target = hero.ChooseTarget(direction, true) ?? hero.ChooseTarget(direction, false);
                    if (target != null) game.Shoot(hero.Position + direction * 24f, (target.Position - hero.Position).normalized, strength * .7f, false, 1, false, hero.kind).skillTag = "ultimate_mark";
                }
            } else if (tick <= 0f) {
                tick = .5f;
                if (branch == 0) SkillField.Chain(hero, transform.position, strength * .22f, 3);
                // Iterates a copy of the enemy list, checking range 240 and sight through Within.
                foreach (var foe in new List<Foe>(game.Enemies())) if (Within(foe, 240f)) {
                    if (branch == 1) {
                        // Bosses take the damage but are not pulled toward the center.
                        if (!foe.boss) foe.knock = ((Vector2)transform.position - foe.Position).normalized * 150f;
                        foe.TakeDamage(strength * .18f, transform.position, false, "magic");
                    } else if (branch == 2) SkillField.Chill(foe, 2f);
                }
            }
            // Finish runs before Draw, so a finished ultimate is never drawn again.
            if (life <= 0) { Finish(); return false; }
            Draw();
            return true;
        }
        bool Within(Foe foe, float radius) => !foe.dead && Vector2.Distance(foe.Position, transform.position) <= radius && game.world.ClearSight(transform.position, foe.Position);

        public void Finish() {
            // Returns if the ultimate has already ended, so the payoff resolves at most once.
            if (ended || hero == null) return;
            ended = true;
            if (hero.kind == "seltavik") {
                if (branch == 0 || branch == 1) {
                    foreach (var pair in new List<KeyValuePair<Foe,int>>(marks)) {
                        // Marked foes are skipped if null, dead, more than 800 units from the
                        // hero, or out of sight.
                        var foe = pair.Key; if (foe == null || foe.dead || Vector2.Distance(foe.Position, hero.Position) > 800f || !game.world.ClearSight(hero.Position, foe.Position)) continue;
                        if (branch == 0) {
                            // With strength 10 and 5 stacks, the hit deals 10 × (1.8 + 2.25) =
                            // 40.5 fire damage.
                            foe.TakeDamage(strength * (1.8f + .45f * pair.Value), hero.Position, false, "fire");
                            game.Burst(foe.Position + new Vector2(0, 55), 95f, V.Hex("ffb453"), .65f, 2, 0f);
                            if (mastery) foreach (var other in new List<Foe>(game.Enemies())) if (other != foe && Vector2.Distance(other.Position, foe.Position) < 110 && game.world.ClearSight(foe.Position, other.Position)) other.TakeDamage(strength * .6f, foe.Position, false, "fire");
                        } else {
                            var direction = (foe.Position - hero.Position).normalized;
                            // With strength 10, 8 stacks and mastery, the shot deals 10 × (3 +
                            // 3.2) × 1.25 = 77.5.
                            game.Shoot(hero.Position + direction * 25f, direction, strength * (3f + .4f * pair.Value) * (mastery ? 1.25f : 1f), false, 1, true, hero.kind);
                        }
                    }
                } else foreach (var echo in echoes) {
					if (!game.world.ClearSight(hero.Position, echo)) continue;
					var echoDirection = (hero.aimTarget - echo).normalized;
					// The spread is (shot − 0.5) × 0.06 radians: a single shot turns by −0.03, and
					// mastery adds a second shot at +0.03.
					for (int shot = 0; shot < (mastery ? 2 : 1); shot++) game.Shoot(echo, V.Rotated(echoDirection, (shot - .5f) * .06f), strength * 2.2f, false, 1, false, hero.kind);
				}
            } else {
                if (branch == 0) {
                    // Angela branch 0 moves the blast toward the aim point, at most 500 units
                    // away, but only if that point is in sight.
                    var intended = hero.aimTarget - hero.Position; var point = game.world.NearestWalkable(hero.Position + intended.normalized * Mathf.Min(500f, intended.magnitude));
                    if (game.world.ClearSight(hero.Position, point)) transform.position = point;
                }
                float radius = mastery ? 270 : 240;
                foreach (var foe in new List<Foe>(game.Enemies())) if (Within(foe, radius)) {
                    // With strength 10 and 12 charges, damage is 10 × (4 + 6) = 100 when enhanced,
                    // or 10 × (4 + 4.2) = 82 otherwise.
                    float amount = strength * (4f + charges * (enhanced ? .5f : .35f));
                    // Branch 2 scales with that foe's own marks instead of charges: 5 marks while
                    // enhanced gives 10 × (4 + 3.5) × 1.2 = 90.
                    if (branch == 2) amount = strength * (4f + .7f * (marks.TryGetValue(foe, out int c) ? c : 0)) * (enhanced ? 1.2f : 1f);
                    foe.TakeDamage(amount, transform.position, false, branch == 2 ? "ice" : branch == 0 ? "lightning" : "magic");
                    if (branch == 0) foe.chill = Mathf.Max(foe.chill, .3f);
                    if (branch == 2) SkillField.Chill(foe, mastery ? 3f : 1f);
                }
                game.Burst((Vector2)transform.position + new Vector2(0, 45f), radius, V.Hex("9ddaff"), .8f, branch == 2 ? 3 : branch == 1 ? 6 : 2, 0f);
                if (mastery && branch == 0) SkillField.Create(game, hero, transform.position, "storm", strength * .4f, 200f, 3f);
            }
            game.ImpactShake(.4f); game.Rumble(.4f, .8f, .22f, 2); game.sound.Play("boss");
            // The full cooldown is the base slot-4 cooldown times the hero's cooldown factor.
            hero.cooldowns[4] = hero.stats.cooldowns[4] * hero.cooldownFactor; hero.ultimate = null; Destroy(gameObject);
        }
        /// <summary>
        /// Clears hero.ultimate without any payoff and leaves the short lockout from Start
        /// unchanged.
        /// </summary>
        public void Cancel() { ended = true; if (hero != null) hero.ultimate = null; Destroy(gameObject); }
        void Draw() {
            // Fades in over the first 0.25 s and out over the last third of a second; for example,
            // age 0.1 gives 0.4.
            float visibility = Mathf.Min(age * 4f, 1f) * Mathf.Min(life * 3f, 1f);
            // Every piece is hidden first, and only the pieces used this frame are shown again.
            foreach (var piece in pieces) piece.enabled = false;
            if (hero.kind == "seltavik") {
                if (branch == 0) { art.sprite = Atlas(0); art.transform.localPosition = new Vector3(0, 105f); Art.Fit(art, Vector2.one * 210f * (1f + Mathf.Sin(age * 3) * .04f)); art.color = V.A(Color.white, .38f * visibility); }
                else if (branch == 2) {
                    art.sprite = null; var body = hero.transform.Find("Body")?.GetComponent<SpriteRenderer>();
                    for (int i = 0; i < echoes.Count && i < pieces.Count; i++) {
                        // Echo ghosts copy the hero's Body sprite and scale, and stay hidden if
                        // there is no body sprite.
                        var piece = pieces[i]; piece.enabled = body != null && body.sprite != null;
                        if (piece.enabled) { piece.sprite = body.sprite; piece.transform.position = echoes[i]; piece.transform.localScale = body.transform.lossyScale; piece.color = new Color(.8f, .45f, 1f, .5f * visibility); piece.sortingOrder = Depth.Of(echoes[i].y); }
                    }
                }
                else art.sprite = null;
                // On branch 2 the first three pieces are the echoes, so mark icons start at index
                // 3 and at most 9 are shown.
                int next = branch == 2 ? 3 : 0;
                foreach (var pair in marks) {
                    if (next >= pieces.Count) break; if (pair.Key == null || pair.Key.dead) continue;
                    var piece = pieces[next++]; piece.enabled = true; piece.sprite = Atlas(6);
                    piece.transform.position = pair.Key.Position + new Vector2(0, 115f); piece.transform.localScale = Vector3.one; Art.Fit(piece, new Vector2(30f, 30f)); piece.color = new Color(1f, .75f, .3f, visibility); piece.sortingOrder = 26000;
                }
            } else if (branch == 0) { art.sprite = Atlas(4); art.transform.localPosition = new Vector3(0f, 125f + Mathf.Sin(age) * 9f); Art.Fit(art, Vector2.one * (95f + charges * 5f)); art.color = V.A(Color.white, .85f * visibility); }
            else if (branch == 1) {
                art.sprite = Atlas(4); art.transform.localPosition = new Vector3(0, 30); Art.Fit(art, new Vector2(360f, 230f)); art.color = V.A(Color.white, .8f * visibility);
                // Shows charges + 3 icons, capped at 12, orbiting on an ellipse spaced evenly
                // across 12 positions.
                for (int i = 0; i < Mathf.Min(charges + 3, 12); i++) {
                    var piece = pieces[i]; piece.enabled = true; piece.sprite = Atlas(6); float angle = age * 1.8f + i * Mathf.PI * 2f / 12f;
                    piece.transform.localPosition = new Vector3(Mathf.Cos(angle) * 160, Mathf.Sin(angle) * 85 + 55); piece.transform.localScale = Vector3.one; Art.Fit(piece, new Vector2(30f, 30f)); piece.color = V.A(Color.white, visibility);
                }
            } else {
                art.sprite = null;
                for (int i = 0; i < 8; i++) {
                    var piece = pieces[i]; piece.enabled = true; piece.sprite = Atlas(7);
                    piece.transform.localPosition = new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * 210, Mathf.Sin(i * Mathf.PI / 4f) * 100 + 65);
                    piece.transform.localScale = Vector3.one;
                    // The eight pillars grow to full size over the first third of a second.
                    Art.Fit(piece, new Vector2(65, 130) * Mathf.Min(1, age * 3f));
                    piece.color = new Color(.7f, .9f, 1f, .65f * visibility);
                    // Sorted by the pillar's world base height, so pillars layer correctly with
                    // other depth-sorted objects.
                    piece.sortingOrder = Depth.Of(transform.position.y + piece.transform.localPosition.y - 65f);
                }
            }
        }
    }
}
