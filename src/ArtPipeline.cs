using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
  // One animation clip: its frames, playback rate, looping, and the frame whose foot is planted
  // (contact, or -1 to estimate it from the frame count).
  public class Clip {
    public Sprite[] frames;
    public float fps = 6f;
    public bool loop;
    public int contact = -1;
    // The planted frame, or an estimate where none is set, clamped to the clip.
    public int Contact => Mathf.Clamp(contact >= 0 ? contact : (frames.Length >= 4 ? 2 : 1), 0, Mathf.Max(0, frames.Length - 1));
  }

  public class SpriteSet {
    public readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();       // "idle_d", "run_r", ...
    public bool lumaKey;
    public bool rendered;
    public float scale = 1f;
    // Glow cells keyed to their base frame. Unlit is simply the absence of a partner.
    public readonly Dictionary<Sprite, Sprite> emissive = new Dictionary<Sprite, Sprite>();
    // How many pixels a frame's feet sit above the bottom of its own crop.
    public readonly Dictionary<Sprite, float> groundOffsets = new Dictionary<Sprite, float>();
    /// <summary>
    /// Falls back to idle in the same direction, then to any clip. It returns null only when there
    /// are no clips.
    /// </summary>
    public Clip Get(string state, string dir) {
      if (clips.TryGetValue(state + "_" + dir, out var c)) return c;
      if (clips.TryGetValue("idle_" + dir, out var i)) return i;
      foreach (var kv in clips) return kv.Value;
      return null;
    }
    public bool Has(string name) => clips.ContainsKey(name);
    // Frame count of a state's first clip in any direction, 0 when the state has none.
    public int Frames(string state) {
      foreach (var kv in clips) if (kv.Key.StartsWith(state + "_")) return kv.Value.frames.Length;
      return 0;
    }
    // The lit counterpart of a frame, when the frame has one.
    public Sprite Emissive(Sprite frame) => frame != null && emissive.TryGetValue(frame, out var e) ? e : null;
  }
}
