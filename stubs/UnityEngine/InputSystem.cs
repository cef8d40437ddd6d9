// Stand-in for Unity's Input System package (com.unity.inputsystem): devices holding real state, fed by queued state events.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;
        internal ReadOnlyArray(TValue[] array) { items = array; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string name) { this.name = name; }
        internal string name { get; }
        internal InputDevice device { get; set; }
        // Starts a new update: the current value becomes the previous one.
        internal virtual void Advance() { }
        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name) : base(name) { }
        public abstract TValue ReadValue();
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();
        static readonly List<(InputDevice device, object state)> queue = new List<(InputDevice, object)>();

        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            device.added = true;
            devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            device.added = false;
            devices.Remove(device);
            queue.RemoveAll(e => e.device == device);
            device.OnRemoved();
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // A state queued for a device that is not added is silently dropped in this stub,
            // whereas the package throws an InvalidOperationException for a device that has not
            // been added to the system.
            if (device.added) queue.Add((device, state));
        }

        /// <summary>Edges are against the previous Update: every control first takes its current value as previous, then the queued states apply in order.</summary>
        public static void Update()
        {
            foreach (var d in devices) d.Advance();
            var events = queue.ToArray();
            queue.Clear();
            foreach (var (device, state) in events)
                if (device.added) { device.Apply(state); device.MakeCurrent(); }
        }

        internal static void Reset()
        {
            foreach (var d in devices.ToArray()) RemoveDevice(d);
            queue.Clear();
        }
    }

    public class InputDevice : InputControl
    {
        readonly List<InputControl> controls = new List<InputControl>();
        InputControl[] controlArray;

        public InputDevice() : base("device") { }
        public bool added { get; internal set; }
        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(controlArray ??= controls.ToArray());

        internal T Add<T>(T control) where T : InputControl
        {
            control.device = this;
            controls.Add(control);
            controlArray = null;
            return control;
        }

        internal override void Advance() { foreach (var c in controls) c.Advance(); }
        internal virtual void Apply(object state) { }
        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        readonly ButtonControl[] bits;

        public Gamepad()
        {
            dpad = new DpadControl("dpad", this);
            buttonNorth = Add(new ButtonControl("buttonNorth"));
            buttonEast = Add(new ButtonControl("buttonEast"));
            buttonSouth = Add(new ButtonControl("buttonSouth"));
            buttonWest = Add(new ButtonControl("buttonWest"));
            var leftStickPress = Add(new ButtonControl("leftStickPress"));
            var rightStickPress = Add(new ButtonControl("rightStickPress"));
            leftShoulder = Add(new ButtonControl("leftShoulder"));
            rightShoulder = Add(new ButtonControl("rightShoulder"));
            startButton = Add(new ButtonControl("start"));
            selectButton = Add(new ButtonControl("select"));
            leftTrigger = Add(new ButtonControl("leftTrigger"));
            rightTrigger = Add(new ButtonControl("rightTrigger"));
            leftStick = new StickControl("leftStick", this);
            rightStick = new StickControl("rightStick", this);
            // Indexed by GamepadButton bit number.
            bits = new[] { dpad.up, dpad.down, dpad.left, dpad.right, buttonNorth, buttonEast, buttonSouth, buttonWest,
                leftStickPress, rightStickPress, leftShoulder, rightShoulder, startButton, selectButton };
        }

        /// <summary>
        /// Does nothing in this stub, and ResetHaptics below likewise; in the package these send
        /// rumble commands to the device.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
        public void ResetHaptics() { }

        internal override void Apply(object state)
        {
            if (!(state is GamepadState s)) return;
            for (int i = 0; i < bits.Length; i++) bits[i].value = (s.buttons & (1u << i)) != 0 ? 1f : 0f;
            dpad.Refresh();
            leftStick.Set(s.leftStick);
            rightStick.Set(s.rightStick);
            leftTrigger.value = s.leftTrigger;
            rightTrigger.value = s.rightTrigger;
        }

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
    }

    public class Keyboard : InputDevice
    {
        const int KeyCount = (int)Key.F24;
        public static Keyboard current { get; private set; }
        readonly KeyControl[] keys = new KeyControl[KeyCount];
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }

        public Keyboard()
        {
            anyKey = Add(new AnyKeyControl());
            for (int i = 0; i < KeyCount; i++) keys[i] = Add(new KeyControl((Key)(i + 1)));
            shiftKey = Add(new ButtonControl("shift"));
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key - 1;
                if (i < 0 || i >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[i];
            }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl iKey => this[Key.I];
        public KeyControl kKey => this[Key.K];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl xKey => this[Key.X];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];

        internal override void Apply(object state)
        {
            if (!(state is KeyboardState s)) return;
            bool any = false;
            for (int i = 0; i < KeyCount; i++) { bool down = s.Get((Key)(i + 1)); keys[i].value = down ? 1f : 0f; any |= down; }
            anyKey.value = any ? 1f : 0f;
            shiftKey.value = s.Get(Key.LeftShift) || s.Get(Key.RightShift) ? 1f : 0f;
        }

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Pointer() { position = Add(new Vector2Control("position")); }
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; private set; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        readonly ButtonControl[] buttons;

        public Mouse()
        {
            leftButton = Add(new ButtonControl("leftButton"));
            rightButton = Add(new ButtonControl("rightButton"));
            middleButton = Add(new ButtonControl("middleButton"));
            forwardButton = Add(new ButtonControl("forwardButton"));
            backButton = Add(new ButtonControl("backButton"));
            buttons = new[] { leftButton, rightButton, middleButton, forwardButton, backButton };
        }

        internal override void Apply(object state)
        {
            if (!(state is MouseState s)) return;
            position.value = s.position;
            for (int i = 0; i < buttons.Length; i++) buttons[i].value = (s.buttons & (1 << i)) != 0 ? 1f : 0f;
        }

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
    }

    /// <summary>
    /// This stub does not override Apply, so queued state events leave every touch's press,
    /// position and touchId, and the pointer position, unchanged; the package's Touchscreen updates
    /// its touches from queued touch state events.
    /// </summary>
    public class Touchscreen : Pointer
    {
        public static Touchscreen current { get; private set; }
        readonly TouchControl[] touchArray = new TouchControl[10];
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(touchArray);

        public Touchscreen() { for (int i = 0; i < touchArray.Length; i++) touchArray[i] = new TouchControl("touch" + i, this); }

        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
    }

    /// <summary>The Input System's key names and numbering.</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
        F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal const float PressPoint = 0.5f;
        internal float value, previous;
        internal ButtonControl(string name) : base(name) { }
        public override float ReadValue() => value;
        public bool isPressed => value >= PressPoint;
        public bool wasPressedThisFrame => value >= PressPoint && previous < PressPoint;
        public bool wasReleasedThisFrame => value < PressPoint && previous >= PressPoint;
        internal override void Advance() => previous = value;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) : base(key.ToString()) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl() : base("anyKey") { }
    }

    public class TouchPressControl : ButtonControl
    {
        internal TouchPressControl(string name) : base(name) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        internal Vector2Control(string name) : base(name) { }
        public override Vector2 ReadValue() => value;
    }

    /// <summary>A stick with its four directions readable as buttons, as the package exposes them.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal StickControl(string name, InputDevice device) : base(name)
        {
            device.Add(this);
            up = device.Add(new ButtonControl(name + "/up"));
            down = device.Add(new ButtonControl(name + "/down"));
            left = device.Add(new ButtonControl(name + "/left"));
            right = device.Add(new ButtonControl(name + "/right"));
        }

        internal void Set(Vector2 v)
        {
            value = v;
            up.value = Mathf.Clamp01(v.y); down.value = Mathf.Clamp01(-v.y);
            right.value = Mathf.Clamp01(v.x); left.value = Mathf.Clamp01(-v.x);
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal DpadControl(string name, InputDevice device) : base(name)
        {
            device.Add(this);
            up = device.Add(new ButtonControl(name + "/up"));
            down = device.Add(new ButtonControl(name + "/down"));
            left = device.Add(new ButtonControl(name + "/left"));
            right = device.Add(new ButtonControl(name + "/right"));
        }

        // A diagonal reads as a unit vector, as the package's dpad does.
        internal void Refresh() => value = new Vector2(right.value - left.value, up.value - down.value).normalized;
    }

    public class IntegerControl : InputControl<int>
    {
        internal int value = 0;
        internal IntegerControl(string name) : base(name) { }
        public override int ReadValue() => value;
    }

    public class TouchControl : InputControl
    {
        public TouchPressControl press { get; }
        public Vector2Control position { get; }
        public IntegerControl touchId { get; }

        internal TouchControl(string name, InputDevice device) : base(name)
        {
            device.Add(this);
            press = device.Add(new TouchPressControl(name + "/press"));
            position = device.Add(new Vector2Control(name + "/position"));
            touchId = device.Add(new IntegerControl(name + "/touchId"));
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>
    /// The package's enum also names DpadLeft as bit 2 and face-button aliases such as A, B, X,
    /// Cross and Square. This stub omits them and keeps only Y. Casting 2 to GamepadButton still
    /// sets the bit that Gamepad.Apply reads as dpad.left.
    /// </summary>
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33, Y = North
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            // The triggers are analog fields, not bits.
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }
    }

    public struct KeyboardState
    {
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null) foreach (var k in pressedKeys) Set(k, true);
        }

        internal void Set(Key key, bool state)
        {
            int i = (int)key;
            ulong bit = 1ul << (i & 63);
            if (i < 64) low = state ? low | bit : low & ~bit;
            else high = state ? high | bit : high & ~bit;
        }

        internal bool Get(Key key) { int i = (int)key; return ((i < 64 ? low : high) & (1ul << (i & 63))) != 0; }
    }

    /// <summary>
    /// The package's MouseButton also has Middle, Forward and Back. Mouse.Apply here reads five
    /// bits, but this stub's WithButton can only set the first two.
    /// </summary>
    public enum MouseButton { Left, Right }

    public struct MouseState
    {
        public Vector2 position;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            if (state) buttons |= (ushort)(1 << (int)button);
            else buttons &= (ushort)~(1 << (int)button);
            return this;
        }
    }
}
