/*
 * A Unity character component that owns health, status timers, damage reactions and a layered
 * sprite presentation built from direction-based clips. Movement code reports motion through
 * TrackTravel, TickActor counts timers down and applies burn ticks, UpdateAnimation picks a clip
 * and frame from the current state, and ApplyPresentation then sets offsets, scale, colors and the
 * overlay renderers. TakeDamage reduces health, sets reaction timers and calls Die, which launches
 * the corpse; TickCorpse then moves and fades it each frame until the GameObject is destroyed.
 * SetupVisuals must run first, because animation does nothing while the body renderer or sprite
 * set is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public abstract class Actor : MonoBehaviour
    {
        public string kind = "wolf";
        public Game game;
        /// <summary>
        /// Armor is subtracted as a flat amount in TakeDamage: in full for physical damage, at 35%
        /// for every other damage type.
        /// </summary>
        public float hp = 100, maxHp = 100, armor;
        public float radius = 19;
        public bool dead, isPlayer, boss;
        public Vector2 facing = Vector2.down, velocity;
        /// <summary>
        /// All of these count down in TickActor except impactPause, which UpdateAnimation counts
        /// down and which freezes frame selection while it is positive.
        /// </summary>
        public float invincible, stagger, hitFlash, reactionLock, impactPause;
        /// <summary>
        /// burning is the seconds of burn left, and burnTick counts down to the next application of
        /// burnDamage, which repeats every 0.5 s.
        /// </summary>
        public float burning, burnDamage = 7f, burnTick;
        /// <summary>
        /// hunterMarks is reset to zero in TickActor once hunterTimer runs out.
        /// </summary>
        public int emberHits, hunterMarks;
        public float hunterTimer;
        /// <summary>
        /// Both are set from the hit direction in TakeDamage; recoil decays at 65 units/s, knock at
        /// 900 units/s.
        /// </summary>
        public Vector2 recoil, knock;
        public float chill;
        /// <summary>
        /// attackAnim counts down from attackLength; releaseFraction is the share of the attack
        /// spent before the contact frame.
        /// </summary>
        public float attackAnim, attackLength = 0.30f, releaseFraction = 0.35f;
        public Vector2 attackFacing = Vector2.down;
        protected float poseRecovery;
        protected Vector2 travelVelocity;
        protected float stridePhase;
        protected int visualDirection = 2;
        /// <summary>
        /// Distance travelled per full walk cycle: 104 units of motion advance stridePhase by 1 and
        /// it then wraps.
        /// </summary>
        protected float strideLength = 104f;
        protected float moveSpeedForAnim = 100f;
        protected float baseScale = 1f;
        protected Color tint = Color.white;
        protected SpriteSet sprites;
        public Bounds VisualBounds => body.bounds;

        /// <summary>
        /// When true, ApplyPresentation drops the procedural walking bob, the recoil and lunge
        /// offset, and the lean, because the frames already animate the stride.
        /// </summary>
        public bool WalkingPose => legsSprite != null || clipName.StartsWith("walk_");
        /// <summary>
        /// Height of the grounding frame's foot offset above Position in world units, or NaN when
        /// that frame has no entry in the sprite set.
        /// </summary>
        public float VisualFootHeight =>
            groundFrame != null && sprites.groundOffsets.TryGetValue(groundFrame, out float offset)
                ? body.transform.TransformPoint(new Vector3(0, offset)).y - Position.y
                : float.NaN;
        public string AnimDebug => clipName + " f" + debugFrame + " ph" + stridePhase.ToString("0.00")
            + " v" + travelVelocity.magnitude.ToString("0")
            + (blendSprite != null ? " blend" + blendAlpha.ToString("0.00") : "")
            + (legsSprite != null ? " legs" : "") + " ground" + VisualFootHeight.ToString("0.00");
        protected SpriteRenderer body, shadow, burnVisual;
        SpriteRenderer readability;
        float clipTime;
        int debugFrame;
        /// <summary>
        /// Frame whose ground offset VisualFootHeight uses: the body frame, or the walk frame while
        /// the legs are split off.
        /// </summary>
        Sprite groundFrame;
        public Vector2 Position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, 0);
        }
        /// <summary>
        /// Center sits 61 units above the feet position that Position tracks.
        /// </summary>
        public Vector2 Center => Position + new Vector2(0, 61);
        public virtual Vector2 CastOrigin => Center + attackFacing * 20f;
        protected float shadowSize = 65;
        protected float glowStrength = 0.9f;
        protected virtual void PresentEquipment() { }
        /// <summary>
        /// Builds the child renderers in order; castShadow, blend, glow and legs all copy the
        /// body's sharedMaterial, so the body must be created first. The closing UpdateAnimation(0)
        /// shows the first frame at once.
        /// </summary>
        protected void SetupVisuals(string spriteKind, float scale)
        {
            sprites = SpriteLibrary.Get(spriteKind);
            baseScale = scale;
            body = Art.Renderer(transform, "Body", null, sprites.lumaKey ? Art.CharacterLumaMat : Art.CharacterMat);
            if (spriteKind == "lyra" || spriteKind == "lyra_mech")
                body.sharedMaterial = Art.LyraCharacterMat;
            body.transform.localScale = Vector3.one * baseScale;
            shadow = Art.Renderer(transform, "Shadow", Art.Glow, Art.SpriteMat, -30990);
            shadow.color = new Color(0, 0, 0, 0.8f);
            Art.Fit(shadow, new Vector2(shadowSize, shadowSize * 0.45f));
            burnVisual = Art.Renderer(transform, "Burn", Art.Tile(7), Art.AdditiveMat);
            Art.Fit(burnVisual, new Vector2(65, 95));
            burnVisual.transform.localPosition = new Vector3(0, 43);
            burnVisual.enabled = false;
            burnLight = Lights.Attach(transform, new Color(1, 0.45f, 0.15f), 130, 0.75f, new Vector2(0, 40));
            burnLight.enabled = false;
            // The cast shadow hangs under a root squashed to 40% height and is rotated -50
            // degrees, so it shows a flattened, slanted copy of the body frame.
            var cast = new GameObject("CastShadowRoot").transform;
            cast.SetParent(transform, false);
            cast.localScale = new Vector3(1, 0.4f, 1);
            castShadow = Art.Renderer(cast, "CastShadow", null, body.sharedMaterial, -30988);
            castShadow.transform.localRotation = Quaternion.Euler(0, 0, -50f);
            castShadow.transform.localScale = Vector3.one * baseScale;
            // Blend, glow and legs are children of the body, so they follow its offset, rotation
            // and scale; the small z offsets stack blend and glow in front and legs behind.
            blend = Art.Renderer(body.transform, "Blend", null, body.sharedMaterial);
            blend.transform.localPosition = new Vector3(0, 0, -0.01f);
            blend.enabled = false;
            glow = Art.Renderer(body.transform, "Emissive", null, Art.AdditiveMat);
            glow.transform.localPosition = new Vector3(0, 0, -0.02f);
            glow.enabled = false;
            legs = Art.Renderer(body.transform, "Legs", null, body.sharedMaterial);
            legs.transform.localPosition = new Vector3(0, 0, 0.01f);
            legs.enabled = false;
            // isPlayer has to be set before this call, or no silhouette renderer is made and the
            // readability step in ApplyPresentation is skipped.
            if (isPlayer)
            {
                readability = Art.Renderer(body.transform, "PlayerSilhouette", null, Art.PlayerSilhouetteMat, 29999);
                Lights.SetLayerRecursive(readability.gameObject, 9);
                readability.enabled = false;
            }
            UpdateAnimation(0);
        }

        /// <summary>
        /// The uncropped attack frame while the body is split into upper body and legs, otherwise
        /// the sprite the body shows.
        /// </summary>
        protected Sprite FullFrame => fullFrame != null ? fullFrame : body.sprite;
        protected SpriteRenderer legs, blend, glow;
        Sprite fullFrame, legsSprite;
        float splitHip;
        bool backstep;
        /// <summary>
        /// Cache of cut sprites keyed by source sprite, hip height rounded to a whole pixel, and
        /// which half; shared by every actor and only added to here.
        /// </summary>
        static readonly Dictionary<(Sprite, int, bool), Sprite> crops = new();

        /// <summary>
        /// Hip line at 44% of the distance from the pivot to the top of the sprite; a sprite 200
        /// pixels tall with pivot.y 20 gives (200 - 20) * 0.44 = 79.2.
        /// </summary>
        static float HipPixels(Sprite s) => (s.rect.height - s.pivot.y) * 0.44f;

        /// <summary>
        /// Cuts a sprite at its hip row; the lower piece runs 3 pixels past the cut and the upper
        /// piece starts 3 pixels below it, so the halves overlap by 6 pixels. Each piece gets a
        /// pivot recomputed to land on the source pivot, so both stack where the whole frame would
        /// draw. With pivot.y 20 and hip 79.2, the cut is at row 99.2, the lower piece is 102.2
        /// tall, and the upper starts at 96.2.
        /// </summary>
        static Sprite Crop(Sprite s, float hip, bool lower)
        {
            if (s == null) return null;
            var key = (s, Mathf.RoundToInt(hip), lower);
            if (crops.TryGetValue(key, out var cached)) return cached;
            var r = s.rect;
            // The clamp keeps the cut at least 2 pixels inside the sprite.
            float hipRow = Mathf.Clamp(s.pivot.y + hip, 2, r.height - 2);
            Sprite piece;
            if (lower)
            {
                var rect = new Rect(r.x, r.y, r.width, Mathf.Min(r.height, hipRow + 3));
                piece = Sprite.Create(s.texture, rect,
                    new Vector2(s.pivot.x / rect.width, s.pivot.y / rect.height),
                    s.pixelsPerUnit);
            }
            else
            {
                float y = Mathf.Max(0f, hipRow - 3);
                var rect = new Rect(r.x, r.y + y, r.width, r.height - y);
                piece = Sprite.Create(s.texture, rect,
                    new Vector2(s.pivot.x / rect.width, (s.pivot.y - y) / rect.height),
                    s.pixelsPerUnit);
            }
            piece.name = s.name;
            return crops[key] = piece;
        }
        protected SpriteRenderer burnLight, castShadow;
        float leanAngle, impactPunch, hitSquash;
        bool struck;
        string clipName = "";

        Sprite blendSprite;
        Sprite fadeFrom;
        float fadeTime, blendAlpha;
        const float FadeLength = 0.05f;
        /// <summary>
        /// Random seed 0 to 627 gives an offset of 0 to 6.27 radians, about one full sine period,
        /// so breathing and glow pulse differ between actors.
        /// </summary>
        int phaseSeed = -1;

        float PhaseOffset()
        {
            if (phaseSeed < 0) phaseSeed = Random.Range(0, 628);
            return phaseSeed * 0.01f;
        }

        /// <summary>
        /// Replaces the sprite set and scale at runtime and redraws at once so the new art shows
        /// without waiting for a tick.
        /// </summary>
        protected void SwapSprites(SpriteSet set, float scale)
        {
            sprites = set;
            baseScale = scale;
            body.transform.localScale = Vector3.one * scale;
            if (castShadow != null) castShadow.transform.localScale = Vector3.one * scale;
            UpdateAnimation(0);
        }

        public virtual void TickActor(float dt)
        {
            invincible = Mathf.Max(0, invincible - dt);
            stagger = Mathf.Max(0, stagger - dt);
            attackAnim = Mathf.Max(0, attackAnim - dt);
            poseRecovery = Mathf.Max(0, poseRecovery - dt);
            // For the player, poseRecovery is held at 0.065 s during an attack, so the attack pose
            // lingers about 0.065 s after attackAnim ends.
            if (isPlayer && attackAnim > 0) poseRecovery = 0.065f;
            hitFlash = Mathf.Max(0, hitFlash - dt);
            reactionLock = Mathf.Max(0, reactionLock - dt);
            recoil = Vector2.MoveTowards(recoil, Vector2.zero, 65f * dt);
            knock = Vector2.MoveTowards(knock, Vector2.zero, 900f * dt);
            hunterTimer = Mathf.Max(0, hunterTimer - dt);
            if (hunterTimer <= 0) hunterMarks = 0;
            if (burning > 0 && !dead)
            {
                burning -= dt;
                burnTick -= dt;
                // Adding 0.5 instead of resetting keeps an even cadence when a frame overshoots.
                // Burn damage goes through TakeDamage, so invincibility blocks it and armor counts
                // at 35%.
                if (burnTick <= 0)
                {
                    burnTick += 0.5f;
                    TakeDamage(burnDamage, Position, false, "burn");
                }
            }
        }

        /// <summary>
        /// An aim shorter than about 0.03 falls back to the current facing. The length is floored
        /// at FadeLength; with length 0.4 and windup 0.1, releaseFraction is 0.25, clamped to 0.05
        /// to 0.85.
        /// </summary>
        public void BeginAttack(Vector2 aim, float length, float windup)
        {
            attackFacing = aim.sqrMagnitude > 0.001f ? aim.normalized : facing;
            facing = attackFacing;
            attackLength = Mathf.Max(length, FadeLength);
            attackAnim = attackLength;
            releaseFraction = Mathf.Clamp(windup / attackLength, 0.05f, 0.85f);
            visualDirection = V.DirIndex(attackFacing);
            UpdateAnimation(0);
        }
        /// <summary>
        /// The dt floor avoids division by zero, and stride advances by distance, not time, so the
        /// feet keep pace with ground speed.
        /// </summary>
        protected void TrackTravel(Vector2 delta, float dt)
        {
            travelVelocity = delta / Mathf.Max(dt, 0.0001f);
            if (!dead) stridePhase = Mathf.Repeat(stridePhase + delta.magnitude / strideLength, 1f);
        }

        protected virtual string AttackState => "attack";
        protected virtual Color BodyColor => tint;

        protected float deathAge;
        float deathLift, deathLiftSpeed, deathSpin;
        bool exploded;
        Vector2 lastHitOrigin, deathVelocity;
        bool lastHitHeavy;
        float overkill;
        public void UpdateAnimation(float dt)
        {
            if (body == null || sprites == null) return;
            // During hit-stop only the presentation is refreshed; the frame and clip time stay
            // frozen.
            if (impactPause > 0 && !dead) { impactPause = Mathf.Max(0, impactPause - dt); ApplyPresentation(); return; }
            bool attacking = (attackAnim > 0 || isPlayer && poseRecovery > 0) && !dead;
            // Clearing struck at the start of a fresh attack, or when not attacking, lets
            // impactPunch fire once per attack.
            if (!attacking || attackAnim >= attackLength - 0.0001f) struck = false;
            var v = travelVelocity;
            // Speeds of 10 units/s or less count as standing still.
            bool moving = v.magnitude > 10 && !dead;
            var travelDirection = !moving ? facing : v.normalized;
            // Drawing direction priority: attack aim, then facing while staggered, then travel
            // direction.
            var drawDirection = attacking ? attackFacing : stagger > 0f ? facing : travelDirection;
            visualDirection = V.StableDir(visualDirection, drawDirection);
            string stem = Dirs.Names[visualDirection];
            string state = dead ? "death" : attacking ? AttackState : stagger > 0 ? "hurt" : moving ? "walk" : "idle";
            var name = state + "_" + stem;
            var clip = sprites.Get(state, stem);
            // With no usable clip the previous frame stays on screen.
            if (clip == null || clip.frames.Length == 0) return;

            float frameF;
            bool loop = clip.loop;
            int count = clip.frames.Length;
            if (name != clipName && clipName.Length > 0 && body.sprite != null)
            {
                // Fade only when the new clip continues in the same direction.
                bool sameDirection = clipName.EndsWith("_" + stem);
                fadeFrom = sameDirection ? body.sprite : null;
                fadeTime = sameDirection ? FadeLength : 0f;
            }
            // Windup eases in quadratically toward just before the contact frame, and the
            // follow-through eases out to the last frame. With releaseFraction 0.35, contact 3 and
            // 8 frames, progress 0.175 gives frame 0.75 and progress 0.675 gives 3 + 0.75 * 5 =
            // 6.75.
            if (attacking)
            {
                float progress = 1f - attackAnim / attackLength;
                if (attackAnim <= 0) progress = 1f;
                int contact = clip.Contact;
                if (progress < releaseFraction)
                {
                    float p = progress / releaseFraction;
                    frameF = Mathf.Min(p * p * contact, Mathf.Max(0, contact - 0.001f));
                }
                else
                {
                    float r = (progress - releaseFraction) / Mathf.Max(0.001f, 1 - releaseFraction);
                    frameF = Mathf.Min(contact + (1 - (1 - r) * (1 - r)) * (count - contact), count - 1);
                    // Fires once when progress first crosses the release point.
                    if (!struck) { struck = true; impactPunch = 1f; }
                }
                // clipTime is reset so the clip that follows the attack starts from its first
                // frame.
                loop = false; clipName = name; clipTime = 0;
            }
            else if (state == "walk")
            {
                frameF = stridePhase * count; loop = true; clipName = name;
            }
            else
            {
                // clipTime is kept when only the direction changes within the same state, so idle
                // does not restart on turning.
                if (clipName != name) { if (!clipName.StartsWith(state + "_")) clipTime = 0; clipName = name; }
                float rate = state == "walk" ? Mathf.Clamp(velocity.magnitude / Mathf.Max(moveSpeedForAnim, 1f), 0.25f, 1.6f) : 1f;
                clipTime += dt * rate;
                frameF = clipTime * clip.fps;
                frameF = loop ? Mathf.Repeat(frameF, count) : Mathf.Min(frameF, count - 1);
            }
            int f0 = Mathf.Clamp(Mathf.FloorToInt(frameF), 0, count - 1);
            debugFrame = f0;
            // Next frame for in-between blending; it wraps only for looping clips.
            int f1 = loop ? (f0 + 1) % count : Mathf.Min(f0 + 1, count - 1);
            float a = frameF - Mathf.Floor(frameF);

            body.sprite = clip.frames[f0];
            groundFrame = body.sprite;
            body.flipX = !sprites.rendered && kind == "patchwork_titan" && state == "attack" && (stem == "W" || stem == "NW" || stem == "SW");
            fullFrame = null; legsSprite = null;
            // A player attacking on the move is split: the legs come from the walk cycle at
            // stridePhase and the upper body from the attack frame.
            var walk = isPlayer && attacking && moving && !dead && stagger <= 0 ? sprites.Get("walk", stem) : null;
            if (walk != null && walk.frames.Length >= 2)
            {
                float facingTravel = Vector2.Dot(v.normalized, attackFacing.normalized);
                // backstep only changes when travel is clearly along or against the aim (dot above
                // 0.15 in size), so sideways motion keeps the last choice; backstepping plays the
                // walk cycle in reverse.
                if (Mathf.Abs(facingTravel) > 0.15f) backstep = facingTravel < 0;
                float wphase = backstep ? 1 - stridePhase : stridePhase;
                int wf = Mathf.Clamp(Mathf.FloorToInt(wphase * walk.frames.Length), 0, walk.frames.Length - 1);
                var wframe = walk.frames[wf];
                groundFrame = wframe;
                float hip = splitHip = HipPixels(wframe);
                fullFrame = body.sprite;
                legsSprite = Crop(wframe, hip, true);
                body.sprite = Crop(body.sprite, hip, false);
            }
            fadeTime = Mathf.Max(0, fadeTime - dt);
            // A crossfade from the previous clip takes precedence; otherwise frames are blended
            // with a smoothstep weight scaled by 0.85, so a = 0.5 gives 0.425. Walk clips and
            // split legs get no in-between blend.
            if (fadeTime > 0 && fadeFrom != null && Prefs.motionEffects)
            { blendSprite = fadeFrom; blendAlpha = fadeTime / FadeLength; }
            else if (f1 != f0 && a > 0.02f && !dead && Prefs.motionEffects && state != "walk" && legsSprite == null)
            { blendSprite = clip.frames[f1]; blendAlpha = a * a * (3f - 2f * a) * 0.85f; }
            else blendSprite = null;
            ApplyPresentation();
        }

        protected void ApplyPresentation()
        {
            // swing rises smoothly to 1 at the release point and falls back to 0 by the end of the
            // attack.
            float swing = 0;
            if (attackAnim > 0 && !dead && legsSprite == null)
            {
                float p = 1 - attackAnim / attackLength;
                swing = p < releaseFraction ? Mathf.SmoothStep(0, 1, p / releaseFraction)
                                       : 1 - Mathf.SmoothStep(0, 1, (p - releaseFraction) / Mathf.Max(0.001f, 1 - releaseFraction));
            }
            float phase = attackAnim > 0 ? 1 - attackAnim / attackLength : 1;
            // windup is a half sine over the windup part, peaking halfway to release.
            float windup = attackAnim > 0 && phase < releaseFraction ? Mathf.Sin(phase / releaseFraction * Mathf.PI) : 0;
            float speed01 = Mathf.Clamp01(travelVelocity.magnitude / Mathf.Max(moveSpeedForAnim, 1f));
            float footFall = Mathf.Sin(stridePhase * Mathf.PI * 4f);
            bool animatedStride = WalkingPose && !dead;
            // Procedural bob only when no walk frames animate the stride and no attack runs;
            // bosses bob 1.5 units at full speed, others 2.8.
            float gait = !animatedStride && !dead && attackAnim <= 0 && Prefs.motionEffects ? Mathf.Abs(footFall) * speed01 * (boss ? 1.5f : 2.8f) : 0;
            // Lunge forward along the aim during the swing, minus a pull back during windup.
            var localRecoil = animatedStride ? Vector2.zero : recoil + attackFacing * (swing * (boss ? 5 : 9) - windup * (boss ? 3 : 5));
            body.transform.localPosition = new Vector3(localRecoil.x, localRecoil.y + deathLift + gait, 0);
            // The corpse turns through its full deathSpin over the first 0.35 s of death.
            float death01 = dead ? Mathf.Clamp01(deathAge / 0.35f) : 0;
            float downed = dead ? deathSpin * death01 : 0;
            var v = travelVelocity;
            // Lean tilts against horizontal travel, up to 3 degrees (1.5 for bosses), smoothed
            // with an exponential rate of 12 per second.
            float signedX = dead ? 0 : Mathf.Clamp(-v.x / Mathf.Max(moveSpeedForAnim, 1), -1, 1);
            float targetLean = signedX * (boss ? 1.5f : 3f);
            leanAngle = animatedStride ? 0 : Mathf.Lerp(leanAngle, targetLean, 1 - Mathf.Exp(-12 * Time.deltaTime));
            float breath = dead || attackAnim > 0 ? 0 : Mathf.Sin(Time.time * (boss ? 1.6f : 2.4f) + PhaseOffset()) * 0.012f;
            body.transform.localRotation = Quaternion.Euler(0, 0, downed + leanAngle);
            float dt = Time.deltaTime;
            impactPunch = Mathf.MoveTowards(impactPunch, 0, dt * 7f);
            hitSquash = Mathf.MoveTowards(hitSquash, 0, dt * 9f);
            // Squaring makes the punch and squash drop off fast; impact 1 widens X by 6% and
            // shortens Y by 4.5%.
            float impact = impactPunch * impactPunch, squash = hitSquash * hitSquash;
            float scaleX = baseScale * (1 - breath * 0.5f + impact * 0.06f + squash * 0.05f + windup * 0.025f);
            float scaleY = baseScale * (1 + breath - impact * 0.045f - squash * 0.06f - windup * 0.025f);
            body.transform.localScale = new Vector3(scaleX, scaleY, 1);
            int depth = Depth.Of(Position.y);
            // The ground shadow shrinks by 1.2% per unit of bob so it pulses with the gait.
            shadow.transform.localScale = new Vector3(shadowSize * (1 - gait * 0.012f) / Art.Glow.bounds.size.x, shadowSize * 0.45f * (1 - gait * 0.012f) / Art.Glow.bounds.size.y, 1);
            body.sortingOrder = depth;
            burnVisual.sortingOrder = depth + 1;
            burnVisual.enabled = burning > 0 && !dead;
            burnVisual.color = V.A(Color.white, isPlayer ? 0.3f : 0.48f);
            Color bodyColor = BodyColor;
            // Color precedence: hit flash, then burning, then chill, over the base body color.
            if (hitFlash > 0 && Prefs.screenFlash) bodyColor = new Color(1.4f, 1.28f, 1.15f);
            else if (burning > 0 && !dead) bodyColor = new Color(1.2f, 0.65f, 0.4f);
            else if (chill > 0) bodyColor = new Color(0.55f, 0.8f, 1.4f);
            if (invincible > 0 && isPlayer) bodyColor.a = 0.55f;
            // After DeathHold the corpse fades to transparent over one second.
            if (dead) bodyColor.a = Mathf.Clamp01(1 - Mathf.Max(0, deathAge - DeathHold) / 1f);
            body.color = bodyColor;
            if (legs != null)
            {
                legs.enabled = legsSprite != null && bodyColor.a > 0.05f;
                if (legs.enabled) { legs.sprite = legsSprite; legs.sortingOrder = depth; legs.color = bodyColor; }
            }
            if (glow != null)
            {
                // The emissive layer uses the upper half of the emissive frame while split,
                // matching the cropped body.
                var lit = fullFrame != null ? Crop(sprites.Emissive(fullFrame), splitHip, false) : sprites.Emissive(body.sprite);
                glow.enabled = lit != null && bodyColor.a > 0.05f;
                if (glow.enabled)
                {
                    glow.sprite = lit; glow.flipX = body.flipX;
                    glow.sortingOrder = Depth.Of(Position.y) + 1;
                        float pulse = 0.82f + 0.18f * Mathf.Sin(Time.time * 3.1f + PhaseOffset() * 9f);
                    glow.color = new Color(1, 1, 1, Mathf.Clamp01(glowStrength * pulse * bodyColor.a));
                }
            }
            if (blend != null)
            {
                blend.enabled = blendSprite != null && blendAlpha > 0.01f && bodyColor.a > 0.05f;
                if (blend.enabled)
                {
                    blend.sprite = blendSprite; blend.flipX = body.flipX;
                    blend.sortingOrder = depth;
                    var c = bodyColor; c.a *= blendAlpha;
                    blend.color = c;
                }
            }
            PresentEquipment();
            if (readability != null)
            {
                // The player silhouette shows while burning, when Spark.ObscuresHero reports so,
                // or when a living enemy at the same or a higher depth overlaps the body's bounds.
                bool needsSilhouette = burning > 0 || this is Hero h && Spark.ObscuresHero(h);
                if (!dead)
                    foreach (var actor in game.Enemies())
                        if (!actor.dead && Depth.Of(actor.Position.y) >= depth && actor.VisualBounds.Intersects(body.bounds))
                        { needsSilhouette = true; break; }
                readability.sprite = FullFrame; readability.flipX = body.flipX;
                readability.enabled = !dead && needsSilhouette;
            }
            shadow.enabled = !dead || deathAge < DeathHold;
            if (burnLight != null) burnLight.enabled = burning > 0 && !dead;
            if (castShadow != null)
            {
                castShadow.sprite = FullFrame; castShadow.flipX = body.flipX;
                castShadow.color = new Color(0, 0, 0, 0.34f * bodyColor.a * (dead ? Mathf.Clamp01(1 - deathAge) : 1));
                castShadow.transform.localScale = body.transform.localScale;
            }
        }

        /// <summary>
        /// Seconds a corpse stays fully visible before fading; these two kinds hold 2.4 s.
        /// </summary>
        protected float DeathHold => kind == "patchwork_titan" || kind == "carnage" ? 2.4f : 1.0f;

        /// <summary>
        /// Damage never drops below 1 after armor: 20 physical against armor 10 deals 10, and as
        /// burn it deals 20 - 3.5 = 16.5, before IncomingMultiplier.
        /// </summary>
        public virtual void TakeDamage(float amount, Vector2 origin, bool critical = false, string damageType = "physical")
        {
            if (dead || invincible > 0) return;
            float reduced = Mathf.Max(1, amount - (damageType == "physical" ? armor : armor * 0.35f));
            reduced *= IncomingMultiplier();
            hp -= reduced;
            if (isPlayer) game.Rumble(0.4f, Mathf.Clamp(reduced / maxHp * 3, 0.25f, 0.85f), 0.17f, 2);
            hitFlash = damageType == "burn" ? 0.025f : critical ? 0.10f : 0.065f;
            if (damageType != "burn") hitSquash = boss ? 0.5f : 1f;
            // A heavy hit compares the raw amount, before armor, against 1.35 times the hero's
            // power; it only applies to non-player actors.
            bool heavyHit = !isPlayer && game.hero != null && amount > game.hero.Power() * 1.35f;
            if (damageType != "burn")
            {
                var direction = (Position - origin).normalized;
                recoil = direction * (boss ? 2 : heavyHit ? 10 : critical ? 6 : 4);
                if (isPlayer)
                {
                    stagger = 0.045f;
                    knock = direction * 45f;
                    if (reduced > maxHp * 0.12f) game.ImpactShake(Mathf.Clamp(reduced / maxHp * 1.6f, 0.2f, 0.45f));
                }
                else if (!boss && reactionLock <= 0)
                {
                    stagger = heavyHit ? 0.24f : critical ? 0.12f : 0.07f;
                    knock = direction * (heavyHit ? 260f : critical ? 120f : 60f);
                    reactionLock = heavyHit ? 0.42f : 0.28f;
                }
                if (!isPlayer)
                {
                    // Hit-stop length scales with Prefs.hitstop, so a setting of 0 disables it.
                    impactPause = (heavyHit ? 0.035f : critical ? 0.025f : 0f) * Prefs.hitstop;
                    if (heavyHit) game.ImpactShake(0.18f);
                }
            }
            game.DamageNumber(Position + new Vector2(0, 100), Mathf.RoundToInt(reduced), critical, isPlayer, heavyHit, GetEntityId());
            lastHitOrigin = origin;
            lastHitHeavy = heavyHit || critical;
            // Survive can veto death. Overkill is the excess damage as a share of max health, so
            // hp -30 with maxHp 100 gives 0.3.
            if (hp <= 0 && !Survive())
            {
                overkill = Mathf.Max(0, -hp) / Mathf.Max(1, maxHp);
                Die();
            }
        }
        protected virtual float IncomingMultiplier() => 1f;
        protected virtual bool Survive() => false;

        /// <summary>
        /// Clears death, motion and status state so the actor can be reused in place at full health
        /// with the given invincibility time.
        /// </summary>
        public void Revive(Vector2 at, float protection)
        {
            dead = false; hp = maxHp; invincible = protection; Position = at;
            deathAge = deathLift = deathLiftSpeed = 0; deathVelocity = velocity = travelVelocity = knock = recoil = Vector2.zero;
            burning = stagger = attackAnim = impactPause = 0; UpdateAnimation(0);
        }

        public virtual void Die()
        {
            if (dead) return;
            dead = true; hp = 0; attackAnim = 0; impactPause = 0; stagger = 0;
            travelVelocity = velocity = Vector2.zero;
            // Only regular enemies are launched; players and bosses die in place.
            if (!isPlayer && !boss)
            {
                var direction = (Position - lastHitOrigin).normalized;
                // Falls back to a random direction when the hit came from the actor's own
                // position.
                if (direction.sqrMagnitude < 0.01f) direction = V.FromAngle(Random.value * Mathf.PI * 2);
                // Overkill 0.3 on a heavy hit gives speed 200 + 126 + 160 = 486 and lift speed 120
                // + 170.1 = 290.1, and since overkill exceeds 0.2 on a heavy hit, the corpse
                // explodes.
                float speed = 200 + Mathf.Clamp01(overkill) * 420 + (lastHitHeavy ? 160 : 0);
                deathVelocity = direction * speed;
                deathLiftSpeed = 120 + speed * 0.35f;
                // Spins against the direction of horizontal travel by 18 to 32 degrees.
                deathSpin = (direction.x >= 0 ? -1 : 1) * Random.Range(18f, 32f);
                if (overkill > 0.45f || lastHitHeavy && overkill > 0.2f)
                {
                    exploded = true;
                    game.Burst(Position + new Vector2(0, 55), 70, new Color(1, 0.3f, 0.15f), 0.5f, 2);
                    game.Burst(Position, 80, new Color(0.6f, 0.45f, 0.35f), 0.5f, 11);
                    game.ImpactShake(0.08f);
                }
            }
            UpdateAnimation(0);
            game.ActorDied(this);
        }
        /// <summary>
        /// Returns false once the GameObject is destroyed and true while the corpse remains. Slide
        /// speed decays by e^-5 per second, lift falls under 1400 units/s² of gravity, and an
        /// exploded corpse ages 3.5 times as fast, so it fades sooner.
        /// </summary>
        public bool TickCorpse(float dt)
        {
            deathAge += dt;
            if (deathVelocity.sqrMagnitude > 1) { Position = game.world.Move(Position, deathVelocity * dt, radius); deathVelocity *= Mathf.Exp(-5 * dt); }
            if (deathLiftSpeed > 0 || deathLift > 0) { deathLift = Mathf.Max(0, deathLift + deathLiftSpeed * dt); deathLiftSpeed -= 1400f * dt; if (deathLift <= 0) deathLiftSpeed = 0; }
            if (exploded) deathAge += dt * 2.5f;
            UpdateAnimation(dt);
            if (deathAge > DeathHold + 1) { Destroy(gameObject); return false; }
            return true;
        }
    }
}
