// Stand-in for Unity's Input System (UnityEngine.InputSystem): keys, the keyboard and mouse devices
// and input actions. The host presses keys and triggers actions; src/ reads their state.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard keys are ButtonControls made on first lookup and kept per Keyboard. An InputAction
    /// reads the key that its "&lt;Keyboard&gt;/name" binding names, or else its own button, and
    /// reports nothing while it is disabled.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, Controls.KeyControl> keys = new Dictionary<Key, Controls.KeyControl>();
        public static Keyboard current { get; set; } = new Keyboard();
        public Controls.KeyControl this[Key key] => keys.TryGetValue(key, out var control) ? control : keys[key] = new Controls.KeyControl(key);
        public Controls.KeyControl leftShiftKey => this[Key.LeftShift];
        public Controls.KeyControl rightShiftKey => this[Key.RightShift];
    }

    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>An action bound to one path such as "&lt;Keyboard&gt;/f3"; an action without a key binding has its own button the host presses.</summary>
    public class InputAction : IDisposable
    {
        private readonly Controls.ButtonControl ownButton = new Controls.ButtonControl();
        private string bindingPath;
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            bindingPath = binding;
        }
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;
        /// <summary>
        /// The stub ignores bindingIndex and replaces the action's single path. Unity overrides
        /// only the binding at that index.
        /// </summary>
        public void ApplyBindingOverride(int bindingIndex, string path) => bindingPath = path;

        public Controls.ButtonControl control
        {
            get
            {
                string keyName = bindingPath?.StartsWith("<Keyboard>/") == true ? bindingPath.Substring("<Keyboard>/".Length) : null;
                return keyName != null && Keyboard.current != null && Enum.TryParse(keyName, true, out Key key) ? Keyboard.current[key] : ownButton;
            }
        }

        /// <summary>The host's stick or axis input, read back by ReadValue.</summary>
        public object value;
        public T ReadValue<T>() where T : struct => enabled && value is T read ? read : default;
        public bool IsPressed() => enabled && control.isPressed;
        public bool WasPressedThisFrame() => enabled && control.wasPressedThisFrame;

        public struct CallbackContext
        {
            public InputAction action { get; set; }
            /// <summary>
            /// Here performed is true whenever the action is pressed. In Unity it comes from the
            /// callback's phase.
            /// </summary>
            public bool performed => action != null && action.IsPressed();
        }
    }

    /// <summary>The host's action set: actions found by name, each enabled.</summary>
    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> actions = new List<InputAction>();
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // This stub matches only by name, ignoring case. Unity's FindAction also accepts an
            // action ID or a "map/action" path.
            InputAction found = actions.Find(action => string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action " + actionNameOrId);
            return found;
        }
        public InputAction AddAction(string name)
        {
            var action = new InputAction(name, InputActionType.Button);
            // Actions added here start enabled. In Unity a new action stays disabled until Enable
            // is called.
            action.Enable();
            actions.Add(action);
            return action;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool pressed;
        private int pressedFrame = -1, releasedFrame = -1;
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public float ReadValue() => pressed ? 1f : 0f;

        /// <summary>The host's input: presses or releases the button; as in Unity, the next frame sees it as this frame's change.</summary>
        public void Set(bool down)
        {
            if (down == pressed) return;
            pressed = down;
            if (down) pressedFrame = Time.frameCount + 1; else releasedFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) => keyCode = key;
        public Key keyCode { get; }
        public string name => keyCode.ToString().ToLowerInvariant();
    }
}
