// Stand-in for Unity's Input System: the function keys of the keyboard, which the host presses.
namespace UnityEngine.InputSystem {
    using System.Collections.Generic;
    using UnityEngine.InputSystem.Controls;

    public enum Key { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public sealed class Keyboard {
        public static Keyboard current { get; } = new Keyboard();
        internal readonly HashSet<Key> pressed = new();

        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = pressed.Contains(key) };

        /// <summary>The host's part: the key is pressed until the end of this frame.</summary>
        public void Press(Key key) => pressed.Add(key);
    }
}

namespace UnityEngine.InputSystem.Controls {
    public sealed class KeyControl {
        public bool wasPressedThisFrame { get; internal set; }
    }
}
