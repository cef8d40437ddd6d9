/*
 * Static, lazily filled caches turn shader names, Resources textures and procedurally drawn pixel
 * grids into Materials and Sprites for the rest of the game. Each accessor checks its backing
 * field or dictionary first and builds only on a miss, so the first call pays the load cost and
 * later calls get the same object. ClassItem, Cell, CoreIcon, Ability and Chrome compute
 * rectangles measured from the top-left and hand them to Region, which flips them to Unity's
 * bottom-left origin and caches the result in the plain dictionary it shares with Plain. Sprites
 * created here use one pixel per unit, which Fit relies on to scale renderers to a size in world
 * units.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    // Lazily builds and caches every visual resource from the same source
    // assets the Godot build used: VFX sheets, character atlases, item
    // renders and the class ability icon sheet.
    public static class Art
    {
        static Material sprite, additive, lumaKey;
        static Sprite[] tiles;

        /// <summary>
        /// Unity's overloaded null check also reports a destroyed Material as null, so the property
        /// rebuilds it rather than returning a dead object; the Resources shader is tried only when
        /// Shader.Find returns null.
        /// </summary>
        public static Material SpriteMat => sprite != null ? sprite : sprite =
            new Material(Shader.Find("Inferno/Sprite") ?? Resources.Load<Shader>("Shaders/InfernoSprite"));

        /// <summary>
        /// One mesh material per texture, keyed by the texture reference.
        /// </summary>
        static readonly Dictionary<Texture2D, Material> meshMaterials = new();
        static readonly Dictionary<string, Sprite[]> flipbooks = new();

        static readonly Dictionary<string, Sprite> itemSprites = new();
        static readonly Dictionary<string, Sprite> plain = new();
        static readonly Dictionary<string, Sprite[]> abilityIcons = new();
        /// <summary>
        /// Column order of the heroes in the sustained attack sheets; CoreIcon uses a hero's
        /// position here as its column.
        /// </summary>
        static readonly string[] CoreOrder = { "seltavik", "angela", "codebreaker", "paladin", "lyra" };
        static Material character, lightningCharacter, characterLuma, lyraCharacter, playerSilhouette, glowMat;

        public static Material LightningCharacterMat
        {
            get
            {
                if (lightningCharacter == null)
                {
                    // Derived materials copy CharacterMat's properties at first access and then
                    // set their own flags, so later edits to CharacterMat do not reach a copy that
                    // is already built.
                    lightningCharacter = new Material(CharacterMat);
                    lightningCharacter.SetFloat("_LightningWeapon", 1);
                }
                return lightningCharacter;
            }
        }

        public static Material CharacterMat => character != null ? character : character =
            new Material(Shader.Find("Inferno/Character") ?? Resources.Load<Shader>("Shaders/InfernoCharacter"));

        public static Material LyraCharacterMat
        {
            get
            {
                if (lyraCharacter == null)
                {
                    lyraCharacter = new Material(CharacterMat);
                    lyraCharacter.SetFloat("_PaintSaturation", 0.84f);
                    lyraCharacter.SetFloat("_PaintRelief", 0.82f);
                }
                return lyraCharacter;
            }
        }

        public static Material PlayerSilhouetteMat
        {
            get
            {
                if (playerSilhouette == null)
                {
                    playerSilhouette = new Material(CharacterMat);
                    playerSilhouette.SetFloat("_SilhouetteOnly", 1);
                    playerSilhouette.SetColor("_OutlineColor", new Color(0.8f, 0.95f, 1f, 0.8f));
                }
                return playerSilhouette;
            }
        }

        public static Material CharacterLumaMat
        {
            get
            {
                if (characterLuma == null)
                {
                    characterLuma = new Material(CharacterMat);
                    characterLuma.SetFloat("_LumaKey", 1);
                }
                return characterLuma;
            }
        }

        public static Material AdditiveMat => additive != null ? additive : additive =
            new Material(Shader.Find("Inferno/Additive") ?? Resources.Load<Shader>("Shaders/InfernoAdditive"));

        public static Material GlowMat => glowMat != null ? glowMat : glowMat =
            new Material(Shader.Find("Inferno/Glow") ?? Resources.Load<Shader>("Shaders/InfernoGlow"));

        public static Material LumaKeyMat => lumaKey != null ? lumaKey : lumaKey =
            new Material(Shader.Find("Inferno/LumaKey") ?? Resources.Load<Shader>("Shaders/InfernoLumaKey"));

        /// <summary>Cached 3D mesh material for a textured model.</summary>
        public static Material MeshMat(Texture2D tex)
        {
            // An entry whose material was destroyed compares equal to null and is replaced in
            // place; a null texture key makes the dictionary throw.
            if (!meshMaterials.TryGetValue(tex, out var m) || m == null)
                meshMaterials[tex] = m = new Material(Shader.Find("Inferno/Mesh")
                        ?? Resources.Load<Shader>("Shaders/InfernoMesh"))
                    { mainTexture = tex };
            return m;
        }

        static Font body, heading;
        /// <summary>
        /// Falls back to the OS Arial font at size 16 when the Resources font is absent; Heading in
        /// turn falls back to Body.
        /// </summary>
        public static Font Body => body != null ? body : body = Resources.Load<Font>("ui/fonts/Rajdhani-SemiBold")
            ?? Font.CreateDynamicFontFromOSFont("Arial", 16);
        public static Font Heading => heading != null ? heading : heading = Resources.Load<Font>("ui/title/cinzel") ?? Body;

        public static Sprite Tile(int index)
        {
            if (tiles == null)
            {
                var atlas = Resources.Load<Texture2D>("vfx/combat_atlas");
                // x holds column boundaries and y row boundaries, in pixels from the top, giving a
                // 4 by 3 grid where each cell spans from one boundary to the next.
                float[] x = { 0, 362, 724, 1086, 1448 }, y = { 0, 336, 673, 1086 };
                tiles = new Sprite[12];
                for (int i = 0; i < 12; i++)
                {
                    // Each cell is inset 2 pixels per side. For index 5: column 1, row 1, px 364,
                    // py 338, w 358, h 333, so the Unity rect starts at atlas.height minus 671.
                    float px = x[i % 4] + 2, py = y[i / 4] + 2;
                    float w = x[i % 4 + 1] - x[i % 4] - 4, h = y[i / 4 + 1] - y[i / 4] - 4;
                    // Unity Y is flipped relative to Godot.
                    tiles[i] = Sprite.Create(atlas, new Rect(px, atlas.height - py - h, w, h),
                        new Vector2(0.5f, 0.5f), 1f);
                }
            }
            // Out-of-range indices clamp to the first or last tile instead of throwing.
            return tiles[Mathf.Clamp(index, 0, 11)];
        }

        public static Sprite[] Flipbook(bool arcane)
        {
            var key = arcane ? "arcane" : "fire";
            // Each effect kind is sliced once and cached under its key.
            if (flipbooks.TryGetValue(key, out var cached)) return cached;
            var tex = Resources.Load<Texture2D>("vfx/" + key + "_impact_flipbook");
            var sprites = new Sprite[16];
            float cw = tex.width / 4f, ch = tex.height / 4f;
            for (int i = 0; i < 16; i++)
            {
                // Frames run left to right, top row first, inset 1 pixel per side. With a
                // 512-pixel sheet, frame 6 is column 2, row 1: x 257, y 512 - 256 + 1 = 257, size
                // 126.
                int col = i % 4, row = i / 4;
                sprites[i] = Sprite.Create(tex, new Rect(col * cw + 1, tex.height - (row + 1) * ch + 1, cw - 2, ch - 2),
                    new Vector2(0.5f, 0.5f), 1f);
            }
            flipbooks[key] = sprites;
            return sprites;
        }

        static Sprite Procedural(int size, System.Func<float, float, float> alpha, Color? tint = null)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            Color c = tint ?? Color.white;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // u and v map pixel centres into -1 to 1, with v growing upward because texture
                // row 0 is the bottom; for size 64, pixel 0 gives u = -0.984.
                float u = (x + 0.5f) / size * 2 - 1, v = (y + 0.5f) / size * 2 - 1;
                // Colour is uniform and only alpha varies, clamped to 0..1, so shapes use large
                // multipliers to get a hard edge.
                pixels[y * size + x] = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha(u, v)));
            }
            tex.SetPixels32(pixels); tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 1f);
        }

        static Sprite glow, disc, ring, square, softSquare, chevron;
        /// <summary>
        /// Glow alpha is (1 - r) cubed: 1 at the centre, 0.125 at r = 0.5, and 0 at and beyond the
        /// edge.
        /// </summary>
        public static Sprite Glow => glow != null ? glow : glow = Procedural(64,
            (u, v) => Mathf.Pow(Mathf.Max(0, 1 - Mathf.Sqrt(u * u + v * v)), 3));
        /// <summary>
        /// Scaling by 128 keeps the disc fully opaque until within 1/128 of the rim; at r = 0.996
        /// alpha is about 0.51.
        /// </summary>
        public static Sprite Disc => disc != null ? disc : disc = Procedural(256,
            (u, v) => (1 - Mathf.Sqrt(u * u + v * v)) * 128);
        /// <summary>
        /// The ring peaks at r = 0.93 and falls to 0 at r = 0.86 and 1.0; the 1.5 factor holds it
        /// fully opaque where r is within about 0.023 of 0.93.
        /// </summary>
        public static Sprite Ring => ring != null ? ring : ring = Procedural(256,
            (u, v) => (1 - Mathf.Abs(Mathf.Sqrt(u * u + v * v) - 0.93f) / 0.07f) * 1.5f);
        static Sprite orb;

        /// <summary>A lit, shaded ball with a specular highlight toward the upper left.</summary>
        public static Sprite Orb
        {
            get
            {
                if (orb != null) return orb;
                const int size = 96;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                var pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2 - 1, v = (y + 0.5f) / size * 2 - 1;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    // edge fades alpha over the outer 1/40 of the radius; depth is the hemisphere
                    // height, largest where the ball faces the viewer.
                    float edge = Mathf.Clamp01((1 - dist) * 40);
                    float depth = Mathf.Sqrt(Mathf.Max(0, 1 - dist * dist));
                    // Light favours negative u and positive v, the upper left since v grows
                    // upward; the highlight is a cubed falloff centred at (-0.35, 0.4) that
                    // reaches zero at radius 1/2.6.
                    float light = Mathf.Clamp01(-0.45f * u + 0.55f * v + 0.7f * depth);
                    float highlight = Mathf.Pow(Mathf.Clamp01(1 - Mathf.Sqrt((u + 0.35f) * (u + 0.35f)
                        + (v - 0.4f) * (v - 0.4f)) * 2.6f), 3);
                    float shade = 0.25f + light * 0.85f;
                    // Green and blue take 0.55 of the shade, tinting the ball red. At the centre:
                    // depth 1, light 0.7, shade 0.845 and no highlight, giving (0.845, 0.465,
                    // 0.465).
                    pixels[y * size + x] = new Color(Mathf.Min(1, shade + highlight),
                        Mathf.Min(1, shade * 0.55f + highlight), Mathf.Min(1, shade * 0.55f + highlight), edge);
                }
                tex.SetPixels(pixels); tex.Apply();
                orb = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 1f);
                return orb;
            }
        }

        /// <summary>
        /// Solid 8-pixel square with alpha 1 everywhere.
        /// </summary>
        public static Sprite Square => square != null ? square : square = Procedural(8, (u, v) => 1);
        /// <summary>
        /// Uses the larger of |u| and |v|, so alpha fades only across the outer twelfth toward each
        /// side.
        /// </summary>
        public static Sprite SoftSquare => softSquare != null ? softSquare : softSquare = Procedural(64,
            (u, v) => (1 - Mathf.Max(Mathf.Abs(u), Mathf.Abs(v))) * 12);
        public static Sprite Chevron => chevron != null ? chevron : chevron = Procedural(64,
            (u, v) =>
            {
                // ">" tip toward +u: two arms crossing at the point.
                float arms = Mathf.Min(0.55f - Mathf.Abs(v) - Mathf.Abs(u - 0.15f) * 0.9f,
                    u + 0.55f - Mathf.Abs(v) * 1.1f);
                // Only points where both arm terms are positive show; multiplying by 14 turns a
                // small positive margin into full opacity.
                return arms * 14;
            });

        public static Sprite Plain(string path)
        {
            // A missing texture is cached as null too, so later calls return null without another
            // Resources.Load.
            if (plain.TryGetValue(path, out var cached)) return cached;
            var tex = Resources.Load<Texture2D>(path);
            Sprite s = tex == null ? null : Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 1f);
            plain[path] = s;
            return s;
        }

        /// <summary>Godot region rect is top-left origin; Unity is bottom-left.</summary>
        public static Sprite Region(string path, Rect godotRect, Vector2 pivot)
        {
            // Keys combine path and rect text, so several regions of one sheet coexist in the
            // plain cache; unlike Plain, a missing texture is not cached.
            var key = path + godotRect.ToString();
            if (plain.TryGetValue(key, out var cached)) return cached;
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) return null;
            // Godot v-flip: row from bottom in Unity space.
            var flipped = new Rect(godotRect.x, tex.height - godotRect.y - godotRect.height,
                godotRect.width, godotRect.height);
            // For a 1024-pixel-high sheet, a region at y 8 with height 492 starts at Unity y 1024
            // - 8 - 492 = 524.
            var s = Sprite.Create(tex, flipped, pivot, 1f);
            plain[key] = s;
            return s;
        }

        public static Sprite Item(string name)
        {
            if (itemSprites.TryGetValue(name, out var cached)) return cached;

            // Class gear is tried first with a trailing "_drop" removed, so a drop and its item
            // share one class icon; the cache key stays the full name.
            var classSprite = ClassItem(name.EndsWith("_drop") ? name.Substring(0, name.Length - 5) : name);
            if (classSprite != null) { itemSprites[name] = classSprite; return classSprite; }

            // A texture under items/ wins over one of the same name under items/blender/; a miss
            // in both is cached as null.
            var tex = Resources.Load<Texture2D>("items/" + name)
                ?? Resources.Load<Texture2D>("items/blender/" + name);
            if (tex == null) { itemSprites[name] = null; return null; }
            // Trim transparent margins once.
            RectInt bb = new RectInt(0, 0, tex.width, tex.height);
            // Trimming needs CPU-readable pixels; a non-readable texture keeps its full rect.
            if (tex.isReadable)
            {
                var pixels = tex.GetPixels32();
                int minX = tex.width, minY = tex.height, maxX = -1, maxY = -1;
                // Scans for pixels with alpha above 8 to find their bounding box.
                for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                    if (pixels[y * tex.width + x].a > 8)
                    {
                        minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                    }
                // maxX stays -1 when no pixel passes, leaving the full rect; otherwise the box
                // grows 2 pixels per side, clamped to the texture. Opaque pixels from x 10 to 50
                // in a 64-wide texture give x 8 to 52, width 45.
                if (maxX >= minX) { minX = Mathf.Max(0, minX - 2); minY = Mathf.Max(0, minY - 2);
                    maxX = Mathf.Min(tex.width - 1, maxX + 2); maxY = Mathf.Min(tex.height - 1, maxY + 2);
                    bb = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1); }
            }
            var sprite = Sprite.Create(tex, new Rect(bb.x, bb.y, bb.width, bb.height), new Vector2(0.5f, 0.5f), 1f);
            itemSprites[name] = sprite;
            return sprite;
        }

        /// <summary>Class gear icons from the class sheets; null when the kind has none.</summary>
        static Sprite ClassItem(string kind)
        {
            // Checks run in order, paladin sheet, then tech region list, then fixed kinds, and the
            // first match wins.
            int paladinIdx = ItemCatalog.PaladinIcon(kind);
            // Paladin gear is a cell of a 4 column by 3 row grid.
            if (paladinIdx >= 0)
                return Cell("characters/paladin/gear_gold_v2", paladinIdx, 4, 3);
            int techIdx = ItemCatalog.TechIcon(kind);
            if (techIdx >= 0)
            {
                var rects = J.Arr(Json.LoadAny("characters/lyra/gear_regions"));
                // A tech index past the region list returns null instead of throwing.
                if (techIdx >= rects.Count) return null;
                return Region("characters/lyra/gear_icons", J.R(rects[techIdx]), new Vector2(0.5f, 0.5f));
            }
            if (kind == "staff") return CombatArt.LightningStaff;
            if (kind == "blaster") return Cell("characters/lyra/tech_icons", 6, 4, 2);
            if (kind == "baton") return Ability("codebreaker", 1);
            if (kind == "counter_bracer") return Ability("codebreaker", 2);
            if (kind == "battery") return Cell("characters/lyra/tech_icons", 7, 4, 2);
            return null;
        }

        /// <summary>One cell of a uniform grid spritesheet, flipped to Unity rows.</summary>
        public static Sprite Cell(string path, int index, int columns, int rows)
        {
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) return null;
            // Columns and rows split the sheet evenly and Region does the flip. In a 1024 by 512
            // sheet with 4 columns and 2 rows, index 6 is column 2, row 1: rect (512, 256, 256,
            // 256), which lands at Unity y 0.
            float cw = tex.width / (float)columns, ch = tex.height / (float)rows;
            return Region(path, new UnityEngine.Rect(index % columns * cw, index / columns * ch, cw, ch),
                new Vector2(0.5f, 0.5f));
        }

        /// <summary>Sustained attack icons: index 0 is the attack itself, higher
        /// indices pick a variant row.</summary>
        public static Sprite CoreIcon(string hero, int index)
        {
            int col = System.Array.IndexOf(CoreOrder, hero);
            // Heroes not in CoreOrder fall back to the first column.
            int c = col < 0 ? 0 : col;
            const string atlas = "ui/sustained_attacks";
            const string variants = "ui/sustained_variants";
            if (index <= 0)
            {
                var sheet = Resources.Load<Texture2D>(atlas);
                if (sheet == null) return null;
                float cw = sheet.width / 5f;
                // Base icons come from one band per column starting 128 pixels from the top, at
                // most 434 pixels tall and shorter when the sheet ends sooner.
                return Region(atlas, new UnityEngine.Rect(c * cw, 128, cw, UnityEngine.Mathf.Min(434, sheet.height - 128)),
                    new Vector2(0.5f, 0.5f));
            }
            var tex = Resources.Load<Texture2D>(variants);
            if (tex == null) return null;
            float w = tex.width / 5f, h = tex.height / 2f, pad = 5f;
            // The variant sheet has two rows, so index 1 takes the top row and index 2 the bottom;
            // each cell is inset 5 pixels per side.
            return Region(variants, new UnityEngine.Rect(c * w + pad, (index - 1) * h + pad, w - pad * 2, h - pad * 2),
                new Vector2(0.5f, 0.5f));
        }

        public static Sprite Ability(string hero, int index)
        {
            if (!abilityIcons.TryGetValue(hero, out var icons))
            {
                var rects = J.Arr(J.Obj(Json.LoadAny("ui/class_abilities/regions-v2")), hero);
                var sheet = hero == "paladin" ? "paladin_abilities_gold_v3"
                    : hero == "codebreaker" ? "codebreaker_abilities_green_v3"
                    : hero == "angela" ? "angela_abilities_storm_v4"
                    : hero + "_abilities_v2";
                // The array has at least six slots and slots past the region count stay null, so
                // with 4 regions index 5 returns null; the array is cached per hero even when
                // short.
                icons = new Sprite[System.Math.Max(6, rects.Count)];
                for (int i = 0; i < icons.Length && i < rects.Count; i++)
                    icons[i] = Region("ui/class_abilities/" + sheet, J.R(rects[i]), new Vector2(0.5f, 0.5f));
                abilityIcons[hero] = icons;
            }
            // The index clamps to the array bounds.
            return icons[Mathf.Clamp(index, 0, icons.Length - 1)];
        }

        // Chrome panel pieces cut from the reference atlas.
        static Sprite[] chrome;

        public static Sprite Chrome(int index)
        {
            if (chrome == null)
            {
                const string src = "ui/reference/chrome_atlas";
                // Six fixed rectangles measured from the top-left and flipped by Region; valid
                // indices are 0 to 5.
                var rects = new[]
                {
                    new Rect(16, 8, 488, 492), new Rect(524, 8, 488, 492), new Rect(1033, 8, 480, 488),
                    new Rect(13, 503, 496, 480), new Rect(548, 518, 440, 430), new Rect(1048, 508, 456, 450)
                };
                chrome = new Sprite[rects.Length];
                for (int i = 0; i < rects.Length; i++)
                    chrome[i] = Region(src, rects[i], new Vector2(0.5f, 0.5f));
            }
            return chrome[index];
        }

        /// <summary>
        /// Uses the hero's portrait path when the class is known and has one, otherwise a shared
        /// default; a missing texture yields null through Plain.
        /// </summary>
        public static Sprite Portrait(string hero)
            => Plain(GameData.Classes.TryGetValue(hero, out var c) && c.portrait != null ? c.portrait
                : "ui/nightfire_portrait_framed_v4");

        /// <summary>Creates a child object with a sprite renderer.</summary>
        public static SpriteRenderer Renderer(Transform parent, string name, Sprite s, Material m, int order = 0)
        {
            var go = new GameObject(name);
            // Passing false keeps the new child's default local position, rotation and scale
            // relative to the parent.
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = s;
            // sharedMaterial assigns without a per-renderer copy, so changes to the material show
            // on every renderer using it.
            r.sharedMaterial = m;
            r.sortingOrder = order;
            return r;
        }

        public static void Fit(SpriteRenderer r, Vector2 size)
        {
            if (r.sprite == null) return;
            var src = r.sprite.rect.size;
            // Sprites created here use one pixel per unit, so rect size equals world size: a 200
            // by 100 sprite fit to (2, 1) gets scale 0.01 on both axes. A null sprite leaves the
            // scale unchanged.
            r.transform.localScale = new Vector3(size.x / src.x, size.y / src.y, 1);
        }
    }
}
