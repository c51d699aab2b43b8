// Stand-in for the game's UI framework (Nivalis assembly): panels shown and hidden through a
// CanvasGroup that stop scaled time while open, localisation holders, and the Settings screen's
// rows, screens and canvas behaviour manager. Plain state only, no game logic.
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Nivalis
{
    public class UIPanel : MonoBehaviour
    {
        static readonly List<UIPanel> pausing = new();
        public CanvasGroup _canvasGroup;
        public bool _startVisible, requiresMouse, pauseTimeCompletely, pauseTimeWhenOpen, closeWithPause, closeWithCancel;
        public GameObject firstSelected;
        public bool IsVisible { get; private set; }

        void Awake() { if (_startVisible) SetVisibleImmediate(); else SetInvisibleImmediate(); }
        void OnDestroy() => SetPausing(false);

        public void SetVisibleImmediate() { IsVisible = true; SetGroup(true); SetPausing(pauseTimeCompletely); }
        public void SetInvisibleImmediate() { IsVisible = false; SetGroup(false); SetPausing(false); }

        void SetGroup(bool shown)
        {
            if (_canvasGroup == null) return;
            _canvasGroup.alpha = shown ? 1f : 0f;
            _canvasGroup.interactable = _canvasGroup.blocksRaycasts = shown;
        }

        /// <summary>Time.timeScale is 0 while any visible panel pauses completely, and back to 1 once none does.</summary>
        void SetPausing(bool on)
        {
            bool was = pausing.Count > 0;
            pausing.RemoveAll(panel => panel == null || ReferenceEquals(panel, this));
            if (on) pausing.Add(this);
            if (pausing.Count > 0) Time.timeScale = 0f;
            else if (was) Time.timeScale = 1f;
        }
    }
}

namespace Nivalis.Localization
{
    public class LocStringSingle : Il2CppSystem.Object
    {
        readonly string value;
        public LocStringSingle(string value) => this.value = value;
        public override string ToString() => value;
    }

    public class LocObjRef<T> : Il2CppSystem.Object
    {
        public LocObjRef(T value) => Value = value;
        public T Value { get; }
    }
}

namespace Nivalis.UI.Concrete
{
    public class SettingUI : MonoBehaviour
    {
        /// <summary>Redraws the row from its current value; the screen calls it before display.</summary>
        internal virtual void Refresh() { }
    }

    public class SliderSettingUI : SettingUI
    {
        public Slider slider;
        public TextMeshProUGUI valueText;
        public float step = 1f;
        public string format = "0.##";

        /// <summary>The slider value snapped to step.</summary>
        public float CurrentChoice => step > 0f ? MathF.Round(slider.value / step) * step : slider.value;

        void Awake() { if (slider != null) slider.onValueChanged.AddListener((Action<float>)(_ => Refresh())); }
        internal override void Refresh() { if (valueText != null) valueText.text = CurrentChoice.ToString(format, CultureInfo.InvariantCulture); }
    }

    public class GameplaySettingsUI : MonoBehaviour
    {
        public Il2CppReferenceArray<SettingUI> _elements = Array.Empty<SettingUI>();

        /// <summary>The host calls this each time the screen is shown (CanvasBehaviourManager.SetCanvasEnabled(true)).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeforeDisplay()
        {
            if (_elements == null) return;
            foreach (var element in _elements) if (element != null) element.Refresh();
        }
    }

    public class ControlsSettingsUI : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<InputRebindUI> controls = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { foreach (var control in controls.ToList()) if (control != null) control.UpdateText(); }
    }

    public class CanvasBehaviourManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Behaviour> canvasBehaviours = new();
        bool canvasEnabled = true;

        public bool GetCanvasIsEnabled() => canvasEnabled;

        /// <summary>
        /// Stand-in for the host showing or hiding this Settings canvas: switches every listed
        /// behaviour, and on show calls BeforeDisplay on the active GameplaySettingsUI screens below.
        /// </summary>
        public void SetCanvasEnabled(bool value)
        {
            canvasEnabled = value;
            foreach (var behaviour in canvasBehaviours.ToList()) if (behaviour != null) behaviour.enabled = value;
            if (!value) return;
            foreach (var screen in Parts(transform).OfType<GameplaySettingsUI>()) if (screen.isActiveAndEnabled) screen.BeforeDisplay();
        }

        /// <summary>Lists the row's Graphics and Selectables with the manager above it and matches them to its canvas state.</summary>
        public static void RegisterRuntimeChildren(GameObject row, out CanvasBehaviourManager manager)
        {
            manager = row.transform.GetComponentInParent<CanvasBehaviourManager>();
            if (manager == null) { manager = null; return; }
            foreach (var behaviour in Parts(row.transform).Where(part => part is Graphic or Selectable))
            {
                if (!manager.canvasBehaviours.Contains(behaviour)) manager.canvasBehaviours.Add(behaviour);
                behaviour.enabled = manager.canvasEnabled;
            }
        }

        public static void UnregisterRuntimeChildren(Transform row, CanvasBehaviourManager manager)
        {
            if (manager is null) return;
            foreach (var behaviour in Parts(row)) manager.canvasBehaviours.Remove(behaviour);
        }

        static List<Behaviour> Parts(Transform root) =>
            root.Descendants().SelectMany(node => node.gameObject.components).OfType<Behaviour>().ToList();
    }
}
