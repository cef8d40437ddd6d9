/*
 * Reads per-hero cosmetic entries from a catalog resource and keeps ownership and equipped choices
 * in the saved wardrobe, keyed by hero. Purchases spend gold, source-tagged items come only
 * through Unlock, and the selected items' hex colors feed renderers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
public static class StyleCatalog {
 public static readonly string[] Slots={"attire","skill","trail"};
 public static List<Dictionary<string,object>> Entries(string hero){
  var result=new List<Dictionary<string,object>>();
  foreach(object o in J.Arr(Json.Load("cosmetics/catalog"),hero))result.Add(J.Obj(o));
  return result;
 }
 static Dictionary<string,object> State(){
  var data=Prefs.styleWardrobe;
  // Missing groups are created on first access, so later lookups never meet an absent owned or
  // equipped map.
  if(!data.ContainsKey("owned"))data["owned"]=new Dictionary<string,object>();
  if(!data.ContainsKey("equipped"))data["equipped"]=new Dictionary<string,object>();
  return data;
 }
 static Dictionary<string,object> Sub(string group,string hero){
  var all=J.Obj(State(),group);
  if(!all.ContainsKey(hero))all[hero]=new Dictionary<string,object>();
  return J.Obj(all,hero);
 }
 public static Dictionary<string,object> Item(string hero,string id){
  foreach(var item in Entries(hero))if(J.S(item,"id","")==id)return item;
  // An unknown id yields an empty item, and callers test Count to reject it.
  return new Dictionary<string,object>();
 }
 public static string Selected(string hero,string slot)=>J.S(Sub("equipped",hero),slot,"");
 public static bool Owns(string hero,string id)=>J.B(Sub("owned",hero),id,false);
 /// <summary>
 /// The item's own slot decides where it is equipped, replacing whatever that slot held.
 /// </summary>
 public static bool Equip(string hero,string id){var item=Item(hero,id);if(item.Count==0||!Owns(hero,id))return false;Sub("equipped",hero)[J.S(item,"slot","")]=id;Prefs.Save(false);return true;}
 public static void Clear(string hero,string slot){Sub("equipped",hero).Remove(slot);Prefs.Save(false);}
 public static bool Purchase(Hero hero,string id){
  // Items with a source cannot be bought, only unlocked; a missing cost counts as free.
  var item=Item(hero.kind,id);if(item.Count==0||J.Has(item,"source")||Owns(hero.kind,id)||hero.gold<J.I(item,"cost",0))return false;
  hero.gold-=J.I(item,"cost",0);Sub("owned",hero.kind)[id]=true;Equip(hero.kind,id);return true;
 }
 public static int Unlock(string source){
  int count=0;var catalog=J.Obj(Json.Load("cosmetics/catalog"));
  // Grants matching items for every hero in the catalog; the count covers only newly owned items,
  // and nothing is saved here.
  foreach(var pair in catalog)foreach(object o in J.Arr(pair.Value)){var item=J.Obj(o);if(J.S(item,"source","")!=source||Owns(pair.Key,J.S(item,"id","")))continue;Sub("owned",pair.Key)[J.S(item,"id","")]=true;count++;}
  return count;
 }
 /// <summary>
 /// slam:3 becomes SERVER SLAM ROUND 3 REWARD; any other source is just upper-cased.
 /// </summary>
 public static string SourceLabel(string source){return source.StartsWith("slam:")?"SERVER SLAM ROUND "+source.Substring(5)+" REWARD":source.ToUpperInvariant();}
 public static Color SlotColor(string hero,string slot){var item=Item(hero,Selected(hero,slot));return item.Count>0?V.Hex(J.S(item,"color","ffffff"),1f):Color.clear;}
 /// <summary>
 /// Returns false, with both colors clear, when no attire is selected.
 /// </summary>
 public static bool Attire(string hero,out Color cloth,out Color trim){var item=Item(hero,Selected(hero,"attire"));cloth=item.Count>0?V.Hex(J.S(item,"cloth","202020"),1f):Color.clear;trim=item.Count>0?V.Hex(J.S(item,"trim","ffffff"),1f):Color.clear;return item.Count>0;}
}}
