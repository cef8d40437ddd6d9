/*
 * Builds and caches per-kind sets of directional animation clips from Unity Resources textures and
 * JSON frame tables. Get is the entry point: it returns a cached set, or else prefers a
 * runtime-rendered sheet, or else runs a kind-specific builder or the generic enemy atlas path,
 * then applies the corrections table and attaches glow companions before caching. Every builder
 * turns atlas cells into sprites through Frame, which converts a top-down atlas rectangle plus a
 * foot point on the uncropped canvas into a Unity sprite rect and normalized pivot. Parsed JSON,
 * texture paths and the correction counters are static state shared by all kinds for the life of
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    // Maps character art onto the abstract direction slots.
    //
    // characters/anim_fixes.json corrects shipped slots; each fix verifies
    // the atlas rects before trading frames and refuses to guess, so a
    // changed atlas fails safe to the shipped art.
    public static class SpriteLibrary
    {
        /// <summary>
        /// One finished set per sprite kind; Get fills it and returns the same instance on later
        /// calls, so the set a caller holds is the one everyone shares.
        /// </summary>
        private static readonly Dictionary<string, SpriteSet> cache = new Dictionary<string, SpriteSet>();
        /// <summary>
        /// Keyed by resource path; a path is parsed once even when several kinds or builders read
        /// the same table.
        /// </summary>
        private static readonly Dictionary<string, object> json = new Dictionary<string, object>();
        /// <summary>
        /// Reverse lookup from a loaded texture to the resource path it came from, filled only by
        /// Load; AttachEmissive needs it to build the companion path.
        /// </summary>
        private static readonly Dictionary<Texture2D, string> texturePaths = new Dictionary<Texture2D, string>();
        /// <summary>
        /// Running totals across every kind built so far, never reset here; each counts individual
        /// corrections, and per-frame offset checks add one each.
        /// </summary>
        public static int FixesApplied, FixesSkipped;
        /// <summary>
        /// Read once when the class is initialised, so corrections can only be switched off from
        /// the process command line, not at runtime.
        /// </summary>
        public static readonly bool DisableFixes =
            Array.Exists(Environment.GetCommandLineArgs(), a => a == "--no-fixes");

        // Remembers each loaded texture's resource path so its companions
        // can be found by convention.
        private static Texture2D Load(string path)
        {
            // Resources paths carry no file extension; a missing asset yields null and is not
            // recorded.
            Texture2D tex = Resources.Load<Texture2D>(path);
            if (tex != null) texturePaths[tex] = path;
            return tex;
        }

        // Glow companions (_emissive sheets). Loaded by convention
        // <texture>_emissive rather than by tables - a companion is only used
        // when it matches its texture's size, so a kind that ships no sheets
        // gets no glow frames.
        private static void AttachEmissive(SpriteSet set)
        {
            var companions = new Dictionary<Texture2D, Texture2D>();
            foreach (Clip clip in set.clips.Values)
                foreach (Sprite f in clip.frames)
                {
                    // The same Sprite can appear in several clips (held frames are reused), so a
                    // frame that already has a glow sprite is not rebuilt.
                    if (f == null || set.emissive.ContainsKey(f)) continue;
                    // Frames cut from the same sheet share one texture, so the companion lookup
                    // below runs once per texture, not once per frame.
                    Texture2D tex = f.texture;
                    if (!companions.TryGetValue(tex, out Texture2D glow))
                    {
                        // A null is stored too, so a texture without a companion is probed only
                        // once per call.
                        glow = texturePaths.TryGetValue(tex, out string path)
                            ? Resources.Load<Texture2D>(path + "_emissive")
                            : null;
                        companions[tex] = glow;
                    }
                    // The glow sprite reuses the frame's rect unchanged, which only lines up if
                    // both sheets have identical pixel dimensions.
                    if (glow == null ||
                        glow.width != tex.width || glow.height != tex.height) continue;
                    // Sprite.pivot is in pixels; dividing by the rect size gives the normalized
                    // pivot Sprite.Create expects, so the glow sits exactly on the frame.
                    set.emissive[f] = Sprite.Create(glow, f.rect,
                        f.pivot / f.rect.size, f.pixelsPerUnit);
                }
        }

        // Parsed JSON resources, cached by path.
        private static object Data(string path)
        {
            // Whatever the loader returns, a null included, is stored, so a missing file is not
            // retried.
            if (!json.TryGetValue(path, out object value))
                json[path] = value = Json.LoadAny(path);
            return value;
        }

        // atlas rect -> sprite rect: the atlas is stored top-down while Unity
        // textures are bottom-up, so flip Y. Frames are cropped to opaque
        // pixels plus a margin; placing that window back against the full
        // canvas keeps footwork in its original position across frames.
        public static Sprite Frame(Texture2D tex, Rect region, Rect margin, Vector2 foot)
        {
            // Example: on a 512-high texture, region (10, 20, 64, 96) measured from the top
            // becomes sprite rect (10, 396, 64, 96), since 512 - 20 - 96 = 396.
            var r = new Rect(region.x, tex.height - region.y - region.height,
                             region.width, region.height);
            // foot and margin are measured on the uncropped canvas with y pointing down; margin.x
            // and margin.y are where the cropped region's top-left sat on that canvas.
            float footFromLeft = foot.x - margin.x;
            // margin.y + region.height is the canvas y of the crop's bottom edge, so this is how
            // far the foot sits above that edge (negative when it lies below).
            float footFromBottom = margin.y + region.height - foot.y;
            // Example: margin (8, 4), region 64 x 96, foot (40, 100): (40 - 8) / 64 = 0.5 and (4 +
            // 96 - 100) / 96 = 0, a bottom-centre pivot. Values outside 0..1 are allowed and place
            // the pivot off the sprite.
            var pivot = new Vector2(footFromLeft / region.width, footFromBottom / region.height);
            // One pixel per unit; on-screen size is left to the set's scale.
            return Sprite.Create(tex, r, pivot, 1f);
        }

        // A folder holding atlas + frames: per-state lists of atlas cells.
        private static void AddBaseAtlas(SpriteSet set, string folder, float footOffset)
        {
            // Expects an atlas texture and a frames table side by side in the folder.
            var tex = Load(folder + "/atlas");
            var frames = J.Obj(Data(folder + "/frames"));
            if (tex == null) { Debug.LogError("Missing atlas " + folder); return; }
            // Each key is used as the clip name unchanged, so any direction suffix must already be
            // part of the key.
            foreach (var kv in frames)                 // state -> [direction] or [frame]
            {
                // Frame order in the clip follows the array order in the table.
                List<object> dirs = J.Arr(kv.Value);
                // Only the first entry's contact value is read; it marks the strike frame, with -1
                // meaning none.
                var clip = new Clip
                {
                    fps = kv.Key.StartsWith("walk") ? 7 : 6,
                    loop = kv.Key.StartsWith("idle") || kv.Key.StartsWith("walk"),
                    contact = dirs.Count > 0 ? J.I(J.Obj(dirs[0]), "contact", -1) : -1,
                    frames = new Sprite[dirs.Count],
                };
                // The canvas is the crop plus its margin, and the foot is placed at its horizontal
                // centre and footOffset pixels below its vertical centre (y grows downward on the
                // canvas).
                for (int d = 0; d < dirs.Count; d++)
                {
                    // Example: region 64 x 96 with margin size (16, 8) gives canvas 80 x 104 and,
                    // with footOffset 76, foot (40, 128).
                    var spec = J.Obj(dirs[d]);
                    Rect region = J.R(J.Get(spec, "atlas"));
                    // Without a margin entry the cell is treated as the whole canvas and Frame
                    // gets a zero offset.
                    Rect cropMargin = J.Has(spec, "margin") ? J.R(J.Get(spec, "margin")) : new Rect();
                    Vector2 canvas = new Vector2(region.width + cropMargin.width, region.height + cropMargin.height);
                    clip.frames[d] = Frame(tex, region, cropMargin,
                        new Vector2(canvas.x * 0.5f, canvas.y * 0.5f + footOffset));
                }
                // A later table entry with the same key replaces an earlier clip of that name.
                set.clips[kv.Key] = clip;
            }
        }

        // Expanded blocks: a fixed canvas with the feet nailed to one point
        // and a margin per cell saying where the cropped pose sat.
        private static void AddExpanded(SpriteSet set, Dictionary<string, object> spec,
                                        Texture2D tex, string state)
        {
            // One foot point for every direction and frame in the block, which keeps the figure
            // fixed in place across directions.
            Vector2 foot = J.V2(J.Get(spec, "root"));
            // Each direction becomes its own clip named state_direction, for example walk_SW.
            foreach (KeyValuePair<string, object> e in J.Obj(spec, "frames"))  // direction -> frames
            {
                // fps and contact are read once from the block and shared by every direction.
                List<object> fs = J.Arr(e.Value);
                // Loop is set only for the exact state names walk and idle; callers that need
                // another rule overwrite it afterwards, as BuildLyra does.
                var clip = new Clip
                {
                    fps = J.F(spec, "fps", 8f),
                    contact = J.I(spec, "contact", -1),
                    loop = state == "walk" || state == "idle",
                    frames = new Sprite[fs.Count],
                };
                for (int i = 0; i < fs.Count; i++)
                {
                    // Each cell must carry both a region and a margin; unlike AddBaseAtlas there
                    // is no default margin here.
                    var cell = J.Obj(fs[i]);
                    clip.frames[i] = Frame(tex, J.R(J.Get(cell, "region")),
                                           J.R(J.Get(cell, "margin")), foot);
                }
                // Overwrites any clip of the same name already in the set, which is how expanded
                // blocks replace shipped groups.
                set.clips[state + "_" + e.Key] = clip;
            }
        }

        /// <summary>
        /// The kind string selects both the cache slot and the builder, and names the resource
        /// folders used by the rendered and default paths.
        /// </summary>
        public static SpriteSet Get(string spriteKind)
        {
            // Cached sets are returned as built; their state is not re-checked.
            if (cache.TryGetValue(spriteKind, out SpriteSet done)) return done;
            var set = new SpriteSet();
            // Runtime-rendered sprites take precedence over the built-in art.
            if (ApplyRendered(set, spriteKind))
            {
                // The rendered path skips the corrections table, since its rectangles describe
                // shipped art, not rendered sheets.
                AttachEmissive(set);
                cache[spriteKind] = set;
                return set;
            }
            // Each named kind has its own layout; any other kind falls to the default branch and
            // reads enemies/<kind>.
            switch (spriteKind)
            {
                case "seltavik": BuildNightfire(set); break;
                case "angela": BuildLightstorm(set); break;
                case "codebreaker": BuildCodebreaker(set); break;
                case "patchwork_titan": BuildTitan(set); break;
                case "patchwork_fighter": CombatArt.BuildRobot(set); break;
                case "sam_warden69": BuildSam(set); break;
                case "lyra": BuildLyra(set); break;
                case "lyra_mech": BuildLyraMech(set); break;
                case "paladin": BuildPaladin(set); break;
                case "carnage_dragon": BuildFinale(set, false); break;
                case "bleed_gamer":
                    BuildBleed(set, "bleed_gamer", 1.08f); break;
                case "bleed_enforcer":
                    BuildBleed(set, "bleed_enforcer", 1.15f); break;
                case "bleed_trooper":
                    BuildBleed(set, "bleed_trooper", 1.15f); break;
                case "carnage_fusion": BuildFinale(set, true); break;
                default:
                    // Feet sit 76 canvas pixels below the centre for these generic enemies, the
                    // same offset BuildCodebreaker uses.
                    AddBaseAtlas(set, "enemies/" + spriteKind, 76f);
                    set.scale = 0.85f;
                    break;
            }
            // Corrections run after every builder has finished so they see the final clips,
            // including expanded overrides and held frames.
            ApplyFixes(set, spriteKind);
            // Glow attaches after corrections because offset corrections replace frames with new
            // Sprite objects, and the glow dictionary is keyed by the final ones.
            AttachEmissive(set);
            cache[spriteKind] = set;
            return set;
        }

        private static bool ApplyRendered(SpriteSet set, string kind)
        {
            // Per-kind folder holding an atlas texture and a frames table; without the atlas the
            // built-in art is used.
            var path = "characters/rendered/" + kind + "/";
            var tex = Load(path + "atlas");
            if (tex == null) return false;
            var meta = Json.Load(path + "frames");
            var built = new Dictionary<string, Clip>();
            // Clips are collected first and merged into the set only after every entry parsed.
            foreach (KeyValuePair<string, object> kv in J.Obj(meta, "clips"))
            {
                var c = J.Obj(kv.Value);
                var data = J.Arr(c, "frames");
                var clip = new Clip
                {
                    fps = J.F(c, "fps", 8f), loop = J.B(c, "loop", false),
                    contact = J.I(c, "contact", -1), frames = new Sprite[data.Count],
                };
                for (int i = 0; i < data.Count; i++)
                {
                    // Six numbers per frame: region x, y, width, height in top-down atlas pixels,
                    // then the foot point relative to the region's top-left corner (margin is
                    // zero).
                    var px = J.Arr(data[i]);
                    Rect region = new Rect(J.F(px[0]), J.F(px[1]), J.F(px[2]), J.F(px[3]));
                    Sprite sprite = Frame(tex, region, Rect.zero,
                        new Vector2(J.F(px[4]), J.F(px[5])));
                    clip.frames[i] = sprite;
                    // Rendered frames already stand on the ground line, so each gets a zero ground
                    // offset.
                    set.groundOffsets[sprite] = 0f;
                }
                built[kv.Key] = clip;
            }
            // Rendered clips replace same-named entries and leave others in the set untouched.
            foreach (KeyValuePair<string, Clip> kv in built) set.clips[kv.Key] = kv.Value;
            // The table's scale is optional; without it the set keeps its existing scale.
            set.scale = J.F(meta, "scale", set.scale);
            // Rendered sheets need no luma key.
            set.lumaKey = false;
            // Marks the set so callers can tell rendered art from built-in art.
            set.rendered = true;
            return true;
        }

        // Corrections override a shipped frame only when the expected
        // rectangles still match. A changed atlas skips the fix rather than
        // applying a stale rectangle.
        private static void ApplyFixes(SpriteSet set, string kind)
        {
            // The table maps each kind to per-clip entries that may hold swap, copy, drop,
            // drop_rects and offset lists.
            Dictionary<string, object> kinds = J.Obj(J.Get(J.Obj(Data("characters/anim_fixes")), "kinds"));
            var entry = J.Obj(kinds, kind);
            // A kind with no entry, or the command-line switch, leaves the built clips untouched
            // and counts nothing.
            if (entry.Count == 0 || DisableFixes) return;

            // Checks a frame's sprite rect (bottom-up Unity coordinates, after Frame's flip)
            // against an expected [x, y, width, height] to within 0.6 pixels on each value; a null
            // frame or a list of any other length never matches.
            bool Same(Sprite s, object px)
            {
                var r = J.Arr(px);
                return s != null && r.Count == 4
                    && Mathf.Abs(s.rect.x - J.F(r[0])) < 0.6f
                    && Mathf.Abs(s.rect.y - J.F(r[1])) < 0.6f
                    && Mathf.Abs(s.rect.width - J.F(r[2])) < 0.6f
                    && Mathf.Abs(s.rect.height - J.F(r[3])) < 0.6f;
            }
            // Swaps run for every clip first, then copies, then drops and offsets, so later
            // expected rects must describe frames as they stand after the earlier steps.
            foreach (KeyValuePair<string, object> spec in entry)
                foreach (object o in J.Arr(J.Obj(spec.Value), "swap"))
                {
                    // Form [index, other clip, expected target rect, expected source rect]; the
                    // rect check applies only when both rects are given.
                    var sw = J.Arr(o);
                    int idx = J.I(sw[0]);
                    // A swap naming a clip the set lacks is passed over without counting as
                    // skipped.
                    if (!set.clips.TryGetValue(spec.Key, out Clip target) ||
                        !set.clips.TryGetValue(J.S(sw[1]), out Clip source)) continue;
                    // Both clips must hold the index and both frames must still match; one stale
                    // rect skips the whole swap.
                    if (idx >= target.frames.Length || idx >= source.frames.Length
                        || (sw.Count >= 4 && !(Same(target.frames[idx], sw[2])
                                               && Same(source.frames[idx], sw[3]))))
                    { FixesSkipped++; continue; }
                    (target.frames[idx], source.frames[idx]) =
                        (source.frames[idx], target.frames[idx]);
                    FixesApplied++;
                }
            foreach (KeyValuePair<string, object> spec in entry)
                foreach (object o in J.Arr(J.Obj(spec.Value), "copy"))
                {
                    // Form [destination index, source clip, source index, expected destination
                    // rect]; only the frame being replaced is verified, not the one copied in.
                    var cp = J.Arr(o);
                    int dst = J.I(cp[0]);
                    int src = J.I(cp[2]);
                    // Unlike swaps, a missing clip here counts as skipped.
                    if (!set.clips.TryGetValue(spec.Key, out Clip target)
                        || !set.clips.TryGetValue(J.S(cp[1]), out Clip source)
                        || dst >= target.frames.Length
                        || src >= source.frames.Length
                        || !Same(target.frames[dst], cp[3])) { FixesSkipped++; continue; }
                    // The same Sprite object then appears at both places, so the source clip keeps
                    // its frame.
                    target.frames[dst] = source.frames[src];
                    FixesApplied++;
                }
            foreach (KeyValuePair<string, object> spec in entry)
            {
                if (!set.clips.TryGetValue(spec.Key, out Clip clip)) continue;
                var s = J.Obj(spec.Value);
                // drop lists indices into the current frames and drop_rects lists the expected
                // rect of each, pairwise.
                var drop = J.Arr(s, "drop");
                var rects = J.Arr(s, "drop_rects");
                // Mismatched list lengths or an empty drop list do nothing and count nothing.
                if (drop.Count > 0 && drop.Count == rects.Count)
                {
                    bool ok = true;
                    // Every index is verified before any frame is removed, so a drop applies fully
                    // or not at all.
                    for (int i = 0; i < drop.Count; i++)
                    {
                        int d = J.I(drop[i]);
                        if (d >= clip.frames.Length || !Same(clip.frames[d], rects[i]))
                        { ok = false; break; }
                    }
                    if (ok)
                    {
                        var doomed = new HashSet<int>();
                        foreach (object o in drop) doomed.Add(J.I(o));
                        var keep = new List<Sprite>();
                        // Counts how many dropped frames came before the strike frame. Example:
                        // six frames, contact 3, drop {1, 3}: only index 1 lies before it, so
                        // contact becomes 2, which in the four kept frames is old frame 4.
                        int contact = clip.contact;
                        for (int i = 0; i < clip.frames.Length; i++)
                        {
                            if (!doomed.Contains(i)) keep.Add(clip.frames[i]);
                            else if (clip.contact >= 0 && i < clip.contact) contact--;
                        }
                        // A strike point dropped with the frames it belongs to
                        // lands on the follow-through - a cue must follow motion.
                        if (clip.contact >= 0)
                            clip.contact = Mathf.Clamp(contact, 0, keep.Count - 1);
                        // Keeps the surviving frames in their original order.
                        clip.frames = keep.ToArray();
                        FixesApplied++;
                    }
                    else FixesSkipped++;
                }
                // The offset list is checked against the clip after any drop, so it needs one
                // entry per remaining frame.
                var off = J.Arr(s, "offset");
                if (off.Count == 0) continue;
                if (off.Count != clip.frames.Length) { FixesSkipped++; continue; }
                var moved = new Sprite[clip.frames.Length];
                for (int i = 0; i < clip.frames.Length; i++)
                {
                    Sprite frame = clip.frames[i];
                    // Per-frame form [dx, dy, expected rect, optional ground]; dx and dy shift the
                    // pivot in pixels.
                    var o = J.Arr(off[i]);
                    float dx = J.F(o[0]), dy = J.F(o[1]);
                    // Null frames pass through unchecked and uncounted.
                    if (frame == null) { moved[i] = frame; continue; }
                    // A stale rect leaves only that frame as it was; the others in the clip are
                    // still moved.
                    if (!Same(frame, o[2])) { moved[i] = frame; FixesSkipped++; continue; }
                    if (dx != 0f || dy != 0f)
                    {
                        // Pixel pivot plus the shift, renormalized by the frame size. Example:
                        // pivot (32, 0) on a 64 x 96 frame with dx 0, dy 4 gives (0.5, 4/96).
                        // Moving the pivot up makes the drawn art sit lower.
                        Vector2 pivot = (frame.pivot + new Vector2(dx, dy)) / frame.rect.size;
                        // A new Sprite is made instead of changing the old one, since that Sprite
                        // may be shared with other clips.
                        moved[i] = Sprite.Create(frame.texture, frame.rect,
                                                 pivot, frame.pixelsPerUnit);
                        FixesApplied++;
                    }
                    else moved[i] = frame;
                    // The ground offset is stored in world units and is reduced by the pivot
                    // shift. Example: ground 6, dy 2, one pixel per unit gives 4.
                    if (o.Count > 3)
                        set.groundOffsets[moved[i]] = (J.F(o[3]) - dy) / frame.pixelsPerUnit;
                }
                clip.frames = moved;
            }
        }

        // ---- SeltaVik: expanded locomotion blocks plus per-state sheets
        private static void BuildNightfire(SpriteSet set)
        {
            // Each locomotion state has its own texture named after the state, and AddExpanded
            // splits it into one clip per direction.
            foreach (KeyValuePair<string, object> kv in
                     J.Obj(J.Obj(Data("characters/locomotion52/frames")), "seltavik"))
                AddExpanded(set, J.Obj(kv.Value), Load("characters/locomotion52/seltavik_" + kv.Key), kv.Key);
            // This second table runs last, so any state it also defines replaces the locomotion
            // clips of that name.
            foreach (KeyValuePair<string, object> kv in J.Obj(Data("characters/nightfire68/frames")))
                AddExpanded(set, J.Obj(kv.Value), Load("characters/nightfire68/" + kv.Key), kv.Key);
            set.scale = 0.84183675f;
        }

        // ---- Angela: base atlas, expanded attack and walk blocks
        private static void BuildLightstorm(SpriteSet set)
        {
            // The base atlas supplies every state first; the expanded blocks below overwrite
            // attack and walk per direction.
            AddBaseAtlas(set, "characters/angela", 76f);
            var locomotion = J.Obj(J.Obj(Data("characters/expanded26/frames")), "angela");
            AddExpanded(set, J.Obj(locomotion, "attack"), Load("characters/expanded26/angela_attack"), "attack");
            // Long swings collapse to a wind-up and a held strike.
            foreach (string d in Dirs.Names)
            {
                // Only directions with an expanded attack are collapsed; shorter swings (under
                // eight frames) keep their frames as they are.
                if (!set.clips.TryGetValue("attack_" + d, out Clip swing)) continue;
                if (swing.frames.Length < 8) continue;
                Sprite wind = swing.frames[0];
                Sprite hold = swing.frames[swing.frames.Length - 1];
                // Five frames: two of the first pose, then three of the last.
                swing.frames = new[] { wind, wind, hold, hold, hold };
                // Index 2 is the first held strike frame, so the hit cue fires when the pose
                // changes.
                swing.contact = 2;
            }
            // The walk block is added after the attack collapse and replaces the base atlas walk
            // clips.
            AddExpanded(set, J.Obj(J.Obj(Data("characters/locomotion34/frames")), "angela"),
                        Load("characters/locomotion34/angela_walk"), "walk");
            // Idle, hurt and death hold the last strike frame.
            foreach (string d in Dirs.Names)
                if (set.clips.TryGetValue("attack_" + d, out Clip strike))
                {
                    // Takes the last attack frame whether or not the swing was collapsed.
                    Sprite hold = strike.frames[strike.frames.Length - 1];
                    set.clips["idle_" + d] = new Clip { frames = new[] { hold }, loop = true, fps = 6f };
                    set.clips["hurt_" + d] = new Clip { frames = new[] { hold }, fps = 6f };
                    set.clips["death_" + d] = new Clip { frames = new[] { hold }, fps = 6f };
                }
            set.scale = 0.7715827f;
        }

        // ---- Codebreaker --------------------------
        //
        // The figure sits inside a wider atlas cell: runtime_regions carries
        // where the painted figure lies within each cell, so the frame keeps
        // its original placement.
        private static void BuildCodebreaker(SpriteSet set)
        {
            var tex = Load("characters/codebreaker/atlas");
            var data = J.Obj(Data("characters/codebreaker/frames"));
            // runtime_regions is keyed like the frames table; each entry lists, per cell, where
            // the figure sits within that cell.
            var placeData = J.Obj(Data("characters/codebreaker/runtime_regions"));
            foreach (KeyValuePair<string, object> kv in data)
            {
                List<object> cells = J.Arr(kv.Value);
                List<object> places = J.Arr(J.Get(placeData, kv.Key));
                var clip = new Clip
                {
                    fps = kv.Key.StartsWith("walk") ? 8 : 7,
                    loop = kv.Key.StartsWith("idle") || kv.Key.StartsWith("walk"),
                    frames = new Sprite[cells.Count],
                };
                for (int i = 0; i < cells.Count; i++)
                {
                    Rect cell = J.R(J.Get(J.Obj(cells[i]), "atlas"));
                    // A missing placement treats the whole cell as the figure, which gives a zero
                    // margin.
                    Rect place = i < places.Count
                        ? J.R(places[i]) : new Rect(0, 0, cell.width, cell.height);
                    // Region and margin together always add up to the cell size, so Frame sees the
                    // full cell as the canvas. Example: cell (100, 0, 128, 128), place (20, 10,
                    // 80, 100) gives region (120, 10, 80, 100) and margin (20, 10, 48, 28).
                    var region = new Rect(cell.x + place.x, cell.y + place.y,
                                          place.width, place.height);
                    var margin = new Rect(place.x, place.y, cell.width - place.width,
                                          cell.height - place.height);
                    // Feet at the cell's horizontal centre and 76 pixels below its vertical
                    // centre, as for the default enemies.
                    clip.frames[i] = Frame(tex, region, margin,
                        new Vector2(cell.width * 0.5f, cell.height * 0.5f + 76f));
                }
                set.clips[kv.Key] = clip;
            }
            var locomotion = J.Obj(J.Obj(Data("characters/expanded26/frames")), "codebreaker");
            // Replaces the attack clips built from the base table, direction by direction.
            AddExpanded(set, J.Obj(locomotion, "attack"), Load("characters/expanded26/codebreaker_attack"), "attack");
            // Walk overrides the shipped group only where the expanded one exists.
            var walk34 = J.Obj(J.Obj(Data("characters/locomotion34/frames")), "codebreaker");
            if (walk34.Count > 0)
                AddExpanded(set, walk34, Load("characters/locomotion34/codebreaker_walk"), "walk");
            // Idle and hurt hold the last strike frame.
            foreach (string d in Dirs.Names)
                if (set.clips.TryGetValue("attack_" + d, out Clip beat) && beat.frames.Length != 0)
                {
                    Sprite hold = beat.frames[beat.frames.Length - 1];
                    set.clips["idle_" + d] = new Clip { frames = new[] { hold }, loop = true, fps = 6f };
                    set.clips["hurt_" + d] = new Clip { frames = new[] { hold }, fps = 6f };
                }
            set.scale = 1.155f;
        }

        // ---- Lyra -----------------------------
        private static void BuildLyra(SpriteSet set)
        {
            // One shared atlas serves every state; each state's spec is laid out as an expanded
            // block.
            var states = J.Obj(Data("characters/lyra/updated67/frames"));
            Texture2D tex = Load("characters/lyra/updated67/atlas");
            foreach (KeyValuePair<string, object> kv in states)
            {
                Dictionary<string, object> spec = J.Obj(kv.Value);
                AddExpanded(set, spec, tex, kv.Key);
                // A state may set its own loop flag, overriding AddExpanded's rule of looping only
                // walk and idle.
                foreach (string d in Dirs.Names)
                    if (set.clips.TryGetValue(kv.Key + "_" + d, out Clip clip))
                        clip.loop = J.B(spec, "loop", clip.loop);
            }
            set.scale = 0.75777775f;
        }

        // Lyra's mech: one region row per pose, one region per direction,
        // placed on a fixed 224 x 192 canvas with the feet at (112, 180).
        // A separate walk sheet replaces the walk cycle when present.
        private static void BuildLyraMech(SpriteSet set)
        {
            Texture2D tex = Load("characters/lyra/mech_atlas");
            // Rows index poses and each row holds one region per direction, in the order of D
            // below.
            List<object> rows = J.Arr(J.Get(J.Obj(J.Obj(Data("characters/lyra/atlas_regions")), "mech"), "regions"));
            // Direction names in the order the atlas rows store them, so the column index doubles
            // as the index into this array.
            string[] D = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
            // Each pose lists the rows it plays in order; hurt and death both start from row 6.
            var poses = new Dictionary<string, int[]>
            {
                ["idle"] = new[] { 0, 1 },
                ["walk"] = new[] { 2, 3 },
                ["attack"] = new[] { 4, 5 },
                ["hurt"] = new[] { 6 },
                ["death"] = new[] { 6, 7 },
            };
            for (int dir = 0; dir < D.Length; dir++)
            {
                foreach (KeyValuePair<string, int[]> kv in poses)
                {
                    var clip = new Clip
                    {
                        fps = kv.Key == "walk" ? 8 : (kv.Key == "idle" ? 2 : 7),
                        loop = kv.Key == "idle" || kv.Key == "walk",
                        contact = kv.Key == "attack" ? 1 : -1,
                        frames = new Sprite[kv.Value.Length],
                    };
                    for (int i = 0; i < kv.Value.Length; i++)
                    {
                        // Every region gets a margin that puts it horizontally centred on the
                        // canvas with its bottom edge on y 180. Example: width 100, height 150
                        // gives margin (62, 30), so Frame yields pivot (50 / 100, (30 + 150 - 180)
                        // / 150) = (0.5, 0), bottom centre.
                        Rect r = J.R(J.Arr(rows[kv.Value[i]])[dir]);
                        clip.frames[i] = Frame(tex, r,
                            new Rect(112f - r.width * 0.5f, 180f - r.height, 224f - r.width, 192f - r.height),
                            new Vector2(112f, 180f));
                    }
                    set.clips[kv.Key + "_" + D[dir]] = clip;
                }
            }
            Texture2D walkTex = Load("characters/lyra/mech_walk6");
            // The walk table is read before the texture is checked; the clips below are built only
            // if the texture exists.
            List<object> walkRows = J.Arr(J.Obj(Data("characters/lyra/mech_walk6")), "regions");
            if (walkTex != null)
            {
                // Only directions covered by both D and the table are replaced; the others keep
                // the walk clip built above.
                for (int dir = 0; dir < D.Length && dir < walkRows.Count; dir++)
                {
                    var cells = J.Arr(walkRows[dir]);
                    var frames = new Sprite[cells.Count];
                    for (int i = 0; i < cells.Count; i++)
                        frames[i] = Frame(walkTex, J.R(cells[i]), new Rect(), new Vector2(112f, 180f));
                    set.clips["walk_" + D[dir]] = new Clip { fps = 8f, loop = true, frames = frames };
                }
            }
            set.scale = 1.0608889f;
        }

        // ---- Paladin: a few poses per direction, sequenced into states;
        // expanded attack and walk blocks override where they exist.
        private static void BuildPaladin(SpriteSet set)
        {
            Texture2D tex = Load("characters/paladin/atlas");
            var data = J.Obj(Data("characters/paladin/frames"));
            // Sequences index into the poses of one direction; index 0 serves as the neutral pose
            // inside walk and attack.
            var sequences = new Dictionary<string, int[]>
            {
                ["idle"] = new[] { 0 },
                ["walk"] = new[] { 1, 0, 2, 0 },
                ["attack"] = new[] { 3, 3, 4, 0 },
                ["hurt"] = new[] { 0 },
                ["death"] = new[] { 5 },
            };
            // Table keys are direction names, so clips come out as state_direction.
            foreach (KeyValuePair<string, object> kv in data)   // direction -> poses
            {
                List<object> cells = J.Arr(kv.Value);
                var poses = new Sprite[cells.Count];
                for (int i = 0; i < cells.Count; i++)
                {
                    var spec = J.Obj(cells[i]);
                    Rect region = J.R(J.Get(spec, "atlas"));
                    Rect cropMargin = J.Has(spec, "margin") ? J.R(J.Get(spec, "margin")) : new Rect();
                    Vector2 canvas = new Vector2(region.width + cropMargin.width, region.height + cropMargin.height);
                    // Feet placed 120 canvas pixels below the centre.
                    poses[i] = Frame(tex, region, cropMargin,
                        new Vector2(canvas.x * 0.5f, canvas.y * 0.5f + 120f));
                }
                foreach (KeyValuePair<string, int[]> seq in sequences)
                {
                    var clip = new Clip
                    {
                        fps = seq.Key == "walk" ? 7 : 6,
                        loop = seq.Key == "idle" || seq.Key == "walk",
                        frames = new Sprite[seq.Value.Length],
                    };
                    for (int i = 0; i < seq.Value.Length; i++)
                        clip.frames[i] = poses[Mathf.Min(seq.Value[i], poses.Length - 1)];
                    set.clips[seq.Key + "_" + kv.Key] = clip;
                }
            }
            var expanded = J.Obj(J.Obj(Data("characters/expanded26/frames")), "paladin");
            // Expanded attack and walk replace the sequenced clips only when present.
            if (J.Has(expanded, "attack"))
                AddExpanded(set, J.Obj(expanded, "attack"), Load("characters/expanded26/paladin_attack"), "attack");
            var walk34 = J.Obj(J.Obj(Data("characters/locomotion34/frames")), "paladin");
            if (walk34.Count > 0)
                AddExpanded(set, walk34, Load("characters/locomotion34/paladin_walk"), "walk");
            // Idle holds the last strike frame.
            foreach (string d in Dirs.Names)
                if (set.clips.TryGetValue("attack_" + d, out Clip strike))
                    set.clips["idle_" + d] = new Clip
                    {
                        frames = new[] { strike.frames[strike.frames.Length - 1] },
                        loop = true, fps = 6f,
                    };
            set.scale = 0.68681246f;
        }

        private static void BuildFinale(SpriteSet set, bool fused)
        {
            // Each call builds a new Sprite, even for a cell already used in another clip.
            Sprite Cell(Texture2D tex, object entry)
            {
                var c = J.Obj(entry);
                Rect r = J.R(J.Get(c, "region"));
                Rect cropMargin = J.R(J.Get(c, "margin"));
                Vector2 canvas = new Vector2(r.width + cropMargin.width, r.height + cropMargin.height);
                // Feet placed 150 canvas pixels below the canvas centre.
                return Frame(tex, r, cropMargin, new Vector2(canvas.x * 0.5f, canvas.y * 0.5f + 150f));
            }
            string prefix = fused ? "fusion" : "dragon";
            var regions = J.Obj(Data("enemies/carnage_finale/regions"));
            Texture2D body = Load("enemies/carnage_finale/" + prefix);
            Texture2D death = Load("enemies/carnage_finale/death");
            // The cell list is grouped in blocks of eight, one cell per direction in the order of
            // D: base pose at dir, second walk pose at dir + 8, strike poses at dir + 16 and dir +
            // 24.
            var cells = J.Arr(regions, prefix);
            // Sixteen death cells: the first eight for the plain body, the next eight for the
            // fused one.
            var dying = J.Arr(regions, "death");
            string[] D = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
            // Each row holds block offsets added to the direction index, giving the frames of one
            // numbered attack variant.
            int[][] attack =
                new[] { new[] { 0, 16, 16, 24, 24, 0 }, new[] { 0, 0, 16, 24, 16, 0 },
                        new[] { 0, 16, 0, 24, 16, 0 }, new[] { 0, 0, 16, 24, 16, 24 },
                        new[] { 0, 0, 16, 16, 24, 0 }, new[] { 0, 24, 16, 24, 16, 0 },
                        new[] { 0, 16, 16, 24, 24, 0 } };
            for (int dir = 0; dir < 8; dir++)
            {
                string k = D[dir];
                set.clips["idle_" + k] = new Clip { frames = new[] { Cell(body, cells[dir]) }, loop = true, fps = 5f };
                set.clips["walk_" + k] = new Clip
                {
                    frames = new[] { Cell(body, cells[dir]), Cell(body, cells[dir + 8]) },
                    loop = true, fps = 5f,
                };
                // Base, both strike poses, then base again, with the hit cue on the second strike
                // pose.
                set.clips["attack_" + k] = new Clip
                {
                    frames = new[] { Cell(body, cells[dir]), Cell(body, cells[dir + 16]),
                                        Cell(body, cells[dir + 24]), Cell(body, cells[dir]) },
                    fps = 5f, contact = 2,
                };
                set.clips["hurt_" + k] =
                    new Clip { frames = new[] { Cell(body, cells[dir]) }, fps = 5f };
                var dies = new Sprite[8];
                // Death frames do not vary by direction; each direction receives its own copy of
                // the same eight cells.
                for (int i = 0; i < 8; i++) dies[i] = Cell(death, dying[i + (fused ? 8 : 0)]);
                set.clips["death_" + k] = new Clip { frames = dies, fps = 7f };
                // The fused form gets all seven variants, the plain form only the first four,
                // named attack_<n>_<direction>.
                for (int pose = 0; pose < (fused ? 7 : 4); pose++)
                {
                    var strike = new Sprite[attack[pose].Length];
                    for (int i = 0; i < strike.Length; i++)
                        strike[i] = Cell(body, cells[dir + attack[pose][i]]);
                    // The hit lands on the fourth frame of each variant.
                    set.clips["attack_" + pose + "_" + k] = new Clip { frames = strike, fps = 9f, contact = 3 };
                }
            }
            set.scale = 1f;
        }

        // One cell list per direction for idle, walk, attack, ability, hit
        // and death; the sheet's own scale is divided out.
        private static void BuildBleed(SpriteSet set, string folder, float scale)
        {
            Texture2D tex = Load("enemies/" + folder + "/atlas");
            Dictionary<string, object> meta = J.Obj(Data("enemies/" + folder + "/frames"));
            Dictionary<string, object> data = J.Obj(meta, "frames");
            // Reads the state's cell list for one direction; each cell has a region and a foot
            // point relative to the region's top-left corner, since the margin is zero.
            Sprite[] Poses(string state, string dir)
            {
                var cells = J.Arr(J.Obj(data, state), dir);
                var frames = new Sprite[cells.Count];
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = J.Obj(cells[i]);
                    frames[i] = Frame(tex, J.R(J.Get(c, "region")), new Rect(),
                                      J.V2(J.Get(c, "foot")));
                }
                return frames;
            }
            float sheetScale = J.F(meta, "scale", 1f);
            foreach (string d in Dirs.Names)
            {
                // Every state gets a clip for each direction, even when the table has no cells for
                // it, in which case the clip has no frames.
                set.clips["idle_" + d] = new Clip { frames = Poses("idle", d), loop = true, fps = 5f };
                set.clips["walk_" + d] = new Clip { frames = Poses("walk", d), loop = true, fps = 9f };
                set.clips["attack_" + d] = new Clip { frames = Poses("attack", d), fps = 12f, contact = 3 };
                set.clips["ability_" + d] = new Clip { frames = Poses("ability", d), fps = 12f, contact = 3 };
                // The sheet's hit state becomes the hurt clip.
                set.clips["hurt_" + d] = new Clip { frames = Poses("hit", d), fps = 12f };
                set.clips["death_" + d] = new Clip { frames = Poses("death", d), fps = 8f };
            }
            // Divides the sheet's own scale out. Example: 1.15 with a sheet scale of 0.5 gives
            // 2.3.
            set.scale = scale / sheetScale;
        }

        private static void BuildSam(SpriteSet set)
        {
            var data = J.Obj(Data("enemies/sam_warden69/frames"));
            Texture2D tex = Load("enemies/sam_warden69/atlas");
            // Foot point shared by every frame; (128, 239) applies when the table gives no root.
            Vector2 foot = J.Has(data, "root")
                ? J.V2(J.Get(data, "root")) : new Vector2(128f, 239f);
            // Clip names come straight from the table keys.
            foreach (KeyValuePair<string, object> kv in J.Obj(data, "clips"))
            {
                var cells = J.Arr(kv.Value);
                var clip = new Clip
                {
                    fps = kv.Key.StartsWith("walk") ? 8 : 6,
                    loop = kv.Key.StartsWith("idle") || kv.Key.StartsWith("walk"),
                    contact = 1,
                    frames = new Sprite[cells.Count],
                };
                for (int i = 0; i < cells.Count; i++)
                    clip.frames[i] = Frame(tex, J.R(cells[i]), new Rect(), foot);
                set.clips[kv.Key] = clip;
            }
            set.scale = 1f;
        }

        // ---- Patchwork Titan (regions + named animations)

        private static void BuildTitan(SpriteSet set)
        {
            var data = J.Obj(Data("enemies/patchwork_titan/frames"));
            // One foot anchor for every clip, on the canvas each cell's margin refers to.
            var foot = J.V2(J.Get(data, "foot_anchor"));
            var textures = new Dictionary<string, Texture2D>();
            foreach (KeyValuePair<string, object> kv in J.Obj(data, "clips"))
            {
                var cells = J.Arr(kv.Value);
                var clip = new Clip
                {
                    fps = kv.Key.StartsWith("idle") ? 4 : (kv.Key.StartsWith("death") ? 8 : 7),
                    loop = kv.Key.StartsWith("idle") || kv.Key.StartsWith("walk"),
                    frames = new Sprite[cells.Count],
                };
                for (int i = 0; i < cells.Count; i++)
                {
                    var c = J.Obj(cells[i]);
                    // Each cell names its source sheet; the .jpg suffix is removed because
                    // Resources paths leave out extensions.
                    string src = J.S(c, "source").Replace(".jpg", "");
                    // Sheets are loaded once per source name during this build.
                    if (!textures.TryGetValue(src, out Texture2D tex))
                        textures[src] = tex = Load("enemies/patchwork_titan/" + src);
                    clip.frames[i] = Frame(tex, J.R(J.Get(c, "region")),
                                           J.R(J.Get(c, "margin")), foot);
                }
                set.clips[kv.Key] = clip;
            }
            set.scale = 1.85f;
            // Unlike rendered sets, this art is flagged for luma keying.
            set.lumaKey = true;
        }
    }
}
