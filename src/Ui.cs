/*
 * Static uGUI factory and extension helpers that build canvases, rects, images, text, buttons,
 * sliders and bars in code and share one colour palette. Most builders go through Rect for a named
 * child object, and Image and Text set defaults such as raycast off and the font. Layout
 * extensions return the same RectTransform so calls can chain, while the effect helpers return the
 * graphic. The conversion helpers map world or screen points into a canvas's local space.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// Small uGUI factory that builds canvases, images, text, buttons, sliders and bars in code.
    /// </summary>
    public static class UI
    {
        public static readonly Color Ink = V.Hex("100e0c", 1f);
        public static readonly Color Paper = V.Hex("e6dbc5", 1f);
        public static readonly Color Muted = V.Hex("a59c8b", 1f);
        public static readonly Color Brass = V.Hex("a4916f", 1f);
        public static readonly Color Red = V.Hex("c43e44", 1f);
        public static readonly Color Gold = new(0.88f, 0.7f, 0.42f);
        public static readonly Color Panel = new(0.035f, 0.032f, 0.04f, 0.94f);

        public static Canvas Canvas(string name, int order, Transform parent = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // UI canvases are laid out against 1440x900 and scale by an even blend of width and
            // height. The GraphicRaycaster lets their buttons and sliders receive pointer events.
            scaler.referenceResolution = new Vector2(1440, 900);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name = "Node")
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the child's local position, rotation and scale instead of
            // keeping its world placement.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 position, Vector2 size,
            Vector2? pivot = null)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            // Without an explicit pivot, the pivot equals the anchor, so the position is an offset
            // from that same anchor point.
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        public static RectTransform Place(this Transform t, Vector2 anchor, Vector2 position, Vector2 size,
            Vector2? pivot = null) => Place((RectTransform)t, anchor, position, size, pivot);

        /// <summary>
        /// Stretches to the parent with equal margins; a negative inset grows the rect beyond the
        /// parent.
        /// </summary>
        public static RectTransform Fill(this RectTransform rt, float inset = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Image(Transform parent, Sprite sprite, Color color, string name = "Image", bool raycast = false)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            // A null sprite falls back to the shared square sprite. Raycasting is off unless asked
            // for, so most images never block input.
            img.sprite = sprite ?? Art.Square;
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        public static Text Text(Transform parent, string value, int size, Color color,
            TextAnchor align = TextAnchor.MiddleLeft, bool heading = false, string name = "Text")
        {
            var t = Rect(parent, name).gameObject.AddComponent<Text>();
            t.font = heading ? Art.Heading : Art.Body;
            t.text = value;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            // Text wraps at the rect's width but may spill past its height.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = true;
            return t;
        }

        public static T Shadowed<T>(this T graphic, float distance = 1.5f, float alpha = 0.9f) where T : Graphic
        {
            var s = graphic.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0, 0, 0, alpha);
            // The shadow is offset right and down by the same distance.
            s.effectDistance = new Vector2(distance, -distance);
            return graphic;
        }

        public static T Outlined<T>(this T graphic, Color? color = null, float distance = 1.5f) where T : Graphic
        {
            var o = graphic.gameObject.AddComponent<Outline>();
            o.effectColor = color ?? new Color(0, 0, 0, 0.8f);
            o.effectDistance = new Vector2(distance, -distance);
            return graphic;
        }

        /// <summary>A dark square panel with a faint gold outline.</summary>
        public static Image PanelBox(Transform parent, Color? color = null, string name = "Panel")
        {
            // Panels take raycasts, so clicks on them do not reach whatever lies underneath.
            var box = Image(parent, Art.Square, color ?? Panel, name, true);
            box.Outlined(new Color(Gold.r, Gold.g, Gold.b, 0.35f));
            return box;
        }

        public static Button Button(Transform parent, string label, Action onClick, int size = 22, string name = "Button")
        {
            // The image is white so each button state colour in the ColorBlock shows as its own
            // tint.
            var box = Image(parent, Art.Square, Color.white, name, true);
            box.Outlined(new Color(Gold.r, Gold.g, Gold.b, 0.55f));
            var b = box.gameObject.AddComponent<Button>();
            var colors = b.colors;
            colors.normalColor = new Color(0.06f, 0.05f, 0.045f, 0.95f);
            colors.highlightedColor = new Color(0.24f, 0.13f, 0.07f, 0.98f);
            colors.selectedColor = new Color(0.24f, 0.13f, 0.07f, 0.98f);
            colors.pressedColor = new Color(0.36f, 0.2f, 0.08f, 1f);
            colors.disabledColor = new Color(0.05f, 0.05f, 0.05f, 0.6f);
            colors.colorMultiplier = 1;
            colors.fadeDuration = 0.08f;
            b.colors = colors;
            var txt = Text(box.transform, label, size, Gold, TextAnchor.MiddleCenter);
            txt.rectTransform.Fill(6);
            txt.Shadowed(1, 0.8f);
            // Every click plays the shared "click" sound before the handler runs; a null handler
            // only plays the sound.
            b.onClick.AddListener(() =>
            {
                Game.I.sound.Play("click");
                onClick?.Invoke();
            });
            return b;
        }

        public static void SetLabel(this Button button, string label)
        {
            // Finds the first Text component on the button or its children; does nothing if there
            // is none.
            var t = button.GetComponentInChildren<Text>();
            if (t != null) t.text = label;
        }

        /// <summary>Horizontal slider; `onChange` receives 0..1.</summary>
        public static Slider Slider(Transform parent, float value, Action<float> onChange, string name = "Slider")
        {
            var root = Rect(parent, name);
            var slider = root.gameObject.AddComponent<Slider>();
            var back = Image(root, Art.Square, new Color(0.12f, 0.1f, 0.09f, 1f), "Background", true);
            // The track and the fill area cover only the middle 30% of the slider's height.
            back.rectTransform.anchorMin = new Vector2(0, 0.35f);
            back.rectTransform.anchorMax = new Vector2(1, 0.65f);
            back.rectTransform.offsetMin = back.rectTransform.offsetMax = Vector2.zero;
            var area = Rect(root, "Fill Area");
            area.anchorMin = new Vector2(0, 0.35f);
            area.anchorMax = new Vector2(1, 0.65f);
            area.offsetMin = area.offsetMax = Vector2.zero;
            var fill = Image(area, Art.Square, Gold.Darken(0.2f), "Fill");
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
            var slide = Rect(root, "Handle Slide Area");
            slide.Fill();
            // The handle area is inset 8 units on each side so the 20-unit handle stays inside the
            // track at 0 and 1.
            slide.offsetMin = new Vector2(8, 0);
            slide.offsetMax = new Vector2(-8, 0);
            var handle = Image(slide, Art.Disc, Gold, "Handle", true);
            handle.rectTransform.sizeDelta = new Vector2(20, 0);
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = 0;
            slider.maxValue = 1;
            // The value is set before the listener is added, so onChange is not called for the
            // starting value.
            slider.value = value;
            slider.onValueChanged.AddListener(v => onChange?.Invoke(v));
            return slider;
        }

        /// <summary>Bar widget: a background plus a horizontally filled inner image driven by its fill amount.</summary>
        public static Image Bar(Transform parent, Color back, Color fill, out Image fillImage, string name = "Bar")
        {
            var bg = Image(parent, Art.Square, back, name);
            fillImage = Image(bg.transform, Art.Square, fill, "Fill");
            fillImage.rectTransform.Fill();
            // The fill image is cut from the left by its fillAmount in 0..1. For example, 0.25
            // shows the left quarter.
            fillImage.type = UnityEngine.UI.Image.Type.Filled;
            fillImage.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            fillImage.fillOrigin = 0;
            return bg;
        }

        /// <summary>Convert a world position to canvas space so billboards can live on the HUD layer.</summary>
        public static Vector2 WorldToCanvas(RectTransform canvas, Camera cam, Vector2 world)
        {
            Vector3 sp = cam.WorldToScreenPoint(world);
            // A null camera is the one used for screen-space overlay canvases. The result is
            // measured from the canvas rect's pivot.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, sp, null, out var local);
            return local;
        }

        public static Vector2 ScreenToCanvas(RectTransform canvas, Vector2 screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, screen, null, out var local);
            return local;
        }
    }
}
