/*
 * Builds and caches feet-anchored idle sprites for convention crowd roles from a shared frame
 * description, sizes them per role, and fades a comic prop's curtain in with the game's reveal
 * progress.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
public static class ConventionPeople {
 public static readonly string[] Roles={"artist","gamer","staff","technician","cosplayer"};
 /// <summary>
 /// These are indexes into a direction's frame list, and the highest index is 3, which is why
 /// Frames needs at least four frames.
 /// </summary>
 static readonly int[] IdleSequence={0,1,1,3,3,1,0,0};
 static readonly Dictionary<string,Sprite[]> cache=new Dictionary<string,Sprite[]>();
 static Dictionary<string,object> data;
 static Dictionary<string,object> Data=>data??(data=Json.Load("characters/convention_sprites/frames"));
 public static Sprite[] Frames(string role,string direction){
  string k=role+":"+direction; if(cache.TryGetValue(k,out var hit))return hit;
  var tex=Resources.Load<Texture2D>("characters/convention_sprites/"+role);
  var feet=J.V2(J.Get(Data,"feet")); var source=J.Arr(J.Obj(J.Obj(J.Obj(Data,"sheets"),role),"frames"),direction);
  var frames=new Sprite[IdleSequence.Length];
  // With no texture or too few frames, the array stays all null but is still cached.
  if(tex!=null&&source.Count>=4)for(int i=0;i<frames.Length;i++){
   var f=J.Obj(source[IdleSequence[i]]);var rect=J.Arr(f,"atlas");var margin=J.Arr(f,"margin");
   float x=J.F(rect[0],0f),top=J.F(rect[1],0f),w=J.F(rect[2],0f),h=J.F(rect[3],0f);
   // Feet are measured from the frame's margin, normalised and flipped in y: feet (100,280),
   // margin (10,20) and a 180 by 300 frame give pivot (0.5, 0.133).
   Vector2 pivot=new Vector2((feet.x-J.F(margin[0],0f))/w,1f-(feet.y-J.F(margin[1],0f))/h);
   frames[i]=Sprite.Create(tex,new Rect(x,tex.height-top-h,w,h),pivot,1f);
  }
  cache[k]=frames;return frames;
 }
 public static float Scale(string role,float factor){
  var s=J.Obj(J.Obj(Data,"sheets"),role);return 120f/Mathf.Max(1f,J.F(s,"body_pixels",300f))*(J.F(s,"height_m",1.8f)/1.8f)*(factor/0.44f);
 }
}

public class ComicProp:MonoBehaviour{public List<Vector2Int> cells=new List<Vector2Int>(); public SpriteRenderer visual,statusLight; public MeshRenderer curtain; public bool open;
 /// <summary>
 /// Curtain alpha rises from 0 at ComicReveal 0.30 to 1 at 1.15, and the renderer is hidden while
 /// alpha is 0.
 /// </summary>
 void Update(){if(!open||curtain==null||Game.I==null)return;float reveal=Mathf.Clamp01((Game.I.ComicReveal-.30f)/.85f);curtain.enabled=reveal>0;var block=new MaterialPropertyBlock();curtain.GetPropertyBlock(block);block.SetColor("_Color",new Color(1,1,1,reveal));curtain.SetPropertyBlock(block);}}
}
