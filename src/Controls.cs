/*
 * Decides each frame which input family is live and answers every input query from it. Tick must
 * run once per frame before queries: it clears one-frame touch presses, drops a removed gamepad,
 * and sets UsingPad from recent stick, trigger, button, mouse or keyboard activity. Move,
 * AimStick, Held and Pressed then read, in priority order, the bot's intent box, touch state, and
 * the real devices. Check combines hard-coded keyboard and mouse bindings, overridable ones from
 * PcBindings, and fixed gamepad buttons. Label and PromptText turn an action into the glyph text
 * for whichever family is active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SeltaVik
{
    /// <summary>
    /// The current input family, plus consumption of touch intent. Controls
    /// recomputes every input query from Touch, Bot or an actual device.
    /// </summary>
    public static class Controls
    {
        public static readonly TouchState Touch = new TouchState();
        public static BotInput Bot;

        public static bool UsingPad { get; private set; }
        public static Gamepad ActivePad { get; private set; }
        public static bool PadDisconnected { get; private set; }
        /// <summary>
        /// True for 0.6 seconds of unscaled time after the last touch; with lastTouch starting at
        /// -10 it is false until a touch is recorded.
        /// </summary>
        public static bool TouchRecent => Time.unscaledTime - Touch.lastTouch < 0.6f;

        public static void Tick()
        {
            // Touch presses are emptied first, so a touch press only counts until the next Tick
            // unless something adds it again.
            Touch.pressed.Clear();
            // True only on the Tick that notices the removal, since ActivePad is nulled right
            // after and the next Tick sees null.
            PadDisconnected = ActivePad != null && !ActivePad.added;
            if (PadDisconnected)
            {
                ActivePad = null;
                UsingPad = false;
            }
            // With a bot attached no device is read; UsingPad simply mirrors the bot's displayPad
            // choice.
            if (Bot != null)
            {
                UsingPad = Bot.displayPad;
                return;
            }
            if (TouchHud.Instance != null) TouchHud.Instance.Poll();

            // Touch wins while it's in use; the mouse can't stake a second claim
            // because the glyphs never change under a live thumb.
            if (TouchRecent) { UsingPad = true; return; }

            // Each device may be null when none is connected, so every use below is null-guarded.
            var pad = Gamepad.current;
            var mouse = Mouse.current;
            var kb = Keyboard.current;

            // Gamepad intent first, so switching hands flips the glyphs immediately.
            if (pad != null && (pad.leftStick.ReadValue().magnitude > 0.3f
                || pad.rightStick.ReadValue().magnitude > 0.3f
                || pad.rightTrigger.ReadValue() > 0.3f || pad.leftTrigger.ReadValue() > 0.3f
                || PadButtonPressed(pad)))
            {
                ActivePad = pad;
                UsingPad = true;
                // The mouse position is resampled even when the pad wins, so a later frame does
                // not measure mouse movement that happened while the pad was in use.
                if (mouse != null) lastMouse = mouse.position.ReadValue();
                return;
            }
            if (mouse != null)
            {
                Vector2 m = mouse.position.ReadValue();
                // A squared distance above 16 means the mouse moved more than 4 pixels since the
                // last sample; smaller jitter leaves the pad glyphs in place.
                if ((m - lastMouse).sqrMagnitude > 16f || mouse.leftButton.wasPressedThisFrame
                    || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame)
                    UsingPad = false;
                lastMouse = m;
            }
            if (kb != null && kb.anyKey.wasPressedThisFrame) UsingPad = false;
        }

        public static Vector2 Move()
        {
            if (Bot != null) return V.Limit(Bot.move, 1f);
            Vector2 dir = Vector2.zero;
            // Keyboard movement is skipped when click-to-move is on; opposite keys cancel, so Up
            // plus Down gives y = 0, while Up plus Right gives (1, 1) before the final V.Limit
            // call.
            if (Keyboard.current != null && !Prefs.clickToMove)
            {
                if (PcBindings.Check(Act.MoveUp, false)) dir.y++;
                if (PcBindings.Check(Act.MoveDown, false)) dir.y--;
                if (PcBindings.Check(Act.MoveLeft, false)) dir.x--;
                if (PcBindings.Check(Act.MoveRight, false)) dir.x++;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                Vector2 stick = pad.leftStick.ReadValue();
                // A 0.22 dead zone keeps stick drift out of the sum; keyboard, stick and touch
                // vectors are added together before V.Limit is applied.
                if (stick.magnitude > 0.22f) dir += stick;
            }
            dir += Touch.move;
            return V.Limit(dir, 1f);
        }

        private static bool PadButtonPressed(Gamepad pad)
        {
            // Any ButtonControl on the pad that went down this frame counts as pad intent, so
            // buttons not listed in Check still switch the glyphs.
            foreach (var control in pad.allControls)
            {
                var button = control as ButtonControl;
                if (button != null && button.wasPressedThisFrame) return true;
            }
            return false;
        }

        public static Vector2 AimStick()
        {
            if (Bot != null) return Vector2.zero;
            // Touch aim wins only while touch is recent and the aim vector is longer than 0.25;
            // otherwise the right stick is used with a 0.22 dead zone.
            if (TouchRecent && Touch.aim.magnitude > 0.25f) return Touch.aim;
            var pad = Gamepad.current;
            if (pad == null) return Vector2.zero;
            Vector2 stick = pad.rightStick.ReadValue();
            return stick.magnitude > 0.22f ? stick : Vector2.zero;
        }

        public static Vector2 MouseScreen()
        {
            return Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
        }

        public static bool Held(Act a) => Check(a, false);
        public static bool Pressed(Act a) => Check(a, true);

        public static string Label(Act a)
        {
            // Recent touch forces keyboard-and-mouse labels even though Tick sets UsingPad to true
            // while touching.
            if (!UsingPad || TouchRecent) return PcBindings.Label(a, false);
            return PadLabel(a);
        }

        public static string PromptText(string text)
        {
            // Both spellings of the interact hint are replaced, so prompts written either way show
            // the current binding.
            return text.Replace("F / LB", Label(Act.Interact)).Replace("F/LB", Label(Act.Interact));
        }

        public static string PadLabel(Act a)
        {
            switch (a)
            {
                case Act.Attack:
                case Act.Confirm: return "A";
                case Act.Core: return "X";
                case Act.Skill1: return "LT";
                case Act.Skill2: return "RB";
                case Act.Skill3:
                case Act.Dash:
                case Act.Back: return "B";
                case Act.Skill4: return "Y";
                case Act.Ultimate: return "RT";
                case Act.Interact: return "LB";
                case Act.Inventory: return "Start";
                case Act.Pause: return "View";
                case Act.Potion: return "D-pad ↑";
                case Act.SkillTree: return "D-pad →";
                // Actions with no pad binding, such as ForceAttack and LootLabels, get an
                // empty label.
                default: return "";
            }
        }

        /// <summary>
        /// With down set this reports the press edge for this frame; otherwise it reports whether
        /// the key is held. A missing key reads as false.
        /// </summary>
        private static bool Key(KeyControl k, bool down)
        {
            if (k == null) return false;
            return down ? k.wasPressedThisFrame : k.isPressed;
        }

        private static bool Btn(ButtonControl b, bool down)
        {
            if (b == null) return false;
            return down ? b.wasPressedThisFrame : b.isPressed;
        }

        private static bool Check(Act a, bool down)
        {
            // The bot only holds Attack; every other action exists for it only as a one-frame
            // press from its pressed set, so Held on anything else is false.
            if (Bot != null)
            {
                if (a == Act.Attack && !down) return Bot.attack;
                return down && Bot.pressed.Contains(a);
            }
            // The touch attack flag counts as holding Attack, and touch presses satisfy Pressed
            // before any device is consulted.
            if (a == Act.Attack && !down && Touch.attacking) return true;
            if (down && Touch.pressed.Contains(a)) return true;

            var kb = Keyboard.current;
            // The mouse is ignored while touch is recent, so mouse buttons cannot trigger actions
            // during touch play.
            var mouse = TouchRecent ? null : Mouse.current;
            var pad = Gamepad.current;
            bool pc = false, gp = false;
            switch (a)
            {
                case Act.Attack:
                    pc = mouse != null && Btn(mouse.leftButton, down);
                    gp = pad != null && Btn(pad.buttonSouth, down);
                    break;
                case Act.ForceAttack:
                    // Shift is checked as held regardless of down, so Pressed(ForceAttack) fires
                    // on the left click edge while Shift is down.
                    pc = kb != null && Key(kb.leftShiftKey, false) && mouse != null && Btn(mouse.leftButton, down);
                    break;
                case Act.Core:
                    pc = (mouse != null && Btn(mouse.rightButton, down)) || (kb != null && Key(kb.eKey, down));
                    gp = pad != null && Btn(pad.buttonWest, down);
                    break;
                case Act.SkillTree:
                    pc = kb != null && Key(kb.kKey, down);
                    gp = pad != null && Btn(pad.dpad.right, down);
                    break;
                case Act.Skill1:
                    pc = kb != null && Key(kb.digit1Key, down);
                    gp = pad != null && Btn(pad.leftTrigger, down);
                    break;
                case Act.Skill2:
                    pc = kb != null && Key(kb.digit2Key, down);
                    gp = pad != null && Btn(pad.rightShoulder, down);
                    break;
                case Act.Skill3:
                    pc = kb != null && Key(kb.digit3Key, down);
                    gp = pad != null && Btn(pad.buttonEast, down);
                    break;
                case Act.Skill4:
                    pc = kb != null && Key(kb.digit4Key, down);
                    gp = pad != null && Btn(pad.buttonNorth, down);
                    break;
                case Act.Ultimate:
                    pc = kb != null && Key(kb.rKey, down);
                    gp = pad != null && Btn(pad.rightTrigger, down);
                    break;
                case Act.Dash:
                    pc = kb != null && Key(kb.spaceKey, down);
                    break;
                case Act.Interact:
                    pc = kb != null && Key(kb.fKey, down);
                    gp = pad != null && Btn(pad.leftShoulder, down);
                    break;
                case Act.Inventory:
                    pc = kb != null && Key(kb.iKey, down);
                    gp = pad != null && Btn(pad.startButton, down);
                    break;
                case Act.Pause:
                    pc = kb != null && Key(kb.escapeKey, down);
                    // Pause answers to either the select button or D-pad down on a pad.
                    gp = pad != null && (Btn(pad.selectButton, down) || Btn(pad.dpad.down, down));
                    break;
                case Act.Potion:
                    pc = kb != null && Key(kb.qKey, down);
                    gp = pad != null && Btn(pad.dpad.up, down);
                    break;
                case Act.LootLabels:
                    pc = kb != null && (Key(kb.leftAltKey, down) || Key(kb.rightAltKey, down));
                    break;
                case Act.Confirm:
                    pc = kb != null && (Key(kb.enterKey, down) || Key(kb.spaceKey, down));
                    gp = pad != null && Btn(pad.buttonSouth, down);
                    break;
                case Act.Back:
                    pc = kb != null && Key(kb.escapeKey, down);
                    gp = pad != null && Btn(pad.buttonEast, down);
                    break;
            }
            // Actions listed in PcBindings replace the hard-coded keyboard and mouse result;
            // ForceAttack becomes its own binding held plus the Attack binding at the requested
            // edge. Pad results are kept as they are.
            if (System.Array.IndexOf(PcBindings.Actions, a) >= 0)
            {
                pc = a == Act.ForceAttack
                    ? PcBindings.Check(a, false) && PcBindings.Check(Act.Attack, down)
                    : PcBindings.Check(a, down);
            }
            // Actions with no case and no PcBindings entry end up false.
            return pc | gp;
        }

        public static bool ShiftHeld()
        {
            // Reads the combined shift control, so either shift key counts.
            return Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
        }

        public static bool KeyDown(Key key)
        {
            return Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Last sampled mouse position, starting at the origin, used by Tick to detect real mouse
        /// movement.
        /// </summary>
        private static Vector2 lastMouse;
    }

    /// <summary>The playtest bot's intent box. Names what the hero should try this frame.</summary>
    public class BotInput
    {
        /// <summary>
        /// Fields are read directly by Controls: move goes through V.Limit, attack is the held
        /// Attack state, and pressed holds this frame's presses.
        /// </summary>
        public Vector2 move;
        public bool attack;
        public bool displayPad;
        public readonly HashSet<Act> pressed = new HashSet<Act>();
    }

    public class TouchState
    {
        public Vector2 move, aim;
        public bool attacking;
        public readonly HashSet<Act> pressed = new HashSet<Act>();
        /// <summary>
        /// Starts well in the past so TouchRecent is false before any touch.
        /// </summary>
        public float lastTouch = -10f;
    }
}
