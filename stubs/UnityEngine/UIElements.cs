// A stand-in for Unity's UI Toolkit: a real element tree with styles kept as set, class lists,
// queries, callbacks, enabled state and scheduled items run by the player loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's VisualElement.Add puts the child into contentContainer. This stub always inserts
    /// into the element itself, even when contentContainer is overridden.
    /// </summary>
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
    public enum LanguageDirection { Inherit, LTR, RTL }
    public enum SliderDirection { Horizontal, Vertical }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum TextGeneratorType { Standard, Advanced }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new(value);
    }

    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new() { value = v };
        public static implicit operator StyleFloat(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleColor(Color v) => new(v);
        public static implicit operator StyleColor(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value; public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleBackground
    {
        public Texture2D texture; public Sprite sprite; public StyleKeyword keyword;
        public StyleBackground(Texture2D t) { texture = t; sprite = null; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Sprite s) { texture = s?.texture; sprite = s; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleBackground(StyleKeyword k) => new() { keyword = k };
    }

    public struct Angle
    {
        public float value;
        public Angle(float degrees) { value = degrees; }
        public static Angle Degrees(float degrees) => new(degrees);
        public float ToRadians() => value * MathF.PI / 180;
    }

    public struct Rotate { public Angle angle; public Rotate(Angle angle) { this.angle = angle; } }

    public struct StyleRotate
    {
        public Rotate value; public StyleKeyword keyword;
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleRotate(Rotate v) => new(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new() { keyword = k };
    }

    public struct FontDefinition
    {
        public UnityEngine.TextCore.Text.FontAsset fontAsset;
        public static FontDefinition FromSDFFont(UnityEngine.TextCore.Text.FontAsset f) => new() { fontAsset = f };
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value; public StyleKeyword keyword;
        public static implicit operator StyleFontDefinition(FontDefinition v) => new() { value = v };
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new() { keyword = k };
    }

    public sealed class IStyle
    {
        public StyleLength width, height, minWidth, minHeight, maxWidth, maxHeight, left, top, right, bottom, fontSize, flexBasis;
        public StyleLength marginTop, marginBottom, marginLeft, marginRight, paddingTop, paddingBottom, paddingLeft, paddingRight;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleFloat flexGrow, flexShrink, opacity, borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
        public StyleColor color, backgroundColor, borderTopColor, borderBottomColor, borderLeftColor, borderRightColor, unityBackgroundImageTintColor;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Wrap> flexWrap;
        public StyleEnum<Align> alignItems, alignSelf, alignContent;
        public StyleEnum<Justify> justifyContent;
        public StyleEnum<Overflow> overflow;
        public StyleEnum<Position> position;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleEnum<FontStyle> unityFontStyleAndWeight;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleEnum<TextGeneratorType> unityTextGenerator;
        public StyleBackground backgroundImage;
        public StyleRotate rotate;
        public StyleFontDefinition unityFontDefinition;
    }

    public class EventBase { public VisualElement target { get; internal set; } }
    public class ClickEvent : EventBase { }
    public class PointerUpEvent : EventBase { public int button; public int pointerId; public Vector3 localPosition, position; }
    public class PointerEnterEvent : EventBase { }
    public class PointerLeaveEvent : EventBase { }
    public class MouseEnterEvent : EventBase { }
    public class MouseLeaveEvent : EventBase { }
    public class FocusInEvent : EventBase { }
    public class FocusOutEvent : EventBase { }
    public class GeometryChangedEvent : EventBase { }
    public class ChangeEvent<T> : EventBase { public T previousValue { get; internal set; } public T newValue { get; internal set; } }
    public delegate void EventCallback<in T>(T evt);

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
    }

    public sealed class IVisualElementScheduler
    {
        readonly VisualElement owner;
        internal IVisualElementScheduler(VisualElement owner) { this.owner = owner; }
        public IVisualElementScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem { owner = owner, action = action, due = Time.realtimeSinceStartupAsDouble };
            Player.scheduled.Add(item);
            return item;
        }
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal VisualElement owner; internal Action action; internal double due, interval = -1; internal bool paused, done;
        public IVisualElementScheduledItem StartingIn(long ms) { due = Time.realtimeSinceStartupAsDouble + ms / 1000.0; return this; }
        public IVisualElementScheduledItem Every(long ms) { interval = ms / 1000.0; return this; }
        public void Pause() => paused = true;
        public void Resume() => paused = false;
        internal void Run(double now)
        {
            if (paused || done || now < due || owner.Root?.document == null) return;
            if (interval < 0) done = true; else due = now + Math.Max(interval, .001);
            action();
        }
    }

    public sealed class Hierarchy
    {
        readonly VisualElement owner;
        internal Hierarchy(VisualElement owner) { this.owner = owner; }
        public IEnumerable<VisualElement> Children() => owner.children.ToList();
        public int childCount => owner.children.Count;
    }

    public sealed class MeshGenerationContext { public Painter2D painter2D { get; internal set; } }

    public class VisualElement
    {
        internal readonly List<VisualElement> children = new();
        internal readonly HashSet<string> classes = new();
        internal readonly Dictionary<Type, List<Delegate>> callbacks = new();
        internal UIDocument document;
        internal bool geometrySent, dirty = true;
        bool enabledSelfValue = true;
        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public LanguageDirection languageDirection { get; set; }
        public IStyle style { get; } = new();
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new(this);
        public IVisualElementScheduler schedule => new(this);
        public Action<MeshGenerationContext> generateVisualContent;
        public int childCount => children.Count;
        public VisualElement this[int index] => children[index];
        public IEnumerable<VisualElement> Children() => children.ToList();
        /// <summary>
        /// Unity computes layout, contentRect and worldBound from the resolved layout. Here all
        /// three are fixed at 1000 by 650 at the origin, whatever styles or parents are set.
        /// </summary>
        public Rect layout => new(0, 0, 1000, 650);
        public Rect contentRect => new(0, 0, 1000, 650);
        public Rect worldBound => new(0, 0, 1000, 650);
        /// <summary>
        /// Unity maps the point through the element's world transform. This stub returns it
        /// unchanged.
        /// </summary>
        public Vector2 WorldToLocal(Vector2 p) => p;
        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (parent?.enabledInHierarchy ?? true);
        internal VisualElement Root { get { var e = this; while (e.parent != null) e = e.parent; return e; } }

        /// <summary>
        /// This ignores any override of contentContainer, unlike Unity's Add.
        /// </summary>
        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement child)
        {
            // Unity throws ArgumentNullException for a null child. This stub silently does
            // nothing.
            if (child == null) return;
            child.RemoveFromHierarchy();
            // An index past the end is clamped to append here, where Unity throws
            // ArgumentOutOfRangeException.
            children.Insert(Math.Min(index, children.Count), child);
            child.parent = this;
            if (Root.document != null) Player.JoinedPanel(child);
        }
        public int IndexOf(VisualElement child) => children.IndexOf(child);
        /// <summary>
        /// Removing an element that is not a child is silently ignored here. Unity throws
        /// ArgumentException.
        /// </summary>
        public void Remove(VisualElement child) { if (children.Remove(child)) child.parent = null; }
        public void Clear() { foreach (var c in children.ToList()) Remove(c); }
        public void RemoveFromHierarchy() => parent?.Remove(this);
        public void BringToFront() { var p = parent; if (p != null) { p.children.Remove(this); p.children.Add(this); } }
        public void MarkDirtyRepaint() => dirty = true;
        public void SetEnabled(bool value) => enabledSelfValue = value;

        public void AddToClassList(string c) => classes.Add(c);
        public void RemoveFromClassList(string c) => classes.Remove(c);
        public void EnableInClassList(string c, bool on) { if (on) classes.Add(c); else classes.Remove(c); }
        public bool ClassListContains(string c) => classes.Contains(c);
        public IEnumerable<string> GetClasses() => classes;

        public T GetFirstAncestorOfType<T>() where T : VisualElement { for (var p = parent; p != null; p = p.parent) if (p is T t) return t; return null; }

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase
        {
            if (!callbacks.TryGetValue(typeof(T), out var list)) callbacks[typeof(T)] = list = new();
            // Unity skips registering the same callback twice. This stub appends duplicates, so a
            // callback registered twice runs twice.
            list.Add(callback);
        }
        public void UnregisterCallback<T>(EventCallback<T> callback) where T : EventBase { if (callbacks.TryGetValue(typeof(T), out var list)) list.Remove(callback); }
        internal bool Handles(Type t) => callbacks.TryGetValue(t, out var list) && list.Count > 0;
        // Sends the event to this element, then up the tree as Unity's bubbling does.
        public void SendEvent<T>(T e, bool bubble = true) where T : EventBase
        {
            e.target ??= this;
            // Callbacks run at once on the calling thread, with no panel dispatch and no
            // trickle-down phase.
            for (var el = this; el != null; el = bubble ? el.parent : null)
                if (el.callbacks.TryGetValue(typeof(T), out var list))
                    foreach (var cb in list.ToList()) ((EventCallback<T>)cb)(e);
        }

        internal IEnumerable<VisualElement> Descendants() { foreach (var c in children.ToList()) { yield return c; foreach (var d in c.Descendants()) yield return d; } }
        internal IEnumerable<T> Find<T>(string name, string className) where T : VisualElement =>
            new[] { this }.Concat(Descendants()).OfType<T>().Where(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className)));
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new(Find<T>(name, className));
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => Query<VisualElement>(name, className);
    }

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> found;
        internal UQueryBuilder(IEnumerable<T> found) { this.found = found.ToList(); }
        public void ForEach(Action<T> action) => found.ForEach(action);
        public List<T> ToList() => found.ToList();
        public T First() => found.FirstOrDefault();
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Find<T>(name, className).FirstOrDefault();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);
    }
}
