// Stand-in for the Unity engine: textures with real pixels, sprites, fonts, text assets and image encoding (no Unity code).
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, sRGB }

    public class Texture : Object
    {
        // Rows run bottom-up, as in Unity.
        internal Color32[] pixels = new Color32[0];
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Allocate(int width, int height)
        {
            w = Math.Max(0, width); h = Math.Max(0, height);
            pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        readonly bool opaque;
        public bool isReadable => true;

        /// <summary>
        /// The mipChain argument is ignored and no mip levels exist, so GetPixels reads the
        /// full-size pixels whatever miplevel it is given, while Unity builds a mip chain when one
        /// is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            opaque = textureFormat == TextureFormat.RGB24;
            Allocate(width, height);
            if (opaque) Array.Fill(pixels, new Color32(0, 0, 0, 255));
        }

        Color32 Store(Color32 c) { if (opaque) c.a = 255; return c; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = Store(color);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors)
        {
            if (colors == null || colors.Length < bw * bh) throw new ArgumentException("SetPixels: array size does not match the block");
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++)
                {
                    ref readonly Color c = ref colors[j * bw + i];
                    pixels[(y + j) * w + x + i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), opaque ? (byte)255 : ToByte(c.a));
                }
        }
        static byte ToByte(float f) => f <= 0f ? (byte)0 : f >= 1f ? (byte)255 : (byte)MathF.Round(f * 255f);
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            Array.Copy(colors, pixels, pixels.Length);
            if (opaque) for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }
        public Color[] GetPixels(int x, int y, int bw, int bh, int miplevel)
        {
            if (x < 0 || y < 0 || x + bw > w || y + bh > h) throw new ArgumentException("GetPixels: block is outside the texture");
            var result = new Color[bw * bh];
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++)
                {
                    ref readonly Color32 c = ref pixels[(y + j) * w + x + i];
                    result[j * bw + i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
                }
            return result;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Apply does nothing here, since the pixel array is the texture and it stays readable even
        /// when makeNoLongerReadable is true, while Unity uploads the pixels to the GPU on Apply
        /// and can then drop the CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from the active render texture; with none, from the screen, where nothing is drawn.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
            {
                int dy = destY + j, py = sy + j;
                if (dy < 0 || dy >= h) continue;
                int from = Math.Max(0, -destX), to = Math.Min(sw, w - destX);
                if (to <= from) continue;
                var dest = pixels.AsSpan(dy * w + destX + from, to - from);
                dest.Fill(new Color32(0, 0, 0, 255));
                if (rt == null || py < 0 || py >= rt.h) continue;
                int a = Math.Max(from, -sx), b = Math.Min(to, rt.w - sx);
                if (b > a) rt.pixels.AsSpan(py * rt.w + sx + a, b - a).CopyTo(dest.Slice(a - from));
            }
            if (opaque) for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }

        internal static Texture2D FromFile(string path)
        {
            var img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var t = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(path) };
            var d = img.Data;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    t.pixels[y * img.Width + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            return t;
        }

        // Top-down rows for the encoders.
        internal byte[] TopDown(int channels)
        {
            var data = new byte[w * h * channels];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[(h - 1 - y) * w + x];
                    int o = (y * w + x) * channels;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b;
                    if (channels == 4) data[o + 3] = c.a;
                }
            return data;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.TopDown(4), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.TopDown(3), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Mathf.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth and format are ignored: there is no depth buffer and pixels are always 8-bit RGBA,
        /// while Unity allocates the depth buffer and format asked for.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            Allocate(width, height);
        }

        // Released temporaries are kept for reuse, as in Unity; their old contents stay.
        static readonly System.Collections.Generic.List<RenderTexture> pool = new System.Collections.Generic.List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Reuse matches width and height only, while Unity also matches depth, format and the
            // other settings.
            int i = pool.FindIndex(r => r.w == width && r.h == height);
            if (i < 0) return new RenderTexture(width, height, depthBuffer, format);
            var rt = pool[i];
            pool.RemoveAt(i);
            return rt;
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format);
        /// <summary>
        /// Pooled textures stay until ClearPool, while Unity frees temporaries that go unused for a
        /// few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !pool.Contains(temp)) pool.Add(temp); }
        internal static void ClearPool() => pool.Clear();

        internal void Fill(Color c) => Array.Fill(pixels, (Color32)c);
    }

    public static class Graphics
    {
        // Nearest-texel copy, scaled to the destination.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This copy leaves RenderTexture.active as it was, while Unity's Blit makes dest the
            // active render texture.
            if (source == null || dest == null || source.w == 0 || source.h == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[(y * source.h / dest.h) * source.w + x * source.w / dest.w];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        internal Vector4 border;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (pixelsPerUnit <= 0) throw new ArgumentException("pixelsPerUnit must be set to a positive non-zero value.");
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect + ") outside texture " + texture.width + "x" + texture.height);
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name,
            };
        }
    }

    public class Font : Object
    {
        internal string path;
        /// <summary>
        /// The size is ignored and no system font is loaded: only the name is set, while Unity
        /// loads the named OS font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                var s = System.Text.Encoding.UTF8.GetString(data);
                return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
            }
        }
        public override string ToString() => text;
    }
}
