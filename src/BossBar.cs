/*
 * Builds and animates an on-screen health bar for one foe at a time, using Unity UI objects
 * created entirely in code. Create makes the root rect and calls Build once; Build lays out the
 * frame, the masked trail and fill areas, the sheen, the edge glow, potion ticks and badges, caps,
 * connector traces and sparks, and keeps references in fields. Refresh is then called every frame
 * with the current target, elapsed time and clock, and repositions and recolours those pieces. The
 * generated sprites are cached in static fields and shared by every bar.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>Health bar shown at the top of the screen for a boss or an elite foe.</summary>
    public class BossBar : MonoBehaviour
    {
        /// <summary>Width of the full boss bar.</summary>
        public const float Width = 640;
        const float BarHeight = 22;

        /// <summary>
        /// Fractions of max health where a tick and a potion badge sit; index i pairs with
        /// markers[i], and Refresh dims badge i once target.potionMarks exceeds i, so the entries
        /// are kept in descending order.
        /// </summary>
        public static readonly float[] PotionMarks = { 0.75f, 0.5f, 0.25f };

        RectTransform root, frame, fillArea, trailArea, sheen;
        Image crest, fillGlow;
        Text title, subtitle, phase;
        readonly List<Image> capCores = new();      // the glowing cores of the diamond caps at each end of the bar
        /// <summary>
        /// Filled by Build in a fixed order (left line, left node, right line, right node); Refresh
        /// picks the side and the offset from that index.
        /// </summary>
        readonly List<RectTransform> traces = new();
        readonly List<(Image icon, Image tick, Image back)> markers = new();
        /// <summary>
        /// The float is a per-spark seed (i × 0.137) that offsets its animation cycle and vertical
        /// position.
        /// </summary>
        readonly List<(RectTransform shard, Image bit, float phase)> shards = new();
        Foe shown;
        /// <summary>
        /// trail is the lagging health fraction drawn behind the fill; shownFraction is the
        /// previous frame's fraction, compared against to detect a hit.
        /// </summary>
        float trail = 1, shownFraction = 1;
        /// <summary>
        /// Seconds of hit flash left; set to 0.18 on damage and counted down in Refresh.
        /// </summary>
        float flash;

        /// <summary>
        /// Built lazily on first use and reused by all bars, so each texture is generated only
        /// once.
        /// </summary>
        static Sprite steel, molten, sheenSprite, diamond;

        /// <summary>Builds the bar under the given parent; apart from the crest and the potion icons, its sprites are generated in code.</summary>
        public static BossBar Create(Transform parent)
        {
            var root = UI.Rect(parent, "BossBar");
            UI.Place(root, new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(720, 132));
            var bar = root.gameObject.AddComponent<BossBar>();
            // root has to be assigned before Build, which parents everything under it.
            bar.root = root;
            bar.Build();
            return bar;
        }

        static Sprite Steel()
        {
            if (steel != null) return steel;
            const int w = 512, h = 40;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var c = new Color[w * h];
            // The fixed seed gives the same seam pattern on every run.
            var rnd = new System.Random(70);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float rowFraction = (float)y / (h - 1);
                    float noise = Mathf.PerlinNoise(x * 0.09f, y * 0.35f) * 0.5f + Mathf.PerlinNoise(x * 0.021f, y * 0.05f) * 0.5f;
                    // At rowFraction 0.5 the sine is 1 and the power keeps it 1; at either edge it
                    // is 0, so light ranges across the full Lerp from 0.55 to 1.15.
                    float light = Mathf.Pow(Mathf.Sin(rowFraction * Mathf.PI), 0.35f);   // a convex metal bar: brighter up the middle
                    float v = Mathf.Lerp(0.16f, 0.5f, noise) * Mathf.Lerp(0.55f, 1.15f, light);
                    // darkened rows at top and bottom
                    if (y < 2 || y > h - 3) v *= 0.45f;
                    if (y == h - 3) v = 0.78f;   // a bright highlight line near the top edge
                    c[y * w + x] = new Color(v * 0.93f, v * 0.95f, v);
                }
            // slanting red-orange seams of heat scratched into the metal
            for (int slash = 0; slash < 18; slash++)
            {
                // Next's upper bound is exclusive, so seams start between row 4 and row h - 5.
                float x = rnd.Next(w), y = rnd.Next(4, h - 4);
                for (int i = 0; i < 22; i++)
                {
                    // Clamping to rows 3 through h - 4 keeps the seams off the darkened border
                    // rows and the highlight line.
                    int px = Mathf.Clamp((int)x, 0, w - 1), py = Mathf.Clamp((int)y, 3, h - 4);
                    var glow = new Color(1f, 0.45f + (float)rnd.NextDouble() * 0.25f, 0.08f);
                    c[py * w + px] = Color.Lerp(c[py * w + px], glow, 0.85f);
                    // Each step moves between -0.4 and 2.0 pixels, about 0.8 on average, so a
                    // 22-pixel seam covers roughly 18 pixels horizontally.
                    x += (float)rnd.NextDouble() * 2.4f - 0.4f;   // drifts to the right
                    y += (float)rnd.NextDouble() * 2f - 1f;
                }
            }
            tex.SetPixels(c);
            tex.Apply();
            // The 24/6 border lets the sliced frame stretch its middle when Refresh resizes it,
            // without distorting the ends.
            return steel = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(24, 6, 24, 6));
        }

        static Sprite Molten()
        {
            if (molten != null) return molten;
            const int w = 512, h = 24;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var c = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float rowFraction = (float)y / (h - 1);
                    // dark maroon at the bottom, brightening to a strong red towards the top
                    float bubble = Mathf.PerlinNoise(x * 0.045f, y * 0.3f);
                    var cold = new Color(0.42f, 0.02f, 0.02f);
                    var hot = new Color(0.82f, 0.09f, 0.05f);
                    // Scaling by 1.25 reaches full heat at rowFraction 0.8, so the top fifth of
                    // the rows is fully hot; SmoothStep clamps anything beyond that.
                    var color = Color.Lerp(cold, hot, Mathf.SmoothStep(0f, 1f, rowFraction * 1.25f));
                    // bright orange blotches where the noise is high, and a pale glow along the top rows
                    if (bubble > 0.62f) color = Color.Lerp(color, new Color(1f, 0.50f, 0.12f), (bubble - 0.62f) * 2.2f);
                    // With h = 24, row 20 blends by 1/4 × 0.65 ≈ 0.16 and row 23 by 0.65.
                    if (y >= h - 4) color = Color.Lerp(color, new Color(1f, 0.58f, 0.42f), (y - (h - 5)) / 4f * 0.65f);
                    if (y < 2) color *= 0.55f;
                    color.a = 1;
                    c[y * w + x] = color;
                }
            tex.SetPixels(c);
            tex.Apply();
            return molten = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        static Sprite Sheen()
        {
            if (sheenSprite != null) return sheenSprite;
            var tex = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int x = 0; x < 64; x++)
            {
                // Sine cubed gives zero alpha at both ends and full alpha at the centre, so the
                // stripe fades in and out with no hard edges.
                float v = Mathf.Pow(Mathf.Sin(x / 63f * Mathf.PI), 3);
                for (int y = 0; y < 4; y++) tex.SetPixel(x, y, new Color(1, 1, 1, v));
            }
            tex.Apply();
            return sheenSprite = Sprite.Create(tex, new Rect(0, 0, 64, 4), new Vector2(0.5f, 0.5f));
        }

        static Sprite Diamond()
        {
            if (diamond != null) return diamond;
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // a filled diamond with a soft edge
                    float d = Mathf.Abs(x - (size - 1) / 2f) + Mathf.Abs(y - (size - 1) / 2f);
                    // d is the Manhattan distance from the centre; alpha is 1 wherever d ≤ 31.5 −
                    // 1/0.7 ≈ 30.1, so only about the outer 1.4 pixels fade out.
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(((size - 1) / 2f - d) * 0.7f)));
                }
            tex.Apply();
            return diamond = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        void Build()
        {
            var orange = new Color(1f, 0.50f, 0.14f);

            // the crest above the bar, shown for bosses
            crest = UI.Image(root, Art.Region("ui/title/deadcode_logo", new Rect(470, 30, 880, 430), new Vector2(0.5f, 0.5f)),
                new Color(1, 1, 1, 0.9f), "Crest");
            crest.preserveAspect = true;
            UI.Place(crest.rectTransform, new Vector2(0.5f, 1), new Vector2(0, 0), new Vector2(120, 58));

            title = UI.Text(root, "", 24, V.Hex("f3d6a3"), TextAnchor.MiddleCenter, true, "Name");
            UI.Place(title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -62), new Vector2(Width, 28));
            UI.Outlined(title, new Color(0, 0, 0, 0.95f), 2);

            phase = UI.Text(root, "", 14, V.Lighten(orange, 0.3f), TextAnchor.MiddleRight, false, "Phase");
            // The right pivot makes the phase text end at x = 314, just inside the right end of
            // the bar.
            UI.Place(phase.rectTransform, new Vector2(0.5f, 1), new Vector2(314, -68), new Vector2(200, 18), new Vector2(1, 0.5f));
            UI.Shadowed(phase, 1.5f, 0.9f);

            // connector lines and their end nodes beside the caps of the bar
            foreach (float side in new[] { -1f, 1f })
            {
                var trace = UI.Image(root, Art.Square, V.A(orange, 0.55f), "Trace");
                traces.Add(trace.rectTransform);
                // Each line's pivot is on its inner end, so it reaches outward from the cap toward
                // the node.
                UI.Place(trace.rectTransform, new Vector2(0.5f, 1), new Vector2(side * 326, -100), new Vector2(46, 2),
                    new Vector2(side < 0 ? 1 : 0, 0.5f));
                var node = UI.Image(root, Art.Square, V.A(orange, 0.8f), "TraceNode");
                traces.Add(node.rectTransform);
                UI.Place(node.rectTransform, new Vector2(0.5f, 1), new Vector2(side * 372, -100), new Vector2(5, 5));
            }

            // the steel frame of the bar, with a dark well inside it
            frame = UI.Image(root, Steel(), Color.white, "Frame").rectTransform;
            // Sliced mode uses the border set in Steel so the frame can change width.
            frame.GetComponent<Image>().type = Image.Type.Sliced;
            UI.Place(frame, new Vector2(0.5f, 1), new Vector2(0, -86), new Vector2(652, 34), new Vector2(0.5f, 1));
            UI.Outlined(frame.GetComponent<Image>(), new Color(0.05f, 0.02f, 0.01f, 0.9f), 1.5f);

            var well = UI.Image(frame, Art.Square, new Color(0.03f, 0.01f, 0.01f, 0.96f), "Well");
            UI.Fill(well.rectTransform, 6);

            // inside the well: the lagging damage trail (pale), then the live molten fill (red)
            trailArea = UI.Rect(well.transform, "TrailArea");
            // Refresh drives anchorMax.x to the trail fraction; the RectMask2D then clips the
            // full-width trail image, which reveals less of it instead of squashing it.
            trailArea.anchorMin = Vector2.zero; trailArea.anchorMax = new Vector2(1, 1); trailArea.pivot = new Vector2(0, 0.5f);
            trailArea.offsetMax = trailArea.offsetMin = Vector2.zero;
            trailArea.gameObject.AddComponent<RectMask2D>();
            var trailFill = UI.Image(trailArea, Art.Square, new Color(1f, 0.78f, 0.45f, 0.85f), "Trail");
            trailFill.rectTransform.anchorMin = Vector2.zero; trailFill.rectTransform.anchorMax = new Vector2(0, 1);
            trailFill.rectTransform.pivot = new Vector2(0, 0.5f);
            trailFill.rectTransform.sizeDelta = new Vector2(Width, 0);

            // Created after the trail area, so it draws on top; the pale trail shows only where
            // trail is greater than the live fraction.
            fillArea = UI.Rect(well.transform, "FillArea");
            fillArea.anchorMin = Vector2.zero; fillArea.anchorMax = new Vector2(1, 1); fillArea.pivot = new Vector2(0, 0.5f);
            fillArea.offsetMax = fillArea.offsetMin = Vector2.zero;
            fillArea.gameObject.AddComponent<RectMask2D>();
            var fillImage = UI.Image(fillArea, Molten(), Color.white, "Molten");
            fillImage.rectTransform.anchorMin = Vector2.zero; fillImage.rectTransform.anchorMax = new Vector2(0, 1);
            fillImage.rectTransform.pivot = new Vector2(0, 0.5f);
            fillImage.rectTransform.sizeDelta = new Vector2(Width, 0);

            // Placed under fillArea so its mask limits the moving highlight to the filled part.
            sheen = UI.Image(fillArea, Sheen(), new Color(1f, 0.85f, 0.6f, 0.35f), "Sheen").rectTransform;
            sheen.anchorMin = new Vector2(0, 0);
            sheen.anchorMax = new Vector2(0, 1);
            sheen.sizeDelta = new Vector2(120, 0);

            fillGlow = UI.Image(fillArea, Art.Glow, new Color(1f, 0.6f, 0.2f, 0.8f), "EdgeGlow");
            fillGlow.rectTransform.anchorMin = fillGlow.rectTransform.anchorMax = new Vector2(0, 0.5f);
            fillGlow.rectTransform.sizeDelta = new Vector2(26, 34);

            // a tick in the well at every potion threshold, with a diamond badge carrying the potion icon above the bar
            foreach (float mark in PotionMarks)
            {
                var tick = UI.Image(well.transform, Art.Square, new Color(1f, 0.82f, 0.5f, 0.9f), "Tick");
                // Anchoring at the mark fraction keeps each tick at its threshold as the well
                // changes width.
                tick.rectTransform.anchorMin = tick.rectTransform.anchorMax = new Vector2(mark, 0.5f);
                tick.rectTransform.sizeDelta = new Vector2(2, 30);

                var plaque = UI.Image(root, Diamond(), new Color(0.12f, 0.1f, 0.09f, 0.95f), "MarkerBack");
                // Example: mark 0.75 gives x = 0.25 × 640 = 160; Refresh recomputes this from the
                // current width.
                UI.Place(plaque.rectTransform, new Vector2(0.5f, 1), new Vector2((mark - 0.5f) * Width, -126), new Vector2(28, 28));
                UI.Outlined(plaque, V.A(orange, 0.8f), 1.5f);
                var icon = UI.Image(plaque.transform, Art.Item("potion"), Color.white, "Potion");
                icon.preserveAspect = true;
                UI.Fill(icon.rectTransform, 5);
                markers.Add((icon, tick, plaque));
            }

            // the two caps at the ends of the bar
            foreach (float side in new[] { -1f, 1f })
            {
                var cap = UI.Image(root, Diamond(), new Color(0.62f, 0.6f, 0.58f, 1f), "Cap");
                // Refresh keeps the sign of this x to tell the left cap from the right, so the
                // starting position must not be zero.
                UI.Place(cap.rectTransform, new Vector2(0.5f, 1), new Vector2(side * 328, -103), new Vector2(40, 40));
                UI.Outlined(cap, V.A(orange, 0.9f), 2);
                var core = UI.Image(cap.transform, Diamond(), new Color(0.25f, 0.85f, 1f, 1f), "Core");
                UI.Fill(core.rectTransform, 12);
                var coreGlow = UI.Image(cap.transform, Art.Glow, new Color(0.3f, 0.85f, 1f, 0.7f), "CoreGlow");
                UI.Fill(coreGlow.rectTransform, -6);
                capCores.Add(core);
            }

            subtitle = UI.Text(root, "", 15, V.Hex("e6c98f"), TextAnchor.MiddleCenter, false, "Affixes");
            UI.Place(subtitle.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -130), new Vector2(Width, 20));
            UI.Shadowed(subtitle, 1.5f, 0.9f);

            // sparks thrown off the leading edge of the fill
            for (int i = 0; i < 10; i++)
            {
                var bit = UI.Image(frame, Art.Square, new Color(1f, 0.5f, 0.15f, 0), "Shard");
                bit.rectTransform.anchorMin = bit.rectTransform.anchorMax = new Vector2(0, 0.5f);
                // Sparks start fully transparent and only become visible once Refresh gives them
                // alpha.
                shards.Add((bit.rectTransform, bit, i * 0.137f));
            }
        }

        /// <summary>Updates the bar for the given target; hides it when there is none.</summary>
        public void Refresh(Foe target, float dt, float time)
        {
            bool show = target != null;
            // Changing active state only when it differs avoids redundant SetActive calls each
            // frame.
            if (gameObject.activeSelf != show) gameObject.SetActive(show);
            // Clearing shown makes the next target count as new, so its trail resets.
            if (!show) { shown = null; return; }

            if (target != shown)
            {
                shown = target;
                // A new target starts with the trail equal to its current health, so no trail is
                // left over from the previous foe; Max(1, maxHp) keeps a zero maxHp from dividing
                // by zero.
                trail = shownFraction = Mathf.Clamp01(target.hp / Mathf.Max(1f, target.maxHp));
            }

            var boss = target.boss;
            float fraction = Mathf.Clamp01(target.hp / Mathf.Max(1f, target.maxHp));

            // the trail lingers and then catches up; the fill flashes whenever a hit lands
            if (fraction < shownFraction - 0.001f) flash = 0.18f;
            shownFraction = fraction;
            // Healing snaps the trail up at once. Otherwise it moves down at 0.5 per second while
            // the gap exceeds 0.1, then at 0.25: with trail 0.8, fraction 0.5 and dt 0.02, the
            // step is 0.01, giving 0.79.
            trail = fraction > trail ? fraction : Mathf.MoveTowards(trail, fraction, dt * (trail - fraction > 0.1f ? 0.5f : 0.25f));
            flash = Mathf.Max(0, flash - dt);

            // words
            title.text = target.displayName;
            title.color = boss ? V.Hex("f3d6a3") : target.rank != 0 ? target.RankColor : UI.Paper;
            title.fontSize = boss ? 26 : 22;
            phase.text = boss ? "PHASE " + target.phase : "";
            // Bosses show no subtitle; other foes show their affix line, or "Level n" when it is
            // empty.
            subtitle.text = boss ? "" : target.AffixLine().Length > 0 ? target.AffixLine() : "Level " + target.level;
            crest.gameObject.SetActive(boss);

            // Non-boss bars are 460.8 units wide (0.72 × 640).
            float width = boss ? Width : Width * 0.72f;
            // Adds 12 to the inner height, giving 34 for a boss and 26 otherwise.
            frame.sizeDelta = new Vector2(width + 12, (boss ? BarHeight : 14) + 12);

            // caps at the ends of the bar, and the connector lines beside them
            foreach (var core in capCores)
            {
                var cap = (RectTransform)core.transform.parent;
                // For a boss this gives x = ±328 and y = -86 - 17 = -103, which matches Build; a
                // non-boss gets ±238.4 and -99.
                cap.anchoredPosition = new Vector2(Mathf.Sign(cap.anchoredPosition.x) * (width * 0.5f + 8), -86 - ((boss ? BarHeight : 14) + 12) * 0.5f);
                cap.localScale = Vector3.one * (boss ? 1f : 0.75f);
                // Alpha pulses between 0.5 and 1 at 3 radians per second.
                core.color = new Color(0.25f, 0.85f, 1, 0.75f + 0.25f * Mathf.Sin(time * 3));
            }
            for (int i = 0; i < traces.Count; i++)
            {
                // Follows Build's order: indices 0 and 1 are on the left, and even indices are
                // lines while odd ones are nodes.
                float side = i < 2 ? -1f : 1f;
                // Lines sit at width/2 + 6 and nodes at width/2 + 52; for a boss that is 326 and
                // 372, as in Build. The y position is left unchanged.
                traces[i].anchoredPosition = new Vector2(side * (width * 0.5f + (i % 2 == 0 ? 6 : 52)), traces[i].anchoredPosition.y);
            }

            // fill, trail, the glow at the leading edge, and the potion badges
            fillArea.anchorMax = new Vector2(fraction, 1);
            trailArea.anchorMax = new Vector2(trail, 1);

            // The sheen sweeps from -120 to width + 120 at 160 units per second, so for a boss it
            // repeats every 880/160 = 5.5 s.
            sheen.anchoredPosition = new Vector2(Mathf.Repeat(time * 160, width + 240) - 120, 0);
            fillGlow.rectTransform.anchoredPosition = new Vector2(fraction * width, 0);
            // Alpha rises to 0.45 + 0.18 × 2.5 = 0.9 right after a hit and returns to 0.45 as the
            // flash ends.
            fillGlow.color = new Color(1f, 0.6f, 0.2f, 0.45f + flash * 2.5f);
            // fillArea has no Image of its own, so this finds the Molten image, its first child;
            // the tint weight peaks at 0.18 × 4 = 0.72.
            fillArea.GetComponentInChildren<Image>().color = Color.Lerp(Color.white, new Color(1.6f, 1.4f, 1.2f), flash * 4f);

            for (int i = 0; i < markers.Count; i++)
            {
                var (icon, tick, plaque) = markers[i];
                // Ticks and badges appear only for bosses; for other foes they stay hidden and are
                // not updated.
                tick.gameObject.SetActive(boss);
                plaque.gameObject.SetActive(boss);
                if (boss)
                {
                    // Repositioned from the current width so the badges stay over their ticks.
                    plaque.rectTransform.anchoredPosition = new Vector2((BossBar.PotionMarks[i] - 0.5f) * width, -126);
                    bool lost = target.potionMarks > i;          // this threshold has been passed: the badge is dimmed
                    icon.color = lost ? new Color(0.35f, 0.35f, 0.35f, 0.55f) : Color.white;
                    plaque.color = lost ? new Color(0.08f, 0.07f, 0.06f, 0.8f) : new Color(0.16f, 0.1f, 0.07f, 0.95f);
                }
            }

            // the shards
            subtitle.rectTransform.anchoredPosition = new Vector2(0, boss ? -152 : -122);
            for (int i = 0; i < shards.Count; i++)
            {
                var (rt, img, seed) = shards[i];
                // each spark rises and fades from just past the leading edge of the fill, only while the bar is partly full
                float life = Mathf.Repeat(time * 0.9f + seed * 7.3f, 1f);
                // Sparks are hidden when the bar is essentially full or empty, where there is no
                // leading edge to throw them from.
                bool lit = fraction < 0.999f && fraction > 0.001f;
                // i % 3 gives sizes of 3, 5 and 7 units.
                float size = 3 + i % 3 * 2;
                rt.sizeDelta = new Vector2(size, size);
                // Sparks start 6 units past the fill edge and drift outward by 14 to 32 units over
                // their life. The seed spreads their starting height from about -15.6 to 16.5, and
                // they rise 18 units as they go.
                rt.anchoredPosition = new Vector2(fraction * width + 6 + life * (14 + i % 4 * 6), (seed - 0.6f) * 26 + life * 18);
                // Alpha falls from 0.9 to 0 over each life cycle, so every spark fades as it
                // rises.
                img.color = new Color(1f, 0.45f + i % 3 * 0.12f, 0.12f, lit ? (1 - life) * 0.9f : 0);
            }
        }
    }
}
