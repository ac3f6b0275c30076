// Stand-in for Unity's Input System package: a keyboard and a mouse whose buttons the host presses
// and releases, and actions bound to keys by path or fed values by the host.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressFrame = -1, releaseFrame = -1;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;

        /// <summary>The host presses or lets go of the button in the coming frame.</summary>
        public void Press() => pressFrame = Time.frameCount;
        public void Release() => releaseFrame = Time.frameCount;
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        /// <summary>The key of that name: its control path name ("q", "enter", "backspace"), a digit or "-".</summary>
        public KeyControl this[string name] => keys.TryGetValue(name, out KeyControl key) ? key : keys[name] = new KeyControl();
        public KeyControl pKey => this["p"];
        public KeyControl backspaceKey => this["backspace"];
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName) => this[displayName];
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public struct InputBinding
    {
        public string path, overridePath;
        public string effectivePath => overridePath ?? path;
    }

    /// <summary>
    /// A button action reads the key its binding names; a value action (Move, Look) reads what the
    /// host feeds it.
    /// </summary>
    public class InputAction
    {
        public struct CallbackContext { }

        public string name { get; }
        private readonly InputBinding[] bindingList;
        private object value;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            bindingList = binding == null ? new InputBinding[0] : new[] { new InputBinding { path = binding } };
        }

        public IReadOnlyList<InputBinding> bindings => bindingList;
        public void ApplyBindingOverride(string path) => bindingList[0].overridePath = path;

        private KeyControl Key => bindingList.Length > 0 && bindingList[0].effectivePath.StartsWith("<Keyboard>/")
            ? Keyboard.current[bindingList[0].effectivePath.Substring("<Keyboard>/".Length)] : null;
        public bool triggered => Key?.wasPressedThisFrame ?? false;

        public void Feed<TValue>(TValue newValue) => value = newValue;
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        public void Reset() => value = null;
    }

    public class InputActionAsset
    {
        private readonly InputAction[] actions;
        public InputActionAsset(params string[] actionNames) => actions = actionNames.Select(n => new InputAction(n)).ToArray();
        public InputAction FindAction(string actionName) => actions.FirstOrDefault(a => a.name == actionName);
    }

    public static class InputSystem
    {
        /// <summary>The project-wide actions.</summary>
        public static InputActionAsset actions { get; } = new InputActionAsset("Move");
    }

    public static class InputControlPath
    {
        public enum HumanReadableStringOptions { None, OmitDevice }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            int slash = path.IndexOf('/');
            string control = path.Substring(slash + 1);
            control = char.ToUpperInvariant(control[0]) + control.Substring(1);
            return options == HumanReadableStringOptions.OmitDevice ? control : $"{control} [{path.Substring(1, slash - 2)}]";
        }
    }
}
