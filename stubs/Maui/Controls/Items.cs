// Stand-in for MAUI's item views and templates: CollectionView and BindableLayout build one view per item (BindingContext = item).
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Input;

namespace Microsoft.Maui.Controls;

public class DataTemplate
{
    readonly Func<object>? _load;
    public DataTemplate() { }
    public DataTemplate(Func<object> loadTemplate) => _load = loadTemplate;
    public DataTemplate(Type type) { Type = type; _load = () => Activator.CreateInstance(type)!; }
    /// <summary>The page/view type of a {DataTemplate local:Type}.</summary>
    public Type? Type { get; }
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

public enum SelectionMode { None, Single, Multiple }
public enum ItemsLayoutOrientation { Vertical, Horizontal }
public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
public enum ItemsUpdatingScrollMode { KeepItemsInView, KeepScrollOffset, KeepLastItemInView }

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
    public static readonly IItemsLayout Horizontal = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
    public double ItemSpacing { get; set; }
}

public class GridItemsLayout : ItemsLayout
{
    public GridItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
    public GridItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
    public GridItemsLayout(int span, ItemsLayoutOrientation orientation) : base(orientation) => Span = span;
    public int Span { get; set; } = 1;
    public double HorizontalItemSpacing { get; set; }
    public double VerticalItemSpacing { get; set; }
}

public class SelectionChangedEventArgs : EventArgs
{
    public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
    { PreviousSelection = previousSelection; CurrentSelection = currentSelection; }
    public IReadOnlyList<object> PreviousSelection { get; }
    public IReadOnlyList<object> CurrentSelection { get; }
}

public class ItemsViewScrolledEventArgs : EventArgs
{
    public double HorizontalDelta { get; init; }
    public double VerticalDelta { get; init; }
    public double HorizontalOffset { get; init; }
    public double VerticalOffset { get; init; }
    public int FirstVisibleItemIndex { get; init; }
    public int CenterItemIndex { get; init; }
    public int LastVisibleItemIndex { get; init; }
}

public class ScrollToRequestEventArgs : EventArgs
{
    public ScrollToRequestEventArgs(object? item, int index, ScrollToPosition position) { Item = item; Index = index; ScrollToPosition = position; }
    public object? Item { get; }
    public int Index { get; }
    public ScrollToPosition ScrollToPosition { get; }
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
    public DataTemplate? EmptyViewTemplate { get; set; }
    public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get; set; }
    public int RemainingItemsThreshold { get; set; } = -1;
    public ICommand? RemainingItemsThresholdReachedCommand { get; set; }
    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    public event EventHandler? RemainingItemsThresholdReached;
    public event EventHandler<ItemsViewScrolledEventArgs>? Scrolled;
    public event EventHandler<ScrollToRequestEventArgs>? ScrollToRequested;

    public void ScrollTo(object item, object? group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
        => ScrollTo(Items().IndexOf(item), -1, position, animate);

    public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
    {
        var items = Items();
        ScrollToRequested?.Invoke(this, new ScrollToRequestEventArgs(index >= 0 && index < items.Count ? items[index] : null, index, position));
        SendScrolled(index);
    }

    /// <summary>Host (and ScrollTo): the list scrolled so that item <paramref name="lastVisibleIndex"/> is the last one shown.</summary>
    internal void SendScrolled(int lastVisibleIndex)
    {
        Scrolled?.Invoke(this, new ItemsViewScrolledEventArgs { FirstVisibleItemIndex = 0, LastVisibleItemIndex = lastVisibleIndex, CenterItemIndex = lastVisibleIndex / 2 });
        if (RemainingItemsThreshold >= 0 && Items().Count - 1 - lastVisibleIndex <= RemainingItemsThreshold)
        {
            RemainingItemsThresholdReached?.Invoke(this, EventArgs.Empty);
            if (RemainingItemsThresholdReachedCommand?.CanExecute(null) == true) RemainingItemsThresholdReachedCommand.Execute(null);
        }
    }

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
    public object? Header { get; set; }
    public object? Footer { get; set; }
    public DataTemplate? HeaderTemplate { get; set; }
    public DataTemplate? FooterTemplate { get; set; }
    public IItemsLayout ItemsLayout { get; set; } = LinearItemsLayout.Vertical;
    public ItemSizingStrategy ItemSizingStrategy { get; set; }
}

