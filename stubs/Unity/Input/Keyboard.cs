// Stand-in for UnityEngine.InputSystem (Input System 1.x): Keyboard.current with its keys, pressed by the host (StandIn.Engine.Press) for a frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        NumpadDivide,
        NumpadMultiply,
        NumpadPlus,
        NumpadMinus,
        NumpadPeriod,
        NumpadEquals,
        Numpad0,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        Numpad5,
        Numpad6,
        Numpad7,
        Numpad8,
        Numpad9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public class Keyboard
    {
        private static readonly Keyboard s_Current = new Keyboard();
        private static readonly List<Key> s_Queued = new List<Key>();
        private static readonly List<Key> s_Held = new List<Key>();

        private readonly KeyControl[] m_Keys;
        private readonly ButtonControl m_Shift;
        private readonly ButtonControl m_Ctrl;
        private readonly ButtonControl m_Alt;

        private Keyboard()
        {
            int count = Enum.GetValues(typeof(Key)).Length;
            m_Keys = new KeyControl[count];
            for (int i = 0; i < count; i++) m_Keys[i] = new KeyControl();
            m_Shift = new AnyButton(this[Key.LeftShift], this[Key.RightShift]);
            m_Ctrl = new AnyButton(this[Key.LeftCtrl], this[Key.RightCtrl]);
            m_Alt = new AnyButton(this[Key.LeftAlt], this[Key.RightAlt]);
        }

        /// <summary>
        /// Never null in this stub, while the Input System returns null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current => s_Current;

        /// <summary>
        /// Key.None maps to a real control here, while the Input System's indexer throws for it.
        /// </summary>
        public KeyControl this[Key key] => m_Keys[(int)key];

        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public ButtonControl shiftKey => m_Shift;
        public ButtonControl ctrlKey => m_Ctrl;
        public ButtonControl altKey => m_Alt;

        internal static void QueuePress(Key key, Key[] modifiers)
        {
            if (modifiers != null) s_Queued.AddRange(modifiers);
            s_Queued.Add(key);
        }

        internal static void BeginFrame()
        {
            foreach (Key k in s_Queued)
            {
                s_Current[k].Down();
                s_Held.Add(k);
            }
            s_Queued.Clear();
        }

        internal static void EndFrame()
        {
            foreach (Key k in s_Held) s_Current[k].Up();
            s_Held.Clear();
        }

        internal static void Reset()
        {
            s_Queued.Clear();
            s_Held.Clear();
            foreach (KeyControl k in s_Current.m_Keys) k.Clear();
        }

        private sealed class AnyButton : ButtonControl
        {
            private readonly ButtonControl[] m_Parts;

            internal AnyButton(params ButtonControl[] parts)
            {
                m_Parts = parts;
            }

            public override bool isPressed => Array.Exists(m_Parts, p => p.isPressed);

            public override bool wasPressedThisFrame => Array.Exists(m_Parts, p => p.wasPressedThisFrame) && !Array.Exists(m_Parts, p => p.isPressed && !p.wasPressedThisFrame);

            public override bool wasReleasedThisFrame => Array.Exists(m_Parts, p => p.wasReleasedThisFrame) && !isPressed;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool m_Down;
        private int m_PressFrame = -1;
        private int m_ReleaseFrame = -1;

        public virtual bool isPressed => m_Down;

        public virtual bool wasPressedThisFrame => m_PressFrame == Time.frameCount;

        public virtual bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;

        internal void Down()
        {
            if (m_Down) return;
            m_Down = true;
            m_PressFrame = Time.frameCount;
        }

        // The release shows in the frame after the press.
        internal void Up()
        {
            if (!m_Down) return;
            m_Down = false;
            m_ReleaseFrame = Time.frameCount + 1;
        }

        internal void Clear()
        {
            m_Down = false;
            m_PressFrame = m_ReleaseFrame = -1;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl()
        {
        }
    }
}
