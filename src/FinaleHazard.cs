/*
 * Runs one timed boss-finale attack: Create builds it and registers it with the game, then each
 * Tick advances its age through a warning phase of length warning and an active phase of length
 * lifetime. While active, the shape decides through Threatens whether the hero is struck, and Draw
 * redraws the visuals. PendingPortals counts portal hazards from creation until End.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik { public class FinaleHazard:MonoBehaviour { public static int PendingPortals; public string shape="beam"; public string summonKind="wolf"; private Foe owner; private Vector2 aim=Vector2.right; private float radius,width=68f,damage,warning,lifetime,age,pulseAt; private bool hit,activated; private Color tint; private SpriteRenderer fx,glow; private readonly List<SpriteRenderer> marks=new List<SpriteRenderer>(); private static readonly Dictionary<string,Sprite[]> strips=new Dictionary<string,Sprite[]>();
/// <summary>
/// The hazard is parented to the boss's parent, not the boss. A near-zero aim falls back to the
/// right. Build runs last because it reads radius, tint and shape.
/// </summary>
public static FinaleHazard Create(Foe boss,string shape,Vector2 at,Vector2 aim,float radius,float damage,float warning,float lifetime,Color tint,float width=68f){var go=new GameObject("Finale_"+shape);go.transform.SetParent(boss.transform.parent,false);go.transform.position=at;var h=go.AddComponent<FinaleHazard>();h.owner=boss;h.shape=shape;h.aim=aim.sqrMagnitude>.001f?aim.normalized:Vector2.right;h.radius=radius;h.damage=damage;h.warning=warning;h.lifetime=lifetime;h.tint=tint;h.width=width;h.Build();boss.game.RegisterHazard(h);if(shape=="portal")PendingPortals++;return h;}
/// <summary>
/// Each texture is loaded once per key and cut into 8 equal-width frames. If the texture is
/// missing, the cached entries stay null. Indices outside 0–7 are clamped.
/// </summary>
static Sprite Frame(string key,int index){if(!strips.TryGetValue(key,out var a)){a=new Sprite[8];var t=Resources.Load<Texture2D>("vfx/finale35/"+key);if(t!=null)for(int i=0;i<8;i++)a[i]=Sprite.Create(t,new Rect(i*t.width/8f,0,t.width/8f,t.height),new Vector2(.5f,.5f),1f,0u,SpriteMeshType.FullRect);strips[key]=a;}return a[Mathf.Clamp(index,0,7)];}
/// <summary>
/// Only ring (18 marks) and scythe (14 marks) get marker sprites. Light reach is radius × 1.4,
/// capped at 500, so radius 400 gives 500.
/// </summary>
void Build(){int order=-30780;glow=Art.Renderer(transform,"Glow",shape=="beam"?Art.Square:Art.Glow,Art.AdditiveMat,order);fx=Art.Renderer(transform,"Fx",Frame(shape,0),Art.AdditiveMat,order+1);int count=shape=="ring"?18:shape=="scythe"?14:0;for(int i=0;i<count;i++)marks.Add(Art.Renderer(transform,"Mark",Art.Square,Art.AdditiveMat,order+2));Lights.Attach(transform,tint,Mathf.Min(radius*1.4f,500f),.45f);Draw();}
/// <summary>
/// The hazard ends early if the boss is dead or gone, finaleNext is set, or the hero is dead. Burst
/// and sound fire once, on activation. A portal spawns its mutation at that moment and ends. A
/// hazard damages at most once, except fracture: pulseAt starts at 0, so hit is cleared at
/// activation and then every second after. The 0.28 invincibility applies only if the hit actually
/// lowered hp.
/// </summary>
public bool Tick(float dt){if(this==null)return false;if(owner==null||owner.dead||owner.finaleNext>=0||owner.game.hero.dead){End();return false;}var g=owner.game;age+=dt;if(age>=warning){if(!activated){activated=true;g.Burst((Vector2)transform.position+new Vector2(0,20),Mathf.Min(radius,160f),tint,.5f,5);g.sound.Play(shape=="portal"?"spell":"boss");if(shape=="portal"){owner.SpawnMutation(summonKind,(Vector2)transform.position);End();return false;}}if(age>warning+lifetime){End();return false;}if(shape=="fracture"&&age>=pulseAt){hit=false;pulseAt=age+1f;}var hero=g.hero;if(!hit&&Threatens(hero.Position)&&g.world.ClearSight((Vector2)transform.position,hero.Position)){hit=true;float before=hero.hp;hero.TakeDamage(damage,(Vector2)transform.position,false);if(hero.hp<before&&!hero.dead)hero.invincible=Mathf.Max(hero.invincible,.28f);}}Draw();return true;}
void End(){if(shape=="portal")PendingPortals=Mathf.Max(0,PendingPortals-1);Destroy(gameObject);}
/// <summary>
/// Beam tests a segment running from 55 to radius along aim. Ring leaves a gap of about 41.25°
/// (0.72 rad) on each side of aim, and its band grows from 75 to radius over lifetime; halfway with
/// radius 300 it sits at 187.5. Scythe covers roughly 74° on each side of aim.
/// </summary>
bool Threatens(Vector2 p){var offset=p-(Vector2)transform.position;switch(shape){case "beam":return Vector2.Distance(V.ClosestOnSegment(offset,aim*55f,aim*radius),offset)<width;case "ring":float angle=V.Angle(offset);if(Mathf.Abs(Mathf.DeltaAngle(angle*Mathf.Rad2Deg,V.Angle(aim)*Mathf.Rad2Deg))<41.252964f)return false;float ringRadius=Mathf.Lerp(75f,radius,Mathf.Clamp01((age-warning)/lifetime));return Mathf.Abs(offset.magnitude-ringRadius)<width;case "scythe":return offset.magnitude<radius&&Vector2.Dot(aim,offset.normalized)>.28f;default:return offset.magnitude<radius;}}
/// <summary>
/// During warning, frame 0 is shown. Fracture and portal then loop at 12 frames per second, while
/// other shapes step once from frame 0 to frame 7 across lifetime.
/// </summary>
void Draw(){bool pre=age<warning;float progress=Mathf.Clamp01(age/Mathf.Max(warning,.01f));var color=pre?V.A(tint,.34f+progress*.38f):V.A(V.Lighten(tint,.3f),.78f);fx.sprite=Frame(shape,pre?0:shape=="fracture"||shape=="portal"?(int)((age-warning)*12f)%8:Mathf.Clamp((int)((age-warning)/Mathf.Max(.08f,lifetime)*8),0,7));fx.color=V.A(Color.white,pre?.22f:.7f);float angle=shape=="beam"||shape=="scythe"?V.Angle(aim)*Mathf.Rad2Deg:0;
// Ring markers leave the same 0.72 rad gap around aim that Threatens treats as safe. During
// warning a star's sprite descends from 200 units above to the centre.
switch(shape){case "beam":float length=radius-55f;var mid=aim*(radius+55f)*.5f;glow.transform.localPosition=mid;glow.transform.localRotation=Quaternion.Euler(0,0,angle);Art.Fit(glow,new Vector2(length,width*2));glow.color=V.A(tint,pre?.12f+.2f*progress:.4f);fx.transform.localPosition=mid;fx.transform.localRotation=Quaternion.Euler(0,0,angle);Art.Fit(fx,new Vector2(length,width*3.6f));break;case "ring":float ringRadius=pre?radius:Mathf.Lerp(75f,radius,Mathf.Clamp01((age-warning)/lifetime));glow.enabled=false;fx.enabled=false;float start=V.Angle(aim)+.72f,end=V.Angle(aim)+Mathf.PI*2-.72f;for(int i=0;i<marks.Count;i++){float marker=Mathf.Lerp(start,end,i/(marks.Count-1f));var dir=V.FromAngle(marker);marks[i].transform.localPosition=dir*ringRadius;marks[i].transform.localRotation=Quaternion.Euler(0,0,marker*Mathf.Rad2Deg);Art.Fit(marks[i],new Vector2(pre?18:30,pre?5:width*.6f));marks[i].color=color;}break;case "scythe":glow.enabled=false;fx.transform.localRotation=Quaternion.Euler(0,0,angle);fx.transform.localPosition=aim*radius*.5f;Art.Fit(fx,Vector2.one*radius*1.4f);float start2=V.Angle(aim)-1.28f,end2=V.Angle(aim)+1.28f;for(int i=0;i<marks.Count;i++){float marker=Mathf.Lerp(start2,end2,i/(marks.Count-1f));marks[i].transform.localPosition=V.FromAngle(marker)*radius;marks[i].transform.localRotation=Quaternion.Euler(0,0,marker*Mathf.Rad2Deg+90);Art.Fit(marks[i],new Vector2(radius*.2f,pre?4:12));marks[i].color=color;}break;default:glow.transform.localPosition=Vector3.zero;Art.Fit(glow,Vector2.one*radius*2.2f);glow.color=V.A(tint,pre?.1f+.25f*progress:.45f);fx.transform.localPosition=new Vector3(0,shape=="star"&&pre?200f*(1-progress):0);Art.Fit(fx,Vector2.one*radius*2.25f);break;}}
} }
