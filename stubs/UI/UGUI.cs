// Stand-in for Unity UI (com.unity.ugui): graphics, selectables, layout components and the event
// system as plain values. No rendering, raycasting or layout pass; Button.Click stands in for a
// pointer click, and selection moves only through Select / SetSelectedGameObject.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static int enables;
        int enabledAt;
        GameObject selected;

        /// <summary>The most recently enabled event system that is still active and enabled.</summary>
        public static EventSystem current => Live<EventSystem>().Where(x => x.isActiveAndEnabled).MaxBy(x => x.enabledAt);
        public GameObject currentSelectedGameObject => selected;

        void Awake() => enabledAt = ++enables;
        void OnEnable() => enabledAt = ++enables;

        public void SetSelectedGameObject(GameObject selection)
        {
            if (ReferenceEquals(selected, selection)) return;
            var previous = selected;
            selected = selection;
            if (previous != null && previous.GetComponent<UI.Selectable>() is { } left) left.SelectionChanged(false);
            if (selection != null && selection.GetComponent<UI.Selectable>() is { } entered) entered.SelectionChanged(true);
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// An unset material reads null in this stub, whereas Unity's Graphic returns its default
        /// material instead.
        /// </summary>
        public virtual Material material { get; set; }
        /// <summary>A graphic requires a RectTransform, as Unity's RequireComponent gives it.</summary>
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Selectable : UIBehaviour
    {
        bool isInteractable = true;
        /// <summary>
        /// Defaults to mode None here, whereas Unity's Selectable starts with automatic navigation.
        /// </summary>
        public Navigation navigation { get; set; }
        /// <summary>
        /// Defaults to all-zero colors here, unlike Unity, whose Selectable starts from
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }

        /// <summary>Like Unity, a control that stops being interactable loses the event system's selection.</summary>
        public bool interactable
        {
            get => isInteractable;
            set
            {
                isInteractable = value;
                var system = EventSystem.current;
                if (!value && system != null && system.currentSelectedGameObject == gameObject) system.SetSelectedGameObject(null);
            }
        }

        /// <summary>Interactable and not inside an enabled CanvasGroup that blocks interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!isInteractable) return false;
            // Every CanvasGroup up to the root counts here; Unity stops climbing at a group with
            // ignoreParentGroups set, a setting this stub lacks.
            for (var node = transform; node != null; node = node.parent)
                if (node.gameObject.components.OfType<CanvasGroup>().Any(group => group.enabled && !group.interactable)) return false;
            return true;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(gameObject);
        }

        internal virtual void SelectionChanged(bool selected) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>Stand-in for a pointer click: invokes onClick only when the button is active and interactable.</summary>
        public void Click() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float min, max = 1f, current;
        bool whole;
        public SliderEvent onValueChanged { get; set; } = new();
        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }
        public virtual float value { get => current; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>Clamps (and rounds for whole numbers); onValueChanged fires only on a change, like Unity.</summary>
        void Set(float input, bool notify)
        {
            float next = input < min ? min : input > max ? max : input;
            if (whole) next = MathF.Round(next);
            if (current == next) return;
            current = next;
            if (notify) onValueChanged.Invoke(next);
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}
