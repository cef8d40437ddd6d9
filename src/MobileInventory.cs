/*
 * Builds and runs a handheld-friendly gear screen as a separate canvas that is only live while the
 * game is in inventory mode. Refresh throws away and rebuilds every widget under a safe-area
 * surface: the equipped paper doll, a tabbed bag/stash/stats panel, a bottom action bar and a
 * hidden item inspector. Select and UpdateDetails only recolour highlights and rewrite text, with
 * no rebuild. Equip, transfer and drop go through the hero, set a notice and then call Refresh so
 * every panel shows the new state. Touch buttons and gamepad buttons call the same handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public class MobileInventory : MonoBehaviour
    {
        /// <summary>
        /// Paper-doll layout: each box is measured from the doll's top-left corner (paperLeft,
        /// paperTop) with y growing downward, and sized in canvas units after scaling. The slot key
        /// is looked up in hero.equipped, and the short label is shown only when that slot is
        /// empty.
        /// </summary>
        private static readonly (string slot,Rect box,string label)[] Slots=
        {
            ("head",new Rect(104,0,44,44),"HEAD"),("amulet",new Rect(156,0,44,44),"AMU"),
            ("weapon",new Rect(0,48,52,88),"MAIN"),("body",new Rect(96,48,60,82),"BODY"),
            ("offhand",new Rect(200,48,52,88),"OFF"),("hands",new Rect(0,144,44,44),"HAND"),
            ("ring_left",new Rect(52,144,44,44),"L"),("belt",new Rect(104,144,44,44),"BELT"),
            ("ring_right",new Rect(156,144,44,44),"R"),("feet",new Rect(208,144,44,44),"FEET")
        };
        private static readonly Color Selected=V.Hex("ffcf6a");
        private Game game;Hero hero;
        private RectTransform root,surface,inspector;
        /// <summary>
        /// The last canvas size and safe area that were laid out; Update compares against them to
        /// decide when a rebuild is needed.
        /// </summary>
        private Vector2 lastSize;
        private Rect lastSafeArea;
        private ScrollRect detailScroll;
        private int tab;
        private bool inspecting;
        /// <summary>
        /// An empty string means no selection, no notice, or no ring target chosen yet; code checks
        /// Length rather than null.
        /// </summary>
        private string selected="",notice="",destination="";
        private ScrollRect bag;
        private Text selectionLabel,details;
        /// <summary>
        /// Kept across rebuilds so the bag does not jump back to the top; 1 is the top in
        /// ScrollRect's normalized scale.
        /// </summary>
        private float bagScroll=1;
        private Button equipButton,transferButton,inspectButton,inspectorEquip,inspectorTransfer,ringLeft,ringRight;
        /// <summary>
        /// Outline of each filled tile, keyed by item uid, so the selection highlight can move
        /// without a rebuild. It is cleared on every Refresh.
        /// </summary>
        private readonly Dictionary<string,Outline> frames=new Dictionary<string,Outline>();

        /// <summary>
        /// Wires the component to its game and hero. No widgets are built here: the first Refresh,
        /// run from Update once inventory mode is active, creates them.
        /// </summary>
        public static MobileInventory Create(Game g)
        {
            var c=UI.Canvas("MobileInventory",30);
            var scaler=c.GetComponent<CanvasScaler>();
            // The landscape reference resolution. Update swaps it to 450x800 whenever the screen
            // is taller than it is wide.
            scaler.referenceResolution=new Vector2(800,450);
            scaler.screenMatchMode=CanvasScaler.ScreenMatchMode.Expand;
            var inventory=c.gameObject.AddComponent<MobileInventory>();
            inventory.game=g;inventory.hero=g.hero;inventory.root=(RectTransform)c.transform;
            return inventory;
        }
        /// <summary>
        /// Pins a rect to its parent's top-left with a top-left pivot and negates y, so every
        /// layout number in this class counts down from the top edge.
        /// </summary>
        static RectTransform At(RectTransform rt,float x,float y,float w,float h)
        {
            rt.anchorMin=rt.anchorMax=new Vector2(0,1);rt.pivot=new Vector2(0,1);
            rt.anchoredPosition=new Vector2(x,-y);rt.sizeDelta=new Vector2(w,h);return rt;
        }
        static Text Label(Transform parent,string value,float x,float y,float w,float h,int size,Color color,bool heading=false)
        {
            var t=UI.Text(parent,value,size,color,TextAnchor.MiddleLeft,heading);At(t.rectTransform,x,y,w,h);
            t.horizontalOverflow=HorizontalWrapMode.Wrap;return t;
        }
        static Button Btn(Transform parent,string label,float x,float y,float w,float h,System.Action click,int size=18)
        {
            var b=UI.Button(parent,label,click,size);At((RectTransform)b.transform,x,y,w,h);return b;
        }
        private void Update()
        {
            // While the game is in any other mode, the canvas neither relayouts nor reacts to the
            // gamepad.
            if(game.mode!=GameMode.Inventory){return;}
            root.GetComponent<CanvasScaler>().referenceResolution=Screen.height>Screen.width
                ?new Vector2(450,800):new Vector2(800,450);
            // Rotating the device changes both the reference resolution and the rect size, so this
            // one check also handles orientation changes.
            if(root.rect.size!=lastSize||Screen.safeArea!=lastSafeArea){Refresh();}
            var pad=UnityEngine.InputSystem.Gamepad.current;
            if(pad==null){return;}
            // Tab switching is locked while the inspector is open. Right shoulder steps forward,
            // and adding 2 mod 3 steps back: from tab 0, left gives (0+2)%3=2 (STATS), and right
            // from tab 2 gives 0.
            if(!inspecting&&(pad.leftShoulder.wasPressedThisFrame||pad.rightShoulder.wasPressedThisFrame))
            { tab=(tab+(pad.rightShoulder.wasPressedThisFrame?1:2))%3;notice="";Refresh();return; }
            if(pad.buttonWest.wasPressedThisFrame){EquipSelected();}
            else if(pad.buttonNorth.wasPressedThisFrame){TransferSelected();}
            else if(pad.buttonEast.wasPressedThisFrame&&inspecting){CloseDetails();}
        }
        private void Refresh()
        {
            lastSize=root.rect.size;
            lastSafeArea=Screen.safeArea;
            // Read the old bag's scroll position before its surface is destroyed, so the new bag
            // opens at the same place.
            if(bag!=null){bagScroll=bag.verticalNormalizedPosition;}
            if(surface!=null){Destroy(surface.gameObject);}
            frames.Clear();
            // Keep every handheld control inside the visible area of notched displays.
            surface=UI.Rect(root,"Surface");UI.Fill(surface,0);
            // Turns the pixel safe area into fractions of the screen. For example, a safe xMin of
            // 88 on a 2400-pixel-wide screen becomes an anchor of about 0.037.
            surface.anchorMin=new Vector2(lastSafeArea.xMin/Screen.width,lastSafeArea.yMin/Screen.height);
            surface.anchorMax=new Vector2(lastSafeArea.xMax/Screen.width,lastSafeArea.yMax/Screen.height);
            surface.offsetMin=surface.offsetMax=Vector2.zero;
            // Forces layout now so surface.rect below reports the safe-area size, not a stale or
            // zero size.
            Canvas.ForceUpdateCanvases();
            UI.Fill(UI.Image(surface,Art.Square,new Color(0.031f,0.043f,0.075f,.98f),"Shade").rectTransform);
            // Below 650 units wide, the bag panel goes under the doll instead of beside it.
            float w=surface.rect.width,h=surface.rect.height;bool narrow=w<650;
            Label(surface,hero.stats.name.ToUpperInvariant()+" / GEAR",14,8,w-126,38,24,UI.Gold,true);
            Btn(surface,"CLOSE",w-104,4,96,44,game.Resume);
            float paperLeft=16,paperTop=82;
            At(UI.PanelBox(surface,null,"Equipped").rectTransform,paperLeft-6,paperTop-28,264,216);
            Label(surface,"EQUIPPED / LV "+hero.level,paperLeft,paperTop-28,258,28,18,UI.Paper);
            foreach(var (slot,box,label) in Slots)
            {
                hero.equipped.TryGetValue(slot,out var item);
                Tile(surface,item,label,paperLeft+box.x,paperTop+box.y,box.width,box.height);
            }
            // Narrow layout: the bag starts at y 300, under the doll, which ends near y 270. Wide
            // layout: it starts at x 292, to the right of the 264-wide doll panel. At least 150
            // units of height are kept even if this overflows the bottom bar.
            float bx=narrow?16:292,by=narrow?300:54,bw=w-bx-20,bh=Mathf.Max(150,h-by-84);
            At(UI.PanelBox(surface,null,"BagPanel").rectTransform,bx,by,bw,bh);
            var tabs=new[]{"BAG","STASH","STATS"};
            for(int i=0;i<3;i++)
            {
                // Copies the loop variable so each tab's delegate keeps its own index rather than
                // the final value of i.
                int index=i;
                var button=Btn(surface,tabs[i],bx+i*bw/3,by,bw/3-4,44,delegate{tab=index;notice="";Refresh();});
                if(i==tab){button.GetComponent<Outline>().effectColor=Selected;}
            }
            var view=At(UI.Rect(surface,"BagView"),bx+4,by+48,bw-8,bh-52);
            view.gameObject.AddComponent<RectMask2D>();
            // A clear full-size image gives the viewport a raycast target, so drags on the gaps
            // between tiles still scroll.
            UI.Fill(UI.Image(view,Art.Square,Color.clear,"Hit").rectTransform);
            var content=UI.Rect(view,"Content");
            content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);
            content.pivot=new Vector2(.5f,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
            bag=view.gameObject.AddComponent<ScrollRect>();
            bag.content=content;bag.viewport=view;bag.horizontal=false;
            bag.movementType=ScrollRect.MovementType.Elastic;bag.scrollSensitivity=30;
            if(tab<2)
            {
                var items=tab==0?hero.backpack:hero.stash;
                // Fits 66-unit cells with a floor of two per row, then shares the leftover width.
                // For bw=400: perRow=floor(380/66)=5, and tile=min(72,(380-24)/5)=71.2.
                int perRow=Mathf.Max(2,Mathf.FloorToInt((bw-20)/66));
                float tile=Mathf.Min(72,(bw-20-(perRow-1)*6)/perRow);
                for(int i=0;i<items.Count;i++)
                {
                    Tile(content,items[i],"",4+(i%perRow)*(tile+6),4+(i/perRow)*(tile+6),tile,tile);
                }
                // Content height for the ScrollRect: rows times the pitch (tile + 6), plus
                // padding. With 7 items at 5 per row, that is 8+2*77.2=162.4.
                float needed=8+Mathf.CeilToInt(items.Count/(float)perRow)*(tile+6);
                if(items.Count==0)
                {
                    Label(content,tab==0?"Your bag is empty.":"Your stash is empty.",8,4,bw-24,32,20,UI.Muted);
                    needed=40;
                }
                content.sizeDelta=new Vector2(0,needed);
            }
            else
            {
                var a=hero.attributes;
                var stats=string.Format("Life {0} / {1}\nArmor {2:0.0}  /  {3} {4:0}\nCritical {5:0.0}%\nSTR {6}   DEX {7}\nINT {8}   VIT {9}\nMovement {10:0}\nCooldown reduction {11:0}%",
                    Mathf.CeilToInt(hero.hp),Mathf.CeilToInt(hero.maxHp),hero.armor,
                    hero.stats.usesAttack?"Attack":"Spell",hero.Power(),hero.crit*100,
                    a["strength"],a["dexterity"],a["intelligence"],a["vitality"],
                    hero.stats.speed,(1-hero.cooldownFactor)*100);
                Label(content,stats,8,4,bw-24,230,20,UI.Paper).alignment=TextAnchor.UpperLeft;
                content.sizeDelta=new Vector2(0,240);
            }
            // Applied after content is sized so the saved normalized position maps onto the new
            // content height.
            bag.verticalNormalizedPosition=bagScroll;
            selectionLabel=Label(surface,"",12,h-80,w-24,28,18,UI.Paper);
            selectionLabel.horizontalOverflow=HorizontalWrapMode.Wrap;
            // Four equal buttons share the width minus 40 units of margins and gaps, each placed 8
            // units further right than the last.
            float by2=h-50,gap=(w-40)/4;
            equipButton=Btn(surface,"EQUIP",8,by2,gap,44,EquipSelected);
            transferButton=Btn(surface,"STASH",16+gap,by2,gap,44,TransferSelected);
            inspectButton=Btn(surface,"DETAILS",24+2*gap,by2,gap,44,OpenDetails);
            Btn(surface,"BACK",32+3*gap,by2,gap,44,game.Resume);
            // The inspector is built last so it is the topmost sibling and covers the rest of the
            // surface when shown.
            BuildInspector(w,h);
            UpdateDetails();
        }
        /// <summary>
        /// Builds one slot or bag cell. The click captures the uid, and an empty cell captures "",
        /// so tapping an empty slot clears the selection. Only filled cells get a rarity frame,
        /// icon, markers and an entry in frames.
        /// </summary>
        private void Tile(Transform parent,Item item,string emptyLabel,float x,float y,float w,float h)
        {
            string uid=item!=null?item.uid:"";
            var button=Btn(parent,item==null?emptyLabel:"",x,y,w,h,delegate{Select(uid);},14);
            var frame=button.GetComponent<Outline>();
            if(item==null){return;}
            frame.effectColor=V.Darken(ItemCatalog.Colors[item.rarity],.25f);
            // Falls back to the drop name's icon when the item kind has none. Items the hero's
            // class cannot use are tinted reddish.
            var icon=UI.Image(button.transform,Art.Item(item.kind)??Art.Item(ItemCatalog.DropName(item.kind)),
                ItemCatalog.Compatible(item,hero.kind)?Color.white:new Color(.6f,.3f,.3f),"Icon",false);
            icon.preserveAspect=true;
            UI.Fill(icon.rectTransform,4);
            var flag=GearCompare.Marker(hero,item);
            if(flag.Length>0)
            {
                // The marker text from GearCompare picks its colour: "+" gets one colour and any
                // other non-empty marker gets the other.
                var corner=UI.Text(button.transform,flag,16,flag=="+"?V.Hex("7fe08a"):V.Hex("f0d49b"),TextAnchor.UpperRight,true,"Marker");
                UI.Fill(corner.rectTransform,2);
                UI.Outlined(corner,new Color(0,0,0,.9f),1.5f);
            }
            if(item.tier>0)
            {
                // Tier is clamped into the numeral table. Because tier>0 here, only indices 1 to 3
                // (I, II or III) can be shown.
                var tier=UI.Text(button.transform,new[]{"","I","II","III"}[Mathf.Clamp(item.tier,0,3)],12,V.Hex("ffcf6a"),TextAnchor.LowerLeft,true,"Tier");
                UI.Fill(tier.rectTransform,2);
                UI.Outlined(tier,new Color(0,0,0,.9f),1.5f);
            }
            frames[uid]=frame;
        }
        private void BuildInspector(float width,float height)
        {
            float panelWidth=Mathf.Min(width-24,860);
            inspector=At(UI.PanelBox(surface,new Color(.035f,.04f,.06f,.99f),"Inspector").rectTransform,
                (width-panelWidth)*.5f,12,panelWidth,height-24);
            // From here on, width is the panel width plus 24, so expressions like width-24-104
            // give positions inside the panel. The close button sits 104 units from its right
            // edge, and the scroll view ends up panelWidth-24 wide.
            width=panelWidth+24;
            Label(inspector,"ITEM DETAILS",12,6,width-160,40,22,UI.Gold,true);
            Btn(inspector,"CLOSE",width-24-104,4,96,44,CloseDetails);
            // top equals the panel's own height. The ring choice row sits at top-100 and the
            // action row at top-52, both below the scroll view, which stops 104 units above the
            // bottom.
            float top=height-24;
            var view=At(UI.Rect(inspector,"DetailView"),12,52,width-48,top-52-104);
            view.gameObject.AddComponent<RectMask2D>();
            UI.Fill(UI.Image(view,Art.Square,Color.clear,"Hit").rectTransform);
            var content=UI.Rect(view,"Content");
            content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);
            content.pivot=new Vector2(.5f,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
            var scroll=view.gameObject.AddComponent<ScrollRect>();
            scroll.content=content;scroll.viewport=view;scroll.horizontal=false;
            scroll.movementType=ScrollRect.MovementType.Elastic;scroll.scrollSensitivity=30;
            detailScroll=scroll;
            details=UI.Text(content,"",16,UI.Paper,TextAnchor.UpperLeft);
            details.rectTransform.anchorMin=new Vector2(0,1);details.rectTransform.anchorMax=new Vector2(1,1);
            details.rectTransform.pivot=new Vector2(.5f,1);details.rectTransform.anchoredPosition=Vector2.zero;
            details.horizontalOverflow=HorizontalWrapMode.Wrap;details.verticalOverflow=VerticalWrapMode.Overflow;
            // The layout group and size fitter let the content grow to the wrapped text's
            // preferred height, so long descriptions scroll instead of being cut off.
            var fit=content.gameObject.AddComponent<VerticalLayoutGroup>();
            fit.childControlHeight=true;fit.childControlWidth=true;
            fit.childForceExpandHeight=false;fit.childForceExpandWidth=true;
            fit.padding=new RectOffset(12,12,8,12);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
            float ringWidth=(width-56)/2;
            ringLeft=Btn(inspector,"Replace LEFT ring",12,top-100,ringWidth,44,()=>{destination="ring_left";UpdateDetails();},16);
            ringRight=Btn(inspector,"Replace RIGHT ring",20+ringWidth,top-100,ringWidth,44,()=>{destination="ring_right";UpdateDetails();},16);
            float actionWidth=(width-64)/3;
            inspectorEquip=Btn(inspector,"EQUIP",12,top-52,actionWidth,44,EquipSelected);
            inspectorTransfer=Btn(inspector,"STASH",20+actionWidth,top-52,actionWidth,44,TransferSelected);
            Btn(inspector,"DROP",28+2*actionWidth,top-52,actionWidth,44,DropSelected);
            // A rebuild keeps the inspector open only if it was open and the selected item still
            // exists, for example not after a drop.
            inspector.gameObject.SetActive(inspecting&&hero.ItemById(selected)!=null);
        }
        /// <summary>Move the highlight without rebuilding the layout.</summary>
        public void Select(string uid)
        {
            // Picking a different item forgets the ring target chosen for the previous one.
            // Re-selecting the same item keeps it.
            if(selected!=uid){destination="";}
            selected=uid;notice="";UpdateDetails();
        }
        private void UpdateDetails()
        {
            // details only exists after the first Refresh, so an early Select just stores the uid.
            if(details==null){return;}
            var item=hero.ItemById(selected);
            // Equip, transfer and details are enabled together, only when the selected uid
            // resolves to an item.
            transferButton.interactable=inspectButton.interactable=item!=null;
            equipButton.interactable=transferButton.interactable;
            foreach(var pair in frames)
            {
                var tileItem=hero.ItemById(pair.Key);
                // The selected tile gets the highlight colour and a thicker outline. All other
                // tiles go back to their darkened rarity colour.
                pair.Value.effectColor=pair.Key==selected?Selected:
                    (tileItem!=null?V.Darken(ItemCatalog.Colors[tileItem.rarity],.25f):V.A(UI.Gold,.55f));
                pair.Value.effectDistance=pair.Key==selected?new Vector2(3,-3):new Vector2(1.5f,-1.5f);
            }
            bool ring=item!=null&&item.slot=="ring";
            ringLeft.gameObject.SetActive(ring);ringRight.gameObject.SetActive(ring);
            if(ring)
            {
                // With no target chosen yet, a ring goes to the left hand if that slot is free and
                // otherwise to the right, replacing what is there.
                if(destination.Length==0)
                {destination=!hero.equipped.ContainsKey("ring_left")?"ring_left":"ring_right";}
                ringLeft.GetComponent<Outline>().effectColor=destination=="ring_left"?Selected:V.A(UI.Gold,.55f);
                ringRight.GetComponent<Outline>().effectColor=destination=="ring_right"?Selected:V.A(UI.Gold,.55f);
            }
            if(item==null)
            {
                selectionLabel.text=hero.gold+" GOLD  /  Select gear to equip or inspect.";
                details.text="Select an item from your equipment, bag or stash.";
                return;
            }
            string source=hero.Source(selected);
            // Any source other than backpack or stash is treated as an equipped slot, which flips
            // the main action to UNEQUIP.
            bool equipped=source!="backpack"&&source!="stash";
            string action=equipped?"UNEQUIP":"EQUIP",other=source=="stash"?"TO BAG":"STASH";
            UI.SetLabel(equipButton,action);UI.SetLabel(inspectorEquip,action);
            UI.SetLabel(transferButton,other);UI.SetLabel(inspectorTransfer,other);
            // A pending notice replaces the item name until the next Select or tab change clears
            // it.
            selectionLabel.text=(notice.Length>0?notice:item.name+" / "+ItemCatalog.RarityNames[item.rarity]);
            string color=ColorUtility.ToHtmlStringRGB(ItemCatalog.Colors[item.rarity]);
            // Tiered items show their tier bonus as a whole percent. An untiered item that is
            // eligible shows the tier-0 name marked as forge-upgradable, and any other item shows
            // no line.
            string tierLine=item.tier>0?"\n<color=#ffcf6a>"+GearTiers.TierName(item.tier)+" (+"+Mathf.RoundToInt(GearTiers.Bonus(item.tier)*100)+"% base stats)</color>"
                :(GearTiers.Eligible(item)?"\n<color=#ffcf6a>"+GearTiers.TierName(0)+" (forge upgradable)</color>":"");
            string text="<color=#"+color+"><size=19>"+item.name+" / LV "+item.itemLevel+"</size>\n"
                +ItemCatalog.RarityNames[item.rarity]+" / "+item.slot.Replace("_"," ")+"</color>"+tierLine
                +string.Format("\nLife +{0}   Armor +{1:0.0}   Power +{2:0.0}%",item.EffHealth,item.EffArmor,item.EffPower*100)
                +string.Format("\nCooldown +{0:0.0}% / ",item.EffHaste*100)+ItemCatalog.Requirement(item);
            // Capitalizes only the first letter of each attribute key, so "strength" is shown as
            // "Strength +3".
            foreach(var pair in ItemCatalog.Attributes(item)){text+="\n"+char.ToUpperInvariant(pair.Key[0])+pair.Key.Substring(1)+" +"+pair.Value;}
            var perk=ItemCatalog.PerkOf(item,hero.kind);
            if(perk!=null){text+="\n<color=#ff9234>"+perk.name+"</color>: "+string.Join(" / ",perk.lines);}
            foreach(var setLine in EndgameLoot.Lines(item)){text+="\n<color=#cc73ff>"+setLine+"</color>";}
            // Only unequipped gear gets a comparison to what it would displace
            if(!equipped){text+="\n\n"+GearCompare.RichSummary(hero,item,ring?destination:"");}
            details.text=text;
            // Long descriptions may not fit on small screens, so the content grows and scrolls
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)details.transform.parent);
        }
        public void OpenDetails()
        {
            // The inspector cannot open with no valid selection.
            if(hero.ItemById(selected)==null){return;}
            inspecting=true;inspector.gameObject.SetActive(true);
            inspector.SetAsLastSibling();
            // Layout must be current before setting the scroll position, or the value is applied
            // to stale content bounds. A value of 1 shows the top of the description.
            Canvas.ForceUpdateCanvases();
            detailScroll.verticalNormalizedPosition=1;
        }
        private void CloseDetails()
        {
            inspecting=false;inspector.gameObject.SetActive(false);
        }
        private void EquipSelected()
        {
            if(selected.Length==0){return;}
            string source=hero.Source(selected);
            // Equipped items are unequipped. Bag and stash items are equipped using the current
            // ring target, which is only set for rings.
            bool moved=source!="backpack"&&source!="stash"?hero.Unequip(selected):hero.Equip(selected,destination);
            notice=moved?"Gear updated.":"Check class, bag space and weapon requirements.";
            // Refresh rebuilds every widget (including the details pane), keeping
            // the equipped/bag/stash highlights in sync
            Refresh();
        }
        private void TransferSelected()
        {
            if(selected.Length==0){return;}
            // QuickTransfer moves the item between bag and stash and reports failure as a full
            // destination. The loadout is saved whether or not it succeeded.
            notice=hero.QuickTransfer(selected)?"Item moved.":"No free space for this item.";
            game.SaveLoadout(false);
            Refresh();
        }
        private void DropSelected()
        {
            if(selected.Length==0){return;}
            // A successful drop clears the selection and closes the inspector before the rebuild,
            // so neither points at the discarded item. On failure, nothing changes but the layout
            // is still rebuilt.
            if(hero.Discard(selected)){selected="";inspecting=false;notice="Item dropped on the ground.";game.SaveLoadout(false);}
            Refresh();
        }
    }
}
