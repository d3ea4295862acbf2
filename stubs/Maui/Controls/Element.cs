// Stand-in for MAUI's element tree (Element, VisualElement, View), resources, styles and triggers: state only, nothing drawn.
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

/// <summary>A list that tells its owner when items come and go (children, gestures, triggers, spans).</summary>
public class ElementCollection<T> : Collection<T>
{
    readonly Action<T>? _added, _removed;
    public ElementCollection(Action<T>? added = null, Action<T>? removed = null) { _added = added; _removed = removed; }
    protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _added?.Invoke(item); }
    protected override void SetItem(int index, T item) { _removed?.Invoke(this[index]); base.SetItem(index, item); _added?.Invoke(item); }
    protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); _removed?.Invoke(old); }
    protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var o in old) _removed?.Invoke(o); }
}

public class Element : BindableObject
{
    Element? _parent;

    public Element? Parent
    {
        get => _parent;
        set
        {
            if (ReferenceEquals(_parent, value)) return;
            _parent = value;
            if (value != null) SetInheritedContext(value.BindingContext);
        }
    }

    /// <summary>Names registered by the XAML loader on a root (page or template instance).</summary>
    internal Dictionary<string, object>? NameScope { get; set; }

    public object? FindByName(string name)
    {
        for (Element? e = this; e != null; e = e.Parent)
            if (e.NameScope != null && e.NameScope.TryGetValue(name, out var found)) return found;
        return null;
    }

    public T? FindByName<T>(string name) => FindByName(name) is T t ? t : default;

    /// <summary>The children the host's `show` walks.</summary>
    internal virtual IEnumerable<Element> HostChildren => Array.Empty<Element>();

    internal override IEnumerable<BindableObject> ContextChildren => HostChildren;

    /// <summary>Makes <paramref name="child"/> a child of this element (Parent, inherited BindingContext).</summary>
    internal void Adopt(Element? child)
    {
        if (child == null) return;
        child.Parent = this;
        child.SetInheritedContext(BindingContext);
    }

    internal static void Orphan(Element? child)
    {
        if (child != null) child.Parent = null;
    }
}

public class NavigableElement : Element
{
    INavigation? _navigation;
    public INavigation Navigation => _navigation ??= new PageNavigation(this);
}

public class FocusEventArgs : EventArgs { }

public class VisualElement : NavigableElement
{
    public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
    public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1.0);
    public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement));
    public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);

    public bool IsVisible { get => (bool)GetValue(IsVisibleProperty)!; set => SetValue(IsVisibleProperty, value); }
    public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty)!; set => SetValue(IsEnabledProperty, value); }
    public double Opacity { get => (double)GetValue(OpacityProperty)!; set => SetValue(OpacityProperty, value); }
    public Color? BackgroundColor { get => (Color?)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public bool InputTransparent { get; set; }
    /// <summary>
    /// These sizing properties, InputTransparent and Margin are plain properties here, while MAUI
    /// backs them with bindable properties, so no BindableProperty exists here for bindings, styles
    /// or setters to target.
    /// </summary>
    public double WidthRequest { get; set; } = -1;
    public double HeightRequest { get; set; } = -1;
    public double MinimumWidthRequest { get; set; } = -1;
    public double MinimumHeightRequest { get; set; } = -1;
    public double MaximumWidthRequest { get; set; } = double.PositiveInfinity;
    public double MaximumHeightRequest { get; set; } = double.PositiveInfinity;
    /// <summary>Headless: nothing is measured, the height stays -1.</summary>
    public double Height { get; private set; } = -1;

    public Window? Window
    {
        get
        {
            for (Element? e = this; e != null; e = e.Parent) if (e is Window w) return w;
            return null;
        }
    }

    ResourceDictionary? _resources;
    public ResourceDictionary Resources { get => _resources ??= new(); set => _resources = value; }

    Style? _style;
    public Style? Style
    {
        get => _style;
        // Unlike MAUI, TargetType is not checked, and values set by an earlier style stay in place
        // when the style is replaced or cleared.
        set { _style = value; value?.ApplyTo(this); }
    }

    IList<TriggerBase>? _triggers;
    public IList<TriggerBase> Triggers => _triggers ??= new ElementCollection<TriggerBase>(t => t.Attach(this));

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (_triggers != null) foreach (var t in _triggers) t.Evaluate(this);
    }

    public bool IsFocused { get; private set; }
    public event EventHandler<FocusEventArgs>? Focused;
    /// <summary>
    /// Handlers are dropped and SizeChanged is never raised here, while MAUI raises it whenever the
    /// element's width or height changes.
    /// </summary>
    public event EventHandler? SizeChanged { add { } remove { } }

    /// <summary>
    /// Unlike MAUI, focus is granted whether or not the element can take it, and the result is
    /// always true.
    /// </summary>
    public bool Focus()
    {
        if (IsFocused) return true;
        IsFocused = true;
        Focused?.Invoke(this, new FocusEventArgs());
        return true;
    }

    /// <summary>
    /// MAUI raises Unfocused when focus is lost; this stub has no such event and only clears the
    /// flag.
    /// </summary>
    public void Unfocus() => IsFocused = false;
}