public abstract class SelectableItemsView : StructuredItemsView
{
    object? _selectedItem;
    readonly List<object> _selectedItems = new();

    public SelectionMode SelectionMode { get; set; }
    public ICommand? SelectionChangedCommand { get; set; }
    public object? SelectionChangedCommandParameter { get; set; }
    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (Equals(_selectedItem, value)) return;
            var previous = _selectedItem == null ? Array.Empty<object>() : new[] { _selectedItem };
            _selectedItem = value;
            OnPropertyChanged();
            RaiseSelectionChanged(previous, value == null ? Array.Empty<object>() : new[] { value });
        }
    }

    public IList<object> SelectedItems
    {
        get => _selectedItems;
        set
        {
            var previous = _selectedItems.ToArray();
            _selectedItems.Clear();
            if (value != null) _selectedItems.AddRange(value);
            RaiseSelectionChanged(previous, _selectedItems.ToArray());
        }
    }

    internal override bool IsTwoWayByDefault(string propertyName) => propertyName is nameof(SelectedItem) or nameof(SelectedItems);

    void RaiseSelectionChanged(IReadOnlyList<object> previous, IReadOnlyList<object> current)
    {
        SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(previous, current));
        if (SelectionChangedCommand?.CanExecute(SelectionChangedCommandParameter) == true) SelectionChangedCommand.Execute(SelectionChangedCommandParameter);
    }

    /// <summary>Host: the user picked item <paramref name="index"/> (Single: it becomes SelectedItem; Multiple: toggled); false when selection is off.</summary>
    internal bool SendItemSelected(int index)
    {
        var items = Items();
        if (index < 0 || index >= items.Count) return false;
        switch (SelectionMode)
        {
            case SelectionMode.Single: SelectedItem = items[index]; return true;
            case SelectionMode.Multiple:
                var next = SelectedItems.ToList();
                if (!next.Remove(items[index])) next.Add(items[index]);
                SelectedItems = next;
                return true;
            default: return false;
        }
    }
}

public class GroupableItemsView : SelectableItemsView
{
    public bool IsGrouped { get; set; }
}

public class CollectionView : GroupableItemsView { }

public static class BindableLayout
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(BindableLayout), propertyChanged: Changed);
    public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(BindableLayout), propertyChanged: Changed);
    public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(BindableLayout), propertyChanged: Changed);
    public static readonly BindableProperty EmptyViewProperty = BindableProperty.CreateAttached("EmptyView", typeof(object), typeof(BindableLayout));

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BindableObject, NotifyCollectionChangedEventHandler> Handlers = new();

    public static IEnumerable? GetItemsSource(BindableObject b) => (IEnumerable?)b.GetValue(ItemsSourceProperty);
    public static void SetItemsSource(BindableObject b, IEnumerable? value) => b.SetValue(ItemsSourceProperty, value);
    public static DataTemplate? GetItemTemplate(BindableObject b) => (DataTemplate?)b.GetValue(ItemTemplateProperty);
    public static void SetItemTemplate(BindableObject b, DataTemplate? value) => b.SetValue(ItemTemplateProperty, value);
    public static DataTemplateSelector? GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector?)b.GetValue(ItemTemplateSelectorProperty);
    public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector? value) => b.SetValue(ItemTemplateSelectorProperty, value);
    public static object? GetEmptyView(BindableObject b) => b.GetValue(EmptyViewProperty);
    public static void SetEmptyView(BindableObject b, object? value) => b.SetValue(EmptyViewProperty, value);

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
        var template = (DataTemplate?)GetItemTemplateSelector(b) ?? GetItemTemplate(b);
        foreach (var item in source) layout.Children.Add(DataTemplate.Materialize(template, item, layout));
    }
}
