// Stand-in for TextMesh Pro (TMPro) as the client uses it. Not TextMesh Pro's code: no font is loaded
// and nothing is drawn. Properties are stored; sizes and line counts are a plain estimate from the
// text length, the font size and line breaks (about 0.55 em per character, 1.2 em per line).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only three styles are named here; TextMesh Pro's FontStyles also has Italic, Underline,
    /// Strikethrough and the case styles, among others.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, SmallCaps = 32 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public abstract class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_TextInfo
    {
        public int lineCount;
        internal TMP_TextInfo() { }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        internal const float CharacterWidthEm = 0.55f;
        internal const float LineHeightEm = 1.2f;
        private static readonly Regex Tags = new Regex("<[^<>]*>", RegexOptions.Compiled);

        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private float m_characterSpacing;
        [SerializeField] private float m_charWidthMaxAdj;
        [SerializeField] private float m_lineSpacing;
        [SerializeField] private Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] private float m_outlineWidth;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private Vector4 m_margin;
        [NonSerialized] private bool propertiesChanged = true;
        [NonSerialized] private TMP_TextInfo info;

        public virtual string text
        {
            get => m_text;
            set { if (m_text == value) return; m_text = value; Changed(); }
        }

        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; Changed(); } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; Changed(); } }
        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; Changed(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; Changed(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { m_enableAutoSizing = value; Changed(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; Changed(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; Changed(); } }
        public float characterSpacing { get => m_characterSpacing; set { m_characterSpacing = value; Changed(); } }
        public float characterWidthAdjustment { get => m_charWidthMaxAdj; set { m_charWidthMaxAdj = value; Changed(); } }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; Changed(); } }
        public Color32 outlineColor { get => m_outlineColor; set { m_outlineColor = value; Changed(); } }
        public float outlineWidth { get => m_outlineWidth; set { m_outlineWidth = value; Changed(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; Changed(); } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; Changed(); } }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; Changed(); } }
        public virtual Vector4 margin { get => m_margin; set { m_margin = value; Changed(); } }

        public bool havePropertiesChanged => propertiesChanged;

        // Lines of the current text in the current rect width.
        public TMP_TextInfo textInfo
        {
            // This getter lays out the text on every read. TextMesh Pro returns the info from the
            // last mesh generation, so there lineCount can lag behind a text change until
            // ForceMeshUpdate.
            get
            {
                info ??= new TMP_TextInfo();
                var rect = rectTransform;
                float width = rect != null ? rect.rect.width : float.PositiveInfinity;
                Measure(m_text, width, out int lines);
                info.lineCount = lines;
                return info;
            }
        }

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // This only clears havePropertiesChanged, whereas TextMesh Pro regenerates the mesh
            // and text info here.
            propertiesChanged = false;
        }

        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity, out _);

        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width, out _);

        private void Changed()
        {
            propertiesChanged = true;
            SetVerticesDirty();
        }

        // Width and height of the text laid out greedily by words in the given width (when wrapping
        // is on and the width is finite and positive); margins are added around it.
        internal Vector2 Measure(string value, float width, out int lineCount)
        {
            lineCount = 0;
            if (string.IsNullOrEmpty(value)) return Vector2.zero;
            // Every span in angle brackets is removed here, while TextMesh Pro strips only the
            // tags it recognizes and shows unknown ones as text.
            if (m_isRichText) value = Tags.Replace(value, "");
            // fontSize is used even with enableAutoSizing on, whereas TextMesh Pro then picks a
            // size between fontSizeMin and fontSizeMax that fits the rect.
            float size = Math.Max(0f, m_fontSize);
            float charWidth = CharacterWidthEm * size * (1f + m_characterSpacing * 0.01f);
            float wrap = width - m_margin.x - m_margin.z;
            bool wrapping = m_TextWrappingMode != TextWrappingModes.NoWrap && wrap > 0f && !float.IsInfinity(wrap) && charWidth > 0f;
            float widest = 0f;
            foreach (var paragraph in value.Replace("\r", "").Split('\n'))
            {
                if (!wrapping)
                {
                    lineCount++;
                    widest = Math.Max(widest, paragraph.Length * charWidth);
                    continue;
                }
                float line = 0f;
                bool lineStarted = false;
                lineCount++;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = word.Length * charWidth;
                    float next = lineStarted ? line + charWidth + w : w;
                    if (lineStarted && next > wrap)
                    {
                        widest = Math.Max(widest, line);
                        lineCount++;
                        next = w;
                    }
                    // A word longer than the line breaks across lines.
                    while (next > wrap && next > charWidth)
                    {
                        int fit = Math.Max(1, (int)Math.Floor(wrap / charWidth));
                        widest = Math.Max(widest, fit * charWidth);
                        lineCount++;
                        next -= fit * charWidth;
                    }
                    line = next;
                    lineStarted = true;
                }
                widest = Math.Max(widest, line);
            }
            float height = lineCount * LineHeightEm * size + Math.Max(0, lineCount - 1) * m_lineSpacing * 0.01f * size;
            return new Vector2(widest + m_margin.x + m_margin.z, height + m_margin.y + m_margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public override Vector4 margin { get => base.margin; set => base.margin = value; }
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
            public SubmitEvent() { }
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
            public OnChangeEvent() { }
        }

        [SerializeField] private string m_Text = "";
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [NonSerialized] internal bool isFocused;

        public string text { get => m_Text; set => SetText(value, true); }
        public SubmitEvent onSubmit => m_OnSubmit;
        public OnChangeEvent onValueChanged => m_OnValueChanged;

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable()) isFocused = true;
        }

        public void DeactivateInputField(bool clearSelection = false) { isFocused = false; }

        // What pressing Enter in the field does: onSubmit with the current text.
        internal void Submit() { m_OnSubmit?.Invoke(m_Text); }

        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            if (notify) m_OnValueChanged?.Invoke(m_Text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            public OptionData() { }
            internal OptionData(string text) { m_Text = text; }
            /// <summary>
            /// This is internal here but public in TextMesh Pro, whose OptionData also carries an
            /// image that this stub lacks.
            /// </summary>
            internal string text { get => m_Text; set => m_Text = value; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
            public DropdownEvent() { }
        }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();
        [NonSerialized] private bool expanded;

        public List<OptionData> options => m_Options ??= new List<OptionData>();
        public DropdownEvent onValueChanged => m_OnValueChanged;
        public bool IsExpanded => expanded;

        // Choosing an option in the open list: sets the value, notifies and closes the list.
        internal int value
        {
            get => m_Value;
            set { Set(value, true); expanded = false; }
        }

        internal string shownText => m_Value >= 0 && m_Value < options.Count ? options[m_Value]?.text : null;

        internal void Show()
        {
            if (IsActive() && IsInteractable()) expanded = true;
        }

        public void AddOptions(List<string> options)
        {
            if (options == null) return;
            foreach (var option in options) this.options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        /// <summary>
        /// This does nothing here; TextMesh Pro's RefreshShownValue writes the chosen option into
        /// the caption text and image.
        /// </summary>
        public void RefreshShownValue() { }

        public void Hide() { expanded = false; }

        private void Set(int input, bool notify)
        {
            int next = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (next == m_Value) return;
            m_Value = next;
            if (notify) m_OnValueChanged?.Invoke(next);
        }
    }
}
