/*
 * Loads narrative JSON tables once per file name and turns their dialogue rows into lines for the
 * active hero, applying hero variants, speaker substitutions, Lyra route overrides and ending
 * reactions. Event and Scene pick a source table, RouteRows filters each row through
 * StoryArcs.Allowed and resolves it, and ArcRows patches ending scenes afterwards. Persistent
 * progress lives in Prefs.narrative, whose list entries State repairs before List, Has and the
 * StoryArcs flag methods read or change them. StoryArcs stores decisions as "id=option" entries in
 * the same flags list that plain flags use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Loads the narrative dialogue/cinematic catalog and resolves its lines
    /// for the active hero.
    public static class NarrativeCatalog
    {
        /// <summary>
        /// Keyed by the file name passed to Data and never cleared, so each narrative file is
        /// loaded at most once, even when the loaded value is null.
        /// </summary>
        static readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        /// <summary>
        /// Speaker uses this table only for ids that are not minibosses, and upper-cases any id
        /// missing here.
        /// </summary>
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["meridian"]="BLACK MERIDIAN / CONTROL", ["eric"]="ERIC ATLAS", ["paladin"]="DARIUS / NICK SKIBBER",
            ["mara"]="MARA / ARTIST", ["eli"]="ELI / ENGINEER", ["codebreaker"]="CODEBREAKER / KAREN",
            ["lyra"]="LYRA", ["guardian"]="GUARDIAN / LYRA", ["seltavik"]="NightFire",
            ["angela"]="LIGHTSTORM", ["carnage"]="CHAOS, THE SOVEREIGN",
            ["sam"]="SAM / VOLUNTEER", ["narrator"]="NARRATOR", ["deadcode"]="DEADCODE / SYSTEM"
        };

        public static object Data(string file)
        {
            // The chained assignment stores the loaded value and sets the local at once, so the
            // first call and later calls return the same object.
            if (!cache.TryGetValue(file, out object value)) cache[file] = value = Json.LoadAny("narrative/" + file);
            return value;
        }
        public static Dictionary<string,object> Obj(string file) { return J.Obj(Data(file)); }

        /// Applies hero-specific text variants and speaker substitutions to a
        /// dialogue row, leaving the source row untouched.
        public static Dictionary<string,object> Resolve(Dictionary<string,object> row,string hero) {
            // A shallow copy, so replacing keys on r leaves the caller's row intact while nested
            // objects stay shared.
            var r=new Dictionary<string,object>(row);
            var variants=J.Obj(row,"variants");
            r["text"]=variants.ContainsKey(hero)?J.S(variants,hero):J.S(row,"text");
            string who=J.S(row,"who","eli");
            // For a Codebreaker postgame row the speaker becomes the hero, so the later carnage
            // and guardian swaps do not apply and the postgame text survives.
            if(hero=="codebreaker"&&row.ContainsKey("postgame")){r["text"]=J.S(row,"postgame");who=hero;}
            else if(hero=="codebreaker"&&who=="carnage") r["text"]="[Archived transmission] "+J.S(r,"text");
            // Runs before the hero-specific swaps, so a "hero" row for Codebreaker becomes
            // "codebreaker" and is not changed again.
            if(who=="hero") who=hero;
            // Only the guardian_room shot is redirected; any other shot on the row is kept.
            if(hero=="lyra"&&who=="guardian") {who="seltavik";if(J.S(r,"shot")=="guardian_room")r["shot"]="city_uplink";}
            if(hero=="codebreaker") {
                if(who=="carnage"){who="deadcode";r["text"]="CONSTRUCT CONTROL: EXIT REQUIRES PERFECT STABILITY.";}
                if(who=="guardian")who="lyra";
            }
            r["who"]=who;
            return r;
        }

        /// <summary>
        /// The route is non-empty only for Lyra, read from lyra_support by section and key, so
        /// other heroes just get filtered and resolved rows.
        /// </summary>
        static List<Dictionary<string,object>> RouteRows(List<object> source,string hero,string section="",string key="") {
            var result=new List<Dictionary<string,object>>();
            var route=hero=="lyra"?J.Obj(J.Obj(Obj("lyra_support"),section),key):new Dictionary<string,object>();
            var speakers=J.Strings(J.Get(route,"speakers"));int useSpeaker=0;
            foreach(var item in source){var row=J.Obj(item);
                // Checks the row's original speaker and drops guardian rows before the Allowed
                // test when the route asks for it.
                if(J.S(row,"who")=="guardian"&&J.B(route,"omit_guardian"))continue;
                // Guardian rows take the route's speakers in turn, and the last one repeats once
                // they run out: with speakers [a, b], three guardian rows get a, b, b.
                if(StoryArcs.Allowed(row,hero)){var resolved=Resolve(row,hero);if(hero=="lyra"&&J.S(row,"who")=="guardian"&&speakers.Count>0)resolved["who"]=speakers[Mathf.Min(useSpeaker++,speakers.Count-1)];result.Add(resolved);}}
            // Appended rows are resolved but not passed through Allowed, so they always play.
            foreach(var item in J.Arr(route,"append"))result.Add(Resolve(J.Obj(item),hero));
            return result;
        }
        public static List<Dictionary<string,object>> Event(string key,string hero) {
            // Events come from the boss story table first, then fall back to
            // the alternate event table.
            var alternates=hero=="codebreaker"?Obj("alternate_events37"):J.Obj(Obj("dialogue"),"events");
            // An event key that exists in the boss table is used even if its list is empty; only a
            // missing key falls back to the alternate table.
            var map=J.Obj(Obj("boss_story70"),hero=="codebreaker"?"postgame_events":"events");
            return RouteRows(map.ContainsKey(key)?J.Arr(map,key):J.Arr(alternates,key),hero,"events",key);
        }
        public static Dictionary<string,object> SceneInfo(string key) { return J.Obj(J.Obj(Obj("cinematics"),"scenes"),key); }
        public static List<Dictionary<string,object>> Scene(string key,string hero) {
            var meta=SceneInfo(key);
            var heroes=J.Strings(J.Get(meta,"heroes"));
            // A scene with a heroes list plays for no one else; an empty list means every hero.
            if(heroes.Count>0&&!heroes.Contains(hero)) return new List<Dictionary<string,object>>();
            var dialogue=Obj("dialogue");
            // Codebreaker uses dedicated postgame scenes where they exist and
            // falls back to the shared scenes otherwise.
            var main=J.Arr(J.Obj(dialogue,hero=="codebreaker"?"postgame_scenes":"scenes"),key);
            if(main.Count==0)main=J.Arr(J.Obj(dialogue,"scenes"),key);
            // Ending reactions are applied after routing, so they match on the already resolved
            // speaker.
            return ArcRows(key,hero,RouteRows(main,hero,"scenes",key));
        }
        /// Replaces the hero's first ending line with the ending reaction that
        /// matches the story flags.
        static List<Dictionary<string,object>> ArcRows(string key,string hero,List<Dictionary<string,object>> rows) {
            // Codebreaker and every scene other than "ending" pass through unchanged.
            if(hero=="codebreaker"||key!="ending")return rows;
            var reaction=StoryArcs.EndingReaction(hero);
            // Only the first line spoken by the hero is replaced; the rows are fresh copies from
            // Resolve, so the tables are not modified.
            if(reaction.Length>0)foreach(var row in rows)if(J.S(row,"who")==hero){row["text"]=reaction;break;}
            return rows;
        }
        /// Scenes delivered as "comms" play in the field instead of as a cinematic.
        public static bool FieldScene(string key) { return J.S(SceneInfo(key),"delivery","cinematic")=="comms"; }

        public static string Speaker(string who) {
            var minis=Obj("minibosses");
            // Minibosses speak under their own name.
            if(minis.ContainsKey(who))return J.S(J.Obj(minis,who),"name",who.ToUpperInvariant());
            return Names.TryGetValue(who,out var n)?n:who.ToUpperInvariant();
        }

        public static Sprite Portrait(string who) {
            // These speakers never get a portrait.
            if(who=="narrator"||who=="meridian"||who=="deadcode")return null;
            switch(who){
                // Before Game.I exists only the seen comic flag can switch Sam to the human
                // portrait.
                case"sam":return Art.Plain("characters/cast_portraits/"+(Has("seen","comic69:sam")||(Game.I!=null&&(Game.I.stage>0||Game.I.InHaven))?"sam_human_portrait":"sam_warden69_portrait"));
                case"eli": case"mara": case"architect": case"prize_maw": case"broadcast_drone": case"build_overseer": case"forge_crawler": case"purge_marshal": case"reality_shard": case"ranked_tyrant": case"stream_sniper": case"purge_hound": case"acquisition_warden": case"boardroom_reaper":return Art.Plain("characters/cast_portraits/"+who+"_portrait");
            }
            // Checked after the named cast, so cast ids such as eli or mara keep their cast
            // portrait even if also listed as minibosses.
            if(Obj("minibosses").ContainsKey(who))return Art.Plain("enemies/"+who+"/portrait");
            switch(who){
                case"eric":return Art.Plain("story/eric_portrait_framed");
                case"carnage":return Art.Plain("story/carnage_portrait_framed");
                case"lyra": case"paladin": case"seltavik": case"angela": case"codebreaker":return Art.Portrait(who);
                case"guardian":return Art.Plain("ui/guardian_portrait_circular");
            }
            // Any speaker not matched above is looked up by id under campaign.
            return Art.Plain("campaign/"+who+"_portrait");
        }

        /// <summary>
        /// Each read replaces missing or non-list entries with empty lists and returns the
        /// Prefs.narrative object itself, so changes to the returned lists are written into it.
        /// </summary>
        public static Dictionary<string,object> State {
            get {
                var s=Prefs.narrative;
                foreach(var k in new[]{"seen","completed","defeated","lore","enemy_files","history","original_identities","rescued_groups","flags"}) if(!(J.Get(s,k) is List<object>)) s[k]=new List<object>();
                return s;
            }
        }
        /// <summary>
        /// The cast holds for the nine keys State repairs; other keys are not guaranteed to be
        /// lists.
        /// </summary>
        public static List<object> List(string key) { return (List<object>)State[key]; }
        public static bool Has(string list,string key) { return List(list).Contains(key); }
        /// <summary>
        /// Lore and enemy_files are left out, so they persist across runs.
        /// </summary>
        public static void NewRun() { foreach(var k in new[]{"seen","completed","defeated","history","original_identities","rescued_groups","flags"}) State[k]=new List<object>(); }
    }

    /// Story arc beats, decisions and flags read from the story arcs table.
    public static class StoryArcs {
        public static Dictionary<string,object> Data => NarrativeCatalog.Obj("story_arcs");
        public static Dictionary<string,object> Beats => J.Obj(Data,"beats");
        public static Dictionary<string,object> Decisions => J.Obj(Data,"decisions");
        /// <summary>
        /// The live flags list from State, so Set and Decide change saved progress directly.
        /// </summary>
        public static List<object> Flags => NarrativeCatalog.List("flags");

        public static bool Flag(string flag) { return Flags.Contains(flag); }
        public static string Decision(string id) {
            // The "=" in the prefix keeps id "do" from matching "door=left"; for id "door" that
            // entry returns "left".
            foreach(var item in Flags){var raw=J.S(item);if(raw.StartsWith(id+"="))return raw.Substring(id.Length+1);}
            return "";
        }
        /// <summary>
        /// Keeps plain flags unique.
        /// </summary>
        public static void Set(string flag) { if(!Flag(flag)) Flags.Add(flag); }
        public static void Decide(string id,string option) {
            // Removing earlier choices first leaves one "id=option" entry per id when decisions
            // are written only through Decide.
            Flags.RemoveAll(f=>J.S(f).StartsWith(id+"="));
            Flags.Add(id+"="+option);
        }

        static bool Holds(string condition) {
            // "seen:intro" checks the seen list for "intro"; anything else, including an
            // "id=option" decision string, is matched against flags as written.
            if(condition.StartsWith("seen:"))return NarrativeCatalog.Has("seen",condition.Substring(5));
            return Flag(condition);
        }
        /// A row is allowed when all its requirements hold, none of its
        /// exclusions hold, and it does not exclude the given hero.
        public static bool Allowed(Dictionary<string,object> row,string hero) {
            foreach(var condition in J.Strings(J.Get(row,"requires")))if(!Holds(condition))return false;
            foreach(var condition in J.Strings(J.Get(row,"unless")))if(Holds(condition))return false;
            string excludedHero=J.S(row,"unless_hero");
            return excludedHero.Length==0||excludedHero!=hero;
        }

        /// Builds a lookup key for an expansion beat from its mission id and
        /// role, or from its comic district and sector.
        public static string Key(Dictionary<string,object> beat,string suffix) {
            // Beats without an expansion id, or with a mission id of fewer than four
            // underscore-separated parts, get an empty key.
            if(beat==null||!J.Has(beat,"expansion_id"))return"";
            var parts=J.S(beat,"mission_id","").Split('_');
            if(parts.Length<4)return "";
            if(J.B(beat,"comic69")) {
                if(!J.Has(beat,"comic_district"))return"";
                // District 3 and sector 1 with suffix "intro" give "0:3:p1:intro".
                return "0:"+J.I(beat,"comic_district")+":p"+J.I(beat,"comic_sector")+":"+suffix;
            }
            // Mission id "m_2_x_5" contributes "2" and "5", so the key starts "2:5:" and then the
            // role and suffix.
            return parts[1]+":"+parts[3]+":"+J.S(beat,"story_role",J.S(beat,"role"))+":"+suffix;
        }
        /// <summary>
        /// Like RouteRows but without Lyra route overrides.
        /// </summary>
        public static List<Dictionary<string,object>> Rows(string key,string hero) {
            var result=new List<Dictionary<string,object>>();
            foreach(var raw in J.Arr(Beats,key)) {
                var row=J.Obj(raw);
                if(Allowed(row,hero))result.Add(NarrativeCatalog.Resolve(row,hero));
            }
            return result;
        }
        public static string DecisionFor(string key) {
            // Returns the first decision id whose key matches, in the table's enumeration order.
            foreach(var pair in Decisions)if(J.S(J.Obj(pair.Value),"key")==key)return pair.Key;
            return "";
        }
        public static string EndingReaction(string hero) {
            // The first set flag whose variant has a line for this hero wins; otherwise the
            // default reaction for the hero is used.
            foreach(var pair in J.Obj(Data,"ending_reaction_variants"))if(Flag(pair.Key)&&J.Obj(pair.Value).ContainsKey(hero))return J.S(J.Obj(pair.Value),hero);
            return J.S(J.Obj(Data,"ending_reactions"),hero);
        }

        /// <summary>
        /// When done, only entries marked done match; otherwise an entry matches when from ≤ stage
        /// ≤ until, e.g. from 2 until 4 accepts stage 3 but not stage 5.
        /// </summary>
        static bool InRange(Dictionary<string,object> entry,int storyStage,bool done) {
            if(J.B(entry,"done")){return done;}
            if(done&&!J.Has(entry,"until"))return false;
            if(J.Has(entry,"from")&&storyStage<J.I(entry,"from"))return false;
            if(J.Has(entry,"until"))if(done||storyStage>J.I(entry,"until"))return false;
            return true;
        }
        public static List<string> HubTalk(string kind,int storyStage,bool done,string hero) {
            var options=J.Arr(J.Obj(Data,"hub_talk"),kind);
            // Only the first matching option's lines are returned.
            foreach(var raw in options){var row=J.Obj(raw);if(InRange(row,storyStage,done)&&Allowed(row,hero))return J.Strings(J.Get(row,"lines"));}
            return new List<string>();
        }
        public static List<string> RefugeNews(int storyStage,bool done) {
            var result=new List<string>();
            foreach(var raw in J.Arr(Data,"refuge_news")) {
                var row=J.Obj(raw);
                // Unlike HubTalk, every matching item is collected; an item from stage 3 is
                // skipped at stage 2 until the run is done, then always shown.
                if(J.B(row,"done")?done:done||storyStage>=J.I(row,"from"))result.Add(J.S(row,"text"));
            }
            return result;
        }
        public static List<(float, string, string)> Finale(string id,string hero) {
            var result=new List<(float, string, string)>();
            foreach(var raw in J.Arr(J.Obj(Data,"finale"),id)) {
                var row=J.Arr(raw);
                // Rows are [time, speaker, text] with an optional fourth "unless_hero" marker that
                // drops the line when the active hero is its speaker; rows under three elements
                // are skipped.
                if(row.Count>=3) {var speaker=J.S(row[1]);if(row.Count<=3||J.S(row[3])!="unless_hero"||speaker!=hero)result.Add((J.F(row[0]), speaker, J.S(row[2])));}
            }
            return result;
        }
    }
}
