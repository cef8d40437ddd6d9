/*
 * Runs one enemy's per-frame AI, from setup to its attacks. Setup fills health, speed, armor,
 * scale and visuals from a profile before the first Tick. Tick moves the foe through a small state
 * machine: Chase, then an Attack windup counted down in timer, then PerformAttack, then Recover.
 * Earlier branches preempt that loop for training dummies, finale transitions, mini-bosses, frost,
 * charges, stranding and stagger. Elite affixes, the JSON-driven mini-bosses and the three-form
 * carnage finale live in later sections of the same class. They share timer, attackKind, attacks,
 * phase and state with the ordinary loop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Position is written during chase when a ranged foe is inside reach, and the next approach
    /// tick sets the state back to Chase. Idle is set only when a mini-boss definition loads.
    /// </summary>
    public enum FoeState { Idle, Chase, Position, Attack, Recover }

    public class Foe : Actor
    {
        /// <summary>
        /// level feeds the elite health floor and affix damage. phase starts at 1 and only rises,
        /// through CheckPhase, the mini-boss tick or a finale form change.
        /// </summary>
        public int level = 1, phase = 1;
        public FoeProfile profile;
        public FoeState state;
        public Vector2 targetPoint;
        /// <summary>
        /// While blockTime is positive, TakeDamage cuts frontal hits to 35%. While frostStun is
        /// positive, the foe stands still and a non-boss drops an attack in progress.
        /// </summary>
        public float blockTime, frostStun;
        public string displayName; public bool elite, fodder, practice, trainingDummy;
        public float moveSpeed = 105;
        /// <summary>
        /// timer serves as the windup countdown in Attack, the rest period in Recover, and the gate
        /// that keeps Chase from starting a new attack too soon. telegraph counts down against
        /// telegraphLength to fill the warning marker.
        /// </summary>
        float timer, navigationTimer, telegraph, telegraphLength = .65f, repositionTime;
        Vector2 navigationGoal;
        /// <summary>
        /// attacks counts every committed attack. attackKind is derived from it modulo the foe's
        /// pattern length and picks the variant PerformAttack runs.
        /// </summary>
        int attackKind, attacks; float chargeTime;
        Vector2 chargeDirection; bool chargeHit;
        SpriteRenderer warning;
        /// <summary>
        /// seed is picked once in Setup, from 0 to 999. It offsets start timers, replanning
        /// intervals, flank side, approach angle and affix pulse, so that foes spawned together
        /// don't act in lockstep.
        /// </summary>
        int seed;
        List<Vector2> path = new List<Vector2>();
        /// <summary>
        /// lastGap starts at float.MaxValue. The first progress check therefore counts as progress,
        /// because MaxValue minus 6 still rounds to MaxValue.
        /// </summary>
        float stranded, unreachable, lastGap = float.MaxValue;
        /// <summary>
        /// Kinds in this set, and the operative, courier and ritualist sprites, have their library
        /// sprite scale replaced with 1 in Setup.
        /// </summary>
        static readonly HashSet<string> GatewayKinds = new HashSet<string>
        {"broadcast_drone","forge_crawler","purge_hound","reality_shard","purge_marshal","build_overseer","architect","carnage","signal_relay"};

        /// <summary>
        /// fox_mage counts as ranged even if its profile flag is off. Ranged changes destination
        /// choice, post-attack repositioning and the Position state.
        /// </summary>
        public bool Ranged => kind == "fox_mage" || profile.ranged;
        public bool Charging => chargeTime > 0;
        /// <summary>
        /// These hit radii are larger than the movement radius set in Setup: 48 against 30 for the
        /// titan, 35 against 24 for carnage, and 26 against 16 otherwise.
        /// </summary>
        public float HitRadius => kind == "patchwork_titan" ? 48 : kind == "carnage" ? 35 : 26;

        /// <summary>
        /// Must run before the first Tick, because it assigns game and profile, which Tick and
        /// every attack read. The steps are: core stats from the profile, then bear-boss overrides,
        /// scale and sprite, finale or mini-boss configuration, boss rim glow, and last the hidden
        /// warning renderer.
        /// </summary>
        public void Setup(Game g, string foeKind, bool isBoss, int foeLevel)
        {
            game = g; kind = foeKind; boss = isBoss || GameData.IsMiniBoss(foeKind); level = foeLevel;
            // The start timer is seed % 7 * .07, between 0 and .42 s. For example, seed 13 gives
            // 13 % 7 = 6, so the first attack waits .42 s.
            seed = Random.Range(0, 1000);
            profile = GameData.Profile(kind);
            maxHp = profile.hp; moveSpeed = profile.speed; armor = profile.armor;
            // A boss bear replaces the profile's health and speed outright, so anything scaled
            // earlier from the profile is overwritten.
            if (isBoss && kind == "bear") { maxHp = 1300; moveSpeed = 100; }
            hp = maxHp; timer = seed % 7 * .07f;
            radius = kind == "patchwork_titan" ? 30 : kind == "carnage" ? 24 : 16;
            shadowSize = kind == "patchwork_titan" ? 185 : 65; moveSpeedForAnim = moveSpeed;
            displayName = profile.name; if (isBoss && kind == "bear") displayName = "ASHEN WARDEN";
            tint = profile.color;
            string spriteName = profile.sprite;
            // On stage 0 the boss bear swaps both its sprite and its display name. That sprite
            // name is matched again further down to pick its scale.
            if (isBoss && kind == "bear" && g.stage == 0) { spriteName = "sam_warden69"; displayName = "SAM / THE ASHEN WARDEN"; }
            // Scale is worked out in two parts. A base taken from the sprite library, with
            // overrides, is multiplied by an appearance factor that defaults to 1.1.
            float baseScale = SpriteLibrary.Get(spriteName).scale;
            if (spriteName == "operative" || spriteName == "courier" || spriteName == "ritualist" || GatewayKinds.Contains(kind)) baseScale = 1f;
            float appearance = 1.1f;
            // The first matching branch wins, so a kind listed here skips the generic boss
            // multiplier. For example, a plain boss whose sprite scale is .8 ends at .8 × 1.65 ×
            // 1.1 ≈ 1.45.
            if (kind == "patchwork_titan") { baseScale = 1.85f; appearance = 1.07f; }
            else if (kind == "codebreaker") appearance = 1f;
            else if (kind == "carnage") { baseScale = 1.4598691f; appearance = 1.07f; }
            else if (GameData.IsMiniBoss(kind)) baseScale = 1.35f;
            else if (spriteName == "sam_warden69") baseScale = 1f;
            else if (boss) baseScale *= 1.65f;
            SetupVisuals(spriteName, baseScale * appearance);
            // ConfigureFinale runs only for a carnage boss. It rescales maxHp from the values just
            // set, so it has to follow the profile assignment.
            if (IsFinale) ConfigureFinale();
            if (GameData.IsMiniBoss(kind)) SetupMiniBoss();
            // Each boss gets its own property block with _RimBoost raised, so the shared material
            // is left alone.
            if (boss) { glowStrength = 1.15f; var block = new MaterialPropertyBlock(); body.GetPropertyBlock(block); block.SetFloat("_RimBoost", 1.2f); body.SetPropertyBlock(block); }
            // The warning marker is created hidden. UpdateWarning turns it on only during an
            // Attack windup.
            warning = Art.Renderer(transform, "Warning", Art.Tile(0), Art.AdditiveMat, -30960); warning.enabled = false;
        }

        protected override Color BodyColor => tint;

        /// <summary>
        /// Later finale forms use numbered attack clips when the sprite set has them. Otherwise
        /// attackKind 0 plays "ability" when that clip exists, and every other case falls back to
        /// "attack".
        /// </summary>
        protected override string AttackState =>
            IsFinale && finaleTier > 0 && sprites.Has("attack_" + attackKind + "_S") ? "attack_" + attackKind :
            attackKind == 0 && sprites.Has("ability_S") ? "ability" : "attack";

        /// <summary>
        /// Each branch that ends the frame calls Finish, so animation and the warning marker stay
        /// current even when the AI stops early. The order of the early exits sets priority: dummy,
        /// finale transition, mini-boss, frost, no hero, charge, stranded, stagger, then Attack,
        /// Recover and Chase.
        /// </summary>
        public void Tick(float dt)
        {
            if (trainingDummy)
            {
                // A training dummy still ticks its base actor state and animation, but every
                // source of motion, including knockback, is zeroed each frame.
                TickActor(dt); velocity = Vector2.zero; recoil = knock = Vector2.zero; UpdateAnimation(dt); return;
            }
            TickActor(dt);
            // A zero-length travel call still advances the travel tracking by dt even on frames
            // where the foe does not move.
            TrackTravel(Vector2.zero, dt);
            // TickFinale returns true only while a form transition is pending. All other AI is
            // suspended then, so the transition visuals play out undisturbed.
            if (IsFinale && TickFinale(dt)) { velocity=Vector2.zero; Finish(dt); return; }
            TickAffixes(dt);
            // These debuffs decay here, before any exit below, so they wear off even while the foe
            // is frozen, charging or stranded. Marks reset to zero once their timer runs out.
            lureTime = Mathf.Max(0, lureTime - dt); frostGuard = Mathf.Max(0, frostGuard - dt); markTime = Mathf.Max(0, markTime - dt);
            if (markTime <= 0) marks = 0;
            UpdateOutline();
            repositionTime = Mathf.Max(0, repositionTime - dt);
            chill=Mathf.Max(0,chill-dt);
            Hero hero = game.hero;
            // A loaded mini-boss definition routes the whole frame to TickMiniBoss, which runs its
            // own frost, phase and movement rules.
            if (miniDef != null && !dead)
            {
                if (hero == null || hero.dead) velocity = Vector2.zero; else TickMiniBoss(dt);
                Finish(dt); return;
            }
            // Ice halts movement and interrupts ordinary attacks; a boss keeps its committed attack.
            if (frostStun > 0)
            {
                frostStun = Mathf.Max(0, frostStun - dt);
                velocity = Vector2.zero;
                // The .45 s Recover with a cleared telegraph hides the warning marker at once.
                // Bosses keep Attack, so their windup timer simply resumes after the freeze.
                if (!boss && state == FoeState.Attack) { state = FoeState.Recover; timer = .45f; attackAnim = 0; telegraph = 0; }
                Finish(dt);
                return;
            }
            if (hero == null || hero.dead) { velocity = Vector2.zero; Finish(dt); return; }
            // The charge moves at a fixed 420 px/s. It can hit at most once, because chargeHit
            // latches on the first contact within 65 px that has line of sight. The frost branch
            // above pauses the remaining charge time.
            if (chargeTime > 0)
            {
                chargeTime -= dt; velocity = chargeDirection * 420; Step(dt);
                if (!chargeHit && Vector2.Distance(Position, hero.Position) < 65 && game.world.ClearSight(Position, hero.Position))
                { chargeHit = true; hero.TakeDamage(profile.damage, Position); hero.knock = chargeDirection * 300; }
                Finish(dt); return;
            }
            Vector2 toHero = hero.Position - Position; float distance = toHero.magnitude;
            // Only non-bosses can become stranded. The counter builds while the hero is more than
            // 1100 px away and clears on any frame closer than that.
            if (distance > 1100 && !boss)
            {
                stranded += dt;
                // Recover stock enemies that found a gap in the art instead of leaving a fight unresolved.
                if (stranded > 4 && game.encounterActive)
                {
                    // Relocation lands on walkable ground near a random point 140 px from the
                    // objective. It happens only while an encounter is active.
                    Position = game.world.NearestWalkable(game.ObjectivePosition() + V.FromAngle(Random.value * Mathf.PI*2) * 140);
                    stranded = 0;
                }
                velocity = Vector2.zero;
                Finish(dt); return;
            }
            stranded = 0;
            // Facing stays locked during an attack windup or animation, so the attack direction
            // set at commit time is not dragged around by the hero.
            if (state != FoeState.Attack && attackAnim <= 0 && distance > .01f) facing = toHero / distance;
            timer -= dt; blockTime = Mathf.Max(0, blockTime - dt);
            // While staggered, the foe only drifts with its knockback. The attack timer above
            // keeps counting down, so a foe can commit right after recovering.
            if (stagger > 0)
            {
                velocity = knock; Step(dt); Finish(dt); return;
            }
            // Ordinary bosses and the first finale form use health-based phases here. Later finale
            // forms handle phase in TickFinale.
            if (boss && !(IsFinale && finaleTier > 0)) CheckPhase();
            TickCodebreaker(dt);
            if (state == FoeState.Attack)
            {
                // The foe brakes at moveSpeed × 12 px/s². At speed 105 that is 1260 px/s², which
                // stops it from full speed in about .08 s.
                velocity = Vector2.MoveTowards(velocity, Vector2.zero, moveSpeed * 12 * dt); Step(dt);
                telegraph = Mathf.Max(0, telegraph - dt);
                if (timer <= 0)
                {
                    // timer is overwritten by the recovery rules below, in order, and the last
                    // match wins. A non-boss with seed 6 rests .85 + (6 % 4) × .08 = 1.01 s. A
                    // phase 2 boss rests 1.1 / 2 = .55 s.
                    timer = 0; PerformAttack(); state = FoeState.Recover;
                    // PerformAttack can set timer during a finale attack, for example the dragon's
                    // star at 2.2 s. Max keeps that longer value over the form's floor.
                    if (IsFinale) timer = finaleTier == 2 ? Mathf.Max(timer, .8f) : Mathf.Max(timer, 1.35f);
                    else timer = !boss ? .85f + (seed % 4) * .08f : 1.1f / phase;
                    if (kind == "codebreaker") timer = Mathf.Max(.6f, 1.05f - (phase - 1) * .2f);
                    if (GameData.IsMiniBoss(kind)) timer = .75f;
                    // Ranged non-bosses also hold off a new attack for .45 s after recovery ends,
                    // which gives them time to move to a new position.
                    if (Ranged && !boss) repositionTime = timer + .45f;
                }
                Finish(dt); return;
            }
            if (state == FoeState.Recover)
            {
                velocity = Vector2.zero;
                // Recovery keeps the foe still until timer runs out. The next tick then goes
                // through the Chase logic below.
                if (timer <= 0) state = FoeState.Chase;
                Finish(dt); return;
            }
            state = FoeState.Chase;
            float reach = profile.reach;
            // The boss's charge begins at 250 px and is still dangerous at the old melee range.
            if (boss && kind == "bear") reach = 250;
            // The Dragon opens from across the arena, but long patterns are capacity-limited.
            if (IsFinale && finaleTier > 0) reach = 380;
            // All five gates must pass: inside reach, timer expired, no repositioning pause, a
            // non-negative speed, and permission from game.CanCommit.
            if (distance < reach && timer <= 0 && repositionTime <= 0 && moveSpeed >= 0 && game.CanCommit(this))
            {
                // attacks is incremented before the modulo, so with a pattern of 3 the sequence
                // runs 1, 2, 0, 1, 2, 0. The codebreaker cycles 5 kinds and mini-bosses cycle 4.
                state = FoeState.Attack; attacks++; attackKind = attacks % (kind == "codebreaker" ? 5 : GameData.IsMiniBoss(kind) ? 4 : 3);
                // targetPoint freezes the hero's position at commit time. Ground attacks aim there
                // even if the hero moves during the windup.
                targetPoint = hero.Position; timer = profile.windup;
                // The codebreaker's windup shrinks .06 s per phase, but never below .65 s.
                if (kind == "codebreaker") timer = Mathf.Max(.65f, timer - (phase - 1) * .06f);
                // Boss attacks read like deliberate commands, not ordinary enemy swings.
                if (boss && (kind == "bear" || kind == "patchwork_titan")) timer = .9f;
                // PrepareFinale can replace attackKind and timer, or refuse when stamina is short.
                // A refusal leaves the Recover state that Exhausted set, with attacks already
                // incremented.
                if (IsFinale && !PrepareFinale()) { Finish(dt); return; }
                // telegraphLength is fixed at the final windup, so the warning fill runs from 0 to
                // 1 over exactly the time until the attack fires.
                telegraph = telegraphLength = timer;
                // The attack animation lasts .36 s beyond the windup, so it covers the strike
                // itself.
                BeginAttack((targetPoint - Position).normalized, timer + .36f, timer);
                // Foes drawn with the ritualist sprite request the "angela" cast effect. All
                // others pass their kind.
                game.CastEffect(Position, attackFacing, profile.sprite=="ritualist"?"angela":kind, timer, this);
                // Shield, shock and enforcer roles block throughout their windup. Wolves block
                // only on every third attack.
                if (profile.role == "shield" || profile.role == "shock" || profile.role == "enforcer") blockTime = timer;
                if (kind == "wolf" && attacks % 3 == 0) blockTime = timer;
                Finish(dt); return;
            }
            // A foe with zero or negative speed stands its ground. It can still attack, provided
            // the hero comes within reach.
            if (moveSpeed <= 0)
            {
                velocity = Vector2.zero; Finish(dt); return;
            }
            // Replanning runs every .35 to .6 s; the seed adds up to .25 s so that nearby foes do
            // not pathfind on the same frame.
            navigationTimer -= dt;
            if (navigationTimer <= 0)
            {
                navigationTimer = .35f + (seed % 11) * .025f;
                // While lured, a non-boss paths to lurePos. Otherwise Destination chooses an
                // approach point around the hero.
                navigationGoal=lureTime>0&&!boss?lurePos:Destination(hero.Position, reach);
                path = game.world.FindPath(Position, navigationGoal, false);
                float gap = Vector2.Distance(Position, hero.Position);
                // A check counts as progress with line of sight to the hero, or when the gap has
                // shrunk by at least 6 px since the last check. Otherwise the interval just set is
                // added to unreachable. After 5 s of no progress, a non-boss is relocated near the
                // objective.
                bool canMove = game.world.ClearSight(Position, hero.Position) || gap <= lastGap - 6;
                unreachable = canMove ? 0 : unreachable + navigationTimer;
                lastGap = gap;
                if (unreachable > 5 && game.encounterActive && !boss)
                {
                    Position = game.world.NearestWalkable(game.ObjectivePosition() + V.FromAngle(Random.value * Mathf.PI*2) * 140);
                    game.Burst(Position+new Vector2(0,50),60,new Color(1,.4f,.15f),.4f,2);
                    unreachable = 0;
                }
            }
            // Without a path the foe heads straight at navigationGoal. With one, waypoints closer
            // than 30 px are dropped, but the last is kept. The foe also aims one waypoint ahead
            // once the current one is within 45 px.
            Vector2 step = navigationGoal;
            if (path.Count > 0)
            {
                while (path.Count > 1 && Vector2.Distance(Position, path[0]) < 30) path.RemoveAt(0);
                step = path[0];
                if (path.Count > 1 && Vector2.Distance(Position, step) < 45) step = path[1];
            }
            Vector2 to = step - Position; Vector2 direction = to.normalized;
            if (Ranged && distance < reach) state = FoeState.Position;
            // Direction is zeroed within 16 px of the step point, so the foe does not jitter
            // around it. Separation and knockback can still move it.
            if (Vector2.Distance(step, Position) < 16) direction = Vector2.zero;
            Vector2 separation = Vector2.zero;
            // Each live neighbour closer than 55 px pushes the foe away, more strongly the closer
            // it is. A neighbour at 15 px adds (55 − 15) / 40 = 1 unit of push. One at 55 px adds
            // nothing, and one closer than 1 px is skipped to avoid dividing by almost zero.
            foreach (var other in game.NearbyEnemies(Position)) if (other != this && !other.dead)
            {
                Vector2 away = Position - other.Position; float d = away.magnitude;
                if (d < 55 && d > 1) separation += away / d * (55 - d) / 40;
            }
            // Knockback is added after scaling by speed, so it is not reduced by the speed limit
            // on steering.
            velocity = V.Limit(direction + separation) * moveSpeed + knock;
            // Chill slows bosses by 15% and others by 45%. Fanatics below 45% health then gain 20%
            // speed on top.
            if (chill > 0) velocity *= boss ? .85f : .55f;
            if (profile.role == "fanatic" && hp < maxHp * .45f) velocity *= 1.2f;
            Step(dt); Finish(dt);
        }

        /// <summary>
        /// Movement goes through world.Move with the collision radius. The travel tracker gets the
        /// displacement actually achieved, not the one requested.
        /// </summary>
        void Step(float dt) { Vector2 before = Position; Position = game.world.Move(Position, velocity * dt, radius); TrackTravel(Position - before, dt); }
        void Finish(float dt) { UpdateAnimation(dt); UpdateWarning(); }

        /// <summary>
        /// Returns the point this foe paths toward. Bosses and immobile foes head straight at the
        /// target, with one exception: a codebreaker boss that can see it first tries an evasive
        /// point. Without line of sight the target itself is returned, and the pathfinder finds a
        /// way around cover.
        /// </summary>
        Vector2 Destination(Vector2 target, float reach)
        {
            if (kind == "codebreaker" && boss && game.world.ClearSight(Position, target))
            {
                Vector2 awayDirection=(Position-target).normalized;
                // The evade point lies 265 px from the target, at the away direction turned .35
                // rad. The side alternates with whether attacks is even or odd.
                Vector2 evade=target+V.Rotated(awayDirection,attacks%2==0?.35f:-.35f)*265;
                if (game.world.Walkable(evade) && game.world.ClearSight(Position, evade)) return evade;
            }
            if (boss || moveSpeed <= 0) return target;
            // Without a clear line to the target, head straight for it and let pathfinding round the cover.
            if (!game.world.ClearSight(Position, target)) return target;
            // Different seeds approach from opposite sides and keep every role from stacking up.
            float side = seed % 2 == 0 ? 1 : -1;
            if (Ranged)
            {
                // Mages keep reachable ground between standoff and close control. Never
                // let flanking choose a line blocked by the arena art.
                float combatRange = Mathf.Clamp(reach * .72f, 190, 320);
                Vector2 awayDirection = (Position - target).normalized;
                Vector2 flank = target + V.FromAngle(V.Angle(awayDirection) + side * .30f) * combatRange;
                if (game.world.Walkable(flank) && game.world.ClearSight(Position, flank)) return flank;
                // If the flank point is unwalkable or blocked from view, the fallback sits 100 px
                // to one side of the target, at right angles to the line between foe and target.
                return target + V.Orthogonal(awayDirection) * side * 100;
            }
            // Melee foes spread over eight approach angles chosen by seed % 8. Their ring radius
            // is 72% of reach but at most 110 px. Reach 90 gives 64.8 px.
            float angle = seed % 8 * Mathf.PI*2/8;
            Vector2 destination = target + V.FromAngle(angle) * Mathf.Min(reach * .72f, 110);
            // An unwalkable approach point falls back to the target itself.
            return game.world.Walkable(destination) ? destination : target;
        }

        /// <summary>
        /// Phase is 2 below 65% health and 3 below 30%, and it never goes down. One heavy hit can
        /// jump straight from 1 to 3, which fires this once with the higher value.
        /// </summary>
        void CheckPhase()
        {
            int next = hp < maxHp * .3f ? 3 : hp < maxHp * .65f ? 2 : 1;
            if (next <= phase) return;
            phase = next; game.Toast(displayName + " • Phase " + phase); game.sound.Play("boss");
            if (kind == "codebreaker")
            {
                // Respond immediately, refill reinforcements, and keep it readable.
                state = FoeState.Recover; timer = 1.2f; invincible = 1; telegraph = 0; attackAnim = 0;
                QueueRoboticFighters(phase + 1); return;
            }
            string[] summons = kind == "purge_marshal" ? new[] { "broadcast_drone", "purge_hound" } : kind == "build_overseer" ? new[] { "forge_crawler", "binding_technician" } : kind == "architect" ? new[] { "reality_shard", "broadcast_drone" } : kind == "carnage" ? new[] { "hollow_echo", "anchor_cultist" } : null;
            // These bosses summon one minion per phase, alternating through their pair. The
            // minions are spaced evenly on a 230 px ring; in phase 2 they land on opposite sides.
            if (summons != null) { invincible = .8f; for (int i = 0; i < phase; i++) game.SpawnEnemy(summons[i % summons.Length], Position + V.FromAngle(i * Mathf.PI * 2 / phase) * 230, false); return; }
            // Other bosses that are not mini-bosses spawn phase + 1 minions, a fox_mage first and
            // wolves after it. They sit at quarter-turn slots on a 160 px ring, so phase 3 fills
            // all four.
            if (!GameData.IsMiniBoss(kind)) for (int i = 0; i < phase + 1; i++)
                    game.SpawnEnemy(i == 0 ? "fox_mage" : "wolf", Position + V.FromAngle(i * Mathf.PI * 2 / 4) * 160, false);
            // Every path that reaches this line adds one rift zone per phase. Their angles are
            // stepped by 2.1 rad and they sit 200 px out.
            for (int i = 0; i < phase; i++) game.Zone(Position + V.FromAngle(i * 2.1f) * 200, 95, 15, 1.4f, 8, true, "rift");
            if (kind == "patchwork_titan") { game.Zone(Position, 230, 34, 1.25f, .3f, true, "slam"); game.ImpactShake(.4f); }
        }

        /// <summary>
        /// Called once when the windup timer expires. It dispatches on the profile role, or to the
        /// finale attacks. Most melee roles test distance, a facing cone given by a dot product,
        /// and line of sight before they damage the hero. Ranged and area roles spawn projectiles
        /// or zones through game.
        /// </summary>
        void PerformAttack()
        {
            if (IsFinale) { FinaleAttack(); return; }
            facing = attackFacing;
            switch (profile.role)
            {
                // Fires a three-shot fan .17 rad apart. Every third attack also places a rift at
                // the committed target point.
                case "identity_echo": { float[] echoSpread = { -.17f, 0, .17f }; for (int i = 0; i < 3; i++) game.Shoot(Position + attackFacing * 28, V.Rotated(attackFacing, echoSpread[i]), profile.damage, true, 0, false, "seltavik"); if (attacks % 3 == 0) game.Zone(targetPoint, 85, 35, 1.25f, .25f, true, "rift", null); game.sound.Play("shot"); return; }
                case "wolf":
                    // The wolf's bite ignores profile damage and always deals 16. It lands within
                    // 105 px and inside a wide cone (dot above .25), and it knocks the hero back
                    // only on attackKind 0.
                    if (Vector2.Distance(Position, game.hero.Position) < 105 && Vector2.Dot(attackFacing, (game.hero.Position - Position).normalized) > .25f && game.world.ClearSight(Position, game.hero.Position))
                    {
                        game.hero.TakeDamage(16, Position); if (attackKind == 0) game.hero.knock = attackFacing * 240;
                    }
                    game.Burst(Position + attackFacing * 45 + new Vector2(0, 40), 65, new Color(1, .75f, .5f), .26f, 10, V.Angle(attackFacing));
                    break;
                case "gamer":
                    // Kind 0 is a 112 px nova around the gamer at 1.3× damage. The other kinds are
                    // a frontal swing that reaches 108 px.
                    if (attackKind == 0) { game.Zone(Position, 112, profile.damage * 1.3f, .55f, .25f, true, "nova", null); game.Burst(Position + new Vector2(0, 55), 90, V.Hex("ff3a5c"), .5f, 5); break; }
                    if (Vector2.Distance(Position, game.hero.Position) < 108 && Vector2.Dot(attackFacing, (game.hero.Position - Position).normalized) > .2f && game.world.ClearSight(Position, game.hero.Position)) game.hero.TakeDamage(profile.damage, Position);
                    game.Burst(Position + attackFacing * 48 + new Vector2(0, 45), 70, V.Hex("ff3a5c"), .3f, 10, V.Angle(attackFacing));
                    break;
                case "enforcer":
                    if (attackKind == 0)
                    {
                        game.Zone(Position, 150, profile.damage * .9f, .6f, .25f, true, "nova", null);
                        // The enforcer's nova also gives nearby non-boss allies, within 220 px, at
                        // least .8 s of frontal blocking.
                        foreach (Foe ally in game.Enemies()) if (ally != this && !ally.boss && Vector2.Distance(ally.Position, Position) < 220) ally.blockTime = Mathf.Max(ally.blockTime, .8f);
                        game.Burst(Position + new Vector2(0, 55), 140, V.Hex("ff2a3a"), .6f, 4);
                    }
                    else
                    {
                        if (Vector2.Distance(Position, game.hero.Position) < 122 && Vector2.Dot(attackFacing, (game.hero.Position - Position).normalized) > .35f && game.world.ClearSight(Position, game.hero.Position))
                        {
                            game.hero.TakeDamage(profile.damage, Position); game.hero.knock = attackFacing * 190;
                        }
                        game.Burst(Position + attackFacing * 52 + new Vector2(0, 45), 75, V.Hex("ff3a3a"), .32f, 10, V.Angle(attackFacing));
                    }
                    break;
                case "trooper":
                    if (attackKind == 0)
                    {
                        float[] spread = { -.09f, 0, .09f }; for (int i = 0; i < 3; i++) game.Shoot(Position + attackFacing * 28, V.Rotated(attackFacing, spread[i]), profile.damage * .8f, true, 0, false, kind);
                    }
                    else game.Shoot(Position + attackFacing * 28, attackFacing, profile.damage, true, 0, false, kind);
                    // Zeroing navigationTimer makes the trooper replan on its next chase tick, so
                    // it moves right after firing.
                    navigationTimer = 0; break;
                case "fox":
                    // Every third attack drops a fixed-damage rift at the committed point. The
                    // others fire a single shot with 17 damage.
                    if (attacks % 3 == 0) game.Zone(targetPoint, 95, 17, 0.8f, 2, true, "rift");
                    else game.Shoot(Position + attackFacing * 22, attackFacing, 17, true, 2, false, kind);
                    break;
                case "bear":
                    // The boss bear uses BearBoss. An ordinary bear charges on attackKind 2 and
                    // slams 50 px ahead otherwise.
                    if (boss) { BearBoss(Position, attackFacing); break; }
                    if (attackKind == 2) { Charge(attackFacing, .48f); break; }
                    game.Zone(Position + attackFacing * 50, 120, 28, .35f, .2f, true, "slam"); break;
                case "titan":
                    switch (attackKind)
                    {
                        // The titan's slam at the target grows with phase. In phase 2 it has
                        // radius 160 and 38 damage.
                        case 0: game.Zone(targetPoint, 130 + phase * 15, 30 + phase * 4, .35f, .25f, true, "slam"); break;
                        case 1:
                            game.Burst(Position + attackFacing * 90 + new Vector2(0, 145), 90, new Color(1, .6f, .25f), .65f, 2, V.Angle(attackFacing));
                            for (int i = -2; i <= 2; i++) game.Shoot(Position + attackFacing * 90, V.Rotated(attackFacing, i * .2f), 20, true, 0, false, kind);
                            break;
                        // Three slams march outward at 75, 155 and 235 px, each one larger and
                        // later than the one before.
                        default: for (int i = 0; i < 3; i++) game.Zone(Position + attackFacing * (75 + i * 80), 70 + i * 15, 22, .3f + i * .15f, .3f, true,
                                    "slam"); break;
                    }
                    break;
                case "shock": case "shield":
                    if (Vector2.Distance(Position, game.hero.Position) < 118 && Vector2.Dot(attackFacing, (game.hero.Position - Position).normalized) > .4f && game.world.ClearSight(Position, game.hero.Position))
                    {
                        game.hero.TakeDamage(profile.damage, Position); game.hero.knock = attackFacing * 170;
                    }
                    game.Burst(Position + attackFacing * 48 + new Vector2(0, 44), 70, V.Hex("e8b78b"), .35f, 10, V.Angle(attackFacing));
                    // A shock trooper adds a forward nova on every third attack. A shield trooper
                    // only swings.
                    if (profile.role == "shock" && attacks % 3 == 0) game.Zone(Position + attackFacing * 70, 78, profile.damage * .7f, .55f, .25f, true,
                            "nova");
                    break;
                case "fanatic":
                    // Below 45% health the fanatic hits 20% harder and adds a second, later slam
                    // 155 px ahead.
                    bool frenzy = hp < maxHp * .45f;
                    game.Zone(Position + attackFacing * 65, 110, profile.damage * (frenzy ? 1.2f : 1), .3f, .2f, true,
                        "slam");
                    if (frenzy) game.Zone(Position + attackFacing * 155, 83, profile.damage * .75f, .8f, .2f, true, "slam");
                    break;
                // The rush sets the charge and drops a half-damage slam at its starting point.
                case "rush": Charge(attackFacing, .45f); game.Zone(Position, 72, profile.damage * .5f, .2f, .2f, true, "slam"); break;
                case "sigils": game.Zone(targetPoint, 75, profile.damage, .75f, 1.3f, true, "rift"); if (attacks % 2 == 0) game.Zone(targetPoint + V.Orthogonal(attackFacing) * 100, 66, profile.damage * .7f, 1.15f, .7f, true, "rift"); break;
                case "spread": { float[] spread = { -.24f, 0, .24f }; for (int i = 0; i < 3; i++) game.Shoot(Position + attackFacing * 26, V.Rotated(attackFacing, spread[i]), profile.damage, true, 0, false, kind); } break;
                case "skirmish": game.Shoot(Position + attackFacing * 30, attackFacing, profile.damage, true, 0, false, kind); navigationTimer = 0; break;
                case "precision": game.Shoot(Position + attackFacing * 30, attackFacing, profile.damage, true, 1, false, kind); break;
                case "support":
                    Foe wounded = null; float lowest = 1;
                    // Picks the ally with the lowest health ratio among non-boss allies within 280
                    // px. The ratio must also be below 1, so allies at full health are skipped.
                    foreach (Foe ally in game.Enemies())
                        if (ally != this && !ally.boss && Vector2.Distance(Position, ally.Position) <= 280 && ally.hp / ally.maxHp < lowest)
                        { lowest = ally.hp / ally.maxHp; wounded = ally; }
                    // It heals only when that ally is below 80%, restoring 8% of maxHp, capped at
                    // full. An ally at 40/100 rises to 48. Otherwise the support fires a
                    // projectile.
                    if (wounded != null && lowest < .8f)
                    { wounded.hp = Mathf.Min(wounded.maxHp, wounded.hp + wounded.maxHp * .08f); game.Burst(wounded.Position + new Vector2(0, 48), 80, V.Hex("79e7bd"), .6f, 6); }
                    else game.Shoot(Position + attackFacing * 26, attackFacing, profile.damage, true, 0, false, kind);
                    break;
                case "echo":
                    int[] sides = { -1, 1 };
                    for (int i = 0; i < 2; i++)
                    {
                        // Two shots leave from points 28 px to either side, each angled .12 rad
                        // outward, at 75% damage.
                        Vector2 origin = Position + V.Orthogonal(attackFacing) * sides[i] * 28;
                        game.Burst(origin + new Vector2(0, 55), 58, V.Hex("b1a0ff"), .5f, 6);
                        game.Shoot(origin, V.Rotated(attackFacing, sides[i] * .12f), profile.damage * .75f, true, 0, false, kind);
                    }
                    break;
                case "anchors":
                    // Three rifts sit 85 px around the target at thirds of a turn. Their timing
                    // values step by .2, so they resolve in sequence.
                    for (int i = 0; i < 3; i++) game.Zone(targetPoint + V.FromAngle(i * Mathf.PI * 2 / 3) * 85,
                            65, profile.damage, .65f + i * .2f, .8f, true, "rift");
                    break;
                case "relay":
                    game.Zone(targetPoint, 65, profile.damage, 1.3f, .3f, true,
                        "nova"); break;
                case "broadcast":
                    game.Zone(targetPoint, 85, profile.damage, 1, .35f, true,
                        "nova");
                    // Every third broadcast also gives non-boss allies within 230 px, the caster
                    // included, at least .6 s of blocking.
                    if (attacks % 3 == 0) foreach (Foe ally in game.Enemies()) if (!ally.boss && Vector2.Distance(ally.Position, Position) < 230) ally.blockTime = Mathf.Max(ally.blockTime, .6f);
                    break;
                case "crawler": game.Zone(targetPoint, 110, profile.damage, .8f, 1.8f, true, "rift"); Charge(attackFacing, .2f); break;
                case "hound":
                    Charge(attackFacing, .65f); break;
                case "shard":
                    int[] wings = { -1, 1 };
                    // The two wings sit 85 px to either side of the target. Their timing values
                    // are .8 and 1.2.
                    for (int i = 0; i < 2; i++) game.Zone(targetPoint + V.Orthogonal(attackFacing) * wings[i] * 85,
                            65, profile.damage, 1 + wings[i] * .2f, .3f, true, "rift"); break;
                case "marshal":
                    if (attackKind == 0) { for (int i = -2; i <= 2; i++) game.Shoot(Position + attackFacing * 45, V.Rotated(attackFacing, i * .17f), profile.damage, true, 1, false, kind); }
                    else if (attackKind == 1) { for (int i = 0; i < phase + 1; i++) game.Zone(targetPoint + V.FromAngle(i * Mathf.PI * 2 / (phase + 1)) * 100, 72, profile.damage, 1 + i * 0.2f, .3f, true, "nova"); }
                    else Charge(attackFacing, .55f);
                    break;
                case "overseer":
                    // Five slams fill five of six 60° slots, starting at the facing. The sixth
                    // slot is left open.
                    if (attackKind == 0) { for (int i = 0; i < 5; i++) game.Zone(Position + V.FromAngle(i * Mathf.PI * 2 / 6 + V.Angle(attackFacing)) * 190, 70, profile.damage, 0.9f + i * 0.12f, .3f, true, "slam"); }
                    else if (attackKind == 1) { for (int i = 0; i < 3; i++) game.Zone(targetPoint + V.Orthogonal(attackFacing) * (i - 1) * 115, 75, profile.damage, 1, .4f, true, "rift"); }
                    else game.Zone(Position, 135, profile.damage, 1.15f, .3f, true, "nova"); break;
                case "architect":
                    // Seven shots at eighth-turn spacing leave one gap. The pattern turns .22 rad
                    // with each attack.
                    if (attackKind == 0) { for (int i = 0; i < 7; i++) game.Shoot(Position, V.FromAngle(i * Mathf.PI / 4 + attacks * .22f), profile.damage * .7f, true, 2, false, kind); }
                    else if (attackKind == 1) { for (int i = 0; i < phase + 2; i++) game.Zone(targetPoint + V.FromAngle(i * Mathf.PI * 2 / (phase + 3)) * 145, 70, profile.damage, 1.05f + i * .13f, .25f, true, "rift"); }
                    else for (int i = 0; i < 4; i++) game.Zone(Position + attackFacing * (90 + i * 105), 74, profile.damage, .85f + i * .23f, .25f, true, "nova");
                    break;
                case "carnage":
                    if (attackKind == 0) { game.Zone(Position + attackFacing * 120f, 190f, profile.damage, 0.35f, .25f, true, "slam"); game.Burst(Position + attackFacing * 110f + new Vector2(0, 60), 150, V.Hex("ffd9a0"), .45f, 10, V.Angle(attackFacing)); }
                    else if (attackKind == 1) { for (int i = -3; i <= 3; i++) game.Shoot(Position + attackFacing * 40, V.Rotated(attackFacing, i * .14f), profile.damage * .8f, true, 2, false, kind); }
                    else { Charge(attackFacing, .55f); for (int i = 0; i < phase + 1; i++) game.Zone(game.hero.Position + V.FromAngle(i * 2.4f) * (60 + i * 40), 80, profile.damage * .8f, 1.1f + i * .2f, .3f, true,
                                "meteor"); }
                    break;
                case "codebreaker": CodebreakerAttack(Position,attackFacing); break;
                case "miniboss_melee":
                    switch (attackKind)
                    {
                        case 0: game.Zone(Position+attackFacing*70,90,profile.damage,.25f,.2f,true,"slam"); break;
                        case 1: game.Zone(targetPoint, 150, profile.damage * 1.4f, 1.05f, .3f, true, "slam"); break;
                        case 2: Charge(attackFacing, .6f); break;
                        default: for (int i = -2; i <= 2; i++) game.Shoot(Position + attackFacing * 30, V.Rotated(attackFacing, i * .2f), profile.damage * .8f, true, 0, false, kind); break;
                    }
                    break;
                case "miniboss_ranged":
                    switch (attackKind)
                    {
                        case 0: game.Shoot(Position + attackFacing * 30, attackFacing, profile.damage, true, 1, false, kind); break;
                        case 1: for (int i = 0; i < 3; i++) game.Zone(targetPoint + V.FromAngle(i * 2.1f) * 90, 75, profile.damage * 1.2f, 1.1f + i * .15f, .3f, true, "rift"); break;
                        case 2:
                            // The blink side is fixed per foe by seed parity. Sweep clips the 220
                            // px jump against walls before the foe is moved.
                            Vector2 sideDirection=V.Orthogonal((game.hero.Position - Position).normalized)*(seed%2==0?1:-1);
                            Vector2 blink = game.world.Sweep(Position, Position + sideDirection * 220, 20);
                            game.Burst(Position + new Vector2(0, 50), 60, tint, .4f, 6); Position = blink; game.Burst(Position + new Vector2(0, 50), 60, tint, .4f, 6);
                            break;
                        default: for (int i = 0; i < 8; i++) game.Shoot(Position, V.FromAngle(i * Mathf.PI / 4 + attacks * .3f), profile.damage * .75f, true, 0, false, kind); break;
                    }
                    break;
            }
        }

        /// <summary>
        /// attackKind 2 charges. The other kinds slam the committed point, with radius and damage
        /// growing by phase, and from phase 2 also slam 80 px ahead.
        /// </summary>
        void BearBoss(Vector2 at, Vector2 aim)
        {
            if (attackKind == 2) { Charge(aim, .55f); return; }
            game.Zone(targetPoint, 115 + phase * 12, 28 + phase * 3, .45f, .25f, true, "slam");
            if (phase >= 2) game.Zone(at + aim * 80, 105, 24, .8f, .25f, true, "slam");
        }
        /// <summary>
        /// Resetting chargeHit lets each new charge deal its contact damage once.
        /// </summary>
        void Charge(Vector2 aim, float time){ chargeDirection = aim; chargeTime = time; chargeHit = false; }

        /// <summary>
        /// Order matters here: finale immunity, mini-boss arena scaling, frontal block, last-struck
        /// tracking, the hero's endgame adjustment, base damage, then practice reporting and potion
        /// drops.
        /// </summary>
        public override void TakeDamage(float amount, Vector2 origin, bool critical = false, string damageType = "physical")
        {
            // While a form transition is pending, finaleNext is at least 0 and every hit is
            // ignored.
            if (IsFinale && finaleNext >= 0) return;
            // MiniDamage returns 0 while the arena is unlocked, so the foe cannot be hurt before
            // the fight starts.
            if (miniDef != null) { amount=MiniDamage(amount); if(amount<=0)return; }
            // Shields absorb the frontal arc only; flanking a shield-bearer matters.
            if (blockTime > 0 && damageType != "burn" && Vector2.Dot(facing, (origin - Position).normalized) > .35f)
            { amount *= .35f; game.Burst(Position, 34, new Color(.5f, .75f, 1), .25f, 3); }
            // The foe is recorded as last struck only when the damage origin lies within 700 px of
            // the hero. The comparison uses squared distances.
            if (game.hero != null && (origin - game.hero.Position).sqrMagnitude < 700 * 700 && !dead) { game.lastStruck = this; game.lastStruckTime = Time.unscaledTime; }
            if (game.hero != null && !dead) amount = game.hero.EndgameContact(this, amount, critical, damageType);
            float before = hp;
            base.TakeDamage(amount, origin, critical, damageType);
            // Practice targets report the health actually lost. A training dummy is then revived
            // to full, so it never stays dead.
            if (practice) { game.LookoutHit(Mathf.Max(0, before - hp)); if (trainingDummy) { dead = false; hp = maxHp; } }
            CheckPotionMarks();
            // Brief throttling prevents one charged burst from deleting a boss but never blocks kills.
            if (boss) stagger = Mathf.Min(stagger, .035f);
        }

        void UpdateWarning()
        {
            // The marker shows only during a live Attack windup, and it hides in every other case,
            // including death.
            if (telegraph <= 0 || dead || state != FoeState.Attack) { warning.enabled = false; return; }
            float warningSize = kind == "wolf" ? 65 : 105; if (boss) warningSize = 145;
            // fill rises from 0 to 1 as the windup elapses. With telegraph .3 of a .9 s length,
            // fill is .667 and alpha is .25 + .3 = .55.
            float fill = 1 - Mathf.Clamp01(telegraph / Mathf.Max(.01f, telegraphLength));
            warning.enabled = true; warning.sprite = Art.Tile(kind == "wolf" || kind == "carnage" ? 10 : 0);
            warning.transform.localPosition = attackFacing * warningSize * .65f + new Vector2(0, 12);
            warning.transform.localRotation = Quaternion.Euler(0, 0, V.Angle(attackFacing) * Mathf.Rad2Deg);
            Art.Fit(warning, new Vector2(warningSize * 1.8f, warningSize * .85f)); warning.color = new Color(1, .32f, .12f, .25f + fill * .45f);
        }

        void CheckPotionMarks()
        {
            if (!boss) return;
            float ratio = hp / Mathf.Max(1, maxHp);
            // A loop rather than an if, so a single large hit that crosses several BossBar
            // thresholds drops one health potion for each.
            while (potionMarks < BossBar.PotionMarks.Length && ratio <= BossBar.PotionMarks[potionMarks])
            {
                potionMarks++;
                Vector2 spot = game.world.NearestWalkable(Position + V.FromAngle(Random.value * Mathf.PI*2) * 90);
                game.Drop(spot, "health", 0, null, Position);
                game.Burst(Position + new Vector2(0, 80), 70, new Color(1, .3f, .3f), .5f, 2);
                game.sound.Play("drop");
            }
        }

        /// <summary>
        /// Affixes are filled only by MakeElite for non-minion ranks. An empty list makes
        /// TickAffixes return before any effect.
        /// </summary>
        public readonly List<string> affixes = new List<string>();
        static readonly string[] AffixPool = { "molten", "frozen", "plagued", "mortar", "vortex", "fast", "shielding" };
        float affixClock, moltenClock, shieldTime;
        int affixTurn;
        float shieldReady;
        SpriteRenderer eliteRing, shieldBubble, eliteLight;
        MaterialPropertyBlock outlineBlock;
        bool outlined;
        /// <summary>
        /// rank 0, Normal, is the red outline case in UpdateOutline.
        /// </summary>
        public const int Normal = 0, Champion = 1, Rare = 2, Minion = 3;

        public int rank;
        /// <summary>Health thresholds already passed that dropped a potion.</summary>
        public int potionMarks;
        public int marks;
        public float markTime;
        /// <summary>While positive, the foe heads for lurePos instead of the hero.</summary>
        public float lureTime;
        public float frostMeter, frostGuard;
        /// <summary>Point lured foes head toward while lureTime runs.</summary>
        public Vector2 lurePos;
        public bool wildfireSpread;

        /// <summary>
        /// Draws without replacement from a copy of the pool, so no affix repeats. A count above 7
        /// returns all seven.
        /// </summary>
        public static List<string> RollAffixes(int count)
        {
            List<string> pool=new List<string>(AffixPool); List<string> chosen=new List<string>();
            for(int i=0;i<count&&pool.Count>0;i++){int pick=Random.Range(0,pool.Count);chosen.Add(pool[pick]);pool.RemoveAt(pick);}
            return chosen;
        }

        static readonly string[] RareFirst = { "Grim","Ashen","Hollow","Rotting","Gilded","Cinder","Static","Bleak","Feral","Sunken","Iron","Dread" };
        static readonly string[] RareSecond = { "Maw","Howl","Shroud","Fang","Brand","Coil","Spite","Gloom","Wake","Thorn","Pyre","Rift" };
        static readonly string[] RareTitle = { "the Unbroken","the Hungering","the Forsaken","the Blighted","the Relentless","the Cursed","the Ravenous" };
        /// <summary>
        /// Joins a random first word, second word and title with single spaces.
        /// </summary>
        public static string RareName()
        {
            return RareFirst[Random.Range(0, RareFirst.Length)] + " " + RareSecond[Random.Range(0, RareSecond.Length)] + " " + RareTitle[Random.Range(0, RareTitle.Length)];
        }

        /// <summary>Tier hue for the elite ring, the outline and the boss bar.</summary>
        public Color RankColor=>rank==Champion?V.Hex("6f9bff"):rank==Rare?V.Hex("ffd34a"):rank==Minion?V.Hex("d8cfa8"):UI.Paper;

        /// <summary>
        /// Sets rank, scales health and applies pack affixes. The ring and light are created on the
        /// first call and refitted on later ones. Minions get a smaller, dimmer ring and keep their
        /// previous affixes.
        /// </summary>
        public void MakeElite(int newRank, List<string> packAffixes, string name=null)
        {
            rank=newRank; elite=newRank==Champion||newRank==Rare;
            float healthScale = newRank==Rare?3.2f:newRank==Champion?2.4f:1.4f;
            // Elites get at least 300 + 24 per level. A level 5 Champion with 100 health gets
            // max(240, 420) = 420. Minions have no floor.
            maxHp = Mathf.Max(maxHp * healthScale, newRank==Minion?0:300+level*24); hp = maxHp;
            // "fast" multiplies speed by 1.45 and copies it to the animation speed, so walk cycles
            // match the movement.
            if(newRank!=Minion){affixes.Clear();affixes.AddRange(packAffixes);if(affixes.Contains("fast")){moveSpeed*=1.45f;moveSpeedForAnim=moveSpeed;}}
            if(name!=null) displayName=name;
            Color ringColor=RankColor;
            if (eliteRing == null)
            {
                eliteRing = Art.Renderer(transform, "EliteRing", Art.Tile(4), Art.AdditiveMat, -30975);
                eliteLight = Lights.Attach(transform, ringColor, 190, .45f, new Vector2(0, 40));
            }
            Art.Fit(eliteRing, new Vector2(newRank==Minion?80:118, newRank==Minion?38:56));
            eliteRing.color = V.A(ringColor, newRank==Minion?.30f:.6f);
            Lights.Set(eliteLight, ringColor, newRank==Minion?110:190, newRank==Minion?.2f:.45f);
        }

        public string AffixLine()
        {
            // A minion with no affixes shows "Minion", and a normal foe shows nothing. Otherwise
            // ["molten","fast"] becomes "Molten  •  Fast".
            if (affixes.Count == 0) return rank==Minion?"Minion":"";
            List<string> cap = new List<string>();
            foreach (string a in affixes) cap.Add(char.ToUpperInvariant(a[0]) + a.Substring(1));
            return string.Join("  •  ", cap);
        }

        /// <summary>
        /// Rises with stage and level. Stage 2 at level 10 gives 9 + 10 + 6 = 25.
        /// </summary>
        float AffixDamage => 9 + game.stage * 5 + level * .6f;

        /// <summary>
        /// The ring pulse and shield bubble update every tick. Active affixes run only while the
        /// hero is alive and within 900 px. Molten is handled on its own, and the other active
        /// affixes take turns on a shared clock.
        /// </summary>
        void TickAffixes(float dt)
        {
            if (eliteRing != null)
            {
                float pulse = .5f + .5f * Mathf.Sin(Time.time * 4 + seed);
                eliteRing.color = V.A(RankColor, (rank==Minion?.22f:.45f) + .2f * pulse);
                eliteRing.enabled = !dead;
            }
            shieldTime = Mathf.Max(0, shieldTime - dt); shieldReady = Mathf.Max(0, shieldReady - dt);
            if (shieldBubble != null) { shieldBubble.enabled = shieldTime > 0 && !dead; shieldBubble.color = new Color(.55f, .75f, 1, .35f + .15f * Mathf.Sin(Time.time * 9)); }
            if (affixes.Count == 0 || dead) return;
            Hero hero = game.hero; if (hero == null || hero.dead) return;
            float gap = Vector2.Distance(Position, hero.Position);
            if (gap > 900) return;
            float d = AffixDamage;
            if (affixes.Contains("molten"))
            {
                moltenClock -= dt;
                // Molten leaves a fire rift every .45 s while the foe moves faster than 20 px/s
                // (squared speed above 400).
                if (moltenClock <= 0 && velocity.sqrMagnitude > 400) { moltenClock = .45f; game.Zone(Position, 42, d * .45f, .15f, 2.4f, true, "rift", "fire"); }
            }
            affixClock -= dt;
            if (affixClock > 0) return;
            // The interval is 2.2 to 3.2 s, depending on seed. The clock resets before the affix
            // list is checked.
            affixClock = 2.2f + (seed % 5) * .25f;
            // molten and fast are passive, so they are left out of the rotation.
            List<string> ready = affixes.FindAll(a => a != "molten" && a != "fast");
            if (ready.Count == 0) return;
            // Round robin: affixTurn keeps growing, and its remainder picks the next ready affix.
            string picked = ready[affixTurn++ % ready.Count];
            switch (picked)
            {
                case "frozen":
                    for (int i = 0; i < 3; i++) game.Zone(hero.Position + V.FromAngle(i * 2.1f + seed) * Random.Range(40f, 120f), 78, d * 1.3f, 1.6f, .25f, true, "nova", "frost");
                    break;
                case "plagued":
                    game.Zone(hero.Position + Random.insideUnitCircle * 40, 90, d * .5f, .7f, 4.5f, true, "rift", "poison");
                    break;
                case "mortar":
                    // Mortar fires only when the hero is more than 180 px away. It drops one
                    // meteor on the hero and two more 95 px out.
                    if (gap > 180) for (int i = 0; i < 3; i++) game.Zone(hero.Position + V.FromAngle(i * 2.1f) * (i == 0 ? 0 : 95), 70, d * 1.1f, 1.1f + i * .2f, .25f, true, "meteor", null);
                    break;
                case "vortex":
                    if (gap > 150 && gap < 520 && game.world.ClearSight(Position, hero.Position))
                    {
                        game.Burst(hero.Position + new Vector2(0, 50), 80, new Color(.6f, .35f, 1), .5f, 5);
                        // Vortex pulls the hero to 85 px in front of the foe. It needs the hero
                        // 150 to 520 px away and in clear sight, and Sweep stops the pull at
                        // walls.
                        hero.Position = game.world.Sweep(Position, Position + (hero.Position - Position).normalized * 85, 20);
                        game.Burst(hero.Position + new Vector2(0, 50), 80, new Color(.6f, .35f, 1), .5f, 5);
                        game.sound.Play("portal");
                    }
                    break;
                case "shielding":
                    if (hp < maxHp*.95f && shieldTime <= 0 && shieldReady <= 0)
                    {
                        // Only a genuinely chipped elite shields.
                        shieldTime = 2.2f; shieldReady = 11; invincible = Mathf.Max(invincible, 2.2f);
                        if (shieldBubble == null)
                        {
                            // The bubble renderer is created on first use and reused after that.
                            shieldBubble = Art.Renderer(transform, "Shield", Art.Glow, Art.AdditiveMat, 25995);
                            shieldBubble.transform.localPosition = new Vector3(0, 60); Art.Fit(shieldBubble, new Vector2(150, 170));
                        }
                    }
                    break;
            }
        }

        public override void Die()
        {
            // Before the final form, death starts a transition instead. Base Die is skipped, so
            // the foe stays alive as the next form.
            if (IsFinale && finaleTier < 2 && !dead) { BeginTransition(finaleTier + 1); return; }
            if (!dead && miniDef != null) CleanupMiniBoss(true);
            // The !dead guard keeps a repeated Die call from setting off a second molten burst or
            // repeating mini-boss cleanup.
            if (!dead && affixes.Contains("molten")) game.Zone(Position, 150, AffixDamage * 2.5f, 1.3f, .25f, true, "slam", "fire");
            base.Die(); UpdateOutline();
        }

        void UpdateOutline()
        {
            bool outline = game.hoveredFoe == this && !dead;
            // The property block is written only when the hover state changes.
            if (outline == outlined || body == null) return;
            outlined = outline;
            if (outlineBlock == null) outlineBlock = new MaterialPropertyBlock();
            body.GetPropertyBlock(outlineBlock);
            outlineBlock.SetColor("_OutlineColor", outline ? (rank==0?new Color(1,.25f,.15f,1):V.A(RankColor,1f)) : Color.clear);
            body.SetPropertyBlock(outlineBlock);
        }

        // ---------- bespoke mini-boss controllers ----------
        Dictionary<string, object> miniDef;
        Dictionary<string, object> abilityData;
        int rotationIndex;
        string ability = "";
        /// <summary>
        /// Remaining cooldown per ability key. Entries count down in TickMiniBoss and are cleared
        /// on reset.
        /// </summary>
        readonly Dictionary<string, float> miniCooldowns = new Dictionary<string, float>();
        readonly List<Vector2> destinations=new List<Vector2>();
        readonly List<DamageZone> ownedZones=new List<DamageZone>();
        /// <summary>
        /// Telegraph renderers pooled across frames. marksUsed counts how many are in use this
        /// frame.
        /// </summary>
        readonly List<SpriteRenderer> kitMarks=new List<SpriteRenderer>();
        int marksUsed;
        /// <summary>
        /// actionClock times the current ability, miniRecovery is the gap between abilities,
        /// rushLeft the rush time remaining, and guardTime the damage-reduction window.
        /// </summary>
        float actionClock,miniRecovery,rushLeft,guardTime,miniAge;
        bool released,rushHit;
        MiniArena arena;
        SpriteRenderer guardRing;

        /// <summary>Whether this Foe is one of the bespoke mini-boss controllers rather than a stock enemy in boss form.</summary>
        public bool IsKitMiniBoss => miniDef != null;
        /// <summary>True while the mini-boss arena is locked.</summary>
        public bool ArenaLocked => arena != null && arena.locked;
        /// <summary>
        /// Without a combat_style entry, ranked_tyrant fights in melee and other mini-bosses fight
        /// at range.
        /// </summary>
        bool MeleeStyle => J.S(miniDef,"combat_style",kind=="ranked_tyrant"?"melee":"ranged")=="melee";

        void SetupMiniBoss()
        {
            // If the file or this kind's entry is missing, miniDef stays null and the foe runs the
            // ordinary boss AI.
            Dictionary<string,object> all=Json.Load("narrative/minibosses");
            if(all==null||!J.Has(all,kind))return;
            miniDef=J.Obj(all,kind);displayName=J.S(miniDef,"name",displayName);
            miniRecovery=1.4f;state=FoeState.Idle;
        }
        /// <summary>
        /// Creates the arena on first use. Does nothing for foes without a mini-boss definition.
        /// </summary>
        public void LockArena(){if(miniDef==null)return;if(arena==null)arena=MiniArena.Create(this);arena.Lock();}
        /// <summary>
        /// Reads from the current ability's data. Missing keys return the fallback.
        /// </summary>
        float A(string key,float fallback=0)=>J.F(abilityData,key,fallback);

        /// <summary>
        /// Before the arena locks, the boss idles until the hero steps inside. After that it runs
        /// phase checks, cooldowns, an active rush, an active ability or choosing the next one, and
        /// last pathing toward the hero.
        /// </summary>
        void TickMiniBoss(float dt)
        {
            // Frost only counts down here and blocks choosing abilities. It does not interrupt an
            // ability or rush already running.
            Hero target=game.hero; miniAge+=dt; guardTime=Mathf.Max(0,guardTime-dt);frostStun = Mathf.Max(0, frostStun - dt);
            if(arena==null)arena=MiniArena.Create(this);DrawTelegraph();
            if(!arena.locked)
            {
                velocity=Vector2.zero;
                if(arena.Contains(target.Position)){arena.Lock();game.sound.Play("boss");}
                return;
            }
            // The boss never follows beyond its combat room; a fast player always reaches its fair wall.
            if(!arena.Contains(target.Position)){Vector2 inside=arena.ClampInside(target.Position);if(Vector2.Distance(inside,target.Position)>90){ResetMiniBoss();return;}target.Position=inside;}
            // Mini-boss phases change at 65% and 35%. Each rise emits the story key for the new
            // phase.
            int next=hp/maxHp<.35f?3:hp/maxHp<.65f?2:1;
            if(next>phase){phase=next;game.EmitStory(kind+"_phase"+phase);}
            // The keys are copied first, because the dictionary is written during the loop.
            foreach(string key in new List<string>(miniCooldowns.Keys))miniCooldowns[key]=Mathf.Max(0,miniCooldowns[key]-dt);
            if(rushLeft>0)
            {
                rushLeft=Mathf.Max(0,rushLeft-dt);velocity=chargeDirection*410;
                Vector2 start=Position;Step(dt);
                if(!rushHit&&Vector2.Distance(Position,target.Position)<54)
                {rushHit=true;target.TakeDamage(A("damage"),Position);}
                // The rush ends early when movement this frame was under 40% of the expected 410 ×
                // dt. At dt .016 that is under about 2.6 px, which means a wall stopped it.
                if((Position-start).magnitude<410*dt*.4f)rushLeft=0;
                if(rushLeft<=0){miniRecovery=A("recovery");ability="";state=FoeState.Recover;}
                return;
            }
            if(ability.Length>0)
            {
                velocity=Vector2.zero;actionClock+=dt;
                if(!released&&actionClock>=A("windup")){released=true;ReleaseAbility();}
                // An ability ends after windup plus recovery. A rush started at release keeps it
                // open until the rush is done, and then only a short .18 s gap follows.
                if(released&&rushLeft<=0&&actionClock>=A("windup")+A("recovery")){ability="";state=FoeState.Recover;miniRecovery=.18f;}
                return;
            }
            miniRecovery=Mathf.Max(0,miniRecovery-dt);
            if(frostStun>0||miniRecovery>0){velocity=Vector2.zero;return;}
            Vector2 toHero=target.Position-Position;float distance=toHero.magnitude;
            if(distance>.01f)facing=toHero/distance;
            string chosen=ChooseAbility(distance);
            if(chosen.Length>0){StartAbility(chosen);return;}
            state=FoeState.Chase;navigationTimer-=dt;
            if(navigationTimer<=0)
            {
                navigationTimer=.35f;
                Vector2 goal=target.Position;
                // Ranged mini-bosses back off 145 px when the hero is closer than 175 px, unless
                // that point lies outside the arena.
                if(!MeleeStyle&&distance<175)goal=game.world.NearestWalkable(Position-facing*145);
                if(!arena.Contains(goal))goal=target.Position;
                path=game.world.FindPath(Position,goal,false);
            }
            while(path.Count>0&&Vector2.Distance(Position,path[0])<10)path.RemoveAt(0);
            velocity=path.Count>0?(path[0]-Position).normalized*moveSpeed*(chill>0?.6f:1):Vector2.zero;
            Step(dt);
        }

        void ResetMiniBoss()
        {
            CleanupMiniBoss(false);hp=maxHp;phase=1;ability="";rushLeft=0;guardTime=0;
            miniCooldowns.Clear();miniRecovery=1.4f;arena.Release();
        }

        /// <summary>
        /// Scans the rotation once, starting at rotationIndex, and returns the first ability that
        /// passes every check. It then moves the index past that ability. Rotation [a,b,c] with
        /// index 1 and b cooling down returns c and sets the index to 0. An empty string means
        /// nothing is usable.
        /// </summary>
        string ChooseAbility(float distance)
        {
            List<object> rotation=J.Arr(miniDef,"rotation");Dictionary<string,object> all=J.Obj(miniDef,"abilities");
            for(int i=0;i<rotation.Count;i++)
            {
                int index=(rotationIndex+i)%rotation.Count;
                string candidate=rotation[index].ToString();
                if(miniCooldowns.TryGetValue(candidate,out float cooldown)&&cooldown>0)continue;
                Dictionary<string,object> data=J.Obj(all,candidate);
                if(phase<J.I(data,"min_phase",1))continue;
                if(distance<J.F(data,"min_range")||distance>J.F(data,"max_range",99999))continue;
                // Besides the JSON limits, a few keys carry fixed limits: two need phase 2, the
                // basic attack and the slam have maximum ranges, and the rush needs at least 120
                // px.
                if((candidate=="salt_spray"||candidate=="chat_bomb")&&phase<2)continue;
                if(candidate=="attack"&&distance>(MeleeStyle?115:430))continue;
                if(candidate=="keyboard_slam"&&distance>180)continue;
                if(candidate=="rage_queue_rush"&&distance<120)continue;
                rotationIndex=(index+1)%rotation.Count;return candidate;
            }
            return"";
        }

        void StartAbility(string key)
        {
            // abilityData is copied, so later reads use this ability's values for as long as it
            // runs.
            Hero target=game.hero;ability=key;abilityData=new Dictionary<string,object>(J.Obj(J.Obj(miniDef,"abilities"),key));
            actionClock=0;released=false;state=FoeState.Attack;
            // Phase 3 cuts cooldowns by 22%, so 6 s becomes 4.68 s. The cooldown starts when the
            // ability starts, not when it ends.
            miniCooldowns[key]=A("cooldown")*(phase==3?.78f:1);targetPoint=target.Position;attackFacing=(targetPoint-Position).normalized;facing=attackFacing;
            destinations.Clear();
            if(key=="salt_spray")
            {
                destinations.Add(targetPoint);
                // salt_spray targets the hero's point. In phase 3 it adds a second spot 130 px
                // from the boss, turned .7 rad from the aim.
                if(phase==3)destinations.Add(game.world.NearestWalkable(Position+V.Rotated(attackFacing,.7f)*130));
            }
            else if(key=="chat_bomb"||key=="bonus_freeze"||key=="stock_crash")
            {
                destinations.Add(game.world.NearestWalkable(targetPoint));
                for(int i=0;i<(phase<3?1:2);i++)
                {
                    // Side drops go 145 px out at right angles to the east axis: one side only
                    // before phase 3, both sides in phase 3. A drop is kept only inside the arena.
                    Vector2 side=game.world.NearestWalkable(targetPoint+V.FromAngle(i*Mathf.PI+Mathf.PI/2)*145);
                    if(arena.Contains(side))destinations.Add(side);
                }
            }
            else if(key=="desync_blink"||key=="golden_parachute_barrier")
            {
                for(int i=0;i<8;i++)
                {
                    // Eight candidates 250 px around the target, rotated by miniAge. The first one
                    // that is in the arena, more than 145 px from the hero and in its view wins.
                    // If none qualify, the boss stays where it is.
                    Vector2 blink=game.world.NearestWalkable(targetPoint+V.FromAngle(miniAge+i*Mathf.PI*2/8)*250);
                    if(arena.Contains(blink)&&Vector2.Distance(blink,target.Position)>145&&game.world.ClearSight(blink,target.Position))
                    {destinations.Add(blink);break;}
                }
                if(destinations.Count==0)destinations.Add(Position);
            }
            BeginAttack(attackFacing,A("windup")+A("recovery"),A("windup"));game.sound.Play("spell");
        }

        Color KitColor=>ability=="salt_spray"?V.Hex("9cd747"):V.Hex(J.S(miniDef,"color","ff553f"));
        void OwnedZone(Vector2 at,float radius,float damage,float duration=.2f)
        {
            // Spawns immediately with the short .05 timing, since the windup already played as a
            // telegraph. Zones lasting over a second use the rift look.
            DamageZone zone=game.Zone(at,radius,damage,.05f,duration,true,duration>1?"rift":"slam");
            ownedZones.Add(zone); // Only boss-owned hazards are cleaned after a reset or death.
        }
        void Fire(Vector2 direction,float damage)
        {
            game.Shoot(Position+direction*25,direction,damage,true,1,false,kind);
        }
        void ReleaseAbility()
        {
            // Runs once per ability, when actionClock passes the windup.
            Hero target=game.hero;float damage=A("damage"),radius=A("radius");
            switch(ability)
            {
                case "attack":
                    if(MeleeStyle)
                    {
                        if(Vector2.Distance(target.Position,Position)<radius+22&&Vector2.Dot(attackFacing,(target.Position-Position).normalized)>.15f&&game.world.ClearSight(Position,target.Position))
                        {target.TakeDamage(damage,Position);}
                        game.Burst(Position+attackFacing*45+new Vector2(0,40),65,V.Hex("ff553f"),.25f,3,V.Angle(attackFacing));
                    }
                    else Fire(attackFacing,damage);
                    break;
                case "keyboard_slam":case "contract_cleave":OwnedZone(Position,radius,damage);game.ImpactShake(.25f);break;
                case "salt_spray":foreach(Vector2 point in destinations) OwnedZone(point,radius,damage,2.4f);break;
                case "rage_queue_rush":case "hostile_takeover_dash":
                    // The rush lasts distance / 410 s, capped at .8 s, so it stops near the
                    // committed point. 205 px gives .5 s.
                    chargeDirection=attackFacing;rushLeft=Mathf.Min(.8f,Vector2.Distance(Position,targetPoint)/410);rushHit=false;break;
                case "lag_spike":
                    Fire(attackFacing,damage);
                    if(phase>=2){Fire(V.Rotated(attackFacing,.13f),damage*.65f);Fire(V.Rotated(attackFacing,-.13f),damage*.65f);}
                    break;
                case "chat_bomb":case "stock_crash":foreach(Vector2 point in destinations)OwnedZone(point,radius,damage);break;
                case "bonus_freeze":foreach(Vector2 point in destinations)OwnedZone(point,radius,damage*.3f,2.5f);break;
                case "compliance_field":
                    // Both guard abilities cut incoming damage to 55% for 2.8 s. The field also
                    // leaves a lingering zone around the boss.
                    guardTime=2.8f;OwnedZone(Position,radius,damage,2.8f);break;
                case "golden_parachute_barrier":
                    guardTime=2.8f;game.Burst(Position+new Vector2(0,40),100,KitColor,.6f,3);break;
                case "desync_blink":
                    // Moves to the blink point chosen in StartAbility, with a burst at both ends.
                    game.Burst(Position+new Vector2(0,40),75,V.Hex("d85aff"),.35f,3);Position=destinations[0];
                    game.Burst(Position+new Vector2(0,40),75,V.Hex("d85aff"),.35f,3);break;
            }
            game.sound.Play(ability=="keyboard_slam"?"boss":"spell");
        }

        /// <summary>
        /// Returns 0 until the arena locks. A ranked_tyrant still winding up salt_spray takes 65%,
        /// and guard multiplies by .55 on top, so 100 becomes 35.75.
        /// </summary>
        float MiniDamage(float amount)
        {
            if(arena==null||!arena.locked)return 0;
            if(kind=="ranked_tyrant"&&ability=="salt_spray"&&!released)amount*=.65f;
            if(guardTime>0)amount*=.55f;
            return amount;
        }

        /// <summary>
        /// Expires only zones this boss created. The arena object is destroyed only on death; a
        /// reset keeps it for the next lock.
        /// </summary>
        void CleanupMiniBoss(bool dying)
        {
            foreach(DamageZone zone in ownedZones)if(zone!=null)zone.Expire();
            ownedZones.Clear();
            foreach(SpriteRenderer mark in kitMarks)if(mark!=null)mark.enabled=false;
            if(guardRing!=null)guardRing.enabled=false;
            if(dying&&arena!=null){Destroy(arena.gameObject);arena=null;}
        }
        void OnDestroy(){if(arena!=null)Destroy(arena.gameObject);}

        /// <summary>
        /// Reuses pooled renderers and adds a new one when the frame needs more than exist.
        /// </summary>
        SpriteRenderer Mark(Sprite sprite)
        {
            if(marksUsed>=kitMarks.Count)kitMarks.Add(Art.Renderer(game.world.transform,"MiniTelegraph",sprite,Art.AdditiveMat,-30955));
            SpriteRenderer mark=kitMarks[marksUsed++];mark.sprite=sprite;mark.enabled=true;mark.transform.localRotation=Quaternion.identity;
            return mark;
        }

        /// <summary>
        /// A filled disc plus an edge ring, sized to the ability radius.
        /// </summary>
        void Circle(Vector2 at,float radius,Color fill,Color edge)
        {
            SpriteRenderer fillMark=Mark(Art.Disc);fillMark.transform.position=at;Art.Fit(fillMark,new Vector2(radius*2,radius*2));fillMark.color=fill;
            SpriteRenderer edgeMark=Mark(Art.Ring);edgeMark.transform.position=at;Art.Fit(edgeMark,new Vector2(radius*2,radius*2));edgeMark.color=edge;
        }

        void DrawTelegraph()
        {
            // marksUsed resets each frame. Marks not claimed again are hidden at the end, so
            // telegraphs never linger.
            marksUsed=0;
            if(guardRing==null){guardRing=Art.Renderer(transform,"GuardRing",Art.Ring,Art.AdditiveMat,Depth.Of(Position.y)+2);guardRing.transform.localPosition=new Vector3(0,36);}
            guardRing.enabled=guardTime>0&&!dead;if(guardRing.enabled){Art.Fit(guardRing,new Vector2(128,128));guardRing.color=V.A(V.Hex("ffce73"),.8f);}
            // Telegraphs show only during an unreleased windup.
            if(dead||ability.Length==0||released)
            {
                for(int i=marksUsed;i<kitMarks.Count;i++)kitMarks[i].enabled=false;
                return;
            }
            Color edge=V.A(KitColor,.85f);
            // Fill alpha ramps from .1 to .22 across the windup.
            Color fill=V.A(KitColor,.1f+.12f*Mathf.Clamp01(actionClock/Mathf.Max(.1f,A("windup"))));
            float radius=A("radius");
            switch(ability)
            {
                case "keyboard_slam":case "contract_cleave":case "compliance_field":case "golden_parachute_barrier":Circle(Position,radius,fill,edge);break;
                case "salt_spray":case "chat_bomb":case "desync_blink":case "bonus_freeze":case "stock_crash":
                    foreach(Vector2 point in destinations)Circle(point,radius,fill,edge);break;
                case "rage_queue_rush":case "lag_spike":case "hostile_takeover_dash":
                {
                    // The lane is 80 px longer than the distance to the target, capped at 460 px,
                    // with width twice the radius.
                    float length=Mathf.Min(460,Vector2.Distance(Position,targetPoint)+80);
                    SpriteRenderer lane=Mark(Art.Square);lane.transform.position=Position+attackFacing*length*.5f;
                    lane.transform.localRotation=Quaternion.Euler(0,0,V.Angle(attackFacing)*Mathf.Rad2Deg);Art.Fit(lane,new Vector2(length,radius*2));lane.color=fill;
                    foreach(int side in new[]{-1,1})
                    {
                        SpriteRenderer outline=Mark(Art.Square);outline.transform.position=Position+attackFacing*length*.5f+V.Orthogonal(attackFacing)*radius*side;
                        outline.transform.localRotation=lane.transform.localRotation;Art.Fit(outline,new Vector2(length,2));outline.color=edge;
                    }
                    break;
                }
                case "attack":
                {
                    // A normal swing shows the same short arc it actually covers.
                    SpriteRenderer wedge=Mark(Art.Tile(0));
                    // The melee wedge is 80 px. The ranged basic attack draws a small 36 px muzzle
                    // wedge.
                    float reach=MeleeStyle?80:36;
                    wedge.transform.position=Position+attackFacing*reach*.65f+new Vector2(0,12);
                    wedge.transform.localRotation=Quaternion.Euler(0,0,V.Angle(attackFacing)*Mathf.Rad2Deg);
                    Art.Fit(wedge,new Vector2(reach*1.8f,reach*.85f));
                    wedge.color=edge;
                    break;
                }
            }
            for(int i=marksUsed;i<kitMarks.Count;i++)kitMarks[i].enabled=false;
        }

        // ---------- Level 30 finale ----------
        static Dictionary<string, object> finaleRules;
        static Dictionary<string,object> finalePacing;
        /// <summary>
        /// Both tables are loaded on first access and shared by every foe.
        /// </summary>
        static Dictionary<string,object> Rules=>finaleRules??(finaleRules=J.Obj(Json.LoadAny("narrative/finale")));
        static Dictionary<string,object> Pacing=>finalePacing??(finalePacing=Json.Load("campaign/finale_pacing"));
        /// <summary>
        /// Falls back to 1.8 and is never below .1.
        /// </summary>
        public static float FinalChapterHealthScale=>Mathf.Max(.1f,J.F(Pacing,"ordinary_health_multiplier",1.8f));
        /// <summary>
        /// The per-hero health budget applies only at difficulty 1 or below. Harder settings use 1.
        /// </summary>
        public static float FinalChapterHeroHealthScale(string heroKind)
        {return Prefs.difficulty<=1?Mathf.Max(.1f,J.F(J.Obj(Pacing,"hero_health_budget"),heroKind,1)):1;}
        public static float FinalChapterMinSeconds=>J.F(Pacing,"target_min_seconds",900);
        public static float FinalChapterMaxSeconds=>J.F(Pacing,"target_max_seconds",1500);
        public static float FinaleWatchdogSeconds=>J.F(Pacing,"boss_watchdog_seconds",900);
        /// <summary>
        /// The fixture level is clamped to 1 to 30.
        /// </summary>
        public static int FinalChapterFixtureLevel=>Mathf.Clamp(J.I(Pacing,"fixture_level",30),1,30);
        /// <summary>
        /// finaleNext is -1 when no transition is pending, and otherwise the form being built.
        /// </summary>
        public int finaleTier, finaleNext = -1;
        /// <summary>
        /// stamina starts each form at 100 and is spent by PrepareFinale. Exhaustion refills it.
        /// </summary>
        float finaleBase,finaleDelay,finaleElapsed,stamina=100;
        int patternIndex,summonCount,mutationKills,identityNodes,fusionPhase=1;
        bool conflict;
        /// <summary>
        /// Timed lines for the current transition, fired and removed as elapsed time passes them.
        /// </summary>
        List<(float time,string speaker,string text)> finaleCues=new List<(float,string,string)>();
        SpriteRenderer construct;
        /// <summary>
        /// Only a carnage boss runs the finale. Stock carnage foes use the normal role attack.
        /// </summary>
        public bool IsFinale=>kind=="carnage"&&boss;
        public bool finaleMutation,identityNode;
        Vector2 constructAt;
        readonly List<Foe>roboticFighters=new List<Foe>();
        readonly List<Vector2>reinforcementPads=new List<Vector2>();
        /// <summary>
        /// Robotic fighter deployment for the codebreaker boss. The first wave comes 6 s after the
        /// clock starts.
        /// </summary>
        float reinforcementClock=6f,deploymentWait;
        static Dictionary<string,object> Form(int i)=>J.Obj(J.Arr(Rules,"forms")[i]);
        /// <summary>
        /// Keeps finaleBase so later forms scale from it. Story stage 5, outside the side areas,
        /// multiplies it further. The first form's health multiplier defaults to 1.5.
        /// </summary>
        void ConfigureFinale()
        {
            finaleBase=maxHp;
            if(game.stage==5&&!game.InHaven&&!game.InDeadnet&&!game.InSlam)
            {
                finaleBase*=Mathf.Max(.1f,J.F(Pacing,"finale_base_health_multiplier",1.8f))*FinalChapterHeroHealthScale(game.chosen);
            }
            maxHp=finaleBase*J.F(Form(0),"health",1.5f);hp=maxHp;stamina=100;displayName=FinaleName;
        }
        public string FinaleName=>finaleTier==1?"MECH DRAGON / WORLD EATER":finaleTier==2?"DEADCODE INCARNATE / ERIC ASSIMILATED":"CHAOS, THE SOVEREIGN";
        /// <summary>
        /// Returns false normally, after checking in-form events. Returns true while a transition
        /// plays, and completes it when the delay runs out.
        /// </summary>
        bool TickFinale(float dt)
        {
            if(dead)return false;
            if(finaleNext<0)
            {
                finaleElapsed+=dt;
                // The dragon's targeting conflict triggers once, below 55% health, and changes its
                // attack pattern in PrepareFinale.
                if(finaleTier==1&&hp<maxHp*.55f&&!conflict){conflict=true;game.PriorityStory("finale_system_conflict");game.Toast("SYSTEM CONFLICT / DEADCODE HAS TAKEN TARGETING CONTROL");}
                if(finaleTier==2)
                {
                    // Thresholds come from the rules, with index 1 the lower, phase 3 cut. The
                    // local variable shadows the field, which is set explicitly through
                    // this.phase.
                    List<object> thresholds=J.Arr(Rules,"fusion_thresholds");int phase=hp<maxHp*J.F(thresholds[1])?3:hp<maxHp*J.F(thresholds[0])?2:1;
                    if(phase>fusionPhase)
                    {
                        fusionPhase=phase;patternIndex=0;this.phase=phase;game.Toast("REALITY BLEED / "+(phase==2?"WORLD FRACTURE":"IDENTITY COLLAPSE"));
                        game.PriorityStory("finale_escalate_"+phase);
                        if(phase==3)IdentityCollapse();
                    }
                }
                return false;
            }
            // elapsed counts up as finaleDelay counts down. With a 9 s transition and 6.5 s
            // remaining, elapsed is 2.5.
            float length=J.F(Form(finaleNext-1),"transition",9),elapsed=length-(finaleDelay-=dt);
            // Iterates backwards, so removing a fired cue does not skip the next one.
            for(int i=finaleCues.Count-1;i>=0;i--)if(elapsed>=finaleCues[i].time){game.FinaleLine(finaleCues[i].speaker,finaleCues[i].text);finaleCues.RemoveAt(i);}
            tint=new Color(.65f+Mathf.Sin(elapsed*9)*.15f,.32f,.8f);
            // A burst fires each time elapsed crosses a third-second boundary.
            if((int)(elapsed*3)!=(int)((elapsed-dt)*3))game.Burst(Position+new Vector2(0,70+Mathf.Sin(elapsed)*50),110+elapsed*9,V.Hex("cb58f0"),.45f,5);
            if(construct!=null)
            {
                // The construct fades in and the old body fades out, starting 1.5 s in, over
                // length − 2 s. That is 7 s for a 9 s transition.
                float t=Mathf.Clamp01((elapsed-1.5f)/Mathf.Max(length-2,1));
                construct.color=V.A(finaleNext==1?V.Hex("ffc16c"):V.Hex("dc77ff"),.25f+.6f*t);
                body.color=V.A(tint,1-t*.9f);
            }
            if(finaleDelay>0)return true;
            CompleteTransition();return true;
        }
        static readonly string[]ChaosAttacks={"RUINOUS CLEAVE","ASHEN BREATH","DRAGON'S ADVANCE","DELETE THE WORLD"},DragonAttacks={"PLASMA BREATH / MOVE TO ITS FLANK","MISSILE BARRAGE / KEEP MOVING","ENERGY CLAW / GET BEHIND IT","PLANET CRACKER / LEAVE THE MARK"};
        static readonly float[]ChaosCosts={28,30,36,48};
        void ClearFinaleThreats()
        {
            game.ClearHostileThreats(this);
        }
        /// <summary>
        /// hp is held at 1, so the foe survives as the shell of the next form. Boss and hero both
        /// become invulnerable for the whole delay plus .6 s, and hostile threats are cleared.
        /// Going into the last form also starts DeadcodeVoid and may refill potions.
        /// </summary>
        void BeginTransition(int next)
        {
            hp=1;finaleNext=next;finaleDelay=J.F(Form(next-1),"transition",9);invincible=finaleDelay+.6f;attackAnim=0;telegraph=0;chargeTime=0;velocity=knock=Vector2.zero;burning=0;frostStun=0;blockTime=0;state=FoeState.Recover;
            ClearFinaleThreats();game.hero.invincible=Mathf.Max(game.hero.invincible,finaleDelay+.6f);
            finaleCues.Clear();
            Vector2 at=Position;
            if(next==1)
            {
                finaleCues=game.FinaleSequence("transition_1");
                game.Toast("CHAOS DEFEATED / DEADCODE IS CONSTRUCTING A DRAGON");
                at=game.world.NearestWalkable(Position+new Vector2(150,40));
            }
            else
            {
                // Below the hardest difficulty the transition refills potions.
                if(Prefs.difficulty<2)game.hero.potions=game.hero.maxPotions;DeadcodeVoid.Begin(game,this);
                finaleCues=game.FinaleSequence("transition_2");
                game.Toast("DRAGON DEFEATED / FORCED FUSION"+(Prefs.difficulty<2?" / POTIONS REFILLED":""));
            }
            constructAt=at;
            // The construct previews the next form's idle frame facing the current direction. It
            // is created once and reused.
            Clip shape=SpriteLibrary.Get(next==1?"carnage_dragon":"carnage_fusion").Get("idle",Dirs.Names[visualDirection]);
            if(construct==null)construct=Art.Renderer(game.transform,"Construct",null,Art.AdditiveMat,0);
            construct.transform.position=at;construct.transform.localScale=Vector3.one*(next==1?1.65f:1.4f);construct.sprite=shape!=null?shape.frames[0]:null;construct.sortingOrder=Depth.Of(at.y);construct.color=Color.clear;
            game.Burst(Position+new Vector2(0,80),230,V.Hex("d45bed"),1.2f,5);game.ImpactShake(.5f);
        }
        void CompleteTransition()
        {
            // The new form starts fresh: full health from its multiplier, potion marks reset, and
            // phase set to tier + 1.
            finaleTier=finaleNext;finaleNext=-1;phase=finaleTier+1;Position=constructAt;maxHp=finaleBase*J.F(Form(finaleTier),"health",2);hp=maxHp;potionMarks=0;
            SpriteSet shape=SpriteLibrary.Get(finaleTier==1?"carnage_dragon":"carnage_fusion");
            sprites=shape;baseScale=finaleTier==1?1.65f:1.4f;body.transform.localScale=Vector3.one*baseScale;tint=Color.white;radius=finaleTier==1?40:30;
            // attacks resets, so the new form's pattern starts from its beginning. A 1.5 s
            // recovery opens each form.
            moveSpeed=J.F(Form(finaleTier),"speed",110);moveSpeedForAnim=moveSpeed;stamina=100;attacks=0;invincible=.6f;state=FoeState.Recover;timer=1.5f;attackAnim=0;burning=0;marks=0;frostMeter=0;frostStun=0;chill=0;fusionPhase=1;patternIndex=0;displayName=FinaleName;
            if(construct!=null){Destroy(construct.gameObject);construct=null;}
            game.objective="Defeat "+FinaleName;game.Burst(Position+new Vector2(0,95),250,V.Hex("e365f5"),1,5);game.sound.Play("boss");UpdateAnimation(0);
        }
        /// <summary>
        /// Sets attackKind and windup for a finale form and spends its stamina. Returns false
        /// through Exhausted when the stamina cannot cover the cost. attacks was already
        /// incremented at commit, so (attacks − 1) % 4 starts at kind 0.
        /// </summary>
        bool PrepareFinale()
        {
            if(finaleTier==0)
            {
                // The first form spends stamina between bursts.
                attackKind=(attacks-1)%4;if(stamina<ChaosCosts[attackKind])return Exhausted("CHAOS IS EXHAUSTED • Strike now",2.8f);stamina-=ChaosCosts[attackKind];timer=new[]{.95f,1.2f,1.25f,1.65f}[attackKind];game.Toast(ChaosAttacks[attackKind]);return true;
            }
            if(finaleTier==2)
            {
                // The fusion pattern is indexed by fusionPhase. patternIndex advances only when
                // the attack is paid for, and it resets on each fusion phase change.
                List<object> moves=J.Arr(J.Arr(Rules,"fusion_patterns")[fusionPhase-1]);attackKind=J.I(moves[patternIndex%moves.Count]);
                Dictionary<string,object> move=J.Obj(J.Arr(Rules,"fusion_attacks")[attackKind]);if(stamina<J.F(move,"cost"))return Exhausted("HOST OVERLOADED / STRIKE NOW",2.6f);patternIndex++;stamina-=J.F(move,"cost");timer=J.F(move,"windup",.8f);game.Toast(J.S(move,"name"));return true;
            }
            attackKind=(attacks-1)%4;
            // Once conflict is set, the dragon follows the rules' conflict sequence instead of
            // cycling 0 to 3.
            if(conflict){List<object> pattern=J.Arr(Rules,"dragon_conflict_pattern");attackKind=J.I(pattern[(attacks-1)%pattern.Count]);}
            float cost=new[]{24f,26f,24f,42f}[attackKind];
            if(stamina<cost)return Exhausted("FURNACE VENTING / STRIKE NOW",2.8f);
            stamina-=cost;timer=new[]{1.15f,1.35f,1f,2f}[attackKind];game.Toast(DragonAttacks[attackKind]);return true;
        }
        /// <summary>
        /// Opens a recovery window, the strike-now opening, and refills stamina to 100.
        /// </summary>
        bool Exhausted(string message,float seconds){state=FoeState.Recover;timer=seconds;velocity=Vector2.zero;stamina=100;game.Toast(message);game.Burst(Position+new Vector2(0,90),110,V.Hex("ffd27a"),.6f,4);return false;}
        /// <summary>
        /// Form 0 uses zones and charges. Forms 1 and 2 use FinaleHazard objects with explicit
        /// windups. Fusion attacks read their damage, warning and recovery from the rules.
        /// </summary>
        void FinaleAttack()
        {
            Game g=game;Vector2 at=Position,aim=attackFacing;Hero hero=g.hero;
            if(finaleTier==0)
            {
                // Chaos damage grows 12% per phase. Phase 3 gives 36 × 1.24 = 44.64.
                float chaosDamage=36*(1+.12f*(phase-1));
                switch(attackKind)
                {
                    case 0:g.Burst(at+aim*95+new Vector2(0,55),170,new Color(1,.48f,.12f),.42f,10,V.Angle(aim));Vector2 to=hero.Position-at;if(to.magnitude<225&&Vector2.Dot(aim,to.normalized)>.42f&&g.world.ClearSight(at,hero.Position)){hero.TakeDamage(chaosDamage,at);hero.knock=aim*230;}g.sound.Play("boss");break;
                    // Four rifts march 85 to 259 px ahead. Unwalkable spots are skipped.
                    case 1:for(int i=0;i<4;i++){Vector2 spot=at+aim*(85+i*58);if(g.world.Walkable(spot))g.Zone(spot,58+i*7,chaosDamage*.22f,.12f+i*.11f,1.15f,true,"rift");}break;
                    case 2:Charge(aim,.6f);g.Zone(at,66,chaosDamage*.3f,.25f,1.1f,true,"rift");break;
                    default:// Active finale indicators remain directly avoidable.
                        // 3 + phase meteors ring the committed point at 155 px, with a slower rift
                        // at its center.
                        for(int i=0;i<3+phase;i++){Vector2 spot=targetPoint+V.FromAngle(i*2*Mathf.PI/(3+phase))*155;if(g.world.Walkable(spot))g.Zone(spot,68,chaosDamage*.65f,.9f+i*.13f,.3f,true,"meteor");}g.Zone(targetPoint,78,chaosDamage*.45f,1.8f,1,true,"rift");break;
                }
                return;
            }
            if(finaleTier==1)
            {
                float dragonDamage=44;
                switch(attackKind)
                {
                    case 0:FinaleHazard.Create(this,"beam",at,aim,470,dragonDamage*1.1f,.7f,.55f,V.Hex("ffad45"));break;
                    case 1:for(int i=0;i<5;i++){Vector2 spot=targetPoint+V.FromAngle(i*2*Mathf.PI/5)*135;if(g.world.Walkable(spot))g.Zone(spot,62,dragonDamage*.8f,.9f+i*.18f,.25f,true,"meteor");}break;
                    case 2:FinaleHazard.Create(this,"scythe",at,aim,230,dragonDamage,.6f,.25f,V.Hex("ffad45"));break;
                    // The star extends the recovery to 2.2 s, past the 0.8 s floor that Tick
                    // applies after dragon attacks.
                    default:FinaleHazard.Create(this,"star",targetPoint,aim,165,dragonDamage*1.9f,1.4f,.3f,V.Hex("ffad45"));timer=2.2f;break;
                }
                g.sound.Play("boss");return;
            }
            Dictionary<string,object> def=J.Obj(J.Arr(Rules,"fusion_attacks")[attackKind]);
            float windup=J.F(def,"warning",1),damage=J.F(def,"damage");timer=J.F(def,"recovery",1.8f);Vector2 direction=aim;Color color=V.Hex("f65fba");
            switch(attackKind)
            {
                // From fusion phase 2, two extra beams run parallel 220 px to either side, .6 s
                // later.
                case 0:FinaleHazard.Create(this,"beam",at,direction,620,damage,windup,.5f,color);if(fusionPhase>=2)foreach(int side in new[]{-1,1})FinaleHazard.Create(this,"beam",at+V.Orthogonal(direction)*side*220,direction,550,damage*.8f,windup+.6f,.4f,color,48);break;
                case 1:FinaleHazard.Create(this,"ring",at,direction,390,damage,windup,1.55f,color,32);break;
                case 2:SummonWave(windup);break;
                case 3:foreach(int side in new[]{-1,1})FinaleHazard.Create(this,"beam",targetPoint+V.Orthogonal(direction)*side*170-direction*330,direction,660,damage,windup,.45f,color,48);if(fusionPhase>=2)FinaleHazard.Create(this,"beam",targetPoint-V.Orthogonal(direction)*330,V.Orthogonal(direction),660,damage*.8f,windup+1.1f,.4f,color,40);break;
                case 4:FinaleHazard.Create(this,"star",targetPoint,direction,135,damage,windup,.3f,color);foreach(int side in new[]{-1,1}){Vector2 satellite=targetPoint+V.Orthogonal(direction)*side*290;if(g.world.Walkable(satellite))FinaleHazard.Create(this,"star",satellite,direction,90,damage*.65f,windup+.55f,.3f,color);}break;
                case 5:FinaleHazard.Create(this,"scythe",at,V.Rotated(direction,-.65f),250,damage,windup,.2f,color);FinaleHazard.Create(this,"scythe",at,V.Rotated(direction,.85f),250,damage,windup+.85f,.2f,color);timer=2;break;
                default:for(int i=0;i<3;i++){Vector2 spot=targetPoint+V.FromAngle(i*2*Mathf.PI/3+V.Angle(direction))*210;if(g.world.Walkable(spot))FinaleHazard.Create(this,"fracture",spot,direction,76,damage,windup,4,color);}break;
            }
            g.Burst(at+new Vector2(0,110),90,V.Hex("d765f0"),.4f,5);
        }
        /// <summary>
        /// Pending portals count toward the cap, so a wave still warming up blocks new summons.
        /// </summary>
        int LiveSummons(){int count=0;foreach(Foe enemy in game.Enemies())if(enemy.finaleMutation)count++;return count+FinaleHazard.PendingPortals;}
        /// <summary>
        /// The count is the per-wave value capped by the cap minus summons already live. A
        /// non-positive count spawns nothing. Each summon tries up to 16 slots on a 330 px ring. A
        /// slot is rejected near the hero (under 180 px), near the boss (under 150 px), out of
        /// sight, or within 95 px of another pick.
        /// </summary>
        void SummonWave(float delay)
        {
            Dictionary<string,object> summons=J.Obj(Rules,"summons");int count=Mathf.Min(J.I(J.Arr(summons,"per_wave")[fusionPhase-1]),J.I(summons,"cap",6)-LiveSummons());List<string>pool=J.Strings(J.Arr(summons,"pools")[fusionPhase-1]);List<Vector2>points=new List<Vector2>();
            for(int i=0;i<count;i++)for(int attempt=0;attempt<16;attempt++){Vector2 spot=game.world.NearestWalkable(Position+V.FromAngle((i*5+attempt)*Mathf.PI*2/16)*330);if(Vector2.Distance(spot,game.hero.Position)<180||Vector2.Distance(spot,Position)<150||!game.world.ClearSight(Position,spot))continue;bool clear=true;foreach(Vector2 old in points)if(Vector2.Distance(old,spot)<95)clear=false;if(!clear)continue;FinaleHazard.Create(this,"portal",spot,Vector2.right,45,0,delay,.2f,V.Hex("d765f0")).summonKind=pool[(i+summonCount)%pool.Count];points.Add(spot);break;}
        }
        public void SpawnMutation(string mutation,Vector2 at)
        {
            // Ignored during transitions or after death. Mutations get boosted health and speed, a
            // 1 s recovery before acting, and a kind that advances through the pool.
            if(dead||finaleNext>=0||game.hero.dead)return;Dictionary<string,object> summons=J.Obj(Rules,"summons");Foe support=game.SpawnEnemy(mutation,at,false);support.finaleMutation=true;support.displayName="BLEED MUTATION / "+support.displayName;support.maxHp*=J.F(summons,"health_multiplier",1.25f);support.hp=support.maxHp;support.moveSpeed*=J.F(summons,"speed_multiplier",1.08f);support.tint=new Color(1,.7f,1);support.state=FoeState.Recover;support.timer=1;summonCount++;
            game.Burst(at+new Vector2(0,35),85,V.Hex("d765f0"),.6f,5);
        }
        public void MutationDied(Foe foe)
        {
            if(dead)return;mutationKills++;FinaleHazard.Create(this,"fracture",foe.Position,Vector2.right,58,24,1.25f,1.15f,V.Hex("f65fba"));
            // Every third mutation kill drops a health pickup, and every kill leaves a fracture.
            if(mutationKills%3==0)game.Drop(foe.Position,"health");
        }
        void IdentityCollapse()
        {
            identityNodes=0;
            for(int i=0;i<3;i++)
            {
                // Three nodes at 280 px, a third of a turn apart. A node landing within 100 px of
                // the hero is pushed 130 px down.
                Vector2 spot=game.world.NearestWalkable(Position+V.FromAngle(i*2*Mathf.PI/3)*280);if(Vector2.Distance(spot,game.hero.Position)<100)spot=game.world.NearestWalkable(spot+new Vector2(0,-130));
                Foe node=game.SpawnEnemy("signal_relay",spot,false);node.identityNode=true;node.displayName="EXPOSED IDENTITY NODE / BREAK THE LINK";node.maxHp=480;node.hp=480;node.invincible=1;node.tint=new Color(1,.6f,1);identityNodes++;
            }
        }
        public void IdentityNodeDied()
        {
            // Each node chips 2.5% of the host's max health, never below 1, and grants 15
            // resource, capped at 100. Breaking the last node opens a 3.5 s window.
            identityNodes=Mathf.Max(0,identityNodes-1);hp=Mathf.Max(1,hp-maxHp*.025f);game.hero.resource=Mathf.Min(100,game.hero.resource+15);game.Toast("IDENTITY LINK SEVERED / "+identityNodes+" REMAIN");
            if(identityNodes==0){stamina=0;state=FoeState.Recover;timer=3.5f;attackAnim=0;telegraph=0;game.Toast("HOST DISCONNECTED / STRIKE NOW");}
        }

        public int RoboticFighterCount=>roboticFighters.FindAll(f=>f!=null&&!f.dead).Count;
        void TickCodebreaker(float dt)
        {
            if(kind!="codebreaker"||!boss||dead)return;
            // Dead or destroyed fighters are pruned first, so the cap of four counts only live
            // ones.
            roboticFighters.RemoveAll(f=>f==null||f.dead);
            // After the 1.4 s warning, one fighter spawns per pad until four are live. The pads
            // are then cleared.
            if(deploymentWait>0){deploymentWait-=dt;if(deploymentWait<=0){foreach(Vector2 point in reinforcementPads){if(roboticFighters.Count>=4)break;Foe fighter=game.SpawnEnemy("patchwork_fighter",point,false);roboticFighters.Add(fighter);game.Burst(fighter.Center,58,V.Hex("79f0d7"),.4f,3);}reinforcementPads.Clear();}}
            reinforcementClock-=dt;if(reinforcementClock<=0&&deploymentWait<=0)QueueRoboticFighters(phase==1?2:3);
        }
        /// <summary>
        /// Resets the clock to 22 s, or 16 s in phase 3. It returns without queueing while a
        /// deployment is pending or four fighters are live. With no valid pad found, it retries
        /// after 3 s.
        /// </summary>
        void QueueRoboticFighters(int count)
        {
            roboticFighters.RemoveAll(f=>f==null||f.dead);
            reinforcementClock=phase==3?16:22;if(deploymentWait>0||roboticFighters.Count>=4)return;
            reinforcementPads.Clear();
            for(int i=0;i<Mathf.Min(count,4-roboticFighters.Count);i++)
            {
                // Pads are spread evenly by count and rotated by attacks × .7. A blocked or
                // hero-adjacent pad falls back to a point 160 + 65i px behind the facing.
                Vector2 side=V.FromAngle(attacks*.7f+i*2*Mathf.PI/count),spot=game.world.NearestWalkable(Position+side*210);
                if(!game.world.ClearSight(Position,spot)||Vector2.Distance(spot,game.hero.Position)<140)spot=game.world.NearestWalkable(Position-attackFacing*(160+i*65));
                if(game.world.ClearSight(Position,spot)&&Vector2.Distance(spot,game.hero.Position)>=100)
                {
                    reinforcementPads.Add(spot);game.Burst(spot,65,V.Hex("79f0d7"),1.4f,5);
                }
            }
            if(reinforcementPads.Count==0){reinforcementClock=3;return;}
            deploymentWait=1.4f;game.Toast("CODEBREAKER • Patchwork fighters deploying");
        }
        void CodebreakerAttack(Vector2 at,Vector2 aim)
        {
            // Damage grows 12% per phase, so phase 3 deals 1.24×.
            float damage=profile.damage*(1+(phase-1)*.12f);
            Vector2 side=V.Orthogonal(aim);
            switch(attackKind)
            {
                // A line of 4 + phase slams at 70 px steps, each one later than the last.
                case 0:for(int i=0;i<4+phase;i++)game.Zone(at+aim*(70+i*70),57,damage,.45f+i*.16f,.2f,true,"slam");break;
                // A fan of 2 × phase + 1 shots .24 rad apart. The codebreaker blocks for .65 s and
                // adds a nova.
                case 1:for(int i=-phase;i<=phase;i++)game.Shoot(at+aim*24,V.Rotated(aim,i*.24f),damage*.7f,true,0,false,kind);blockTime=.65f;game.Zone(at,125,damage,.8f,.2f,true,"nova");break;
                case 2:Charge(aim,.55f);if(phase>1)game.Zone(at,85,damage*.75f,1.1f,.35f,true,"rift");break;
                case 3:game.Zone(targetPoint,95,damage,1.1f,.35f,true,"rift");if(phase>1)foreach(int offset in new[]{-1,1})game.Zone(targetPoint+side*offset*160,65,damage*.8f,1.4f,.35f,true,"rift");break;
                default:game.Zone(at,185,damage*1.15f,1.15f,.2f,true,"nova");if(phase>1)for(int i=0;i<4;i++)game.Zone(at+V.FromAngle(i*Mathf.PI/2+attacks*.3f)*275,65,damage*.8f,1.65f,.25f,true,"nova");break;
            }
        }
    }
}
