/*
 * Builds a screen-space overlay of virtual sticks and round buttons and turns raw touchscreen
 * contacts into the shared Controls.Touch state. Create builds the canvas and controls once. Each
 * Poll hides or shows the overlay, clears the per-frame move and attack flags, and sends each
 * newly pressed finger to Begin and each held finger to Drag. It then drops ids of lifted fingers
 * and redraws through Refresh. Finger ownership lives in moveFinger, aimFinger and fireFingers,
 * where -1 or an empty set means free. All control positions are in root-local units measured from
 * the bottom-left corner.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// On-screen touch controls: a movement stick, an aim stick and a cluster of action buttons.
    /// </summary>
    public class TouchHud : MonoBehaviour
    {
        public static TouchHud Instance;
        Game game;
        RectTransform root;
        /// <summary>
        /// Slots 0 to 3 are Skill1 to Skill4 and slot 4 is Ultimate, matching the arrays in Build
        /// and Layout.
        /// </summary>
        readonly Control[] skills = new Control[5];
        Control fire, core, use, potion, bag, pause, tree;
        Image stickBase, stickKnob;
        /// <summary>
        /// Touch ids that own the move and aim sticks; -1 means no finger owns that stick.
        /// </summary>
        int moveFinger = -1, aimFinger = -1;
        /// <summary>
        /// Touch-down points the stick offsets are measured from.
        /// </summary>
        Vector2 moveCenter, aimCenter;
        /// <summary>
        /// Every finger that started on the fire button; attacking stays true while any of them is
        /// still down.
        /// </summary>
        readonly HashSet<int> fireFingers = new HashSet<int>();
        bool sawTouch;
        /// <summary>
        /// Hero kind whose ability icons are loaded; starting empty makes the first Refresh load
        /// them.
        /// </summary>
        string iconHero = "";

        class Control
        {
            public RectTransform rect;
            public Image disc, ring, icon;
            public Text label, cooldown;
            public float radius;
            public Act act;
        }

        public static TouchHud Create(Game g)
        {
            var go = new GameObject("TouchHud", typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 12;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The 800x450 reference matches the design coordinates used in Layout; Expand keeps
            // the whole reference area visible at any aspect ratio.
            scaler.referenceResolution = new Vector2(800, 450);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            var t = go.AddComponent<TouchHud>();
            t.game = g;
            t.root = UI.Rect(go.transform, "Root");
            t.root.Fill(0);
            // With pivot and control anchors at zero, anchoredPosition and the touch points from
            // Poll share the bottom-left origin.
            t.root.pivot = Vector2.zero;
            t.Build();
            Instance = t;
            return t;
        }

        /// <summary>
        /// A setting of 1 forces the overlay on, 0 turns it on once any touch has been seen, and
        /// any other value keeps it off.
        /// </summary>
        public bool Active => Prefs.touchControls == 1 || (Prefs.touchControls == 0 && sawTouch);
        Vector2 Size => root.rect.size;

        Control Button(string name, float radius, Act act, string text)
        {
            var c = new Control { radius = radius, act = act };
            c.rect = UI.Rect(root, name);
            c.rect.anchorMin = c.rect.anchorMax = Vector2.zero;
            // The rect is a square of the disc's diameter; radius is also the hit radius used in
            // Begin.
            c.rect.sizeDelta = Vector2.one * radius * 2;
            // Every control draws its own dark disc so its text stays readable; the ring color carries the identity.
            c.disc = UI.Image(c.rect, Art.Disc, new Color(0.035f, 0.038f, 0.045f, 0.8f), "Disc");
            c.disc.rectTransform.Fill();
            c.icon = UI.Image(c.rect, null, Color.white, "Icon");
            c.icon.rectTransform.Fill(radius * 0.18f);
            c.icon.preserveAspect = true;
            c.icon.enabled = false;
            c.ring = UI.Image(c.rect, Art.Ring, UI.Brass.A(0.85f), "Ring");
            // A negative inset makes the ring 2 units larger than the disc on every side.
            c.ring.rectTransform.Fill(-2);
            c.cooldown = UI.Text(c.rect, "", Mathf.RoundToInt(radius * 0.55f), UI.Paper,
                TextAnchor.MiddleCenter, true);
            c.cooldown.rectTransform.Fill();
            c.label = UI.Text(c.rect, text, 9, UI.Paper, TextAnchor.LowerCenter, true);
            // The caption is wider than the disc by 20 units and sits on its bottom edge, with its
            // bottom 2 units below the disc.
            c.label.rectTransform.Place(new Vector2(0.5f, 0), new Vector2(0, -2), new Vector2(radius * 2 + 20, 14),
                new Vector2(0.5f, 0));
            c.label.Outlined(new Color(0, 0, 0, 0.85f), 1);
            // Touches are read directly in Poll, so no graphic takes raycasts.
            foreach (var g in c.rect.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            return c;
        }

        void Build()
        {
            stickBase = UI.Image(root, Art.Disc, new Color(0.03f, 0.04f, 0.05f, 0.25f), "Stick");
            stickBase.rectTransform.anchorMin = stickBase.rectTransform.anchorMax = Vector2.zero;
            // A diameter of 122 gives a radius of 61, the same distance Drag divides by for full
            // deflection.
            stickBase.rectTransform.sizeDelta = Vector2.one * 122;
            stickKnob = UI.Image(root, Art.Disc, new Color(0.8f, 0.82f, 0.85f, 0.3f), "Knob");
            stickKnob.rectTransform.anchorMin = stickKnob.rectTransform.anchorMax = Vector2.zero;
            stickKnob.rectTransform.sizeDelta = Vector2.one * 36;
            stickBase.raycastTarget = stickKnob.raycastTarget = false;
            fire = Button("Fire", 50, Act.Attack, "FIRE");
            string[] keys = { "1", "2", "3", "4", "R" };
            Act[] acts = { Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate };
            for (int i = 0; i < 5; i++) skills[i] = Button("Skill" + i, 28, acts[i], keys[i]);
            core = Button("Core", 28, Act.Core, "CORE");
            use = Button("Use", 28, Act.Interact, "USE");
            potion = Button("Potion", 20, Act.Potion, "");
            potion.icon.sprite = Art.Item("potion");
            potion.icon.enabled = true;
            bag = Button("Bag", 16, Act.Inventory, "");
            // Bag, skill tree and pause have no caption, so their centre cooldown text is used as
            // a fixed caption instead.
            bag.cooldown.text = "BAG"; bag.cooldown.fontSize = 9;
            tree = Button("Tree", 16, Act.SkillTree, "");
            tree.cooldown.text = "SKILL"; tree.cooldown.fontSize = 8;
            pause = Button("Pause", 16, Act.Pause, "");
            pause.cooldown.text = "II"; pause.cooldown.fontSize = 12;
        }
        /// <summary>
        /// Keeps a design point's distance from the right edge, and flips a top-down design y into
        /// a bottom-up y. For example, fire at (724, 369) lands at (Size.x - 76, 81).
        /// </summary>
        Vector2 RightBottom(float x, float y) => new Vector2(Size.x - (800 - x), 450 - y);
        /// <summary>
        /// Like RightBottom, but y is measured down from the top of the live area, so it follows
        /// the top edge as the height changes.
        /// </summary>
        Vector2 RightTop(float x, float y) => new Vector2(Size.x - (800 - x), Size.y - y);
        Vector2 StickHome => new Vector2(90, 87);
        void Layout()
        {
            fire.rect.anchoredPosition = RightBottom(724, 369);
            float[,] skillPos = { { 578, 342 }, { 645, 341 }, { 690, 292 }, { 754, 292 }, { 644, 406 } };
            for (int i = 0; i < 5; i++) skills[i].rect.anchoredPosition = RightBottom(skillPos[i, 0], skillPos[i, 1]);
            core.rect.anchoredPosition = RightBottom(578, 406);
            use.rect.anchoredPosition = new Vector2(176, 64);
            potion.rect.anchoredPosition = RightTop(763, 236);
            // Bag, skill tree and pause stack in a left column 40 units apart around the vertical
            // middle.
            bag.rect.anchoredPosition = new Vector2(30, Size.y * 0.5f + 40);
            tree.rect.anchoredPosition = new Vector2(30, Size.y * 0.5f);
            pause.rect.anchoredPosition = new Vector2(30, Size.y * 0.5f - 40);
        }
        /// <summary>
        /// Order matters to Begin: fire is yielded first but is hit-tested last.
        /// </summary>
        IEnumerable<Control> All()
        {
            yield return fire;
            foreach (var s in skills) yield return s;
            yield return core; yield return use; yield return potion;
            yield return bag; yield return tree; yield return pause;
        }

        /// <summary>Read the touchscreen into Controls.Touch.</summary>
        public void Poll()
        {
            var ts = UnityEngine.InputSystem.Touchscreen.current;
            // The overlay shows only in play mode with a hero present; touches are still tracked
            // when hidden, so lifted fingers release their sticks.
            bool show = Active && game.mode == GameMode.Play && game.hero != null;
            root.gameObject.SetActive(show);
            game.hud.SetCompact(Active);
            var t = Controls.Touch;
            // Move and attacking are rebuilt every frame. Aim persists until its finger lifts.
            t.move = Vector2.zero;
            t.attacking = false;
            if (ts == null) return;
            bool anyTouches = false;
            var held = new HashSet<int>();
            foreach (var finger in ts.touches)
            {
                // A finger lifted this frame still counts toward anyTouches but is not added to
                // held, so its stick is released below.
                if (!finger.press.isPressed && !finger.press.wasReleasedThisFrame) continue;
                anyTouches = true;
                int id = finger.touchId.ReadValue();
                if (!finger.press.isPressed) continue;
                held.Add(id);
                Vector2 screen = finger.position.ReadValue();
                RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, null, out var at);
                // Shifts the point so it is measured from the rect's bottom-left corner, the frame
                // anchoredPosition uses.
                at -= root.rect.min;
                if (!show) continue;
                if (finger.press.wasPressedThisFrame) Begin(id, at);
                else Drag(id, at);
            }
            if (anyTouches) { sawTouch = true; t.lastTouch = Time.unscaledTime; }
            if (moveFinger >= 0 && !held.Contains(moveFinger)) moveFinger = -1;
            if (aimFinger >= 0 && !held.Contains(aimFinger))
            {
                aimFinger = -1;
                t.aim = Vector2.zero;
            }
            fireFingers.RemoveWhere(f => !held.Contains(f));
            // Aim is also cleared when no fire finger remains and no finger holds the aim stick.
            if (fireFingers.Count == 0 && aimFinger < 0) t.aim = Vector2.zero;
            t.attacking = fireFingers.Count > 0;
            if (show) Refresh();
        }

        void Begin(int id, Vector2 at)
        {
            foreach (var c in All())
            {
                if (c == use && game.NearInteractable() == null) continue;
                // Small buttons get at least a 22-unit hit radius. A press inside any button is
                // consumed as a one-shot action and never starts a stick, so a point overlapping a
                // skill and fire goes to the skill.
                if (c != fire && Vector2.Distance(at, c.rect.anchoredPosition) <= Mathf.Max(22f, c.radius)) { Controls.Touch.pressed.Add(c.act); return; }
            }
            // A fire touch also takes the aim stick, centred on the touch point, so dragging away
            // from fire aims while attacking and replaces any finger that was aiming.
            if (Vector2.Distance(at, fire.rect.anchoredPosition) < fire.radius) { fireFingers.Add(id); aimCenter = at; aimFinger = id; return; }
            // A touch on the left part of the screen starts the movement stick; anywhere else starts aiming.
            if (at.x < Size.x * 0.43f && moveFinger < 0) { moveFinger = id; moveCenter = at; return; }
            // A touch on the right side is ignored when another finger already owns the aim stick.
            if (aimFinger < 0) { aimFinger = id; aimCenter = at; }
        }
        void Drag(int id, Vector2 at)
        {
            if (id == moveFinger)
            {
                // The offset is scaled so 61 units equals full deflection, then clamped to length
                // 1.
                Vector2 d = Vector2.ClampMagnitude((at - moveCenter) / 61f, 1);
                // The first 0.16 of travel is a dead zone and the rest is rescaled to 0..1. For
                // example, a 40-unit drag gives 0.656, then (0.656 - 0.16) / 0.84 ≈ 0.59.
                Controls.Touch.move = d.magnitude < 0.16f ? Vector2.zero : d.normalized * Mathf.Clamp01((d.magnitude - 0.16f) / 0.84f);
            }
            if (id == aimFinger) Controls.Touch.aim = Vector2.ClampMagnitude((at - aimCenter) / 61f, 1);
        }
        void Refresh()
        {
            // Layout runs every refresh, so controls follow changes in screen size.
            Layout();
            var hero = game.hero;
            Vector2 moveHome = moveFinger >= 0 ? moveCenter : StickHome;
            stickBase.rectTransform.anchoredPosition = moveHome;
            // The knob travels at most 42 units from the stick centre, because move has a length
            // of at most 1.
            stickKnob.rectTransform.anchoredPosition = moveHome + Controls.Touch.move * 42;
            // Ability icons reload only when the hero kind changes; a missing sprite hides the
            // icon instead of showing a blank square.
            if (iconHero != hero.kind)
            {
                iconHero = hero.kind;
                fire.icon.sprite = Art.Ability(hero.kind, 0);
                fire.icon.enabled = fire.icon.sprite != null;
                fire.label.text = hero.kind == "codebreaker" ? "STRIKE" : "FIRE";
                for (int i = 0; i < 5; i++)
                {
                    skills[i].icon.sprite = Art.Ability(hero.kind, i + 1);
                    skills[i].icon.enabled = skills[i].icon.sprite != null;
                }
            }
            core.icon.sprite = Art.CoreIcon(hero.kind, hero.CoreSelected);
            core.icon.enabled = core.icon.sprite != null;
            for (int i = 0; i < 5; i++)
            {
                var s = skills[i];
                bool locked = !Hero.SkillUnlocked(hero.level, i);
                float cd = hero.cooldowns[i];
                bool canCast = !locked && hero.resource >= hero.stats.costs[i];
                s.icon.color = canCast ? Color.white : new Color(0.4f, 0.4f, 0.4f);
                // The text shows in priority order: the unlock level while locked, then the
                // remaining seconds rounded up, then "LOW" when the resource is short.
                s.cooldown.text = locked ? "LV " + GameData.SkillLevels[i] : cd > 0 ? Mathf.CeilToInt(cd) + "" : canCast ? "" : "LOW";
                s.ring.color = (i == 4 ? V.Hex("ff7a3d", 1f) : UI.Brass).A(0.85f);
            }
            fire.ring.color = V.Hex("ff7a3d", 1f);
            bool near = game.NearInteractable() != null;
            use.rect.gameObject.SetActive(near);
            potion.cooldown.text = "";
            potion.label.text = hero.potions + "";
        }
    }
}
