/*
 * Holds the game's fixed tuning tables: five playable hero classes keyed by class key, per-stage
 * name and art arrays, skill unlock levels and the experience curve. Foe stats live in a
 * dictionary that is built on the first read of Profiles and cached in a static field, so every
 * later lookup through Profile or ProjectileTint sees the same objects. Profile falls back to the
 * wolf entry for unknown kinds. ProjectileTint colours friendly shots by class key and hostile
 * shots by the sprite of the shooter's profile.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
public static class GameData
{
    /// <summary>
    /// Each dictionary key equals the entry's key field. For each class, skills, costs and
    /// cooldowns hold five entries, one per skill, while skillCopy holds six: the first describes
    /// the primary attack and the rest follow skills in order, ending with the "Level 10" text.
    /// baseAttributes and growth hold four entries, as many as AttributeKeys, and the slot of
    /// primaryAttribute holds the highest base value; the paladin ties it with the fourth slot.
    /// Flags such as usesAttack and melee are set only on some classes.
    /// </summary>
    public static readonly Dictionary<string,HeroClass> Classes=new Dictionary<string,HeroClass>{
    {"seltavik",new HeroClass{key="seltavik",name="NightFire",role="ROGUE",tag="RANGED / MOBILITY / FIRE",
      description="Aim true. Burn through.\nA relentless hunter who turns precision into wildfire.",health=260,attack=30,spell=22,speed=275,armor=4,
      crit=.22f,critDamage=1.75f,rate=.29f,resource="FOCUS",regen=10,onHit=4,primaryScale=.56f,
      skills=new[]{"Ember Shot","Volley","Shadow Step","Inferno Trap","Phoenix Ascendant"},
      skillCopy=new[]{"A precise burning arrow. Hold to keep firing.","Drive a powerful piercing ember shot through your targets.","Rain a delayed volley of arrows across the target area.","Evade through danger in a rush of shadow. Brief invulnerability.","Place a burning trap that erupts when enemies step close.","Level 10: loose a penetrating phoenix that burns through every foe in its path."},
      costs=new float[]{18,28,15,24,60},cooldowns=new[]{3.5f,7,3,8,24},accent=V.Hex("ff7a2e"),baseAttributes=new[]{12,22,10,16},growth=new[]{1,3,1,2},primaryAttribute="dexterity",usesAttack=true,portrait="ui/nightfire_portrait_framed_v4",element="fire"}},
    {"angela",new HeroClass{key="angela",name="LIGHTSTORM",role="SORCERESS",tag="MAGIC / AREA / CONTROL",
      description="Brighter worlds ahead.\nStorm lightning, arcane force and frost.",health=310,attack=22,spell=36,speed=245,armor=7,
      crit=.12f,critDamage=1.75f,rate=.36f,resource="ARCANE POWER",regen=5,onHit=5,primaryScale=.52f,
      skills=new[]{"Ball Lightning","Arcane Nova","Blink","Static Field","Crown of the Storm"},
      skillCopy=new[]{"Launch a focused arcane bolt. Hold to keep casting.","Hurl a crackling ball of lightning that bursts on impact.","Release an arcane blast around you that hurls enemies back.","Blink through danger and reposition.","Charge the ground with a static field that keeps arcing through enemies.","Level 10: call down a crown of storm lightning on the target area."},
      costs=new float[]{20,25,15,30,65},cooldowns=new[]{3,6,3,8,23f},accent=V.Hex("9a7bff"),baseAttributes=new[]{8,12,26,12},growth=new[]{1,1,3,2},primaryAttribute="intelligence",portrait="ui/lightstorm_portrait_painted_v2",element="lightning"}},
    {"lyra",new HeroClass{key="lyra",name="LYRA",role="TECH SPECIALIST",tag="PLASMA / DRONES / MECH",
      description="Good loot. Better streams.\nGuardian leaves the comms room and takes the field.",health=285,attack=27,spell=27,speed=260,armor=5,
      crit=.16f,critDamage=1.75f,rate=.25f,resource="BATTERY",regen=8,onHit=2,primaryScale=.5f,
      skills=new[]{"Plasma Burst","Drone Bomb","Jet Dash","Defense Field","Mech Call"},
      skillCopy=new[]{"Fire a violet plasma bolt. Mech mode fires twin cannons.","Fire a fan of piercing plasma bolts toward your target.","Deploy two homing drone bombs. Mech mode launches four.","Jet through danger with brief invulnerability.","Deploy a protective energy field and pulse nearby enemies.","Level 10: pilot your mech for ten seconds. While active, recast for Overdrive Barrage."},
      costs=new float[]{18,28,15,25,65},cooldowns=new[]{3.5f,7,3,9,28},accent=V.Hex("d075ff"),baseAttributes=new[]{8,18,24,14},growth=new[]{1,2,3,2},primaryAttribute="intelligence",portrait="ui/guardian_portrait_circular",element="magic"}},
    {"paladin",new HeroClass{key="paladin",name="DARIUS",role="TECH PALADIN",tag="HAMMER / AEGIS / HOLY TECH",
      description="Owen Marsh. Named for his first D&D character.\nEnergy hammer, shields and powered armor.",health=330,attack=39,spell=32,speed=225,armor=8,
      crit=.12f,critDamage=1.75f,rate=.38f,resource="CONVICTION",regen=3,onHit=0,primaryScale=.46f,
      skills=new[]{"Righteous Strike","Protective Field","Aegis Rush","Holy Launcher","Darius Protocol"},
      skillCopy=new[]{"Directional hammer cleave. Every third strike is stronger; hits restore Conviction.","Crush enemies in a forward hammer arc.","Raise a protective field, reducing incoming damage by 40% for four seconds.","Rush through danger with brief protection.","Fire a piercing bolt of radiant energy.","Level 10: amplify your armor and attacks for eight seconds. Recast for Judgment Core."},
      costs=new float[]{18,25,12,28,65},cooldowns=new[]{3.5f,8,3,5.5f,28},accent=V.Hex("f1c26d"),baseAttributes=new[]{24,10,16,24},growth=new[]{3,1,2,2},primaryAttribute="strength",usesAttack=true,melee=true,portrait="ui/paladin_portrait_gold_v3",element="holy"}},
    {"codebreaker",new HeroClass{key="codebreaker",name="CODEBREAKER",role="MELEE FIGHTER",tag="BATON / COUNTER / SYNC",
      description="Karen steps back into the fight.\nBuild Sync through connected strikes and precise counters.",health=310,attack=34,spell=34,speed=280,armor=7,
      crit=.16f,critDamage=1.65f,rate=.42f,resource="SYNC",regen=0,onHit=0,primaryScale=.58f,
      skills=new[]{"Packet Cutter","Backdoor Guard","Rollback Rush","Firewall Lock","Kernel Panic"},
      skillCopy=new[]{"Baton combo. Every third connected strike is heavier and builds extra Sync.","A three-strike baton flurry in front of you.","Raise a directional guard. A blocked hit from the front counterattacks and restores 30 Sync.","Dash through danger, then strike back the way you came.","Lock down everything around you: ordinary enemies are stunned, and you gain a 20% ward.","Level 10: a four-beat combo ending in a wide discharge."},
      costs=new float[]{20,0,0,25,75},cooldowns=new[]{4f,5,4,9,28},accent=V.Hex("7dff9a"),baseAttributes=new[]{18,24,12,18},growth=new[]{2,3,1,2},primaryAttribute="dexterity",usesAttack=true,melee=true,portrait="ui/codebreaker_portrait_green_v2",element="physical"}}};
    /// <summary>
    /// The four keys match the length of every class's baseAttributes and growth arrays, and every
    /// primaryAttribute in Classes is one of them.
    /// </summary>
    public static readonly string[] AttributeKeys={"strength","dexterity","intelligence","vitality"};
    /// <summary>
    /// There are five levels for the five skills each class has; the last, 10, is the level named
    /// in each final skillCopy entry.
    /// </summary>
    public static readonly int[] SkillLevels={2,4,5,8,10};
    public const int MaxLevel=30;
    /// <summary>
    /// StageNames, BossNames and StageArt are parallel arrays of six entries each, indexed by
    /// stage. The fourth boss name is the display name of the codebreaker profile, and the sixth is
    /// that of carnage.
    /// </summary>
    public static readonly string[] StageNames={"Comic-Con","Sweatbox Gaming Cafe","The Purge Route","Arcade Crown","Backstage Build Farm","Inferno Protocol"};
    public static readonly string[] BossNames={"ASHEN WARDEN","PATCHWORK TITAN","PURGE MARSHAL","CODEBREAKER / KAREN","BUILD OVERSEER","CHAOS, THE SOVEREIGN"};
    public static readonly string[] StageArt={"","","campaign/purge_route_overview","campaign/arcade_crown_overview","campaign/build_farm_overview","campaign/inferno_protocol_overview"};

    /// <summary>
    /// Early levels earn bonus experience. Levels up to 3 get 1.2, levels 4 and 5 get 1.1, and
    /// higher levels get 1. Levels of zero or below fall into the first band.
    /// </summary>
    public static float OpeningXpMultiplier(int level)=>level<=3?1.2f:level<=5?1.1f:1f;
    public const float XpMultiplier=1f;
    /// <summary>
    /// Stages 0 and 1 keep 30 percent of the count and later stages keep 40 percent, rounded by
    /// Mathf.RoundToInt, which sends halves to the even integer. Example: count 20 gives 6 on stage
    /// 0 and 8 on stage 3.
    /// </summary>
    public static int CampaignFodderCount(int count,int stage)=>Mathf.RoundToInt(count*(stage<2?.30f:.40f));
    /// <summary>
    /// Each level adds 50 plus a small quadratic term. Level 1 needs 80, level 2 needs 130.1,
    /// rounded to 130, and level 11 needs 80+500+10 = 590. Level 30 needs 80+1450+84.1, rounded to
    /// 1614; no MaxLevel cap is applied here.
    /// </summary>
    public static int XpNeeded(int level)=>Mathf.RoundToInt(80+(level-1)*50+(level-1)*(level-1)*.1f);
    /// <summary>
    /// This stays null until the first read of Profiles builds the table.
    /// </summary>
    static Dictionary<string,FoeProfile> profiles;
    public static Dictionary<string,FoeProfile> Profiles
    {get{if(profiles!=null)return profiles;
    // A local factory keeps each entry on one line. The colour string is converted once here and
    // defaults to "ffffff", and ranged defaults to false.
    FoeProfile P(string name,string sprite,string role,float hp,float speed,float reach,float windup,float dmg,int xp,string color="ffffff",bool ranged=false)=>
      new FoeProfile{name=name,sprite=sprite,role=role,hp=hp,speed=speed,reach=reach,windup=windup,damage=dmg,xp=xp,color=V.Hex(color),ranged=ranged};
    // Several kinds share a sprite, and ProjectileTint keys on that sprite.
    profiles=new Dictionary<string,FoeProfile>{
      {"wolf",P("WOLF","wolf","wolf",90,115,75,.65f,16,40)},
      {"fox_mage",P("FOX MAGE","fox_mage","fox",75,95,300,.65f,17,40,ranged:true)},
      {"bear",P("BEAR","bear","bear",320,80,220,.9f,28,60)},
      {"masked_usher",P("MASKED USHER","operative","shield",115,105,86,.8f,17,55,"e8cfaf")},
      {"bleed_gamer",P("REALITY BLEED GAMER","bleed_gamer","gamer",72,120,92,.62f,12,32)},
      {"bleed_enforcer",P("REALITY BLEED ENFORCER","bleed_enforcer","enforcer",160,100,108,.8f,19,62)},
      {"bleed_trooper",P("REALITY BLEED TROOPER","bleed_trooper","trooper",105,106,380,.7f,14,52,ranged:true)},
      {"fanatic_bear",P("FANATIC BEAR","bear","fanatic",285,85,185,1.05f,25,105,"efb68c")},
      {"sigil_scribe",P("SIGIL SCRIBE","ritualist","sigils",82,88,330,.95f,15,60,"ffd3aa",true)},
      {"arcade_brawler",P("ARCADE BRAWLER","bear","rush",240,100,235,.95f,24,95,"c4baff")},
      {"patchforge_sentry",P("PATCHFORGE SENTRY","operative","shock",145,104,92,.8f,19,65,"c4d9ff")},
      {"static_channeler",P("STATIC CHANNELER","ritualist","spread",95,90,350,.95f,14,65,"b9ddff",true)},
      {"ember_courier",P("EMBER COURIER","courier","skirmish",125,145,300,.7f,19,75,"d9e8bd",true)},
      {"relay_marksman",P("RELAY MARKSMAN","courier","precision",150,100,420,1.3f,32,85,"c2dbff",true)},
      {"corporate_enforcer",P("CORPORATE ENFORCER","operative","shield",260,102,100,.9f,27,110,"e8d7b6")},
      {"binding_technician",P("BINDING TECHNICIAN","ritualist","support",170,92,350,1.1f,22,100,"c1ffdd",true)},
      {"hollow_echo",P("HOLLOW ECHO","courier","echo",235,130,340,.95f,25,135,"b3b0ff",true)},
      {"anchor_cultist",P("ANCHOR CULTIST","ritualist","anchors",285,90,370,1.2f,29,145,"ffc2ab",true)},
      {"broadcast_drone",P("BROADCAST DRONE","broadcast_drone","broadcast",110,120,340,1f,17,70,ranged:true)},
      {"forge_crawler",P("FURNACE CRAWLER","forge_crawler","crawler",170,125,190,1.1f,23,80)},
      {"purge_hound",P("PURGE HOUND","purge_hound","hound",150,150,240,.9f,22,75,"ccddff")},
      {"reality_shard",P("UNWRITTEN SENTINEL","reality_shard","shard",220,90,370,1.2f,24,100,ranged:true)},
      {"purge_marshal",P("PURGE MARSHAL","purge_marshal","marshal",2900,100,430,1.4f,33,800,ranged:true)},
      {"build_overseer",P("BUILD OVERSEER","build_overseer","overseer",4000,75,360,1.5f,35,1000)},
      {"architect",P("THE ARCHITECT","architect","architect",6000,105,430,1.45f,37,1500,ranged:true)},
      {"carnage",P("CHAOS, THE SOVEREIGN","carnage","carnage",6200,128,215,1.2f,36,1600)},
      {"signal_relay",P("GATEWAY RELAY","broadcast_drone","relay",240,0,420,2f,8,30,"ffccaa",true)},
      {"ranked_tyrant",P("RANKED TYRANT","ranked_tyrant","miniboss_melee",2900,145,110,.7f,26,120)},
      {"stream_sniper",P("STREAM SNIPER","stream_sniper","miniboss_ranged",2800,165,420,.8f,23,150,ranged:true)},
      {"acquisition_warden",P("ACQUISITION WARDEN","acquisition_warden","miniboss_ranged",3200,145,430,.75f,32,240,ranged:true)},
      {"boardroom_reaper",P("BOARDROOM REAPER","boardroom_reaper","miniboss_melee",3800,172,115,.65f,36,300)},
      {"patchwork_titan",P("PATCHWORK TITAN","patchwork_titan","titan",3400,85,380,.9f,34,600)},
      {"codebreaker",P("CODEBREAKER / KAREN","codebreaker","codebreaker",4400,175,420,.8f,30,1100)},
      {"patchwork_fighter",P("PATCHWORK FIGHTER","patchwork_fighter","shock",230,130,105,.85f,21,65)},
      {"identity_echo",P("NIGHTFIRE PERFECTED / NO DOUBT","seltavik","identity_echo",2200,175,390,.85f,28,90,"f5a7d9",true)}};
    // P takes no armor argument, so armor is written after construction. Only these five kinds get
    // a value here; every other profile keeps FoeProfile's default. Writing a field through the
    // indexer works only because FoeProfile is a reference type, so these writes change the cached
    // objects.
    profiles["ranked_tyrant"].armor=5; profiles["stream_sniper"].armor=3; profiles["acquisition_warden"].armor=7;
    profiles["boardroom_reaper"].armor=8; profiles["codebreaker"].armor=3; return profiles;}}
    /// <summary>
    /// An unknown kind quietly gets the wolf profile, so a misspelled kind spawns with wolf stats.
    /// A null kind still throws, because Dictionary.TryGetValue rejects null keys. The cached
    /// instance itself is returned, so changing it affects every later lookup.
    /// </summary>
    public static FoeProfile Profile(string kind){return Profiles.TryGetValue(kind,out var p)?p:Profiles["wolf"];}
    /// <summary>
    /// This is a fixed list of the four kinds whose profiles carry a miniboss role. It does not
    /// read Profiles, so a new mini-boss has to be added both here and in the table.
    /// </summary>
    public static bool IsMiniBoss(string kind)=>kind=="ranked_tyrant"||kind=="stream_sniper"||kind=="acquisition_warden"||kind=="boardroom_reaper";
    /// <summary>
    /// Friendly shots are tinted by class key, and only angela varies by variant (0 versus any
    /// other). Unlisted keys such as seltavik get the final fallback.
    /// </summary>
    public static Color ProjectileTint(string sourceKind,int variant,bool hostile)
    {if(!hostile)return sourceKind=="angela"?(variant==0?new Color(.6f,.45f,1):V.Hex("8adfff")):sourceKind=="lyra"?V.Hex("bb79ff"):sourceKind=="paladin"?V.Hex("f1c26d"):new Color(1,.4f,.08f);
      // Hostile shots are tinted by profile sprite. Every ritualist kind (sigil scribe, static
      // channeler, binding technician, anchor cultist) shares one tint, and every courier kind
      // shares another. A hostile source named angela has no profile and falls back to wolf, so it
      // reaches the explicit angela check. All other kinds, unknown ones included, get the
      // friendly fallback colour.
      var sprite=GameData.Profile(sourceKind).sprite;return sprite=="ritualist"?V.Hex("b09bff"):sprite=="courier"?V.Hex("70ead0"):sourceKind=="angela"?new Color(.6f,.45f,1):new Color(1,.4f,.08f);}}
}
