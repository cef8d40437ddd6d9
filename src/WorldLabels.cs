/*
 * Draws screen-space overlays on one canvas that track world positions: damage numbers, health
 * bars for hurt foes, pickup captions, zone names, plates bound to a Transform, and an objective
 * pointer with a ring. Create attaches the component and builds the pointer and ring once. Spawn
 * feeds numbers into a pooled list, and Refresh runs each frame to lay everything out, ending with
 * plates and the mission guide. Numbers, bars, captions and zone texts are created on demand and
 * hidden rather than destroyed when unused, while plates are destroyed once their owner is gone.
 * Every placement converts a world point with UI.WorldToCanvas and the game camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// Screen labels pinned over world objects. Damage numbers rise from whatever was hit and fade;
    /// bars, captions, zone names and plates sit where their thing is in the world.
    public class WorldLabels : MonoBehaviour
    {
        /// <summary>
        /// One pooled damage label. total sums merged hits, age drives fade and expiry, groupAge
        /// times the merge window, lane (plus or minus one) picks the sideways side, and the world
        /// position is origin plus drift.
        /// </summary>
        class Number { public Text text; public bool active, critical, friendly, heavy; public float age, life; public int total; public EntityId actorId; public float groupAge, lane; public Vector2 origin, velocity, drift; }
        class Bar { public RectTransform root; public Image fill; public Text level; }
        class Caption { public Image back; public Text text; }
        class Plate { public Transform owner; public Vector2 offset; public Image back; public Text text; }
        /// <summary>
        /// Plates stay in this list until their owner Transform is destroyed; RefreshPlates then
        /// destroys the backing object and drops the entry.
        /// </summary>
        readonly List<Plate> plates = new List<Plate>();
        /// <summary>
        /// Returns the Text so the caller can change the value later; setting it to an empty string
        /// hides the plate without removing it.
        /// </summary>
        public Text AddPlate(Transform owner, Vector2 offset, string value, Color color, int size = 15)
        {
            var back = UI.Image(canvas, Art.Square, V.A(V.Hex("101318"), 0.93f), "Plate");
            UI.Outlined(back, V.Hex("875965"));
            back.raycastTarget = false;
            var text = UI.Text(back.transform, value, size, color, TextAnchor.MiddleCenter, false, "Text");
            UI.Fill(text.rectTransform, 3f);
            // Moving the plate to the first sibling draws it behind every other label already on
            // the canvas.
            back.transform.SetAsFirstSibling();
            plates.Add(new Plate { owner = owner, offset = offset, back = back, text = text });
            return text;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the entry that slides into the removed
        /// index.
        /// </summary>
        void RefreshPlates(Camera cam, bool live)
        {
            for (int i = plates.Count - 1; i >= 0; i--)
            {
                var p = plates[i];
                if (p.owner == null)
                {
                    if (p.back != null) Destroy(p.back.gameObject);
                    plates.RemoveAt(i);
                    continue;
                }
                // A plate shows only in Play mode, only while its owner is active in the
                // hierarchy, and only with non-empty text.
                bool show = live && p.owner.gameObject.activeInHierarchy && p.text.text.Length > 0;
                p.back.gameObject.SetActive(show);
                if (!show) continue;
                // The background is sized from the text: a 100-pixel-wide string at size 15 gives
                // a 118 by 27 band.
                p.back.rectTransform.sizeDelta = new Vector2(p.text.preferredWidth + 18f, p.text.fontSize + 12f);
                p.back.rectTransform.anchoredPosition = UI.WorldToCanvas(canvas, cam, (Vector2)p.owner.position + p.offset);
            }
        }
        readonly List<Number> numbers = new List<Number>();
        readonly List<Bar> bars = new List<Bar>();
        readonly List<Caption> captions = new List<Caption>();
        readonly List<Text> zoneTexts = new List<Text>();
        /// <summary>
        /// Replaced wholesale by each route search in MissionGuide, so it is not readonly.
        /// </summary>
        List<Vector2> route = new List<Vector2>();
        Game game;
        RectTransform canvas, pointer;
        Image pointerArrow, ring;
        Text pointerText;
        float routeTimer, guideClock;
        int routeMeters;
        /// <summary>
        /// Static, so every instance shares one alternating side; each new number flips it between
        /// 1 and -1.
        /// </summary>
        static float side = 1f;

        public static WorldLabels Create(Game g, Canvas canvas)
        {
            var w = canvas.gameObject.AddComponent<WorldLabels>();
            w.game = g;
            w.canvas = (RectTransform)canvas.transform;
            w.ring = UI.Image(canvas.transform, Art.Ring, new Color(1f, 0.77f, 0.35f, 0.7f), "ObjectiveRing");
            w.ring.rectTransform.sizeDelta = new Vector2(120f, 60f);
            w.ring.raycastTarget = false;
            w.pointer = UI.Rect(canvas.transform, "ObjectiveWaypoint");
            w.pointer.sizeDelta = new Vector2(50f, 59f);
            // If the waypoint sprite cannot be loaded, the chevron art is used instead.
            w.pointerArrow = UI.Image(w.pointer, Art.Plain("ui/mission_waypoint") ?? Art.Chevron, Color.white, "Waypoint");
            UI.Fill(w.pointerArrow.rectTransform);
            w.pointerArrow.preserveAspect = true;
            w.pointerArrow.raycastTarget = false;
            w.pointerText = UI.Text(canvas.transform, "", 14, V.Hex("ffe6aa"), TextAnchor.MiddleCenter, false, "WaypointDistance");
            w.pointerText.rectTransform.sizeDelta = new Vector2(160f, 20f);
            UI.Outlined(w.pointerText, new Color(0, 0, 0, 0.9f), 1.5f);
            return w;
        }

        /// Float a number up off a struck character. Hits from one actor merge into its number while it
        /// is still up, so a fast flurry becomes one larger counter rather than a field of competing labels.
        public void Spawn(Vector2 world, int amount, bool critical, bool friendly, bool heavy, EntityId actorId)
        {
            if (!Prefs.numbers) return;
            // A hit merges into an active number only when actor, critical and friendly flags all
            // match; a critical and a normal hit from one actor keep separate labels.
            foreach (var n in numbers)
            if (n.active && n.actorId == actorId && n.critical == critical && n.friendly == friendly)
            {
                // groupAge is never reset by a merge, so the window runs from the group's first
                // hit: 10 at 0 s and 12 at 0.3 s show 22, but a hit at 0.5 s restarts the count
                // and its lifetime.
                if (n.groupAge > 0.35f) { n.total = 0; n.groupAge = 0f; n.age = 0f; }
                n.total += amount;
                n.origin = world;
                n.drift = Vector2.zero;
                // Each merged hit restarts the rise from the new hit point, keeping the number's
                // original lane.
                n.velocity = new Vector2(n.lane * 24f, 90f);
                n.text.text = n.total + (critical ? "!" : ""); return;
            }
            Number slot = null;
            foreach (var n in numbers)
                if (!n.active)
                {
                    slot = n;
                    break;
                }
            // The pool is capped at 24. When full, the oldest non-friendly, non-critical number is
            // taken over; if every entry is friendly or critical, the new hit shows nothing.
            if (slot == null && numbers.Count >= 24)
            {
                foreach (var n in numbers)
                    if (!n.friendly && !n.critical && (slot == null || n.age > slot.age)) slot = n;
                if (slot == null) return;
            }
            if (slot == null)
            {
                var text = UI.Text(canvas, "", 18, Color.white, TextAnchor.MiddleCenter, false, "Damage");
                text.rectTransform.sizeDelta = new Vector2(160f, 40f);
                UI.Outlined(text, new Color(0, 0, 0, .85f), 2f);
                slot = new Number { text = text };
                numbers.Add(slot);
            }
            side = -side;
            slot.active = true;
            slot.critical = critical;
            slot.friendly = friendly;
            slot.heavy = heavy;
            slot.total = amount;
            slot.actorId = actorId;
            slot.age = 0f;
            slot.groupAge = 0f;
            slot.lane = side;
            // Criticals live 1.05 s and others 0.8 s, which also sets how long merging stays
            // possible.
            slot.life = critical ? 1.05f : 0.8f;
            slot.origin = world + new Vector2(UnityEngine.Random.Range(-6f, 6f), 0f);
            slot.drift = Vector2.zero;
            // Friendly numbers always drift left; others move toward their lane at 32 units per
            // second, and criticals rise faster.
            slot.velocity = new Vector2(friendly ? -22f : side * 32f, critical ? 110f : 90f);
            slot.text.text = amount.ToString() + (critical ? "!" : "");
            slot.text.fontSize = critical ? 25 : heavy ? 20 : 17;
            slot.text.color = friendly ? V.Hex("ff5a4f") : critical ? V.Hex("ffd23c") : heavy ? V.Hex("ffe9c4") : V.Hex("f2ede2");
            slot.text.gameObject.SetActive(true);
        }

        /// Every frame: drift numbers, pin floating actor bars above their owner, maintain
        /// world labels, and draw the quest beacon toward its objective.
        public void Refresh(float dt)
        {
            var cam = game.cam;
            // The whole canvas is hidden outside these four modes or before hero and world exist,
            // so nothing below runs then.
            bool ready = game.hero != null && game.world != null &&
                         (game.mode == GameMode.Play || game.mode == GameMode.Pause || game.mode == GameMode.Dead || game.mode == GameMode.Inventory);
            canvas.gameObject.SetActive(ready);
            if (!ready) return;
            bool live = game.mode == GameMode.Play;

            // Numbers age and move only in Play; in other shown modes they freeze but are still
            // re-projected, so they follow camera motion.
            foreach (var n in numbers)
            if (n.active)
            {
                if (live)
                {
                    n.age += dt;
                    n.groupAge += dt;
                    // Gravity is 300 per second squared and sideways speed decays by 90 per
                    // second: a 90 upward start peaks after 0.3 s, 13.5 units up.
                    n.velocity.y -= 300f * dt;
                    n.velocity.x = Mathf.MoveTowards(n.velocity.x, 0f, 90f * dt);
                    n.drift += n.velocity * dt;
                }
                if (n.age >= n.life) { n.active = false; n.text.gameObject.SetActive(false); continue; }
                var popScale = n.critical ? 1.35f : n.heavy ? 1.2f : 1.1f;
                // Over the first 0.12 s the scale eases from the pop size down to 1 with a cubic
                // ease-out.
                float t = Mathf.Clamp01(n.age / 0.12f);
                n.text.rectTransform.localScale = Vector3.one * Mathf.Lerp(popScale, 1f, 1f - Mathf.Pow(1f - t, 3f));
                var screen = UI.WorldToCanvas(canvas, cam, n.origin + n.drift);
                var hero = game.hero;
                if (hero != null)
                {
                    var heroScreen = UI.WorldToCanvas(canvas, cam, hero.Position);
                    var headScreen = UI.WorldToCanvas(canvas, cam, new Vector2(hero.Position.x, hero.VisualBounds.max.y));
                    // A number inside the hero's screen box, within 62 pixels sideways and between
                    // feet minus 12 and head plus 24, is pushed 82 pixels out to its lane side, or
                    // to the left when friendly.
                    if (Mathf.Abs(screen.x - heroScreen.x) < 62f && screen.y > heroScreen.y - 12f && screen.y < headScreen.y + 24f)
                        screen.x = heroScreen.x + (n.friendly ? -1 : n.lane) * 82f;
                }
                n.text.rectTransform.anchoredPosition = screen;
                var c = n.text.color;
                // Alpha falls linearly over the final 0.25 s of life and stays fully opaque before
                // that.
                c.a = Mathf.Clamp01((n.life - n.age) / 0.25f);
                n.text.color = c;
            }
            var visible = game.Enemies();
            int used = 0;
            var hero2 = game.hero;
            var nearBars = new List<Foe>();
            foreach (var a in visible)
            if (a.hp < a.maxHp && a.kind != "patchwork_titan" && a != game.boss) nearBars.Add(a);
            // Sorting by squared distance to the hero happens only above 12 candidates, so the 12
            // nearest get bars.
            if (nearBars.Count > 12) nearBars.Sort((x, y) => (x.Position - hero2.Position).sqrMagnitude.CompareTo((y.Position - hero2.Position).sqrMagnitude));
            for (int pick = 0; pick < nearBars.Count && pick < 12; pick++) { var a = nearBars[pick];
                if (used >= bars.Count) bars.Add(MakeBar());
                var bar = bars[used++];
                bar.root.gameObject.SetActive(true);
                // Foes flagged boss carry their bar 230 world units up instead of 145.
                float barRise = a.boss ? 230 : 145;
                bar.root.anchoredPosition = UI.WorldToCanvas(canvas, cam, a.Position + new Vector2(0, barRise));
                bar.fill.fillAmount = a.hp / a.maxHp;
                bar.level.text = (a.elite ? "ELITE  " : "") + "LV " + a.level;
            }
            // Leftover bars from earlier frames are hidden, not destroyed, for reuse.
            for (int i = used; i < bars.Count; i++) bars[i].root.gameObject.SetActive(false);

            int cap = 0;
            var targeted = game.NearInteractable();
            // The nearest-loot lookup is used only while playing with a pad and no recent touch
            // input.
            var padNear = Controls.UsingPad && !Controls.TouchRecent ? game.NearLoot() : null;
            bool showAll = Controls.Held(Act.LootLabels);
            foreach (var p in game.pickups)
            {
                if (p == null) continue;
                // Opened pickups lose their caption, except chests.
                if (p.opened && p.kind != "chest") continue;
                var text = p.Label;
                if (text.Length == 0) continue;
                bool near = Vector2.Distance(p.Position, hero2.Position) < 900f;
                // Captions show for the targeted pickup and portals, missions and lifts at any
                // range, nodes within 700, bonuses within 500, equipment within 160, and anything
                // within 900 while the loot-label action is held.
                bool always = p == targeted || p.kind == "portal" || p.kind == "mission" || p.kind == "lift" ||
                              (p.kind == "node" && Vector2.Distance(p.Position, hero2.Position) < 700f) ||
                              (p.kind == "bonus" && Vector2.Distance(p.Position, hero2.Position) < 500f) ||
                              (showAll && near) || (p.kind == "equipment" && Vector2.Distance(p.Position, hero2.Position) < 160f);
                if (!always) continue;
                if (cap >= captions.Count) captions.Add(MakeCaption());
                var c = captions[cap++];
                c.back.gameObject.SetActive(true);
                // Equipment under focus gets the interact button as a prefix: "A" on pad,
                // otherwise the bound key label.
                var prefix = p.kind == "equipment" && (p == targeted || p == padNear) ? (Controls.UsingPad && !Controls.TouchRecent ? "A" : Controls.Label(Act.Interact)) + " / " : "";
                c.text.text = prefix + text;
                c.text.color = p.LabelColor;
                c.back.color = p == targeted ? new Color(0.12f, 0.07f, 0.03f, 0.94f) : new Color(0.015f, 0.015f, 0.02f, 0.88f);
                // Bands are at least 80 pixels wide, even for short captions.
                float bandWidth = Mathf.Max(80f, c.text.preferredWidth + 18f);
                c.back.rectTransform.sizeDelta = new Vector2(bandWidth, 26f);
                float rise = p.kind == "portal" || p.kind == "lift" ? 190 : p.kind == "chest" || p.kind == "bonus" ? 120 : p.kind == "mission" || p.kind == "node" ? 120 : 70;
                c.back.rectTransform.anchoredPosition = UI.WorldToCanvas(canvas, cam, p.Position + new Vector2(0, rise));
            }
            for (int i = cap; i < captions.Count; i++) captions[i].back.gameObject.SetActive(false);

            var world = game.world;
            // Zone texts are matched to zones by index and created the first time an index is
            // reached.
            for (int i = 0; i < world.zones.Count; i++)
            {
                if (i >= zoneTexts.Count)
                {
                    var t = UI.Text(canvas, "", 15, new Color(0.73f, 0.62f, 0.44f, 0.9f), TextAnchor.MiddleLeft, false, "Zone");
                    t.rectTransform.sizeDelta = new Vector2(320f, 22f);
                    t.rectTransform.pivot = new Vector2(0f, 0.5f);
                    UI.Shadowed(t);
                    zoneTexts.Add(t);
                }
                var text = zoneTexts[i];
                // Names hide during encounters and for zones not yet explored.
                bool show = !game.encounterActive && world.ZoneExplored(i);
                text.gameObject.SetActive(show);
                if (!show) continue;
                // Zone index 0 reads as "01 / " plus its name.
                text.text = (i + 1).ToString("00") + " / " + world.zones[i].name;
                text.rectTransform.anchoredPosition = UI.WorldToCanvas(canvas, cam, Iso.World(world.zones[i].at) + new Vector2(-95f, -90f));
            }
            // Texts beyond the current zone count are hidden for reuse.
            for (int i = world.zones.Count; i < zoneTexts.Count; i++) zoneTexts[i].gameObject.SetActive(false);

            RefreshPlates(cam, live);
            MissionGuide(hero2, cam, dt, live);
        }

        /// <summary>
        /// Recomputes the route to the objective at most every 0.35 s, then places an arrow that
        /// either sits over a visible target with a ring or points along the route toward a spot
        /// 340 units ahead.
        /// </summary>
        void MissionGuide(Hero hero, Camera cam, float dt, bool live)
        {
            var target = game.ObjectivePosition();
            bool show = Prefs.difficulty < 2 && live && !hero.dead && !game.hud.GuideBlocked;
            // routeTimer keeps counting down while the guide is hidden, so the route is recomputed
            // on the first frame it shows again.
            guideClock += dt; routeTimer -= dt;
            if (show && routeTimer <= 0f)
            {
                routeTimer = 0.35f;
                route = game.world.FindRoute(hero.Position, target);
                float meters = 0f; Vector2 from = hero.Position;
                foreach (var point in route) { meters += Vector2.Distance(from, point); from = point; }
                // Distance is counted at 48 world units per metre and rounded up: a 1000-unit
                // route reads 21 m.
                routeMeters = Mathf.CeilToInt(meters / 48f);
            }
            // An empty route hides the pointer and its text even when the guide is otherwise
            // allowed.
            bool pointed = show && route.Count > 0;
            pointer.gameObject.SetActive(pointed); pointerText.gameObject.SetActive(pointed);
            ring.gameObject.SetActive(false);
            if (!pointed) return;

            // Walks the route until 340 units are used up and aims at the point reached; if the
            // whole route is shorter, the aim stays on the target.
            var aim = target; float lead = 340f; Vector2 at = hero.Position;
            foreach (var point in route)
            {
                var d = Vector2.Distance(at, point);
                if (d >= lead) { aim = Vector2.Lerp(at, point, lead / Mathf.Max(d, .001f)); break; }
                lead -= d; at = point;
            }
            var size = canvas.rect.size;
            bool mobile = TouchHud.Instance != null && TouchHud.Instance.Active;
            float left = -size.x / 2 + 64f, top = size.y / 2 - 100f;
            // On a 1920 by 1080 desktop canvas the safe area spans x from -896 to 674 and y from
            // -305 to 440; touch layouts reserve less space.
            var safe = Rect.MinMaxRect(left, top - Mathf.Max(130f, size.y - (mobile ? 235 : 335)), left + Mathf.Max(180f, size.x - (mobile ? 120 : 350)), top);
            var onScreen = UI.WorldToCanvas(canvas, cam, target);
            var aimScreen = UI.WorldToCanvas(canvas, cam, aim);
            var heroScreen = UI.WorldToCanvas(canvas, cam, hero.Position);
            // The target counts as visible only when its screen point lies in the safe area and
            // the world reports clear sight from the hero.
            bool visible = safe.Contains(onScreen) && game.world.ClearSight(hero.Position, target);
            var place = visible ? onScreen : aimScreen;
            // Clamping keeps the pointer inside the safe area even when its aim point is off
            // screen.
            place = new Vector2(Mathf.Clamp(place.x, safe.xMin, safe.xMax), Mathf.Clamp(place.y, safe.yMin, safe.yMax));
            float breath = 0.85f + Mathf.Sin(guideClock * 3.5f) * 0.15f;
            // A visible target keeps the pointer upright; otherwise it rotates to the screen
            // direction from the hero to the aim point.
            float angle = visible ? 0f : V.Angle(aimScreen - heroScreen) * Mathf.Rad2Deg - 90f;
            if (visible)
            {
                ring.gameObject.SetActive(true);
                ring.rectTransform.anchoredPosition = onScreen;
                ring.color = new Color(1f, .77f, .35f, .72f * breath);
                // Over a visible target the pointer floats 56 pixels above the ring and bobs by 4
                // pixels.
                place.y += 56f + Mathf.Sin(guideClock * 3f) * 4f;
            }
            pointer.anchoredPosition = place;
            pointer.localRotation = Quaternion.Euler(0, 0, angle);
            pointerArrow.color = V.A(Color.white, breath);
            pointerText.rectTransform.anchoredPosition = place + new Vector2(0, -42f);
            pointerText.text = (visible ? "" : "FOLLOW ROUTE  ") + routeMeters + " m";
        }

        /// <summary>
        /// A horizontal filled image, so Refresh sets health by fillAmount alone without resizing.
        /// </summary>
        Bar MakeBar()
        {
            var root = UI.Rect(canvas, "EnemyBar");
            root.sizeDelta = new Vector2(54f, 8f);
            UI.Fill(UI.Image(root, Art.Square, new Color(.05f, .02f, .03f, .9f), "Back").rectTransform);
            var fill = UI.Image(root, Art.Square, new Color(.85f, .2f, .13f), "Fill");
            UI.Fill(fill.rectTransform, 1f);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            var level = UI.Text(root, "", 13, V.Hex("dac5a1"), TextAnchor.LowerCenter, false, "Text");
            UI.Place(level.rectTransform, new Vector2(.5f, 1f), new Vector2(0, 16f), new Vector2(120f, 18f), new Vector2(.5f, .5f));
            UI.Shadowed(level);
            return new Bar { root = root, fill = fill, level = level };
        }

        /// <summary>
        /// Overflow mode keeps captions on one line, so preferredWidth gives the full width Refresh
        /// uses to size the band.
        /// </summary>
        Caption MakeCaption()
        {
            var back = UI.Image(canvas, Art.Square, new Color(.015f, .015f, .02f, .9f), "Caption");
            UI.Outlined(back, V.A(UI.Gold, .35f));
            var text = UI.Text(back.transform, "", 16, Color.white, TextAnchor.MiddleCenter, false, "Text");
            UI.Fill(text.rectTransform);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return new Caption { back = back, text = text };
        }
    }
}
