/*
 * Runs a capture point that the hero charges by standing inside its radius, redrawing a flat
 * elliptical ring and a progress arc on each tick. Advance must be driven by the game with a frame
 * delta. It first handles queued reserve defenders, which get warning markers when the hero is
 * first in range and spawn after a short delay, then redraws, adds charge and periodically opens a
 * surge lane. TickLane pulses the lane as a warning, makes a single damage check when the warning
 * ends, then shows the lane briefly before removing it. Full charge completes the capture, which
 * removes any lane and stops further surges.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
public class SlamUplink : MonoBehaviour {
    private const float CaptureRadius=135f,CaptureSeconds=2.4f,ReserveWarning=1.2f;
    private Game game;
    public float charge;
    public bool completed;
    private float surgeClock=6f;
    private LineRenderer ring,arc;
    private SpriteRenderer core,lane;
    private Vector2 laneFrom,laneTo;
    private float laneWarning,laneLife;
    /// <summary>
    /// Negative means the reserve warning has not started yet; after the defenders spawn it rests
    /// at zero.
    /// </summary>
    private float reserveClock=-1f;
    /// <summary>
    /// Outside code fills this with the defenders to spawn; it is cleared once they spawn.
    /// </summary>
    public readonly List<(string kind,Vector2 at,bool arcane)> reserves=new List<(string,Vector2,bool)>();
    private readonly List<SpriteRenderer> arrivals=new List<SpriteRenderer>();
    public Vector2 Position => transform.position;
    public static SlamUplink Create(Game g,Transform parent,Vector2 at){
        var root=new GameObject("SlamUplink");root.transform.SetParent(parent,false);root.transform.position=at;
        var u=root.AddComponent<SlamUplink>();u.game=g;
        u.ring=Line(root.transform,2f,65);u.arc=Line(root.transform,4f,41);
        u.core=Art.Renderer(root.transform,"Core",Art.Glow,Art.AdditiveMat,-30840);Art.Fit(u.core,new Vector2(30,18));
        Lights.Attach(root.transform,V.Hex("8ddcf0"),220,.7f,new Vector2(0,20));return u;
    }
    private static LineRenderer Line(Transform parent,float width,int points){
        var go=new GameObject("Line");go.transform.SetParent(parent,false);var l=go.AddComponent<LineRenderer>();
        l.sharedMaterial=Art.GlowMat;l.useWorldSpace=false;l.loop=false;l.positionCount=points;l.startWidth=l.endWidth=width;l.sortingOrder=-30839;Lights.SetLayerRecursive(go,9);return l;
    }
    private void DrawArc(LineRenderer l,float radius,float fraction,Color color){
        int count=l.positionCount;
        // Points start at the top and sweep clockwise through the given fraction of a full turn; y
        // is halved so the circle reads as an isometric ellipse. Dividing by count-1 needs at
        // least two points.
        for(int i=0;i<count;i++){float a=Mathf.PI*.5f-fraction*Mathf.PI*2f*i/(count-1);l.SetPosition(i,new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius*.5f,0));}
        l.startColor=l.endColor=color;
    }
    /// <summary>
    /// For example, a charge of 1.2 out of 2.4 seconds shows 50%.
    /// </summary>
    public string Copy() => completed?"UPLINK REROUTED":"REROUTE UPLINK  "+Mathf.RoundToInt(charge/CaptureSeconds*100f)+"%  •  hold near it";
    public void Advance(float dt){
        var hero=game.hero;
        bool occupied=hero!=null&&Vector2.Distance(hero.Position,Position)<=CaptureRadius;
        if(reserves.Count>0){
            if(reserveClock<0f&&occupied){
                reserveClock=ReserveWarning;
                foreach(var reserve in reserves){var warn=Art.Renderer(transform,"Arrival",Art.Tile(4),Art.AdditiveMat,-30838);warn.transform.position=reserve.at;Art.Fit(warn,new Vector2(68,34));warn.color=V.A(V.Hex("ffbe74"),.8f);arrivals.Add(warn);}
                game.Toast("INCOMING DEFENDERS • MOVE");
            }
            else if(reserveClock>=0f){
                reserveClock=Mathf.Max(0f,reserveClock-dt);
                if(reserveClock<=0f){foreach(var reserve in reserves)game.SpawnSlamReserve(reserve.kind,reserve.at,reserve.arcane);reserves.Clear();foreach(var warn in arrivals)if(warn!=null)Destroy(warn.gameObject);arrivals.Clear();}
            }
        }
        var c=completed?V.Hex("84dcb9"):V.Hex("8ddcf0");
        // The .01 floor keeps a tiny visible sliver of arc at zero charge.
        DrawArc(ring,CaptureRadius,1f,V.A(c,.55f));DrawArc(arc,38f,Mathf.Max(.01f,charge/CaptureSeconds),c);core.color=V.A(c,.9f);TickLane(dt);
        if(completed)return;
        // Charge grows only while the hero is in range and does not decay when they leave.
        if(occupied)charge=Mathf.Min(CaptureSeconds,charge+dt);
        if(charge>=CaptureSeconds){completed=true;if(lane!=null)Destroy(lane.gameObject);lane=null;game.Toast("UPLINK REROUTED • SURGES DISABLED FOR THIS WAVE");game.sound.Play("portal");return;}
        surgeClock-=dt;if(surgeClock>0||lane!=null)return;
        surgeClock=8f;
        // The lane lies along the line from the uplink through the map center and spans 150 to 850
        // units beyond the center, 700 long. Within 10 units of the center (squared distance under
        // 100) that direction is unreliable, so it falls back to the right.
        Vector2 center=Iso.World(32,32),side=(center-Position).sqrMagnitude<100?Vector2.right:(center-Position).normalized;
        laneFrom=center+side*150f;laneTo=center+side*850f;laneWarning=1.8f;laneLife=.35f;
        lane=Art.Renderer(game.transform,"SurgeLane",Art.Square,Art.AdditiveMat,-30860);lane.transform.position=(laneFrom+laneTo)*.5f;
        lane.transform.rotation=Quaternion.Euler(0,0,V.Angle(laneTo-laneFrom)*Mathf.Rad2Deg);Art.Fit(lane,new Vector2(Vector2.Distance(laneFrom,laneTo),104f));
        game.Toast("SURGE • MOVE OUT OF THE MARKED LANE");
    }
    private void TickLane(float dt){
        if(lane==null)return;
        if(laneWarning>0){
            laneWarning=Mathf.Max(0,laneWarning-dt);lane.color=V.A(V.Hex("ffbe74"),.16f+.1f*Mathf.Sin(Time.time*12f));
            // Damage is applied only once, when the warning expires: a hero within 52 units of the
            // lane's center line (about half its 104 width) with clear sight to it takes 18 magic
            // damage.
            if(laneWarning<=0){var hero=game.hero;var sample=ClosestOnSegment(hero.Position,laneFrom,laneTo);if(Vector2.Distance(sample,hero.Position)<52f&&game.world.ClearSight(sample,hero.Position))hero.TakeDamage(18f,sample,false,"magic");}
            return;
        }
        lane.color=V.A(V.Hex("ff684f"),.38f);laneLife-=dt;if(laneLife<=0){Destroy(lane.gameObject);lane=null;}
    }
    private static Vector2 ClosestOnSegment(Vector2 p,Vector2 a,Vector2 b){var d=b-a;float t=Mathf.Clamp01(Vector2.Dot(p-a,d)/Mathf.Max(d.sqrMagnitude,.0001f));return a+d*t;}
    /// <summary>
    /// The lane is parented to the game's transform rather than to this object, so without this it
    /// would outlive the uplink; the arrival markers are children and are destroyed with it.
    /// </summary>
    private void OnDestroy(){if(lane!=null)Destroy(lane.gameObject);}
}
}
