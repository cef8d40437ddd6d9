/*
 * Lazily paints two same-size sprites, an airframe layer and a white glow layer, the first time
 * either property is read. Build draws polygons and ring arcs into two Color arrays, using 80x84
 * art-space coordinates multiplied by Scale. Each shape's 4x4 sub-pixel coverage is alpha-blended
 * over what is already there, so later calls paint over earlier ones. Make then turns each array,
 * whose row 0 is the top, into a clamped bilinear texture and wraps it in a centred sprite.
 */
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Procedural delta-wing art for the Overclock travel badge: an angular metal airframe
    /// with dark cockpit facets carries a glowing power core and exhaust glyphs.
    /// Layers: <see cref="Body"/> is the airframe work; <see cref="Glow"/> is the core,
    /// glyphs, nav tips and cockpit traceries rendered in pure white so their
    /// rim bloom and shimmer modulate cleanly.
    /// </summary>
    public static class OverclockBadgeArt
    {
        private static readonly Color Edge = V.Hex("657078");
        private static readonly Color Metal = V.Hex("252b31");
        private static readonly Color Dark = V.Hex("090c10");
        private static readonly Color Tab = V.Hex("414950");

        /// <summary>
        /// Multiplies every art-space coordinate and radius, so each texture is 240x252 pixels.
        /// </summary>
        private const int Scale = 3;
        private static Sprite body, glow;

        public static Sprite Body { get { Build(); return body; } }
        public static Sprite Glow { get { Build(); return glow; } }

        private static void Build()
        {
            // Both sprites are assigned together at the end, so a null body means neither exists
            // yet.
            if (body != null) return;
            int w = 80 * Scale, h = 84 * Scale;
            var bodyPx = new Color[w * h];
            var glowPx = new Color[w * h];

            // canted dihedral: broad top, angled shoulders, flat chevron nose
            Poly(bodyPx, w, h, Edge, (4, 12), (18, 2), (62, 2), (76, 12), (75, 64), (40, 84), (5, 64));
            // The metal inset is painted over the edge shape, leaving roughly a three-unit rim;
            // swapping the order would hide the inset.
            Poly(bodyPx, w, h, Metal, (7, 14), (20, 5), (60, 5), (73, 14), (71, 62), (40, 79), (9, 62));
            // catch tabs at the outer shoulder edges
            Poly(bodyPx, w, h, Tab, (0, 25), (16, 20), (16, 33), (3, 37));
            Poly(bodyPx, w, h, Tab, (80, 25), (64, 20), (64, 33), (77, 37));
            // power core socket: dark well, pin-wheel arcs repeated 8x at 45 degrees
            Disc(bodyPx, w, h, 40, 24, 20, Dark);
            // A 0..360 span skips Ring's angle test, so this draws a full ring.
            Ring(bodyPx, w, h, 40, 24, 19, 21, Edge, 0, 360);
            for (int i = 0; i < 8; i++)
            {
                // Each arc spans 29.8 degrees starting 3.4 past a multiple of 45, leaving
                // 15.2-degree gaps; for i = 1 it covers 48.4 to 78.2.
                float a = i * 45;
                Ring(glowPx, w, h, 40, 24, 15, 17, Color.white, a + 3.4f, a + 33.2f);
            }
            Poly(glowPx, w, h, Color.white, (48, 7), (27, 25), (39, 25), (30, 40), (55, 19), (43, 19));

            // cockpit glazing: edge-framed dark panels in Body; the traceries live in Glow
            Poly(bodyPx, w, h, Edge, (2, 35), (78, 35), (73, 48), (7, 48));
            // Inset inside the edge panel above, so only a thin frame of Edge stays visible.
            Poly(bodyPx, w, h, Dark, (5, 37), (75, 37), (70, 46), (10, 46));
            Poly(bodyPx, w, h, Edge, (15, 49), (65, 49), (71, 55), (71, 69), (62, 75), (18, 75), (9, 69), (9, 55));
            Poly(bodyPx, w, h, Dark, (17, 51), (63, 51), (68, 56), (68, 68), (61, 72), (19, 72), (12, 68), (12, 56));
            foreach (int dir in new[] { -1, 1 })
            {
                // Three one-unit slanted strokes per side, two units apart, mirrored about x = 40;
                // for dir = -1 and k = 0 the top runs x 9..10 at y = 38 and the bottom x 11..12 at
                // y = 43.
                for (int k = 0; k < 3; k++)
                    Poly(glowPx, w, h, Color.white, (40 + dir * (30 + k * 2), 38), (40 + dir * (30 + k * 2) + dir, 38), (40 + dir * (28 + k * 2) + dir, 43), (40 + dir * (28 + k * 2), 43));
            }
            // hanging nav tips at both outer ends, one pixel wide, from y=14 to y=32
            Poly(glowPx, w, h, new Color(1, 1, 1, 0.8f), (8.5f, 14), (9.5f, 14), (9.5f, 32), (8.5f, 32));
            Poly(glowPx, w, h, new Color(1, 1, 1, 0.8f), (70.5f, 14), (71.5f, 14), (71.5f, 32), (70.5f, 32));
            // forward exhaust marker
            Poly(glowPx, w, h, Color.white, (37, 77), (43, 77), (40, 81));

            body = Make(bodyPx, w, h, "OverclockBody");
            glow = Make(glowPx, w, h, "OverclockGlow");
        }

        private static Sprite Make(Color[] px, int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Row y of the array goes to row h-1-y, because SetPixels fills from the bottom row
            // while the art is drawn top-down.
            var flipped = new Color[px.Length];
            for (int y = 0; y < h; y++)
                System.Array.Copy(px, y * w, flipped, (h - 1 - y) * w, w);
            tex.SetPixels(flipped);
            // No mipmaps, and the CPU copy is released, so the texture cannot be read or repainted
            // afterwards.
            tex.Apply(false, true);
            // The pivot is centred, and at 100 pixels per unit the sprite measures 2.4 by 2.52
            // units.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        // exact-shape paint at 4x4 sub-pixel coverage, points addressed in 80x84 art space
        private static void Poly(Color[] px, int w, int h, Color color, params (float x, float y)[] points)
        {
            var v = new System.Collections.Generic.List<Vector2>();
            foreach (var p in points) v.Add(new Vector2(p.x * Scale, p.y * Scale));
            float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
            foreach (var p in v) { minx = Mathf.Min(minx, p.x); miny = Mathf.Min(miny, p.y); maxx = Mathf.Max(maxx, p.x); maxy = Mathf.Max(maxy, p.y); }
            // The bounding box is padded by one pixel and clamped to the texture, so shapes that
            // extend past the edge are cut off.
            for (int y = Mathf.Max(0, (int)miny - 1); y <= Mathf.Min(h - 1, (int)maxy + 1); y++)
            for (int x = Mathf.Max(0, (int)minx - 1); x <= Mathf.Min(w - 1, (int)maxx + 1); x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                    if (Inside(new Vector2(x + (sx + 0.5f) / 4, y + (sy + 0.5f) / 4), v)) hits++;
                // Coverage is hits/16, so a pixel with 8 of 16 samples inside is blended at half
                // of the colour's alpha.
                if (hits > 0) Blend(px, x + y * w, color, hits / 16f);
            }
        }

        private static void Disc(Color[] px, int w, int h, float cx, float cy, float r, Color color)
            => Ring(px, w, h, cx, cy, 0, r, color, 0, 360);

        private static void Ring(Color[] px, int w, int h, float cx, float cy, float inner, float outer, Color color, float fromDeg, float toDeg)
        {
            cx *= Scale; cy *= Scale; inner *= Scale; outer *= Scale;
            for (int y = Mathf.Max(0, (int)(cy - outer) - 1); y <= Mathf.Min(h - 1, (int)(cy + outer) + 1); y++)
            for (int x = Mathf.Max(0, (int)(cx - outer) - 1); x <= Mathf.Min(w - 1, (int)(cx + outer) + 1); x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    float dx = x + (sx + 0.5f) / 4 - cx, dy = y + (sy + 0.5f) / 4 - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d < inner || d > outer) continue;
                    // Angles are measured with y growing downward, so after the flip they increase
                    // clockwise on screen.
                    float a = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, 360);
                    // The a + 360 test catches arcs that cross 0 degrees; for 350..380, a = 5
                    // passes as 365.
                    if (toDeg - fromDeg < 360 && !((a >= Mathf.Repeat(fromDeg, 360) && a <= Mathf.Repeat(fromDeg, 360) + (toDeg - fromDeg))
                        || a + 360 >= Mathf.Repeat(fromDeg, 360) && a + 360 <= Mathf.Repeat(fromDeg, 360) + (toDeg - fromDeg))) continue;
                    hits++;
                }
                if (hits > 0) Blend(px, x + y * w, color, hits / 16f);
            }
        }

        private static void Blend(Color[] px, int i, Color color, float coverage)
        {
            // Straight-alpha "over" compositing: white at coverage 0.5 over opaque black gives oa
            // = 1 and colour 0.5.
            float a = color.a * coverage, under = px[i].a;
            float oa = a + under * (1 - a);
            // Skips the division when both layers are fully transparent, leaving the pixel
            // unchanged.
            if (oa <= 0) return;
            var col = (new Vector3(color.r, color.g, color.b) * a + new Vector3(px[i].r, px[i].g, px[i].b) * under * (1 - a)) / oa;
            px[i] = new Color(col.x, col.y, col.z, oa);
        }

        private static bool Inside(Vector2 p, System.Collections.Generic.List<Vector2> poly)
        {
            bool inside = false;
            // Even-odd ray cast toward +x; each crossed edge toggles the result, and the
            // differing-side test never divides by a horizontal edge's zero height.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }
    }
}
