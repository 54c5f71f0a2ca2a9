// A stand-in for Unity's UI Toolkit controls: text, buttons, fields with value-change events,
// and the document that holds a panel's tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text ?? ""; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }
        internal void Click() { if (enabledInHierarchy) { clicked?.Invoke(); SendEvent(new ClickEvent()); } }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; } = Color.white;
    }

    public class ScrollView : VisualElement { }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        protected T current;
        protected BaseField(string label) { this.label = label; }
        public string label { get; set; }
        public virtual T value
        {
            get => current;
            set
            {
                var old = current;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<T>.Default.Equals(old, current)) SendEvent(new ChangeEvent<T> { previousValue = old, newValue = current });
            }
        }
        public virtual void SetValueWithoutNotify(T newValue) => current = newValue;
        // Sets the value from typed text, as a user's entry would.
        internal abstract void Enter(string text);
        internal virtual string Shown => Convert.ToString(current, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { current = ""; }
        public bool isPasswordField { get; set; }
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool isReadOnly { get; set; }
        public override void SetValueWithoutNotify(string v) => current = maxLength >= 0 && v?.Length > maxLength ? v[..maxLength] : v ?? "";
        internal override void Enter(string text) => value = text;
        internal override string Shown => isPasswordField ? new string('*', current.Length) : current;
    }

    public class IntegerField : BaseField<int>
    {
        public IntegerField() : this(null) { }
        public IntegerField(string label, int maxLength = -1) : base(label) { this.maxLength = maxLength; }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        internal override void Enter(string text) { if (int.TryParse(text, out var v)) value = v; }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }
        public string text { get; set; }
        internal override void Enter(string text) { if (bool.TryParse(text, out var v)) value = v; }
    }

    public class Foldout : BaseField<bool>
    {
        public Foldout() : base(null) { current = true; }
        public string text { get; set; }
        internal override void Enter(string text) { if (bool.TryParse(text, out var v)) value = v; }
    }

    public class SliderInt : BaseField<int>
    {
        /// <summary>
        /// direction and pageSize are ignored in this stub, unlike Unity's SliderInt, where they
        /// set the slider's orientation and its page size; only label, start and end are kept here.
        /// </summary>
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : base(label) { lowValue = start; highValue = end; current = start; }
        public int lowValue { get; set; }
        public int highValue { get; set; }
        public bool showInputField { get; set; }
        public override void SetValueWithoutNotify(int v) => current = Math.Clamp(v, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
        internal override void Enter(string text) { if (int.TryParse(text, out var v)) value = v; }
    }

    public class DropdownField : BaseField<string>
    {
        List<string> choiceList = new();
        public DropdownField() : base(null) { }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        /// <summary>
        /// formatSelectedValueCallback and formatListItemCallback are ignored in this stub, unlike
        /// Unity's DropdownField, which uses them to format the shown value and the list entries;
        /// here Shown always prints the raw choice strings.
        /// </summary>
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null) : base(label)
        {
            choiceList = choices ?? new();
            current = defaultIndex >= 0 && defaultIndex < choiceList.Count ? choiceList[defaultIndex] : null;
        }
        public List<string> choices { get => choiceList; set => choiceList = value ?? new(); }
        public int index
        {
            get => current == null ? -1 : choiceList.IndexOf(current);
            set => this.value = value >= 0 && value < choiceList.Count ? choiceList[value] : null;
        }
        // A choice by its number or by its text.
        internal override void Enter(string text)
        {
            if (choiceList.Contains(text)) value = text;
            else if (int.TryParse(text, out var i) && i >= 0 && i < choiceList.Count) index = i;
        }
        internal override string Shown => current + "  {" + string.Join(" | ", choiceList) + "}";
    }

    public class ThemeStyleSheet : Object { }

    public class PanelTextSettings : UnityEngine.TextCore.Text.TextSettings { }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1;
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelTextSettings textSettings { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        readonly VisualElement root = new();
        public UIDocument() { root.document = this; Player.documents.Add(this); }
        public VisualElement rootVisualElement => root;
        public PanelSettings panelSettings { get; set; }
    }
}

namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode { Static, Dynamic }

    public class FontAsset : ScriptableObject
    {
        public Font sourceFont { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public Texture2D[] atlasTextures { get; set; } = Array.Empty<Texture2D>();
        public Material material { get; set; } = new();
        public static FontAsset CreateFontAsset(Font font) => font == null ? null : new FontAsset { sourceFont = font };
    }

    public class TextSettings : ScriptableObject
    {
        public List<FontAsset> fallbackFontAssets { get; set; } = new();
    }
}
