/*
 * Drives the player character: each frame Tick advances timers, reads input, resolves aim and
 * facing, moves the body and turns key presses into entries in a short priority queue that Consume
 * starts once CanStart allows. Most actions are staged as a Pending record that ReleaseAction
 * fires after a startup delay, passing through endgame set hooks, skill-tree builds, the Lyra or
 * Paladin kits, or the default bow and staff code. The codebreaker kind skips that path and runs
 * beat-timed moves through CbStart, CbTick and CbContact. Inventory methods change the backpack,
 * stash and equipped collections and then call RecalculateEquipment, which rebuilds attributes,
 * perks, tree passives and overclock bonuses in a fixed order; Snapshot and Restore persist the
 * loadout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
    public class Hero : Actor {
    /// <summary>
    /// Name of the codebreaker move in progress, used as a key into CbMoves; an empty string means
    /// no move is running, which CbBusy, CbTick and CanStart all test through Length.
    /// </summary>
    private string cbMove = "";
    /// <summary>
    /// cbClock counts move time scaled by cbSpeed. cbSpeed is captured from AttackSpeed when a move
    /// starts, so a move keeps its pace even if equipment changes partway through.
    /// </summary>
    private float cbClock, cbSpeed = 1f;
    /// <summary>
    /// guardTime is the open counter window and guardRecovery the lockout after a guard.
    /// counterPower is stored when the guard starts and spent by CbTryCounter; cbComboExpire is the
    /// time left before the basic combo resets.
    /// </summary>
    private float cbPower, guardTime, guardRecovery, cbComboExpire, counterPower;
    /// <summary>
    /// cbBeat indexes the current move's beats array; cbCombo counts connected basic hits and wraps
    /// 0, 1, 2, with 2 marking the finisher.
    /// </summary>
    private int cbBeat, cbCombo;
    /// <summary>
    /// cbHitDone limits each beat to one CbContact call; rushTurned makes the rush reverse its aim
    /// only once per move.
    /// </summary>
    private bool cbHitDone, rushTurned;
    public int cbConnects;
    private Vector2 cbAim = Vector2.right;
    public HeroClass stats;
    public float crit, attackTimer;
    public int momentum, gold;
    private float potionCooldown;
    public float dashTime;
    private Vector2 dashVector;
    public Vector2 aimTarget;
    public int xp;
    private float xpFraction;
    private float shadowGuardTime, afterimageClock;
    private Foe assistedTarget;
    public float deniedTime;
    public bool godMode;
    private bool padLootHeld;
    private ClickMode click;
    private Foe clickTarget;
    private Pickup clickPickup;
    private Vector2 clickGoal, clickPathGoal;
    private float clickPathClock;
    private List<Vector2> clickPath = new List<Vector2>();
    /// <summary>
    /// covenant holds Paladin conviction stacks (at most 6), rollback holds Codebreaker pulses (at
    /// most 3) and salvo counts Lyra mech basic releases for the every-third broadcast.
    /// </summary>
    private int covenant, rollback, salvo;
    /// <summary>
    /// ghostTime is the Seltavik window after a dash in which basic releases gain power; citadel
    /// holds Paladin damage absorbed by wards, released by a later dash.
    /// </summary>
    private float ghostTime, citadel;
    public float lastHitAmount, lastHitFrom;
    public string lastHitType = "";
    public const int BackpackRows = 4;
    public const int StashRows = 10;
    public float mechTime, protocolTime, wardTime;
    private float kineticTime, guardClock, comboClock;
    private int combo, primaryCount, tripleTap;
    public Vector2 lastOrigin;
    private SpriteRenderer wardVisual, wardRing, protocolGlow, protocolLight;
    public float resource = 100f;
    /// <summary>
    /// One cooldown in seconds per skill slot 0 to 4, where slot 4 is the ultimate. Tick counts
    /// every entry down to zero.
    /// </summary>
    public float[] cooldowns = new float[5];
    public int potions = 5;
    public int maxPotions = 5;
    public float bonus = 1f, cooldownFactor = 1f;
    public int level = 1;
    /// <summary>
    /// Overclock effects keyed by effect name. ApplyEndgame clears and refills them, so they only
    /// hold values for an eligible hero.
    /// </summary>
    private readonly Dictionary<string, float> overclock = new Dictionary<string, float>();
    /// <summary>
    /// Equipped set counts keyed as kind plus "_" plus style index, which is how SetRank looks them
    /// up.
    /// </summary>
    private Dictionary<string, int> setRanks = new Dictionary<string, int>();
    private readonly HashSet<string> perfected = new HashSet<string>();
    /// <summary>
    /// Internal cooldowns for procs, keyed by proc name. ProcReady arms them and TickEndgame counts
    /// them down.
    /// </summary>
    private readonly Dictionary<string, float> procTimers = new Dictionary<string, float>();
    public List<Item> backpack = new List<Item>();
    public List<Item> stash = new List<Item>();
    public Dictionary<string, Item> equipped = new Dictionary<string, Item>();
    public readonly List<SkillField> fields = new List<SkillField>();
    public static readonly string[] Slots = { "weapon", "offhand", "head", "body", "hands", "feet", "belt", "ring_left", "ring_right", "amulet" };
    private enum ClickMode { None, Move, Attack, Interact }
    /// <summary>
    /// An action captured when it starts and fired by ReleaseAction once releaseWait runs out;
    /// power and the crit roll are fixed at start, while direction and target may be re-aimed each
    /// frame when the profile tracks aim.
    /// </summary>
    private struct Pending { public bool active; public int slot; public Vector2 direction, target; public float power; public bool critical, recast; }
    /// <summary>
    /// Codebreaker moves. beats are clock offsets where each hit starts, windup is the delay from a
    /// beat to its contact, period is how long the last beat lasts, radius is contact reach, and
    /// dot is the lowest cosine between aim and foe direction that still hits; -1 takes in every
    /// direction.
    /// </summary>
    private static readonly Dictionary<string, CbMove> CbMoves = new Dictionary<string, CbMove> {
        ["basic"] = Mv(new float[] { 0 }, 0.10f, 0.42f, 105, 0.25f),
        ["flurry"] = Mv(new float[] { 0, 0.30f, 0.60f }, 0.14f, 0.34f, 120, 0.05f),
        ["rush"] = Mv(new float[] { 0.18f }, 0.12f, 0.40f, 145, -0.35f),
        ["snare"] = Mv(new float[] { 0 }, 0.24f, 0.72f, 170, -1),
        ["kernel"] = Mv(new float[] { 0, 0.27f, 0.54f, 0.90f }, 0.15f, 0.40f, 175, -1),
        ["counter"] = Mv(new float[] { 0 }, 0.12f, 0.38f, 130, 0.05f)
    };
    private struct CbMove { public float[] beats; public float windup, period, radius, dot; }
    /// <summary>
    /// Small factory that keeps the CbMoves table on one line per move.
    /// </summary>
    private static CbMove Mv(float[] beats, float windup, float period, float radius, float dot) {
        return new CbMove { beats = beats, windup = windup, period = period, radius = radius, dot = dot };
    }
    public bool IsCodebreaker { get { return kind == "codebreaker"; } }
    public int CbCombo { get { return cbCombo; } }
    public bool Guarding { get { return guardTime > 0; } }
    /// <summary>
    /// True while a codebreaker move runs or the guard lockout is still counting down.
    /// </summary>
    private bool CbBusy { get { return cbMove.Length > 0 || guardRecovery > 0; } }
    private float SkillGain { get { return 1.5f; } }
    /// <summary>
    /// Starts a codebreaker move: resets beat state, fixes the aim and strength, and sets the
    /// attack animation length to match the scaled clock.
    /// </summary>
    private void CbStart(string move, Vector2 direction, float strength) {
        cbSpeed = AttackSpeed();
        CbMove m = CbMoves[move];
        cbMove = move; cbClock = 0; cbBeat = 0; cbHitDone = false; rushTurned = false;
        // A near-zero direction falls back to facing, so cbAim always has a usable direction.
        cbAim = direction.sqrMagnitude > 0.001f ? direction.normalized : facing;
        // actionSlot becomes -1 for basic, 2 for rush and 0 for every other move name, including
        // counter, snare and kernel.
        cbPower = strength; actionSlot = move == "basic" ? -1 : move == "rush" ? 2 : 0;
        // Durations are divided by cbSpeed because CbTick advances cbClock by dt times cbSpeed; at
        // speed 1.25 a 0.42 period basic runs 0.336 real seconds.
        BeginAttack(cbAim, m.period / cbSpeed, m.windup / cbSpeed);
    }
    private bool CbBasic() {
        // A basic may not start over a running move, during the attack timer or while dashing.
        if (dead || cbMove.Length > 0 || attackTimer > 0 || dashTime > 0) return false;
        // An expired combo window sends the chain back to the first hit.
        if (cbComboExpire <= 0) cbCombo = 0;
        // The third hit of the chain (cbCombo 2) deals 1.55 times damage; CbContact adds knockback
        // and extra Sync for it.
        CbStart("basic", facing, Power() * stats.primaryScale * (cbCombo == 2 ? 1.55f : 1) * TreeDamage(-1));
        attackTimer = CbMoves["basic"].period / cbSpeed;
        return true;
    }
    /// <summary>
    /// Casts codebreaker skill slots. Any running move and guard are dropped first, so a skill
    /// always interrupts a basic chain.
    /// </summary>
    private void CbCast(int slot, Vector2 aim) {
        cbMove = ""; guardTime = 0; guardRecovery = 0;
        int branch = tree != null ? tree.EquippedBranch(slot) : -1;
        int row = SkillTree.RowForSlot(slot);
        // Each tree rank past the first adds 15%; with rank 3 in the equipped branch, s is Power
        // times 1.5 times 1.3. Without a tree or branch the bonus is 0.
        float s = Power() * SkillGain * (1 + 0.15f * Mathf.Max(0, branch >= 0 && row >= 0 ? tree.Rank(branch, row) - 1 : 0));
        if (slot == 0) CbStart("flurry", aim, s * 1.5f);
        else if (slot == 1) {
            // The counter's strength is fixed now and spent only if a hit arrives inside the guard
            // window.
            counterPower = s * 3.4f;
            // The base window of 0.44 seconds grows by 0.1 for branch 1 on slot 1 and by 0.1 for
            // keystone 1, up to 0.64.
            guardTime = 0.44f + (tree != null && tree.EquippedBranch(1) == 1 ? 0.1f : 0) + (tree != null && tree.keystone == 1 ? 0.1f : 0);
            guardRecovery = 0.48f;
            // Guarding also cuts incoming damage by 15% for the whole window, even if no counter
            // happens.
            Protect(0.15f, guardTime);
            actionSlot = 1; BeginAttack(aim, 0.48f, 0.12f);
            game.Burst(Position + aim * 35 + new Vector2(0, 45), 65, V.Hex("7dff9a"), 0.28f, 4, V.Angle(aim));
        }
        else if (slot == 2) {
            // Rush grants at least 0.22 seconds of invincibility and an 0.18 second dash, which
            // matches the rush beat at 0.18.
            invincible = Mathf.Max(invincible, 0.22f);
            dashVector = aim; dashTime = 0.18f; CbStart("rush", aim, s * 1.35f);
        } else if (slot == 3) { CbStart("snare", aim, s * 1.7f); Protect(0.2f, 2.5f); }
        else if (slot == 4) CbStart("kernel", aim, s * 1.15f);
        // Slot 4 plays the heavier sound; every codebreaker skill rumbles the same way.
        game.sound.Play(slot == 4 ? "boss" : "spell");
        game.Rumble(0.25f, 0.45f, 0.12f);
    }
    /// <summary>
    /// Stacks a ward: amount 0.3 gives a 0.7 damage multiplier. While a ward runs, the lower
    /// multiplier and longer duration are kept, so Protect(0.15) over an active 0.7 ward leaves
    /// 0.7. Once the ward has expired the new value replaces the old one.
    /// </summary>
    private void Protect(float amount, float duration) {
        float next = 1 - amount;
        wardStrength = wardTime > 0 ? Mathf.Min(wardStrength, next) : next;
        wardTime = Mathf.Max(wardTime, duration);
    }
    /// <summary>
    /// Turns an incoming hit into a counter. True means the caller drops the damage entirely. Burn
    /// ticks never count, and neither does a hit outside the guard window.
    /// </summary>
    private bool CbTryCounter(Vector2 origin, string type) {
        if (guardTime <= 0 || dead || type == "burn") return false;
        Vector2 to = origin - Position;
        // The source must lie within about 70 degrees of cbAim (cosine 0.35). A source closer than
        // one unit cannot be judged and is refused.
        if (to.sqrMagnitude < 1 || Vector2.Dot(cbAim, to.normalized) < 0.35f) return false;
        guardTime = 0; guardRecovery = 0;
        // Sync refund: 30, plus 5 per rank in tree branch 1 row 4, plus 5 per counter_sync perk
        // level, capped at 100.
        resource = Mathf.Min(100, resource + 30 + 5 * TreeRank(1, 4) + 5 * Perk("counter_sync"));
        invincible = Mathf.Max(invincible, 0.16f);
        // The counter strikes along the guard aim with the power stored when the guard started;
        // its ward cuts damage by 30% for 2 seconds.
        Protect(0.30f, 2); CbStart("counter", cbAim, counterPower);
        game.Burst(Position + new Vector2(0, 60), 80, V.Hex("7dff9a"), 0.4f, 3, 0);
        game.Toast("COUNTER • +SYNC"); EndgameCounter();
        return true;
    }
    /// <summary>
    /// Per-frame codebreaker update. Timers drain before the death check so a dead hero still
    /// clears them; otherwise it runs one contact per beat and moves to the next beat or ends the
    /// move.
    /// </summary>
    private void CbTick(float dt) {
        cbComboExpire = Mathf.Max(0, cbComboExpire - dt);
        guardTime = Mathf.Max(0, guardTime - dt); guardRecovery = Mathf.Max(0, guardRecovery - dt);
        if (dead) { cbMove = ""; guardTime = 0; guardRecovery = 0; return; }
        if (cbMove.Length == 0) return;
        cbClock += dt * cbSpeed;
        CbMove m = CbMoves[cbMove];
        // Time since the current beat started; it is compared with windup for contact and with
        // period for the end of the last beat.
        float local = cbClock - m.beats[cbBeat];
        // Rush dashes forward, and when its beat starts it flips cbAim and restarts the animation,
        // so its contact lands behind the starting direction.
        if (cbMove == "rush" && cbClock >= 0.18f && !rushTurned) {
            rushTurned = true; cbAim = -cbAim; BeginAttack(cbAim, 0.40f / cbSpeed, 0.12f / cbSpeed);
        }
        // Contact fires once per beat after windup. Moves other than rush re-read facing first, so
        // aim input between beats steers later hits.
        if (!cbHitDone && local >= m.windup) {
            if (cbMove != "rush") cbAim = facing.normalized;
            attackFacing = cbAim; CbContact(); cbHitDone = true;
        }
        // Flurry, with beats 0, 0.30, 0.60, windup 0.14 and period 0.34, hits at clock 0.14, 0.44
        // and 0.74 and ends at 0.94.
        bool more = cbBeat + 1 < m.beats.Length;
        if (more ? cbClock >= m.beats[cbBeat + 1] : local >= m.period) {
            // Each new beat re-arms contact and restarts the attack animation; the move ends after
            // the last beat's period.
            if (more) { cbBeat++; cbHitDone = false; BeginAttack(cbAim, m.period / cbSpeed, m.windup / cbSpeed); }
            else cbMove = "";
        }
    }
    /// <summary>
    /// Resolves one codebreaker hit against every enemy in reach and cone, then applies control
    /// effects, Sync gain, combo progress and feedback.
    /// </summary>
    private void CbContact() {
        CbMove m = CbMoves[cbMove];
        float radius = m.radius;
        // The fourth kernel beat is a finisher with a 225 radius and 2.5 times damage.
        bool strike = cbMove == "kernel" && cbBeat == 3;
        if (strike) radius = 225;
        bool connected = false;
        Color green = V.Hex("7dff9a");
        // Iterates a copy, since TakeDamage can kill foes and change the enemy collection.
        foreach (Foe foe in new List<Foe>(game.Enemies())) {
            Vector2 to = foe.Position - Position;
            // Reach counts the foe's hit radius, so large foes can be hit from further away.
            if (to.magnitude > radius + foe.HitRadius) continue;
            // Foes within one unit skip the cone test because their direction cannot be normalized
            // reliably.
            if (to.magnitude > 1 && Vector2.Dot(cbAim, to.normalized) < m.dot) continue;
            if (!game.world.ClearSight(Position, foe.Position)) continue;
            float before = foe.hp;
            // Mastery 0 gives 10%, the finisher 2.5 times and each rank in branch 0 row 4 another
            // 6%, all multiplied together.
            float amount = cbPower * (tree != null && tree.Mastery(0) ? 1.1f : 1) * (strike ? 2.5f : 1) * (1 + 0.06f * TreeRank(0, 4));
            if (cbMove == "basic" && cbCombo == 2) amount *= 1 + 0.15f * Perk("codec_finisher");
            bool critical = Random.value < crit;
            if (critical) amount *= stats.critDamage;
            // Opening spends any hunter marks before the damage is dealt.
            foe.TakeDamage(Opening(foe, amount), Position, critical, "physical");
            // A hit that did not lower hp (blocked, immune or absorbed) does not count as a
            // connection and gets no effects.
            if (foe.hp >= before) continue;
            connected = true;
            cbConnects++;
            if (cbMove == "snare") {
                // Snare roots non-bosses with frostStun for at least 1.15 seconds, plus 0.2 each
                // for branch 2 on slot 3 and mastery 2; bosses only get a small stagger and chill.
                if (!foe.boss) foe.frostStun = Mathf.Max(foe.frostStun, 1.15f + (tree != null && tree.EquippedBranch(3) == 2 ? 0.2f : 0) + (tree != null && tree.Mastery(2) ? 0.2f : 0));
                else { foe.stagger = Mathf.Max(foe.stagger, 0.035f); foe.chill = Mathf.Max(foe.chill, 0.6f); }
            } else if (cbMove == "counter" && !foe.boss) {
                foe.stagger = Mathf.Max(foe.stagger, 0.4f); foe.knock = cbAim * 420;
            } else if (cbMove == "basic" && cbCombo == 2 && !foe.boss) {
                foe.stagger = Mathf.Max(foe.stagger, 0.25f); foe.knock = cbAim * 200;
            }
            // Keystone 0 adds a flurry follow-up of 12% power, dealt without Opening or a crit
            // roll.
            if (tree != null && tree.keystone == 0 && cbMove == "flurry") foe.TakeDamage(cbPower * 0.12f, Position, false, "physical");
            game.Burst(foe.Position + new Vector2(0, 55), 38, green, 0.16f, 3, 0);
        }
        // Sync gain per connected contact: 24 for the basic finisher, 16 for other basics, 4 for
        // flurry or counter; snare, rush and kernel give none.
        if (connected && (cbMove == "basic" || cbMove == "flurry" || cbMove == "counter")) resource = Mathf.Min(100, resource + (cbMove == "basic" && cbCombo == 2 ? 24 : cbMove == "basic" ? 16 : 4));
        if (connected) game.Rumble(0.25f, 0.4f, 0.065f);
        // The combo advances only when a basic connects; a whiff keeps the count but lets the 1.3
        // second window run out.
        if (cbMove == "basic" && connected) { cbCombo = (cbCombo + 1) % 3; cbComboExpire = 1.3f; }
        // Keystone 2 wards after every rush contact, whether or not it hit.
        if (cbMove == "rush" && tree != null && tree.keystone == 2) Protect(0.25f, 1.5f);
        if (connected && tree != null && tree.Mastery(1)) hp = Mathf.Min(maxHp, hp + 2);
        // Moves with a dot below -0.9 hit all around, so their burst is centred on the hero at
        // full radius.
        bool backward = m.dot < -0.9f;
        game.Burst(Position + (backward ? Vector2.zero : cbAim * 65) + new Vector2(0, 35), radius * (backward ? 1 : 0.6f), green, strike ? 0.65f : 0.3f, strike || cbMove == "snare" ? 5 : 4, V.Angle(cbAim));
        game.sound.Play(connected ? "impact" : "spell");
        if (strike) game.ImpactShake(0.3f);
    }
    public float PotionCooldown { get { return potionCooldown; } }
    /// <summary>
    /// True while an action is staged or an attack animation still plays.
    /// </summary>
    public bool Busy { get { return pending.active || attackAnim > 0; } }
    /// <summary>
    /// Builds a new hero of the given kind. Stats and tree come first because the kit, staff and
    /// equipment steps read them; RecalculateEquipment must follow the starter gear.
    /// </summary>
    public void Setup(Game g, string heroKind) {
        game = g; kind = heroKind; isPlayer = true; radius = 14; stats = GameData.Classes[kind];
        tree = new SkillTree(kind);
        maxHp = hp = stats.health; armor = stats.armor; crit = stats.crit; strideLength = 103.95f;
        moveSpeedForAnim = stats.speed;
        // Each kind's footprint sets stride length for walk animation; 74 for the paladin gives 74
        // x 1.65 x 0.84 = 102.56, replacing the value set above.
        float footprint = kind == "paladin" ? 74 : kind == "seltavik" ? 75 : kind == "angela" ? 65 : kind == "codebreaker" ? 70 : kind == "lyra" ? 62 : 70;
        strideLength = footprint * 1.65f * 0.84f;
        SetupVisuals(kind, SpriteLibrary.Get(kind).scale);
        // Outline colour is cleared for the hero body.
        MaterialPropertyBlock outlineBlock = new MaterialPropertyBlock(); outlineBlock.SetColor("_OutlineColor", Color.clear);
        body.SetPropertyBlock(outlineBlock);
        footMarker = Art.Renderer(transform, "FootMarker", Art.Tile(4), Art.AdditiveMat, -30980);
        footMarker.color = V.A(stats.accent, 0.35f); Art.Fit(footMarker, new Vector2(60, 27));
        ApplyStyle();
        Lights.Attach(transform, new Color(1, 0.86f, 0.68f), 470, 0.6f, new Vector2(0, 30));
        Lights.Attach(transform, stats.accent, 170, 0.26f, new Vector2(0, 60));
        // Starter weapon chosen per kind; kinds without a named weapon get the bow.
        string weapon = kind == "angela" ? "staff" : kind == "lyra" ? "blaster" : kind == "paladin" ? "energy_hammer" : kind == "codebreaker" ? "baton" : "bow";
        // Starter weapon and armour go straight into equipped and skip the grid placement that
        // AddItem does.
        equipped["weapon"] = ItemCatalog.Make(weapon, 0, true, kind, 1, -1);
        equipped["body"] = ItemCatalog.Make(kind == "lyra" ? "tech_jacket" : kind == "paladin" ? "sanctum_plate" : "armor", 0, true, kind, 1, -1);
        // The extra head piece and ring go to the backpack; AddItem reports a failure if there is
        // no room, which is ignored here.
        AddItem(ItemCatalog.Make(kind == "lyra" ? "headset" : kind == "paladin" ? "oath_visor" : "hood", 0, false, kind, 1, -1));
        AddItem(ItemCatalog.Make(kind == "lyra" ? "circuit_ring" : kind == "paladin" ? "oath_signet" : "ring", 1, false, kind, 1, -1));
        SetupKit();
        SetupStaff();
        RecalculateEquipment();
        // RecalculateEquipment shifts hp by the change in maxHp, so hp is set to full afterwards.
        hp = maxHp;
    }
    /// <summary>
    /// Per-frame update. Timers, queue expiry, kit, endgame, skill fields, ultimate, rapid fire and
    /// codebreaker state all tick before any input is read, so this frame's inputs meet up-to-date
    /// cooldowns and windows.
    /// </summary>
    public void Tick(float dt) {
        TickActor(dt);
        TickQueue(dt);
        TickKit(dt);
        TickEndgame(dt);
        // Walks backwards so removals do not skip entries; the bounds check covers fields that a
        // field's own Tick removed from the list.
        for (int i = fields.Count - 1; i >= 0; i--) { if (i >= fields.Count) continue; if (fields[i] == null) fields.RemoveAt(i); else fields[i].Tick(dt); }
        if (ultimate != null) ultimate.Tick(dt);
        TickRapidFire(dt);
        if (IsCodebreaker) CbTick(dt);
        shadowGuardTime = Mathf.Max(0, shadowGuardTime - dt); potionCooldown = Mathf.Max(0, potionCooldown - dt); chill = Mathf.Max(0, chill - dt); deniedTime = Mathf.Max(0, deniedTime - dt);
        // A defeated hero drops any staged action and only animates.
        if (dead) { pending.active = false; UpdateAnimation(dt); return; }
        if (Controls.Pressed(Act.Potion)) UsePotion();
        int intelligence = attributes.TryGetValue("intelligence", out int mag) ? mag : 0;
        // Regeneration per second is class regen plus tree regen plus 0.025 per intelligence point
        // above base; with regen 5 and intelligence 40 against base 20, that is 5.5 per second
        // before the cap of 100.
        resource = Mathf.Min(100, resource + (stats.regen + TreeRegen() + 0.025f * Mathf.Max(0, intelligence - BaseAttribute("intelligence"))) * dt);
        attackTimer = Mathf.Max(0, attackTimer - dt);
        for (int i = 0; i < 5; i++) cooldowns[i] = Mathf.Max(0, cooldowns[i] - dt);
        Vector2 move = Controls.Move(), rightAim = Controls.AimStick();
        bool padInput = Controls.UsingPad;
        // The mouse is over UI only without pad or bot input, and then attack clicks are ignored
        // so UI clicks do not fire attacks.
        bool uiPointer = !padInput && Controls.Bot == null && game.PointerOverUI;
        bool attackHeld = Controls.Held(Act.Attack) && !uiPointer;
        bool attackPress = Controls.Pressed(Act.Attack) && !uiPointer;
        if (!Controls.Held(Act.Attack)) padLootHeld = false;
        // A pad attack press that picks up loot holds attack input off until the button is
        // released, so picking up loot does not also swing.
        if (padInput && Controls.Pressed(Act.Attack) && !Controls.TouchRecent && game.TryPadLoot()) padLootHeld = true;
        if (padLootHeld) { attackHeld = false; attackPress = false; }
        // Click-to-move applies only to a mouse user with the preference on, no bot input and no
        // auto-aim override.
        bool mouseIntent = Prefs.clickToMove && !padInput && Controls.Bot == null && !game.autoAim.HasValue;
        if (mouseIntent) attackHeld = MouseIntent(ref move, attackPress, uiPointer);
        else attackHeld |= Controls.Held(Act.ForceAttack) && !uiPointer;
        bool skillInput = queued.Count > 0 || Controls.Pressed(Act.Ultimate) || Controls.Pressed(Act.Skill1) || Controls.Pressed(Act.Skill2) || Controls.Pressed(Act.Skill3) || Controls.Pressed(Act.Skill4);
        // While an aim-tracking action is staged or animating, the hero keeps turning to the aim
        // point.
        bool actionTurning = (attackAnim > 0 || pending.active) && dashTime <= 0 && config.trackAim;
        // Aim priority: auto-aim override, then the pad stick or an assisted target, then the
        // click-attack target or the mouse position.
        if (game.autoAim.HasValue) aimTarget = game.autoAim.Value;
        else if (padInput) {
            if (rightAim.magnitude > 0.2f) {
                game.lastPadAim = rightAim.normalized;
                // A deflected right stick re-picks a target each frame within a narrow cone
                // (assist mode) and remembers the stick direction.
                assistedTarget = Prefs.aimAssist ? ChooseTarget(rightAim.normalized, true) : null;
            } else if (attackHeld || skillInput || actionTurning) {
                // A kept assist target is dropped when dead, beyond 650 units or out of sight,
                // then replaced along the action, move or facing direction.
                if (assistedTarget != null && (assistedTarget.dead || Vector2.Distance(Position, assistedTarget.Position) > 650 || !game.world.ClearSight(Position, assistedTarget.Position))) assistedTarget = null;
                if (assistedTarget == null && Prefs.aimAssist) assistedTarget = ChooseTarget(actionTurning ? attackFacing : move.magnitude > 0.1f ? move.normalized : facing);
            } else assistedTarget = null;
            // Without a target the pad aims 340 units along the last stick direction.
            aimTarget = assistedTarget != null ? assistedTarget.Position : Position + game.lastPadAim * 340;
        } else aimTarget = mouseIntent && click == ClickMode.Attack && clickTarget != null && !clickTarget.dead ? clickTarget.Position : game.ResolveMouseAim();
        // Facing follows aim while the stick aims or an attack or skill is asked for; it follows
        // attackFacing during an action and movement otherwise. Aims within 8 units are ignored to
        // avoid jitter.
        if ((padInput && rightAim.magnitude > 0.2f) || (game.CombatReady && (attackHeld || skillInput || actionTurning))) { if (Vector2.Distance(aimTarget, Position) > 8) facing = (aimTarget - Position).normalized; }
        else if (pending.active || attackAnim > 0) facing = attackFacing;
        else if (move.magnitude > 0.1f) facing = move.normalized;
        // While staged, an aim-tracking action re-aims each frame; its target is swept along the
        // new direction and capped at 500 units.
        if (pending.active) {
            if (config.trackAim) {
                pending.direction = (aimTarget - Position).normalized;
                if (pending.direction.sqrMagnitude < 0.01f) pending.direction = facing;
                pending.target = game.world.Sweep(Position, Position + pending.direction * Mathf.Min(Vector2.Distance(Position, aimTarget), 500), 0);
                attackFacing = pending.direction; facing = attackFacing;
            }
            releaseWait -= dt;
            // The action fires on the frame releaseWait reaches zero, after its startup time.
            if (releaseWait <= 0) ReleaseAction();
        }
        // Dash speed is 950, scaled on the last frame by the share of dt that was left; with dt
        // 0.02 and 0.01 dash time left, speed is halved.
        if (dashTime > 0) {
            float used = Mathf.Min(dashTime, dt);
            dashTime = Mathf.Max(0, dashTime - dt);
            velocity = dashVector * 950 * (used / dt);
            afterimageClock -= dt;
            // Afterimages spawn every 0.045 seconds of dash.
            if (afterimageClock <= 0) { game.Afterimage(this); afterimageClock = 0.045f; }
        } else velocity = move * stats.speed * MovementFactor() * (chill > 0 ? 0.6f : 1) + knock;
        if (stagger > 0) velocity *= 0.75f;
        Vector2 before = Position;
        // World movement resolves collision; TrackTravel gets the distance actually moved.
        Position = game.world.Move(Position, velocity * dt, radius);
        TrackTravel(Position - before, dt);
        if (Controls.Pressed(Act.Interact)) game.Interact();
        // Outside combat only movement, interaction and animation run.
        if (!game.CombatReady) { UpdateAnimation(dt); return; }
        if (Controls.Pressed(Act.Skill1)) Enqueue(0);
        if (Controls.Pressed(Act.Skill2)) Enqueue(1);
        if (Controls.Pressed(Act.Skill3)) Enqueue(2);
        if (Controls.Pressed(Act.Skill4)) Enqueue(3);
        // Holding skill 1, 2 or 4 keeps re-queueing its slot after the press frame; the dash slot
        // is never repeated this way.
        HoldCast(Act.Skill1, 0); HoldCast(Act.Skill2, 1); HoldCast(Act.Skill4, 3);
        if (Controls.Pressed(Act.Ultimate)) Enqueue(4);
        // The dash key also queues slot 2.
        if (Controls.Pressed(Act.Dash)) Enqueue(2);
        // With click-to-move, a click only queues a basic when MouseIntent confirmed attack input.
        if (attackPress && (!mouseIntent || attackHeld)) Enqueue(-1);
        // The queue head starts before held attacks are checked, so a buffered skill beats a held
        // basic on the same frame.
        Consume();
        // Holding the core key repeats the sustained attack; a held basic only runs with no skill
        // buffered.
        if ((Controls.Pressed(Act.Core) || Controls.Held(Act.Core)) && !uiPointer) CoreAttack();
        else if (attackHeld && BufferedSkill < 0) BasicAttack();
        UpdateAnimation(dt);
    }
    /// <summary>
    /// Re-queues a held skill after its press frame. It skips the slot while an action is staged,
    /// when the slot would fail (so denial feedback is not spammed) or when the slot is already
    /// queued.
    /// </summary>
    private void HoldCast(Act act, int slot) {
        if (Controls.Pressed(act) || !Controls.Held(act) || pending.active || Failure(slot).Length > 0) return;
        foreach (var item in queued) if (item.Item1 == slot) return;
        Enqueue(slot);
    }
    /// <summary>
    /// Melee reach: 112 x 0.85 = 95.2 plus the foe's hit radius, or 119 during Protocol.
    /// </summary>
    private float MeleeReach(Foe foe) { return (InProtocol ? 140 : 112) * 0.85f + foe.HitRadius; }
    /// <summary>
    /// Click-to-move state machine. It sets movement toward the click goal when no key movement is
    /// given and returns whether this frame counts as attack input.
    /// </summary>
    private bool MouseIntent(ref Vector2 movement, bool press, bool uiPointer) {
        bool held = Controls.Held(Act.Attack) && !uiPointer;
        bool forced = Controls.Held(Act.ForceAttack) && !uiPointer;
        // Key movement cancels move and interact clicks, but an attack click survives so the chase
        // goes on.
        if (movement.sqrMagnitude > 0.01f && click != ClickMode.Attack) click = ClickMode.None;
        // A new click picks a hovered enemy first, then a hovered pickup, then the ground; a
        // forced-attack click sets no goal.
        if (press && !forced) {
            Foe enemy = game.HoverEnemy();
            Pickup ground = enemy == null ? game.HoverPickup() : null;
            if (enemy != null) { click = ClickMode.Attack; clickTarget = enemy; }
            else if (ground != null) { click = ClickMode.Interact; clickPickup = ground; clickGoal = ground.Position; }
            else { click = ClickMode.Move; clickGoal = game.MouseWorld(); }
        }
        if (held && click == ClickMode.Move) clickGoal = game.MouseWorld();
        // When the clicked enemy dies, a held click moves to the next hovered enemy or falls back
        // to walking to the cursor.
        if (click == ClickMode.Attack && (clickTarget == null || clickTarget.dead)) {
            Foe hovered = held ? game.HoverEnemy() : null;
            if (hovered != null) clickTarget = hovered;
            else { click = held ? ClickMode.Move : ClickMode.None; clickGoal = game.MouseWorld(); }
        }
        bool attackInput = forced || (click == ClickMode.Attack && held);
        // A melee hero still outside reach of its target does not attack, unless attack is forced.
        bool closingMelee = stats.melee && click == ClickMode.Attack && clickTarget != null && Vector2.Distance(Position, clickTarget.Position) > MeleeReach(clickTarget);
        if (closingMelee && !forced) attackInput = false;
        // Releasing an attack click clears the mode; melee heroes still get one final swing at a
        // live target in reach.
        if (click == ClickMode.Attack && !held && !closingMelee) {
            if (stats.melee && clickTarget != null && !clickTarget.dead) attackInput = true;
            click = ClickMode.None;
        }
        // Auto-steering runs only when no movement key is pressed and no attack is forced.
        if (movement.sqrMagnitude < 0.01f && !forced) {
            Vector2? goal = null; float stop = 14;
            if (click == ClickMode.Move) goal = clickGoal;
            if (click == ClickMode.Interact) { goal = clickGoal; stop = 70; }
            // Attack clicks chase until within melee reach, or within 600 for ranged kinds; melee
            // stops 6 units inside reach.
            if (click == ClickMode.Attack && clickTarget != null && Vector2.Distance(Position, clickTarget.Position) > (stats.melee ? MeleeReach(clickTarget) : 600)) {
                goal = clickTarget.Position;
                stop = stats.melee ? MeleeReach(clickTarget) - 6 : stop;
            }
            if (goal.HasValue) {
                movement = Steer(goal.Value, stop);
                // Reaching a move goal with the button up ends the move click.
                if (movement == Vector2.zero && click == ClickMode.Move && !held) click = ClickMode.None;
            }
        }
        // Pickups are collected within 95 units. Steering stops at 70, so arrival is enough to
        // collect.
        if (click == ClickMode.Interact) {
            if (clickPickup == null || !clickPickup.Interactive) click = ClickMode.None;
            else if (Vector2.Distance(Position, clickPickup.Position) < 95) { clickPickup.Collect(); click = ClickMode.None; }
        }
        return attackInput;
    }
    /// <summary>
    /// Starts a move click to a given world point and clears any cached path, so the next Steer
    /// call plans a new one.
    /// </summary>
    public void DebugClickMove(Vector2 goal) {
        click = ClickMode.Move; clickGoal = goal; clickPath.Clear(); clickPathClock = 0;
    }
    public void ClearPointerIntent() { click = ClickMode.None; clickTarget = null; clickPickup = null; clickPath.Clear(); clickPathClock = 0; }
    /// <summary>
    /// Returns a unit direction toward goal, or zero within stop distance. With a clear line it
    /// heads straight; otherwise it follows a cached path.
    /// </summary>
    private Vector2 Steer(Vector2 goal, float stop) {
        if (Vector2.Distance(Position, goal) < stop) return Vector2.zero;
        if (game.world.ClearSight(Position, goal)) return (goal - Position).normalized;
        // Uses Time.deltaTime because Steer is called without the frame's dt.
        clickPathClock -= Time.deltaTime;
        // The path is re-planned every 0.25 seconds, when the goal has moved more than 30 units
        // (900 squared), or when no waypoints remain.
        if (clickPathClock <= 0 || (clickPathGoal - goal).sqrMagnitude > 900 || clickPath.Count == 0) {
            clickPathClock = 0.25f; clickPathGoal = goal;
            clickPath = game.world.FindPath(Position, goal, true);
        }
        while (clickPath.Count > 1 && Vector2.Distance(Position, clickPath[0]) < 26) clickPath.RemoveAt(0);
        return clickPath.Count > 0 ? (clickPath[0] - Position).normalized : (goal - Position).normalized;
    }
    /// <summary>
    /// Picks the foe with the lowest distance plus 210 per unit of misalignment; a foe at 300 with
    /// alignment 0.9 scores 321 and loses to one at 320 dead ahead, which scores 320.
    /// </summary>
    public Foe ChooseTarget(Vector2 direction, bool assist = false) {
        Foe best = null; float score = float.MaxValue;
        foreach (Foe foe in game.Enemies()) {
            Vector2 to = foe.Position - Position;
            float distance = to.magnitude; if (distance > 650 || distance < 1) continue;
            float alignment = Vector2.Dot(direction, to / distance);
            // Assist mode accepts only foes within about 20 degrees (cosine 0.94).
            if (assist && alignment < 0.94f) continue;
            if (!game.world.ClearSight(Position, foe.Position) || !game.OnScreen(foe.Position)) continue;
            float weighted = distance + (1 - alignment) * 210;
            if (weighted < score) { score = weighted; best = foe; }
        }
        return best;
    }
    /// <summary>
    /// Timing for one action, in seconds: startup until release and total duration; cancel is the
    /// extra time after startup before another action may interrupt. moveStart and moveRecover
    /// scale movement while staged and after release.
    /// </summary>
    public class Profile {
        public float startup = 0.085f, duration = 0.28f, cancel = 0.035f, moveStart = 0.8f, moveRecover = 1;
        public bool trackAim = true;
    }
    /// <summary>
    /// Builds a fresh timing profile for a slot, then applies class changes, attack speed and a
    /// minimum duration.
    /// </summary>
    private Profile ProfileFor(int slot) {
        Profile p = new Profile();
        if (slot == -1) { p.startup = kind == "angela" ? 0.065f : 0.055f; p.moveStart = kind == "angela" ? 0.9f : 0.92f; }
        else if (slot == 0) { p.startup = 0.085f; p.moveStart = 0.8f; }
        else if (slot == 1) { p.startup = 0.07f; p.moveStart = 0.85f; }
        else if (slot == 2) { p.startup = 0.016f; p.duration = 0.24f; p.cancel = 0; p.moveStart = 1; p.trackAim = false; }
        else if (slot == 3) { p.startup = 0.10f; p.moveStart = 0.72f; }
        else if (slot == 4) { p.startup = 0.17f; p.duration = 0.42f; p.cancel = 0.075f; p.moveStart = 0.55f; }
        // Basic attacks last the class attack rate.
        if (slot == -1) p.duration = stats.rate;
        KitProfile(slot, p);
        // Speed 1.25 turns a 0.085 startup into 0.068.
        float speed = AttackSpeed(); p.startup /= speed; p.duration /= speed; p.cancel /= speed;
        // Duration never falls below startup plus cancel plus 0.025, so the cancel window always
        // ends before the action does.
        p.duration = Mathf.Max(p.duration, p.startup + p.cancel + 0.025f);
        return p;
    }
    /// <summary>
    /// Each compatible item's haste adds half its value to a base speed of 1; total haste 0.2 gives
    /// 1.1. The result is clamped to 0.65 to 1.8.
    /// </summary>
    private float AttackSpeed() {
        float speed = 1;
        foreach (Item item in equipped.Values) if (ItemCatalog.Compatible(item, kind)) speed += item.EffHaste * 0.5f;
        return Mathf.Clamp(speed, 0.65f, 1.8f);
    }
    /// <summary>
    /// Movement factor while staged uses moveStart, afterwards moveRecover.
    /// </summary>
    private float MovementFactor() { return pending.active ? config.moveStart : config.moveRecover; }
    private bool CanStart(int slot) {
        // Codebreaker: may start when idle and past most of the guard lockout. Rush (slot 2) may
        // start during any move, and guard (slot 1) once the current beat has hit.
        if (IsCodebreaker) return !dead && dashTime <= 0 && ((cbMove.Length == 0 && guardRecovery <= 0.3f) || slot == 2 || (slot == 1 && cbHitDone));
        if (dead || dashTime > 0 || pending.active) return false;
        // Other kinds may start freely once the animation ends; after release, a dash may
        // interrupt at once and anything else after startup plus cancel has passed.
        if (attackAnim <= 0) return true;
        if (committed && slot == 2) return true;
        return committed && (attackLength - attackAnim) >= config.startup + config.cancel;
    }
    /// <summary>
    /// Queue priority: dash 100, ultimate 80, other skills 50, basic 10. Higher values sort first.
    /// </summary>
    private static int Priority(int slot) {
        switch (slot) {
            case 4: return 80;
            case 2: return 100;
            default: return slot < 0 ? 10 : 50;
        }
    }
    public static bool SkillUnlocked(int level, int slot) {
        return slot >= 0 && slot < 5 && level >= GameData.SkillLevels[slot];
    }
    /// <summary>
    /// Returns why a slot cannot be queued now, or an empty string. Basics only fail when dead.
    /// Cooldowns within 0.2 seconds pass, so a skill can be buffered just before it is ready.
    /// </summary>
    private string Failure(int slot) {
        if (dead) return "Cannot act while defeated";
        if (slot < 0) return "";
        if (!SkillUnlocked(level, slot)) return "Unlocks at level " + GameData.SkillLevels[slot];
        // The wait is rounded up, so 1.3 seconds shows as 2.
        if (cooldowns[slot] > 0.2f) return "Ready in " + Mathf.CeilToInt(cooldowns[slot]) + "s";
        if (resource < CostOf(slot)) return "Not enough " + Title(stats.resource);
        return "";
    }
    /// <summary>
    /// Capitalises the first letter and lowercases the rest; null or empty strings are returned as
    /// they are.
    /// </summary>
    private static string Title(string s) { return string.IsNullOrEmpty(s) ? s : s.Substring(0, 1) + s.Substring(1).ToLowerInvariant(); }
    /// <summary>
    /// Queues a slot for about 0.2 seconds. On failure it shows the reason, at most once per 0.45
    /// seconds.
    /// </summary>
    public void Enqueue(int slot) {
        string reason = Failure(slot);
        if (reason.Length > 0) {
            if (deniedTime <= 0) { deniedTime = 0.45f; deniedText = reason; deniedSlot = slot; game.sound.Play("denied"); }
            return;
        }
        // Queueing a slot already present only refreshes its lifetime and keeps its place.
        for (int i = 0; i < queued.Count; i++) if (queued[i].Item1 == slot) { queued[i] = (slot, 0.20f, queued[i].Item3); return; }
        queued.Add((slot, 0.20f, Priority(slot)));
        // Higher priority goes first; equal priorities have no guaranteed order because List.Sort
        // is not stable.
        queued.Sort((a, b) => b.Item3.CompareTo(a.Item3));
        // At most four entries are kept; the lowest priorities are dropped.
        if (queued.Count > 4) queued.RemoveRange(4, queued.Count - 4);
        Mirror();
    }
    /// <summary>
    /// Publishes the first non-basic entry in priority order as BufferedSkill, or -1 if only basics
    /// or nothing is queued.
    /// </summary>
    private void Mirror() {
        BufferedSkill = -1;
        foreach (var item in queued) if (item.Item1 >= 0) { BufferedSkill = item.Item1; return; }
    }
    /// <summary>
    /// Ages queue entries and removes those that expire unstarted.
    /// </summary>
    private void TickQueue(float dt) {
        for (int i = queued.Count - 1; i >= 0; i--) {
            var item = queued[i]; item.Item2 -= dt;
            if (item.Item2 < 0) queued.RemoveAt(i); else queued[i] = item;
        }
        Mirror();
    }
    /// <summary>
    /// Only the head entry is tried. If it cannot start it blocks the rest until it starts or
    /// expires, so a high priority skill is not skipped for a lower one.
    /// </summary>
    private void Consume() {
        if (queued.Count == 0) return;
        int slot = queued[0].Item1;
        if (!CanStart(slot)) return;
        if (slot >= 0 ? Cast(slot) : BasicAttack()) { queued.RemoveAt(0); Mirror(); }
    }
    public void ClearQueue() { queued.Clear(); Mirror(); }
    private Profile config = new Profile();
    private readonly List<(int, float, int)> queued = new List<(int, float, int)>();
    public int BufferedSkill { get; private set; } = -1;
    /// <summary>
    /// Installs the action's profile. committed stays false until ReleaseAction, which keeps
    /// CanStart from cancelling a staged action.
    /// </summary>
    private void Begin(int slot, Profile p) { config = p; committed = false; actionSlot = slot; }
    /// <summary>
    /// Skill damage multiplier per kind, applied to non-basic releases.
    /// </summary>
    private float SkillScale => kind == "seltavik" ? 1.45f : kind == "lyra" ? 1.2f : kind == "angela" ? 1.15f : 1;
    /// <summary>
    /// Base attack or spell power times the gear bonus, plus 1/150 per primary attribute point
    /// above base. Attack 20, bonus 1.2 and 30 extra points give 20 x 1.2 x 1.2 = 28.8. Protocol
    /// adds 35% plus 10% per protocol_core level.
    /// </summary>
    public float Power() {
        float baseValue = stats.usesAttack ? stats.attack : stats.spell;
        if (InProtocol) baseValue *= 1.35f + 0.1f * Perk("protocol_core");
        string key = stats.primaryAttribute;
        int current = attributes.TryGetValue(key, out int value) ? value : BaseAttribute(key);
        return baseValue * bonus * (1 + (current - BaseAttribute(key)) / 150f);
    }
    /// <summary>
    /// The key must be one of GameData.AttributeKeys; the class's base attribute array is indexed
    /// in that order.
    /// </summary>
    public int BaseAttribute(string key) { return stats.baseAttributes[System.Array.IndexOf(GameData.AttributeKeys, key)]; }
    /// <summary>
    /// Starts a basic. The codebreaker path goes straight to the beat move system; other kinds
    /// stage a Pending action released after startup. Returns true only if an attack began.
    /// </summary>
    public bool BasicAttack() {
        if (IsCodebreaker) {
            bool ok = BufferedSkill < 0 && game.CombatReady && CbBasic();
            if (ok) EndgameRelease(-1, facing.normalized);
            return ok;
        }
        if (BufferedSkill >= 0 || attackTimer > 0 || !CanStart(-1)) return false;
        Profile p = ProfileFor(-1);
        attackTimer = p.duration; Begin(-1, p);
        Vector2 dir = facing.normalized;
        // Power and the crit roll are fixed at start; aiming can still change direction before
        // release.
        pending = new Pending { active = true, slot = -1, direction = dir, target = aimTarget, power = Power(), critical = Random.value < crit };
        releaseWait = p.startup;
        BeginAttack(dir, p.duration, p.startup);
        game.CastEffect(Position, dir, kind, p.startup, this);
        return true;
    }
    /// <summary>
    /// Spends cost, sets cooldown and stages a skill. Returns false without side effects when
    /// locked, cooling, short on resource or unable to start.
    /// </summary>
    public bool Cast(int slot) {
        if (!SkillUnlocked(level, slot)) return false;
        float cost = CostOf(slot);
        bool recast = Recast(slot);
        if (dead || cooldowns[slot] > 0 || resource < cost || !CanStart(slot)) return false;
        resource -= cost;
        // A recast cools 0.8 seconds (6 in mech). Otherwise base cooldown x cooldownFactor x the
        // dash factor for slot 2; 8 x 0.9 x 0.84 is about 6.05.
        cooldowns[slot] = recast ? (InMech ? 6 : 0.8f) : stats.cooldowns[slot] * cooldownFactor * (slot == 2 ? DashCooldownFactor() : 1);
        float power = Power();
        if (kind == "angela" && (slot == 0 || slot == 1 || slot == 3)) {
            // Every fourth Angela cast of slot 0, 1 or 3 is empowered: 25% more power and 15% off
            // that cooldown.
            momentum++;
            if (momentum >= 4) { momentum = 0; power *= 1.25f; cooldowns[slot] *= 0.85f; game.Toast("SPELLWEAVE • Empowered cast"); }
        }
        Vector2 dir = facing.normalized;
        // The dash goes along the move stick when it is pushed, not along facing.
        if (slot == 2) { Vector2 move = Controls.Move(); if (move.magnitude > 0.1f) dir = move.normalized; }
        // Codebreaker skills fire at once, with no staged release.
        if (IsCodebreaker) { EndgameRelease(slot, dir); CbCast(slot, dir); return true; }
        Profile p = ProfileFor(slot);
        Begin(slot, p);
        // The skill target is swept from the hero toward the aim, capped at 500 units.
        pending = new Pending { active = true, slot = slot, direction = dir, power = power, recast = recast, target = game.world.Sweep(Position, Position + dir * Mathf.Min(Vector2.Distance(Position, aimTarget), 500), 0) };
        releaseWait = p.startup;
        BeginAttack(dir, p.duration, p.startup);
        game.CastEffect(Position, dir, kind, p.startup, this);
        return true;
    }
    private Pending pending;
    private float releaseWait;
    private bool committed;
    /// <summary>
    /// Fires a staged action. The copy is taken and pending cleared first, so anything called from
    /// here sees no staged action. Order: endgame power, endgame release, core shots, tree hooks,
    /// rumble, tree builds, class kits, default attacks, then perks; the early returns skip the
    /// later steps.
    /// </summary>
    private void ReleaseAction() {
        Pending action = pending; pending.active = false;
        if (dead || !action.active) return;
        committed = true; UpdateAnimation(0);
        int slot = action.slot; Vector2 dir = action.direction; Vector2 target = action.target;
        // Basics use the class primary scale; skills use SkillScale.
        float damage = action.power * (slot < 0 ? stats.primaryScale : SkillScale);
        attackFacing = dir;
        // The muzzle is swept 22 units forward so shots do not spawn inside walls.
        Vector2 muzzle = game.world.Sweep(Position, Position + dir * 22f, 0);
        damage = EndgameSkillPower(slot, damage);
        EndgameRelease(slot, dir);
        // The sustained core attack returns here, so it gets no tree hooks, builds or release
        // perks.
        if (slot == -2) { ReleaseCore(action); UpdateAnimation(0); return; }
        TreeOnRelease(slot, dir, damage);
        game.Rumble(slot < 0 ? 0.22f : 0.45f, slot < 0 ? 0.08f : slot == 4 ? 0.85f : 0.30f, slot < 0 ? 0.055f : slot == 4 ? 0.28f : 0.12f, slot == 4 ? 2 : 0);
        // A tree build that handles the slot replaces the default skill and skips
        // ApplyReleasePerks; dash never goes through builds.
        if (slot >= 0 && slot != 2 && ReleaseBuild(slot, dir, target, damage, action.recast, muzzle)) { game.sound.Play(slot < 4 ? "spell" : "boss"); UpdateAnimation(0); return; }
        // Lyra and Paladin use their kit code for every slot, including basics, and also skip
        // ApplyReleasePerks.
        if (HasKit) {
            ReleaseKit(slot, dir, target, damage, action.critical, action.recast, muzzle);
            if (slot >= 0) game.sound.Play(slot < 4 ? "spell" : "boss");
            UpdateAnimation(0);
            return;
        }
        if (slot == -1) {
            bool critical = action.critical;
            // Angela's basic uses StaffShot so its visual starts at the staff tip; the crit
            // multiplier is applied to damage here.
            Projectile shot = kind == "angela"
                ? StaffShot(muzzle, dir, damage * (critical ? stats.critDamage : 1), critical, 0)
                : game.Shoot(muzzle, dir, damage * (critical ? stats.critDamage : 1), false, 0, critical, kind);
            shot.skillTag = "primary";
            game.sound.Play(kind == "seltavik" ? "shot" : "spell");
        } else if (slot == 2) {
            invincible = 0.5f;
            game.Burst(Position, 55, new Color(0.65f, 0.45f, 1), 0.4f, 6, 0);
            if (kind == "angela") {
                Vector2 landing = game.world.Sweep(Position, Position + dir * 250f, 20f);
                game.Afterimage(this);
                Position = landing;
                game.Burst(Position, 60, new Color(0.65f, 0.45f, 1), 0.45f, 6, 0);
            } else { dashVector = dir; dashTime = 0.23f; }
        } else if (kind == "seltavik") {
            switch (slot) {
                case 0: game.Shoot(muzzle, dir, damage * 2.1f, false, 1, false, kind); break;
                case 1: game.Zone(target, 130, damage * 0.7f, 0.65f, 1.8f, false, "volley"); break;
                case 3: game.Zone(Position + dir * 45, 115, damage, 0.2f, 5, false, "trap"); break;
                case 4: game.Shoot(muzzle, dir, damage * 8, false, 3, false, kind); game.ImpactShake(0.35f); break;
            }
        } else {
            switch (slot) {
                case 0: StaffShot(muzzle, dir, damage * 2, variant: 2); break;
                case 1: game.Zone(Position, 175, damage * 2.3f, 0, 0.2f, false, "nova").element = "magic"; game.Burst(Position, 175, new Color(.6f, .45f, 1), .6f, 5, 0); break;
                case 3: StaffCastLink(target); game.Zone(target, 145, damage * 0.7f, 0.65f, 4, false, "rift", "lightning"); break;
                case 4: StaffCastLink(target); game.Zone(target, 210, damage * 6.5f, 1, 2.5f, false, "meteor", "lightning"); break;
            }
        }
        if (kind == "angela") {
            game.Burst(CastOrigin, slot >= 0 ? 58 : 40, V.Hex("bff6ff"), 0.2f, 3, 0);
            game.Burst(CastOrigin, slot >= 0 ? 44 : 30, V.Hex("6fd2ff"), 0.3f, 5, 0);
        }
        ApplyReleasePerks(slot, dir, target, damage);
        if (slot >= 0) game.sound.Play(slot < 4 ? "spell" : "boss");
        UpdateAnimation(0);
    }
    private int Perk(string id) { return perks.TryGetValue(id, out int value) ? value : 0; }
    private int perkShots, perkCasts;
    /// <summary>
    /// Item perks that trigger on release. Seltavik returns after its own perks, so the mana, blink
    /// and echo perks below never apply to it.
    /// </summary>
    private void ApplyReleasePerks(int slot, Vector2 aim, Vector2 target, float strength) {
        if (kind == "seltavik") {
            int barrage = perks.TryGetValue("ember_barrage", out int rank) ? rank : 0;
            // Ember Barrage fires two side arrows every third basic (every second at rank 2), each
            // at 30% of strength (55% at rank 2).
            if (slot == -1 && barrage > 0 && ++perkShots >= (barrage == 2 ? 2 : 3)) {
                perkShots = 0;
                foreach (int side in new[] { -1, 1 }) game.Shoot(game.world.Sweep(Position, Position + aim * 22, 0), V.Rotated(aim, side * 0.13f), strength * (barrage == 2 ? 0.55f : 0.30f), false, 0, false, kind);
                game.Burst(Position + new Vector2(0, 61), 32, V.Hex("ff9a42"), 0.25f, 4, 0);
            }
            // After a dash, Shadow Guard cuts incoming damage for 3 seconds, or 5 at rank 2 (see
            // IncomingMultiplier).
            if (slot == 2 && perks.TryGetValue("shadow_guard", out int shadow)) { shadowGuardTime = shadow == 2 ? 5 : 3; game.Burst(Position, 64, V.Hex("b993ed"), 0.5f, 5, 0); }
            return;
        }
        // Blink Well: a dash refunds 10 or 20 resource and sets off a magic nova around the
        // landing point.
        if (slot == 2 && perks.TryGetValue("blink_well", out int blink)) {
            bool major = blink == 2;
            resource = Mathf.Min(100, resource + (major ? 20 : 10));
            game.Zone(Position, 155, strength * (major ? 1.2f : 0.6f), 0, 0.2f, false, "nova").element = "magic";
            game.Burst(Position, 155, V.Hex("95caff"), 0.5f, 5, 0);
        }
        if (slot >= 0 && slot != 2) {
            // Mana Spring refunds 3 resource per rank on each non-dash skill.
            resource = Mathf.Min(100, resource + (perks.TryGetValue("mana_spring", out int spring) ? spring : 0) * 3);
            int echo = perks.TryGetValue("arcane_echo", out int value) ? value : 0;
            // Arcane Echo repeats a nova every third skill (every second at rank 2), centred on
            // the hero for slot 1 and on the target otherwise.
            if (echo > 0 && ++perkCasts >= (echo == 2 ? 2 : 3)) {
                perkCasts = 0;
                Vector2 center = slot == 1 ? Position : target;
                game.Zone(center, 150, strength * (echo == 2 ? 1.15f : 0.65f), 0.3f, 0.2f, false, "nova").element = "magic";
                game.Burst(center, 150, V.Hex("9ac6ff"), 0.6f, 5, 0);
            }
        }
    }
    /// <summary>
    /// Heals 45% of max life with a 1 second cooldown; maxHp 200 heals 90. Refuses when dead,
    /// already at full life or out of potions.
    /// </summary>
    public bool UsePotion() {
        if (dead || potionCooldown > 0) return false;
        if (hp >= maxHp) { game.Toast("Life is already full"); return false; }
        if (potions <= 0) { game.Toast("No healing potions left"); return false; }
        potions--;
        hp = Mathf.Min(maxHp, hp + maxHp * 0.45f);
        potionCooldown = 1;
        game.Burst(Position + new Vector2(0, 45), 65, V.Hex("ea3b55"), 0.55f, 5, 0);
        game.sound.Play("loot"); game.Rumble(0.15f, 0.12f, 0.1f);
        game.Toast("Healing potion used • " + potions + " remaining");
        // The loadout is saved so the reduced potion count persists.
        game.SaveLoadout(false);
        return true;
    }
    /// <summary>
    /// Primary hits give class on-hit resource. Seltavik also stacks up to 3 hunter marks that last
    /// 4 seconds.
    /// </summary>
    public void OnPrimaryHit(Foe foe) {
        resource = Mathf.Min(100, resource + stats.onHit);
        if (kind == "seltavik") { foe.hunterMarks = Mathf.Min(3, foe.hunterMarks + 1); foe.hunterTimer = 4; }
    }
    /// <summary>
    /// Spends a foe's hunter marks for 10% extra damage each; 3 marks give 1.3 times. Other kinds
    /// and unmarked foes pass damage through.
    /// </summary>
    public float Opening(Foe foe, float damage) {
        if (kind != "seltavik" || foe.hunterMarks == 0) return damage;
        float bonus = 1 + 0.10f * foe.hunterMarks;
        foe.hunterMarks = 0; foe.hunterTimer = 0;
        return damage * bonus;
    }
    protected override bool Survive() { return EndgameSurvive(); }
    /// <summary>
    /// Shadow Guard multiplies the kit modifier by 0.75, or 0.6 at rank 2.
    /// </summary>
    protected override float IncomingMultiplier() { float multiplier = KitIncoming(); return shadowGuardTime > 0 ? multiplier * (Perk("shadow_guard") == 2 ? 0.60f : 0.75f) : multiplier; }
    /// <summary>
    /// Applies incoming damage. Outside play or in god mode nothing happens. A successful
    /// codebreaker counter cancels the hit before any damage. The amount is scaled by the damage
    /// preference and game scale, and the life actually lost is recorded.
    /// </summary>
    public override void TakeDamage(float amount, Vector2 origin, bool critical = false, string damageType = "physical") {
        if (game.mode != GameMode.Play || godMode) return;
        lastOrigin = origin;
        if (IsCodebreaker && CbTryCounter(origin, damageType)) return;
        // The Paladin's hurt resource gain only comes from non-burn hits while not invincible.
        if (damageType != "burn" && invincible <= 0 && !dead) KitHurt();
        float before = hp;
        float damageSent = amount * Prefs.DamageMultiplier * game.DamageScale();
        base.TakeDamage(damageSent, origin, critical, damageType);
        // EndgameIncoming gets both the damage sent and the life actually lost, so it can measure
        // what wards absorbed.
        EndgameIncoming(damageSent, before - hp);
        if (before > hp) { lastHitAmount = before - hp; lastHitType = damageType; lastHitFrom = before; }
        if (damageType != "burn" && !dead) game.sound.Play("hurt");
    }
    /// <summary>
    /// Adds scaled experience, carrying fractions between calls: 3 xp with multipliers totalling
    /// 0.5 gives 1 whole point and keeps 0.5. Stops at level 30.
    /// </summary>
    public void GainXp(int amount) {
        if (amount <= 0 || level >= 30) return;
        float scaled = xpFraction + amount * GameData.XpMultiplier * GameData.OpeningXpMultiplier(level);
        int whole = Mathf.FloorToInt(scaled); xpFraction = scaled - whole;
        int before = level; xp += whole;
        // One large gain may pass several levels; each takes that level's full requirement.
        while (level < 30 && xp >= GameData.XpNeeded(level)) {
            xp -= GameData.XpNeeded(level); level++;
        }
        // At the level cap xp is cleared so the bar shows no progress.
        if (level >= 30) xp = 0;
        // A level-up rebuilds stats, restores life and resource, and announces every level gained
        // in order.
        if (level > before) { RecalculateEquipment(); hp = maxHp; resource = 100; for (int next = before + 1; next <= level; next++) game.hud.AnnounceLevel(next); game.Burst(Position, 105, V.Hex("f1c26d"), 0.8f, 5, 0); game.sound.Play("portal"); }
        game.SaveLoadout(false);
    }
    public float OverclockValue(string key) { return overclock.TryGetValue(key, out float value) ? value : 0; }
    public int SetRank(int style) { return setRanks.TryGetValue(kind + "_" + style, out int value) ? value : 0; }
    public IReadOnlyDictionary<string, int> SetRanks { get { return setRanks; } }
    /// <summary>
    /// Rebuilds overclock, perfected perks and set ranks. It runs last in RecalculateEquipment, so
    /// its bonuses add to tree passives and gear.
    /// </summary>
    private void ApplyEndgame() {
        overclock.Clear(); perfected.Clear();
        if (EndgameAccount.Eligible(this)) foreach (var stat in EndgameAccount.Stats) overclock[stat.effect] = EndgameAccount.Effect(kind, stat.effect);
        setRanks = EndgameLoot.Counts(equipped.Values, kind);
        foreach (var item in equipped.Values) if (ItemCatalog.Compatible(item, kind) && !string.IsNullOrEmpty(item.perfectedPerk)) perfected.Add(item.perfectedPerk);
        string primary = stats.primaryAttribute;
        // The primary attribute is raised after maxHp has been computed, so it affects Power but
        // not life.
        if (attributes.ContainsKey(primary)) attributes[primary] += Mathf.RoundToInt(OverclockValue("primary"));
        // Vitality overclock gives 2 life per rounded point, and the health overclock adds a share
        // of class base health; the total is rounded up.
        maxHp += 2 * Mathf.RoundToInt(OverclockValue("vitality")) + stats.health * OverclockValue("health");
        maxHp = Mathf.Ceil(maxHp);
        bonus *= 1 + OverclockValue("power");
        // Overclock crit is capped at 75%, above the 65% cap that gear and tree use.
        crit = Mathf.Min(0.75f, crit + OverclockValue("crit"));
        cooldownFactor *= 1 - OverclockValue("haste");
        armor += OverclockValue("armor");
    }
    private float EndgameCost(float cost) { return cost * (1 - OverclockValue("cost")); }
    /// <summary>
    /// Checks and arms a proc's internal cooldown in one call: it returns true and blocks the key
    /// for the given seconds, or false while the timer runs.
    /// </summary>
    private bool ProcReady(string key, float seconds) {
        if (procTimers.TryGetValue(key, out float timer) && timer > 0) return false;
        procTimers[key] = seconds; return true;
    }
    private void TickEndgame(float dt) {
        // Keys are copied because values cannot be assigned while the dictionary is being
        // enumerated.
        if (procTimers.Count > 0) foreach (string key in new List<string>(procTimers.Keys)) procTimers[key] = Mathf.Max(0, procTimers[key] - dt);
        ghostTime = Mathf.Max(0, ghostTime - dt);
        if (dead) return;
        resource = Mathf.Min(100, resource + OverclockValue("regen") * dt);
        hp = Mathf.Min(maxHp, hp + OverclockValue("life_regen") * dt);
    }
    /// <summary>
    /// Up to six visible foes within range, in enemy list order, not nearest first.
    /// </summary>
    private List<Foe> ProcTargets(Vector2 at, float range) {
        List<Foe> targets = new List<Foe>();
        foreach (Foe foe in game.Enemies()) {
            if (targets.Count >= 6) break;
            if (Vector2.Distance(foe.Position, at) <= range && game.world.ClearSight(at, foe.Position)) targets.Add(foe);
        }
        return targets;
    }
    /// <summary>
    /// Reentrancy flag: while set, EndgameContact returns damage unchanged and Pulse does nothing,
    /// so proc damage cannot set off more procs.
    /// </summary>
    private bool inProc;
    private void ProcHit(Foe foe, float amount, string element) {
        if (foe == null || foe.dead) return;
        // The previous value is restored rather than cleared, so nested proc hits keep the outer
        // guard.
        bool previous = inProc; inProc = true;
        foe.TakeDamage(amount, Position, false, element);
        inProc = previous;
    }
    /// <summary>
    /// A 220 unit overclock burst with kind-specific extras: Seltavik ignites, Codebreaker chills,
    /// Paladin heals 5 if anything was hit, Lyra gains 3 resource.
    /// </summary>
    private void Pulse(float strength) {
        if (inProc) return;
        inProc = true;
        game.Burst(Position, 190, stats.accent, 0.3f, 3, 0);
        List<Foe> hit = ProcTargets(Position, 220);
        foreach (Foe foe in hit) { foe.TakeDamage(strength, Position, false, "overclock");
            if (kind == "seltavik") foe.burning = Mathf.Max(foe.burning, 2);
            else if (kind == "codebreaker") foe.chill = Mathf.Max(foe.chill, 1.5f);
        }
        if (kind == "paladin" && hit.Count > 0) hp = Mathf.Min(maxHp, hp + 5);
        if (kind == "lyra") resource = Mathf.Min(100, resource + 3);
        inProc = false;
    }
    /// <summary>
    /// Set bonuses that change release damage; the first matching rule wins.
    /// </summary>
    private float EndgameSkillPower(int slot, float amount) {
        if (kind == "seltavik" && SetRank(1) >= 2 && slot < 0 && ghostTime > 0) return amount * 1.3f;
        if (kind == "lyra" && SetRank(0) >= 2 && InMech && (slot < 0 || slot == 0 || slot == 4)) return amount * 1.1f;
        if (kind == "angela" && SetRank(0) >= 2 && slot != 2) return amount * 1.75f;
        if (kind == "paladin" && SetRank(0) >= 5 && slot == 1 && covenant > 0) {
            // Paladin five-piece: Shield spends all covenant stacks for 12% each, so 6 stacks give
            // 1.72 times, and takes 2 seconds off slot 0's cooldown.
            float gathered = amount * (1 + covenant * 0.12f); covenant = 0; cooldowns[0] = Mathf.Max(0, cooldowns[0] - 2); return gathered;
        }
        return amount;
    }
    private int endgameCasts, endgameKills, stormCasts, stormCharge;
    /// <summary>
    /// Set bonus effects on each release, then overclock refunds and perfected perks for skills.
    /// Codebreaker calls this from Cast and BasicAttack; other kinds from ReleaseAction. Slots
    /// outside -2 to 4 are ignored.
    /// </summary>
    private void EndgameRelease(int slot, Vector2 aim) {
        if (slot < -2 || slot > 4) return;
        if (slot >= 0) endgameCasts++;
        int basic = SetRank(0), utility = SetRank(1);
        float strength = Power();
        switch (kind) {
            case "seltavik":
                if (basic >= 3 && slot == 3) resource = Mathf.Min(100, resource + 8);
                if (basic >= 4 && (slot == 0 || slot == 1 || slot == 3)) Protect(0.30f, 3);
                if (basic >= 5 && slot == 4 && ProcReady("phoenix_set", 3)) {
                    // Phoenix set: each burning foe's remaining burn is paid out at once:
                    // ceil(burning / 0.5) ticks times burnDamage, capped at 4 times power, plus
                    // 75% power. With 1.2 seconds left and burnDamage 7, that is 3 x 7 = 21 plus
                    // the flat part.
                    foreach (Foe foe in ProcTargets(Position, 600)) if (foe.burning > 0) { float burn = Mathf.Min(strength * 4, Mathf.Ceil(foe.burning / 0.5f) * foe.burnDamage); foe.burning = 0; ProcHit(foe, burn + strength * 0.75f, "fire"); }
                    game.Burst(Position, 240, stats.accent, 0.4f, 3, 0);
                }
                if (utility >= 2 && slot == 2) ghostTime = 3;
                if (utility >= 3 && slot == 2) resource = Mathf.Min(100, resource + 8);
                if (utility >= 4 && slot == 3) Protect(0.18f, 3);
                if (utility >= 5 && slot == 2 && ProcReady("ghost_trap", 3)) game.Zone(Position, 105, strength * 0.8f, 0, 5, false, "trap");
                break;
            case "angela": {
                    bool storm = slot == 0 || slot == 1 || slot == 3;
                    if (basic >= 2 && storm) resource = Mathf.Min(100, resource + 3);
                    // Storm set chains lightning on every third storm cast, or on any storm cast
                    // while ultimate charges remain, no more than once per 0.65 seconds.
                    if (basic >= 3 && storm) { stormCasts++; if ((stormCasts % 3 == 0 || stormCharge > 0) && ProcReady("storm_set", 0.65f)) { if (stormCharge > 0) stormCharge--; inProc = true; SkillField.Chain(this, Position, strength * (basic >= 5 ? 0.85f : 0.5f), basic >= 5 ? 5 : 3); inProc = false; } }
                    if (basic >= 4 && storm) Protect(0.35f, 3);
                    if (basic >= 5 && slot == 4) stormCharge = 3;
                    if (utility >= 2 && slot == 3) Protect(0.15f, 4);
                    if (utility >= 3 && slot == 2) hp = Mathf.Min(maxHp, hp + maxHp * 0.05f);
                    if (utility >= 4 && slot == 3) SkillField.Create(game, this, Position, "winter", strength * 0.35f, 160, 2);
                    if (utility >= 5 && slot == 4 && ProcReady("shelter", 3)) { foreach (Foe foe in ProcTargets(Position, 330)) { SkillField.Chill(foe, 3); if (!foe.boss) foe.frostStun = Mathf.Max(foe.frostStun, 1); ProcHit(foe, strength * 1.5f, "ice"); } Protect(0.25f, 4); }
                    break;
                }
            case "paladin":
                // Conviction: basics, at most every 0.25 seconds, give 3 resource and a covenant
                // stack.
                if (basic >= 2 && slot == -1 && ProcReady("conviction", 0.25f)) { resource = Mathf.Min(100, resource + 3); covenant = Mathf.Min(6, covenant + 1); }
                if (basic >= 3 && slot == 0 && ProcReady("oath", 1)) { inProc = true; SkillField.Chain(this, Position + facing * 90, strength * 0.45f, 3); inProc = false; }
                if (basic >= 4 && slot == 4) Protect(0.20f, 6);
                if (utility >= 2 && slot == 1) Protect(0.18f, 4);
                // Citadel: a dash releases the stored absorbed damage as holy hits around the hero
                // and clears it.
                if (utility >= 4 && slot == 2 && citadel > 0) { foreach (Foe foe in ProcTargets(Position, 220)) ProcHit(foe, citadel, "holy"); citadel = 0; }
                if (utility >= 5 && slot == 4) { Protect(0.30f, 6); hp = Mathf.Min(maxHp, hp + maxHp * 0.12f); SkillField.Create(game, this, Position, "ward", strength * 0.25f, 190, 6); }
                break;
            case "codebreaker":
                if (basic >= 2 && slot == 0) resource = Mathf.Min(100, resource + 5);
                if (basic >= 3 && slot == 1) foreach (Foe foe in ProcTargets(Position + aim * 90, 160)) foe.markTime = Mathf.Max(foe.markTime, 4);
                if (basic >= 4 && (slot == 0 || slot == 1 || slot == 3)) Protect(0.30f, 3);
                if (basic >= 5 && slot == 3) foreach (Foe foe in ProcTargets(Position + aim * 80, 170)) if (foe.markTime > 0) { foe.markTime = 0; ProcHit(foe, strength * 1.3f, "magic"); }
                if (utility >= 2 && slot == 1) Protect(0.12f, 1.5f);
                if (utility >= 4 && slot == 2) Protect(0.22f, 2);
                // Rollback: guard or snare spends all stored pulses on one hit per foe, scaled by
                // the pulse count, at most once per second.
                if (utility >= 5 && (slot == 1 || slot == 3) && rollback > 0 && ProcReady("rollback", 1)) { int pulses = rollback; rollback = 0; foreach (Foe foe in ProcTargets(Position, 240)) ProcHit(foe, strength * 0.8f * pulses, "magic"); }
                break;
            case "lyra":
                if (basic >= 3 && slot == 0 && InMech) mechTime = Mathf.Min(14, mechTime + 0.35f);
                if (basic >= 4 && slot == 4) Protect(0.18f, 3);
                // Broadcast: every third basic in mech fires one shot at each nearby foe, at most
                // every 0.6 seconds.
                if (basic >= 5 && slot < 0 && InMech && ++salvo % 3 == 0 && ProcReady("broadcast", 0.6f)) foreach (Foe foe in ProcTargets(Position, 450)) game.Shoot(Position + facing * 25, (foe.Position - Position).normalized, strength * 0.4f, false, 0, false, kind).skillTag = "mythic_broadcast";
                // Drone wave: three novas in lanes 75 units apart, 180 units ahead, with slightly
                // staggered delays.
                if (utility >= 5 && slot == 4 && ProcReady("drone_wave", 5)) for (int lane = 0; lane < 3; lane++) game.Zone(Position + facing * 180 + V.Orthogonal(facing) * (lane - 1) * 75, 90, strength * 1.2f, 1.5f + lane * 0.15f, 0.3f, false, "nova").element = "lightning";
                break;
        }
        // Basics and core attacks stop here; the rest applies to skills only.
        if (slot < 0) return;
        resource = Mathf.Min(100, resource + OverclockValue("refund"));
        // Ultimate cooldown reduction multiplies the cooldown already set when the cast began.
        if (slot == 4) cooldowns[4] *= 1 - OverclockValue("ultimate_cdr") - (perfected.Contains("overclocked_core") ? 0.12f : 0);
        // The duplicator pulse fires on every sixth skill counted since the hero was created.
        if (endgameCasts % 6 == 0 && perfected.Contains("duplicator")) Pulse(strength * 0.45f);
        if (slot == 2 && perfected.Contains("phase") && ProcReady("phase", 3)) resource = Mathf.Min(100, resource + 10);
    }
    /// <summary>
    /// Set and perfected-perk changes to an outgoing hit; skipped while inProc. Codebreaker rank 3
    /// against a marked foe deals 1.2 x 1.2 = 1.44 times.
    /// </summary>
    public float EndgameContact(Foe foe, float amount, bool critical, string element) {
        if (inProc) return amount;
        if (kind == "seltavik" && SetRank(0) >= 2) { if (element == "burn") amount *= SetRank(0) >= 4 ? 1.35f : 1.2f; else if (element == "fire" && SetRank(0) >= 4) foe.burning = Mathf.Max(foe.burning, 3); }
        if (kind == "lyra" && SetRank(1) >= 2) amount *= 1.1f;
        if (kind == "codebreaker" && SetRank(0) >= 2 && element != "burn") amount *= 1.2f;
        if (kind == "codebreaker" && SetRank(0) >= 3 && element != "burn" && foe.markTime > 0) amount *= 1.2f;
        if (perfected.Contains("chain_reaction") && critical && ProcReady("chain", 2)) Pulse(Power() * 0.4f);
        // Execution adds 15% against foes below a quarter of their life.
        if (perfected.Contains("execution") && foe.hp < foe.maxHp * 0.25f) amount *= 1.15f;
        return amount;
    }
    private void EndgameIncoming(float raw, float dealt) {
        // Paladin citadel stores 65% of what wards absorbed (raw minus lost), capped at twice
        // current Power.
        if (kind == "paladin" && SetRank(1) >= 3 && wardTime > 0 && dealt > 0) citadel = Mathf.Min(Power() * 2, citadel + Mathf.Max(0, raw - dealt) * 0.65f);
    }
    /// <summary>
    /// Codebreaker counter set: heals 6% of max life, cuts the dash cooldown by 2 seconds at rank 4
    /// and stores a rollback pulse at rank 5, no more than once per 2 seconds.
    /// </summary>
    public void EndgameCounter() {
        if (kind != "codebreaker" || SetRank(1) < 3 || !ProcReady("counter_set", 2)) return;
        hp = Mathf.Min(maxHp, hp + maxHp * 0.06f);
        if (SetRank(1) >= 4) cooldowns[2] = Mathf.Max(0, cooldowns[2] - 2);
        if (SetRank(1) >= 5) rollback = Mathf.Min(3, rollback + 1);
    }
    public void EndgameKill(Foe foe) {
        endgameKills++;
        // Cascade: every eighth kill clears the first cooling skill among slots 0 to 3.
        if (perfected.Contains("cascade") && endgameKills % 8 == 0) for (int slot = 0; slot < 4; slot++) if (cooldowns[slot] > 0) { cooldowns[slot] = 0; break; }
        if (perfected.Contains("breach") && (foe.boss || foe.elite)) { resource = Mathf.Min(100, resource + 20); Protect(0.15f, 3); }
    }
    /// <summary>
    /// Phoenix core: a lethal hit instead leaves 25% life and 2 seconds of invincibility, at most
    /// once per 120 seconds.
    /// </summary>
    private bool EndgameSurvive() {
        if (hp > 0 || !perfected.Contains("phoenix") || !ProcReady("phoenix_core", 120)) return false;
        hp = maxHp * 0.25f; invincible = 2; game.Toast("PHOENIX CORE • Lethal damage intercepted"); return true;
    }
    /// <summary>
    /// Places an item in the first free spot in the 4-row backpack; false when it is full.
    /// </summary>
    public bool AddItem(Item item) {
        // The perk is bound to this hero's kind before placement, so it is settled even if
        // placement fails.
        ItemCatalog.BindPerk(item, kind);
        Vector2Int space = ItemCatalog.FindSpace(backpack, item, BackpackRows);
        if (space.x < 0) return false;
        item.at = space; backpack.Add(item); return true;
    }
    /// <summary>
    /// Looks up an item in backpack, then stash, then equipped; null if none has that uid.
    /// </summary>
    public Item ItemById(string uid) {
        foreach (Item item in backpack) if (item.uid == uid) return item;
        foreach (Item item in stash) if (item.uid == uid) return item;
        foreach (Item item in equipped.Values) if (item.uid == uid) return item;
        return null;
    }
    /// <summary>
    /// Where an item lives: "backpack", "stash", the equipped slot key, or an empty string.
    /// </summary>
    public string Source(string uid) {
        foreach (Item item in backpack) if (item.uid == uid) return "backpack";
        foreach (Item item in stash) if (item.uid == uid) return "stash";
        foreach (var pair in equipped) if (pair.Value.uid == uid) return pair.Key;
        return "";
    }
    /// <summary>
    /// Removes an item from every container, so a move never leaves a duplicate behind.
    /// </summary>
    private void Remove(string uid) {
        backpack.RemoveAll(i => i.uid == uid); stash.RemoveAll(i => i.uid == uid);
        string found = null;
        foreach (var pair in equipped) if (pair.Value.uid == uid) found = pair.Key;
        if (found != null) equipped.Remove(found);
    }
    /// <summary>
    /// Places an item at a grid cell in backpack or stash, taking it out of wherever it was.
    /// Recalculation covers items moved out of an equipped slot.
    /// </summary>
    public bool MoveItem(string uid, string destination, Vector2Int at) {
        Item item = ItemById(uid);
        if (item == null || (destination != "backpack" && destination != "stash")) return false;
        var list = destination == "backpack" ? backpack : stash;
        if (!ItemCatalog.Fits(list, item, at, destination == "backpack" ? BackpackRows : StashRows, uid)) return false;
        Remove(uid); item.at = at; list.Add(item);
        RecalculateEquipment(); game.SaveLoadout(false);
        return true;
    }
    /// <summary>
    /// Equips an item, swapping whatever it displaces back to the item's source. Returns false with
    /// no changes if the item is incompatible, in the wrong slot or the swap has no room.
    /// </summary>
    public bool Equip(string uid, string slot = "") {
        Item item = ItemById(uid);
        if (item == null || !ItemCatalog.Compatible(item, kind)) return false;
        Item heldWeapon;
        // A focus cannot go in while a staff is equipped.
        if (item.kind == "focus" && equipped.TryGetValue("weapon", out heldWeapon) && heldWeapon.kind == "staff") {
            game.Toast("The staff needs both hands"); return false;
        }
        // With no slot given, a ring goes to the left hand if it is empty, otherwise to the right.
        if (string.IsNullOrEmpty(slot)) { slot = item.slot; if (slot == "ring") slot = !equipped.ContainsKey("ring_left") ? "ring_left" : "ring_right"; }
        if (item.slot != slot && !(item.slot == "ring" && (slot == "ring_left" || slot == "ring_right"))) return false;
        Item current;
        // Equipping an item already in that slot succeeds without doing anything.
        if (equipped.TryGetValue(slot, out current) && current.uid == uid) return true;
        string source = Source(uid);
        // The item is already equipped elsewhere, such as ring_left to ring_right: the two slots
        // trade contents, or the old slot is emptied.
        if (source != "backpack" && source != "stash") {
            if (equipped.TryGetValue(slot, out current)) equipped[source] = current; else equipped.Remove(source);
            equipped[slot] = item;
        } else {
            // Works on a copy of the source grid, so a failed placement leaves the inventory
            // untouched.
            List<Item> working = new List<Item>(source == "backpack" ? backpack : stash);
            int rows = source == "backpack" ? BackpackRows : StashRows;
            working.RemoveAll(i => i.uid == uid);
            Item displaced; equipped.TryGetValue(slot, out displaced);
            Item offhand;
            // A staff needs both hands, so any off-hand item must first fit into the source grid.
            if (item.kind == "staff" && equipped.TryGetValue("offhand", out offhand)) {
                Vector2Int place = ItemCatalog.FindSpace(working, offhand, rows);
                if (place.x < 0) { game.Toast("No room for the off-hand item"); return false; }
                offhand.at = place; working.Add(offhand);
            }
            if (displaced != null) {
                Vector2Int space = ItemCatalog.FindSpace(working, displaced, rows);
                if (space.x < 0) { game.Toast("No room to swap that item"); return false; }
                displaced.at = space; working.Add(displaced);
            }
            // The new list replaces the source only after every placement has succeeded.
            if (source == "backpack") backpack = working; else stash = working;
            if (item.kind == "staff") equipped.Remove("offhand");
            equipped[slot] = item;
        }
        RecalculateEquipment(); game.sound.Play("click"); game.SaveLoadout(false);
        return true;
    }
    /// <summary>
    /// Moves a stash item to the backpack and anything else to the stash, at the first free spot.
    /// </summary>
    public bool QuickTransfer(string uid) {
        Item item = ItemById(uid); if (item == null) return false;
        string target = Source(uid) == "stash" ? "backpack" : "stash";
        Vector2Int at = ItemCatalog.FindSpace(target == "backpack" ? backpack : stash, item, target == "backpack" ? BackpackRows : StashRows);
        return at.x >= 0 && MoveItem(uid, target, at);
    }
    /// <summary>
    /// Moves any item, equipped or not, into the first free backpack spot; fails with a message
    /// when the backpack is full.
    /// </summary>
    public bool Unequip(string uid) {
        Item item = ItemById(uid);
        if (item == null) return false;
        Vector2Int at = ItemCatalog.FindSpace(backpack, item, BackpackRows);
        if (at.x < 0) { game.Toast("Backpack is full"); return false; }
        return MoveItem(uid, "backpack", at);
    }
    public bool Discard(string uid) {
        Item item = ItemById(uid); if (item == null) return false;
        // The discarded item drops 52 units right and 30 down from the hero.
        Remove(uid); game.DropItem(Position + new Vector2(52, -30), item);
        RecalculateEquipment(); game.SaveLoadout(false);
        return true;
    }
    /// <summary>
    /// Rebuilds all derived stats from class data, level and compatible gear, in order: attributes,
    /// life, armour and crit from attributes, item bonuses and perks, tree passives, then endgame.
    /// Current life moves by the change in maxHp.
    /// </summary>
    public void RecalculateEquipment() {
        float oldMax = maxHp;
        attributes.Clear();
        // The first four attribute keys start at base plus growth for each level past 1.
        for (int i = 0; i < 4; i++) attributes[GameData.AttributeKeys[i]] = stats.baseAttributes[i] + stats.growth[i] * (level - 1);
        foreach (Item item in equipped.Values) if (ItemCatalog.Compatible(item, kind)) foreach (var pair in ItemCatalog.Attributes(item)) attributes[pair.Key] += pair.Value;
        // Each vitality point above base gives 2 life: 30 against a base of 20 adds 20.
        maxHp = stats.health + 2 * (attributes["vitality"] - BaseAttribute("vitality"));
        armor = stats.armor + 0.02f * (attributes["strength"] - BaseAttribute("strength"));
        // Each dexterity point above base adds 0.05% crit, capped at 65%.
        crit = Mathf.Min(0.65f, stats.crit + 0.0005f * (attributes["dexterity"] - BaseAttribute("dexterity")));
        bonus = 1; cooldownFactor = 1;
        perks.Clear();
        foreach (Item item in equipped.Values) {
            if (!ItemCatalog.Compatible(item, kind)) continue;
            maxHp += item.EffHealth; armor += item.EffArmor; bonus += item.EffPower; cooldownFactor -= item.EffHaste;
            Perk perk = ItemCatalog.PerkOf(item, kind);
            // With the same perk on several items, the highest value counts.
            if (perk != null) perks[perk.id] = Mathf.Max(perks.TryGetValue(perk.id, out int kept) ? kept : 0, perk.value);
        }
        if (!perks.ContainsKey("shadow_guard")) shadowGuardTime = 0;
        // Perk trigger counters restart whenever gear changes.
        perkShots = 0; perkCasts = 0;
        // Haste can cut cooldowns by at most 35%.
        cooldownFactor = Mathf.Max(0.65f, cooldownFactor);
        ApplyTreePassives();
        ApplyEndgame();
        // Gaining 20 max life also heals 20; losing max life lowers life with it, never below 0.
        hp = Mathf.Clamp(hp + maxHp - oldMax, 0, maxHp);
    }
    /// <summary>
    /// Serialises backpack, stash, equipped slots, potions, gold, level, xp and tree into plain
    /// dictionaries and lists.
    /// </summary>
    public Dictionary<string, object> Snapshot() {
        Dictionary<string, object> body = new Dictionary<string, object>();
        foreach (var pair in equipped) body[pair.Key] = pair.Value.ToData();
        List<object> inventory = new List<object>(), shared = new List<object>();
        foreach (Item item in backpack) inventory.Add(item.ToData());
        foreach (Item item in stash) shared.Add(item.ToData());
        return new Dictionary<string, object> { ["backpack"] = inventory, ["stash"] = shared, ["equipped"] = body, ["potions"] = potions, ["gold"] = gold, ["level"] = level, ["xp"] = xp, ["tree"] = tree != null ? tree.Snapshot() : null };
    }
    /// <summary>
    /// Loads a snapshot; null or empty data leaves the hero unchanged. Entries that fail to parse
    /// are skipped, and counts are clamped to valid ranges.
    /// </summary>
    public void Restore(Dictionary<string, object> data) {
        if (data == null || data.Count == 0) return;
        backpack.Clear(); stash.Clear(); equipped.Clear();
        foreach (object raw in J.Arr(data, "backpack")) { Item item = Item.FromData(raw); if (item != null) backpack.Add(item); }
        foreach (object raw in J.Arr(data, "stash")) { Item item = Item.FromData(raw); if (item != null) stash.Add(item); }
        foreach (var pair in J.Obj(data, "equipped")) { Item item = Item.FromData(pair.Value); if (item != null) equipped[pair.Key] = item; }
        potions = Mathf.Clamp(J.I(data, "potions", 5), 0, maxPotions); gold = J.I(data, "gold", 0);
        level = Mathf.Clamp(J.I(data, "level", 1), 1, 30);
        // xp is kept below the current level's requirement.
        xp = Mathf.Clamp(J.I(data, "xp", 0), 0, Mathf.Max(0, GameData.XpNeeded(level) - 1));
        if (tree != null) { tree.level = level; tree.Restore(J.Obj(data, "tree")); }
        // Keys are copied because incompatible gear is removed during the loop; gear that finds no
        // stash room stays equipped but contributes nothing.
        foreach (string slot in new List<string>(equipped.Keys)) {
            Item item = equipped[slot];
            if (ItemCatalog.Compatible(item, kind)) continue;
            Vector2Int at = ItemCatalog.FindSpace(stash, item, StashRows);
            if (at.x >= 0) { item.at = at; stash.Add(item); equipped.Remove(slot); }
        }
        RecalculateEquipment(); hp = maxHp;
    }
    public Dictionary<string, int> attributes = new Dictionary<string, int>();
    public readonly Dictionary<string, int> perks = new Dictionary<string, int>();
    public string deniedText = "";
    public int deniedSlot = -1;
    public bool IsLyra { get { return kind == "lyra"; } }
    public bool IsPaladin { get { return kind == "paladin"; } }
    /// <summary>
    /// Only Lyra and Paladin route releases through ReleaseKit.
    /// </summary>
    private bool HasKit { get { return IsLyra || IsPaladin; } }
    public bool InMech { get { return IsLyra && mechTime > 0; } }
    public bool InProtocol { get { return IsPaladin && protocolTime > 0; } }
    /// <summary>
    /// The ultimate is free to recast while its mech, protocol or ultimate state is active.
    /// </summary>
    private bool Recast(int slot) { return slot == 4 && (InMech || InProtocol || ultimate != null); }
    private float CostOf(int slot) { return Recast(slot) ? 0 : EndgameCost(stats.costs[slot]); }
    /// <summary>
    /// Incoming damage multiplier while wardTime runs; lower is stronger.
    /// </summary>
    private float wardStrength = 1;
    private readonly List<Drone> drones = new List<Drone>();
    /// <summary>
    /// Small factory for the CoreMoves table.
    /// </summary>
    private static Hero.CoreMove M(string name, float rate, float cost, float damage, float reach, string copy) { return new CoreMove { name = name, rate = rate, cost = cost, damage = damage, reach = reach, copy = copy }; }
    /// <summary>
    /// The index is clamped to 0 to 2, so any value gives a valid option.
    /// </summary>
    public static CoreMove CoreOption(string heroKind, int index) { return CoreMoves[heroKind][Mathf.Clamp(index, 0, 2)]; }
    /// <summary>
    /// Falls back to option 0 while the hero's level is below the unlock level of the chosen
    /// option.
    /// </summary>
    public int CoreSelected { get { if (tree == null || level < SkillTree.SustainedLevels[Mathf.Clamp(tree.sustained, 0, 2)]) return 0; return Mathf.Clamp(tree.sustained, 0, 2); } }
    /// <summary>
    /// Returns a fresh copy with tree rank upgrades applied, so the shared CoreMoves table is never
    /// changed.
    /// </summary>
    public CoreMove CoreConfigured(int index) {
        var source = CoreOption(kind, index);
        var move = new CoreMove { name = source.name, copy = source.copy, rate = source.rate, cost = source.cost, damage = source.damage, reach = source.reach, arrows = source.arrows, ricochets = source.ricochets, jumps = source.jumps, contacts = (kind == "seltavik" && index == 2) || (kind == "lyra" && index == 0) ? 3 : 1, projectiles = (kind == "seltavik" && index == 1) || (kind == "angela" && index == 2) ? 3 : kind == "lyra" && index == 2 ? 2 : 1 };
        int rank = tree != null ? tree.CoreRank(index) : 0;
        // Rank 1 cuts cost by 10%; rank 2 adds each option's own upgrade below.
        if (rank >= 1) move.cost *= 0.9f;
        if (rank >= 2) switch (kind + index) {
            case "seltavik0": move.ricochets = 3; break;
            case "seltavik1": move.projectiles = 5; break;
            case "seltavik2": move.contacts = 5; break;
            case "angela0": move.jumps = 4; break;
            case "angela1": move.contacts = 2; break;
            case "angela2": move.projectiles = 5; break;
            case "codebreaker0": move.reach = 145; break;
            case "codebreaker1": move.linePierce = true; break;
            case "codebreaker2": move.wardSeconds = 1; move.wardMultiplier = 0.8f; break;
            case "paladin0": move.reach = 190; break;
            case "paladin1": move.contacts = 3; break;
            case "paladin2": move.wardSeconds = 2; move.wardMultiplier = 0.85f; break;
            case "lyra0": move.contacts = 5; break;
            case "lyra1": move.damage = 0.9f; move.reach = 540; break;
            case "lyra2": move.projectiles = 3; break;
        }
        return move;
    }
    public bool CoreUnlocked { get { return level >= SkillTree.SustainedLevels[0]; } }
    /// <summary>
    /// Starts the sustained core attack as staged slot -2. Refused when locked, busy, buffered,
    /// during rapid fire or short on resource; a shortfall shows the denied message for slot -2.
    /// </summary>
    public bool CoreAttack() {
        if (!CoreUnlocked || dead || !game.CombatReady || BufferedSkill >= 0 || attackTimer > 0 || !CanStart(-1) || rapidLeft > 0) return false;
        CoreMove move = CoreConfigured(CoreSelected);
        if (resource < move.cost) {
            if (deniedTime <= 0) { deniedTime = 0.45f; deniedText = "Not enough " + Title(stats.resource); deniedSlot = -2; game.sound.Play("denied"); }
            return false;
        }
        // Duration comes from the move's rate and attack speed, with the same floor as ProfileFor.
        Profile p = ProfileFor(-1); p.duration = move.rate / AttackSpeed(); p.duration = Mathf.Max(p.duration, p.startup + p.cancel + 0.025f);
        attackTimer = p.duration; Begin(-1, p); actionSlot = -2;
        Vector2 dir = facing.normalized;
        pending = new Pending { active = true, slot = -2, direction = dir, target = aimTarget, power = Power(), critical = Random.value < crit };
        releaseWait = p.startup; BeginAttack(dir, p.duration, p.startup);
        game.CastEffect(Position, dir, kind, p.startup, this);
        return true;
    }
    /// <summary>
    /// Fires the core attack. The option is configured again and cost checked again, since resource
    /// or selection may have changed during startup.
    /// </summary>
    private void ReleaseCore(Pending action) {
        int choice = CoreSelected;
        CoreMove move = CoreConfigured(choice);
        if (resource < move.cost) return;
        resource = Mathf.Max(0, resource - move.cost);
        game.Rumble(0.12f, 0.18f, 0.035f);
        Vector2 aim = action.direction;
        // Damage is power x move damage x tree basic damage x crit, then 1.25 times in mech and
        // 1.2 times in protocol.
        float amount = action.power * move.damage * TreeDamage(-1) * (action.critical ? stats.critDamage : 1);
        if (InMech) amount *= 1.25f;
        if (InProtocol) amount *= 1.20f;
        // Rapid Fire and Storm Conduit have their own handlers; melee options sweep and the rest
        // fire volleys.
        switch (kind + choice) {
            case "seltavik0":
                // Rapid Fire only arms the burst state; TickRapidFire fires the arrows over the
                // next frames.
                rapidLeft = move.arrows; rapidClock = 0; rapidAim = aim; rapidDamage = amount; rapidCritical = action.critical; rapidRicochets = move.ricochets; rapidReach = move.reach; break;
            case "angela0": CoreChain(aim, amount, move, action.critical); break;
            case "paladin0": case "paladin2": case "codebreaker0": case "codebreaker1": case "codebreaker2": CoreSweep(choice, aim, amount, move, action.critical); break;
            default: CoreVolley(choice, aim, amount, move, action.critical); break;
        }
        game.sound.Play(kind == "seltavik" ? "shot" : "spell");
    }
    /// <summary>
    /// Fires one Rapid Fire arrow every 0.075 seconds; the first comes on the next tick after
    /// arming. Death or a dash cancels the rest.
    /// </summary>
    private void TickRapidFire(float dt) {
        if (rapidLeft <= 0) return;
        if (dead || dashTime > 0) { rapidLeft = 0; return; }
        rapidClock -= dt; if (rapidClock > 0) return;
        rapidClock = 0.075f; rapidLeft--;
        // Each arrow re-aims at the current aim point, falling back to the first direction when
        // the point is within 8 units.
        Vector2 aim = aimTarget - Position; if (aim.sqrMagnitude <= 64) aim = rapidAim; else aim = aim.normalized;
        facing = attackFacing = aim;
        var arrow = game.Shoot(game.world.Sweep(Position, Position + aim * 22f, 0), V.Rotated(aim, Random.Range(-0.035f, 0.035f)), rapidDamage, false, 0, rapidCritical, kind);
        arrow.skillTag = "sustained"; arrow.ricochets = rapidRicochets; arrow.SetReach(rapidReach); game.sound.Play("shot");
    }
    /// <summary>
    /// Chain lightning: the first target is the nearest visible foe within reach in a cone of
    /// cosine 0.86. Each jump goes to the nearest unstruck foe within 175 and deals 60% of the
    /// last: 100, then 60, then 36.
    /// </summary>
    private void CoreChain(Vector2 aim, float damage, CoreMove move, bool critical) {
        Foe first = null; float score = move.reach;
        foreach (Foe foe in game.Enemies()) { var to = foe.Position - Position; if (to.magnitude <= score && Vector2.Dot(aim, to.normalized) >= 0.86f && game.world.ClearSight(Position, foe.Position)) { first = foe; score = to.magnitude; } }
        List<Foe> struck = new List<Foe>(); Vector2 from = Position;
        for (int i = 0; i < move.jumps && first != null; i++) { struck.Add(first); first.TakeDamage(damage * Mathf.Pow(0.6f, i), Position, critical, "lightning"); SkillField.Arc(game, from, first.Position); from = first.Position; first = null; score = 175; foreach (Foe foe in game.Enemies()) { if (struck.Contains(foe) || Vector2.Distance(foe.Position, from) > score || !game.world.ClearSight(from, foe.Position)) continue; first = foe; score = Vector2.Distance(foe.Position, from); } }
        // With no target, a lightning arc still shows 180 units ahead.
        if (struck.Count == 0) SkillField.Arc(game, Position, Position + aim * 180);
    }
    /// <summary>
    /// Melee sweep with a per-variant cone: Paladin half circle or full circle, Codebreaker narrow
    /// thrust (0.88), wide swing (-0.25) or standard (0.3).
    /// </summary>
    private void CoreSweep(int variant, Vector2 aim, float damage, CoreMove move, bool critical) {
        Color color = kind == "codebreaker" ? V.Hex("7dff9a") : V.Hex("f1c26d");
        float cone = kind == "paladin" ? (variant == 2 ? -1 : 0) : variant == 1 ? 0.88f : variant == 2 ? -0.25f : 0.3f;
        int hit = 0;
        // Breach Thrust stops after its first target unless upgraded to pierce; Guard Break knocks
        // back non-bosses.
        foreach (Foe foe in game.Enemies()) { Vector2 to = foe.Position - Position; if (to.magnitude > move.reach + foe.HitRadius || Vector2.Dot(aim, to.normalized) < cone || !game.world.ClearSight(Position, foe.Position)) continue; foe.TakeDamage(damage, Position, critical, kind == "paladin" ? "holy" : "physical"); hit++; if (kind == "codebreaker" && variant == 2 && !foe.boss) foe.knock = to.normalized * 255; game.Burst(foe.Position + new Vector2(0, 45), 45, color, 0.2f, 3, V.Angle(aim)); if (kind == "codebreaker" && variant == 1 && !move.linePierce) break; }
        // A connecting Paladin sweep gives 3 resource, and Halo Sweep wards for 0.55 seconds at
        // 0.85 unless upgraded.
        if (hit > 0) { if (kind == "paladin") { resource = Mathf.Min(100, resource + 3); if (variant == 2) { wardStrength = Mathf.Min(wardTime > 0 ? wardStrength : 1, move.wardSeconds > 0 ? move.wardMultiplier : 0.85f); wardTime = Mathf.Max(wardTime, move.wardSeconds > 0 ? move.wardSeconds : 0.55f); } }
            if (move.wardSeconds > 0 && kind == "codebreaker") { wardTime = Mathf.Max(wardTime, move.wardSeconds); wardStrength = move.wardMultiplier; } }
        game.Burst(Position + aim * 40 + new Vector2(0, 45), move.reach, color, 0.22f, 4, V.Angle(aim));
    }
    /// <summary>
    /// Fires an even spread centred on aim; three projectiles at 0.19 radians go out at -0.19, 0
    /// and 0.19.
    /// </summary>
    private void CoreVolley(int variant, Vector2 aim, float damage, CoreMove move, bool critical) {
        for (int i = 0; i < move.projectiles; i++) {
            Vector2 direction = V.Rotated(aim, (i - (move.projectiles - 1) * 0.5f) * (kind == "lyra" ? 0.07f : 0.19f));
            // Style 1 marks piercing shots, which get maxContacts; Burst Driver uses style 2.
            int style = kind == "seltavik" && variant == 2 || kind == "lyra" && variant == 0 || move.contacts > 1 ? 1 : kind == "lyra" && variant == 1 ? 2 : 0;
            if (kind == "paladin" && variant == 1) style = move.contacts > 1 ? 1 : 0;
            var shot = game.Shoot(game.world.Sweep(Position, Position + direction * 22, 0), direction, damage, false, style, critical, kind);
            shot.skillTag = kind == "angela" && variant == 1 ? "frost" : "sustained"; shot.maxContacts = style == 1 ? move.contacts : 1; shot.SetReach(move.reach);
        }
    }
    /// <summary>
    /// Core attack definition: rate is seconds per use, damage a power multiplier, and the int
    /// fields set burst size, ricochets, chain jumps, pierce contacts and spread count.
    /// </summary>
    public class CoreMove { public string name, copy; public float rate, cost, damage, reach, wardSeconds; public int arrows = 7, ricochets = 2, jumps = 3, contacts = 3, projectiles = 1; public float wardMultiplier = 1; public bool linePierce; }
    private static readonly Dictionary<string, CoreMove[]> CoreMoves = new Dictionary<string, CoreMove[]> {
        ["seltavik"] = new[] { M("Rapid Fire", 0.65f, 25, 0.30f, 570, "One press rapidly fires 7 arrows, each dealing 30% attack damage and ricocheting to up to 2 nearby enemies."), M("Ember Fan", 0.40f, 7, 0.28f, 390, "Three diverging fire arrows clear nearby packs. Shorter reach and weaker focused damage than Rapid Fire."), M("Cinder Lance", 0.48f, 8, 0.85f, 650, "A slower piercing fire arrow hits up to three lined-up foes. Strong reach; narrow coverage.") },
        ["angela"] = new[] { M("Storm Conduit", 0.38f, 11, 0.62f, 430, "Chain lightning through three nearby enemies. Jumps lose 40% damage; costly against lone targets."), M("Frost Stream", 0.30f, 6.5f, 0.55f, 510, "Fast ice lances chill a single target. Control dangerous pursuers; less pack damage than chain lightning."), M("Astral Splinters", 0.42f, 10, 0.27f, 340, "Three arcane shards spread at close range. Strong close pressure, but requires dangerous positioning.") },
        ["codebreaker"] = new[] { M("Circuit Reaver", 0.32f, 7, 0.78f, 115, "Perform a quick forward baton sweep. Spend Sync built by basic combos and counters; very short reach."), M("Breach Thrust", 0.42f, 9, 1.20f, 180, "A narrow, long baton thrust rewards precise aim against one enemy. Misses foes on your flanks."), M("Guard Break", 0.40f, 8, 0.55f, 135, "A sweeping baton strike pushes ordinary enemies back. Less damage; successful contact grants brief protection.") },
        ["paladin"] = new[] { M("Radiant Reaping", 0.48f, 9, 1.05f, 155, "Deliver a broad golden hammer cleave. Excels against clustered foes; spends Conviction and commits you in melee."), M("Sunbolts", 0.42f, 8, 0.62f, 440, "Launch a golden hammer bolt at range. Safer reach, but less damage than melee cleaves."), M("Halo Sweep", 0.50f, 12, 0.74f, 145, "A full-circle hammer sweep hits surrounding foes and grants a brief 15% ward. Expensive defensive pressure.") },
        ["lyra"] = new[] { M("Pulse Lance", 0.24f, 5.5f, 0.48f, 540, "Fire a piercing plasma lance through up to three targets. Line up enemies; drains Battery."), M("Burst Driver", 0.44f, 9, 0.75f, 460, "Explosive plasma rounds splash clustered enemies. Slower fire and no piercing."), M("Twin Pulse", 0.20f, 7.5f, 0.30f, 370, "Twin rapid plasma shots concentrate damage. High battery drain and shorter range than Pulse Lance.") }
    };
    /// <summary>
    /// Names and descriptions of each core option's rank 2 upgrade, in the same order as CoreMoves.
    /// </summary>
    public static readonly Dictionary<string, (string, string)[]> CoreUpgrades = new Dictionary<string, (string, string)[]> { ["seltavik"] = new[] { ("Chainfire", "Each of the seven arrows can ricochet a third time."), ("Fivefold Fan", "Ember Fan fires five arrows instead of three."), ("Throughline", "Cinder Lance pierces up to five enemies.") }, ["angela"] = new[] { ("Living Circuit", "Storm Conduit chains to a fourth target."), ("Glacial Thread", "Frost Stream pierces and chills two lined-up enemies."), ("Constellation", "Astral Splinters releases five shards instead of three.") }, ["codebreaker"] = new[] { ("Extended Bus", "Circuit Reaver gains 30 reach for safer cleaves."), ("Breach Cascade", "Breach Thrust hits every enemy along its narrow attack line."), ("Counterbuffer", "Connecting Guard Break grants a 20% protective ward for one second.") }, ["paladin"] = new[] { ("Solar Arc", "Radiant Reaping gains 35 reach."), ("Judgment Line", "Sunbolts pierce up to three enemies."), ("Sheltering Halo", "A connected Halo Sweep extends its 15% ward to two seconds.") }, ["lyra"] = new[] { ("Rail Capacitor", "Pulse Lance pierces up to five enemies."), ("Overpressure", "Burst Driver gains 20% impact damage and 80 reach."), ("Tri-Pulse", "Twin Pulse adds a third concentrated plasma shot.") } };
    /// <summary>
    /// Slot of the current action, read by AttackState; -2 means the core attack.
    /// </summary>
    private int actionSlot = -1;
    /// <summary>
    /// Reused buffer for Cleave so the foe scan does not allocate a new list each time.
    /// </summary>
    private readonly List<Foe> cleaveHits = new List<Foe>();
    /// <summary>
    /// Builds the ward and protocol visuals. The ward ring exists for every kind because TickKit
    /// always toggles it; only Lyra and Paladin get a ward sprite.
    /// </summary>
    private void SetupKit() {
        int order = -30970;
        wardRing = Art.Renderer(transform, "WardRing", Art.Tile(IsPaladin ? 4 : 5), Art.AdditiveMat, order);
        Art.Fit(wardRing, new Vector2(150, 72)); wardRing.enabled = false;
        Sprite sheet = IsPaladin ? Art.Cell("characters/paladin/gear_gold_v2", 10, 4, 3) : IsLyra ? Art.Cell("characters/lyra/tech_icons", 4, 4, 2) : null;
        wardVisual = Art.Renderer(transform, "Ward", sheet, Art.AdditiveMat);
        wardVisual.transform.localPosition = new Vector3(0, 62); if (sheet != null) Art.Fit(wardVisual, new Vector2(150, 150)); wardVisual.enabled = false;
        if (IsPaladin) {
            protocolGlow = Art.Renderer(transform, "Protocol", Art.Glow, Art.AdditiveMat);
            protocolGlow.transform.localPosition = new Vector3(0, 70);
            Art.Fit(protocolGlow, new Vector2(170, 210)); protocolGlow.enabled = false;
            protocolLight = Lights.Attach(transform, new Color(1f, 0.78f, 0.4f), 300, 0, new Vector2(0, 60));
        }
    }
    /// <summary>
    /// Ticks kit timers, ends mech or protocol when they run out or the hero dies, ticks drones and
    /// animates ward and protocol visuals.
    /// </summary>
    private void TickKit(float dt) {
        wardTime = Mathf.Max(0, wardTime - dt); kineticTime = Mathf.Max(0, kineticTime - dt); guardClock = Mathf.Max(0, guardClock - dt);
        // The Paladin combo resets after 1.2 seconds without a swing.
        comboClock -= dt; if (comboClock <= 0) combo = 0;
        if (mechTime > 0) { mechTime -= dt; if (mechTime <= 0 || dead) EndMech(); }
        if (protocolTime > 0) { protocolTime -= dt; if (protocolTime <= 0 || dead) EndProtocol(); }
        for (int i = drones.Count - 1; i >= 0; i--) if (drones[i] == null) drones.RemoveAt(i); else drones[i].Tick(dt);
        bool shield = wardTime > 0 && !dead;
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 5);
        wardRing.enabled = shield; wardVisual.enabled = shield && wardVisual.sprite != null;
        if (shield) {
            // Ward visuals fade over the last half second.
            float fade = Mathf.Clamp01(wardTime * 2);
            var color = IsPaladin ? new Color(1f, 0.82f, 0.45f) : kind == "angela" ? new Color(0.55f, 0.85f, 1) : new Color(0.75f, 0.55f, 1);
            wardRing.color = V.A(color, (0.45f + 0.20f * pulse) * fade);
            wardRing.sortingOrder = -30970;
            wardVisual.color = V.A(Color.white, (0.22f + 0.1f * pulse) * fade);
            wardVisual.sortingOrder = Depth.Of(Position.y) + 2;
        }
        if (protocolGlow != null) {
            protocolGlow.enabled = InProtocol;
            if (InProtocol) { protocolGlow.color = new Color(1f, 0.75f, 0.35f, 0.2f + 0.1f * pulse); protocolGlow.sortingOrder = Depth.Of(Position.y) - 1; }
            Lights.Set(protocolLight, new Color(1f, 0.78f, 0.4f), 300, InProtocol ? 0.45f + 0.15f * pulse : 0);
        }
    }
    /// <summary>
    /// Leaving mech restores normal sprites and starts the full ultimate cooldown.
    /// </summary>
    private void EndMech() { mechTime = 0; SwapSprites(SpriteLibrary.Get("lyra"), SpriteLibrary.Get("lyra").scale); cooldowns[4] = stats.cooldowns[4] * cooldownFactor; game.Burst(Position + new Vector2(0, 50), 90, V.Hex("c186ff"), 0.45f, 5, 0); game.Afterimage(this); }
    /// <summary>
    /// Leaving protocol restores normal sprite scale and starts the full ultimate cooldown.
    /// </summary>
    private void EndProtocol() { protocolTime = 0; SwapSprites(sprites, SpriteLibrary.Get("paladin").scale); cooldowns[4] = stats.cooldowns[4] * cooldownFactor; }
    /// <summary>
    /// Codebreaker shows parry while guarding if the sheet has it; outside mech, Lyra picks cast,
    /// deploy or dash poses by slot.
    /// </summary>
    protected override string AttackState {
        get { return IsCodebreaker ? (guardTime > 0 && sprites.Has("parry_S") ? "parry" : "attack") : IsLyra && !InMech ? (actionSlot == 0 || actionSlot == 3 ? "cast" : actionSlot == 1 ? "deploy" : actionSlot == 2 ? "dash" : "attack") : "attack"; }
    }
    /// <summary>
    /// Class timing changes to basic and first-skill profiles, applied before attack speed scaling.
    /// </summary>
    private Profile KitProfile(int slot, Profile p) {
        if (IsPaladin) {
            if (slot == -1) { p.startup = 0.12f; p.moveStart = 0.65f; }
            else if (slot == 0) { p.startup = 0.14f; p.moveStart = 0.55f; }
        } else if (IsLyra && slot == -1) { p.startup = 0.065f; p.moveStart = 0.9f; }
        return p;
    }
    private void ReleaseKit(int slot, Vector2 aim, Vector2 target, float strength, bool critical, bool recast, Vector2 muzzle) {
        if (IsLyra) ReleaseLyra(slot, aim, target, strength, critical, recast, muzzle);
        else ReleasePaladin(slot, aim, target, strength, critical, recast);
    }
    /// <summary>
    /// Lyra releases. mech_link adds 10% per level in mech, tree damage is applied, and skills
    /// other than the ultimate refund ranks from branch 1 row 4.
    /// </summary>
    private void ReleaseLyra(int slot, Vector2 aim, Vector2 target, float strength, bool critical, bool recast, Vector2 muzzle) {
        bool mech = InMech; float power = mech ? 1 + 0.1f * Perk("mech_link") : 1; Color neon = V.Hex("bb79ff");
        strength *= TreeDamage(slot);
        int branch = tree != null && slot >= 0 ? tree.EquippedBranch(slot) : -1;
        if (slot >= 0 && slot != 4 && tree != null) resource = Mathf.Min(100, resource + tree.Rank(1, 4));
        switch (slot) {
            case -1:
                float shot = strength * (critical ? stats.critDamage : 1) * power;
                if (mech) {
                    Vector2 side = new Vector2(-aim.y, aim.x) * 14;
                    // In mech the basic becomes two parallel shots, 14 units either side, each at
                    // 80%.
                    foreach (int lane in new[] { -1, 1 }) game.Shoot(game.world.Sweep(Position, muzzle + side * lane, 0), aim, shot * 0.80f, false, tree != null && tree.EquippedBranch(4) == 0 ? 1 : 0, critical, kind).skillTag = "primary";
                } else game.Shoot(muzzle, aim, shot, false, 0, critical, kind).skillTag = "primary";
                // Keystone 0 adds a piercing shot every third basic.
                if (tree != null && tree.keystone == 0 && ++tripleTap % 3 == 0) game.Shoot(muzzle, aim, strength * 0.65f, false, 1, false, kind);
                int repeater = Perk("pulse_repeater");
                // Pulse Repeater adds two angled shots every third basic.
                if (repeater > 0 && ++primaryCount >= 3) {
                    primaryCount = 0;
                    foreach (int side in new[] { -1, 1 }) game.Shoot(muzzle, V.Rotated(aim, side * 0.14f), strength * (repeater == 2 ? 0.6f : 0.35f), false, 0, false, kind);
                }
                game.sound.Play("spell"); break;
            case 0:
                // Branch 2 fires 2 shots, branch 0 fires 5, others 3, spread 0.1 radians apart.
                int shots = branch == 2 ? 2 : branch == 0 ? 5 : 3;
                for (int i = 0; i < shots; i++) game.Shoot(muzzle, V.Rotated(aim, (i - (shots - 1) * 0.5f) * 0.10f), strength * (mech ? 1.2f : 1.05f) * power, false, 1, false, kind);
                if (branch == 1) LaunchDrone(target, strength * 0.8f, 1.2f, 1);
                if (branch == 2) { wardTime = Mathf.Max(wardTime, 2); wardStrength = 0.7f; }
                game.Burst(Position + new Vector2(0, 61) + aim * 30, 40, neon, 0.3f, 3, 0); break;
            case 1:
                // Mech deploys 4 drones and branch 1 deploys 3 weaker double-blast drones;
                // otherwise 2.
                int count = mech ? 4 : branch == 1 ? 3 : 2;
                float droneDamage = strength * (branch == 1 ? 1.9f : 3.4f) * (mech ? 1.3f : 1) * (1f + 0.25f * Perk("drone_network"));
                for (int i = 0; i < count; i++) {
                    Vector2 offset = count == 1 ? Vector2.zero : V.Rotated(aim, (i - (count - 1) * 0.5f) * 0.7f) * 40;
                    LaunchDrone(target + offset * 1.5f, droneDamage, 2f + i * 0.16f, branch == 1 ? 2 : 1, offset);
                }
                if (branch == 2) { wardTime = Mathf.Max(wardTime, 3); wardStrength = 0.7f; }
                if (branch == 0) LyraPulse(target, 95, strength * 0.65f);
                game.sound.Play("click"); break;
            case 2:
                invincible = 0.5f; dashVector = aim; dashTime = mech ? 0.27f : 0.23f; game.Burst(Position, 55, neon, 0.35f, 5, 0);
                int guard = Perk("kinetic_guard"); if (guard > 0) kineticTime = guard == 2 ? 5 : 4;
                if (tree != null && tree.keystone == 2) { wardTime = Mathf.Max(wardTime, 3); wardStrength = 0.75f; resource = Mathf.Min(100, resource + 12); }
                break;
            case 3:
                // Slot 3 sets the ward outright, so it may shorten a longer ward already running.
                wardTime = branch == 2 && tree.Mastery(2) ? 7 : 4; wardStrength = branch == 2 ? 0.45f : 0.65f;
                game.Zone(Position, 165, strength * (branch == 0 ? 1.8f : 1.4f), 0, 0.2f, false, "nova", "magic");
                game.Burst(Position, 165, new Color(0.7f, 0.5f, 1), 0.55f, 5, 0);
                if (branch == 1) LaunchDrone(Position + aim * 130, strength * 1.5f, 1.5f, 1); break;
            case 4:
                // A mech recast fires nine lanes 0.12 radians apart plus a nova, and mech keeps
                // running.
                if (recast && mech) {
                    for (int lane = -4; lane <= 4; lane++) game.Shoot(muzzle, V.Rotated(aim, lane * 0.12f), strength * 1.2f * power, false, 0, false, kind);
                    game.Zone(Position, 190, strength * 2, 0, 0.2f, false, "nova", "magic");
                    game.Burst(Position, 190, neon, 0.6f, 5, 0); game.ImpactShake(0.3f); break;
                }
                // Mech lasts 10 seconds, plus 2 per mech_link level, 4 for branch 1 and 3 for
                // mastery 1. The 1 second cooldown lets the recast come soon; EndMech sets the
                // full cooldown later.
                mechTime = 10 + 2 * Perk("mech_link") + (branch == 1 ? 4 : 0) + (tree != null && tree.Mastery(1) ? 3 : 0); invincible = 0.65f; cooldowns[4] = 1f;
                SpriteSet mechSprites = SpriteLibrary.Get("lyra_mech"); SwapSprites(mechSprites, mechSprites.scale);
                game.Zone(Position, 180, strength * 1.5f, 0, 0.2f, false, "nova", "magic");
                game.Burst(Position, 180, neon, 0.7f, 5, 0);
                game.Burst(Position + new Vector2(0, 60), 110, V.Hex("91f4ff"), 0.5f, 3, 0);
                game.ImpactShake(0.35f);
                game.Toast("MECH CALL • Recast for Overdrive Barrage");
                break;
        }
    }
    /// <summary>
    /// No more than six drones: the oldest explodes early to make room.
    /// </summary>
    private void LaunchDrone(Vector2 target, float damage, float fuse, int repeats, Vector2 offset = default) {
        while (drones.Count >= 6) { if (drones[0] != null) drones[0].Explode(); drones.RemoveAt(0); }
        if (tree != null && tree.keystone == 1) damage *= 1.3f;
        // The drone flies from the hero to the nearest walkable point to the target.
        Drone drone = Drone.Create(game, this, Position + offset, game.world.NearestWalkable(target), damage);
        drone.fuse = fuse; drone.repeats = repeats; drone.blastRadius = 145 + (tree != null && tree.Mastery(1) ? 30 : 0); drones.Add(drone);
    }
    private void LyraPulse(Vector2 at, float radius, float damage) { game.Zone(at, radius, damage, 0, 0.2f, false, "nova", "magic"); game.Burst(at + new Vector2(0, 25), radius, V.Hex("d075ff"), 0.55f, 5, 0); }
    /// <summary>
    /// Paladin releases, with tree damage applied.
    /// </summary>
    private void ReleasePaladin(int slot, Vector2 aim, Vector2 target, float strength, bool critical, bool recast) {
        Color gold = V.Hex("f1c26d"); strength *= TreeDamage(slot);
        int branch = tree != null && slot >= 0 ? tree.EquippedBranch(slot) : -1;
        switch (slot) {
            case -1:
                // Combo goes 1, 2, 0; the swing that wraps to 0, every third, is heavy.
                comboClock = 1.2f; combo = (combo + 1) % 3; bool heavy = combo == 0;
                float radius = InProtocol ? 140 : 112;
                float damage = strength * (critical ? stats.critDamage : 1) * (heavy ? 1.35f : 1);
                // Heavy swings hit a full circle (cone 0) with stronger knockback; light swings
                // use a cone of cosine 0.25.
                List<Foe> hit = Cleave(aim, radius, heavy ? 0 : 0.25f, damage, critical, heavy ? 90 : 35);
                if (hit.Count > 0) {
                    resource = Mathf.Min(100, resource + (heavy ? 12 : 5));
                    foreach (Foe foe in hit) OnPrimaryHit(foe);
                    if (tree != null && tree.Mastery(1)) hp = Mathf.Min(maxHp, hp + 3);
                    int oath = Perk("thunder_oath");
                    // Thunder Oath adds holy novas on up to three of the foes struck by a heavy
                    // swing.
                    if (heavy && oath > 0) for (int i = 0; i < hit.Count && i < 3; i++) game.Zone(hit[i].Position, 90, Power() * (oath == 2 ? 0.6f : 0.3f), 0.15f, 0.2f, false, "nova", "holy");
                }
                SwingEffect(aim, radius, heavy); game.sound.Play(hit.Count > 0 ? "impact" : "shot");
                if (heavy && hit.Count > 0) game.ImpactShake(0.12f);
                if (heavy && hit.Count > 0) game.Rumble(0.25f, 0.4f, 0.08f, 1);
                break;
            case 0:
                List<Foe> crash = Cleave(aim, 170, 0, strength * 2.8f, false, 160); SwingEffect(aim, 170, true);
                if (branch == 0) SkillField.Chain(this, Position + aim * 95, strength * 0.55f, tree.Mastery(0) ? 4 : 3);
                else if (branch == 1) { wardTime = Mathf.Max(wardTime, 2); wardStrength = 0.7f; }
                else if (branch == 2) game.Shoot(game.world.Sweep(Position, Position + aim * 22f, 0), aim, strength * 1.2f, false, 1, false, kind);
                game.Burst(Position + aim * 60, 120, gold, 0.5f, 11, V.Angle(aim));
                if (crash.Count > 0) game.ImpactShake(0.2f);
                break;
            case 1:
                // Shield ward: 4 seconds plus branch, aegis_oath and mastery bonuses, at 0.45
                // strength on branch 1 or 0.6 otherwise.
                wardTime = 4 + (branch == 1 ? 1 : 0) + Perk("aegis_oath") + (tree != null && tree.Mastery(1) ? 2 : 0); wardStrength = branch == 1 ? 0.45f : 0.6f;
                if (branch == 0) game.Zone(Position, 165, strength * 1.5f, 0, 0.2f, false, "nova", "holy");
                else if (branch == 2) SkillField.Create(game, this, Position, "storm", strength * 0.45f, 160);
                game.Burst(Position, 130, gold, 0.55f, 4, 0); game.Burst(Position + new Vector2(0, 60), 80, new Color(1, .9f, .6f), .45f, 3, 0);
                break;
            case 2:
                invincible = 0.35f; dashVector = aim; dashTime = 0.23f; game.Burst(Position, 60, gold, 0.35f, 4, 0);
                if (tree != null && tree.keystone == 1) { wardTime = Mathf.Max(wardTime, 2); wardStrength = 0.7f; }
                if (tree != null && tree.keystone == 2) resource = Mathf.Min(100, resource + 10);
                break;
            case 3:
                Vector2 muzzle = game.world.Sweep(Position, Position + aim * 22f, 0); int lances = branch == 0 ? 3 : 1;
                for (int i = 0; i < lances; i++) game.Shoot(muzzle, V.Rotated(aim, lances > 1 ? (i - 1) * 0.12f : 0), strength * (branch == 0 ? 1.25f : 2.8f), false, 1, false, kind);
                if (branch == 1) { wardTime = Mathf.Max(wardTime, 2); wardStrength = 0.7f; }
                if (branch == 2) SkillField.Create(game, this, target, "storm", strength * 0.5f, 160);
                break;
            case 4:
                // The protocol recast is a large holy blast that ends protocol at once.
                if (recast && InProtocol) { float blastRadius = tree != null && tree.Mastery(2) ? 270 : 230; game.Zone(Position, blastRadius, strength * 5 * (tree != null && tree.EquippedBranch(4) == 0 ? 1.2f : 1), 0, 0.2f, false, "nova", "holy"); game.Burst(Position, 230, gold, 0.7f, 2, 0); game.Burst(Position, 200, new Color(1,.95f,.75f), 0.6f, 4, 0); game.ImpactShake(0.45f); game.Rumble(0.6f, 0.9f, 0.25f, 2); EndProtocol(); break; }
                // Protocol lasts 8 seconds plus protocol_core levels plus 2 for branch 1, with an
                // 8 second ward.
                protocolTime = 8 + Perk("protocol_core") + (branch == 1 ? 2 : 0);
                wardTime = Mathf.Max(wardTime, 8); wardStrength = 0.65f;
                cooldowns[4] = 0.8f;
                SwapSprites(sprites, SpriteLibrary.Get("paladin").scale * 1.2f);
                game.Zone(Position, 230, strength * 2.5f, 0, 0.2f, false, "nova", "holy");
                game.Burst(Position, 230, gold, 0.7f, 4, 0);
                game.ImpactShake(0.35f);
                game.Toast("DARIUS PROTOCOL • Recast for Judgment");
                break;
        }
    }
    /// <summary>
    /// Hits visible foes in a radius and optional cone, nearest first, with Opening and knockback
    /// three times knockForce. A cone of 0 or less disables the angle test.
    /// </summary>
    private List<Foe> Cleave(Vector2 aim, float radius, float cone, float damage, bool critical, float knockForce) {
        cleaveHits.Clear();
        foreach (Foe foe in game.Enemies()) {
            Vector2 to = foe.Position - Position; float d = to.magnitude;
            if (d > radius + foe.HitRadius) continue;
            if (cone > 0 && d > 1 && Vector2.Dot(aim, to / d) < cone) continue;
            if (!game.world.ClearSight(Position, foe.Position)) continue;
            cleaveHits.Add(foe);
        }
        cleaveHits.Sort((a, b) => (a.Position - Position).sqrMagnitude.CompareTo((b.Position - Position).sqrMagnitude));
        // Damage is dealt from a copy of the buffer, so reentrant Cleave calls cannot disturb the
        // loop.
        List<Foe> result = new List<Foe>(cleaveHits);
        foreach (Foe foe in result) {
            if (foe.dead) continue;
            foe.TakeDamage(Opening(foe, damage), Position, critical, "holy");
            if (!foe.boss && !foe.dead) foe.knock = (foe.Position - Position).normalized * knockForce * 3;
            game.Burst(foe.Position + new Vector2(0, 61), 42, V.Hex("f1c26d"), 0.3f, 2, 0);
        }
        return result;
    }
    private void SwingEffect(Vector2 aim, float radius, bool wide) {
        Color gold = V.Hex("f1c26d");
        if (wide) game.Burst(Position, radius, gold, 0.35f, 4, 0);
        else game.Burst(Position + aim * radius * 0.55f, radius * 0.55f, gold, 0.28f, 4, V.Angle(aim));
        game.Burst(Position + aim * radius * 0.45f + new Vector2(0, 50), 34, new Color(1, .9f, .65f), 0.22f, 3, 0);
    }
    /// <summary>
    /// Combined incoming multiplier: ward, mech armour, kinetic guard and the Paladin frontal block
    /// (0.88 for sources within about 70 degrees of facing). A 0.6 ward in mech gives 0.39.
    /// </summary>
    private float KitIncoming() {
        float modifier = 1;
        if (wardTime > 0) modifier *= wardStrength;
        if (InMech) modifier *= tree != null && tree.EquippedBranch(4) == 2 ? 0.45f : 0.65f;
        if (kineticTime > 0) modifier *= Perk("kinetic_guard") == 2 ? 0.65f : 0.75f;
        if (IsPaladin) { Vector2 to = lastOrigin - Position; if (to.sqrMagnitude > 1 && Vector2.Dot(facing.normalized, to.normalized) > 0.35f) modifier *= 0.88f; }
        return modifier;
    }
    /// <summary>
    /// A Paladin hit while guardClock is down gives 8 resource and restarts the 0.8 second clock.
    /// </summary>
    private void KitHurt() {
        if (!IsPaladin || guardClock > 0) return; guardClock = 0.8f; resource = Mathf.Min(100, resource + 8);
    }
    /// <summary>
    /// Angela casts from the measured staff tip; other kinds use the base origin.
    /// </summary>
    public override Vector2 CastOrigin { get { return kind == "angela" && staffGlow != null ? staffTip : base.CastOrigin; } }
    private static Dictionary<string, Vector2> measuredTips; private SpriteRenderer staffGlow, staffBackView; private MaterialPropertyBlock stormBlock; private Vector2 staffTip;
    /// <summary>
    /// Looks up a measured staff tip for a sprite frame, loading the table once. The key uses the
    /// frame's top-left pixel, and the stored y is flipped to bottom-up.
    /// </summary>
    private static Vector2? MeasuredTip(Sprite sprite) {
        if (measuredTips == null) { measuredTips = new Dictionary<string, Vector2>(); foreach (var pair in Json.Load("characters/angela_staff")) measuredTips[pair.Key] = J.V2(pair.Value); }
        if (sprite == null) return null;
        Texture2D t = sprite.texture; string atlas = t.name == "atlas" ? "atlas_angela" : t.name;
        int y = Mathf.RoundToInt(t.height - sprite.rect.y - sprite.rect.height);
        Vector2 p; return measuredTips.TryGetValue(atlas + ":" + Mathf.RoundToInt(sprite.rect.x) + ":" + y, out p) ? new Vector2(p.x, 1 - p.y) : (Vector2?)null;
    }
    private void SetupStaff() {
        if (kind != "angela") return;
        // A measured tip table selects the plain character material; otherwise the lightning
        // variant.
        Material angelaMaterial = MeasuredTip(body.sprite).HasValue || Json.Load("characters/angela_staff").Count > 0 ? Art.CharacterMat : Art.LightningCharacterMat;
        body.sharedMaterial = angelaMaterial; blend.sharedMaterial = angelaMaterial;
        stormBlock = new MaterialPropertyBlock();
        staffBackView = Art.Renderer(body.transform, "LightningStaffBackView", CombatArt.LightningStaff, Art.CharacterMat, 0);
        staffBackView.enabled = false;
        staffGlow = Art.Renderer(body.transform, "StaffCore", Art.Tile(6), Art.AdditiveMat);
        Art.Fit(staffGlow, new Vector2(30, 30));
        PresentEquipment();
    }
    /// <summary>
    /// Places the staff glow and back-view staff on the current frame, scales the glow with attack
    /// windup and recovery, and updates the storm mask.
    /// </summary>
    protected override void PresentEquipment() {
        if (staffGlow == null || body.sprite == null) return;
        Sprite current = FullFrame; staffGlow.enabled = !dead && body.color.a > 0.01f;
        bool active = attackAnim > 0 && !dead;
        // A measured tip wins; otherwise a fixed socket per facing direction and sheet.
        Vector2 socket = MeasuredTip(current) ?? StaffSocket(visualDirection, current.texture.name == "angela_attack");
        Bounds b = current.bounds;
        // Socket fractions map into the frame's local bounds.
        Vector2 local = new Vector2(Mathf.Lerp(b.min.x, b.max.x, socket.x), Mathf.Lerp(b.min.y, b.max.y, socket.y));
        // The back view only shows on attack frames for directions 5 and 7.
        bool back = current.texture.name == "angela_attack" && (visualDirection == 5 || visualDirection == 7);
        staffBackView.enabled = back && !dead;
        if (staffBackView.enabled) {
            Vector2 side = V.FromAngle(-visualDirection * 3.14159f / 4);
            staffBackView.transform.localPosition = local - side * 52;
            staffBackView.transform.localScale = Vector3.one * 0.8f;
            staffBackView.transform.localRotation = Quaternion.Euler(0, 0, V.Angle(side) * Mathf.Rad2Deg - 90);
            staffBackView.sortingOrder = body.sortingOrder + 1;
            staffBackView.color = body.color;
        }
        staffGlow.transform.localPosition = local;
        staffGlow.transform.localRotation = Quaternion.Euler(0, 0, Time.time * 35);
        staffGlow.sortingOrder = body.sortingOrder + 2;
        // windup rises from 0 to 1 over the release fraction; recovery then falls back over the
        // rest of the animation.
        float windup = active ? Mathf.Clamp01((1 - attackAnim / attackLength) / releaseFraction) : 0;
        float recovery = active && windup >= 1 ? Mathf.Clamp01(attackAnim / Mathf.Max(0.01f, attackLength * (1 - releaseFraction))) : 0;
        staffGlow.color = V.A(V.Hex("9ff2ff"), 0.4f + windup * 0.6f);
        Art.Fit(staffGlow, new Vector2(30, 30) * (1 + windup * 1.6f + recovery * 0.8f));
        // The world tip is stored for CastOrigin.
        staffTip = body.transform.TransformPoint(local);
        StormMask(body, socket);
        if (blend.enabled && blend.sprite != null) StormMask(blend, StaffSocket(visualDirection, blend.sprite.texture.name == "angela_attack"));
    }
    /// <summary>
    /// Fractions of sprite bounds for the staff tip, per eight-way direction, for idle and attack
    /// sheets.
    /// </summary>
    private static Vector2 StaffSocket(int direction, bool attackSheet) {
        if (!attackSheet) return direction == 0 ? new Vector2(0.85f, 0.84f) : direction == 1 ? new Vector2(0.82f, 0.85f) : direction == 2 ? new Vector2(0.14f, 0.86f) : direction == 3 ? new Vector2(0.08f, 0.86f) : direction == 4 ? new Vector2(0.12f, 0.83f) : direction == 5 ? new Vector2(0.14f, 0.86f) : direction == 6 ? new Vector2(0.86f, 0.88f) : new Vector2(0.90f, 0.86f);
        return direction == 0 ? new Vector2(0.53f, 0.89f) : direction == 1 ? new Vector2(0.10f, 0.82f) : direction == 2 ? new Vector2(0.84f, 0.84f) : direction == 3 ? new Vector2(0.92f, 0.83f) : direction == 4 ? new Vector2(0.47f, 0.89f) : direction == 5 ? new Vector2(0.62f, 0.80f) : direction == 6 ? new Vector2(0.15f, 0.67f) : new Vector2(0.33f, 0.77f);
    }
    /// <summary>
    /// Passes the frame's normalised atlas rect and socket to the shader through the shared
    /// property block.
    /// </summary>
    private void StormMask(SpriteRenderer renderer, Vector2 socket) {
        Sprite sprite = renderer.sprite; Rect rect = sprite.rect;
        renderer.GetPropertyBlock(stormBlock);
        stormBlock.SetVector("_StormSpriteRect", new Vector4(rect.x / sprite.texture.width, rect.y / sprite.texture.height, rect.width / sprite.texture.width, rect.height / sprite.texture.height));
        stormBlock.SetVector("_StormSocket", new Vector4(socket.x, socket.y, visualDirection, sprite.texture.name == "angela_attack" ? 1 : 0));
        renderer.SetPropertyBlock(stormBlock);
    }
    private Projectile StaffShot(Vector2 muzzle, Vector2 aim, float damage, bool critical = false, int variant = 0) {
        var shot = game.Shoot(muzzle, aim, damage, false, variant, critical, kind);
        shot.SetVisualOrigin(CastOrigin);
        return shot;
    }
    private void StaffCastLink(Vector2 target) {
        // The cast arc only appears when motion effects are on.
        if (Prefs.motionEffects) StaffCastArc.Create(game, transform.parent, CastOrigin, target + new Vector2(0, 61));
    }
    private SpriteRenderer footMarker;
    /// <summary>
    /// Applies attire colours to body, blend and legs renderers, and recolours the foot marker with
    /// the trail colour, or the class accent when the trail is fully transparent.
    /// </summary>
    public void ApplyStyle() {
        bool attire = StyleCatalog.Attire(kind, out Color cloth, out Color trim);
        foreach (SpriteRenderer renderer in new[] { body, blend, legs }) {
            if (renderer == null) continue;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetFloat("_AttireOn", attire ? 1 : 0);
            if (attire) { block.SetColor("_AttireCloth", cloth); block.SetColor("_AttireTrim", trim); }
            renderer.SetPropertyBlock(block);
        }
        if (footMarker != null) { Color trail = StyleCatalog.SlotColor(kind, "trail"); footMarker.color = V.A(trail.a > 0 ? trail : stats.accent, 0.37f); }
    }
    /// <summary>
    /// Removes a backpack item by uid; stash and equipped items are not considered.
    /// </summary>
    public bool SellItem(string uid) {
        int index = backpack.FindIndex(i => i.uid == uid);
        if (index < 0) return false;
        backpack.RemoveAt(index); return true;
    }
    public SkillTree tree;
    public HeroUltimate ultimate;
    private int TreeRank(int branch, int row) { return tree == null ? 0 : tree.Rank(branch, row); }
    /// <summary>
    /// Tree armour and crit passives, applied after gear and before endgame.
    /// </summary>
    private void ApplyTreePassives() {
        if (tree == null) return;
        tree.level = level;
        switch (kind) {
            case "seltavik": crit = Mathf.Min(0.65f, crit + 0.03f * TreeRank(1, 4)); armor += TreeRank(2, 4); break;
            case "angela": armor += TreeRank(2, 4); break;
            case "lyra": armor += TreeRank(2, 4); break;
            case "paladin": armor += TreeRank(1, 4) + TreeRank(2, 4); break;
        }
    }
    /// <summary>
    /// Extra resource regen per second from tree ranks; only Seltavik and Angela get any.
    /// </summary>
    private float TreeRegen() {
        if (tree == null) return 0;
        if (kind == "seltavik") return TreeRank(0, 4);
        if (kind == "angela") return TreeRank(0, 4) + 2 * TreeRank(1, 4);
        return 0;
    }
    /// <summary>
    /// Each counted rank cuts the dash cooldown by 8%, to no less than half; 3 ranks give 0.76.
    /// </summary>
    private float DashCooldownFactor() { if (tree == null) return 1; int ranks = kind == "paladin" ? TreeRank(1, 4) + TreeRank(2, 4) : TreeRank(2, 4); return Mathf.Max(0.5f, 1 - 0.08f * ranks); }
    /// <summary>
    /// Tree damage multiplier for a slot: class bonuses first, then 18% per rank past the first in
    /// the slot's equipped branch, so rank 3 gives 1.36 times.
    /// </summary>
    private float TreeDamage(int slot) {
        if (tree == null) return 1;
        float modifier = 1;
        switch (kind) {
            case "lyra":
                modifier *= 1 + 0.06f * TreeRank(0, 4);
                if (tree.Mastery(0)) modifier *= 1.15f;
                break;
            case "paladin":
                modifier *= 1 + 0.06f * TreeRank(0, 4);
                if (tree.keystone == 0) modifier *= 1.12f;
                break;
            case "angela":
                if (tree.EquippedBranch(slot) == 0) modifier *= 1 + 0.10f * TreeRank(0, 4);
                break;
            case "seltavik":
                if (tree.keystone == 0 || tree.keystone == 2) modifier *= 0.9f;
                break;
        }
        int branch = slot >= 0 ? tree.EquippedBranch(slot) : -1, row = SkillTree.RowForSlot(slot);
        if (branch >= 0 && row >= 0) modifier *= 1 + 0.18f * Mathf.Max(0, tree.Rank(branch, row) - 1);
        return modifier;
    }
    /// <summary>
    /// Runs a tree build instead of the default skill. Seltavik and Angela ultimates always go
    /// here; other slots need a ranked branch. Returns true when it handled the release.
    /// </summary>
    private bool ReleaseBuild(int slot, Vector2 aim, Vector2 target, float strength, bool recast, Vector2 muzzle) {
        if (tree == null) return false;
        if (slot == 4 && (kind == "seltavik" || kind == "angela")) { if (recast && ultimate != null) ultimate.Finish(); else HeroUltimate.Start(this, target, strength * TreeDamage(4)); return true; }
        int branch = tree.EquippedBranch(slot), row = SkillTree.RowForSlot(slot);
        if (branch < 0 || row < 0 || tree.Rank(branch, row) == 0) return false;
        if (kind != "seltavik" && kind != "angela") return false;
        // Strength is multiplied by TreeDamage here as well as by the callers' own scaling.
        float power = strength * TreeDamage(slot);
        int rank = tree.Rank(branch, row);
        if (kind == "angela") ReleaseAngelaBuild(slot, branch, rank, aim, target, power, muzzle);
        else ReleaseInfernoBuild(slot, branch, rank, aim, target, power, muzzle);
        game.Burst(Position + new Vector2(0, 65), 38, kind == "angela" ? V.Hex("8fbaff") : V.Hex("ff8d44"), 0.3f, kind == "angela" ? 6 : 2, 0);
        return true;
    }
    private Projectile Bolt(Vector2 aim, float damage, int style, string tag) {
        Vector2 muzzle = game.world.Sweep(Position, Position + aim * 25f, 0);
        var shot = game.Shoot(muzzle, aim, damage, false, style, false, kind);
        shot.skillTag = tag; return shot;
    }
    private void ReleaseInfernoBuild(int slot, int branch, int rank, Vector2 aim, Vector2 target, float power, Vector2 muzzle) {
        switch (branch) {
            case 0:
                if (slot == 0) { Bolt(aim, power * 2.1f, 1, "emberwake"); for (int i = 0; i < 3; i++) game.Zone(Position + aim * (90 + i * 90), 55, power * 0.22f, 0.1f + i * 0.1f, 2, false, "rift"); }
                else if (slot == 1) game.Zone(target, 170, power * 0.7f, 0.65f, 1.8f, false, "volley");
                else if (slot == 3) { foreach (DamageZone trap in game.FriendlyZones("trap")) trap.Detonate(1.6f); game.Zone(Position + aim * 65, 130, power, 0.2f, 5, false, "trap"); }
                break;
            case 1:
                if (slot == 0) Bolt(aim, power * 3.4f, 1, "precision");
                else if (slot == 1) for (int i = 0; i < 5; i++) Bolt(V.Rotated(aim, (i - 2) * 0.055f), power * 0.7f, 0, "precision");
                else if (slot == 3) { Foe foe = ChooseTarget(aim); if (foe != null) { foe.marks = rank + 1; foe.markTime = 6 + 2 * (rank - 1); game.Burst(foe.Position + new Vector2(0,60), 60, V.Hex("ffd578"), 0.6f, 4, 0); } else { resource = Mathf.Min(100, resource + stats.costs[slot]); cooldowns[3] = 0.25f; } }
                break;
            case 2:
                if (slot == 0) for (int side = -1; side <= 1; side += 2) Bolt(V.Rotated(aim, side * 0.13f), power * 1.35f, 1, "");
                else if (slot == 1) SkillField.Create(game, this, Position, "decoy", power * 2, 170, 3);
                else if (slot == 3) { var traps = game.FriendlyZones("trap"); for (int i = 0; i < traps.Count - 3; i++) traps[i].Expire(); for (int i = 0; i < 3; i++) game.Zone(Position + aim * 80 + V.Orthogonal(aim) * (i - 1) * 95, 85, power * 0.75f, 0.2f, 5, false, "trap"); }
                break;
        }
    }
    /// <summary>
    /// Angela tree builds per branch: lightning chains, orbit and gravity fields, or frost bolts,
    /// shatter and wards.
    /// </summary>
    private void ReleaseAngelaBuild(int slot, int branch, int rank, Vector2 aim, Vector2 target, float power, Vector2 muzzle) {
        switch (branch) {
            case 0:
                if (slot == 0) SkillField.Chain(this, target, power * 1.5f, 3 + rank);
                else if (slot == 1) { SkillField.Chain(this, Position, power * 1.8f, 5); wardTime = Mathf.Max(wardTime, 1.5f); wardStrength = 0.75f; }
                else if (slot == 3) SkillField.Create(game, this, target, "storm", power * 0.65f, 185, 4);
                break;
            case 1:
                float size = 200 * (tree.keystone == 1 ? 0.8f : 1);
                if (slot == 0) SkillField.Create(game, this, Position, "orbit", power * 0.8f, size, tree.keystone == 1 ? 5 : 3);
                else if (slot == 1) SkillField.Create(game, this, target, "gravity", power * (tree.keystone == 1 ? 0.55f : 0.4f), size, 3);
                else if (slot == 3) { SkillField.Create(game, this, Position, "pulse", power * 0.8f, 180, 1.8f); resource = Mathf.Min(100, resource + 8); }
                break;
            case 2:
                if (slot == 0) Bolt(aim, power * 2.2f, 1, "frost");
                else if (slot == 1) SkillField.Shatter(this, Position, 190, power * 2.3f);
                else if (slot == 3) { wardTime = Mathf.Max(wardTime, 4f + 0.5f * (rank - 1)); wardStrength = 0.6f - 0.05f * (rank - 1); SkillField.Create(game, this, Position, "ward", power * 0.2f, 125, wardTime); }
                break;
        }
    }
    /// <summary>
    /// Adjusts a projectile hit by its tag: precision spends marks, frost chills, volatile leaves a
    /// rift, and Seltavik skill shots raise burn damage. The ultimate sees every hit first.
    /// </summary>
    public float SkillHit(Foe foe, Projectile shot, float amount) {
        if (ultimate != null) ultimate.OnHit(foe, shot);
        if (tree == null) return amount;
        string tag = shot.skillTag;
        // Precision adds 20% per mark (35% with keystone 1); 2 marks give 1.4 times. Mastery 1
        // leaves one mark behind.
        if (tag == "precision") { amount *= 1 + foe.marks * (tree.keystone == 1 ? 0.35f : 0.2f); foe.marks = tree.Mastery(1) ? 1 : 0; if (foe.marks > 0) foe.markTime = Mathf.Max(foe.markTime, 4); }
        if (tag == "frost") { if (foe.chill <= 0 && tree.keystone == 2) amount *= 0.7f; SkillField.Chill(foe, 2.5f); }
        if (kind == "angela" && tree.keystone == 0 && foe.chill > 0) amount *= 1.1f;
        if (tag == "volatile") game.Zone(foe.Position, 105, amount * 0.22f, 0, 2, false, "rift");
        if (kind == "seltavik" && TreeRank(0, 4) > 0 && tag != "primary" && tag != "") foe.burnDamage = Mathf.Max(foe.burnDamage, 7f * (1 + 0.1f * TreeRank(0, 4)));
        return amount;
    }
    /// <summary>
    /// Wildfire: a burning foe killed under keystone 0 spreads fire to up to four visible foes
    /// within 180 (240 with mastery). Spread fire is flagged so it does not spread again.
    /// </summary>
    public void OnKill(Foe foe) {
        if (kind != "seltavik" || tree == null || tree.keystone != 0 || foe.burning <= 0 || foe.wildfireSpread) return;
        bool mastery = tree.Mastery(0);
        int spread = 0;
        foreach (Foe target in game.Enemies()) {
            if (target == foe || Vector2.Distance(target.Position, foe.Position) > (mastery ? 240 : 180) || !game.world.ClearSight(foe.Position, target.Position)) continue;
            target.burning = mastery ? 4 : 2; target.burnDamage = Mathf.Max(target.burnDamage, 5f); target.wildfireSpread = true;
            if (++spread == 4) break;
        }
        game.Burst(foe.Position + new Vector2(0, 30), 90, V.Hex("ff8a35"), 0.5f, 2, 0);
    }
    /// <summary>
    /// Seltavik keystone 2: a dash stores one or two echo arrows that fire with the next basic
    /// release. Every release is then passed on to the active ultimate.
    /// </summary>
    private void TreeOnRelease(int slot, Vector2 aim, float strength) {
        if (tree == null) return;
        if (kind == "seltavik" && tree.keystone == 2) { if (slot == 2) veilEcho = tree.Mastery(2) ? 2 : 1; else if (slot == -1 && veilEcho > 0) { for (int i = 0; i < veilEcho; i++) game.Shoot(game.world.Sweep(Position, Position + aim * 22f, 0), V.Rotated(aim, (i - (veilEcho - 1) * 0.5f) * 0.1f), strength * 0.55f, false, 0, false, kind); veilEcho = 0; } }
        ultimate?.OnRelease(slot, aim, strength);
    }
    /// <summary>
    /// veilEcho holds echo arrows waiting for the next basic; the rapid fields hold Rapid Fire
    /// burst state between ticks.
    /// </summary>
    private int veilEcho, rapidRicochets;
    private float rapidReach;
    private float rapidClock;
    private int rapidLeft;
    private Vector2 rapidAim;
    private float rapidDamage;
    private bool rapidCritical;
}
}
