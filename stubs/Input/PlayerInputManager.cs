// Stand-in for the game's input manager (Nivalis assembly): builds its action asset once, enables
// it when the host says loading finished, keeps binding overrides as JSON in a save packet, and
// tells whether a controller was used last.
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.InputSystem;

namespace Nivalis
{
    /// <summary>An interface in the game; IL2CPP proxies expose interfaces as classes.</summary>
    public class ISavePacket : Il2CppSystem.Object { }

    public class PlayerInputManagerSave : ISavePacket
    {
        public string BindingJsonString { get; set; }
    }

    /// <summary>Like a generated input-actions wrapper: the asset and typed access to its actions.</summary>
    public sealed class PlayerControls : Il2CppSystem.Object
    {
        internal PlayerControls(InputActionAsset asset)
        {
            this.asset = asset;
            MenuControls = new MenuControlsActions(asset.FindActionMap("MenuControls", true));
        }

        public InputActionAsset asset { get; }
        public MenuControlsActions MenuControls { get; }

        public sealed class MenuControlsActions : Il2CppSystem.Object
        {
            readonly InputActionMap map;
            internal MenuControlsActions(InputActionMap map) => this.map = map;
            public InputAction Cancel => map.FindAction("Cancel", true);
        }
    }

    public class PlayerInputManager : Singleton<PlayerInputManager>
    {
        const string KeyboardGroup = "Keyboard&Mouse", GamepadGroup = "Gamepad";
        static readonly (string map, string action, string keyboard, string gamepad)[] defaults =
        {
            ("Gameplay", "Interact", "<Keyboard>/e", "<Gamepad>/buttonWest"),
            ("Gameplay", "Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth"),
            ("Gameplay", "Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress"),
            ("Gameplay", "Inventory", "<Keyboard>/tab", "<Gamepad>/buttonNorth"),
            ("MenuControls", "Submit", "<Keyboard>/enter", "<Gamepad>/buttonSouth"),
            ("MenuControls", "Cancel", "<Keyboard>/escape", "<Gamepad>/buttonEast"),
        };

        static readonly JsonSerializerOptions json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Il2CppSystem.Action OnRebindComplete { get; set; }
        public static Il2CppSystem.Action OnRebindCanceled { get; set; }

        public OverrideableBool PreventSaving = new();
        public OverrideableBool PreventAllMenuShortcuts = new();
        public OverrideableBool PreventGameplayMenuShortcuts = new();

        public PlayerControls Input { get; private set; }
        public InputActionMap GameplayControls => Input?.asset.FindActionMap("Gameplay");
        /// <summary>True once a gamepad control was pressed more recently than a key.</summary>
        public bool IsController => InputSystem.lastUsed is Gamepad;

        /// <summary>Builds the asset (all maps left disabled), as the generated wrapper does on creation.</summary>
        void Awake()
        {
            var asset = new InputActionAsset { name = "PlayerControls" };
            asset.AddControlScheme(new InputControlScheme(KeyboardGroup, KeyboardGroup));
            asset.AddControlScheme(new InputControlScheme(GamepadGroup, GamepadGroup));
            int id = 0;
            foreach (var (mapName, actionName, keyboard, gamepad) in defaults)
            {
                var action = (asset.FindActionMap(mapName) ?? asset.AddActionMap(mapName)).AddAction(actionName, InputActionType.Button);
                action.m_Id = $"a1b2c3d4-0000-4000-8000-{++id:D12}";
                action.AddBinding(keyboard, groups: KeyboardGroup);
                action.AddBinding(gamepad, groups: GamepadGroup);
            }
            foreach (var map in asset.actionMaps)
                for (int index = 0; index < map.m_Bindings.Length; index++)
                {
                    var binding = map.m_Bindings[index];
                    binding.m_Id = $"b1b2c3d4-0000-4000-8000-{++id:D12}";
                    map.m_Bindings[index] = binding;
                }
            Input = new PlayerControls(asset);
        }

        /// <summary>Loads the save packet's overrides; input stays disabled until EnableInput.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeInternal(ISavePacket packet)
        {
            if (packet?.TryCast<PlayerInputManagerSave>() is { } save) LoadBindings(save);
        }

        /// <summary>Enables every map; the host calls it once loading finishes, as the game does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableInput() => Input?.asset.Enable();

        /// <summary>Writes {"bindings":[{"id":..,"path":..}]} for every overridden binding.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveBindings(PlayerInputManagerSave save)
        {
            var entries = new List<object>();
            if (Input != null)
                foreach (var map in Input.asset.actionMaps)
                foreach (var binding in map.bindings)
                    if (binding.overridePath != null) entries.Add(new { id = binding.m_Id, path = binding.overridePath });
            save.BindingJsonString = JsonSerializer.Serialize(new { bindings = entries }, json);
        }

        /// <summary>Applies each saved override to the binding with that id in any map; unknown ids are ignored.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadBindings(PlayerInputManagerSave save)
        {
            if (Input == null || string.IsNullOrEmpty(save?.BindingJsonString)) return;
            using var document = JsonDocument.Parse(save.BindingJsonString);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("bindings", out var entries) || entries.ValueKind != JsonValueKind.Array) return;
            foreach (var entry in entries.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String ||
                    !entry.TryGetProperty("path", out var path) || path.ValueKind != JsonValueKind.String) continue;
                foreach (var map in Input.asset.actionMaps)
                    for (int index = 0; index < map.m_Bindings.Length; index++)
                    {
                        var binding = map.m_Bindings[index];
                        if (!string.Equals(binding.m_Id, id.GetString(), StringComparison.OrdinalIgnoreCase)) continue;
                        binding.overridePath = path.GetString();
                        map.m_Bindings[index] = binding;
                    }
            }
        }

        /// <summary>Stand-in for an interactive rebind finishing: applies the path and reports completion.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteRebind(InputAction action, int bindingIndex, string path)
        {
            action.ApplyBindingOverride(bindingIndex, path);
            OnRebindComplete?.Invoke();
        }
    }
}
