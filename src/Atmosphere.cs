/*
 * Builds a fog quad and a drifting-mote particle system under a parent, both tinted from a
 * StageLook, and keeps them centred on a followed transform. Create wires everything up. The fog
 * texture comes from Noise, which is built on first use and then shared. Noise sums four octaves
 * of Value, and Value blends Hash results at lattice corners. Each LateUpdate moves the fog and
 * the emitter to the target's x and y, and shows the fog only while Prefs.cinematic is set.
 */
using UnityEngine;

namespace SeltaVik {
  // Soft fog and drifting motes around the followed target, tinted by the stage's look.
  public class Atmosphere : MonoBehaviour {
    Transform follow;
    MeshRenderer fog;
    ParticleSystem motes;
    static Texture2D noise;

    // Tileable smooth noise: white, with a fractal alpha.
    static Texture2D Noise() {
      // The static field caches the texture, so every Atmosphere reuses one texture after the
      // first call.
      if (noise) return noise;
      const int size = 256;
      noise = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
      var pixels = new Color32[size * size];
      for (var y = 0; y < size; y++)
      for (var x = 0; x < size; x++) {
        // The octave weights sum to 1.0 and each Value lies in 0..1, so alpha stays within 0..1.
        var v = Value(x, y, 64, 1) * 0.5f + Value(x, y, 32, 2) * 0.25f + Value(x, y, 16, 3) * 0.15f + Value(x, y, 8, 4) * 0.1f;
        pixels[y * size + x] = new Color(1, 1, 1, v);
      }
      noise.SetPixels32(pixels);
      // Passing true regenerates the mip chain, which the texture was created with.
      noise.Apply(true);
      return noise;
    }
    // Value noise at a tileable lattice scale.
    static float Value(float x, float y, int cell, int seed) {
      var fx = x / cell; var fy = y / cell;
      var ix = Mathf.FloorToInt(fx); var iy = Mathf.FloorToInt(fy);
      // The smoothstep easing 3t²−2t³ flattens the slope at cell edges, which hides the lattice
      // seams.
      var tx = fx - ix; var ty = fy - iy; tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
      // Here n is the number of cells across the 256-pixel texture. Wrapping corner indices modulo
      // n makes the last cell blend into the first, so the texture tiles. With cell 64, n is 4,
      // and the right neighbour of ix 3 becomes (4 % 4) * 64 = 0.
      var n = 256 / cell;
      var a = Hash(ix % n * cell, iy % n * cell, seed); var b = Hash((ix + 1) % n * cell, iy % n * cell, seed);
      var c = Hash(ix % n * cell, (iy + 1) % n * cell, seed); var d = Hash((ix + 1) % n * cell, (iy + 1) % n * cell, seed);
      return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }
    static float Hash(int x, int y, int seed) {
      // The double modulo maps negative coordinates into 0..255 as well.
      x = ((x % 256) + 256) % 256; y = ((y % 256) + 256) % 256;
      var h = (uint)(x * 374761393 + y * 668265263 + seed * 2246822519L); h = (h ^ (h >> 13)) * 1274126177u; h = h ^ (h >> 16);
      // The low 16 bits are scaled into the range 0..1.
      return (h & 0xFFFF) / 65535f;
    }

    public static Atmosphere Create(Transform parent, Transform follow, StageLook look) {
      var go = new GameObject("Atmosphere"); go.transform.SetParent(parent, false);
      var self = go.AddComponent<Atmosphere>(); self.follow = follow;

      // Fog plane. It is drawn only in cinematic mode and follows the target.
      var fogObj = new GameObject("Fog"); fogObj.transform.SetParent(go.transform, false);
      var m = new Mesh();
      m.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
      m.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
      m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
      // The oversized bounds keep the quad from being culled after it is scaled and moved.
      m.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
      fogObj.AddComponent<MeshFilter>().sharedMesh = m;
      self.fog = fogObj.AddComponent<MeshRenderer>();
      var shader = Shader.Find("Inferno/Fog") ?? Resources.Load<Shader>("Shaders/InfernoFog");
      var fmat = new Material(shader) { mainTexture = Noise() };
      fmat.SetColor("_Color", look.fog);
      self.fog.sharedMaterial = fmat;
      self.fog.sortingOrder = -31700;
      // The mesh spans −1..1, so this scale makes the fog 2800 by 2000 units.
      fogObj.transform.localScale = new Vector3(1400, 1000, 1);

      // Drifting specks in the stage's mote colour.
      var e = new GameObject("Motes");
      var ps = e.AddComponent<ParticleSystem>();
      e.transform.SetParent(go.transform, false);
      e.layer = 9;
      // Stopping and clearing first lets the main-module settings such as duration be changed,
      // since Unity rejects that while the system plays.
      ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = ps.main; main.loop = true; main.playOnAwake = true; main.duration = 5f;
      main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
      main.startSpeed = 0f;
      main.startSize = new ParticleSystem.MinMaxCurve(4f, 11f);
      main.startColor = new ParticleSystem.MinMaxGradient(look.motes.A(0.9f), look.motes.Lighten(0.4f).A(0.6f));
      // World simulation leaves spawned motes in place while the emitter follows the target.
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.maxParticles = 220;
      var em = ps.emission; em.rateOverTime = 26f;
      var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(2000, 1300, 1);
      var v = ps.velocityOverLifetime; v.enabled = true; v.space = ParticleSystemSimulationSpace.World;
      v.x = new ParticleSystem.MinMaxCurve(-14, 14); v.y = new ParticleSystem.MinMaxCurve(16, 46); v.z = new ParticleSystem.MinMaxCurve(0, 0);
      var n = ps.noise; n.enabled = true; n.strength = 18f; n.frequency = 0.25f;
      var cl = ps.colorOverLifetime; cl.enabled = true;
      var grad = new Gradient();  // fade at birth, hold, dissolve before death: never a popping spawn
      grad.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
        new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .2f), new GradientAlphaKey(.8f, .7f), new GradientAlphaKey(0, 1) });
      cl.color = grad;
      var r = e.GetComponent<ParticleSystemRenderer>();
      // A copy of the shared material, so tinting is not bleeding another renderer's colour.
      r.sharedMaterial = new Material(Art.GlowMat) { mainTexture = Art.Glow.texture };
      r.sortingOrder = 25950;
      ps.Play();
      self.motes = ps;
      return self;
    }

    void LateUpdate() {
      if (!follow) return;
      var p = follow.position;
      // Only x and y follow the target; z is pinned to 0.
      fog.transform.position = new Vector3(p.x, p.y, 0);
      motes.transform.position = new Vector3(p.x, p.y, 0);
      fog.enabled = Prefs.cinematic;
    }
  }
}
