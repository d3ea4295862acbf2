// Stand-in for MAUI's layouts and content containers: they hold children (Parent, BindingContext), nothing is measured.
using System.Collections;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

[ContentProperty(nameof(Children))]
public abstract class Layout : View, IEnumerable<IView>
{
    protected Layout() => Children = new ElementCollection<IView>(v => Adopt(v as Element), v => Orphan(v as Element));
    public IList<IView> Children { get; }
    public Thickness Padding { get; set; }
    public bool IsClippedToBounds { get; set; }
    public void Add(IView child) => Children.Add(child);
    public bool Remove(IView child) => Children.Remove(child);
    public void Insert(int index, IView child) => Children.Insert(index, child);
    public void Clear() => Children.Clear();
    public int Count => Children.Count;
    public IView this[int index] { get => Children[index]; set => Children[index] = value; }
    internal override IEnumerable<Element> HostChildren => Children.OfType<Element>();
    public IEnumerator<IView> GetEnumerator() => Children.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class StackBase : Layout
{
    public double Spacing { get; set; }
}

public class VerticalStackLayout : StackBase { }
public class HorizontalStackLayout : StackBase { }

public class FlexLayout : Layout
{
    public Layouts.FlexWrap Wrap { get; set; }
    public Layouts.FlexJustify JustifyContent { get; set; }
}

public sealed class RowDefinition
{
    public RowDefinition() { }
    public RowDefinition(GridLength height) => Height = height;
    public GridLength Height { get; set; } = GridLength.Star;
}

public sealed class ColumnDefinition
{
    public ColumnDefinition() { }
    public ColumnDefinition(GridLength width) => Width = width;
    public GridLength Width { get; set; } = GridLength.Star;
}

public class DefinitionCollection<T> : List<T>
{
    public DefinitionCollection(params T[] definitions) : base(definitions) { }
}

public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
{
    public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
}

public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
{
    public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
}

public class Grid : Layout
{
    public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
    public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
    public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
    public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

    public RowDefinitionCollection RowDefinitions { get; set; } = new();
    public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
    public double RowSpacing { get; set; }
    public double ColumnSpacing { get; set; }

    public void Add(IView view, int column = 0, int row = 0)
    {
        if (view is BindableObject b) { SetColumn(b, column); SetRow(b, row); }
        Children.Add(view);
    }

    public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty)!;
    public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
    public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty)!;
    public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
    public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty)!;
    public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
    public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty)!;
    public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
}

[ContentProperty(nameof(Content))]
public class ContentView : View
{
    View? _content;
    public View? Content
    {
        get => _content;
        set { Orphan(_content); _content = value; Adopt(value); }
    }
    public Thickness Padding { get; set; }
    internal override IEnumerable<Element> HostChildren => _content == null ? Array.Empty<Element>() : new[] { _content };
}

[ContentProperty(nameof(Content))]
public class Border : View
{
    public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Border));

    View? _content;
    public View? Content
    {
        get => _content;
        set { Orphan(_content); _content = value; Adopt(value); }
    }
    public Thickness Padding { get; set; }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get; set; } = 1;
    public Shape? StrokeShape { get; set; }
    internal override IEnumerable<Element> HostChildren => _content == null ? Array.Empty<Element>() : new[] { _content };
}

public enum ScrollToPosition { MakeVisible, Start, Center, End }

public class ScrolledEventArgs : EventArgs
{
    public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
    public double ScrollX { get; }
    public double ScrollY { get; }
}

[ContentProperty(nameof(Content))]
public class ScrollView : View
{
    View? _content;
    public View? Content
    {
        get => _content;
        set { Orphan(_content); _content = value; Adopt(value); }
    }
    public Thickness Padding { get; set; }
    public ScrollOrientation Orientation { get; set; }
    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    public double ScrollX { get; private set; }
    public double ScrollY { get; private set; }
    public event EventHandler<ScrolledEventArgs>? Scrolled;

    public Task ScrollToAsync(double x, double y, bool animated)
    {
        ScrollX = x; ScrollY = y;
        Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
        return Task.CompletedTask;
    }

    public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated) => Task.CompletedTask;
    internal override IEnumerable<Element> HostChildren => _content == null ? Array.Empty<Element>() : new[] { _content };
}

public class RefreshView : ContentView
{
    bool _isRefreshing;
    /// <summary>Turning it on (the host's pull to refresh) raises Refreshing and runs Command, as MAUI does.</summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            if (_isRefreshing == value) return;
            _isRefreshing = value;
            OnPropertyChanged();
            if (!value) return;
            Refreshing?.Invoke(this, EventArgs.Empty);
            if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
        }
    }
    public System.Windows.Input.ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
    public Color? RefreshColor { get; set; }
    public event EventHandler? Refreshing;
    internal override bool IsTwoWayByDefault(string propertyName) => propertyName == nameof(IsRefreshing);
}

public abstract class Brush
{
    public static implicit operator Brush(Color color) => new SolidColorBrush(color);
}

public class SolidColorBrush : Brush
{
    public SolidColorBrush() { }
    public SolidColorBrush(Color color) => Color = color;
    public Color? Color { get; set; }
}
