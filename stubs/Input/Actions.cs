// Stand-in for Unity's Input System actions: assets of action maps whose bindings live in one
// shared struct array per map, binding overrides, and the setup extensions that refuse to change
// a map while it is enabled.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string m_Id;
        public string path { get; set; }
        public string groups { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public string effectivePath => overridePath ?? path;
        public Guid id => Guid.TryParse(m_Id, out var guid) ? guid : Guid.Empty;
    }

    public readonly struct InputControlScheme
    {
        public InputControlScheme(string name, string bindingGroup = null) { this.name = name; this.bindingGroup = bindingGroup ?? name; }
        public string name { get; }
        public string bindingGroup { get; }
    }

    public class InputAction : Il2CppSystem.Object
    {
        public string m_Id = Guid.NewGuid().ToString();
        public string name { get; internal set; }
        public InputActionType type { get; internal set; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public Guid id => Guid.TryParse(m_Id, out var guid) ? guid : Guid.Empty;

        /// <summary>The action's bindings, in order, read from its map's shared array.</summary>
        public ReadOnlyArray<InputBinding> bindings => new(actionMap == null ? null : actionMap.m_Bindings.Where(Owns).ToArray());

        internal bool Owns(InputBinding binding) => string.Equals(binding.action, name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only sets a flag; Unity's Enable also resolves the action's bindings and starts
        /// monitoring their controls.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>
        /// Looks up the bound buttons anew on each call; Unity answers from state the action
        /// recorded while input was processed this update.
        /// </summary>
        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            foreach (var binding in bindings)
            foreach (var device in InputSystem.devices)
            {
                if (!device.added || !device.enabled) continue;
                var controls = InputControlPath.TryFindControls(device, binding.effectivePath);
                if (controls != null && controls.Any(c => c is ButtonControl { wasPressedThisFrame: true })) return true;
            }
            return false;
        }

        /// <summary>Index in the map's shared array of this action's n-th binding.</summary>
        internal int MapIndex(int bindingIndex)
        {
            for (int index = 0, seen = 0; actionMap != null && index < actionMap.m_Bindings.Length; index++)
                if (Owns(actionMap.m_Bindings[index]) && seen++ == bindingIndex) return index;
            throw new ArgumentOutOfRangeException(nameof(bindingIndex), $"Action '{name}' has no binding {bindingIndex}.");
        }

        public override string ToString() => actionMap == null ? name : actionMap.name + "/" + name;
    }

    public class InputActionMap : Il2CppSystem.Object
    {
        internal readonly List<InputAction> actionList = new();
        public Il2CppStructArray<InputBinding> m_Bindings = Array.Empty<InputBinding>();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public bool enabled => actionList.Any(a => a.enabled);
        public ReadOnlyArray<InputAction> actions => new(actionList.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new(m_Bindings.ToArray());

        public void Enable() { foreach (var action in actionList) action.Enable(); }
        public void Disable() { foreach (var action in actionList) action.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actionList.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a.m_Id, actionNameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'.") : null);

        /// <summary>
        /// Empty, as the stub keeps no lookup cache or resolved bindings; in Unity these clear the
        /// map's name lookup and mark its bindings for re-resolving.
        /// </summary>
        public void ClearActionLookupTable() { }
        public void OnSetupChanged() { }

        internal void ThrowIfEnabled()
        {
            if (enabled)
                throw new InvalidOperationException($"Cannot add, remove, or change elements of InputActionMap '{name}' while one or more of its actions are enabled");
        }

        internal void Append(InputBinding binding) => m_Bindings = m_Bindings.Append(binding).ToArray();
    }

    public class InputActionAsset : Object
    {
        internal readonly List<InputActionMap> maps = new();
        internal readonly List<InputControlScheme> schemes = new();

        public ReadOnlyArray<InputActionMap> actionMaps => new(maps.ToArray());
        public ReadOnlyArray<InputControlScheme> controlSchemes => new(schemes.ToArray());
        public bool enabled => maps.Any(m => m.enabled);

        public void Enable() { foreach (var map in maps) map.Enable(); }
        public void Disable() { foreach (var map in maps) map.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}' in asset.") : null);
    }

    public class InputActionReference : Object
    {
        /// <summary>
        /// Holds the action itself; Unity's reference stores the asset and the action's id and
        /// finds the action again when read, and its Create throws for an action outside an asset.
        /// </summary>
        InputAction target;
        public InputAction action => target;
        public static InputActionReference Create(InputAction action) => action == null ? null : new() { target = action, name = action.ToString() };
    }

    /// <summary>As Unity's InputActionSetupExtensions.</summary>
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset.FindActionMap(name) != null) throw new InvalidOperationException($"Cannot add action map with duplicate name '{name}'.");
            var map = new InputActionMap(name) { asset = asset };
            asset.maps.Add(map);
            return map;
        }

        public static void AddControlScheme(this InputActionAsset asset, InputControlScheme controlScheme) => asset.schemes.Add(controlScheme);

        /// <summary>
        /// interactions, processors and expectedControlLayout are not kept; Unity sets them on the
        /// action.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Action must have name", nameof(name));
            map.ThrowIfEnabled();
            if (map.FindAction(name) != null) throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{map.name}'");
            var action = new InputAction { name = name, type = type, actionMap = map };
            map.actionList.Add(action);
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, interactions, processors, groups);
            return action;
        }

        /// <summary>
        /// Drops interactions and processors and returns nothing; Unity keeps both on the binding,
        /// returns a syntax object, and gives an action without a map its own bindings rather than
        /// throwing.
        /// </summary>
        public static void AddBinding(this InputAction action, string path, string interactions = null, string processors = null, string groups = null)
        {
            var map = action.actionMap ?? throw new InvalidOperationException($"Action '{action.name}' has no action map.");
            map.ThrowIfEnabled();
            map.Append(new InputBinding
            {
                m_Id = Guid.NewGuid().ToString(), path = path, groups = groups, action = action.name,
            });
        }

        public static void RemoveAction(this InputAction action)
        {
            var map = action.actionMap ?? throw new ArgumentException($"Action '{action.name}' does not belong to an action map.");
            map.ThrowIfEnabled();
            map.m_Bindings = map.m_Bindings.Where(b => !action.Owns(b)).ToArray();
            map.actionList.Remove(action);
            action.actionMap = null;
        }
    }

    /// <summary>As Unity's InputActionRebindingExtensions.</summary>
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            int index = action.MapIndex(bindingIndex);
            var binding = action.actionMap.m_Bindings[index];
            binding.overridePath = path;
            action.actionMap.m_Bindings[index] = binding;
        }
    }
}
