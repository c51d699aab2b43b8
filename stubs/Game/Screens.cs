// Stand-in for the game's HUD, pause menu and Controls rebind row (Nivalis assembly): the HUD
// shows clock, day and cash; a rebind row shows its action's keyboard and controller bindings.
using System.Runtime.CompilerServices;
using Nivalis.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Data.Input
{
    public sealed class InputActionField : Il2CppSystem.Object
    {
        public InputActionReference actionReference;
    }
}

namespace Nivalis
{
    public sealed class MoneyDisplay : MonoBehaviour
    {
        public TextMeshProUGUI valueText;
    }

    public sealed class WorldStateDisplayUI : MonoBehaviour
    {
        public TextMeshProUGUI timeTMP, dayTMP;
        public MoneyDisplay moneyDisplay;

        void Update()
        {
            timeTMP.text = GameLog.Clock(TimeOfDayManager.TotalGameSeconds);
            dayTMP.text = $"DAY {TimeOfDayManager.GameplayGameDay}";
            moneyDisplay.valueText.text = UI.StringHelper.PriceToString(PlayerManager.Instance.LocalPlayer.Cash);
        }
    }
}

namespace Nivalis.UI.InGameMenu
{
    public sealed class InGameMenuUi : Singleton<InGameMenuUi>
    {
        public bool Visible;
        public void Hide() => Visible = false;
        public void Reopen() => Visible = true;
    }
}

namespace Nivalis.UI.Concrete
{
    public sealed class InputRebindUI : MonoBehaviour
    {
        public TextMeshProUGUI actionText, keyboardText, gamepadText;
        public Data.Input.InputActionField action = new();
        public LocObjRef<LocStringSingle> actionName;

        InputAction Action => action.actionReference.action;

        void OnEnable() { UpdateText(); UpdateBindingDisplayUI(); }

        internal override void Cloned() => action = new Data.Input.InputActionField { actionReference = action.actionReference };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText() => actionText.text = actionName?.Value.ToString() ?? Action.name.ToUpperInvariant();

        public void UpdateBindingDisplayUI()
        {
            keyboardText.text = InputControlPath.ToHumanReadableString(Action.bindings[0].effectivePath);
            gamepadText.text = InputControlPath.ToHumanReadableString(Action.bindings[1].effectivePath);
        }

        /// <summary>What the player's rebind does: the next control pressed becomes the slot's binding.</summary>
        public void Rebind(int slot, string path)
        {
            PlayerInputManager.Instance.CompleteRebind(Action, slot, path);
            UpdateBindingDisplayUI();
        }
    }
}
