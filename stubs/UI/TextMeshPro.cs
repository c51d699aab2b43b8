// Stand-in for TextMeshPro (TMPro): text as a plain string with style values, no mesh or font
// rendering. The input field writes its text through to its text component; Type stands in for a
// player typing into the field and pressing Enter.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_SpriteAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Vector4 margin { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        string content = "";
        bool focused;
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new(.2f, .2f, .2f);
        public Color selectionColor { get; set; } = new(.66f, .81f, 1f, .75f);
        public SubmitEvent onEndEdit { get; set; } = new();
        public OnChangeEvent onValueChanged { get; set; } = new();

        /// <summary>True while the field is being edited: from selection until Enter, deselection or disabling.</summary>
        public bool isFocused => focused && IsActive();
        public string text { get => content; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>Truncates to characterLimit, writes through to textComponent; onValueChanged only on a change.</summary>
        void SetText(string input, bool notify)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input[..characterLimit];
            bool changed = input != content;
            content = input;
            if (textComponent != null) textComponent.text = input;
            if (notify && changed) onValueChanged.Invoke(input);
        }

        /// <summary>
        /// Stand-in for a player clicking the field, typing <paramref name="input"/> over its text and
        /// pressing Enter: selects it, sets the text, invokes onValueChanged, then leaves editing and
        /// invokes onEndEdit. Does nothing when the field is inactive or not interactable.
        /// </summary>
        public void Type(string input)
        {
            if (!IsActive() || !IsInteractable()) return;
            Select();
            focused = true;
            SetText(input, false);
            onValueChanged.Invoke(content);
            focused = false;
            onEndEdit.Invoke(content);
        }

        internal override void SelectionChanged(bool selected) => focused = selected && IsActive() && IsInteractable();
        void OnDisable() => focused = false;
    }
}
