/*
 * Recasts a campaign chapter as the Skypoint escape timeline for the codebreaker hero after
 * campaign completion. Apply clamps a stage to 0 to 5 and uses it to pick from the parallel title,
 * line and boss tables, then rewrites each beat's name, line, mission role and enemy kinds.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik{
public static class AlternateTimeline{
 /// <summary>
 /// True only for codebreaker, and only once either completion flag is set.
 /// </summary>
 public static bool Active(string hero)=>hero=="codebreaker"&&(Prefs.fullCampaignCompleted||Prefs.campaignComplete);
 static readonly string[] Titles={
  "THE CLOSED BUILD","RETRY QUEUE","UNFINISHED CROSSING","ROOT WARDEN","RELEASE CANDIDATE","CHOOSE THE EXIT"};
 static readonly string[] Lines={
  "This is the escape construct, not the liberated city. Keep the shared exit readable.",
  "A failed connection is information. I can try the next one without rebuilding everything.",
  "The shelter in Arlington is safe. These moving walls are the simulation using that memory against me.",
  "The Root Warden has my old control rules. I don't have to obey them to prove I can act.",
  "This build can stay unfinished. A working exit matters more than a perfect replacement.",
  "NightFire and Lightstorm are holding the real return channel. I choose to take it."};
 static readonly string[] Bosses={"Checksum Guard","Retry Engine","Exit Inspector","Root Warden","Release Controller","Escape Construct"};
 /// <summary>
 /// Out-of-range stages reuse an end entry, so stage 9 gives SKYPOINT / CHOOSE THE EXIT.
 /// </summary>
 public static string Title(int stage)=>"SKYPOINT / "+Titles[Mathf.Clamp(stage,0,5)];
 public static string BossName(int stage)=>("SKYPOINT / "+Bosses[Mathf.Clamp(stage,0,5)]).ToUpperInvariant();
 public static void Apply(Dictionary<string,object> chapter,int stage){
  stage=Mathf.Clamp(stage,0,5);chapter["title"]=Title(stage);chapter["timeline"]="skypoint_escape";
  foreach(var raw in J.Arr(chapter,"beats")){
   var b=J.Obj(raw);b["name"]="Skypoint / "+J.S(b,"name","");b["line"]=Lines[stage];
   if(J.Has(b,"expansion_id")){
    b["mission_name"]="Skypoint / "+J.S(b,"mission_name","");
    string role=J.S(b,"role","");
    // Only the first step of a clear mission becomes a breach; later clear steps keep their role.
    if(role=="clear"&&J.I(b,"mission_step",0)==0){b["role"]="breach";b["instruction"]="Break the construct's isolation anchors";}
    else if(role=="trace"){b["role"]="evidence";b["instruction"]="Preserve the failed build log without overwriting it";}
   }
   var enemies=J.Arr(b,"enemies");
   for(int i=0;i<enemies.Count;i++){
    var kind=J.S(enemies[i],"");if(kind=="codebreaker")enemies[i]="architect";else if(kind=="carnage")enemies[i]="build_overseer";
   }
   // Overwrites the prefixed name, in title case rather than the upper case that BossName returns.
   if(J.B(b,"campaign_boss",false))b["name"]="Skypoint / "+Bosses[stage];
  }
 }
}}
