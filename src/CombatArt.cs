/*
 * Paints two kinds of sprite pixel by pixel into Color arrays and uploads them as RGBA32 textures.
 * LightningStaff draws its sprite on first read and returns the cached one after that. BuildRobot
 * gives the sheet one row per name in Dirs.Names and one column per frame across RobotClips, and
 * fills each cell with DrawRobot followed by OutlinePass. It stores the cell sprites in the
 * SpriteSet's clips and writes the pixel array into the texture only after every cell is painted.
 */
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Combat art drawn in code: Lightstorm's lightning staff and the Codebreaker's patchwork
    /// fighter robot, whose eight-direction clips are painted into one sheet.
    /// </summary>
    public static class CombatArt
    {
        static Sprite staff;
        static readonly Color Outline = new Color(.06f, .07f, .086f);
        static readonly Color Steel = new Color(.44f, .49f, .53f);
        static readonly Color Joint = new Color(.21f, .235f, .27f);
        static readonly Color Rust = new Color(.59f, .38f, .24f);
        static readonly Color Teal = V.Hex("79f0d7");

        /// <summary>A long dark staff with a forked lightning head; the pivot is its middle.</summary>
        public static Sprite LightningStaff => staff != null ? staff : staff = DrawStaff();

        static Sprite DrawStaff()
        {
            // The staff is 28 by 176 pixels with y counting up from the bottom row, and its shaft
            // fills columns 11 to 16 over rows 6 to 131.
            const int w = 28, h = 176;
            var px = new Color[w * h];
            var grip = new Color(.36f, .27f, .2f);
            var bolt = new Color(.67f, .9f, 1f);
            for (int y = 6; y < 132; y++)
                for (int x = 11; x < 17; x++)
                {
                    // Leather wraps every 10 rows on the lower half, a lit left edge on the rest.
                    bool wrap = y < 60 && y % 10 < 3;
                    // Wrap bands fall on rows 10-12, 20-22 and so on up to 50-52, and column 11
                    // gets the lighter shade.
                    px[y * w + x] = wrap ? grip : x == 11 ? new Color(.41f, .44f, .49f) : new Color(.235f, .25f, .3f);
                }
            // The head: a zig-zag bolt from the shaft top, plus two side prongs.
            for (int y = 130; y < 172; y++)
            {
                // The bolt centre flips every 7 rows. Rows 130-132 give y/7 = 18, which is even,
                // so the centre sits at column 17, and rows 133-139 give 19, so it moves to column
                // 11.
                int zig = (y / 7) % 2 == 0 ? 3 : -3;
                for (int x = 0; x < w; x++)
                {
                    int d = Mathf.Abs(x - (14 + zig));
                    // Pixels within 2 of the centre make a 5-pixel stroke, and the centre column
                    // is near white.
                    if (d <= 2) px[y * w + x] = d == 0 ? new Color(.94f, .99f, 1f) : bolt;
                }
            }
            // The prongs run over rows 132-147, the left one moving from column 13 out to 6 and
            // the right one from 14 out to 21.
            for (int i = 0; i < 16; i++)
            {
                px[(132 + i) * w + 13 - i / 2] = bolt;
                px[(132 + i) * w + 14 + i / 2] = bolt;
            }
            OutlinePass(px, w, 0, 0, w, h);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "lightning_staff", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            tex.SetPixels(px); tex.Apply();
            // The pivot is the centre and there is one pixel per unit, so the sprite spans 28 by
            // 176 world units.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 1f);
        }

        // ---- Patchwork fighter
        const int CellW = 96, CellH = 128, Foot = 8;
        /// <summary>
        /// contact is the frame index that lands the hit, or -1 for none. Attack's frame 2 is also
        /// the one with reach 1, where DrawRobot adds the spark.
        /// </summary>
        static readonly (string state, int frames, float fps, bool loop, int contact)[] RobotClips =
        {
            ("idle", 2, 3f, true, -1), ("walk", 4, 8f, true, -1), ("attack", 4, 8f, false, 2),
            ("hurt", 2, 6f, false, -1), ("death", 4, 6f, false, -1)
        };

        /// <summary>Paints every state in every direction into one sheet, feet at the pivot.</summary>
        public static void BuildRobot(SpriteSet set)
        {
            int columns = 0;
            foreach (var c in RobotClips) columns += c.frames;
            // The frames sum to 16 columns, so the sheet is 1536 by 1024 pixels for the 8
            // direction rows.
            int width = columns * CellW, height = Dirs.Names.Length * CellH;
            var px = new Color[width * height];
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "patchwork_fighter", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            for (int d = 0; d < Dirs.Names.Length; d++)
            {
                // Direction d faces -d*45 degrees, so E is (1,0), S is (0,-1) and N is (0,1),
                // which follows the clockwise order of Dirs.Names.
                Vector2 facing = V.FromAngle(-d * Mathf.PI / 4f);
                // The column count restarts on each row, so a given clip sits in the same columns
                // for every direction.
                int column = 0;
                foreach (var c in RobotClips)
                {
                    var frames = new Sprite[c.frames];
                    for (int f = 0; f < c.frames; f++, column++)
                    {
                        int ox = column * CellW, oy = d * CellH;
                        DrawRobot(px, width, ox, oy, facing, c.state, f);
                        OutlinePass(px, width, ox, oy, CellW, CellH);
                        // The pivot y of 8/128 = 0.0625 puts the feet line at the sprite origin.
                        frames[f] = Sprite.Create(tex, new Rect(ox, oy, CellW, CellH), new Vector2(0.5f, Foot / (float)CellH), 1f);
                    }
                    // Keys look like "attack_SE".
                    set.clips[c.state + "_" + Dirs.Names[d]] = new Clip { frames = frames, fps = c.fps, loop = c.loop, contact = c.contact };
                }
            }
            tex.SetPixels(px); tex.Apply();
            set.scale = 1f;
        }

        /// <summary>
        /// Shapes are painted back to front: each Box or Disc overwrites what is already in its
        /// pixels.
        /// </summary>
        static void DrawRobot(Color[] px, int stride, int ox, int oy, Vector2 facing, string state, int f)
        {
            float fx = facing.x, fy = facing.y;
            // Only facings with y above 0.3 show the back, which are NW, N and NE at about 0.707,
            // 1 and 0.707.
            bool back = fy > 0.3f;
            int side = fx >= 0 ? 1 : -1;
            // Pose: body bob, stride per leg, punch reach, lean and the collapse of a death.
            float bob = 0, strideA = 0, liftA = 0, strideB = 0, liftB = 0, reach = -1, lean = 0, squash = 1;
            bool flash = false, dim = false;
            switch (state)
            {
                case "idle": bob = f == 1 ? -1 : 0; break;
                case "walk":
                    float phase = f * Mathf.PI / 2f;
                    strideA = Mathf.Sin(phase) * 7f; strideB = -strideA;
                    // The walk cycle runs as follows. Frame 0 lifts leg A by 4. Frame 1 strides it
                    // by +7 with bob 2. Frame 2 lifts leg B by 4. Frame 3 strides A by -7.
                    liftA = Mathf.Max(0, Mathf.Cos(phase)) * 4f; liftB = Mathf.Max(0, -Mathf.Cos(phase)) * 4f;
                    bob = Mathf.Abs(Mathf.Sin(phase)) * 2f;
                    break;
                // Frame 0's reach of -0.3 is above the -0.5 threshold, so the arm is already drawn
                // out at length 7.4 rather than hanging.
                case "attack": reach = new[] { -0.3f, 0.4f, 1f, 0.5f }[f]; lean = reach * 3f; break;
                case "hurt": lean = -(3 + f * 2); flash = f == 0; break;
                // Squash runs 1, 0.8, 0.6, 0.4 and lean runs 0 to -12. Frames 2 and 3 dim the teal
                // lights to Joint.
                case "death": squash = 1f - f * 0.2f; lean = -f * 4f; dim = f >= 2; break;
            }
            // Flash ignores k and lightens every colour by 45 percent. Otherwise each channel is
            // scaled by k and capped at 1, and alpha comes out as 1.
            Color Tone(Color c, float k) => flash ? c.Lighten(0.45f)
                : new Color(Mathf.Min(1, c.r * k), Mathf.Min(1, c.g * k), Mathf.Min(1, c.b * k));
            // Pose space (feet at y = Foot, centre x = 48) to the cell, with squash and lean.
            float cx = 48 + lean * fx;
            // Heights above Foot are scaled by squash, then bob is added. For example, the head
            // base at 88 lands at 8 + 80*0.6 = 56 on death frame 2.
            int Y(float y) => oy + Mathf.RoundToInt(Foot + (y - Foot) * squash + bob);
            void Box(float x, float y, float w, float h, Color c)
            {
                int x0 = ox + Mathf.RoundToInt(x - w / 2), x1 = ox + Mathf.RoundToInt(x + w / 2);
                // The y value is a box's bottom edge, and every box gets at least one row.
                int y0 = Y(y), y1 = Mathf.Max(y0 + 1, Y(y + h));
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++)
                    {
                        // A one-pixel margin stays empty so that OutlinePass, which only looks
                        // inside the cell, has room for the rim.
                        if (xx < ox + 1 || xx >= ox + CellW - 1 || yy < oy + 1 || yy >= oy + CellH - 1) continue;
                        // A lit top edge and a shaded bottom edge give each plate some volume.
                        float k = yy >= y1 - 2 ? 1.2f : yy < y0 + 2 ? 0.75f : 1f;
                        px[yy * stride + xx] = Tone(c, k);
                    }
            }
            void Disc(float x, float y, float r, Color c)
            {
                int yc = Y(y);
                for (int yy = Mathf.FloorToInt(yc - r); yy <= yc + r; yy++)
                    for (int xx = Mathf.FloorToInt(ox + x - r); xx <= ox + x + r; xx++)
                    {
                        if (xx < ox + 1 || xx >= ox + CellW - 1 || yy < oy + 1 || yy >= oy + CellH - 1) continue;
                        float dx = xx - (ox + x), dy = yy - yc;
                        if (dx * dx + dy * dy <= r * r) px[yy * stride + xx] = Tone(c, 1f);
                    }
            }
            // The torso is 40 wide seen from the front or back and 30 in a pure side view.
            float torsoW = 40 - 10 * Mathf.Abs(fx);
            float armX = torsoW / 2 + 4;
            // The far arm first, darker; in a side view it hides behind the torso.
            Box(cx - side * armX * (1 - 0.6f * Mathf.Abs(fx)), 56, 8, 28, Tone(Steel, 0.7f));
            // Legs, pelvis, torso with its rust patch or back vents, head and visor.
            Box(cx - 10 + strideA * fx, Foot + liftA, 10, 36, Joint);
            Box(cx + 10 + strideB * fx, Foot + liftB, 10, 36, Joint);
            Box(cx - 10 + strideA * fx, Foot + liftA, 13, 5, Steel);
            Box(cx + 10 + strideB * fx, Foot + liftB, 13, 5, Steel);
            Box(cx, 44, 30, 8, Joint);
            Box(cx, 52, torsoW, 34, Steel);
            // The three vents sit at heights 60, 67 and 74.
            if (back) { for (int i = 0; i < 3; i++) Box(cx, 60 + i * 7, torsoW - 14, 3, Joint); }
            else
            {
                Box(cx - 8 * side + fx * 4, 56, 12, 12, Rust);
                Disc(cx + 6 * side * (1 - Mathf.Abs(fx)) + fx * 8, 74, 5, dim ? Joint : Teal);
            }
            Box(cx + fx * 4, 88, 24, 18, Steel);
            if (!back) Box(cx + fx * 6, 97, 16 - 4 * Mathf.Abs(fx), 4, dim ? Joint : Teal);
            Box(cx + fx * 2 - 6 * side, 106, 2, 9, Joint);
            Disc(cx + fx * 2 - 6 * side, 116, 2, dim ? Joint : Teal);
            // The near arm: hanging, or punching along the facing with a spark on contact.
            float sx = cx + side * armX * (1 - 0.6f * Mathf.Abs(fx)) + fx * 4, sy = 82;
            if (reach < -0.5f) Box(sx, 56, 8, 28, Steel);
            else
            {
                // The punch follows the facing but is tilted downward. For E this gives (1, -0.35)
                // normalised, and for N (0, 0.15).
                Vector2 dir = new Vector2(fx, fy * 0.5f - 0.35f).normalized;
                // Length runs from 7.4 at reach -0.3 to 36 at reach 1.
                float length = 14 + 22 * reach;
                // Discs of radius 4 placed every 2 units overlap into a solid arm.
                for (float t = 0; t <= length; t += 2) Disc(sx + dir.x * t, sy + dir.y * t, 4, Steel);
                Disc(sx + dir.x * length, sy + dir.y * length, 6, Joint);
                if (reach >= 1f) Disc(sx + dir.x * (length + 6), sy + dir.y * (length + 6), 5, Teal);
            }
        }

        // Dark rim around every painted pixel of one cell, so the figure reads on any floor.
        static void OutlinePass(Color[] px, int stride, int ox, int oy, int w, int h)
        {
            // Rim flags are gathered before any pixel is written, so new outline pixels do not
            // count as painted neighbours and the rim stays one pixel thick.
            var rim = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Only transparent pixels can become rim. A fresh Color array starts at alpha
                    // 0, so unpainted cells qualify.
                    if (px[(oy + y) * stride + ox + x].a != 0) continue;
                    for (int n = 0; n < 4 && !rim[y * w + x]; n++)
                    {
                        // Values 0 to 3 of n check the right, left, upper and lower neighbours.
                        int nx = x + (n == 0 ? 1 : n == 1 ? -1 : 0), ny = y + (n == 2 ? 1 : n == 3 ? -1 : 0);
                        if (nx >= 0 && nx < w && ny >= 0 && ny < h && px[(oy + ny) * stride + ox + nx].a != 0)
                            rim[y * w + x] = true;
                    }
                }
            for (int i = 0; i < rim.Length; i++) if (rim[i]) px[(oy + i / w) * stride + ox + i % w] = Outline;
        }
    }
}
