// Stand-in for uGUI's event system and the Input System's UI input module: selection, navigation, submit, pointer clicks (no Unity code).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

// The player stand-in prints the visible UI text for a person at a terminal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Player")]

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        internal virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        internal BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        internal EventSystem eventSystem { get; }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();
        /// <summary>
        /// Registers on Awake and leaves only on destroy, whereas Unity adds a raycaster in
        /// OnEnable and removes it in OnDisable. Raycast skips inactive ones instead.
        /// </summary>
        protected override void Awake() => all.Add(this);
        protected virtual void OnDestroy() => all.Remove(this);
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public enum EventTriggerType
    {
        PointerEnter, PointerClick, Select
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        internal static void Fire(GameObject go, EventTriggerType type, EventSystem es)
        {
            foreach (var c in go.components.ToArray())
                if (c is EventTrigger t && t.isActiveAndEnabled)
                    foreach (var e in t.triggers.ToArray())
                        if (e.eventID == type) EventSystem.Call(() => e.callback.Invoke(new BaseEventData(es)));
        }
    }

    /// <summary>Holds the selection; each frame its input module sends navigation, submit and pointer events.</summary>
    public class EventSystem : UIBehaviour
    {
        GameObject selected;
        bool selecting;

        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject => selected;
        public bool sendNavigationEvents { get; set; } = true;

        /// <summary>
        /// current is claimed only in Awake, and only when it is empty, so a system re-enabled
        /// after OnDisable does not become current again. Unity tracks enabled systems through
        /// OnEnable and OnDisable.
        /// </summary>
        protected override void Awake() { if (current == null) current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }
        protected virtual void OnDestroy() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            selecting = true;
            try
            {
                if (selected == this.selected) return;
                this.selected = selected;
                // Only EventTrigger Select entries fire on the new selection, and the old
                // selection gets nothing. Unity sends deselect to the previous object and select
                // to any ISelectHandler on the new one, a Selectable included.
                if (selected != null) EventTrigger.Fire(selected, EventTriggerType.Select, this);
            }
            finally { selecting = false; }
        }

        protected virtual void Update()
        {
            if (current != this) return;
            var module = GetComponent<InputSystemUIInputModule>();
            if (module != null && module.isActiveAndEnabled) module.Process(this);
        }

        // An exception in a UI callback is logged, as Unity's event dispatch does, and the frame goes on.
        internal static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Lifetime.Log(e); }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    /// <summary>
    /// Unity's default UI actions: navigate with the arrow keys, WASD, the d-pad or the left stick
    /// (first move at once, repeats after 0.5 s, then every 0.1 s); submit with Enter or the gamepad's
    /// south button; point and click with the mouse on the topmost raycast graphic.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        const float RepeatDelay = 0.5f, RepeatRate = 0.1f;
        bool actionsAssigned;
        Vector2 lastDirection;
        int moveCount;
        float lastMoveTime;
        readonly List<GameObject> hovered = new List<GameObject>();
        GameObject pressed, dragging;

        public void AssignDefaultActions() { actionsAssigned = true; }

        internal void Process(EventSystem es)
        {
            if (!actionsAssigned) return;
            Navigation(es);
            var mouse = Mouse.current;
            if (mouse != null) Pointer(es, mouse);
        }

        void Navigation(EventSystem es)
        {
            if (!es.sendNavigationEvents) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            Vector2 move = Vector2.zero;
            if (kb != null)
                move += new Vector2((kb[Key.RightArrow].isPressed || kb[Key.D].isPressed ? 1 : 0) - (kb[Key.LeftArrow].isPressed || kb[Key.A].isPressed ? 1 : 0),
                    (kb[Key.UpArrow].isPressed || kb[Key.W].isPressed ? 1 : 0) - (kb[Key.DownArrow].isPressed || kb[Key.S].isPressed ? 1 : 0));
            if (pad != null) move += pad.dpad.ReadValue() + pad.leftStick.ReadValue();
            Vector2 direction = Vector2.zero;
            if (Mathf.Abs(move.x) >= 0.5f || Mathf.Abs(move.y) >= 0.5f)
                direction = Mathf.Abs(move.x) > Mathf.Abs(move.y) ? new Vector2(Mathf.Sign(move.x), 0) : new Vector2(0, Mathf.Sign(move.y));
            if (direction != lastDirection) moveCount = 0;
            lastDirection = direction;
            if (direction != Vector2.zero)
            {
                float now = Time.unscaledTime;
                bool allow = moveCount == 0 || now > lastMoveTime + (moveCount > 1 ? RepeatRate : RepeatDelay);
                if (allow)
                {
                    moveCount++;
                    lastMoveTime = now;
                    var go = es.currentSelectedGameObject;
                    if (go != null && go.activeInHierarchy)
                        foreach (var c in go.components.ToArray())
                            if (c is Selectable s && s.isActiveAndEnabled) EventSystem.Call(() => s.OnMove(direction));
                }
            }
            else moveCount = 0;
            // Submit reaches only Button components, and there is no cancel action. Unity's
            // default actions also cancel with Escape, and submit reaches any ISubmitHandler, such
            // as a Toggle.
            bool submit = (kb != null && kb.enterKey.wasPressedThisFrame) || (pad != null && pad.buttonSouth.wasPressedThisFrame);
            var target = es.currentSelectedGameObject;
            if (submit && target != null && target.activeInHierarchy)
                foreach (var c in target.components.ToArray())
                    if (c is Button b && b.isActiveAndEnabled) EventSystem.Call(b.Press);
        }

        void Pointer(EventSystem es, Mouse mouse)
        {
            Vector2 at = mouse.position.ReadValue();
            var hit = Raycast(at);
            // Enter goes to each object newly under the pointer, from the hit up through its parents.
            var chain = new List<GameObject>();
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            // Only enter events are sent; objects the pointer leaves get no exit event, unlike
            // Unity.
            foreach (var go in chain) if (!hovered.Contains(go)) EventTrigger.Fire(go, EventTriggerType.PointerEnter, es);
            hovered.Clear();
            hovered.AddRange(chain);

            var left = mouse.leftButton;
            if (left.wasPressedThisFrame)
            {
                // Pressing elsewhere than the selection clears it; a selectable under the pointer takes it.
                var selectable = Handler(hit, c => c is Selectable || c is EventTrigger);
                if (selectable != es.currentSelectedGameObject) es.SetSelectedGameObject(null);
                if (selectable != null)
                    foreach (var c in selectable.components.ToArray())
                        if (c is Selectable s && s.isActiveAndEnabled) EventSystem.Call(() => s.OnPointerDown(at));
                pressed = Handler(hit, c => c is Button || c is EventTrigger) ?? selectable;
                // A ScrollRect under the press is recorded as dragged but never moves; only a
                // Slider follows the drag. Unity drags the ScrollRect's content as well.
                dragging = Handler(hit, c => c is Slider || c is ScrollRect);
            }
            else if (left.isPressed && dragging != null)
            {
                var slider = dragging.GetComponent<Slider>();
                if (slider != null) EventSystem.Call(() => slider.Drag(at));
            }
            if (left.wasReleasedThisFrame)
            {
                var click = Handler(hit, c => c is Button || c is EventTrigger);
                if (click != null && click == pressed)
                    foreach (var c in click.components.ToArray())
                        if (c is Button b && b.isActiveAndEnabled) EventSystem.Call(b.Press);
                pressed = dragging = null;
            }
        }

        // The nearest object from the hit upward with an active, enabled component that takes the event.
        static GameObject Handler(GameObject hit, Func<Component, bool> takes)
        {
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.components)
                    if (takes(c) && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        /// <summary>The topmost raycast-target graphic under a screen point, over canvases that have a GraphicRaycaster.</summary>
        internal static GameObject Raycast(Vector2 screen)
        {
            GameObject best = null;
            int bestOrder = int.MinValue;
            foreach (var r in BaseRaycaster.all.ToArray())
            {
                if (!(r is GraphicRaycaster) || r == null || !r.IsActive()) continue;
                var canvas = r.GetComponent<Canvas>();
                if (canvas == null || !canvas.enabled || !(r.transform is RectTransform root)) continue;
                GameObject top = null;
                Vector3 scale = root.lossyScale;
                Walk(root, root.rect, root.position, new Vector2(scale.x, scale.y), root.rotation != Quaternion.identity, screen, ref top);
                // Canvases rank only by sortingOrder, with a tie going to the later raycaster in
                // the list. Unity also weighs sorting layer and render order.
                if (top != null && (best == null || canvas.sortingOrder >= bestOrder)) { best = top; bestOrder = canvas.sortingOrder; }
            }
            return best;
        }

        // Draw order is depth first, so the last hit is on top. Masks clip their subtree; a group that
        // does not block raycasts hides its subtree. Rects are composed top-down (origin and scale);
        // below a rotation each rect is tested through its transform.
        static void Walk(RectTransform rt, Rect rect, Vector2 origin, Vector2 scale, bool rotated, Vector2 screen, ref GameObject top)
        {
            var go = rt.gameObject;
            if (!go.activeSelf) return;
            bool inside;
            if (rotated) inside = RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null);
            else
            {
                Vector2 a = origin + new Vector2(scale.x * rect.xMin, scale.y * rect.yMin), b = origin + new Vector2(scale.x * rect.xMax, scale.y * rect.yMax);
                inside = screen.x >= Mathf.Min(a.x, b.x) && screen.x < Mathf.Max(a.x, b.x) && screen.y >= Mathf.Min(a.y, b.y) && screen.y < Mathf.Max(a.y, b.y);
            }
            foreach (var c in go.components)
            {
                if ((c is Mask || c is RectMask2D) && ((Behaviour)c).enabled && !inside) return;
                if (c is CanvasGroup g && g.enabled && !g.blocksRaycasts) return;
            }
            foreach (var c in go.components)
                if (c is Graphic gr && gr.enabled && gr.raycastTarget && inside) top = go;
            foreach (var child in rt.children.ToArray())
            {
                if (!(child is RectTransform crt)) continue;
                Vector2 at = crt.PositionIn(rect);
                Vector3 s = crt.localScale;
                Walk(crt, crt.RectIn(rect), origin + new Vector2(scale.x * at.x, scale.y * at.y), new Vector2(scale.x * s.x, scale.y * s.y),
                    rotated || crt.localRotation != Quaternion.identity, screen, ref top);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>What a person would read on screen: the visible Text of active canvases, front canvas first, each top to bottom.</summary>
    static class ScreenText
    {
        internal static List<string> Lines()
        {
            var lines = new List<string>();
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var canvases = new List<Canvas>();
            foreach (var go in Lifetime.objects)
                if (!go.destroyed && go.transform.parent == null && go.activeInHierarchy && go.GetComponent<Canvas>() is Canvas c && c.enabled && go.transform is RectTransform)
                    canvases.Add(c);
            canvases.Sort((a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
            var corners = new Vector3[4];
            var screen = new Rect(0, 0, Screen.width, Screen.height);
            foreach (var canvas in canvases)
            {
                var found = new List<(float top, float x, string line)>();
                foreach (var t in canvas.GetComponentsInChildren<Text>())
                {
                    string text = TextGenerator.Clean(t.text, t.supportRichText).Replace("\n", " / ").Trim();
                    CanvasGroup.Read(t.transform, out _, out _, out float alpha);
                    if (!t.enabled || text.Length == 0 || t.color.a * alpha < 0.02f) continue;
                    t.rectTransform.GetWorldCorners(corners);
                    var box = Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
                    if (!Overlap(box, screen) || Clipped(t.transform, box)) continue;
                    var button = t.GetComponentInParentButton();
                    bool focus = selected != null && IsUnder(t.transform, selected.transform);
                    string label = button == null ? text : button.IsInteractable() ? "[" + text + "]" : "(" + text + ")";
                    var at = box.center;
                    found.Add((box.yMax, box.xMin, (focus ? "> " : "  ") + label + "  @" + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.y)));
                }
                if (found.Count == 0) continue;
                found.Sort((a, b) => a.top != b.top ? b.top.CompareTo(a.top) : a.x.CompareTo(b.x));
                lines.Add("-- " + canvas.name + " --");
                foreach (var f in found) lines.Add(f.line);
            }
            return lines;
        }

        static Button GetComponentInParentButton(this Text t)
        {
            for (var p = t.transform; p != null; p = p.parent)
                if (p.gameObject.GetComponent<Button>() is Button b && b.isActiveAndEnabled) return b;
            return null;
        }

        static bool Overlap(Rect a, Rect b) => a.xMax > b.xMin && a.xMin < b.xMax && a.yMax > b.yMin && a.yMin < b.yMax;

        static bool IsUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        // Hidden when a Mask or RectMask2D above it does not overlap it at all.
        static bool Clipped(Transform t, Rect box)
        {
            var corners = new Vector3[4];
            for (var p = t.parent; p != null; p = p.parent)
            {
                if (!(p is RectTransform rt)) continue;
                foreach (var c in p.gameObject.components)
                    if ((c is Mask || c is RectMask2D) && ((Behaviour)c).enabled)
                    {
                        rt.GetWorldCorners(corners);
                        if (!Overlap(Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y), box)) return true;
                    }
            }
            return false;
        }
    }
}