public class View : VisualElement, IView
{
    public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
    public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);

    public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty)!; set => SetValue(HorizontalOptionsProperty, value); }
    public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty)!; set => SetValue(VerticalOptionsProperty, value); }
    public Thickness Margin { get; set; }

    IList<IGestureRecognizer>? _gestures;
    public IList<IGestureRecognizer> GestureRecognizers => _gestures ??= new ElementCollection<IGestureRecognizer>(
        g => { if (g is BindableObject b) b.SetInheritedContext(BindingContext); if (g is Element e) e.Parent = this; });

    internal override IEnumerable<BindableObject> ContextChildren =>
        _gestures == null ? base.ContextChildren : base.ContextChildren.Concat(_gestures.OfType<BindableObject>());

    /// <summary>Host: a tap on this view (its TapGestureRecognizers).</summary>
    internal bool SendTapped()
    {
        var taps = _gestures?.OfType<TapGestureRecognizer>().ToList();
        if (taps == null || taps.Count == 0) return false;
        foreach (var t in taps) t.SendTapped(this);
        return true;
    }
}

public struct LayoutOptions
{
    public LayoutAlignment Alignment { get; set; }
    public bool Expands { get; set; }
    public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
    public static readonly LayoutOptions Start = new(LayoutAlignment.Start, false);
    public static readonly LayoutOptions Center = new(LayoutAlignment.Center, false);
    public static readonly LayoutOptions End = new(LayoutAlignment.End, false);
    public static readonly LayoutOptions Fill = new(LayoutAlignment.Fill, false);
    public override string ToString() => Alignment.ToString();
}

public enum LayoutAlignment { Start, Center, End, Fill }

/// <summary>
/// MAUI also defines Italic = 2; this stub has only None and Bold.
/// </summary>
[Flags] public enum FontAttributes { None = 0, Bold = 1 }

/// <summary>XAML children with x:Key are added by key (no content property, as in MAUI).</summary>
public class ResourceDictionary : IDictionary<string, object>
{
    readonly Dictionary<string, object> _own = new();
    public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
    /// <summary>Where the loader read this dictionary from (Source="Resources/Styles/Colors.xaml").</summary>
    public Uri? Source { get; set; }

    public bool TryGetValue(string key, out object value)
    {
        if (_own.TryGetValue(key, out value!)) return true;
        foreach (var merged in MergedDictionaries.Reverse())
            if (merged.TryGetValue(key, out value)) return true;
        value = null!;
        return false;
    }

    public object this[string key]
    {
        get => TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"Resource '{key}' not found.");
        set => _own[key] = value;
    }

    /// <summary>
    /// A duplicate key overwrites the earlier value here, while MAUI's ResourceDictionary.Add
    /// throws ArgumentException for a key that is already present.
    /// </summary>
    public void Add(string key, object value) => _own[key] = value;
    public bool ContainsKey(string key) => TryGetValue(key, out _);
    public bool Remove(string key) => _own.Remove(key);
    public ICollection<string> Keys => _own.Keys;
    public ICollection<object> Values => _own.Values;
    public int Count => _own.Count;
    public bool IsReadOnly => false;
    public void Add(KeyValuePair<string, object> item) => _own[item.Key] = item.Value;
    public void Clear() => _own.Clear();
    public bool Contains(KeyValuePair<string, object> item) => _own.Contains(item);
    public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_own).CopyTo(array, arrayIndex);
    public bool Remove(KeyValuePair<string, object> item) => _own.Remove(item.Key);
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _own.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[ContentProperty(nameof(Setters))]
public sealed class Style
{
    public Type? TargetType { get; set; }
    public IList<Setter> Setters { get; } = new List<Setter>();

