// Stand-in for the Unity engine: RectTransform, canvases and text measurement (no Unity code).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>
    /// A transform placed inside its parent's rect: localPosition follows from the anchors, pivot and
    /// anchoredPosition. A root canvas covers the screen, divided by its scaler's factor.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 pivotValue = new Vector2(0.5f, 0.5f), anchoredValue, sizeDeltaValue = new Vector2(100, 100);
        float depth;

        public RectTransform() { }

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 anchoredPosition { get => anchoredValue; set => anchoredValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }

        public Vector2 offsetMin
        {
            get => anchoredValue - Axis.Mul(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDeltaValue -= offset;
                anchoredValue += Axis.Mul(offset, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredValue + Axis.Mul(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDeltaValue += offset;
                anchoredValue += Axis.Mul(offset, pivotValue);
            }
        }

        internal Canvas RootCanvasHere
        {
            get
            {
                if (parentValue is RectTransform) return null;
                var c = gameObject.GetComponent<Canvas>();
                return c != null && c.enabled ? c : null;
            }
        }

        Rect ParentRect => parentValue is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size;
                var canvas = RootCanvasHere;
                if (canvas != null)
                {
                    // The scaler is asked first, so the size and the scale always follow the same screen.
                    var scaler = gameObject.GetComponent<CanvasScaler>();
                    if (scaler != null && scaler.IsActive()) scaler.Handle();
                    size = new Vector2(Screen.width, Screen.height) / canvas.scaleFactor;
                }
                else return RectIn(ParentRect);
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        // The rect and the local position inside a given parent rect (the raycaster walks down with these).
        internal Rect RectIn(Rect parent)
        {
            Vector2 size = Axis.Mul(parent.size, anchorMaxValue - anchorMinValue) + sizeDeltaValue;
            return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
        }

        internal Vector2 PositionIn(Rect parent) => AnchorReference(parent) + anchoredValue;

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvasHere != null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, depth);
                Vector2 at = PositionIn(ParentRect);
                return new Vector3(at.x, at.y, depth);
            }
            set
            {
                depth = value.z;
                if (RootCanvasHere != null) return;
                Rect p = ParentRect;
                anchoredValue = new Vector2(value.x, value.y) - AnchorReference(p);
            }
        }

        // Where the pivot sits with a zero anchoredPosition: the anchors' box, interpolated by the pivot.
        Vector2 AnchorReference(Rect p) => p.position + Axis.Mul(p.size, anchorMinValue + Axis.Mul(anchorMaxValue - anchorMinValue, pivotValue));

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        // Layout helpers used by the layout controllers.
        internal void SetSizeWithCurrentAnchors(int axis, float size) =>
            sizeDeltaValue = Axis.With(sizeDeltaValue, axis, size - Axis.Get(ParentRect.size, axis) * (Axis.Get(anchorMaxValue, axis) - Axis.Get(anchorMinValue, axis)));

        internal void SetInsetAndSizeFromParentEdge(int axis, bool fromEnd, float inset, float size)
        {
            float anchor = fromEnd ? 1 : 0, pivotAt = Axis.Get(pivotValue, axis);
            anchorMinValue = Axis.With(anchorMinValue, axis, anchor);
            anchorMaxValue = Axis.With(anchorMaxValue, axis, anchor);
            sizeDeltaValue = Axis.With(sizeDeltaValue, axis, size);
            anchoredValue = Axis.With(anchoredValue, axis, fromEnd ? -inset - size * (1 - pivotAt) : inset + size * pivotAt);
        }

        internal Canvas Canvas
        {
            get
            {
                Canvas found = null;
                for (Transform t = this; t != null; t = t.parentValue)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null && c.enabled) found = c;
                }
                return found;
            }
        }
    }

    // Per-axis access to vectors for the layout code (0 = x, 1 = y).
    static class Axis
    {
        internal static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        internal static Vector2 With(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }
        internal static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;

        /// <summary>Applies the scalers and runs every pending layout, as Unity does before drawing.</summary>
        public static void ForceUpdateCanvases()
        {
            CanvasScaler.HandleAll();
            LayoutRebuilder.RunAll();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        // The groups from this object up: whether raycasts reach it, whether it is interactable, and its alpha.
        internal static void Read(Transform t, out bool blocks, out bool interactive, out float alpha)
        {
            blocks = interactive = true; alpha = 1f;
            // Every enabled group up to the root takes part; Unity's ignoreParentGroups, which
            // ends the walk at a group, has no counterpart in this stub.
            for (; t != null; t = t.parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                blocks &= g.blocksRaycasts; interactive &= g.interactable; alpha *= g.alpha;
            }
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases live in screen pixels, so a screen point is already in world space.
        static Vector3 World(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector3 p = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            if (cam != null) { p = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0)); p.z = rect.position.z; }
            return p;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            if (rect == null) return false;
            return rect.rect.Contains((Vector2)rect.InverseTransformPoint(World(rect, screenPoint, cam)));
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            localPoint = rect.InverseTransformPoint(World(rect, screenPoint, cam));
            // Always true for a non-null rect, whereas Unity returns false when the screen ray
            // misses the rect's plane.
            return true;
        }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal int left, right, top, bottom;
        internal int horizontal => left + right;
        internal int vertical => top + bottom;
    }

    public struct TextGenerationSettings
    {
        internal Font font;
        internal int fontSize;
        internal float lineSpacing;
        internal bool richText;
        internal float scaleFactor;
        internal TextAnchor textAnchor;
        internal HorizontalWrapMode horizontalOverflow;
        internal VerticalWrapMode verticalOverflow;
        internal Vector2 generationExtents;
    }

    /// <summary>
    /// A deterministic measure standing in for font metrics: fixed advance widths per character class
    /// and a line height of 1.15 em; word wrap at spaces; rich-text tags take no room.
    /// </summary>
    public sealed class TextGenerator
    {
        const float LineHeight = 1.15f;

        internal float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float widest = 0;
            foreach (var line in Clean(str, settings.richText).Split('\n')) widest = Math.Max(widest, Width(line, settings.fontSize));
            return widest * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            string text = Clean(str, settings.richText);
            if (text.Length == 0) return 0;
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x : 0;
            int lines = 0;
            foreach (var line in text.Split('\n')) lines += Lines(line, settings.fontSize, wrap);
            float spacing = settings.lineSpacing > 0 ? settings.lineSpacing : 1f;
            return lines * settings.fontSize * LineHeight * spacing * Scale(settings);
        }

        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0 ? s.scaleFactor : 1f;

        internal static string Clean(string s, bool rich)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (!rich || s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i);
                    if (end > i && IsTag(s.Substring(i + 1, end - i - 1))) { i = end; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static bool IsTag(string body)
        {
            string b = body.TrimStart('/');
            int eq = b.IndexOf('=');
            string name = eq >= 0 ? b.Substring(0, eq) : b;
            return name == "b" || name == "i" || name == "size" || name == "color" || name == "material" || name == "quad";
        }

        static float Advance(char c)
        {
            if (c == ' ' || "il.,:;'!|Ijt()[]".IndexOf(c) >= 0) return 0.28f;
            if (c >= 'A' && c <= 'Z' || c == 'm' || c == 'w' || c == 'M' || c == 'W') return 0.67f;
            if (c >= '0' && c <= '9') return 0.56f;
            if (c < 128) return 0.52f;
            return 0.6f;
        }

        static float Width(string s, int size)
        {
            float w = 0;
            foreach (char c in s) w += Advance(c);
            return w * size;
        }

        // Greedy word wrap; a word wider than the line breaks between characters.
        static int Lines(string paragraph, int size, float wrap)
        {
            if (wrap <= 0) return 1;
            int lines = 1;
            float x = 0, space = Advance(' ') * size;
            foreach (var word in paragraph.Split(' '))
            {
                float w = Width(word, size);
                float need = x > 0 ? x + space + w : w;
                if (need <= wrap + 0.001f) { x = need; continue; }
                if (x > 0) { lines++; x = 0; }
                if (w <= wrap + 0.001f) { x = w; continue; }
                foreach (char c in word)
                {
                    float a = Advance(c) * size;
                    if (x > 0 && x + a > wrap + 0.001f) { lines++; x = 0; }
                    x += a;
                }
            }
            return lines;
        }
    }
}
