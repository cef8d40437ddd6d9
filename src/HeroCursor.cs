using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// A pointer in the chosen hero's accent colour that replaces the system cursor while the mouse
    /// is in use. Prefs.heroCursors switches it and Prefs.cursorSize sets its size in screen pixels.
    /// </summary>
    public class HeroCursor : MonoBehaviour
    {
        Game game;
        RectTransform root;
        Image arrow;
        string tinted = "";
        static Sprite shape;

        /// <summary>
        /// Its own unscaled overlay canvas above every menu, so canvas units are screen pixels; it
        /// has no raycaster and never takes a click.
        /// </summary>
        public static HeroCursor Create(Game game)
        {
            var go = new GameObject("HeroCursor", typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;
            var self = go.AddComponent<HeroCursor>();
            self.game = game;
            self.root = (RectTransform)go.transform;
            self.arrow = UI.Image(go.transform, Shape, Color.white, "Arrow");
            self.arrow.Outlined(new Color(0, 0, 0, 0.85f), 1f);
            self.Refresh();
            return self;
        }

        void Update() => Refresh();

        void Refresh()
        {
            var mouse = Mouse.current;
            bool shown = Prefs.heroCursors && mouse != null && !Controls.UsingPad;
            arrow.gameObject.SetActive(shown);
            Cursor.visible = !shown;
            if (!shown) return;
            if (tinted != game.chosen)
            {
                tinted = game.chosen;
                arrow.color = GameData.Classes.TryGetValue(tinted, out var c) ? c.accent : UI.Gold;
            }
            // The tip is the top-left corner, placed on the pointer.
            arrow.rectTransform.Place(new Vector2(0.5f, 0.5f), UI.ScreenToCanvas(root, mouse.position.ReadValue()),
                Vector2.one * Prefs.cursorSize, new Vector2(0, 1));
        }

        /// <summary>A white arrow pointing up and left, tinted per hero.</summary>
        static Sprite Shape
        {
            get
            {
                if (shape != null) return shape;
                const int size = 64;
                var px = new Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Distance from the top-left tip, with rows counted downward.
                        float u = x + 0.5f, v = size - y - 0.5f;
                        var p = new Vector2(u, v);
                        bool head = u <= v * 0.75f && v + u * 0.6f <= size * 0.78f;
                        bool tail = Vector2.Distance(p, V.ClosestOnSegment(p, new Vector2(size * 0.2f, size * 0.5f), new Vector2(size * 0.42f, size * 0.95f))) < 4.5f;
                        if (head || tail) px[y * size + x] = Color.white;
                    }
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                tex.SetPixels(px); tex.Apply();
                return shape = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0, 1), 1f);
            }
        }
    }
}
