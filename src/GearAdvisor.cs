using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik {
/// <summary>The inventory's resident quartermaster. A bag upgrade is at least as rare as its slot's
/// current item and materially better after that item and a required offhand are considered.</summary>
public static class GearAdvisor {
    public class Recommendation {public string uid,name,slot;public int level,equippedLevel;public float gain;public bool empty;}

    /// <summary>
    /// Weighted single number for ranking; the weights offset scale differences, e.g. power is a
    /// fraction such as .05 (worth 9), while health is raw points (.25 per point, so 4 health are worth 1).
    /// </summary>
    public static float Score(Item item,Hero hero) {
        if(item==null)return 0;
        var attrs=ItemCatalog.Attributes(item);attrs.TryGetValue(hero.stats.primaryAttribute,out int primary);attrs.TryGetValue("vitality",out int vitality);
        return item.EffHealth*.25f+item.EffArmor*3+item.EffPower*180+item.EffHaste*150+primary*1.2f+vitality*.75f;
    }
    public static Recommendation Best(Hero p) {
        Recommendation best=null;float bestGain=0;p.equipped.TryGetValue("weapon",out Item equippedWeapon);p.equipped.TryGetValue("offhand",out Item equippedOffhand);
        foreach(var item in p.backpack){
            // A focus is skipped while a staff is equipped, since the staff occupies the offhand.
            if(!ItemCatalog.Compatible(item,p.kind)||item.kind=="focus"&&equippedWeapon!=null&&equippedWeapon.kind=="staff")continue;
            // A ring is tried in both ring slots, and whichever yields the larger gain wins.
            foreach(string slot in item.slot=="ring"?new[] {"ring_left","ring_right"}:new[] {item.slot}){
                p.equipped.TryGetValue(slot,out Item current);if(current!=null&&item.rarity<current.rarity)continue;
                // An empty slot counts as item level 1 for the level difference.
                int levelGain=item.itemLevel-(current?.itemLevel??1);float currentScore=Score(current,p),score=Score(item,p);
                // A staff replaces the offhand too, so it must outscore weapon plus offhand
                // combined.
                if(item.kind=="staff")currentScore+=Score(equippedOffhand,p);
                // The upgrade must beat the current score by 25% and by at least 3 points; e.g.
                // current 10 needs 13, and current 20 needs 25.
                if(score<Mathf.Max(currentScore*1.25f,currentScore+3))continue;
                // Beyond the score margin, it also needs an empty or zero-score slot, 3 or more
                // item levels, or a higher rarity.
                if(!(current==null||currentScore==0||levelGain>=3||item.rarity>current.rarity))continue;
                // The proposed upgrade keeps its replaced item in the bag. A two-handed
                // upgrade also returns the displaced offhand to the bag. This exact check
                // prevents a bag upgrade that would offer an impossible reversible swap.
                var space=p.backpack.Where(i=>i.uid!=item.uid).ToList();
                var removed=new List<Item>{current};
                if(item.kind=="staff"&&equippedOffhand!=null)removed.Add(equippedOffhand);
                bool fits=true;foreach(var gear in removed.Where(i=>i!=null)) {
                    var at=ItemCatalog.FindSpace(space,gear);if(at.x<0){fits=false;break;}
                    // A probe copy reserves the found cell, so the second returned item cannot
                    // claim the same space.
                    space.Add(new Item {uid=gear.uid+"_probe",kind=gear.kind,w=gear.w,h=gear.h,at=at});
                }
                if(!fits)continue;
                var choice=new Recommendation {uid=item.uid,name=item.name,slot=slot,level=item.itemLevel,
                    equippedLevel=current?.itemLevel??1,gain=score-currentScore,empty=current==null};
                // Returns null when nothing gives a positive gain.
                if(choice.gain>bestGain){best=choice;bestGain=choice.gain;}
            }
        }
        return best;
    }
}
}
