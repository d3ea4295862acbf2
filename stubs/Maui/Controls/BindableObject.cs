// Stand-in for MAUI's bindable objects and bindings: a value store per object, one-way bindings (two-way where MAUI's default is) that follow INotifyPropertyChanged.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Unlike MAUI's BindingMode, this enum has no OneTime member.
/// </summary>
public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource }

public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

public sealed class BindableProperty
{
    public string PropertyName { get; }
    public Type ReturnType { get; }
    public Type DeclaringType { get; }
    public object? DefaultValue { get; }
    public BindingMode DefaultBindingMode { get; }
    public bool IsAttached { get; }
    internal BindingPropertyChangedDelegate? Changed { get; }

    BindableProperty(string name, Type returnType, Type declaringType, object? defaultValue, BindingMode mode, BindingPropertyChangedDelegate? changed, bool attached)
    {
        PropertyName = name; ReturnType = returnType; DeclaringType = declaringType; DefaultBindingMode = mode; Changed = changed; IsAttached = attached;
        DefaultValue = defaultValue ?? (returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null ? Activator.CreateInstance(returnType) : null);
    }

    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged, false);

    public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged, true);

    public override string ToString() => $"{DeclaringType.Name}.{PropertyName}";
}

public abstract class BindableObject : INotifyPropertyChanged
{
    readonly Dictionary<BindableProperty, object?> _values = new();
    List<BindingExpression>? _bindings;
    object? _context;
    bool _contextSet;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IDispatcher Dispatcher => Dispatching.Dispatcher.GetForCurrentThread()!;

    public virtual object? BindingContext
    {
        get => _context;
        set
        {
            _contextSet = value != null;
            ChangeContext(value ?? (this as Element)?.Parent?.BindingContext);
        }
    }

    internal void SetInheritedContext(object? context)
    {
        if (!_contextSet) ChangeContext(context);
    }

    void ChangeContext(object? context)
    {
        if (ReferenceEquals(_context, context)) return;
        _context = context;
        if (_bindings != null) foreach (var b in _bindings.ToArray()) b.Apply();
        foreach (var child in ContextChildren.ToArray()) child.SetInheritedContext(context);
        OnBindingContextChanged();
        OnPropertyChanged(nameof(BindingContext));
    }

    /// <summary>Objects that inherit this object's BindingContext.</summary>
    internal virtual IEnumerable<BindableObject> ContextChildren => Array.Empty<BindableObject>();

    protected virtual void OnBindingContextChanged() { }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (_bindings != null && propertyName != null)
            foreach (var b in _bindings.ToArray()) if (b.Name == propertyName) b.WriteBack();
    }

    /// <summary>Properties whose bindings are two-way unless a Mode says otherwise (as in MAUI).</summary>
    internal virtual bool IsTwoWayByDefault(string propertyName) => false;

    public object? GetValue(BindableProperty property) => _values.TryGetValue(property, out var v) ? v : property.DefaultValue;

    /// <summary>
    /// In MAUI, calling SetValue from code removes a one-way binding on that property; this stub
    /// keeps the binding, so the next Apply overwrites the value.
    /// </summary>
    public void SetValue(BindableProperty property, object? value)
    {
        value = HeadlessHost.ConvertTo(value, property.ReturnType);
        var old = GetValue(property);
        _values[property] = value;
        if (Equals(old, value)) return;
        property.Changed?.Invoke(this, old!, value!);
        OnPropertyChanged(property.PropertyName);
    }

    public void SetBinding(BindableProperty targetProperty, BindingBase binding) => AddBinding(new BindingExpression(this, targetProperty.PropertyName, targetProperty, binding));

    /// <summary>Binding on a CLR property by name (the XAML loader's {Binding}).</summary>
    internal void SetBinding(string clrPropertyName, BindingBase binding) => AddBinding(new BindingExpression(this, clrPropertyName, null, binding));

    void AddBinding(BindingExpression expression)
    {
        _bindings ??= new();
        var old = _bindings.FirstOrDefault(b => b.Name == expression.Name);
        if (old != null) { old.Detach(); _bindings.Remove(old); }
        _bindings.Add(expression);
        expression.Apply();
    }

    /// <summary>Sets a property the way a Setter, style or theme value does: through the CLR property when there is one, else the value store.</summary>
    internal void SetPropertyValue(BindableProperty property, object? value)
    {
        var clr = property.IsAttached ? null : FindClrProperty(GetType(), property.PropertyName);
        if (clr?.SetMethod != null) clr.SetValue(this, HeadlessHost.ConvertTo(value, clr.PropertyType));
        else SetValue(property, value);
    }

    internal object? GetPropertyValue(BindableProperty property)
    {
        var clr = property.IsAttached ? null : FindClrProperty(GetType(), property.PropertyName);
        return clr?.GetMethod != null ? clr.GetValue(this) : GetValue(property);
    }

    internal static PropertyInfo? FindClrProperty(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p != null && p.GetIndexParameters().Length == 0) return p;
        }
        return null;
    }

    internal static BindableProperty? FindBindableProperty(Type type, string name) =>
        type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
}

