/*
 * Tracks a hero's mastery purchases: per-branch ranks in seven rows, up to two core upgrades per
 * branch, which branch fills each skill slot, and the active keystone branch. Buy and UpgradeCore
 * spend points earned from level, each guarded by a Reason method that returns an empty string
 * when the purchase is allowed. Restore rebuilds state by replaying saved ranks through those same
 * guards, so save data is revalidated against the current level and point budget rather than
 * copied. Static tables supply branch names, titles and descriptions for the heroes that have a
 * tree.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik{
// Authored hero mastery. Rows: 0 first skill, 1 second, 2 third, 3 fourth,
// 4 utility, 5 keystone, 6 keystone mastery. Maximum rank: three, except the
// keystone and keystone mastery rows, which have one.
public class SkillTree{
 /// <summary>
 /// Minimum level for each sustained value 0 to 2; Restore drops sustained to 0 when the level is
 /// below its entry.
 /// </summary>
 public static readonly int[] SustainedLevels = {2,2,2};
 /// <summary>
 /// Branch names per hero, indexed by branch 0 to 2 to match the outer arrays of Titles and Copy.
 /// </summary>
 public static readonly Dictionary<string,string[]> Branches = new Dictionary<string,string[]>{
  {"paladin",new[]{"Crusader","Aegis","Radiant Arsenal"}},{"codebreaker",new[]{"Baton Mastery","Countercode","Rollback"}},
  {"lyra",new[]{"Ballistics","Robotics","Guardian"}},{"seltavik",new[]{"Pyre","Deadeye","Veil"}},{"angela",new[]{"Tempest","Astral","Winterglass"}}};
 /// <summary>
 /// Indexed [hero][branch][row] with seven rows per branch, in the row order above.
 /// </summary>
 public static readonly Dictionary<string,string[][]> Titles = new Dictionary<string,string[][]>{
  {"paladin",new[]{new[]{"Smiting Strike","Repulsor Field","Trinity Launcher","Judgment Engine","Hammer Mastery","Crusader Oath","Dawn Saint"},new[]{"Sheltering Strike","Aegis Dome","Shielded Launcher","Bastion Protocol","Reinforced Plating","Unbroken Oath","Guardian Saint"},new[]{"Radiant Follow-up","Ground of Faith","Consecrated Launcher","Radiant Protocol","Faith Circuit","Radiant Oath","Judgment Saint"}}},
  {"codebreaker",new[]{new[]{"Packet Flurry","Counter Timing","Circuit Grip","Kernel Overload","Conductivity","Recursive Strike","Perfect Compile"},new[]{"Measured Cuts","Extended Guard","Signal Catch","Kernel Precision","Counter Cache","Read the Tell","Safe Return"},new[]{"Rolling Cuts","Brace","Root Protocol","Kernel Sweep","Quick Recovery","Escape Vector","Redundant Exit"}}},
  {"lyra",new[]{new[]{"Prism Scatter","Detonation Link","Repulsor Field","Siege Frame","Charged Coils","Triple Tap","Superconductor"},new[]{"Companion Shot","Swarm Protocol","Sentry Screen","Extended Deployment","Power Routing","Drone Network","Autonomous Systems"},new[]{"Cover Fire","Escort Drone","Aegis Field","Guardian Frame","Reinforced Weave","Kinetic Recycling","Unbroken Signal"}}},
  {"seltavik",new[]{new[]{"Emberwake Shot","Cinder Rain","Detonator Trap","Phoenix Ascendant","Kindling","Wildfire Covenant","Endless Ember"},new[]{"Piercing Draw","Seeker Volley","Execution Mark","Last Light","Sharpsight","One Perfect Shot","Final Verdict"},new[]{"Ambush Bolts","Ember Decoy","Tripwire","Nightfall Hunt","Shadowguard","Afterimage Pact","Twin Shadows"}}},
  {"angela",new[]{new[]{"Chain Lightning","Thunder Guard","Storm Cell","Crown of the Storm","Charged Air","Stormfront","Eye of the Storm"},new[]{"Orbiting Shards","Gravity Well","Astral Pulse","Event Horizon","Arcane Reserve","Singularity","Stellar Dominion"},new[]{"Frost Lance","Shatter Pulse","Ice Ward","Cathedral of Frost","Glacial Armor","Brittle Dominion","Absolute Winter"}}}};
 /// <summary>
 /// Same shape as Titles; each text sits at the same branch and row as its title.
 /// </summary>
 public static readonly Dictionary<string,string[][]> Copy = new Dictionary<string,string[][]>{
  {"paladin",new[]{new[]{"Righteous Strike calls radiant smites down on three visible nearby foes. Additional ranks: +18% skill damage.","Protective Field also releases a damaging repulsor pulse. Additional ranks: +18% pulse damage.","Fire three piercing holy bolts in a fan. Additional ranks: +18% damage.","Enter powered armor, then recast for a Judgment Core blast with 20% more damage. Additional ranks: +18% opening damage.","Each rank: +6% hammer and holy-tech damage.","All hammer and holy-tech contacts deal 12% more damage.","Righteous Strike calls one additional radiant smite."},
   new[]{"Righteous Strike grants two seconds of 30% damage reduction. Additional ranks: +18% strike damage.","Protective Field lasts five seconds and reduces damage by 55%.","Holy Launcher grants two seconds of 30% damage reduction. Additional ranks: +18% launcher damage.","Darius Protocol lasts two seconds longer. Additional ranks: +18% opening damage.","Each rank: +1 armor and 8% shorter Aegis Rush cooldown.","Aegis Rush grants two seconds of 30% damage reduction.","Protective Field lasts two seconds longer. Connected hammer attacks restore 3 life."},
   new[]{"Righteous Strike also fires a piercing holy bolt. Additional ranks: +18% damage.","Protective Field creates Ground of Faith, damaging nearby enemies for four seconds. Additional ranks: +18% field damage.","Holy Launcher also creates Ground of Faith at the target. Additional ranks: +18% damage.","Enter Darius Protocol; recast for Judgment Core. Additional ranks: +18% opening damage.","Each rank: +1 armor and 8% shorter Aegis Rush cooldown.","Aegis Rush refunds 10 Conviction.","Judgment Core blast radius increases from 230 to 270."}}},
  {"codebreaker",new[]{new[]{"Each extra rank increases Packet Cutter melee damage by 15%.","A directional parry builds Sync and grants 25% damage reduction for 2 seconds on success. Failed guards have recovery.","Firewall Lock grants 20% damage reduction for 2.5 seconds. Each extra rank increases its damage by 15%.","Spend 75 Sync on a nearby melee combo and circular discharge. Extra ranks increase damage by 15%.","Each rank: 6% melee damage.","Packet Cutter adds a 12% physical follow-up per connected strike.","All melee contacts deal 10% more damage."},
   new[]{"Each extra rank increases Packet Cutter melee damage by 15%.","Each extra rank strengthens the melee counter. Countercode extends the parry window by 0.1 seconds.","Firewall Lock grants 20% damage reduction for 2.5 seconds. Each extra rank increases its damage by 15%.","Spend 75 Sync on a nearby melee combo and circular discharge. Extra ranks increase damage by 15%.","Each rank: 5 extra Sync on successful counters.","Backdoor Guard parry window grows by 0.1 seconds.","Connected melee strikes recover 2 life."},
   new[]{"Each extra rank increases Packet Cutter melee damage by 15%.","A directional parry builds Sync and grants 25% damage reduction for 2 seconds on success. Failed guards have recovery.","Firewall Lock grants 20% damage reduction for 2.5 seconds. Each extra rank increases its damage by 15%.","Spend 75 Sync on a nearby melee combo and circular discharge. Extra ranks increase damage by 15%.","Each rank: 8% shorter Rollback Rush cooldown.","Rollback Rush grants a short 25% protective ward.","Firewall Lock roots ordinary enemies 0.2 seconds longer."}}},
  {"lyra",new[]{new[]{"Five piercing plasma bolts spread across a pack.","A drone bomb also triggers an immediate small blast at the target.","A damaging pulse accompanies your defensive shield.","Mech basic cannon rounds pierce; R / RT fires Overdrive.","Each rank: +6% plasma projectile damage.","Every third basic attack adds one piercing bolt at 65% damage.","All plasma projectile hits deal 15% more damage."},
   new[]{"Fire three plasma bolts and deploy a short-fuse drone.","Deploy three drones, each detonating twice. Six drones maximum.","Defense Field also deploys a drone in your aim direction.","Mech deployment lasts four seconds longer.","Each rank: skills restore one extra battery charge.","All drone explosions deal 30% more damage.","Drone blast radius grows by 30; mech duration grows by three seconds."},
   new[]{"Two plasma bolts grant a short 30% damage-reduction ward.","Deploy a drone and gain three seconds of 30% damage reduction.","Your four-second field reduces incoming damage by 55%.","Your mech reduces incoming damage by 55% instead of 35%.","Each rank: +1 armor and 8% shorter Jet Dash cooldown.","Jet Dash restores 12 battery and grants three seconds of protection.","Aegis Field lasts seven seconds."}}},
  {"seltavik",new[]{new[]{"Piercing fire arrow leaves three burning patches along its path.","A wider arrow rain burns groups. Higher ranks increase damage.","Casting again detonates your existing traps before laying a new one.","Launch a phoenix, then ignite foes with your arrows for six seconds. Recast to detonate stacks. Pyre keystone: eight stacks. Mastery: explosions splash nearby foes.","Each rank: +10% skill burn damage and +1 resource regeneration per second.","Burning deaths spread a weaker burn to up to four foes. Spread victims cannot propagate it. Direct hits deal 10% less.","Wildfire spread reaches farther and its burn lasts two seconds longer."},
   new[]{"A deliberate piercing shot: 60% more damage. Consumes marks for a stronger hit.","Five tightly grouped arrows concentrate damage on priority targets.","Mark the nearest visible enemy at your aim point. Your next precision hit consumes two to four marks, depending on rank.","For six seconds, fire marking arrows at a visible target. Recast for piercing execution arrows. Deadeye keystone: faster volley. Mastery: +25% finisher damage.","Each rank: +3% critical chance.","Precision skills consume marks for an additional payoff. Basic shots fire 20% slower.","Precision hits retain one mark after consumption."},
   new[]{"Two diverging piercing bolts reward close flanking positions.","Leave a temporary ember decoy that draws nearby enemies, then detonates.","Lay three staggered traps across your path. At most six traps can remain active.","Three spectral archers echo basic attacks for six seconds. Evade repositions them. Recast for an execution volley. Veil keystone: stronger echoes. Mastery: double final volley.","Each rank: +1 armor and 8% shorter evade cooldown.","Evade arms one reduced-power echo of your next basic attack. Direct damage is 10% lower.","An armed echo fires two reduced-power bolts instead of one."}}},
  {"angela",new[]{new[]{"Chain lightning jumps between visible enemies. Higher ranks add damage and targets.","Lightning strikes nearby targets and grants a brief protective ward.","Place a storm cell that repeatedly arcs lightning to nearby enemies.","A storm crown arcs to nearby targets for six seconds. Attacks build up to twelve charges. Recast discharges at your aim. Tempest keystone strengthens charges; mastery leaves a storm cell.","Each rank: +10% Tempest skill damage and +1 mana regeneration per second.","Crown of the Storm gains stronger charge scaling. The final discharge gains 10% damage.","Crown of the Storm covers a wider area and leaves a storm cell."},
   new[]{"Summon three orbiting shards that strike nearby foes, then release toward your aim.","A gravity field pulls enemies toward its center. Bosses resist displacement.","Arcane pulses stagger nearby enemies and restore a little mana per cast.","Open a six-second rift. Projectile hits inside add up to twelve stars. Recast collapses it. Bosses resist pull. Astral keystone: stronger stars. Mastery: wider collapse.","Each rank: +2 mana regeneration per second.","Orbitals persist longer and Gravity Well pulses deal more damage, but their reach shrinks by 20%.","Event Horizon collapses across a wider area."},
   new[]{"A piercing ice lance chills enemies. Boss hits build a bounded stagger meter.","A frost nova deals double damage to chilled targets and consumes their chill.","Gain a four-second ward reducing incoming damage. Nearby attackers become chilled.","Raise an open ring of frost spires for six seconds. Projectile hits build fractures. Recast shatters them. Winterglass keystone: stronger shatter. Mastery: wider blast and longer chill.","Each rank: +1 armor and 8% shorter Blink cooldown.","Shatters hit harder, while frost hits against unchilled targets are weaker.","Shatter leaves a brief chill instead of removing it completely."}}}};
 public string hero="seltavik";
 /// <summary>
 /// keystone is a branch index, or -1 for none; Restore keeps sustained in 0 to 2.
 /// </summary>
 public int level=1, keystone=-1, sustained;
 /// <summary>
 /// ranks is keyed by the branch:row text from Id, and coreRanks by the branch number as text;
 /// Snapshot writes out these same keys.
 /// </summary>
 readonly Dictionary<string,int> ranks=new Dictionary<string,int>(), coreRanks=new Dictionary<string,int>();
 /// <summary>
 /// Maps a skill slot to the branch whose skill fills it.
 /// </summary>
 readonly Dictionary<int,int> equipped=new Dictionary<int,int>();
 /// <summary>
 /// Indexed by row: the first skill needs level 2, the fourth skill level 10, utility level 6,
 /// keystone level 25 and its mastery level 30.
 /// </summary>
 static readonly int[] MinimumLevels={2,4,8,10,6,25,30};
 /// <summary>
 /// Skill slot for rows 0 to 3; the utility, keystone and mastery rows occupy no slot, shown by -1.
 /// </summary>
 static readonly int[] Slots={0,1,3,4,-1,-1,-1};
 public SkillTree(string heroKind){hero=heroKind;}
 static string Id(int branch,int row)=>branch+":"+row;
 public int Rank(int branch,int row)=>ranks.TryGetValue(Id(branch,row),out var value)?value:0;
 public int CoreRank(int branch)=>coreRanks.TryGetValue(branch.ToString(),out var value)?value:0;
 public static int MaxRank(int row)=>row>=5?1:3;
 public static int MinimumLevel(int row)=>MinimumLevels[row];
 public static int SlotOf(int row)=>Slots[row];
 /// <summary>
 /// Inverse of Slots: slot 4 holds row 3 and slot 3 holds row 2; slot 2 and any unknown slot give
 /// -1.
 /// </summary>
 public static int RowForSlot(int slot)=>slot==4?3:slot==3?2:slot==1?1:slot==0?0:-1;
 /// <summary>
 /// Returns -1 when no branch is equipped in that slot.
 /// </summary>
 public int EquippedBranch(int slot){if(!equipped.TryGetValue(slot,out var value))return -1;return value;}
 /// <summary>
 /// Mastery counts only in the branch that currently holds the keystone.
 /// </summary>
 public bool Mastery(int branch)=>(keystone==branch&&Rank(branch,6)>0);
 /// <summary>
 /// Heroes without a Titles entry have no tree, and the text lookups below return empty strings for
 /// them.
 /// </summary>
 public bool HasTree=>Titles.ContainsKey(hero);
 public string Title(int branch,int row)=>HasTree?Titles[hero][branch][row]:"";
 public string Description(int branch,int row)=>HasTree?Copy[hero][branch][row]:"";
 public string BranchName(int branch){return Branches.TryGetValue(hero,out var branches)?branches[branch]:"";}
 /// <summary>
 /// Rank of the skill filling a slot, or 0 if the slot is empty or maps to no row.
 /// </summary>
 public int SlotRank(int slot){var b=EquippedBranch(slot);var r=RowForSlot(slot);if(b<0||r<0)return 0;return Rank(b,r);}
 /// <summary>
 /// Every rank and every core upgrade costs exactly one point.
 /// </summary>
 public int Spent(){int n=0;foreach(var p in ranks)n+=p.Value;foreach(var p in coreRanks)n+=p.Value;return n;}
 /// <summary>
 /// One point per level after the first: level 10 with six spent leaves 3. The result is clamped so
 /// it never goes negative.
 /// </summary>
 public int Points()=>Mathf.Max(0,level-1-Spent());
 /// <summary>
 /// For angela, paladin and seltavik, branches 1 and 2 pair with the opposite core (1 with 2, 2
 /// with 1); branch 0, and every branch of other heroes, keeps its own core.
 /// </summary>
 public int CoreForBranch(int branch)=>(hero=="angela"||hero=="paladin"||hero=="seltavik")&&branch>0?3-branch:branch;
 /// <summary>
 /// Includes the paired core rank, so core upgrades count toward the eight points a keystone needs.
 /// </summary>
 public int BranchSpent(int branch){int n=CoreRank(CoreForBranch(branch));for(int row=0;row<7;row++)n+=Rank(branch,row);return n;}
 /// <summary>
 /// Checks run in a fixed order and the first failure is the message returned; an empty string
 /// means the purchase is allowed. Row indices are not checked here, so out-of-range rows must be
 /// filtered before calling.
 /// </summary>
 public string Reason(int branch,int row){
  if(Rank(branch,row)>=MaxRank(row))return "Maximum rank reached";
  if(level<MinimumLevel(row))return "Requires level "+MinimumLevel(row);
  // Three ranks in each of rows 0 and 1 plus two paired core ranks make 8, which unlocks the
  // keystone.
  if(row==5&&BranchSpent(branch)<8)return "Spend eight points in this branch first";
  if(row==6&&Rank(branch,5)==0)return "Requires this branch's keystone";
  // Checked last, so a hero with no points still sees a level or keystone message first.
  if(Points()==0)return "Earn another level for a skill point";return "";
 }
 public bool Buy(int branch,int row){
  // Indices are checked before Reason so that its table lookups stay in range.
  if(branch<0||branch>2||row<0||row>6||Reason(branch,row).Length>0)return false;
  // Each purchase also equips the row: buying a skill puts its branch in that slot, and buying a
  // keystone or mastery moves the keystone to this branch.
  ranks[Id(branch,row)]=Rank(branch,row)+1;Equip(branch,row);return true;}
 /// <summary>
 /// Ignored for unowned rows; rows 5 and 6 set the keystone instead of a slot.
 /// </summary>
 public void Equip(int branch,int row){if(Rank(branch,row)==0)return;if(SlotOf(row)>=0)equipped[SlotOf(row)]=branch;if(row==5||row==6)keystone=branch;}
 public string CoreReason(int branch){
  if(branch<0||branch>2)return "Invalid Core skill";if(CoreRank(branch)>=2)return "Core fully upgraded";
  // The first core upgrade needs level 2 and the second needs level 5; two is the cap.
  int required=CoreRank(branch)==0?2:5;if(level<required)return "Requires level "+required;
  if(Points()==0)return "Earn another level for a skill point";return "";
 }
 /// <summary>
 /// Returns false and changes nothing when CoreReason reports a problem.
 /// </summary>
 public bool UpgradeCore(int branch){if(CoreReason(branch).Length>0)return false;coreRanks[branch.ToString()]=CoreRank(branch)+1;return true;}
 /// <summary>
 /// Clears purchases only; hero, level and sustained are kept.
 /// </summary>
 public void Reset(){ranks.Clear();coreRanks.Clear();equipped.Clear();keystone=-1;}
 /// <summary>
 /// Integer keys become strings, so the result holds only string-keyed maps, which is the form
 /// Restore reads back.
 /// </summary>
 public Dictionary<string,object> Snapshot(){
  var r=new Dictionary<string,object>();foreach(var p in ranks)r[p.Key]=p.Value;
  var c=new Dictionary<string,object>();foreach(var p in coreRanks)c[p.Key]=p.Value;var eq=new Dictionary<string,object>();foreach(var p in equipped)eq[p.Key.ToString()]=p.Value;
  return new Dictionary<string,object>{{"ranks",r},{"core_ranks",c},{"equipped",eq},{"keystone",keystone},{"sustained",sustained}};
 }
 public void Restore(Dictionary<string,object> data){
  // Starts from an empty tree, so a null snapshot just leaves everything cleared.
  Reset();if(data==null)return;
  // A sustained value of 1 at level 1 is below its entry of 2, so it falls back to 0.
  sustained=Mathf.Clamp(J.I(data,"sustained"),0,2);if(level<SustainedLevels[sustained])sustained=0;
  var saved=J.Obj(data,"ranks");
  // Ranks are replayed through Buy rather than copied, so each one must pass the level and point
  // checks again, and once points run out the rest are dropped. Rows 0 to 4 go first, row by row
  // across branches.
  for(int row=0;row<5;row++)for(int branch=0;branch<3;branch++){int count=Mathf.Clamp(J.I(saved,Id(branch,row)),0,MaxRank(row));for(int i=0;i<count;i++)Buy(branch,row);}
  var savedCore=J.Obj(data,"core_ranks");
  // Core upgrades come before the keystone rows because they count toward the eight-point keystone
  // requirement.
  for(int branch=0;branch<3;branch++)for(int n=0;n<Mathf.Clamp(J.I(savedCore,branch.ToString()),0,2);n++)UpgradeCore(branch);
  // Keystone rows come last and are bought once each; mastery follows the keystone so that its
  // keystone requirement can hold.
  foreach(int row in new[]{5,6})for(int branch=0;branch<3;branch++)if(J.I(saved,Id(branch,row))>0)Buy(branch,row);
  // Buy equipped every replayed row, so the slots are wiped and rebuilt from the saved choices,
  // keeping a branch only if it is in 0 to 2 and owns the slot's row.
  equipped.Clear();foreach(var pair in J.Obj(data,"equipped")){
   if(int.TryParse(pair.Key,out int slot)){int branch=J.I(pair.Value);int row=RowForSlot(slot);if(branch>=0&&branch<3&&row>=0&&Rank(branch,row)>0)equipped[slot]=branch;}
  }
  // Overrides the keystone that Buy set; it survives only if its branch is in 0 to 2 and owns a
  // keystone rank, otherwise it becomes -1.
  keystone=J.I(data,"keystone",-1);if(keystone<0||keystone>2||Rank(keystone,5)==0)keystone=-1;
 }
}}
