// Stand-in for Unity's Input System devices and control paths: one keyboard, mouse and gamepad,
// button controls pressed on demand for the next frame, and "<Layout>/control" path lookup.
using System.Collections;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] items) => this.items = items ?? Array.Empty<T>();
        public int Count => items?.Length ?? 0;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal int pressedFrame = -1;
        /// <summary>
        /// Compares only the frame set by Press; Unity derives this from the control's value
        /// crossing its press point this update.
        /// </summary>
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        /// <summary>Stand-in: the control reports a press during the next Engine.Frame().</summary>
        internal void Press()
        {
            pressedFrame = Time.frameCount + 1;
            InputSystem.lastUsed = device;
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only some of Unity's keys, so from Escape on the numeric values differ from Unity's Key
    /// enum.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged }

    public class InputControl : Il2CppSystem.Object
    {
        public string name { get; internal set; }
        public string layout { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == this ? "/" + name : device.path + "/" + name;
    }

    public class InputDevice : InputControl
    {
        readonly List<InputControl> controls = new();
        public bool added { get; internal set; } = true;
        public bool enabled { get; internal set; } = true;
        public ReadOnlyArray<InputControl> allControls => new(controls.ToArray());

        protected InputDevice(string layout)
        {
            name = this.layout = layout;
            device = this;
        }

        protected ButtonControl AddButton(string control)
        {
            var button = new ButtonControl { name = control, layout = "Button", device = this };
            controls.Add(button);
            return button;
        }

        internal ButtonControl Button(string control) =>
            controls.OfType<ButtonControl>().FirstOrDefault(c => string.Equals(c.name, control, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{layout} has no control '{control}'.");
    }

    public sealed class Keyboard : InputDevice
    {
        readonly Dictionary<Key, ButtonControl> keys = new();
        public static Keyboard current => InputSystem.Find<Keyboard>();

        internal Keyboard() : base("Keyboard")
        {
            foreach (var key in Enum.GetValues<Key>().Where(k => k != Key.None)) keys[key] = AddButton(ControlName(key));
        }

        internal static string ControlName(Key key)
        {
            var text = key.ToString();
            return text.StartsWith("Digit") ? text[5..] : char.ToLowerInvariant(text[0]) + text[1..];
        }

        public ButtonControl this[Key key] => keys[key];
        public ButtonControl escapeKey => keys[Key.Escape];

        /// <summary>Stand-in: the key reports wasPressedThisFrame during the next Engine.Frame().</summary>
        public void Press(Key key) => keys[key].Press();
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current => InputSystem.Find<Gamepad>();

        internal Gamepad() : base("Gamepad")
        {
            // Unity's Gamepad also has a dpad and two sticks; this stub has buttons only.
            foreach (var control in new[] { "buttonSouth", "buttonEast", "buttonNorth", "buttonWest", "start", "select", "leftShoulder",
                "rightShoulder", "leftTrigger", "rightTrigger", "leftStickPress", "rightStickPress" })
                AddButton(control);
        }

        /// <summary>Stand-in: the control reports wasPressedThisFrame during the next Engine.Frame().</summary>
        public void Press(string control) => Button(control).Press();
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current => InputSystem.Find<Mouse>();
        internal Mouse() : base("Mouse") { }
    }

    public static class InputSystem
    {
        static InputDevice[] all;
        static readonly Dictionary<string, string> baseLayouts = new(StringComparer.OrdinalIgnoreCase) { ["Mouse"] = "Pointer" };
        internal static InputDevice lastUsed;

        /// <summary>
        /// Always the same three devices, made on first read; Unity lists the devices present,
        /// which can change.
        /// </summary>
        public static ReadOnlyArray<InputDevice> devices => new(all ??= new InputDevice[] { new Keyboard(), new Mouse(), new Gamepad() });
        public static Il2CppSystem.Action<InputDevice, InputDeviceChange> onDeviceChange { get; set; }

        internal static T Find<T>() where T : InputDevice => devices.OfType<T>().FirstOrDefault();

        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            if (string.IsNullOrEmpty(firstLayoutName) || string.IsNullOrEmpty(secondLayoutName)) return false;
            // Only Mouse on Pointer is known here; Unity walks the base chain of every registered
            // layout.
            for (var layout = firstLayoutName; layout != null; baseLayouts.TryGetValue(layout, out layout))
                if (string.Equals(layout, secondLayoutName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public static class InputControlPath
    {
        static readonly Dictionary<string, string> gamepadLabels = new(StringComparer.OrdinalIgnoreCase)
        {
            ["leftTrigger"] = "LT", ["rightTrigger"] = "RT", ["leftShoulder"] = "LB", ["rightShoulder"] = "RB",
            ["buttonSouth"] = "A", ["buttonEast"] = "B", ["buttonWest"] = "X", ["buttonNorth"] = "Y",
            ["start"] = "Start", ["select"] = "Select", ["leftStickPress"] = "LS", ["rightStickPress"] = "RS",
        };

        /// <summary>"&lt;Keyboard&gt;/t" gives "Keyboard"; null for any other form.</summary>
        public static string TryGetDeviceLayout(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf('>');
            return close > 1 ? path[1..close] : null;
        }

        /// <summary>
        /// Only "&lt;Layout&gt;/control" and "/Device/control", one control deep, are understood;
        /// wildcards, usages and nested controls, which Unity's paths allow, end in null here.
        /// </summary>
        static (string layout, string device, string control) Split(string path)
        {
            if (TryGetDeviceLayout(path) is { } layout)
                return path.Length > layout.Length + 3 && path[layout.Length + 2] == '/' ? (layout, null, path[(layout.Length + 3)..]) : default;
            int slash = path.Length > 1 && path[0] == '/' ? path.IndexOf('/', 1) : -1;
            return slash > 1 ? (null, path[1..slash], path[(slash + 1)..]) : default;
        }

        public static Il2CppReferenceArray<InputControl> TryFindControls(InputDevice device, string path)
        {
            if (device == null || string.IsNullOrEmpty(path)) return null;
            var (layout, deviceName, control) = Split(path);
            if (control == null) return null;
            if (layout != null ? !InputSystem.IsFirstLayoutBasedOnSecond(device.layout, layout)
                : !string.Equals(device.name, deviceName, StringComparison.OrdinalIgnoreCase)) return null;
            var found = device.allControls.Where(c => string.Equals(c.name, control, StringComparison.OrdinalIgnoreCase)).ToArray();
            return found.Length == 0 ? null : found;
        }

        /// <summary>A short label: "&lt;Keyboard&gt;/t" gives "T", "&lt;Gamepad&gt;/leftTrigger" gives "LT".</summary>
        public static string ToHumanReadableString(string path)
        {
            // Unity's default output also names the device, as "Space [Keyboard]"; this stub shows
            // only the control, from its label table or the name split at case changes.
            if (string.IsNullOrEmpty(path)) return "";
            var (layout, deviceName, control) = Split(path);
            if (control == null) return path;
            if (InputSystem.IsFirstLayoutBasedOnSecond(layout ?? deviceName, "Gamepad") && gamepadLabels.TryGetValue(control, out var label)) return label;
            return control.Length == 1 ? control.ToUpperInvariant() : Regex.Replace(char.ToUpperInvariant(control[0]) + control[1..], "(?<=[a-z])(?=[A-Z0-9])", " ");
        }
    }
}
