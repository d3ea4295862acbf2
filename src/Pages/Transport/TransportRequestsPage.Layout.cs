/*
 * Builds the transport requests page in code: a header of action buttons, a search bar over a
 * hidden date-range search panel, a pull-to-refresh request list, and four status tabs. Fields
 * keep the controls that handlers need later.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages.Transport;

public partial class TransportRequestsPage : ContentPage
{
    private Button MoreButton = null!;
    private Button CompletedSearchToggleButton = null!;
    private SearchBar TransportSearchBar = null!;
    /// <summary>
    /// Starts hidden, like the panel inside it, so both must be shown.
    /// </summary>
    private VerticalStackLayout CompletedSearchContainer = null!;
    private Border CompletedSearchPanel = null!;
    private DatePicker CompletedFromDatePicker = null!;
    private DatePicker CompletedToDatePicker = null!;
    private Entry CompletedSearchEntry = null!;
    private CollectionView TransportRequestsCollection = null!;
    private Button ButtonNew = null!;
    private Button ButtonOrdered = null!;
    private Button ButtonLoaded = null!;
    private Button ButtonCompleted = null!;

    private void InitializeComponent()
    {
        Title = AppResources.TransportTitle;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Padding = new Thickness(12)
        };

        // Header
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(header, 0);

        var titleLabel = new Label
        {
            Text = AppResources.TransportTitle,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        Grid.SetColumn(titleLabel, 0);
        header.Add(titleLabel);

        var refreshButton = new Button
        {
            Text = AppResources.TransportRefresh,
            HeightRequest = 36,
            MinimumHeightRequest = 36,
            IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI
        };
        refreshButton.Clicked += OnWindowsRefreshClicked;
        Grid.SetColumn(refreshButton, 1);
        header.Add(refreshButton);

        var newRequestButton = new Button
        {
            Text = AppResources.TransportNewRequest,
            Style = FindResource("Button.Success") as Style,
            HeightRequest = 36,
            MinimumHeightRequest = 36,
            Padding = new Thickness(12, 4)
        };
        newRequestButton.Clicked += OnCreateTransportRequestClicked;
        Grid.SetColumn(newRequestButton, 2);
        header.Add(newRequestButton);

        MoreButton = new Button
        {
            Text = AppResources.TransportMore,
            HeightRequest = 36,
            MinimumHeightRequest = 36,
            Padding = new Thickness(12, 4),
            IsVisible = true
        };
        MoreButton.Clicked += OnMoreClicked;
        Grid.SetColumn(MoreButton, 3);
        header.Add(MoreButton);

        CompletedSearchToggleButton = new Button
        {
            Text = "🔍",
            FontSize = 16,
            WidthRequest = 38,
            HeightRequest = 36,
            MinimumWidthRequest = 38,
            MinimumHeightRequest = 36,
            Padding = new Thickness(0),
            IsVisible = false
        };
        CompletedSearchToggleButton.SetAppTheme(VisualElement.BackgroundColorProperty, FindResource("SurfaceBackgroundLight"), FindResource("SurfaceBackgroundDark"));
        CompletedSearchToggleButton.SetAppTheme(Button.TextColorProperty, FindResource("TextPrimaryLight"), FindResource("TextPrimaryDark"));
        CompletedSearchToggleButton.Clicked += OnCompletedSearchToggleClicked;
        Grid.SetColumn(CompletedSearchToggleButton, 4);
        header.Add(CompletedSearchToggleButton);

        root.Add(header);

        // Search area
        var searchGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(searchGrid, 1);

        TransportSearchBar = new SearchBar
        {
            Placeholder = ""
        };
        TransportSearchBar.SetAppTheme(VisualElement.BackgroundColorProperty, FindResource("InputBackgroundLight"), FindResource("InputBackgroundDark"));
        TransportSearchBar.SetAppTheme(SearchBar.TextColorProperty, FindResource("TextPrimaryLight"), FindResource("TextPrimaryDark"));
        TransportSearchBar.TextChanged += OnSearchTextChanged;
        TransportSearchBar.SearchButtonPressed += OnTransportSearchButtonPressed;
        Grid.SetRow(TransportSearchBar, 0);
        searchGrid.Add(TransportSearchBar);

        CompletedSearchContainer = new VerticalStackLayout
        {
            IsVisible = false,
            Spacing = 6,
            Margin = new Thickness(0, 4, 0, 0)
        };
        Grid.SetRow(CompletedSearchContainer, 1);

        CompletedSearchPanel = new Border
        {
            IsVisible = false,
            Padding = new Thickness(10),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
        };
        CompletedSearchPanel.SetAppTheme(Border.StrokeProperty, FindResource("SurfaceBorderLight"), FindResource("SurfaceBorderDark"));
        CompletedSearchPanel.SetAppTheme(VisualElement.BackgroundColorProperty, FindResource("SurfaceBackgroundLight"), FindResource("SurfaceBackgroundDark"));

        var panelStack = new VerticalStackLayout { Spacing = 8 };

        var dateGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };

        var fromLabel = new Label
        {
            Text = AppResources.From,
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(fromLabel, 0);
        dateGrid.Add(fromLabel);

        CompletedFromDatePicker = new DatePicker { FontSize = 14 };
        Grid.SetColumn(CompletedFromDatePicker, 1);
        dateGrid.Add(CompletedFromDatePicker);

        var toLabel = new Label
        {
            Text = AppResources.To,
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(toLabel, 2);
        dateGrid.Add(toLabel);

        CompletedToDatePicker = new DatePicker { FontSize = 14 };
        Grid.SetColumn(CompletedToDatePicker, 3);
        dateGrid.Add(CompletedToDatePicker);

        panelStack.Add(dateGrid);

        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };

        CompletedSearchEntry = new Entry
        {
            Placeholder = AppResources.TransportReportSearchPlaceholder,
            FontSize = 14,
            HeightRequest = 38,
            MinimumHeightRequest = 38
        };
        Grid.SetColumn(CompletedSearchEntry, 0);
        searchRow.Add(CompletedSearchEntry);

        var completedSearchButton = new Button
        {
            Text = "🔍",
            FontSize = 16,
            WidthRequest = 38,
            HeightRequest = 38,
            MinimumWidthRequest = 38,
            MinimumHeightRequest = 38,
            Padding = new Thickness(0)
        };
        completedSearchButton.SetAppTheme(VisualElement.BackgroundColorProperty, FindResource("SurfaceBackgroundLight"), FindResource("SurfaceBackgroundDark"));
        completedSearchButton.SetAppTheme(Button.TextColorProperty, FindResource("TextPrimaryLight"), FindResource("TextPrimaryDark"));
        completedSearchButton.Clicked += OnCompletedSearchClicked;
        Grid.SetColumn(completedSearchButton, 1);
        searchRow.Add(completedSearchButton);

        panelStack.Add(searchRow);

        CompletedSearchPanel.Content = panelStack;
        CompletedSearchContainer.Add(CompletedSearchPanel);
        searchGrid.Add(CompletedSearchContainer);

        root.Add(searchGrid);

        // Request list
        var refreshView = new RefreshView();
        Grid.SetRow(refreshView, 2);
        refreshView.Refreshing += OnRefreshRequested;

        var isDesktop = DeviceInfo.Platform == DevicePlatform.WinUI || DeviceInfo.Platform == DevicePlatform.MacCatalyst;

        TransportRequestsCollection = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                Span = isDesktop ? 3 : 1,
                HorizontalItemSpacing = 10,
                VerticalItemSpacing = 10
            },
            ItemTemplate = CreateRequestItemTemplate()
        };
        TransportRequestsCollection.SelectionChanged += OnTransportRequestSelectionChanged;

        refreshView.Content = TransportRequestsCollection;
        root.Add(refreshView);

        // Status tabs
        var tabsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(tabsGrid, 3);

        ButtonNew = new Button { Text = AppResources.TransportTabNew };
        ButtonNew.Clicked += OnNewClicked;
        Grid.SetColumn(ButtonNew, 0);
        tabsGrid.Add(ButtonNew);

        ButtonOrdered = new Button { Text = AppResources.TransportTabOrdered };
        ButtonOrdered.Clicked += OnOrderedClicked;
        Grid.SetColumn(ButtonOrdered, 1);
        tabsGrid.Add(ButtonOrdered);

        ButtonLoaded = new Button { Text = AppResources.TransportTabLoaded };
        ButtonLoaded.Clicked += OnLoadedClicked;
        Grid.SetColumn(ButtonLoaded, 2);
        tabsGrid.Add(ButtonLoaded);

        ButtonCompleted = new Button { Text = AppResources.TransportTabCompleted };
        ButtonCompleted.Clicked += OnCompletedClicked;
        Grid.SetColumn(ButtonCompleted, 3);
        tabsGrid.Add(ButtonCompleted);

        root.Add(tabsGrid);

        Content = root;
    }

    /// <summary>
    /// Checks page resources before application resources, returning null when neither holds the
    /// key.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var pageValue))
            return pageValue;
        if (Application.Current is not null && Application.Current.Resources.TryGetValue(key, out var appValue))
            return appValue;
        return null;
    }
}
