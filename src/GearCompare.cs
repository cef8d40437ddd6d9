/*
 * Builds a side-by-side comparison of a candidate item against whatever it would displace on the
 * hero, as a list of text lines plus upgrade and tradeoff flags. Evaluate copies the equipped map,
 * swaps the candidate in, and diffs base stats, attributes, set counts, perks and perfected perks
 * between the real and simulated loadouts. A lost set threshold, a lost non-set perk or a lost
 * perfected perk marks a tradeoff, and a tradeoff blocks the upgrade verdict. Marker reduces that
 * verdict to one symbol for bag and stash items, and RichSummary wraps the same lines in color
 * tags keyed on their prefixes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik {
public static class GearCompare {
    public class Result{public bool upgrade,tradeoff;public float gain;public string slot="";public readonly List<Item>removed=new List<Item>();public readonly List<string>lines=new List<string>();}
    public static Result Evaluate(Hero p,Item item,string requested="") {
        var r=new Result();if(item==null)return r;
        if(!ItemCatalog.Compatible(item,p.kind)){r.lines.Add("Different class / cannot equip");r.lines.AddRange(EndgameLoot.Lines(item));return r;}
        // A requested slot overrides the item's own. A generic ring goes to the left slot unless
        // that slot is already filled; otherwise it targets the right ring, whether or not the
        // right ring is filled.
        r.slot=!string.IsNullOrEmpty(requested)?requested:item.slot;if(r.slot=="ring")r.slot=p.equipped.ContainsKey("ring_left")?"ring_right":"ring_left";
        // An equipped staff controls the offhand. Do not compare the candidate as untouched;
        // remove the pair that will actually be displaced before totalling the effects.
        Item currentHeld;if(item.kind=="focus"&&p.equipped.TryGetValue("weapon",out currentHeld)&&currentHeld.kind=="staff"){r.tradeoff=true;r.lines.Add("Equip a one-handed wand before this focus.");return r;}
        var simulated=new Dictionary<string,Item>(p.equipped);
        // The occupant is listed as removed only when it is a different item, so comparing an
        // equipped item against itself shows nothing displaced.
        if(simulated.TryGetValue(r.slot,out Item currentSlot)&&currentSlot!=item)r.removed.Add(currentSlot);
        // A staff also displaces the offhand, so the offhand's stats, attributes, set pieces and
        // perks count as lost in every diff below.
        if(item.kind=="staff"&&simulated.TryGetValue("offhand",out Item currentOffhand)){r.removed.Add(currentOffhand);simulated.Remove("offhand");}
        simulated[r.slot]=item;
        r.lines.Add("COMPARE / "+r.slot.Replace("_"," ").ToUpperInvariant());
        r.lines.Add("Equipped: "+(r.removed.Count==0?"empty":string.Join(" + ",r.removed.Select(i=>i.name))));
        float oldHealth=0,oldArmor=0,oldPower=0,oldHaste=0,oldScore=0;
        foreach(var old in r.removed){ oldScore+=GearAdvisor.Score(old,p); oldHealth+=old.EffHealth;oldArmor+=old.EffArmor;oldPower+=old.EffPower;oldHaste+=old.EffHaste;}
        // Gain is measured against the sum of every removed item: a staff replacing a weapon
        // scoring 20 and an offhand scoring 15 must score above 35 to be positive.
        r.gain=GearAdvisor.Score(item,p)-oldScore;
        // A tier label is shown only when exactly one item is displaced.
        string oldTier=r.removed.Count==1&&r.removed[0].tier>0?" ("+GearTiers.TierName(r.removed[0].tier)+")":"";
        r.lines.Add($"Equipped{oldTier} / Life {oldHealth:0} / Armor {oldArmor:0.0} / Power {oldPower*100:0.0}% / CDR {oldHaste*100:0.0}%");
        r.lines.Add($"Candidate{(item.tier>0?" ("+GearTiers.TierName(item.tier)+")":"")} / Life {item.EffHealth:0} / Armor {item.EffArmor:0.0} / Power {item.EffPower*100:0.0}% / CDR {item.EffHaste*100:0.0}%");
        r.lines.Add($"Change / Life {item.EffHealth-oldHealth:+0;-0;0} / Armor {item.EffArmor-oldArmor:+0.0;-0.0;0.0} / Power {(item.EffPower-oldPower)*100:+0.0;-0.0;0.0}% / CDR {(item.EffHaste-oldHaste)*100:+0.0;-0.0;0.0}%");
        if(GearTiers.Eligible(item)&&item.tier<GearTiers.MaxTier)r.lines.Add("Forge headroom / up to +"+Mathf.RoundToInt(GearTiers.Bonus(GearTiers.MaxTier)*100)+"% base stats at Tier III");
        // Removed attributes are subtracted into the candidate's map, so a key carried only by the
        // removed item appears as a negative value.
        var attrs=ItemCatalog.Attributes(item);foreach(var old in r.removed)foreach(var a in ItemCatalog.Attributes(old))attrs[a.Key]=(attrs.TryGetValue(a.Key,out int old0)?old0:0)-a.Value;
        if(attrs.Count>0)r.lines.Add("Attributes / "+string.Join(" / ",attrs.Select(a=>a.Key.Substring(0,3).ToUpperInvariant()+" "+a.Value.ToString("+0;-0;0"))));
        r.lines.Add("Base-stat estimate "+r.gain.ToString("+0.0;-0.0;0.0")+" / effects and set thresholds below");

        // Set compare is count-driven: it does not care where a piece came from and does
        // not imply a reversible swap. The equipped set is simulated before and after.
        var before=EndgameLoot.Counts(p.equipped.Values,p.kind);
        var after=EndgameLoot.Counts(simulated.Values,p.kind);
        // The union also covers sets present on only one side, so a set that disappears entirely
        // still reports its lost thresholds.
        foreach(var setId in before.Keys.Union(after.Keys).ToList()){
            var set=EndgameData.Named("sets",setId);int a=before.TryGetValue(setId,out int a0)?a0:0,b=after.TryGetValue(setId,out int b0)?b0:0;
            r.lines.Add(J.S(set,"name",setId)+" / "+a+" -> "+b+" of 5");
            foreach(var bonus in J.Obj(set,"bonuses")){
                if(!int.TryParse(bonus.Key,out int threshold))continue;
                // Only threshold crossings are reported: going from 4 to 3 pieces against a
                // threshold of 4 is a LOSE and marks a tradeoff, while 3 to 4 is a GAIN and leaves
                // the flag alone.
                string copy=J.S(bonus.Value);if(a>=threshold&&b<threshold){r.tradeoff=true;r.lines.Add("LOSE "+threshold+": "+copy);}
                else if(a<threshold&&b>=threshold)r.lines.Add("GAIN "+threshold+": "+copy);
            }
        }
        var perk=ItemCatalog.PerkOf(item,p.kind);
        if(perk!=null)r.lines.Add("Candidate / "+perk.name+": "+string.Join(" ",perk.lines));
        foreach(var old in r.removed){
            var oldPerk=ItemCatalog.PerkOf(old,p.kind);
            if(oldPerk!=null){
                r.lines.Add("Removed / "+oldPerk.name+": "+string.Join(" ",oldPerk.lines));
                // Losing a perk from an item with no set is a tradeoff unless the candidate has
                // the same perk id at an equal or higher value; perks on set items never set the
                // flag here.
                if(string.IsNullOrEmpty(old.setId)&&(perk==null||perk.id!=oldPerk.id||perk.value<oldPerk.value))r.tradeoff=true;
            }
            if(!string.IsNullOrEmpty(old.perfectedPerk)&&old.perfectedPerk!=item.perfectedPerk){
                r.tradeoff=true;r.lines.Add("LOSE PERFECTED / "+J.S(EndgameData.Named("perfected_perks",old.perfectedPerk),"description",old.perfectedPerk));
            }
        }
        if(!string.IsNullOrEmpty(item.perfectedPerk)&&!r.removed.Any(i=>i.perfectedPerk==item.perfectedPerk))
            r.lines.Add("GAIN PERFECTED / "+J.S(EndgameData.Named("perfected_perks",item.perfectedPerk),"description",item.perfectedPerk));
        // The gain must exceed 3% of the removed score, with a floor of 1: a removed score of 50
        // needs more than 1.5, while 20 gives 0.6, so the floor of 1 applies. The header goes in
        // at index 0 last, so it precedes every other line.
        r.upgrade=r.gain>Mathf.Max(1,oldScore*.03f)&&!r.tradeoff;r.lines.Insert(0,r.upgrade?"RAW STAT UPGRADE / check skill synergy":r.tradeoff?"BUILD TRADEOFF / compare effects":"COMPARE / no clear raw-stat upgrade");
        return r;
    }
    public static string Marker(Hero p,Item item) {
        // Equipped items and a null item get no marker.
        string where=item!=null?p.Source(item.uid):"";if(where!="backpack"&&where!="stash")return "";
        var result=Evaluate(p,item);return result.upgrade?"+":result.tradeoff?"?":"";
    }
    public static string RichSummary(Hero p,Item item,string slot="") {
        var lines=Evaluate(p,item,slot).lines;var text=new List<string>();
        for(int i=0;i<lines.Count;i++){
            // Only the first line's color follows the verdict header; later lines are colored by a
            // LOSE or GAIN prefix, which also matches the perfected-perk lines.
            string line=lines[i];string color=i==0?(line.StartsWith("RAW")?"#7fe08a":line.StartsWith("BUILD")?"#f0d49b":"#a59c8b"):
                line.StartsWith("LOSE")?"#e99a87":line.StartsWith("GAIN")?"#a2c8b5":"#a59c8b";text.Add("<color="+color+">"+line+"</color>");
        }
        return string.Join("\n",text);
    }
}
}