/// <summary>One binding on one target property.</summary>
sealed class BindingExpression
{
    readonly BindableObject _target;
    readonly BindableProperty? _property;
    readonly PropertyInfo? _clr;
    readonly BindingBase _binding;
    readonly BindingWatcher _watcher;
    bool _busy;
    public string Name { get; }

    public BindingExpression(BindableObject target, string name, BindableProperty? property, BindingBase binding)
    {
        _target = target; Name = name; _binding = binding;
        _clr = property is { IsAttached: true } ? null : BindableObject.FindClrProperty(target.GetType(), name);
        _property = property ?? (_clr == null ? BindableObject.FindBindableProperty(target.GetType(), name) : null);
        _watcher = new BindingWatcher(binding, Apply);
    }

    Type TargetType => _clr?.PropertyType ?? _property?.ReturnType ?? typeof(object);

    /// <summary>
    /// Default resolves only to TwoWay or OneWay here, whereas MAUI uses the property's
    /// DefaultBindingMode as it is, including OneWayToSource.
    /// </summary>
    BindingMode Mode => _binding.Mode != BindingMode.Default ? _binding.Mode
        : _property != null && _property.DefaultBindingMode == BindingMode.TwoWay || _target.IsTwoWayByDefault(Name) ? BindingMode.TwoWay : BindingMode.OneWay;

    public void Apply()
    {
        if (_busy || Mode == BindingMode.OneWayToSource) return;
        if (!_watcher.TryGet(_target.BindingContext, TargetType, out var value)) return;
        _busy = true;
        try
        {
            if (_clr?.SetMethod != null) _clr.SetValue(_target, HeadlessHost.ConvertTo(value, _clr.PropertyType));
            else if (_property != null) _target.SetValue(_property, value);
        }
        finally { _busy = false; }
    }

    public void WriteBack()
    {
        if (_busy || Mode is not (BindingMode.TwoWay or BindingMode.OneWayToSource) || _binding is not Binding b) return;
        var value = _clr?.GetMethod != null ? _clr.GetValue(_target) : _property != null ? _target.GetValue(_property) : null;
        _busy = true;
        try { b.TrySetSource(_target.BindingContext, value); }
        finally { _busy = false; }
    }

    public void Detach() => _watcher.Unsubscribe();
}

/// <summary>Evaluates a binding against a context and calls back when anything along its path changes.</summary>
sealed class BindingWatcher
{
    readonly BindingBase _binding;
    readonly Action _changed;
    readonly List<Action> _subscriptions = new();

    public BindingWatcher(BindingBase binding, Action changed) { _binding = binding; _changed = changed; }

