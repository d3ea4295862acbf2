// Stand-in for MAUI's layouts and content containers: they hold children (Parent, BindingContext), nothing is measured.
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

[ContentProperty(nameof(Children))]
public abstract class Layout : View
{
    protected Layout() => Children = new ElementCollection<IView>(v => Adopt(v as Element), v => Orphan(v as Element));
    public IList<IView> Children { get; }
    public Thickness Padding { get; set; }
    public void Add(IView child) => Children.Add(child);
    internal override IEnumerable<Element> HostChildren => Children.OfType<Element>();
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

    public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
    public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
    public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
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

public class Border : ContentView
{
    public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Border));

    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get; set; } = 1;
    public Shape? StrokeShape { get; set; }
}

public enum ScrollToPosition { MakeVisible, End }

public class ScrollView : ContentView
{
    public ScrollOrientation Orientation { get; set; }
    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    /// <summary>
    /// Completes at once without moving anything, and no Scrolled event is raised, unlike MAUI,
    /// whose ScrollView scrolls and raises Scrolled.
    /// </summary>
    public Task ScrollToAsync(double x, double y, bool animated) => Task.CompletedTask;
}

public class RefreshView : ContentView
{
    bool _isRefreshing;
    /// <summary>Turning it on (the host's pull to refresh) raises Refreshing, as MAUI does.</summary>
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
        }
    }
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
