/*
 * Runs the combat and progression side of the game: finding enemies by grid cell, limiting how
 * many foes may attack at once, scaling enemy level, damage and health by stage and difficulty,
 * spawning foes with boss overrides, and handling deaths with XP, kill streaks and scattered
 * drops. It also places and picks pickups, pools projectiles, caps visual effects, saves loadouts
 * and sets up the campaign world. The methods share state through fields such as foes, pickups,
 * projectiles, zones, stage, encounter and beats. Setting enemyFrame to -1 after the enemy set
 * changes makes the next Enemies() call rebuild its cache. BeginTactics resets the attack counters
 * that CanCommit then uses up, so it has to run before foes ask to commit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Gathers the 3x3 block of 64-unit cells around pos. For example, (130,-10) gives cell
        /// (2,-1), so cells x 1..3 and y -2..0 are read. The returned list is the shared field
        /// nearby, which is cleared on every call, so a caller must not keep it across calls.
        /// </summary>
        public List<Foe> NearbyEnemies(Vector2 pos)
        {
            // Enemies() is called first, which rebuilds enemyCells if they are stale this frame,
            // before the lookup.
            Enemies(); nearby.Clear();
            // FloorToInt puts negative coordinates in the right cell: x = -10 maps to cell -1, not
            // the 0 that plain truncation would give.
            Vector2Int cell=new Vector2Int(Mathf.FloorToInt(pos.x/64f),Mathf.FloorToInt(pos.y/64f));
            for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++)
            if(enemyCells.TryGetValue(cell+new Vector2Int(dx,dy),out var list))nearby.AddRange(list);
            return nearby;
        }
        /// <summary>
        /// Recounts the attack budget from zero. Each foe within 650 units that is attacking or
        /// charging takes one slot, a boss takes two, and a ranged foe also takes a shooter slot.
        /// </summary>
        void BeginTactics()
        {
            activeAttacks=0;activeShooters=0;
            if(hero==null)return;
            // Only on-screen attackers count — rushing across the map never locks a fight.
            foreach(Foe f in Enemies())
            {
                // Compares squared distances (650² = 422500), which avoids a square root for every
                // foe.
                if((f.Position-hero.Position).sqrMagnitude>650f*650f)continue;
                if(f.state!=FoeState.Attack && !f.Charging)continue;
                activeAttacks+=f.boss?2:1;
                if(f.Ranged)activeShooters++;
            }
        }

        /// <summary>
        /// A boss skips the budget, needs only line of sight and takes no slot. Other foes are
        /// refused when a ranged foe meets two active shooters, when attacks reach 3 (4 on
        /// difficulty 2), or when sight is blocked. An accepted foe takes its slots at once, so
        /// later callers see the smaller budget. Example: on difficulty 1 with 2 attacks active, a
        /// foe is accepted and the count becomes 3; the next melee foe is refused.
        /// </summary>
        public bool CanCommit(Foe f)
        {
            if(f.boss)return world.ClearSight(f.Position,hero.Position);
            int limit=Prefs.difficulty==2?4:3;
            if(f.Ranged && activeShooters>=2)return false;
            if(activeAttacks>=limit)return false;
            if(!world.ClearSight(f.Position,hero.Position))return false;
            activeAttacks++;if(f.Ranged)activeShooters++;
            return true;
        }
        /// <summary>
        /// Picks the target in this order: the hovered live foe, a live true boss, the last foe
        /// struck within 2.5 unscaled seconds, then whatever TrackedBoss found (an elite, a
        /// mini-boss or null). Unscaled time keeps that window the same length under time scaling.
        /// </summary>
        public Foe TargetFrame()
        {
            if(hoveredFoe!=null&&!hoveredFoe.dead)return hoveredFoe;
            Foe b=TrackedBoss();
            if(b!=null&&b.boss)return b;
            if(lastStruck!=null&&!lastStruck.dead&&Time.unscaledTime-lastStruckTime<2.5f)return lastStruck;
            return b;
        }
        /// <summary>
        /// A live boss field wins. Otherwise the mini-boss or elite nearest the hero by squared
        /// distance is chosen, and the result is null when there is none.
        /// </summary>
        public Foe TrackedBoss()
        {
            if(boss!=null&&!boss.dead)return boss;
            Foe nearest=null;
            foreach(Foe f in Enemies())if((GameData.IsMiniBoss(f.kind)||f.elite)&&(nearest==null||
                (f.Position-hero.Position).sqrMagnitude<(nearest.Position-hero.Position).sqrMagnitude))nearest=f;
            return nearest;
        }
        /// <summary>
        /// While beats remain, the base level comes from the current beat's enemy_level lookup,
        /// with stage*5+1 passed in; past the last beat it is stage*5+5. A stage-5 boss returns 30,
        /// or 34 on difficulty 2, before the 33 cap is applied. Difficulty 0–1 limits the level to
        /// hero level +1 (+2 for bosses). Example: stage 3 past the last beat, difficulty 0, hero
        /// level 12 gives 20, then min(20,13) = 13.
        /// </summary>
        int EnemyLevel(bool isBoss)
        {
            int baseLevel=encounter<beats.Count?J.I(J.Obj(beats[encounter]),"enemy_level",stage*5+1):stage*5+5;
            if(isBoss&&stage==5)return Prefs.difficulty==2?34:30;
            if(Prefs.difficulty<=1&&hero!=null)baseLevel=Mathf.Min(baseLevel,hero.level+(isBoss?2:1));
            return Mathf.Min(33,baseLevel+(Prefs.difficulty==2?2:0));
        }
        // The level the player should be fighting and farming at.
        public int LootLevel()
        {
            // The cap of 30 keeps difficulty 2's +2 out of loot; for example, enemy level 33 gives
            // loot level 30.
            return Mathf.Min(30,EnemyLevel(false));
        }
        /// <summary>
        /// Deadnet runs scale by depth through both curves, and slam runs by round*3 with a minimum
        /// of 1. Otherwise damage rises 3.5% per enemy level above 1, using the boss level while a
        /// boss is alive. Example: difficulty 1, hero level 8, enemy level 9 gives catchUp
        /// lerp(.72,1,.5) = .86, times 1.28, which is about 1.10.
        /// </summary>
        public float DamageScale()
        {
            if(deadnet!=null)return EndgameData.Curve("damage",deadnet.depth)*DeadnetDamageScale(deadnet.depth);
            if(slam!=null)return EndgameData.Curve("damage",Mathf.Max(1,slam.round*3));
            int level=hero!=null?hero.level:1;
            // On the easier settings a low-level hero takes less damage. Easy keeps a stronger mercy floor.
            float catchUp=Prefs.difficulty<=1?Mathf.Lerp(0.72f,1f,Mathf.Clamp01((level-1)/14f)):1f;
            return (1f+.035f*(EnemyLevel(boss!=null&&!boss.dead)-1))*catchUp;
        }
        /// <summary>
        /// On difficulty 0–1, health ramps from .82 to 1 across hero levels 1–10, then grows 4% per
        /// stage after the first. Example: level 1 at stage 3 gives .82 × 1.08 ≈ .886.
        /// </summary>
        float HealthScale()
        {
            int level=hero!=null?hero.level:1;
            return (Prefs.difficulty<=1?Mathf.Lerp(.82f,1f,Mathf.Clamp01((level-1)/9f)):1f)*(1f+Mathf.Max(0,stage-1)*.04f);
        }
        /// <summary>
        /// Maps kind aliases first, and any kind without a profile becomes wolf. The foe is moved
        /// onto the nearest walkable spot before Setup receives its level from EnemyLevel.
        /// </summary>
        public Foe SpawnEnemy(string kind,Vector2 pos,bool isBoss=false)
        {if(kind=="boss")kind="patchwork_titan";if(kind=="warden")kind="bear";if(!GameData.Profiles.ContainsKey(kind))kind="wolf";
            GameObject go=new GameObject("Foe_"+kind);go.transform.SetParent(actorsRoot,false);
            Foe f=go.AddComponent<Foe>();f.Position=world.NearestWalkable(pos);f.Setup(this,kind,isBoss,EnemyLevel(isBoss));
            if(isBoss)
            {
                // Storing the foe in boss makes TrackedBoss, TargetFrame and DamageScale treat it
                // as the boss.
                boss=f;
                // Short Con gives the Warden its own health.
                if(stage==0&&kind=="bear")f.maxHp=J.B(chapter,"short_con",false)?CampaignGen.ComicWardenHealth:3800f;
                // Later chapter bosses get fixed health values.
                if(stage>=2&&kind!="codebreaker"&&!f.IsFinale)f.maxHp=new[]{2900f,3100f,4000f,6000f}[stage-2];
                if(stage>=2)f.displayName=GameData.BossNames[stage];
                // The alternate timeline replaces each story enemy with its counterpart.
                if(AlternateTimeline.Active(chosen)&&deadnet==null&&slam==null)f.displayName=AlternateTimeline.BossName(stage);
                // hp is set only after every maxHp override so the boss starts at full health.
                f.hp=f.maxHp;
            }
            // Every spawn from stage 4 on gets +3 armor, bosses and mini-boss kinds included.
            if(stage>=4)f.armor+=3;
            // Ordinary foes gain 3.8% health per level above 1, times HealthScale. Example: level
            // 11 at stage 3 on difficulty 2 gives 1.38 × 1.08 ≈ 1.49. Mini-boss kinds keep the
            // health Setup gave them.
            if(!isBoss&&!GameData.IsMiniBoss(kind)){
                f.maxHp*= (1f+(f.level-1)*.038f)*HealthScale();
                // Until chapter 6 the outer enemies are kept survivable so the heroes are not one-shot
                // leaving the spawn; chapter 6 restores their full, tougher values.
                if(stage==5&&deadnet==null&&slam==null&&!InHaven)f.maxHp*=Foe.FinalChapterHealthScale*Foe.FinalChapterHeroHealthScale(chosen);f.hp=f.maxHp;}
            // Marks the enemy cache stale so the next Enemies() call includes this foe.
            foes.Add(f);enemyFrame=-1;
            return f;
        }
        /// <summary>
        /// Each special mode has its own recovery. A normal run rebuilds the stage and returns to
        /// the same beat at full health.
        /// </summary>
        public void RestartEncounter()
        {
            if(world==null){ShowMenu();return;}
            if(deadnet!=null){DeadnetRevive();return;}
            if(slam!=null){SlamReboot();return;}
            if(InHaven){Resume();return;}
            // The hero state and beat index are captured before BuildStage and applied again after
            // it.
            var snapshot=hero.Snapshot();int spot=encounter;
            BuildStage();hero.Restore(snapshot);hero.hp=hero.maxHp;
            // Clamping to beats.Count-1 keeps the index inside the rebuilt beat list.
            encounter=Mathf.Min(spot,beats.Count-1);objective=Instruction(encounter);
            // Places the hero 150 units to the left of the objective, snapped to walkable ground.
            hero.Position=world.NearestWalkable(ObjectivePosition()+new Vector2(-150,0));SnapCamera();EnterPlay();
        }
	        /// <summary>
	        /// In deadnet, the player leaves only after the chest is opened and either deadnetAfter
	        /// reaches 4 seconds (automated runs) or 1.5 unscaled seconds have passed since
	        /// opening. Otherwise the portal works only in Play mode after every beat is done.
	        /// </summary>
	        public void EnterPortal()
	        {if(deadnet!=null){if(mode==GameMode.Play&&deadnet.chestOpened&&(automated?deadnetAfter>=4f:Time.unscaledTime-deadnet.chestClock>1.5f))LeaveDeadnet();return;}
	            if(mode!=GameMode.Play||encounter<beats.Count)return;sound.Play("portal");SaveLoadout(true);
	            // Stage 3 plays two stories in a row unless build_farm is already pending.
	            if(stage==3&&Prefs.pendingStory!="build_farm"){ShowStory("surrender",()=>ShowStory("build_farm",AfterChapterStory));return;}
	            // The stage index is clamped to 0–5 so it stays inside the story table.
	            ShowStory(ChapterStories[Mathf.Clamp(stage,0,5)],AfterChapterStory);
	        }
        void AfterChapterStory()
        {
            if(stage>=5)
            {
                // The campaign grants class power without bypassing level: promote an under-levelled
                // finisher to level 30 before the win screen.
                if(hero!=null&&hero.level<30){
                    // Adds up XpNeeded for each level from the current one up to 29, then grants
                    // that sum minus the current xp plus 1. For example, a hero at level 28 with
                    // 100 xp gets XpNeeded(28) + XpNeeded(29) - 99.
                    int missing=0;
                    for(int l=hero.level;l<30;l++)missing+=GameData.XpNeeded(l);
                    hero.GainXp(missing-hero.xp+1);
                    Toast("BREAKLINE VETERAN • promoted to level "+hero.level+" for the endgame");
                }
                // The run ends with the credits, then Overclock is unlocked.
                Prefs.campaignComplete=true;Prefs.fullCampaignCompleted=true;Prefs.stage=0;Prefs.encounter=0;SaveLoadout(true);
                // The nested callbacks chain the credits, the unlock story and the completion
                // screen; the unlock flag is saved only when the last one runs.
                ShowStory("credits",()=>{ShowStory("overclock_unlock",()=>{
                    Prefs.overclockUnlocked=true;Prefs.Save();mode=GameMode.Complete;menus.ShowComplete();});});
                return;
            }
            NextChapter();
        }

        void NextChapter()
        {
            // The next stage and the hero snapshot are saved before the card is shown. The stage
            // field itself changes only in the card's callback.
            var snapshot=hero.Snapshot();int next=stage+1;Prefs.stage=next;Prefs.encounter=0;Prefs.loadouts[chosen]=snapshot;Prefs.Save();
            mode=GameMode.StageCard;
            menus.ShowStageCard(next,ChapterTitle(next),()=>
            {
                // The rebuild runs after stage is updated so the new chapter is built, and the
                // hero comes back at full health.
                stage=next;BuildStage();hero.Restore(snapshot);hero.hp=hero.maxHp;EnterPlay();
                // stage is zero-based, so stage+1 is shown.
                Toast("CHAPTER "+(stage+1)+" • "+GameData.StageNames[stage]);
                if(!automated)
                {
                    // Automated runs skip this, so they never enter a haven.
                    if(stage==3)DiscoverCapital();
                    else EnterHaven(false,stage>3&&CapitalAvailable?"capital":"arlington");
                }
            });
        }
	        /// <summary>
	        /// When the hero dies, mode hooks run and then Dead mode starts with a 1.4-second
	        /// timer. Practice, deadnet and slam kills return before any campaign XP or drops.
	        /// </summary>
	        public void ActorDied(Actor actor)
	        {enemyFrame=-1;sound.Play("death");if(actor.isPlayer){if(deadnet!=null)DeadnetDied();if(slam!=null)SlamDied();mode=GameMode.Dead;deathTimer=1.4f;return;}
	            // When the beats have run out, an empty dictionary is used, so the XP lookups
	            // below get their passed defaults.
	            var dead=(Foe)actor;if(dead.practice){hero?.OnKill(dead);hero?.EndgameKill(dead);LookoutPracticeKill();return;}var beat=encounter<beats.Count?J.Obj(beats[encounter]):new Dictionary<string,object>();
                hero?.OnKill(dead);hero?.EndgameKill(dead);
                // During the finale, dead mutations and identity nodes are reported back to the
                // boss.
                if(boss!=null&&boss.IsFinale){if(dead.finaleMutation)boss.MutationDied(dead);if(dead.identityNode)boss.IdentityNodeDied();}
	            if(deadnet!=null){DeadnetKilled(dead);CountKill();return;}if(slam!=null){SlamKilled(dead);CountKill();return;}
	            if(dead.kind=="signal_relay"&&role=="relay"&&wavesLeft>0){wavesLeft=0;Toast("RELAY DESTROYED • Reinforcements cut off");}
            bool isBoss=dead==boss;bool mini=GameData.IsMiniBoss(dead.kind)||dead.elite;
            // A boss uses boss_xp (30 passed in), a mini-boss half its profile xp, and other foes
            // enemy_xp (4 passed in). Fodder halves this with a floor of 1: 4 becomes 2 and 1
            // stays 1.
            int xp=isBoss?J.I(beat,"boss_xp",30):GameData.IsMiniBoss(dead.kind)?dead.profile.xp/2:J.I(beat,"enemy_xp",4);
            hero.GainXp(KillXp(dead.fodder?Mathf.Max(1,xp/2):xp,isBoss|mini));
            if(GameData.IsMiniBoss(dead.kind))StoryMiniBossDefeated(dead.kind);
            ComicDefeated(dead);CountKill();
            Vector2 origin=dead.Position;
            // Picks a random direction at a distance between half and all of the given value, so
            // Scatter(70) lands 35–70 units from the death point.
            Vector2 Scatter(float distance){return origin+V.FromAngle(Random.value*Mathf.PI*2)*Random.Range(distance*.5f,distance);}
            // Gold drops with probability Density; mini-bosses and elites always drop it.
            if(Random.value<Density||mini)Drop(Scatter(70),"gold",0,null,origin);
            if(mini){for(int i=0;i<6;i++)Drop(Scatter(130),"gold",0,null,origin);}   // elites are pure gold
            // The health globe chance is 100% for bosses and mini-bosses, 6% for fodder and 12%
            // otherwise.
            float globeChance=isBoss||mini?1f:dead.fodder?.06f:.12f;
            if(Random.value<globeChance)Drop(Scatter(90),"globe",0,null,origin);
            if(mini)Drop(Scatter(110),"globe",0,null,origin);                        // and a double globe
            // HP potions are a good find, not litter that crowds out the loot it stands in for.
            if(!dead.fodder&&Random.value<.20f&&PotionSpace(origin))Drop(Scatter(90),"health",0,null,origin);
            // The stage's equipment chance is scaled by Density and halved for fodder. Mini-bosses
            // and elites always drop equipment; bosses are left out here because they get their
            // own set below.
            float chance=ItemCatalog.EquipmentChance(stage)*Density*(dead.fodder?.5f:1f);
            if(!isBoss&&(Random.value<chance||mini))Drop(Scatter(100),"equipment",
                ItemCatalog.RollRarity(mini,false,stage,hero.level),null,origin);
            if(isBoss)
            {
                // A boss drops 10 gold, one piece rolled with the boss flag and two rolled with
                // the first flag set.
                for(int i=0;i<10;i++)Drop(Scatter(170),"gold",0,null,origin);
                Drop(Scatter(120),"equipment",ItemCatalog.RollRarity(false,true,stage,hero.level),null,origin);
                for(int i=0;i<2;i++)Drop(Scatter(150),"equipment",ItemCatalog.RollRarity(true,false,stage,hero.level),null,origin);
                // Unseals the arena and sets bossDefeated before the remaining foes are cleared.
                bossDefeated=true;world.SealArena(false);ImpactShake(1f);Toast(dead.displayName+" DEFEATED");
                // "Arena clear" — no orphaned copies or rifts survive to hit the Hero after the boss falls.
                foreach(Foe other in new List<Foe>(Enemies()))if(other!=dead)other.TakeDamage(100000,dead.Position,false);foreach(var z in zones)if(z!=null&&z.hostile)z.Expire();
            }
        }
	        /// <summary>
	        /// Each kill renews its window: 1.5 seconds for the streak and 0.12 seconds for the
	        /// burst. A chain goes on while the gaps between kills stay shorter than the window.
	        /// </summary>
	        void CountKill()
	        {
	            streak=streakClock>0?streak+1:1;streakClock=1.5f;
	            burst=burstClock>0?burst+1:1;burstClock=.12f; // kills close together stack
	        }
	        void TickStreak(float dt)
	        {
	            // When the burst window runs out, burst is left as it is; the next CountKill
	            // restarts it at 1 because burstClock is no longer positive.
	            if(burstClock>0f&&(burstClock-=dt)<=0f)
	            {
	                if(burst>=5)
	                {
	                    // Example: 5 kills at stage 2 with Density 1 give 5 × 6 × 2.2 = 66 XP.
	                    int bonus=Mathf.RoundToInt(burst*6*(1+stage*.6f)*Density);
	                    hud.Streak("PULVERIZED!",burst+" kills in one blow  •  +"+bonus+" XP");
	                    sound.Play("massacre");hero.GainXp(bonus);
	                }
	            }
            // Returns early while the streak window is still running.
            if(streakClock<=0f)return;
            if((streakClock-=dt)>0f)return;
            if(streak>=6)
            {
                // The bonus is min(s(s-3)/2, 12s), scaled. A streak of 10 at stage 0 gives
                // min(35,120) = 35. At 30 the quadratic term (405) is capped at 360.
                int bonus=Mathf.RoundToInt(Mathf.Min(streak*(streak-3)*.5f,streak*12)*(1+stage*.6f)*Density);
                hud.Streak(streak>=20?"SAVAGE MASSACRE!":streak>=12?"MIGHTY MASSACRE!":"MASSACRE!",
                    streak+" kills  •  +"+bonus+" XP");
                sound.Play("massacre");hero.GainXp(bonus);
            }
            // A streak below 6 ends with no reward.
            streak=0;
        }
        // The campaign's introductory world carries only two HP potions so they read as rewards,
        // not litter; later dungeons keep the ordinary rate.
        bool PotionSpace(Vector2 at)
        {
            // Stages other than 0 always allow a potion. Stage 0 counts unopened health pickups
            // within 750 units and allows one only when fewer than 2 are found.
            if(stage!=0)return true;int near=0;
            foreach(Pickup p in pickups)if(p!=null&&p.kind=="health"&&!p.opened&&
                Vector2.Distance(p.Position,at)<750f)near++;
            return near<2;
        }
        /// <summary>
        /// Equipment, chests and health are spread out. Up to 96 candidates are tried on a spiral
        /// that turns 2.39996 radians per attempt with radius √attempt × 38 (attempt 4 gives 76).
        /// Each candidate must be walkable, in sight of the first spot and at least 72 units from
        /// similar unopened pickups. If none fits, the first walkable spot is used.
        /// </summary>
        public Pickup Drop(Vector2 pos,string kind,int rarity=0,Item item=null,Vector2? from=null)
        {
            Vector2 place=world.NearestWalkable(pos);
            if(kind=="equipment"||kind=="chest"||kind=="health")for(int attempt=0;attempt<96;attempt++)
            {
                Vector2 candidate=attempt==0?place:world.NearestWalkable(pos+V.FromAngle(attempt*2.39996f)*Mathf.Sqrt(attempt)*38f);
                if(!world.Walkable(candidate)||!world.ClearSight(place,candidate))continue;
                bool occupied=false;foreach(Pickup other in pickups)if(other!=null&&!other.opened&&(other.kind=="equipment"||other.kind=="chest"||other.kind=="health")
                    &&Vector2.Distance(candidate,other.Position)<72f)occupied=true;
                if(!occupied)
                {
                    place=candidate;
                    break;
                }
            }
            // A rolled piece is already filtered by ItemCatalog's chapter curve; this keeps matching
            // one-off finds (the boss bonus) on the same rules.
            if(kind=="equipment"&&item==null&&hero!=null)
            {int tier=ItemCatalog.MinimumRarity(stage,hero.level);rarity=ItemCatalog.Eligible(Mathf.Max(rarity,tier),hero.level);}
            // Equipment with no item is raised to the stage's minimum tier and passed through
            // Eligible for the hero's level. The pickup is registered and returned so callers can
            // change it.
            Pickup p=Pickup.Create(this,actorsRoot,place,kind,rarity,item,from);pickups.Add(p);return p;
        }
        /// <summary>
        /// Passes the item, so the tier adjustment in Drop does not apply.
        /// </summary>
        public void DropItem(Vector2 pos,Item item){Drop(pos,"equipment",item.rarity,item);}
        public Pickup PortalPickup(){foreach(Pickup p in pickups)if(p!=null&&p.kind=="portal")return p;return null;}
        /// <summary>
        /// Only pickups within 100 units count. A candidate inside a band of the best distance (40
        /// when priorities differ, 12 when equal) wins only with higher Priority, or with equal
        /// priority and a strictly shorter distance; a candidate more than a band closer always
        /// wins. Example: best at 50 with priority 1, candidate at 80 with priority 2, band 40, so
        /// the candidate wins.
        /// </summary>
        public Pickup NearInteractable()
        {
            if(hero==null)return null;Pickup best=null;float bestDistance=100f;
            foreach(Pickup pickup in pickups)
            {
                if(pickup==null||!pickup.Interactive)continue;
                float distance=Vector2.Distance(hero.Position,pickup.Position);
                if(distance>=100f)continue;
                if(best!=null)
                {
                    float tie=pickup.Priority!=best.Priority?40:12;
                    if(distance>bestDistance+tie||(Mathf.Abs(distance-bestDistance)<=tie&&(pickup.Priority<best.Priority
                        ||(pickup.Priority==best.Priority&&distance>=bestDistance))))continue;
                }
                // A cache or gate tucked behind an obstacle is not within reach of this press, even
                // though it is close in world space.
                if(!world.ClearSight(hero.Position,pickup.Position))continue;
                best=pickup;bestDistance=distance;
            }return best;
        }
        public void Interact()
        {if(mode!=GameMode.Play||hero==null||hero.dead)return;NearInteractable()?.Collect();}
        /// <summary>
        /// Picks the nearest landed, interactive equipment in sight within 100 units, by distance
        /// only.
        /// </summary>
        public Pickup NearLoot()
        {
            if(hero==null)return null;Pickup best=null;float bestDistance=100f;
            foreach(Pickup pickup in pickups)
            {
                if(pickup==null||!pickup.Interactive||!pickup.Landed||pickup.kind!="equipment")continue;
                float distance=Vector2.Distance(hero.Position,pickup.Position);
                if(distance>=bestDistance||!world.ClearSight(hero.Position,pickup.Position))continue;
                best=pickup;bestDistance=distance;
            }return best;
        }
        /// <summary>
        /// Returns true only when a piece of loot was collected.
        /// </summary>
        public bool TryPadLoot()
        {
            if(mode!=GameMode.Play||hero==null||hero.dead||!CombatReady)return false;
            var loot=NearLoot();if(loot==null)return false;loot.Collect();return true;
        }
	        /// <summary>
	        /// Reuses the first inactive projectile or creates one and adds it to the pool. Nothing
	        /// here removes projectiles, so the pool only grows.
	        /// </summary>
	        public Projectile Shoot(Vector2 pos,Vector2 direction,float damage,bool hostile,int variant,bool critical,string source)
	        {Projectile p=null;foreach(var candidate in projectiles)if(!candidate.active){p=candidate;break;}
	            if(p==null){p=Projectile.Create(this,combatRoot);projectiles.Add(p);}p.Launch(pos,direction,damage,hostile,variant,critical,source);
	            if(!hostile&&source=="angela"&&hero!=null&&hero.kind=="angela")p.SetVisualOrigin(hero.CastOrigin);return p;}
        /// <summary>
        /// Registers each zone. FriendlyZones builds a new list of live non-hostile zones with the
        /// given style on every call.
        /// </summary>
        public DamageZone Zone(Vector2 pos,float radius,float damage,float delay,float duration,bool hostile,string style,string element=null)
        {var zone=DamageZone.Create(this,combatRoot,pos,radius,damage,delay,duration,hostile,style,element);zones.Add(zone);return zone;}
        public List<DamageZone> FriendlyZones(string style){var result=new List<DamageZone>();foreach(var zone in zones)if(zone!=null&&!zone.hostile&&zone.style==style&&zone.duration>0)result.Add(zone);return result;}
        public void RegisterHazard(FinaleHazard h){hazards.Add(h);}
        // Replacing a phase must replace everything it introduced, including disposable hazards.
        public void ClearHostileThreats(Foe keep)
        {foreach(var p in projectiles)if(p.active&&p.Hostile)p.Retire();foreach(var z in zones)if(z!=null&&z.hostile)z.Expire();
            // Hazards are destroyed and the list is cleared, and the pending portal count is reset
            // with them.
            foreach(var h in hazards)if(h!=null)Destroy(h.gameObject);hazards.Clear();
            // Iterates over a copy because foes is changed inside the loop; only keep survives,
            // and the enemy cache is marked stale.
            FinaleHazard.PendingPortals=0;foreach(Foe f in new List<Foe>(Enemies()))if(f!=keep){foes.Remove(f);Destroy(f.gameObject);}enemyFrame=-1;}
        /// <summary>
        /// Skipped when 45 sparks are live, or when 4 existing sparks are already within 80 units,
        /// so hits on one spot don't pile up effects.
        /// </summary>
        public void Burst(Vector2 pos,float radius,Color color,float duration,int tile=2,float angle=0)
        {
            if(Spark.live>=45||combatRoot==null)return;
            int local=0;foreach(Spark other in sparks)if(other!=null&&((Vector2)other.transform.position-pos).sqrMagnitude<80f*80f&&++local>=4)return;
            sparks.Add(Spark.Create(this,combatRoot,pos,radius,color,duration,tile,angle));
        }
        /// <summary>
        /// This effect allows up to 90 live sparks. The offset comes from the caster's CastOrigin,
        /// or aim × 20 raised by 61 when there is no caster, and the spark follows the caster.
        /// </summary>
        public void CastEffect(Vector2 pos,Vector2 aim,string who,float time,Actor caster)
        {
            if(Spark.live>=90||combatRoot==null)return;bool sky=who=="angela"||who=="lyra";
            Vector2 offset=caster!=null?caster.CastOrigin-pos:aim*20+new Vector2(0,61);
            Color color=who=="angela"?V.Hex("80eaff"):who=="paladin"?new Color(1,.78f,.38f):sky?new Color(.65f,.5f,1):new Color(1,.48f,.12f);
            sparks.Add(Spark.Create(this,combatRoot,pos+offset,who=="wolf"||who=="bear"?22:34,color,time+.04f,sky?5:4,0,true,caster,offset));
        }
        /// <summary>
        /// Skipped when motion effects are off or the body has no sprite. It is tinted with the
        /// hero's accent or a fixed orange, with .45 passed in.
        /// </summary>
        public void Afterimage(Actor actor)
        {
            if(!Prefs.motionEffects)return;
            var body=actor.transform.Find("Body")?.GetComponent<SpriteRenderer>();if(body==null||body.sprite==null)return;
            echoes.Add(SeltaVik.Afterimage.Create(combatRoot,body,V.A(actor is Hero h?h.stats.accent:new Color(1,.5f,.25f),.45f)));
        }
        public void DamageNumber(Vector2 pos,int amount,bool critical,bool friendly,bool heavy,EntityId actorId)
        {
            labels.Spawn(pos,amount,critical,friendly,heavy,actorId);
        }
        public void Toast(string message){hud.Toast(message);}
        /// <summary>
        /// A deferred save starts the 2-second timer only on the first dirty call, so repeated
        /// calls don't push the save back. An immediate save writes at once and clears the dirty
        /// flag.
        /// </summary>
        public void SaveLoadout(bool immediate=false)
        {
            if(hero==null)return;
            if(!immediate){if(!saveDirty)saveTimer=2f;saveDirty=true;return;}
            saveDirty=false;Prefs.loadouts[chosen]=hero.Snapshot();Prefs.chosenClass=chosen;Prefs.Save();
        }
        /// <summary>
        /// Saves on quit unless the game is still in Boot mode.
        /// </summary>
        void OnApplicationQuit(){StopRumble();if(hero!=null&&mode!=GameMode.Boot)SaveLoadout(true);}
        /// <summary>
        /// Losing focus stops rumble and pauses play, except in automated runs.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if(focused)return;
            StopRumble();
            if(!automated&&mode==GameMode.Play)ShowPause();
        }
        void OnDisable(){StopRumble();}

        /// <summary>
        /// Gives null past the last beat, unlike the empty dictionary that ActorDied uses.
        /// </summary>
        Dictionary<string,object> Beat=>encounter<beats.Count?J.Obj(beats[encounter]):null;
        /// <summary>
        /// Density scales the gold, equipment and streak rewards.
        /// </summary>
        float Density=>J.F(chapter,"reward_density",1f);
	        /// <summary>
	        /// Keeps one seed per stage in Prefs.seeds under the stage number as a string. A
	        /// missing or zero entry gets a new seed, which is saved, so a stage's layout stays the
	        /// same across sessions.
	        /// </summary>
	        public int SeedFor(int s){string key=s.ToString();if(Prefs.seeds.TryGetValue(key,out object v)&&J.I(v)!=0)return J.I(v);int seed=CampaignGen.NewSeed();Prefs.seeds[key]=seed;Prefs.Save();return seed;}
	        void BuildCampaignWorld()
	        {
	            // Composes the chapter from the stage seed, then applies the alternate timeline
	            // changes to it before the beats are read.
	            chapterSeed=SeedFor(stage);chapter=CampaignGen.Compose(stage,chapterSeed);
	            if(AlternateTimeline.Active(chosen))AlternateTimeline.Apply(chapter,stage);
	            // The World object is created under levelRoot; DecorateAnnex runs for every stage
	            // after the venue or district is built.
	            beats=J.Arr(chapter,"beats");var worldObject=new GameObject("World");worldObject.transform.SetParent(levelRoot,false);world=worldObject.AddComponent<World>();
	            // Chapters 1-2 keep the familiar arena styling; later chapters build a district.
	            if(stage<2){world.BuildVenue(stage==1,chapterSeed);if(stage!=0)world.AddAnnex(chapter);}
	            else world.BuildDistrict(chapter,stage);world.DecorateAnnex(chapter);
	            // The narrative is loaded only once and reused on later builds.
	            story=story??Json.Load("narrative/boss_story70");
	        }
	        /// <summary>
	        /// Resets side-objective state. For each annex bonus mission it builds a key such as
	        /// "2:bonus:3" and skips claimed keys and rooms outside the zone list. When there is no
	        /// annex (annexFirstZone &lt; 0), no bonus pickups are placed.
	        /// </summary>
	        void SetupCampaignExtras()
	        {
	            nodesDone.Clear();nodesTotal=0;sideActive="";conTravel=conBeatTime=0;conSpawns=0;conLastPosition=hero!=null?hero.Position:Vector2.zero;
	            // Claimed annex optionals stay off the map, so the same room is never farmed twice.
	            var bonus=J.Arr(chapter,"annex_bonus");
	            if(world.annexFirstZone>=0)foreach(object item in bonus){var mission=J.Obj(item);string key=stage+":bonus:"+J.I(mission,"mission");
	                if(Prefs.claimed.Contains(key))continue;int zoneIndex=world.annexFirstZone+J.I(mission,"room");if(zoneIndex>=world.zones.Count)continue;var zone=world.zones[zoneIndex];
	                var reward=Pickup.Create(this,actorsRoot,world.NearestWalkable(Iso.World(zone.at)),"bonus");reward.title="OPTIONAL / "+J.S(mission,"name","").ToUpperInvariant();reward.key=key;reward.mode=J.S(mission,"mode","");pickups.Add(reward);}
	        }
        /// <summary>
        /// A beat with no expansion_id needs no entry. A comic69 beat records its mission as the
        /// current district mission and needs none. Other beats need entry when the stored mission
        /// differs.
        /// </summary>
        bool NeedsEntry(Dictionary<string,object> beat)
        {
            if(beat==null||!J.Has(beat,"expansion_id"))return false;
            if(J.B(beat,"comic69",false)){Prefs.districtMission=J.S(beat,"mission_id","");return false;}
            return Prefs.districtMission!=J.S(beat,"mission_id","");
        }
        /// <summary>
        /// Returns the first lift pickup, or null.
        /// </summary>
        Pickup Lift(){foreach(Pickup pickup in pickups)if(pickup!=null&&pickup.kind=="lift")return pickup;return null;}
    }
}