    public bool TryGet(object? context, Type targetType, out object? value)
    {
        Unsubscribe();
        return _binding.TryEvaluate(context, targetType, Subscribe, out value);
    }

    /// <summary>
    /// This stub subscribes with strong handlers that live until the next evaluation or Detach,
    /// whereas MAUI listens along the path through weak proxies.
    /// </summary>
    void Subscribe(INotifyPropertyChanged source, string? property)
    {
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (property == null || string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property) _changed();
        };
        source.PropertyChanged += handler;
        _subscriptions.Add(() => source.PropertyChanged -= handler);
    }

    public void Unsubscribe()
    {
        foreach (var s in _subscriptions) s();
        _subscriptions.Clear();
    }
}

public abstract class BindingBase
{
    public BindingMode Mode { get; set; }
    public string? StringFormat { get; set; }
    public object? FallbackValue { get; set; }
    public object? TargetNullValue { get; set; }

    internal abstract bool TryEvaluate(object? context, Type targetType, Action<INotifyPropertyChanged, string?> subscribe, out object? value);

    private protected bool Finish(bool ok, object? value, out object? result)
    {
        if (!ok) { result = FallbackValue; return FallbackValue != null; }
        value ??= TargetNullValue;
        // StringFormat is applied whatever the target type, whereas MAUI ignores it unless the
        // target property is a string.
        result = StringFormat != null && value != null ? Format(StringFormat, value, new[] { value }) : value;
        return true;
    }

    /// <summary>As MAUI's TryFormat: a format that doesn't fit its arguments gives <paramref name="unformatted"/>.</summary>
    private protected static object? Format(string format, object? unformatted, object?[] args)
    {
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return unformatted; }
    }
}

public sealed class Binding : BindingBase
{
    public const string SelfPath = ".";
    public string Path { get; set; } = SelfPath;
    public IValueConverter? Converter { get; set; }
    public object? ConverterParameter { get; set; }
    public object? Source { get; set; }

    public Binding() { }

    public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null, object? converterParameter = null, string? stringFormat = null, object? source = null)
    {
        Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
    }

    /// <summary>
    /// Paths split only on dots into plain property names, so an indexer part such as Items[0]
    /// fails here, while MAUI resolves indexers.
    /// </summary>
    string[] Parts => string.IsNullOrWhiteSpace(Path) || Path.Trim() == SelfPath ? Array.Empty<string>() : Path.Trim().Split('.');

    internal override bool TryEvaluate(object? context, Type targetType, Action<INotifyPropertyChanged, string?> subscribe, out object? value)
    {
        var current = Source ?? context;
        var ok = current != null;
        foreach (var part in Parts)
        {
            if (current == null) { ok = false; break; }
            if (current is INotifyPropertyChanged npc) subscribe(npc, part);
            var p = BindableObject.FindClrProperty(current.GetType(), part);
            if (p == null) { ok = false; break; }
            current = p.GetValue(current);
        }
        if (ok && Converter != null) current = Converter.Convert(current, targetType, ConverterParameter, CultureInfo.CurrentCulture);
        return Finish(ok, current, out value);
    }

    internal void TrySetSource(object? context, object? value)
    {
        var parts = Parts;
        var current = Source ?? context;
        if (current == null || parts.Length == 0) return;
        for (var i = 0; i < parts.Length - 1 && current != null; i++)
            current = BindableObject.FindClrProperty(current.GetType(), parts[i])?.GetValue(current);
        var p = current == null ? null : BindableObject.FindClrProperty(current.GetType(), parts[^1]);
        if (p?.SetMethod == null) return;
        if (Converter != null) value = Converter.ConvertBack(value, p.PropertyType, ConverterParameter, CultureInfo.CurrentCulture);
        p.SetValue(current, HeadlessHost.ConvertTo(value, p.PropertyType));
    }
}

public sealed class MultiBinding : BindingBase
{
    public IList<BindingBase> Bindings { get; set; } = new List<BindingBase>();

