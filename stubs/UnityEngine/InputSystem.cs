// Stand-in for Unity's Input System (UnityEngine.InputSystem): keys, the keyboard and mouse devices
// and input actions. The host presses keys and triggers actions; src/ reads their state.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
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
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool pressed;
        private int pressedFrame = -1, releasedFrame = -1;
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        public float ReadValue() => pressed ? 1f : 0f;

        /// <summary>The host's input: presses or releases the button in the current frame.</summary>
        public void Set(bool down)
        {
            if (down == pressed) return;
            pressed = down;
            if (down) pressedFrame = Time.frameCount; else releasedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) => keyCode = key;
        public Key keyCode { get; }
    }
}
