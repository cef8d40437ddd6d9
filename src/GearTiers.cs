using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
/// <summary>Account-paid ranks for high-rarity gear. The gear's unique effects and set remain
/// unchanged. Materials are consumed immediately, and a share of the invested materials is
/// refunded when the item is salvaged.</summary>
public static class GearTiers {
    private static Dictionary<string,object> cfg;
    /// <summary>
    /// Config is read once and cached for the life of the process.
    /// </summary>
    public static Dictionary<string,object> Config => cfg??(cfg=EndgameData.Obj("upgrades"));
    public static int MaxTier => J.I(Config,"max_tier",3);
    public static int MinRarity => J.I(Config,"min_rarity",3);
    public static int MinLevel => J.I(Config,"min_item_level",30);
    /// <summary>
    /// The tier is clamped into the array, so tiers past the end reuse the last bonus; an empty
    /// array gives 0.
    /// </summary>
    public static float Bonus(int tier) {var values=J.Arr(Config,"bonus");return values.Count==0?0:J.F(values[Mathf.Clamp(tier,0,values.Count-1)]);}
    /// <summary>
    /// The names cover only three tiers; tiers above 3 show as Tier III.
    /// </summary>
    public static string TierName(int tier)=>tier<=0?"Tier 0":"Tier "+new[] {"I","II","III"}[Mathf.Clamp(tier,1,3)-1];
    public static bool Eligible(Item item)=>item!=null&&item.rarity>=MinRarity&&item.itemLevel>=MinLevel;
    public static string SlotClass(Item item){
        if(item.slot=="weapon")return "weapon";
        return item.slot=="head"||item.slot=="body"||item.slot=="hands"||item.slot=="feet"||item.slot=="belt"?"armor":"accessory";
    }
    public static int StepCost(Item item,int tier){
        if(tier<1||tier>MaxTier)return 0;
        // Tier n costs entry n-1 of the slot class array; a missing entry costs 0.
        var costs=J.Arr(J.Obj(Config,"costs"),SlotClass(item));return costs.Count<tier?0:J.I(costs[tier-1]);
    }
    public static int CostTo(Item item,int tier) {int total=0;for(int i=1;i<=Mathf.Min(tier,MaxTier);i++)total+=StepCost(item,i);return total;}
    public static string Why(Item item) {
        if(item==null)return "No item";
        if(item.rarity<MinRarity)return "Only Legendary, Mythic and Perfected gear takes tiers";
        if(item.itemLevel<MinLevel)return "Item level "+MinLevel+" required";
        return item.tier>=MaxTier?"Tier III is the final upgrade":"";
    }
    public static bool Upgrade(Item item,out string message) {
        // Why returns an empty string exactly when the item can be upgraded.
        message=Why(item);if(message.Length>0)return false;
        int cost=StepCost(item,item.tier+1);if(EndgameAccount.Materials<cost){message="Need "+cost+" materials (you have "+EndgameAccount.Materials+", "+(cost-EndgameAccount.Materials)+" short)";return false;}
        // Invested tracks paid materials so salvage can refund a share of them.
        EndgameAccount.Materials-=cost;item.tier++;item.invested+=cost;message=item.name+" is now "+TierName(item.tier)+" (+"+Mathf.RoundToInt(Bonus(item.tier)*100)+"% base stats)";
        Milestone(item.tier);return true;
    }
    private static void Milestone(int tier) {
        // The milestones list is stored back into the account only when it is new, so later Adds
        // persist.
        var account=EndgameAccount.Data();var achieved=J.Arr(account,"tier_milestones");if(!account.ContainsKey("tier_milestones"))account["tier_milestones"]=achieved;
        // Each milestone pays out once per account: when a reward matches the new tier and its key
        // is not already recorded.
        foreach(var m in J.Obj(Config,"milestones")){var reward=J.Arr(m.Value);if(reward.Count>=2&&tier==J.I(reward[0])&&!achieved.Contains(m.Key)){achieved.Add(m.Key);EndgameAccount.Materials+=J.I(reward[1]);}}
    }
    /// <summary>
    /// Rarity is clamped to 3..5 to pick the base value.
    /// </summary>
    public static int SalvageBase(Item item)=>J.I(J.Obj(Config,"salvage_base"),Mathf.Clamp(item.rarity,3,5).ToString());
    /// <summary>
    /// With the default refund of .6, 250 invested adds 150 to the base.
    /// </summary>
    public static int SalvageValue(Item item)=>SalvageBase(item)+Mathf.FloorToInt(item.invested*J.F(Config,"salvage_refund",.6f));
    public static string Preview(Item item) {
        if(Why(item).Length>0)return Why(item);
        // Preview values are base stat times (1 + bonus), e.g. base 100 life at bonus .1 goes to
        // 110.
        int next=item.tier+1;float current=1+Bonus(item.tier),target=1+Bonus(next);var lines=new List<string>();
        if(item.health>0)lines.Add("Life "+Mathf.RoundToInt(item.health*current)+" → "+Mathf.RoundToInt(item.health*target));
        if(item.armor>0)lines.Add("Armor "+(item.armor*current).ToString("0.0")+" → "+(item.armor*target).ToString("0.0"));
        if(item.power>0)lines.Add("Power "+(item.power*current*100).ToString("0.0")+"% → "+(item.power*target*100).ToString("0.0")+"%");
        if(item.haste>0)lines.Add("CDR "+(item.haste*current*100).ToString("0.0")+"% → "+(item.haste*target*100).ToString("0.0")+"%");
        return TierName(item.tier)+" → "+TierName(next)+": "+string.Join(", ",lines)+"  •  set, perks and affixes unchanged";
    }
    /// <summary>Converts the earlier calibration save shape into permanent Forge tiers.
    /// Every two old steps become one tier. The old material cost beyond the new tiers'
    /// cost is returned to the caller.</summary>
    public static int MigrateCalibration(Item item) {
        if(item==null||item.calibration<=0)return 0;
        // Calibration is zeroed first so a second call cannot migrate the same steps twice.
        int steps=Mathf.Clamp(item.calibration,0,5);item.calibration=0;
        // Ineligible items keep their steps in legacyCalibration and are not rescaled.
        if(!Eligible(item)){item.legacyCalibration=steps;return 0;}
        // Restore the pre-upgrade base roll so that the new multiplier does not compound
        // the old one. The set, affixes, and unique effects are deliberately untouched.
        float old=1+steps*.02f;item.health=Mathf.RoundToInt(item.health/old);item.armor/=old;item.power/=old;item.haste/=old;
        // Missing configured costs default to 40 times the step number: 40, 80, 120, ...
        int oldCost=0;var costs=J.Arr(Config,"legacy_calibration_cost");for(int i=0;i<steps;i++)oldCost+=i<costs.Count?J.I(costs[i]):40*(i+1);
        // Steps round up into tiers: 1 step gives 1, 3 give 2, 5 give 3. An existing higher tier
        // is kept.
        int tier=Mathf.Min(MaxTier,(steps+1)/2);item.tier=Mathf.Max(item.tier,tier);
        // The investment counts at most the cost of the tiers now held;
        // the rest of the old cost is returned.
        int tierCost=CostTo(item,item.tier);
        item.invested=Mathf.Max(item.invested,Mathf.Min(oldCost,tierCost));
        // Refund example: old cost 240, tier cost 150 returns 90; never negative.
        return Mathf.Max(0,oldCost-tierCost);
    }
}
}