    internal override bool TryEvaluate(object? context, Type targetType, Action<INotifyPropertyChanged, string?> subscribe, out object? value)
    {
        var values = new object?[Bindings.Count];
        for (var i = 0; i < values.Length; i++)
            if (!Bindings[i].TryEvaluate(context, typeof(object), subscribe, out values[i])) return Finish(false, null, out value);
        // Without StringFormat the values are joined with spaces. This stub's MultiBinding has no
        // converter, unlike MAUI's, which takes an IMultiValueConverter.
        value = StringFormat != null ? Format(StringFormat, string.Join(" ", values), values) : string.Join(" ", values);
        return true;
    }
}

/// <summary>A compiled binding (SetBinding with a getter lambda).</summary>
sealed class TypedBinding<TSource, TProperty> : BindingBase
{
    readonly Func<TSource, TProperty> _getter;
    public IValueConverter? Converter { get; init; }
    public object? ConverterParameter { get; init; }
    public object? Source { get; init; }
    public TypedBinding(Func<TSource, TProperty> getter) => _getter = getter;

    internal override bool TryEvaluate(object? context, Type targetType, Action<INotifyPropertyChanged, string?> subscribe, out object? value)
    {
        var source = Source ?? context;
        if (source is not TSource typed) return Finish(false, null, out value);
        if (source is INotifyPropertyChanged npc) subscribe(npc, null);
        object? v;
        try { v = _getter(typed); } catch (NullReferenceException) { return Finish(false, null, out value); }
        if (Converter != null) v = Converter.Convert(v, targetType, ConverterParameter, CultureInfo.CurrentCulture);
        return Finish(true, v, out value);
    }
}

public interface IValueConverter
{
    object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
}

public static class BindableObjectExtensions
{
    public static void SetBinding<TSource, TProperty>(this BindableObject self, BindableProperty targetProperty, Func<TSource, TProperty> getter,
        BindingMode mode = BindingMode.Default, IValueConverter? converter = null, object? converterParameter = null, string? stringFormat = null,
        object? source = null, object? fallbackValue = null, object? targetNullValue = null)
        => self.SetBinding(targetProperty, new TypedBinding<TSource, TProperty>(getter)
        {
            Mode = mode, Converter = converter, ConverterParameter = converterParameter, StringFormat = stringFormat,
            Source = source, FallbackValue = fallbackValue, TargetNullValue = targetNullValue,
        });

    /// <summary>Headless: the app's theme is Light unless Application.UserAppTheme says Dark.</summary>
    public static void SetAppTheme<T>(this BindableObject self, BindableProperty targetProperty, T light, T dark)
        => self.SetPropertyValue(targetProperty, Application.Current?.RequestedTheme == ApplicationModel.AppTheme.Dark ? dark : light);

    /// <summary>
    /// The colour is chosen once; MAUI re-applies the matching value when the app theme changes,
    /// but this stub never does.
    /// </summary>
    public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Graphics.Color light, Graphics.Color dark)
        => self.SetAppTheme(targetProperty, light, dark);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ContentPropertyAttribute : Attribute
{
    public string Name { get; }
    public ContentPropertyAttribute(string name) => Name = name;
}

public class Command : ICommand
{
    readonly Action<object?> _execute;
    readonly Func<object?, bool>? _canExecute;
    public Command(Action<object?> execute, Func<object?, bool>? canExecute = null) { _execute = execute; _canExecute = canExecute; }
    /// <summary>
    /// Handlers are discarded and the stub has no ChangeCanExecute, so CanExecuteChanged never
    /// fires, whereas MAUI's Command raises it from ChangeCanExecute.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}

public sealed class Command<T> : Command
{
    /// <summary>
    /// The parameter is cast straight to T, so a wrong type throws. MAUI's Command&lt;T&gt; instead
    /// skips the call when the parameter is not a valid T.
    /// </summary>
    public Command(Action<T> execute) : base(o => execute((T)o!)) { }
}
