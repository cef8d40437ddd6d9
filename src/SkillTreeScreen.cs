/*
 * Builds and redraws the hero's skill tree menu. Create makes a full-screen overlay, BuildFrame
 * lays out the fixed panel, texts and buttons once, and Rebuild recreates every branch column,
 * core node and tree node from hero.tree. Each per-node button is registered with a string id and
 * a learn action. Clicks go through Press or the core select lambda, while HandleControllerInput
 * runs the registered learn action of the selected button. Every successful edit goes through
 * Changed, which recalculates equipment, saves the loadout and rebuilds, so values captured by
 * buttons are refreshed after each change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace SeltaVik
{
    public class SkillTreeScreen : MonoBehaviour
    {
        /// <summary>
        /// Objects made by Rebuild and destroyed at the start of the next Rebuild. Frame objects
        /// from BuildFrame are never added, so they stay for the screen's whole life.
        /// </summary>
        readonly List<GameObject> built = new List<GameObject>();
        /// <summary>
        /// Maps each registered button object to its id ("node:branch:row", "core:index" or
        /// "up:index"). Rebuild reads it to carry the focused button across a redraw.
        /// </summary>
        readonly Dictionary<GameObject, string> ids = new Dictionary<GameObject, string>();
        /// <summary>
        /// Maps each button object to the action the gamepad north button runs. That is LearnNode
        /// for tree nodes and LearnCore for both core buttons, which differs from what a click does
        /// on a node or core node.
        /// </summary>
        readonly Dictionary<GameObject, Action> learn = new Dictionary<GameObject, Action>();

        /// <summary>
        /// Register stores a button's id and learn action. If the id equals the focus saved by
        /// Rebuild, that button becomes the one selected after the redraw, overriding the
        /// first-built default.
        /// </summary>
        void Register(Button b, string id, Action action) { (ids[b.gameObject], learn[b.gameObject]) = (id, action); if (focus == id) firstButton = b; } Game game; Hero hero; RectTransform root, columns; Text points, detailTitle, detailBody, detailState; Button firstButton; string focus;
        public bool HandleControllerInput()
        {
            // With no gamepad, or no north press this frame, the input is left unclaimed by
            // returning false.
            if (Gamepad.current == null || !Gamepad.current.buttonNorth.wasPressedThisFrame) return false;
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            if (current != null && learn.TryGetValue(current, out var action)) action();
            // Reports the press as handled even when no registered button is selected.
            return true;
        }
        /// <summary>
        /// On failure the reason goes into the state line; on success Changed rebuilds the screen
        /// instead.
        /// </summary>
        void LearnNode(int branch, int row) { if (hero.tree.Buy(branch, row)) { game.sound.Play("portal"); Changed(); } else { game.sound.Play("denied"); detailState.text = hero.tree.Reason(branch, row); } }
        void LearnCore(int index) { if (hero.tree.UpgradeCore(index)) { game.sound.Play("portal"); Changed(); } else { game.sound.Play("denied"); detailState.text = hero.tree.CoreReason(index); } }
        /// <summary>
        /// BuildFrame must run before Rebuild, since Rebuild writes into the points text and
        /// columns container that BuildFrame creates.
        /// </summary>
        public static SkillTreeScreen Create(Game g, Transform canvas) { var r = UI.Rect(canvas, "SkillTree"); UI.Fill(r, 0f); var s = r.gameObject.AddComponent<SkillTreeScreen>(); s.game = g; s.hero = g.hero; s.root = r; s.BuildFrame(); s.Rebuild(); return s; }
        Color Accent => hero.stats.accent;

        void BuildFrame()
        {
            // Semi-transparent black layer covering the whole overlay behind the 1240 by 840
            // panel.
            UI.Fill(UI.Image(root, Art.Square, new Color(0,0,0,.7f),"Dim",true).rectTransform, 0f);
            var panel = UI.PanelBox(root, new Color(.03f,.025f,.028f,.97f), "Panel"); UI.Place(panel.rectTransform, new Vector2(.5f,.5f), Vector2.zero, new Vector2(1240,840));
            UI.Place(UI.Text(panel.transform, hero.stats.name+"  /  SKILL TREE", 30, UI.Gold, TextAnchor.MiddleLeft, true, "Title").rectTransform, new Vector2(0,1), new Vector2(28,-18), new Vector2(700,40), new Vector2(0,1));
            points = UI.Text(panel.transform, "", 20, V.Lighten(Accent,.3f), TextAnchor.MiddleRight, false, "Points"); UI.Place(points.rectTransform, new Vector2(1,1), new Vector2(-28,-22), new Vector2(520,32), new Vector2(1,1));
            columns = UI.Place(UI.Rect(panel.transform,"Columns"), new Vector2(0,1), new Vector2(24,-70), new Vector2(860,740), new Vector2(0,1));
            var detail=UI.Image(panel.transform,Art.Square,new Color(.06f,.05f,.05f,.95f),"Detail",false); UI.Place(detail.rectTransform,new Vector2(1,1),new Vector2(-24,-70),new Vector2(320,420),new Vector2(1,1)); UI.Outlined(detail, V.A(UI.Gold,.3f), 1f);
            detailTitle = UI.Text(detail.transform,"",22,UI.Gold,TextAnchor.UpperLeft,true,"DetailTitle"); UI.Place(detailTitle.rectTransform,new Vector2(0,1),new Vector2(16,-14),new Vector2(290,60),new Vector2(0,1));
            detailBody = UI.Text(detail.transform,"",17,UI.Paper,TextAnchor.UpperLeft,false,"DetailBody"); UI.Place(detailBody.rectTransform,new Vector2(0,1),new Vector2(16,-80),new Vector2(290,260),new Vector2(0,1));
            detailState = UI.Text(detail.transform,"",15,UI.Muted,TextAnchor.LowerLeft,false,"DetailState"); UI.Place(detailState.rectTransform,new Vector2(0,0),new Vector2(16,14),new Vector2(290,60),new Vector2(0,0));
            UI.Place(UI.Button(panel.transform,"CLOSE",game.Resume,18,"Button").transform as RectTransform,new Vector2(1,0),new Vector2(-24,22),new Vector2(150,42),new Vector2(1,0));
            // Respec resets the tree, sets the chosen core back to index 0, then goes through
            // Changed like any other edit.
            UI.Place(UI.Button(panel.transform,"RESPEC",()=>{hero.tree.Reset(); hero.tree.sustained=0; Changed();},18,"Button").transform as RectTransform,new Vector2(1,0),new Vector2(-186,22),new Vector2(130,42),new Vector2(1,0));
            UI.Place(UI.Text(panel.transform,"Click / A selects or learns. Y learns / upgrades.\nEach style has a Core attack available at level 2.",14,UI.Muted,TextAnchor.UpperLeft,false,"Hint").rectTransform,new Vector2(1,1),new Vector2(-24,-500),new Vector2(320,60),new Vector2(1,1));
            // Default detail text, shown until a node is hovered or selected.
            ShowDetail("Skill tree","Hover a node to see what it does. You earn one point per level.","");
        }

        void Rebuild()
        {
            // Saves the id of the selected button before the old buttons go, so Register can find
            // its replacement. No selection, or one not in ids, gives a null focus.
            var current=EventSystem.current?.currentSelectedGameObject;
            // Deactivating before Destroy hides the old objects at once, since Destroy only takes
            // effect at the end of the frame.
            focus=current!=null && ids.TryGetValue(current,out var id)?id:null; ids.Clear(); learn.Clear(); foreach(var o in built){ o.SetActive(false); Destroy(o);} built.Clear(); firstButton=null;
            // Syncs the tree's level with the hero before points and reasons are read.
            var tree = hero.tree; tree.level = hero.level;
            // One point reads "1 POINT AVAILABLE"; zero or two read "POINTS".
            points.text = tree.Points()+" POINT"+(tree.Points()==1?"":"S")+" AVAILABLE   •   LEVEL "+hero.level;
            // Without a tree only the points line is drawn, no buttons exist and nothing gets
            // selected.
            if (!tree.HasTree) return;
            for (int b=0;b<3;b++)
            {
                // Columns are 282 apart with 264-wide content, so x is 10, 292 and 574 for
                // branches 0 to 2.
                float x=10+b*282;
                var h=UI.Text(columns,tree.BranchName(b).ToUpperInvariant(),18,V.Lighten(Accent,.25f),TextAnchor.MiddleCenter,true,"Branch"); UI.Place(h.rectTransform,new Vector2(0,1),new Vector2(x,0),new Vector2(264,28),new Vector2(0,1)); built.Add(h.gameObject);
                var spent=UI.Text(columns,tree.BranchSpent(b)+" points"+(tree.keystone==b?"  •  KEYSTONE":""),13,UI.Muted,TextAnchor.MiddleCenter,false,"Spent"); UI.Place(spent.rectTransform,new Vector2(0,1),new Vector2(x,-26),new Vector2(264,18),new Vector2(0,1)); built.Add(spent.gameObject);
                CoreNode(tree.CoreForBranch(b),x,-54);
                // Core node at -54 with its upgrade button 74 below it; the seven rows start at
                // -176 and step 78, so row 6 sits at -644.
                for(int r=0;r<7;r++) Node(b,r,x,-176-r*78);
            }
            // Selects the restored focus, or else the first button built, which is branch 0's core
            // node.
            if(firstButton!=null)EventSystem.current?.SetSelectedGameObject(firstButton.gameObject);
        }

        /// <summary>
        /// Indexed by row, one label for each of the seven rows Rebuild draws per branch.
        /// </summary>
        static readonly string[] RowLabels={"SKILL I","SKILL II","SKILL IV","ULTIMATE","PASSIVE","KEYSTONE","MASTERY"};
        void Node(int branch,int row,float x,float y)
        {
            // An empty reason means the node can be bought. A row with a skill slot counts as
            // equipped when that slot holds this branch. A row without one counts only from row 5
            // up on the keystone branch. Both cases need rank above 0.
            var tree=hero.tree; int rank=tree.Rank(branch,row); string reason=tree.Reason(branch,row); bool can=reason.Length==0; int slot=SkillTree.SlotOf(row); bool equipped=slot>=0?tree.EquippedBranch(slot)==branch && rank>0:row>=5&&tree.keystone==branch&&rank>0;
            var b=UI.Button(columns,"",()=>Press(branch,row),14,"Node"); var rt=b.transform as RectTransform; UI.Place(rt,new Vector2(0,1),new Vector2(x,y),new Vector2(264,70),new Vector2(0,1));
            // Background priority is equipped, then owned, then buyable, then locked.
            var colors=b.colors; colors.normalColor=equipped?new Color(.2f,.12f,.05f,.98f):rank>0?new Color(.12f,.08f,.05f,.96f):can?new Color(.08f,.065f,.05f,.96f):new Color(.045f,.04f,.04f,.9f); b.colors=colors;
            // A click goes through Press, which can also equip, while the gamepad action only
            // tries to buy.
            built.Add(b.gameObject); if(firstButton==null)firstButton=b; Register(b,"node:"+branch+":"+row,()=>LearnNode(branch,row));
            // Icon index 6+branch*7+row runs from 6 to 26 over three branches of seven rows;
            // branch 1 row 2 gives 15.
            var icon=UI.Image(rt,Art.Ability(hero.kind,6+branch*7+row),rank>0?Color.white:can?new Color(.75f,.72f,.7f):new Color(.35f,.33f,.33f),"Icon",false); icon.preserveAspect=true; UI.Place(icon.rectTransform,new Vector2(0,.5f),new Vector2(6,0),new Vector2(60,60),new Vector2(0,.5f));
            UI.Place(UI.Text(rt,tree.Title(branch,row),15,rank>0?UI.Gold:UI.Paper,TextAnchor.UpperLeft,false,"Name").rectTransform,new Vector2(0,1),new Vector2(72,-6),new Vector2(188,40),new Vector2(0,1));
            // "ON" is appended only for equipped rows that have a skill slot.
            string meta=RowLabels[row]+"  "+rank+"/"+SkillTree.MaxRank(row)+(equipped&&slot>=0?"  •  ON":"");
            UI.Place(UI.Text(rt,meta,11,equipped?V.Lighten(Accent,.3f):UI.Muted,TextAnchor.LowerLeft,false,"Meta").rectTransform,new Vector2(0,0),new Vector2(72,6),new Vector2(188,16),new Vector2(0,0));
            // Hover and controller selection show the same text, built from rank, can and reason
            // captured at build time; that stays correct because every change rebuilds. A buyable
            // node at rank 2 of 3 reads "Rank 2 of 3. Click to buy a rank."
            var trigger=b.gameObject.AddComponent<EventTrigger>(); Trigger(trigger,EventTriggerType.PointerEnter,()=>ShowDetail(tree.Title(branch,row),tree.Description(branch,row),(rank>0?"Rank "+rank+" of "+SkillTree.MaxRank(row)+". ":"")+(can?"Click to buy a rank.":reason+".")+(rank>0&&slot>=0&&!equipped?" Click to equip.":""))); Trigger(trigger,EventTriggerType.Select,()=>ShowDetail(tree.Title(branch,row),tree.Description(branch,row),(rank>0?"Rank "+rank+" of "+SkillTree.MaxRank(row)+". ":"")+(can?"Click to buy a rank.":reason+".")+(rank>0&&slot>=0&&!equipped?" Click to equip.":"")));
        }

        void CoreNode(int index,float x,float y)
        {
            // A click makes this core tree.sustained only once the hero reaches its level, while
            // the registered gamepad action upgrades it instead. Selected requires unlocked, so a
            // locked core never shows as selected. The meta line shows the cost rounded to an
            // integer and the resource name in lower case.
            var tree=hero.tree;var move=hero.CoreConfigured(index);bool unlocked=hero.level>=SkillTree.SustainedLevels[index];bool selected=hero.CoreSelected==index&&unlocked;int rank=tree.CoreRank(index);var b=UI.Button(columns,"",()=>{if(unlocked){tree.sustained=index;Changed();}},14,"Core");var rt=b.transform as RectTransform;UI.Place(rt,new Vector2(0,1),new Vector2(x,y),new Vector2(264,70),new Vector2(0,1));var colors=b.colors;colors.normalColor=selected?new Color(.2f,.12f,.05f,.98f):unlocked?new Color(.08f,.065f,.05f,.96f):new Color(.045f,.04f,.04f,.9f);b.colors=colors;built.Add(b.gameObject);if(firstButton==null)firstButton=b;Register(b,"core:"+index,()=>LearnCore(index));var icon=UI.Image(rt,Art.CoreIcon(hero.kind,index),unlocked?Color.white:new Color(.35f,.33f,.33f),"Icon",false);icon.preserveAspect=true;UI.Place(icon.rectTransform,new Vector2(0,.5f),new Vector2(6,0),new Vector2(56,56),new Vector2(0,.5f));UI.Place(UI.Text(rt,move.name,15,selected?UI.Gold:UI.Paper,TextAnchor.UpperLeft,false,"Name").rectTransform,new Vector2(0,1),new Vector2(66,-6),new Vector2(194,22),new Vector2(0,1));UI.Place(UI.Text(rt,(unlocked?(selected?"SELECTED":"Click to select"):"Level "+SkillTree.SustainedLevels[index])+"  •  "+Mathf.RoundToInt(move.cost)+" "+hero.stats.resource.ToLowerInvariant(),11,selected?V.Lighten(Accent,.3f):UI.Muted,TextAnchor.LowerLeft,false,"Meta").rectTransform,new Vector2(0,0),new Vector2(66,6),new Vector2(194,30),new Vector2(0,0));var trigger=b.gameObject.AddComponent<EventTrigger>();Trigger(trigger,EventTriggerType.PointerEnter,()=>ShowDetail(move.name,move.copy,unlocked?"Core rank "+rank+"/2.":"Unlocks at level "+SkillTree.SustainedLevels[index]+"."));Trigger(trigger,EventTriggerType.Select,()=>ShowDetail(move.name,move.copy,unlocked?"Core rank "+rank+"/2.":"Unlocks at level "+SkillTree.SustainedLevels[index]+"."));
            // Upgrade button reads MAX from rank 2. At rank 0 it describes the generic first rank,
            // and later ranks use the hero kind's upgrade name and text. CoreReason is called when
            // the event fires, so that text is current. This button becomes the selection only
            // when the saved focus names it.
            var up=UI.Button(columns,rank>=2?"MAX":"UPGRADE  "+rank+"/2",()=>LearnCore(index),18,"CoreUp");UI.Place(up.transform as RectTransform,new Vector2(0,1),new Vector2(x,y-74),new Vector2(264,34),new Vector2(0,1));built.Add(up.gameObject);Register(up,"up:"+index,()=>LearnCore(index));var upTrigger=up.gameObject.AddComponent<EventTrigger>();var (upName,upCopy)=Hero.CoreUpgrades[hero.kind][index];Trigger(upTrigger,EventTriggerType.PointerEnter,()=>ShowDetail(rank==0?"Core rank 1":upName,rank==0?"This Core attack costs 10% less.":upCopy,tree.CoreReason(index).Length==0?"Click to spend a point.":tree.CoreReason(index)+"."));Trigger(upTrigger,EventTriggerType.Select,()=>ShowDetail(rank==0?"Core rank 1":upName,rank==0?"This Core attack costs 10% less.":upCopy,tree.CoreReason(index).Length==0?"Click to spend a point.":tree.CoreReason(index)+"."));
        }

        static void Trigger(EventTrigger trigger,EventTriggerType type,Action action)
        {
            // Adds one entry per call; the listener discards the event data it is passed.
            var e=new EventTrigger.Entry{eventID=type};e.callback.AddListener(_=>action());trigger.triggers.Add(e);
        }

        /// <summary>
        /// Click order is buy if possible, else equip an owned node, else play the denied sound
        /// without writing a reason.
        /// </summary>
        void Press(int branch,int row)
        {
            var tree=hero.tree;
            if(tree.Buy(branch,row)){game.sound.Play("portal");Changed();return;}
            if(tree.Rank(branch,row)>0){tree.Equip(branch,row);game.sound.Play("click");Changed();return;}
            game.sound.Play("denied");
        }
        /// <summary>
        /// Equipment is recalculated before saving and redrawing, so both see the updated tree.
        /// </summary>
        void Changed(){hero.RecalculateEquipment();game.SaveLoadout(true);Rebuild();}
        /// <summary>
        /// Writes all three lines together, so an empty state argument clears an earlier reason.
        /// </summary>
        void ShowDetail(string title,string body,string state){detailTitle.text=title;detailBody.text=body;detailState.text=state;}
    }
}
