/*
 * Drives one world object, which may be a loot drop, a cache, a portal, an objective marker or a
 * service character or prop, with behaviour picked entirely by the kind string. Create or
 * CreateService sets the fields and then calls Build, which adds the sprites and light that kind
 * needs. Tick is called every frame: it animates the landing arc, bobbing, glows and rings, pulls
 * gold and globes toward the hero, and auto-collects them. Collect applies the reward, or hands
 * interactive kinds to Game methods. The age, arcTime and opened fields are shared by all three
 * stages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
public class Pickup : MonoBehaviour {
    public string kind="gold"; public int rarity; public Item item; public string title="";
    public bool opened; public string key=""; public string mode=""; public int index;
    /// <summary>
    /// arcTime starts at 1, meaning already landed; only Create resets it to 0 when the drop should
    /// arc in from a source point.
    /// </summary>
    private Game game; private float age; private float arcTime=1,arcHeight;
    private Vector2 arcOffset; public Vector2 Position { get{return transform.position;} set{transform.position=value;} }
    SpriteRenderer visual, aura, ringA, ringB, lamp, beam, beamCore, pillar; SpriteRenderer[] motes; Vector2 visualSize; float lift;
    /// <summary>
    /// Gold, health and globes are left out because Tick collects them by proximity rather than by
    /// the interact action.
    /// </summary>
    public string person="",prop=""; public bool Interactive { get { return !opened && (kind=="chest"||kind=="equipment"||kind=="portal"||kind=="mission"||kind=="lift"||kind=="node"||kind=="bonus"||kind=="lore"||kind=="service"); } }
    /// <summary>
    /// Mission, lift, node and service rank 3, portal 2, everything else 1.
    /// </summary>
    public int Priority { get { return kind=="mission"||kind=="lift"||kind=="node"||kind=="service"?3:kind=="portal"?2:1; } }
    bool Objective { get { return kind=="mission"||kind=="lift"||kind=="node"||kind=="bonus"; } }
    public bool Landed { get { return arcTime>=1; } }
    public bool HasServiceVisual { get { return kind=="service" && visual!=null && visual.sprite!=null; } }
    bool facingBack;
    /// <summary>
    /// Region tables shared by every instance, each loaded lazily the first time ServiceSprite
    /// needs it.
    /// </summary>
    static Dictionary<string,object> civilians,arlington,capital;
    /// <summary>
    /// Rarity is clamped to 0..5 before indexing the rarity colour table.
    /// </summary>
    public Color LabelColor { get { return kind=="equipment"?ItemCatalog.Colors[Mathf.Clamp(rarity,0,5)]:kind=="health"||kind=="globe"?V.Hex("cf2641"):V.Hex("f1c26d"); } }
    public string Label { get { switch(kind) {
        case "equipment": return item==null?"Equipment":item.name;
        case "chest": return opened?"":Controls.Label(Act.Interact)+" / OPEN CACHE";
        case "portal": return Controls.Label(Act.Interact)+" / ENTER PORTAL";
        case "bonus": case "mission": case "service": case "lift": case "node": case "lore": return Controls.Label(Act.Interact)+" / "+title;
        case "health": return "Healing Potion"; default: return "";
    } } }
    public static Pickup Create(Game g, Transform parent, Vector2 pos, string kind, int rarity=0, Item item=null, Vector2? from=null) {
        GameObject o=new GameObject("Pickup_"+kind); o.transform.SetParent(parent,false); o.transform.position=pos;
        Pickup pickup=o.AddComponent<Pickup>(); pickup.game=g;pickup.kind=kind;pickup.rarity=rarity;pickup.item=item;
        // Arcs only when the source is more than 4 units away (squared distance over 16). A drop
        // from 3 units away keeps arcTime at 1 and counts as landed at once.
        if(from!=null && (from.Value-pos).sqrMagnitude>16f){pickup.arcOffset=from.Value-pos;pickup.arcTime=0;pickup.arcHeight=Random.Range(70f,120f);}
        pickup.Build(); return pickup;
    }
    /// <summary>
    /// Resolves the service sprite by prefix, in this order: "hero:" animated idle, "capital:"
    /// module, civilian atlas, then the arlington module. Returns null when the texture or clip is
    /// missing.
    /// </summary>
    Sprite ServiceSprite(bool back) {
        if(person.StartsWith("hero:")) {
            // Faces NE when seen from behind and SW otherwise.
            SpriteSet set=SpriteLibrary.Get(person.Substring(5)); Clip c=set.Get("idle",back?"NE":"SW"); if(c==null || c.frames.Length==0) return null;
            // The frame index comes from elapsed time. For example, age 1.3 at 8 fps with 4 frames
            // gives floor(10.4)=10, and 10%4=2.
            Sprite frame=c.frames[Mathf.FloorToInt(age*c.fps)%c.frames.Length]; visualSize=frame.bounds.size*set.scale; return frame;
        }
        // The anchor is measured in pixels from the top-left, so y is flipped into Unity's
        // bottom-up pivot. visualSize comes from the texture size times native_scale.
        if(prop.StartsWith("capital:")){ capital=capital??Json.Load("environments/capital/modules");Dictionary<string,object> cp=J.Obj(capital,prop.Substring(8));Texture2D ct=Resources.Load<Texture2D>("environments/capital/"+J.S(cp,"texture","").Replace(".png",""));if(ct==null)return null;Vector2 anchor=J.V2(J.Get(cp,"anchor"));visualSize=new Vector2(ct.width,ct.height)*J.F(cp,"native_scale",1);return Sprite.Create(ct,new Rect(0,0,ct.width,ct.height),new Vector2(anchor.x/ct.width,1-anchor.y/ct.height),1,0,SpriteMeshType.FullRect); }
        // "sam" reuses the "eli" regions. The region needs four numbers x,y,w,h, with y measured
        // from the top, hence t.height-y-h.
        if(person.Length>0) { civilians=civilians??Json.Load("characters/civilians/regions");Texture2D t=Resources.Load<Texture2D>("characters/civilians/atlas");List<object> c=J.Arr(J.Obj(civilians,person=="sam"?"eli":person),back?"back":"front");if(t==null||c.Count<4)return null;float x=J.F(c[0],0),y=J.F(c[1],0),w=J.F(c[2],0),h=J.F(c[3],0);return Sprite.Create(t,new Rect(x,t.height-y-h,w,h),new Vector2(.5f,0),1,0,SpriteMeshType.FullRect); }
        // The atlas rect y is flipped from top-down in the same way, and the pivot sits at bottom
        // centre.
        arlington=arlington??Json.Load("environments/arlington/modules");Dictionary<string,object> e=J.Obj(arlington,prop);Texture2D tx=Resources.Load<Texture2D>("environments/arlington/"+J.S(e,"texture","").Replace(".png",""));if(tx==null)return null;Rect r=J.R(J.Get(e,"atlas"));return Sprite.Create(tx,new Rect(r.x,tx.height-r.y-r.height,r.width,r.height),new Vector2(.5f,0),1,0,SpriteMeshType.FullRect);
    }
    void BuildService() {
        aura=Art.Renderer(transform,"Aura",Art.Glow,Art.AdditiveMat,-30850);
        lamp=Lights.Attach(transform,V.Hex("f1c26d"),170,.55f,new Vector2(0,60));
        visual=Art.Renderer(transform,"Visual",ServiceSprite(false),person.Length>0?Art.CharacterMat:Art.SpriteMat,Depth.Of(Position.y));
        // Hero and capital sprites already set visualSize inside ServiceSprite, so only the other
        // cases get a fixed box here, before FitVisual uses it.
        if(!person.StartsWith("hero:") && !prop.StartsWith("capital:"))visualSize=person.Length>0?new Vector2(140,138):new Vector2(160,prop=="comms"?112:92); lift=0; FitVisual();
    }
    public static Pickup CreateService(Game g, Transform parent, Vector2 pos, string key, string title, string person, string prop) {
        // A null person or prop becomes empty so the StartsWith and Length checks never see null.
        GameObject o=new GameObject("Service_"+key);o.transform.SetParent(parent,false);o.transform.position=pos;Pickup pickup=o.AddComponent<Pickup>();pickup.game=g;pickup.kind="service";pickup.key=key;pickup.title=title;pickup.person=person??"";pickup.prop=prop??"";pickup.Build();return pickup;
    }
    void Build() {
        if(kind=="service"){ BuildService(); return; }
        // Equipment with no item rolls one from the hero's loot kinds. rarity is then overwritten
        // from the item so the glow matches what was rolled.
        if(kind=="equipment") { if(item==null) item=ItemCatalog.Make(ItemCatalog.LootKinds(game.hero.kind)[Random.Range(0,ItemCatalog.LootKinds(game.hero.kind).Length)],rarity,false,game.hero.kind,game.LootLevel(),game.hero.level); rarity=item.rarity; }
        aura=Art.Renderer(transform,"Aura",Art.Glow,Art.AdditiveMat,-30850);
        Color auraColor=kind=="portal"||kind=="lift"?new Color(.65f,.45f,1):kind=="node"?new Color(.45f,.85f,1):Objective?new Color(1,.6f,.25f):LabelColor;
        // Equipment light scales with rarity; rarity 3 gives a range of 90+75=165 and an intensity
        // of .4+.45=.85.
        float range=kind=="portal"||kind=="lift"?360:Objective?230:kind=="chest"?150:kind=="equipment"?90+rarity*25:60;
        float intensity=kind=="portal"||kind=="lift"?1.1f:Objective?.85f:kind=="equipment"?.4f+rarity*.15f:kind=="globe"?.7f:.3f;
        lamp=Lights.Attach(transform,auraColor,range,intensity,new Vector2(0,20));
        // Portals and objectives get only rings and a light and return early; of these, only bonus
        // gets a visible sprite.
        if(kind=="portal"||Objective) {
            // ringA sorts at -30849, just above the aura at -30850, so it stays on the ground
            // behind everything. ringB is depth-sorted by y.
            ringA=Art.Renderer(transform,"RingA",Art.Tile(kind=="portal"||kind=="lift"||kind=="node"?5:4),Art.AdditiveMat,-30849);
            ringB=Art.Renderer(transform,"RingB",Art.Tile(kind=="portal"||kind=="lift"||kind=="node"?6:7),Art.AdditiveMat,Depth.Of(Position.y));
            Art.Fit(ringA,(kind=="portal"||kind=="lift")?new Vector2(190,110):new Vector2(110,64));
            if(kind=="bonus") { visual=Art.Renderer(transform,"Visual",Art.Item("cache"),Art.SpriteMat,Depth.Of(Position.y));visualSize=new Vector2(120,95);lift=38;FitVisual(); }
            return;
        }
        // The globe is a tinted orb with a larger red halo parented to it, so the halo follows the
        // orb's scale and bob.
        if(kind=="globe") { visual=Art.Renderer(transform,"Globe",Art.Orb,Art.SpriteMat,Depth.Of(Position.y));visual.color=new Color(1,.35f,.35f);SpriteRenderer halo=Art.Renderer(visual.transform,"Halo",Art.Glow,Art.AdditiveMat,Depth.Of(Position.y)-1);halo.color=new Color(1,.15f,.12f,.7f);halo.transform.localScale=new Vector3(2.4f,2.4f,1);visualSize=new Vector2(30,30);lift=22;FitVisual();return;}
        string path= kind=="chest"?"cache":kind=="equipment"?ItemCatalog.DropName(item.kind):kind=="health"?"potion_drop":"gold_drop";
        // Falls back to a sprite named after the item kind when no drop sprite exists.
        Sprite sprite = Art.Item(path) ?? Art.Item(kind=="equipment"?item.kind:path);
        visualSize= kind=="chest"?new Vector2(140,110):kind=="equipment"?new Vector2(62,74):kind=="health"?new Vector2(28,45):new Vector2(35,22); lift= kind=="chest"?38:8;
        visual=Art.Renderer(transform,"Visual",sprite,Art.SpriteMat,Depth.Of(Position.y)); FitVisual();
        // Every equipment drop gets a light pillar and five motes, which Tick animates.
        if(kind=="equipment") { pillar=Art.Renderer(transform,"Pillar",Art.Glow,Art.AdditiveMat,Depth.Of(Position.y)-1);motes=new SpriteRenderer[5];for(int i=0;i<motes.Length;i++)motes[i]=Art.Renderer(transform,"Mote",Art.Glow,Art.AdditiveMat,Depth.Of(Position.y)+1); }
        // Rarity 3 and above adds a tall beam on layer 9 and plays the "legendary" sound as soon
        // as it spawns.
        if(kind=="equipment" && rarity>=3) {
            Color c=ItemCatalog.Colors[rarity];
            beam=Art.Renderer(transform,"Beam",Art.Glow,Art.AdditiveMat,Depth.Of(Position.y)-1);
            beam.color=V.A(c,.55f);beam.transform.localScale=new Vector3(1.09375f,14.0625f,1);beam.transform.localPosition=new Vector3(0,300);
            beamCore=Art.Renderer(transform,"BeamCore",Art.Glow,Art.AdditiveMat,Depth.Of(Position.y)-1);beamCore.color=V.A(V.Lighten(c,.5f),.8f);beamCore.transform.localScale=new Vector3(.28125f,12.8125f,1);beamCore.transform.localPosition=new Vector3(0,280);
            Lights.SetLayerRecursive(beam.gameObject,9);Lights.SetLayerRecursive(beamCore.gameObject,9);game.sound.Play("legendary");
        }
    }
    void FitVisual() {
        // A uniform scale fits the sprite inside visualSize. For example, a 200x100 sprite in a
        // 160x92 box gives min(0.8,0.92)=0.8.
        if(visual==null || visual.sprite==null) return; Vector2 size=visual.sprite.rect.size; float scale=Mathf.Min(visualSize.x/size.x,visualSize.y/size.y);
        visual.transform.localScale=Vector3.one*scale; visual.transform.localPosition=new Vector3(0,lift);
    }
    public bool Tick(float dt) {
        age+=dt; Hero hero=game.hero; Vector2 bob=Vector2.zero;
        // Flight lasts .42s. The offset shrinks linearly to zero, and 4h·t(1-t) adds a parabola
        // peaking at arcHeight when t=.5. The landing sound plays once, except for globes.
        if(arcTime<1f){arcTime=Mathf.Min(1,arcTime+dt/.42f);float t=arcTime;bob=arcOffset*(1-t)+new Vector2(0,4*arcHeight*t*(1-t));if(arcTime>=1 && kind!="globe")game.sound.Play(kind=="gold"?"coin":"drop");}
        if(visual!=null) {
            // Re-sorted every frame because gold and globes move toward the hero.
            visual.sortingOrder=Depth.Of(Position.y);
            float bobY= kind=="chest"||kind=="service"?0:Mathf.Sin(age*2.6f)*(kind=="globe"?4f:1.2f);
            if(kind=="service" && person.Length>0 && hero!=null && Vector2.Distance(hero.Position,Position)<420f) {
                // Within 420 units, the person turns to the back sprite when the hero stands more
                // than 35 units above them. Swapping only on change avoids rebuilding the sprite
                // each frame.
                bool back=hero.Position.y-Position.y>35f;
                if(back!=facingBack){facingBack=back;visual.sprite=ServiceSprite(back);FitVisual();}
            }
            // Hero figures fetch a frame every tick so the idle clip animates.
            if(kind=="service" && person.StartsWith("hero:")) { visual.sprite=ServiceSprite(facingBack);FitVisual(); }
            visual.transform.localPosition=new Vector3(bob.x,lift+bob.y+bobY);
            // Spins through 540 degrees, easing to zero on landing, turning in the direction given
            // by the sign of the arc's x offset.
            if(kind=="equipment" || kind=="gold") visual.transform.localRotation=Quaternion.Euler(0,0,(1-arcTime)*540*(arcOffset.x>=0?1:-1));
        }
        // Alpha is multiplied by arcTime, so the aura fades in during flight; an opened object
        // drops to .1.
        if(aura!=null) { Color c= kind=="portal"||kind=="lift"?new Color(.62f,.5f,1f):kind=="node"?new Color(.45f,.85f,1f):Objective?new Color(1,.6f,.25f):LabelColor;float p=.75f+Mathf.Sin(age*3)*.15f;float size= kind=="portal"||kind=="lift"?260:kind=="chest"?150:Objective?140:70;aura.color=V.A(c,(opened?.1f:kind=="gold"?.18f:.35f)*p*arcTime);Art.Fit(aura,new Vector2(size,size*.5f)); }
        // During an encounter, loot glows are muted unless the loot-labels control is held.
        bool lootMuted=game.encounterActive && !Controls.Held(Act.LootLabels);
        if(aura!=null && lootMuted && (kind=="equipment"||kind=="gold"||kind=="health")){ aura.color=V.A(aura.color,aura.color.a*.47f);aura.transform.localScale*=.62f; }
        // Muting cuts the beam to 30% but never hides it.
        if(beam!=null){float pulse=.8f+Mathf.Sin(age*4)*.2f, gate=lootMuted?.3f:1f;beam.color=V.A(beam.color,.5f*pulse*arcTime*gate);beamCore.color=V.A(beamCore.color,.75f*pulse*arcTime*gate);}
        // When muted, the pillar is hidden below rarity 3 and shrunk to a short stub otherwise.
        // Rarity 3 and above stands 155 tall, lower rarities 100.
        if(pillar!=null){Color c=ItemCatalog.Colors[Mathf.Clamp(rarity,0,ItemCatalog.Colors.Length-1)];float h=rarity<3?100:155;pillar.enabled=!lootMuted || rarity>=3;if(lootMuted){pillar.transform.localPosition=new Vector3(0,25);Art.Fit(pillar,new Vector2(16,50));pillar.color=V.A(c,.25f*arcTime);}else{pillar.transform.localPosition=new Vector3(0,h*.5f);Art.Fit(pillar,new Vector2(28,h));pillar.color=V.A(c,(.28f+.04f*rarity)*arcTime);}
            // Each mote rises through the pillar height with phases .2 apart, and sin(u·π) fades
            // it in and out at the ends.
            for(int i=0;i<motes.Length;i++){float u=Mathf.Repeat(age*.4f+i*.2f,1);motes[i].enabled=!lootMuted;motes[i].transform.localPosition=new Vector3(Mathf.Sin(i+age)*10,u*h);Art.Fit(motes[i],new Vector2(5,8));motes[i].color=V.A(c,Mathf.Sin(u*Mathf.PI)*.65f*arcTime);}}
        if(ringA!=null) {
            ringA.transform.localRotation=Quaternion.Euler(0,0,age*25);ringA.color=V.A(Color.white,.6f+Mathf.Sin(age*2)*.2f);
            bool big= kind=="portal"||kind=="lift";ringB.transform.localPosition=new Vector3(0,big?80:40);Art.Fit(ringB,big?new Vector2(150,170):new Vector2(60,80));ringB.transform.localRotation=Quaternion.Euler(0,0,-age*40);ringB.color=V.A(Color.white,.75f);
        }
        // Nothing is attracted or collected before landing, after opening, or without a hero.
        if(opened || hero==null || !Landed) return true;
        float d=Vector2.Distance(Position,hero.Position);
        if(kind=="gold" && d<150f) Position=Vector2.MoveTowards(Position,hero.Position,dt*340);
        if(kind=="globe" && d<140f && hero.hp<hero.maxHp) Position=Vector2.MoveTowards(Position,hero.Position,dt*420);
        // Gold is always taken, health only with belt room, and a globe only when the hero is
        // hurt. Returns false once the pickup has been consumed; an opened chest stays, so it
        // returns true.
        if(d< (kind=="globe"?45:35) && (kind=="gold" || kind=="health" && hero.potions<hero.maxPotions || kind=="globe" && hero.hp<hero.maxHp)) { Collect(); return !opened || kind=="chest";}
        // An unclaimed globe removes itself after 40 seconds.
        if(kind=="globe" && age>40) { Destroy(gameObject); return false; }
        return true;
    }
    public void Collect() {
        if(opened) return; Hero hero=game.hero;
        // A full backpack leaves the item lying in the world so it can be collected later.
        if(kind=="equipment" && !hero.AddItem(item)) { game.Toast("Backpack is full • open "+Controls.Label(Act.Inventory)+" to make room"); return; }
        if(kind=="health" && hero.potions>=hero.maxPotions) return;
        game.sound.Play(kind=="gold"?"coin":"loot");
        switch(kind){
            // Random.Range with ints excludes the maximum, so at stage 2 this grants 8..24 plus
            // 12, which is 20..36.
            case "gold":hero.gold+=Random.Range(8,25)+game.stage*6;break;
            case "health":hero.potions=Mathf.Min(hero.maxPotions,hero.potions+1);game.Toast("Healing potion added to belt");break;
            // Heals 20% of max HP, capped at the maximum.
            case "globe":hero.hp=Mathf.Min(hero.maxHp,hero.hp+hero.maxHp*.2f);game.Burst(hero.Position+new Vector2(0,50),70,V.Hex("ff4a4a"),.45f,3,0);break;
            case "equipment":game.Toast(item.name+" • Added to backpack");game.hud.NoteUpgrade(item);break;
            case "chest":
                opened=true;
                // The deadnet cache only swaps its sprite and leaves all rewards to the game.
                if(key=="deadnet"){ visual.sprite=Art.Item("cache_open")??visual.sprite; FitVisual(); game.OpenDeadnetChest(this); return; }
                visual.sprite=Art.Item("cache_open")??visual.sprite;FitVisual();game.sound.Play("chest");
                // Five coins spaced 1.25 radians apart on a radius of 70, each arcing out from the
                // cache.
                for(int i=0;i<5;i++)game.Drop(Position+V.FromAngle(i*1.25f)*70,"gold",0,null,Position);
                game.Drop(Position+new Vector2(0,-60),"equipment",ItemCatalog.RollRarity(true,false,game.stage,hero.level),null,Position);
                if(Random.value<.5f)game.Drop(Position+new Vector2(60,-40),"equipment",ItemCatalog.RollRarity(true,false,game.stage,hero.level),null,Position);
                game.Drop(Position+new Vector2(-50,-30),"health",0,null,Position);
                // The opened cache stays in the world with a dimmed lamp, and the loadout is
                // saved.
                if(lamp!=null)Lights.Set(lamp,LabelColor,120,.15f); game.SaveLoadout(false);return;
            case "portal":game.EnterPortal();return;
            case "mission":opened=true;game.CompleteMission(this);Destroy(gameObject);return;
            case "lift":game.EnterDistrict(this);return;
            case "service":game.UseService(this); return;
            case "lore":game.UseLoreTerminal(this); return;
            // Nodes and bonuses are consumed only when the game accepts the use; otherwise they
            // stay interactive.
            case "node":if(!game.UseNode(this))return;opened=true;Destroy(gameObject);return;
            case "bonus":if(!game.UseBonus(this))return;opened=true;Destroy(gameObject);return;
        }
        // Gold, health, globe and equipment fall through to here and are consumed. Portal, lift,
        // service and lore return earlier without setting opened, so they can be used again.
        opened=true;game.SaveLoadout(false);Destroy(gameObject);
    }
}
}