    internal void ApplyTo(BindableObject target)
    {
        foreach (var s in Setters) s.Apply(target);
    }
}

public sealed class Setter
{
    public BindableProperty? Property { get; set; }
    public object? Value { get; set; }

    internal void Apply(BindableObject target)
    {
        if (Property == null) return;
        target.SetPropertyValue(Property, Value);
    }
}

public abstract class TriggerBase : BindableObject
{
    public IList<Setter> Setters { get; } = new List<Setter>();

    readonly Dictionary<VisualElement, Dictionary<BindableProperty, object?>?> _applied = new();

    internal void Attach(VisualElement element)
    {
        _applied[element] = null;
        Evaluate(element);
    }

    /// <summary>True when the conditions hold for <paramref name="element"/>; watches their bindings (made on first use, after the loader filled them in).</summary>
    internal abstract bool IsMet(VisualElement element);

    /// <summary>Applies the setters while the condition holds and restores the old values when it stops.</summary>
    internal void Evaluate(VisualElement element)
    {
        var met = IsMet(element);
        var saved = _applied.GetValueOrDefault(element);
        if (met && saved == null)
        {
            saved = Setters.Where(s => s.Property != null).GroupBy(s => s.Property!).ToDictionary(g => g.Key, g => element.GetPropertyValue(g.Key));
            _applied[element] = saved;
            foreach (var s in Setters) s.Apply(element);
        }
        else if (!met && saved != null)
        {
            _applied[element] = null;
            foreach (var (p, v) in saved) element.SetPropertyValue(p, v);
        }
    }

    internal static bool Matches(object? bound, object? expected)
    {
        if (Equals(bound, expected)) return true;
        if (bound == null || expected == null) return false;
        return string.Equals(Convert.ToString(bound, System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToString(expected, System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }
}

[ContentProperty(nameof(Setters))]
public sealed class DataTrigger : TriggerBase
{
    public DataTrigger() { }
    /// <summary>
    /// The target type is ignored here, while MAUI stores it as the trigger's TargetType.
    /// </summary>
    public DataTrigger(Type targetType) { }
    public BindingBase? Binding { get; set; }
    public object? Value { get; set; }
    readonly Dictionary<VisualElement, BindingWatcher> _watchers = new();

    internal override bool IsMet(VisualElement element)
    {
        if (Binding == null) return false;
        if (!_watchers.TryGetValue(element, out var w)) _watchers[element] = w = new BindingWatcher(Binding, () => Evaluate(element));
        return w.TryGet(element.BindingContext, typeof(object), out var v) && Matches(v, Value);
    }
}

public abstract class Condition { }

public sealed class BindingCondition : Condition
{
    public BindingBase? Binding { get; set; }
    public object? Value { get; set; }
}

[ContentProperty(nameof(Setters))]
public sealed class MultiTrigger : TriggerBase
{
    public IList<Condition> Conditions { get; } = new List<Condition>();
    readonly Dictionary<VisualElement, List<(BindingCondition, BindingWatcher)>> _watchers = new();

    internal override bool IsMet(VisualElement element)
    {
        // MAUI also honours PropertyCondition; here only BindingConditions with a Binding count,
        // and with none the trigger never fires.
        var conditions = Conditions.OfType<BindingCondition>().Where(c => c.Binding != null).ToList();
        if (conditions.Count == 0) return false;
        if (!_watchers.TryGetValue(element, out var list) || list.Count != conditions.Count)
        {
            list?.ForEach(x => x.Item2.Unsubscribe());
            _watchers[element] = list = conditions.Select(c => (c, new BindingWatcher(c.Binding!, () => Evaluate(element)))).ToList();
        }
        var met = true;
        foreach (var (c, w) in list) // evaluate all so every condition stays watched
            if (!(w.TryGet(element.BindingContext, typeof(object), out var v) && Matches(v, c.Value))) met = false;
        return met;
    }
}
