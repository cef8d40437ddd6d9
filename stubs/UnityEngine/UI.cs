// Stand-in for Unity's uGUI package (com.unity.ugui): graphics, selectables, scrolling, scaling and layout (no Unity code).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Listeners can only be added here, with no RemoveListener or RemoveAllListeners as Unity's
    /// UnityEvent has.
    /// </summary>
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        internal void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        internal void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal Canvas canvas => rectTransform != null ? rectTransform.Canvas : null;
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Nothing is drawn, so type, the fill settings and preserveAspect only hold values, while
    /// Unity renders the sprite with them.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial360 }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        readonly TextGenerator layoutGenerator = new TextGenerator();
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;
        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator;

        public float pixelsPerUnit { get { var c = canvas; return c != null ? c.scaleFactor : 1f; } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = font, fontSize = fontSize, lineSpacing = 1f, richText = supportRichText, scaleFactor = pixelsPerUnit,
            textAnchor = alignment, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow, generationExtents = extents,
        };

        public float preferredWidth => layoutGenerator.GetPreferredWidth(text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public float preferredHeight => layoutGenerator.GetPreferredHeight(text, GetGenerationSettings(new Vector2(rectTransform.rect.width, 0))) / pixelsPerUnit;

        float ILayoutElement.Min(int axis) => 0;
        float ILayoutElement.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutElement.Flexible(int axis) => -1;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    /// <summary>Base of the controls the EventSystem selects, navigates between and presses.</summary>
    public class Selectable : UIBehaviour
    {
        static readonly List<Selectable> all = new List<Selectable>();
        bool interactableValue = true;
        /// <summary>
        /// The colours and targetGraphic are stored, but no tint is applied when the state changes,
        /// while Unity's Selectable tints its target graphic for the normal, highlighted, pressed,
        /// selected and disabled states.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get => interactableValue;
            set
            {
                if (interactableValue == value) return;
                interactableValue = value;
                var es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
            }
        }

        protected override void Awake() { all.Add(this); }
        protected virtual void OnDestroy() { all.Remove(this); }

        internal bool IsInteractable()
        {
            CanvasGroup.Read(transform, out _, out bool groups, out _);
            return interactableValue && groups;
        }

        internal virtual void OnMove(Vector2 dir) => Navigate(FindSelectable(dir));

        internal void Navigate(Selectable target)
        {
            if (target != null && target.IsActive()) EventSystem.current?.SetSelectedGameObject(target.gameObject);
        }

        // Unity's automatic navigation: the best-scoring interactable selectable whose centre lies in the
        // given direction from the edge of this one (score = distance along the direction / distance squared).
        internal Selectable FindSelectable(Vector2 dir)
        {
            var rt = transform as RectTransform;
            Vector2 edge = Vector2.zero;
            if (rt != null)
            {
                Rect r = rt.rect;
                Vector2 d = dir / Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
                edge = r.center + Axis.Mul(r.size, d * 0.5f);
            }
            Vector2 from = transform.TransformPoint(edge);
            Vector2 worldDir = dir.normalized;
            float best = float.NegativeInfinity;
            Selectable pick = null;
            foreach (var s in all)
            {
                if (s == this || s == null || !s.IsActive() || !s.IsInteractable()) continue;
                var srt = s.transform as RectTransform;
                Vector2 v = (Vector2)s.transform.TransformPoint(srt != null ? (Vector3)srt.rect.center : new Vector3(0, 0, 0)) - from;
                float dot = Vector2.Dot(worldDir, v);
                if (dot <= 0) continue;
                float score = dot / v.sqrMagnitude;
                if (score > best) { best = score; pick = s; }
            }
            return pick;
        }

        internal virtual void OnPointerDown(Vector2 screen)
        {
            if (IsInteractable()) EventSystem.current?.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        internal void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>
    /// There is no direction or wholeNumbers setting, so values are continuous and the fill always
    /// grows from the left, while Unity offers both settings.
    /// </summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float min, max = 1f, current;
        RectTransform fill, handle;
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public float minValue { get => min; set { min = value; Set(current, false); UpdateVisuals(); } }
        public float maxValue { get => max; set { max = value; Set(current, false); UpdateVisuals(); } }
        public float value { get => current; set => Set(value, true); }
        internal float normalizedValue => max - min == 0 ? 0 : Mathf.Clamp01((current - min) / (max - min));
        public RectTransform fillRect { get => fill; set { fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => handle; set { handle = value; UpdateVisuals(); } }

        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, min, max);
            if (current == v) return;
            current = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        // The fill stretches from the left to the value; the handle sits at the value.
        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (fill != null) { fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(n, 1); }
            if (handle != null) { handle.anchorMin = new Vector2(n, 0); handle.anchorMax = new Vector2(n, 1); }
        }

        // Left and right change the value by a tenth of the range; up and down navigate.
        internal override void OnMove(Vector2 dir)
        {
            if (dir.x != 0 && IsActive() && IsInteractable()) Set(current + Mathf.Sign(dir.x) * (max - min) * 0.1f, true);
            else if (dir.y != 0) base.OnMove(dir);
        }

        /// <summary>
        /// Pressing on the handle sets the value straight to the pointer, while Unity keeps the
        /// offset between the pointer and the handle so the handle does not jump.
        /// </summary>
        internal override void OnPointerDown(Vector2 screen)
        {
            base.OnPointerDown(screen);
            Drag(screen);
        }

        internal void Drag(Vector2 screen)
        {
            if (!IsActive() || !IsInteractable()) return;
            var area = handle != null && handle.parent is RectTransform h ? h : fill != null ? fill.parent as RectTransform : null;
            if (area == null || area.rect.width <= 0) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screen, null, out var local);
            Set(Mathf.Lerp(min, max, Mathf.Clamp01((local.x - area.rect.x) / area.rect.width)), true);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        /// <summary>
        /// movementType, scrollSensitivity and horizontal are only stored: nothing here drags,
        /// scrolls by wheel or springs back, which Unity's ScrollRect does with them.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // Vertical extent of the content in the view's space; content shorter than the view counts
        // as view-sized, growing away from its pivot, as uGUI does.
        void Bounds(out Rect view, out float contentMin, out float contentHeight)
        {
            view = View.rect;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            foreach (var c in corners) { float y = View.InverseTransformPoint(c).y; lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y); }
            contentMin = lo; contentHeight = hi - lo;
            float excess = view.height - contentHeight;
            if (excess > 0) { contentMin -= excess * content.pivot.y; contentHeight += excess; }
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0;
                Bounds(out var view, out float min, out float height);
                if (height <= view.height) return view.yMin > min ? 1 : 0;
                return (view.yMin - min) / (height - view.height);
            }
            set
            {
                if (content == null) return;
                Bounds(out var view, out float min, out float height);
                float target = view.yMin - value * (height - view.height);
                var p = content.anchoredPosition;
                if (Mathf.Abs(target - min) > 0.01f) content.anchoredPosition = new Vector2(p.x, p.y + target - min);
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    /// <summary>
    /// Nothing is drawn, so the effect colour and distance change no output, while Unity adds
    /// offset copies of the graphic's mesh.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    /// <summary>
    /// No clipping happens here and showMaskGraphic changes nothing, while Unity hides the children
    /// outside the mask's graphic.
    /// </summary>
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }

    /// <summary>Sets its root canvas's scale factor from the screen size each frame.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        static readonly List<CanvasScaler> all = new List<CanvasScaler>();
        ScaleMode mode;
        Vector2 reference = new Vector2(800, 600);
        ScreenMatchMode match;
        float matchValue;

        public ScaleMode uiScaleMode { get => mode; set { mode = value; Handle(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Handle(); } }
        public ScreenMatchMode screenMatchMode { get => match; set { match = value; Handle(); } }
        public float matchWidthOrHeight { get => matchValue; set { matchValue = Mathf.Clamp01(value); Handle(); } }

        protected override void Awake() { all.Add(this); Handle(); }
        protected virtual void OnDestroy() { all.Remove(this); }
        protected virtual void Update() => Handle();

        internal static void HandleAll() { foreach (var s in all.ToArray()) if (s.IsActive()) s.Handle(); }

        internal void Handle()
        {
            var canvas = GetComponent<Canvas>();
            var rt = transform as RectTransform;
            if (canvas == null || rt == null || rt.RootCanvasHere == null) return;
            // With ConstantPixelSize the factor is always 1, because this scaler has no
            // scaleFactor setting, while Unity uses the scaler's scaleFactor property in that
            // mode.
            float scale = 1f;
            if (mode == ScaleMode.ScaleWithScreenSize)
            {
                float w = Screen.width / reference.x, h = Screen.height / reference.y;
                switch (match)
                {
                    case ScreenMatchMode.MatchWidthOrHeight:
                        scale = (float)Math.Pow(2, Mathf.Lerp((float)Math.Log(w, 2), (float)Math.Log(h, 2), matchValue));
                        break;
                    case ScreenMatchMode.Expand: scale = Mathf.Min(w, h); break;
                    case ScreenMatchMode.Shrink: scale = Mathf.Max(w, h); break;
                }
            }
            canvas.scaleFactor = scale;
            if (rt.localScale.x != scale) rt.localScale = new Vector3(scale, scale, scale);
        }
    }

    public class GraphicRaycaster : BaseRaycaster { }

    public static class LayoutRebuilder
    {
        static readonly List<UIBehaviour> controllers = new List<UIBehaviour>();
        static int lastFrame = -1;

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Layout.Run(layoutRoot);

        internal static void Register(UIBehaviour c) => controllers.Add(c);
        internal static void Unregister(UIBehaviour c) => controllers.Remove(c);

        // Once a frame, after Update, the pending layout runs, as the canvas does before drawing.
        internal static void RunOncePerFrame()
        {
            // Layout runs every frame whether or not anything has changed, while Unity rebuilds
            // only rects that are marked dirty.
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            RunAll();
        }

        // Every active controller whose parent holds no controller roots a layout pass.
        internal static void RunAll()
        {
            var roots = new List<RectTransform>();
            foreach (var c in controllers.ToArray())
            {
                if (c == null || !c.IsActive() || !(c.transform is RectTransform rt)) continue;
                if (rt.parent is RectTransform p && Layout.HasController(p)) continue;
                if (!roots.Contains(rt)) roots.Add(rt);
            }
            foreach (var r in roots) Layout.Run(r);
        }
    }

    interface ILayoutElement
    {
        float Min(int axis);
        float Preferred(int axis);
        float Flexible(int axis);
    }

    interface ILayoutController
    {
        bool SelfController { get; }
        void SetLayout(int axis);
    }

    // uGUI's layout pass: widths top-down first, then heights top-down (so wrapped text measures at its final width).
    static class Layout
    {
        internal static void Run(RectTransform root)
        {
            if (root == null) return;
            Control(root, 0);
            Control(root, 1);
        }

        static List<ILayoutController> Controllers(RectTransform rt)
        {
            var list = new List<ILayoutController>();
            foreach (var c in rt.gameObject.components)
                if (c is ILayoutController lc && c is Behaviour b && b.isActiveAndEnabled) list.Add(lc);
            return list;
        }

        internal static bool HasController(RectTransform rt) => Controllers(rt).Count > 0;

        static void Control(RectTransform rt, int axis)
        {
            var list = Controllers(rt);
            if (list.Count == 0) return;
            foreach (var c in list) if (c.SelfController) c.SetLayout(axis);
            foreach (var c in list) if (!c.SelfController) c.SetLayout(axis);
            foreach (var child in rt.children.ToArray()) if (child is RectTransform crt) Control(crt, axis);
        }

        /// <summary>
        /// No layout priority is used: the largest non-negative value among all active elements
        /// wins, whereas Unity first keeps only the elements with the highest layoutPriority.
        /// </summary>
        static float Property(RectTransform rt, Func<ILayoutElement, float> read, float fallback)
        {
            float best = fallback;
            bool found = false;
            foreach (var c in rt.gameObject.components)
            {
                if (!(c is ILayoutElement e) || !(c is Behaviour b) || !b.isActiveAndEnabled) continue;
                float v = read(e);
                if (v < 0) continue;
                best = found ? Mathf.Max(best, v) : v;
                found = true;
            }
            return best;
        }

        internal static float Min(RectTransform rt, int axis) => Property(rt, e => e.Min(axis), 0);
        internal static float Preferred(RectTransform rt, int axis) => Mathf.Max(Min(rt, axis), Property(rt, e => e.Preferred(axis), 0));
        internal static float Flexible(RectTransform rt, int axis) => Property(rt, e => e.Flexible(axis), 0);
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        internal TextAnchor childAlignment = TextAnchor.UpperLeft;

        protected override void Awake() => LayoutRebuilder.Register(this);
        protected virtual void OnDestroy() => LayoutRebuilder.Unregister(this);
        protected virtual void LateUpdate() => LayoutRebuilder.RunOncePerFrame();

        internal RectTransform RectTransform => transform as RectTransform;

        /// <summary>
        /// Every active child takes part, while Unity also skips children whose LayoutElement sets
        /// ignoreLayout.
        /// </summary>
        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (var c in RectTransform.children) if (c is RectTransform rt && rt.gameObject.activeInHierarchy) list.Add(rt);
            return list;
        }

        internal float AlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        internal float StartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = Axis.Get(RectTransform.rect.size, axis) - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * AlignmentOnAxis(axis);
        }

        internal abstract void Totals(int axis, out float min, out float preferred, out float flexible);
        internal abstract void SetChildren(int axis);

        float ILayoutElement.Min(int axis) { Totals(axis, out float m, out _, out _); return m; }
        float ILayoutElement.Preferred(int axis) { Totals(axis, out _, out float p, out _); return p; }
        float ILayoutElement.Flexible(int axis) { Totals(axis, out _, out _, out float f); return f; }
        bool ILayoutController.SelfController => false;
        void ILayoutController.SetLayout(int axis) => SetChildren(axis);

        internal static void SetChildAlongAxis(RectTransform rt, int axis, float pos, float size) =>
            rt.SetInsetAndSizeFromParentEdge(axis, axis == 1, pos, size);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        internal float spacing = 0;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract bool IsVertical { get; }

        void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            if (!control) { min = preferred = Axis.Get(child.sizeDelta, axis); flexible = 0; }
            else { min = Layout.Min(child, axis); preferred = Layout.Preferred(child, axis); flexible = Layout.Flexible(child, axis); }
            if (expand) flexible = Mathf.Max(flexible, 1);
        }

        internal override void Totals(int axis, out float totalMin, out float totalPreferred, out float totalFlexible)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool alongOther = IsVertical ^ (axis == 1);
            totalMin = totalPreferred = pad; totalFlexible = 0;
            var children = Children();
            foreach (var child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                if (alongOther)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else { totalMin += min + spacing; totalPreferred += preferred + spacing; totalFlexible += flexible; }
            }
            if (!alongOther && children.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
        }

        internal override void SetChildren(int axis)
        {
            float size = Axis.Get(RectTransform.rect.size, axis);
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float align = AlignmentOnAxis(axis);
            bool alongOther = IsVertical ^ (axis == 1);
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            var children = Children();
            if (alongOther)
            {
                float inner = size - pad;
                foreach (var child in children)
                {
                    ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(inner, min, flexible > 0 ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - Axis.Get(child.sizeDelta, axis)) * align, Axis.Get(child.sizeDelta, axis));
                }
                return;
            }
            Totals(axis, out float totalMin, out float totalPreferred, out float totalFlexible);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMultiplier = 0, surplus = size - totalPreferred;
            if (surplus > 0)
            {
                if (totalFlexible == 0) pos = StartOffset(axis, totalPreferred - pad);
                else flexMultiplier = surplus / totalFlexible;
            }
            float lerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0;
            foreach (var child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * flexMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - Axis.Get(child.sizeDelta, axis)) * align, Axis.Get(child.sizeDelta, axis));
                pos += childSize + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        internal FitMode horizontalFit = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; }

        protected override void Awake() => LayoutRebuilder.Register(this);
        protected virtual void OnDestroy() => LayoutRebuilder.Unregister(this);
        protected virtual void LateUpdate() => LayoutRebuilder.RunOncePerFrame();

        bool ILayoutController.SelfController => true;
        void ILayoutController.SetLayout(int axis)
        {
            var fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained || !(transform is RectTransform rt)) return;
            rt.SetSizeWithCurrentAnchors(axis, fit == FitMode.MinSize ? Layout.Min(rt, axis) : Layout.Preferred(rt, axis));
        }
    }

    public class AspectRatioFitter : UIBehaviour, ILayoutController
    {
        /// <summary>
        /// Unity's WidthControlsHeight and HeightControlsWidth modes are absent, so these enum
        /// numbers differ from Unity's, where FitInParent is 3 and EnvelopeParent is 4.
        /// </summary>
        public enum AspectMode { None, FitInParent, EnvelopeParent }
        AspectMode mode;
        float ratio = 1f;
        public AspectMode aspectMode { get => mode; set { mode = value; UpdateRect(); } }
        public float aspectRatio { get => ratio; set { ratio = value; UpdateRect(); } }

        protected override void Awake() => LayoutRebuilder.Register(this);
        protected virtual void OnDestroy() => LayoutRebuilder.Unregister(this);
        protected virtual void LateUpdate() => LayoutRebuilder.RunOncePerFrame();

        bool ILayoutController.SelfController => true;
        void ILayoutController.SetLayout(int axis) { if (axis == 0) UpdateRect(); }

        // Fit and envelope: stretch over the parent, then grow or shrink one side to keep the ratio.
        void UpdateRect()
        {
            if (!(transform is RectTransform rt) || !(rt.parent is RectTransform parent)) return;
            if (mode != AspectMode.FitInParent && mode != AspectMode.EnvelopeParent) return;
            Vector2 size = parent.rect.size;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
            Vector2 delta = Vector2.zero;
            if ((size.y * ratio < size.x) ^ (mode == AspectMode.FitInParent)) delta.y = size.x / ratio - size.y;
            else delta.x = size.y * ratio - size.x;
            rt.sizeDelta = delta;
        }
    }
}
