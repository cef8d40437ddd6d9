/*
 * Builds every sound effect in code when the component wakes. Sound effects play through a pool of
 * reusable voices, with a short per-key throttle. The music cue is chosen from game state every
 * 0.2 s, and old and new loops crossfade. Static helpers convert between isometric cells and world
 * positions, turn world height into sorting order, and provide vector, direction and colour maths.
 * The dungeon-run classes at the end only hold state and contain no logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    // ============================================================
    // SOUNDBANK — synthesizes sound effects at boot and crossfades music cues.
    // ============================================================
    public class SoundBank : MonoBehaviour
    {
        /// <summary>
        /// Clip cache. Play also stores misses here, including the fallback clip, so each unknown
        /// key is loaded from Resources at most once.
        /// </summary>
        readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Last unscaled play time per key, used by the throttle in Play.
        /// </summary>
        readonly Dictionary<string, float> lastPlay = new Dictionary<string, float>();
        /// <summary>
        /// Pool of effect sources, capped at 16 by Play.
        /// </summary>
        readonly List<AudioSource> voices = new List<AudioSource>();
        /// <summary>
        /// Parallel to fades: fades[i] is the fade level of music[i], so every add or remove must
        /// touch both lists at the same index.
        /// </summary>
        readonly List<AudioSource> music = new List<AudioSource>();
        readonly List<float> fades = new List<float>();
        /// <summary>
        /// cue is the last requested cue name, even when no clip was found. current is the newest
        /// music source, the one fading up. cueClock counts down to the next cue check.
        /// </summary>
        AudioSource current; string cue = ""; float cueClock;
        void Awake()
        {
            // A fixed seed makes the noise in the synthesized clips the same on every run; the
            // drop and chest lambdas below draw from the same generator.
            var rnd = new System.Random(4108);
            var bases = new Dictionary<string, float> { ["shot"] = 620, ["spell"] = 850, ["impact"] = 150, ["hurt"] = 180, ["death"] = 100, ["loot"] = 1100, ["click"] = 700, ["boss"] = 70, ["portal"] = 420, ["denied"] = 230 };
            foreach (var b in bases)
            {
                // 5000 samples at 22050 Hz is about 0.227 s.
                const int n = 5000; var data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    // Quadratic fade-out: at i = 2500 the envelope is 0.5² = 0.25, and it reaches
                    // zero at the end.
                    float t = i / 22050f; float env = Mathf.Pow(1f - i / (float)n, 2f);
                    // The phase b·t − 200t² makes the pitch slide down by 400t Hz; shot starts at
                    // 620 Hz and ends near 529 Hz.
                    float v = Mathf.Sin(Mathf.PI * 2f * (b.Value * t - 200f * t * t)) * env * 0.23f;
                    // These three keys get ±0.1 of random noise, scaled by the same envelope.
                    if (b.Key == "impact" || b.Key == "boss" || b.Key == "hurt") v += ((float)rnd.NextDouble() * 0.2f - 0.1f) * env;
                    data[i] = Mathf.Clamp(v, -1f, 1f);
                }
                // Mono, 22050 Hz, not streamed; the clip is named after its key.
                var c = AudioClip.Create(b.Key, n, 1, 22050, false); c.SetData(data, 0); sounds[b.Key] = c;
            }
            sounds["legendary"] = Synth("legendary", 1.6f, (t, e) => (Mathf.Sin(4146.9023f * t) + .7f * Mathf.Sin(6220.3535f * t) + .5f * Mathf.Sin(8293.805f * t) + .25f * Mathf.Sin(12440.707f * t)) * Mathf.Pow(1 - e, 2.5f) * .16f);
            sounds["coin"] = Synth("coin", .22f, (t, e) => (Mathf.Sin(13194.689f * t) * (t < .07f ? 1 : 0) + Mathf.Sin(17592.92f * t) * (t >= .07f ? 1 : 0)) * Mathf.Pow(1 - e, 2) * .12f);
            sounds["drop"] = Synth("drop", .16f, (t, e) => (Mathf.Sin(6.2831855f * (240 - 600 * t) * t) + ((float)rnd.NextDouble() - .5f) * .3f) * Mathf.Pow(1 - e, 3) * .30f);
            sounds["chest"] = Synth("chest", .45f, (t, e) => (Mathf.Sin(6.2831855f * (180 + 60 * Mathf.Sin(t * 40)) * t) * .6f + ((float)rnd.NextDouble() - .5f) * .25f) * Mathf.Pow(1 - e, 1.5f) * .25f);
            sounds["massacre"] = Synth("massacre", .9f, (t, e) => (Mathf.Sin(691.1504f * t) + .6f * Mathf.Sin(1036.7256f * t) + .4f * Mathf.Sin(1382.3008f * t * (1 + t))) * Mathf.Pow(1 - e, 2) * .2f);
        }
        /// <summary>
        /// wave receives t in seconds and e, the fraction of the clip elapsed, from 0 up to just
        /// below 1, so Pow(1 − e, k) fades each sound toward silence. The length is rounded up:
        /// 0.22 s gives 4851 samples.
        /// </summary>
        static AudioClip Synth(string name, float seconds, Func<float, float, float> wave)
        {
            int n = Mathf.CeilToInt(seconds * 22050f); var data = new float[n];
            for (int i = 0; i < n; i++) { float t = i / 22050f; data[i] = Mathf.Clamp(wave(t, i / (float)n), -1f, 1f); }
            var c = AudioClip.Create(name, n, 1, 22050, false); c.SetData(data, 0); return c;
        }
        public void Play(string key)
        {
            if (!sounds.TryGetValue(key, out var clip))
            {   // Unknown keys load from Resources, falling back to the shot sound.
                clip = Resources.Load<AudioClip>("audio/sfx/" + key) ?? sounds["shot"];
                sounds[key] = clip;
            }
            float now = Time.unscaledTime;
            // Repeats of the same key are dropped within 35 ms for impact and 12 ms for other
            // keys. lastPlay is updated before the voice check, so a sound dropped for a full pool
            // still starts the throttle.
            if (lastPlay.TryGetValue(key, out float previous) && now - previous < (key == "impact" ? .035f : .012f)) return;
            lastPlay[key] = now;
            AudioSource src = null;
            // Reuses the first idle voice.
            foreach (var v in voices) if (!v.isPlaying) { src = v; break; }
            // With all 16 voices busy the sound is silently skipped.
            if (src == null) { if (voices.Count >= 16) return; src = gameObject.AddComponent<AudioSource>(); src.playOnAwake = false; voices.Add(src); }
            src.clip = clip; src.volume = Prefs.sfx * (key == "perfected" ? .2f : 1f);
            // Shot and impact get a random ±6% pitch. Other keys reset the pitch to 1 because
            // voices are shared.
            src.pitch = key == "impact" || key == "shot" ? UnityEngine.Random.Range(.94f, 1.06f) : 1f; src.Play();
        }
        // Story scenes that have their own music cue.
        static readonly HashSet<string> StoryScenes = new HashSet<string> { "prologue", "exit_lockdown", "relay", "queue_burn", "aftermath", "shelter_strike", "crown_arrival", "surrender", "build_farm", "crew_release", "protocol", "memory_names", "carnage_intro", "ending", "founder_record", "sovereign_network", "overclock_unlock", "credits", "nightfire_fate" };
        /// <summary>
        /// A scene cue set during play overrides the chapter music until fieldSceneClock runs out.
        /// </summary>
        string fieldScene = ""; float fieldSceneClock;
        public void PlayStoryCue(string scene, float seconds)
        {
            if (!StoryScenes.Contains(scene)) return;
            // Durations outside 8–90 s are clamped, so 5 becomes 8 and 120 becomes 90.
            fieldScene = scene; fieldSceneClock = Mathf.Clamp(seconds, 8f, 90f);
            cueClock = 0; // re-evaluate the cue on the next update
        }
        /// <summary>
        /// Scenes without their own cue fall back to "dread".
        /// </summary>
        static string StoryCue(string scene) => StoryScenes.Contains(scene) ? "scene_" + scene : "dread";
        /// <summary>
        /// Checks run in priority order and the first match wins, so a haven beats a slam, and a
        /// living finale boss beats a pending scene cue.
        /// </summary>
        string DesiredCue(Game g)
        {
            if (g.mode == GameMode.Story) return StoryCue(g.MusicScene);
            if (g.mode == GameMode.Complete) return "resolution";
            if (g.mode == GameMode.Title || g.mode == GameMode.Select) return "opening";
            if (g.mode == GameMode.Settings && g.hero == null) return "opening";
            if (g.mode == GameMode.Dead) return "loss";
            if (g.InHaven) return g.HavenSite == "lookout" ? "lookout" : "hub";
            if (g.slam != null) return "slam";
            if (g.deadnet != null) return "deadnet";
            // Stages are clamped to 0–5, so stage 7 gives "ch5_explore".
            if (g.mode == GameMode.StageCard) return "ch" + Mathf.Clamp(g.stage, 0, 5) + "_explore";
            // finaleTier 2 or more picks "fusion", 1 picks "dragon", anything else "carnage".
            if (g.boss != null && !g.boss.dead && g.boss.IsFinale) return g.boss.finaleTier >= 2 ? "fusion" : g.boss.finaleTier == 1 ? "dragon" : "carnage";
            if (fieldSceneClock > 0) return StoryCue(fieldScene);
            // Switches to combat music whenever any enemy is present.
            return "ch" + Mathf.Clamp(g.stage, 0, 5) + (g.Enemies().Count > 0 ? "_combat" : "_explore");
        }
        void Update()
        {
            Game g = Game.I; if (g == null) return;
            // The scene-cue timer only runs during Play, using unscaled time so time scale doesn't
            // stretch it. The listed modes clear it, and any other mode, such as Story or
            // Settings, leaves it frozen.
            if (g.mode == GameMode.Play) fieldSceneClock = Mathf.Max(0, fieldSceneClock - Time.unscaledDeltaTime);
            else if (g.mode == GameMode.Title || g.mode == GameMode.Select || g.mode == GameMode.StageCard || g.mode == GameMode.Dead || g.mode == GameMode.Complete || g.InHaven) fieldSceneClock = 0;
            cueClock -= Time.unscaledDeltaTime;
            if (cueClock <= 0f)
            {
                // Re-checks five times a second; StartCue runs only when the wanted name changes.
                cueClock = .2f; string wanted = DesiredCue(g);
                if (wanted != cue) StartCue(wanted);
            }
            // Outside Play, music drops to 55%.
            float volume = g.mode == GameMode.Play ? 1f : .55f;
            // Walks backward so RemoveAt doesn't skip entries.
            for (int i = music.Count - 1; i >= 0; i--)
            {
                var s = music[i];
                // Crossfade toward the current cue; faded-out sources are removed.
                fades[i] = Mathf.MoveTowards(fades[i], s == current ? 1f : 0f, Time.unscaledDeltaTime / 1.8f);
                // Example: music pref 1, fade 0.5, a menu mode (0.55) and the 0.7 master factor
                // give a volume of 0.1925.
                s.volume = Prefs.music * fades[i] * volume * .7f;
                if (s != current && fades[i] <= 0f) { Destroy(s); music.RemoveAt(i); fades.RemoveAt(i); }
            }
        }
        /// <summary>
        /// Looks in the modern folder first, then the score folder. cue is recorded even when
        /// neither holds a clip, so a missing cue isn't retried every 0.2 s and the previous loop
        /// simply fades out.
        /// </summary>
        void StartCue(string wanted)
        {
            var clip = Resources.Load<AudioClip>("audio/modern/" + wanted);
            clip = clip ?? Resources.Load<AudioClip>("audio/score/" + wanted);
            cue = wanted;
            if (clip == null) return;
            AudioSource s = gameObject.AddComponent<AudioSource>(); s.clip = clip; s.loop = true; s.volume = 0f; s.Play();
            music.Add(s); fades.Add(0f); current = s;
            // At most three loops remain; the oldest is cut without fading. The new source is last
            // in the list, so it is never the one removed.
            while (music.Count > 3) { Destroy(music[0]); music.RemoveAt(0); fades.RemoveAt(0); }
        }
    }

    // ============================================================
    // ISO + DEPTH
    // ============================================================
    public static class Iso
    {
        /// <summary>
        /// Cell to world for a 96×48 diamond grid: cell (1,0) maps to (48,−24) and (1,1) to
        /// (0,−48).
        /// </summary>
        public static Vector2 World(float cx, float cy) => new Vector2((cx - cy) * 48, -(cx + cy) * 24);
        public static Vector2 World(Vector2 cell) => World(cell.x, cell.y);
        public static Vector2 World(Vector2Int cell) => World(cell.x, cell.y);
        public static Vector2Int Cell(Vector2 world)
        {
            float x = world.x, y = -world.y;  // y is up; convert to the x>0,y>0 cell plane
            // Inverse of World, rounded to the nearest cell: world (48,−24) gives x = 48, y = 24,
            // so 0.5 + 0.5 = 1 and 0.5 − 0.5 = 0, which is cell (1,0).
            return new Vector2Int(Mathf.RoundToInt(x / 96f + y / 48f), Mathf.RoundToInt(y / 48f - x / 96f));
        }
    }
    // Sorting order derived from the world height, clamped to a safe range.
    public static class Depth
    {
        /// <summary>
        /// Shell, Floor and Ground lie below the clamp range of Of, and Combat and Overlay lie
        /// above it, so these layers never mix with height-sorted objects.
        /// </summary>
        public const int Shell = -32500, Floor = -32000, Ground = -31000, Combat = 26000, Overlay = 30000;
        /// <summary>
        /// Lower on screen (more negative y) gives a higher order, so that object draws in front.
        /// The result is limited to ±20000.
        /// </summary>
        public static int Of(float worldY) => Mathf.Clamp(Mathf.RoundToInt(-worldY), -20000, 20000);
    }

    // ============================================================
    // VECTOR HELPERS
    // ============================================================
    public static class V
    {
        public static Vector2 FromAngle(float a) => new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        public static float Angle(this Vector2 v) => Mathf.Atan2(v.y, v.x);
        public static Vector2 Rotated(this Vector2 v, float a) { float c = Mathf.Cos(a), s = Mathf.Sin(a); return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c); }
        public static Vector2 Orthogonal(this Vector2 v) => new Vector2(v.y, -v.x);
        public static Vector2 Limit(this Vector2 v, float length = 1) => v.sqrMagnitude > length * length ? v.normalized * length : v;
        public static Vector2 DirTo(this Vector2 from, Vector2 to) => (to - from).normalized;
        /// <summary>
        /// y is negated so screen-down counts as positive. The angle is rounded to 45° sectors and
        /// wrapped into 0–7, matching Dirs.Names: aim (0,−1) gives π/2, which is 2, "S".
        /// </summary>
        public static int DirIndex(Vector2 aim) { float a = Mathf.Atan2(-aim.y, aim.x); return (Mathf.RoundToInt(a / (Mathf.PI / 4)) % 8 + 8) % 8; }
        public static int StableDir(int previous, Vector2 aim)
        {
            if (aim.sqrMagnitude <= .001f) return previous;
            float angle = Mathf.Atan2(-aim.y, aim.x) * Mathf.Rad2Deg;
            // Hysteresis: a sector is half-width 22.5°, but the facing only changes once the aim
            // is more than 28° from the current sector's centre. Near-zero aims keep the previous
            // facing.
            return Mathf.Abs(Mathf.DeltaAngle(angle, previous * 45f)) > 28f ? DirIndex(aim) : previous;
        }
        public static Color Hex(string hex, float alpha = 1f) { if (!hex.StartsWith("#")) hex = "#" + hex; ColorUtility.TryParseHtmlString(hex, out Color c); c.a = alpha; return c; }
        public static Color A(this Color c, float alpha) { c.a = alpha; return c; }
        /// <summary>
        /// Blends each channel toward white by amount; Darken scales toward black. Both keep alpha.
        /// </summary>
        public static Color Lighten(this Color c, float amount) => new Color(c.r + (1 - c.r) * amount, c.g + (1 - c.g) * amount, c.b + (1 - c.b) * amount, c.a);
        public static Color Darken(this Color c, float amount) => new Color(c.r * (1 - amount), c.g * (1 - amount), c.b * (1 - amount), c.a);
        public static float MoveToward(float a, float b, float delta) => Mathf.MoveTowards(a, b, delta);
        /// <summary>
        /// If a equals b the division is by zero: x above a gives +Infinity, which Clamp01 turns
        /// into 1 (result 1), x below a gives -Infinity, turned into 0 (result 0), and x equal to a
        /// gives NaN, which Clamp01 passes through, so the result is NaN.
        /// </summary>
        public static float Smoothstep(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3 - 2 * t); }
        /// <summary>
        /// Always returns a value in 0..m−1 for positive m: PosMod(−1, 8) is 7, where −1 % 8 is −1.
        /// </summary>
        public static int PosMod(int a, int m) => ((a % m) + m) % m;
        public static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // A near-zero-length segment returns a, which avoids dividing by almost nothing.
            Vector2 d = b - a; float length = d.sqrMagnitude; if (length < .0001f) return a;
            // The projection is clamped to the segment, so a point past b returns b.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / length); return a + d * t;
        }
    }
    /// <summary>
    /// Index order matches DirIndex and StableDir.
    /// </summary>
    public static class Dirs { public static readonly string[] Names = { "E", "SE", "S", "SW", "W", "NW", "N", "NE" }; }

    // ============================================================
    // DEADNET DUNGEON RUN
    // ============================================================
    public class DeadnetLayout
    {
        public class Room { public string id; public Vector2Int grid, center; public bool main, risk; public int variant; public readonly List<string> open = new List<string>(); }
        public struct Link { public int a, b; public string dir; }
        public int seed, requestedSeed, depth, start, boss, objectiveRoom, width, height;
        public string biome, objective; public Vector2Int arenaCenter; public const int ArenaRadius = 15;
        /// <summary>
        /// The entry point lies 12 cells along +y from the arena centre, inside ArenaRadius.
        /// </summary>
        public Vector2Int ArenaEntry => arenaCenter + new Vector2Int(0, 12);
        public readonly List<Room> rooms = new List<Room>(); public readonly List<Link> links = new List<Link>();
        public readonly HashSet<Vector2Int> cells = new HashSet<Vector2Int>(), arenaCells = new HashSet<Vector2Int>();
    }
    public class DeadnetRun
    {
        public class Spawn { public string kind; public Vector2 at; public bool elite; }
        /// <summary>
        /// Per-group spawn bookkeeping: the spawns still waiting to appear, plus expected, created
        /// and defeated counts.
        /// </summary>
        public class RoomGroup { public readonly List<Spawn> pending = new List<Spawn>(); public int expected, created, defeated; }
        public DeadnetLayout layout;
        public int depth, seed, deaths, penaltySeconds, kills, elites, nemesisCount, pendingXp;
        public int materials, milestone, profiles, contractRank, tech;
        public float remaining, seconds, surge, chestClock, bossSeconds;
        public float transferClock = -1;
        public float bossDelay = -1;
        public float reinforceClock = 4f, modifierClock = 15f, bossClock = 7f, hazardClock = 5f, xpClock = 1f;
        public System.Random rng;
        public bool bossSpawned, bossDefeated, finished, running = true, surgeFull, inCore, chestOpened;
        /// <summary>
        /// Each run gets a fresh id from ItemCatalog.NewId when it is constructed.
        /// </summary>
        public string id = ItemCatalog.NewId(), contract = "", failure = "", bossKind = "", targetSet = "";
        public DeadnetObjective objective; public bool overload;
        public bool returning;
        public readonly List<string> modifiers = new List<string>();
        public readonly HashSet<int> visited = new HashSet<int>(), branchCredit = new HashSet<int>();
        public readonly Dictionary<int, RoomGroup> groups = new Dictionary<int, RoomGroup>();
        public readonly List<int> spawnOrder = new List<int>(), branchPending = new List<int>();
        /// <summary>
        /// Room index for each foe, the same int key used by groups.
        /// </summary>
        public readonly Dictionary<Foe, int> foeRoom = new Dictionary<Foe, int>();
        public readonly List<Item> pendingCache = new List<Item>(), secured = new List<Item>();
        public readonly Dictionary<Foe, float> nemesisEscape = new Dictionary<Foe, float>();
    }
}
