// Stand-in for MAUI's item views and templates: CollectionView and BindableLayout build one view per item (BindingContext = item).
using System.Collections;
using System.Collections.Specialized;

namespace Microsoft.Maui.Controls;

public class DataTemplate
{
    readonly Func<object>? _load;
    public DataTemplate() { }
    public DataTemplate(Func<object> loadTemplate) => _load = loadTemplate;
    public DataTemplate(Type type) => _load = () => Activator.CreateInstance(type)!;
    public virtual object CreateContent() => _load?.Invoke() ?? throw new InvalidOperationException("DataTemplate has no content.");

    /// <summary>One view for one item: the selector's (or this) template, BindingContext = item; no template shows the item's text.</summary>
    internal static View Materialize(DataTemplate? template, object? item, BindableObject container)
    {
        if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item!, container);
        var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
        view.BindingContext = item;
        return view;
    }
}

public abstract class DataTemplateSelector : DataTemplate
{
    public DataTemplate SelectTemplate(object item, BindableObject container) => OnSelectTemplate(item, container);
    protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    public override object CreateContent() => throw new InvalidOperationException("A DataTemplateSelector cannot create content.");
}

/// <summary>
/// MAUI also has SelectionMode.Multiple, which this stub lacks.
/// </summary>
public enum SelectionMode { None, Single }
public enum ItemsLayoutOrientation { Vertical, Horizontal }
public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
/// <summary>
/// MAUI also has KeepScrollOffset, which this stub lacks; the mode is stored but has no effect
/// here.
/// </summary>
public enum ItemsUpdatingScrollMode { KeepItemsInView, KeepLastItemInView }

public interface IItemsLayout { }

public abstract class ItemsLayout : IItemsLayout
{
    protected ItemsLayout(ItemsLayoutOrientation orientation) => Orientation = orientation;
    public ItemsLayoutOrientation Orientation { get; set; }
}

public class LinearItemsLayout : ItemsLayout
{
    public LinearItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
    public static readonly IItemsLayout Vertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
}

public class GridItemsLayout : ItemsLayout
{
    public GridItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
    public GridItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
    public int Span { get; set; } = 1;
    public double HorizontalItemSpacing { get; set; }
    public double VerticalItemSpacing { get; set; }
}

public class SelectionChangedEventArgs : EventArgs
{
    public SelectionChangedEventArgs(IReadOnlyList<object> currentSelection) => CurrentSelection = currentSelection;
    public IReadOnlyList<object> CurrentSelection { get; }
}

public class ItemsViewScrolledEventArgs : EventArgs
{
    public int LastVisibleItemIndex { get; init; }
}

public abstract class ItemsView : View
{
    IEnumerable? _itemsSource;
    DataTemplate? _itemTemplate;
    List<View>? _itemViews;

    public IEnumerable? ItemsSource
    {
        get => _itemsSource;
        set
        {
            if (_itemsSource is INotifyCollectionChanged old) old.CollectionChanged -= OnSourceChanged;
            _itemsSource = value;
            if (value is INotifyCollectionChanged ncc) ncc.CollectionChanged += OnSourceChanged;
            Invalidate();
            OnPropertyChanged();
        }
    }

    public DataTemplate? ItemTemplate { get => _itemTemplate; set { _itemTemplate = value; Invalidate(); } }
    public object? EmptyView { get; set; }
    public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get; set; }
    public event EventHandler<ItemsViewScrolledEventArgs>? Scrolled;

    /// <summary>The list scrolled so that <paramref name="item"/> is the last one shown.</summary>
    public void ScrollTo(object item, object? group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
        => Scrolled?.Invoke(this, new ItemsViewScrolledEventArgs { LastVisibleItemIndex = Items().IndexOf(item) });

    internal List<object> Items() => _itemsSource?.Cast<object>().ToList() ?? new List<object>();

    /// <summary>The materialised item views (built on first use after a change of items or template).</summary>
    internal IReadOnlyList<View> ItemViews
    {
        get
        {
            if (_itemViews != null) return _itemViews;
            _itemViews = Items().Select(item => DataTemplate.Materialize(ItemTemplate, item, this)).ToList();
            foreach (var v in _itemViews) v.Parent = this;
            return _itemViews;
        }
    }

    void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => Invalidate();

    void Invalidate()
    {
        if (_itemViews != null) foreach (var v in _itemViews) v.Parent = null;
        _itemViews = null;
    }

    internal override IEnumerable<Element> HostChildren =>
        ItemViews.Count > 0 ? ItemViews : EmptyView is View v ? new[] { v } : Array.Empty<Element>();

    internal override IEnumerable<BindableObject> ContextChildren => EmptyView is View v ? new[] { v } : Array.Empty<BindableObject>();
}

public abstract class StructuredItemsView : ItemsView
{
    public IItemsLayout ItemsLayout { get; set; } = LinearItemsLayout.Vertical;
    public ItemSizingStrategy ItemSizingStrategy { get; set; }
}

public abstract class SelectableItemsView : StructuredItemsView
{
    object? _selectedItem;

    public SelectionMode SelectionMode { get; set; }
    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (Equals(_selectedItem, value)) return;
            _selectedItem = value;
            OnPropertyChanged();
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(value == null ? Array.Empty<object>() : new[] { value }));
        }
    }

    internal override bool IsTwoWayByDefault(string propertyName) => propertyName is nameof(SelectedItem);

    /// <summary>Host: the user picked item <paramref name="index"/> (Single: it becomes SelectedItem); false when selection is off.</summary>
    internal bool SendItemSelected(int index)
    {
        var items = Items();
        if (index < 0 || index >= items.Count || SelectionMode != SelectionMode.Single) return false;
        SelectedItem = items[index];
        return true;
    }
}

public class CollectionView : SelectableItemsView { }

public static class BindableLayout
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(BindableLayout), propertyChanged: Changed);
    /// <summary>
    /// MAUI's BindableLayout also offers ItemTemplate and EmptyView attached properties; here only
    /// the selector exists, so without one each item becomes a Label showing its text.
    /// </summary>
    public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(BindableLayout), propertyChanged: Changed);

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BindableObject, NotifyCollectionChangedEventHandler> Handlers = new();

    public static IEnumerable? GetItemsSource(BindableObject b) => (IEnumerable?)b.GetValue(ItemsSourceProperty);
    public static void SetItemsSource(BindableObject b, IEnumerable? value) => b.SetValue(ItemsSourceProperty, value);
    public static DataTemplateSelector? GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector?)b.GetValue(ItemTemplateSelectorProperty);
    public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector? value) => b.SetValue(ItemTemplateSelectorProperty, value);

    static void Changed(BindableObject b, object oldValue, object newValue)
    {
        if (oldValue is INotifyCollectionChanged oldNcc && Handlers.TryGetValue(b, out var h)) oldNcc.CollectionChanged -= h;
        if (newValue is INotifyCollectionChanged ncc)
        {
            var handler = Handlers.GetValue(b, key => (_, _) => Populate(key));
            ncc.CollectionChanged -= handler;
            ncc.CollectionChanged += handler;
        }
        Populate(b);
    }

    static void Populate(BindableObject b)
    {
        if (b is not Layout layout) return;
        layout.Children.Clear();
        var source = GetItemsSource(b);
        if (source == null) return;
        foreach (var item in source) layout.Children.Add(DataTemplate.Materialize(GetItemTemplateSelector(b), item, layout));
    }
}
