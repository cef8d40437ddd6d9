// Stand-in for the Unity engine: colours, rects, bounds, gradients, Mathf and Random (no Unity code).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color red => new Color(1, 0, 0, 1);

        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => "RGBA(" + r.ToString("F3", CultureInfo.InvariantCulture) + ", " + g.ToString("F3", CultureInfo.InvariantCulture) + ", "
            + b.ToString("F3", CultureInfo.InvariantCulture) + ", " + a.ToString("F3", CultureInfo.InvariantCulture) + ")";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static class ColorUtility
    {
        static readonly System.Collections.Generic.Dictionary<string, string> named = new System.Collections.Generic.Dictionary<string, string>
        {
            ["red"] = "#FF0000FF", ["cyan"] = "#00FFFFFF", ["blue"] = "#0000FFFF", ["darkblue"] = "#0000A0FF", ["lightblue"] = "#ADD8E6FF",
            ["purple"] = "#800080FF", ["yellow"] = "#FFFF00FF", ["lime"] = "#00FF00FF", ["fuchsia"] = "#FF00FFFF", ["white"] = "#FFFFFFFF",
            ["silver"] = "#C0C0C0FF", ["grey"] = "#808080FF", ["black"] = "#000000FF", ["orange"] = "#FFA500FF", ["brown"] = "#A52A2AFF",
            ["maroon"] = "#800000FF", ["green"] = "#008000FF", ["olive"] = "#808000FF", ["navy"] = "#000080FF", ["teal"] = "#008080FF",
            ["aqua"] = "#00FFFFFF", ["magenta"] = "#FF00FFFF",
        };

        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#') { if (!named.TryGetValue(s.ToLowerInvariant(), out s)) return false; }
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in h) sb.Append(ch).Append(ch);
                h = sb.ToString();
            }
            if (h.Length != 6 && h.Length != 8) return false;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2"); }
    }

    public struct Rect : IEquatable<Rect>
    {
        float xv, yv, wv, hv;
        public Rect(float x, float y, float width, float height) { xv = x; yv = y; wv = width; hv = height; }
        public static Rect zero => new Rect(0, 0, 0, 0);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => xv; set => xv = value; }
        public float y { get => yv; set => yv = value; }
        public float width { get => wv; set => wv = value; }
        public float height { get => hv; set => hv = value; }
        public float xMin => Math.Min(xv, xv + wv);
        public float yMin => Math.Min(yv, yv + hv);
        public float xMax => Math.Max(xv, xv + wv);
        public float yMax => Math.Max(yv, yv + hv);
        public Vector2 position { get => new Vector2(xv, yv); set { xv = value.x; yv = value.y; } }
        public Vector2 size { get => new Vector2(wv, hv); set { wv = value.x; hv = value.y; } }
        public Vector2 center => new Vector2(xv + wv / 2f, yv + hv / 2f);
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => xv.Equals(o.xv) && yv.Equals(o.yv) && wv.Equals(o.wv) && hv.Equals(o.hv);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(xv, yv, wv, hv);
        public override string ToString() => "(x:" + Vector2.F(xv) + ", y:" + Vector2.F(yv) + ", width:" + Vector2.F(wv) + ", height:" + Vector2.F(hv) + ")";
    }

    public struct RectInt
    {
        int xv, yv, wv, hv;
        public RectInt(int x, int y, int width, int height) { xv = x; yv = y; wv = width; hv = height; }
        public int x { get => xv; set => xv = value; }
        public int y { get => yv; set => yv = value; }
        public int width { get => wv; set => wv = value; }
        public int height { get => hv; set => hv = value; }
        public int xMin => Math.Min(xv, xv + wv);
        public int yMin => Math.Min(yv, yv + hv);
        public int xMax => Math.Max(xv, xv + wv);
        public int yMax => Math.Max(yv, yv + hv);
        public bool Contains(Vector2Int p) => p.x >= xMin && p.y >= yMin && p.x < xMax && p.y < yMax;
        public override string ToString() => "(x:" + xv + ", y:" + yv + ", width:" + wv + ", height:" + hv + ")";
    }

    public struct Bounds
    {
        Vector3 centerValue, extentsValue;
        public Bounds(Vector3 center, Vector3 size) { centerValue = center; extentsValue = size * 0.5f; }
        public Vector3 center { get => centerValue; set => centerValue = value; }
        public Vector3 size => extentsValue * 2f;
        public Vector3 min => centerValue - extentsValue;
        public Vector3 max => centerValue + extentsValue;
        public bool Intersects(Bounds o) => min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
        internal void SetMinMax(Vector3 mn, Vector3 mx) { extentsValue = (mx - mn) * 0.5f; centerValue = mn + extentsValue; }
        internal void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public override string ToString() => "Center: " + centerValue + ", Extents: " + extentsValue;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// The key arrays are returned and stored by reference in this stub, so changing an element
        /// of an array read from colorKeys or alphaKeys, or passed to SetKeys, changes the gradient
        /// itself. Unity hands back a fresh copy from these getters and copies the arrays it is
        /// given.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }

        // Gradient noise in [0,1] (classic improved-noise construction with a fixed permutation).
        static readonly int[] perm = MakePerm();
        static int[] MakePerm()
        {
            var p = new int[512];
            var rng = new System.Random(1234);
            var a = new int[256];
            for (int i = 0; i < 256; i++) a[i] = i;
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (a[i], a[j]) = (a[j], a[i]); }
            for (int i = 0; i < 512; i++) p[i] = a[i & 255];
            return p;
        }
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static float Grad(int h, float x, float y)
        {
            switch (h & 7)
            {
                case 0: return x + y; case 1: return -x + y; case 2: return x - y; case 3: return -x - y;
                case 4: return x; case 5: return -x; case 6: return y; default: return -y;
            }
        }
        /// <summary>
        /// The lattice here is shuffled from a System.Random seeded with 1234, so the result is a
        /// stable noise field but not the one Unity produces. Tests that expect Unity's exact
        /// values for given coordinates will not match. The result is also forced into [0,1], while
        /// Unity's noise can fall slightly outside that range.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x) & 255, yi = (int)Math.Floor(y) & 255;
            float xf = x - (float)Math.Floor(x), yf = y - (float)Math.Floor(y);
            float u = Fade(xf), v = Fade(yf);
            int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
            float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u);
            float x2 = LerpUnclamped(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            return Clamp01((LerpUnclamped(x1, x2, v) + 1f) * 0.5f);
        }
    }

    public static class Random
    {
        internal const int Seed = 20260101;
        /// <summary>
        /// This stub always starts from a fixed seed, and Reset restores it, so every run draws the
        /// same sequence. Unity's generator starts from an unpredictable seed unless InitState is
        /// called.
        /// </summary>
        static System.Random rng = new System.Random(Seed);
        internal static void Reset() => rng = new System.Random(Seed);

        public static float value => rng.Next(0, 0x1000001) / (float)0x1000000;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            return min < max ? rng.Next(min, max) : rng.Next(max + 1, min + 1);
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r));
            }
        }
    }
}
