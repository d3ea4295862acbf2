/*
 * Builds the card that a transport request list shows for each TransportRequestRow, binding its
 * labels to the row's properties and colouring it from theme resources. CreateRequestItemTemplate
 * assembles a bordered vertical stack with a header, a carrier line, a date range, a route, and a
 * footer listing who requested, accepted and saw the request. CreateSeparator supplies the thin
 * dividers between sections. Colours come through LookupResource, which searches the page's
 * resources first and then the application's. SetAppTheme colours follow later theme switches. The
 * trigger colours from ThemeResource are fixed when a card is built.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Fennorio.Models.Transport;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages.Transport;

public partial class TransportRequestsPage
{
    /// <summary>
    /// The factory lambda runs once for each card the list creates, so every card gets its own
    /// controls; bindings without a source resolve against that card's TransportRequestRow binding
    /// context.
    /// </summary>
    private DataTemplate CreateRequestItemTemplate() => new DataTemplate(() =>
    {
        var card = new Border
        {
            Padding = new Thickness(14),
            StrokeThickness = 1
        };
        // A key found in neither dictionary resolves to null, so that theme variant gets no stroke
        // colour.
        card.SetAppTheme<object>(Border.StrokeProperty, LookupResource("SurfaceBorderLight"), LookupResource("SurfaceBorderDark"));
        card.SetAppTheme<object>(VisualElement.BackgroundColorProperty, LookupResource("SurfaceBackgroundLight"), LookupResource("SurfaceBackgroundDark"));
        // Highlights rows the current user has not seen; ThemeResource picks the light or dark key
        // once, when this card is built.
        card.Triggers.Add(new DataTrigger(typeof(Border))
        {
            Binding = new Binding(nameof(TransportRequestRow.IsSeenByCurrentUser)),
            Value = false,
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeResource("UnseenBackgroundLight", "UnseenBackgroundDark") }
            }
        });
        // Same mechanism as the unseen trigger, applied when SyncState equals 1; both triggers set
        // BackgroundColor, so a row matching both has two competing setters.
        card.Triggers.Add(new DataTrigger(typeof(Border))
        {
            Binding = new Binding(nameof(TransportRequestRow.SyncState)),
            Value = 1,
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeResource("PendingBackgroundLight", "PendingBackgroundDark") }
            }
        });
        card.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) };

        var content = new VerticalStackLayout { Spacing = 5 };

        // The star column takes the leftover width and the auto column fits the comment count, so
        // a long title truncates instead of pushing the count out of view.
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        var titleLabel = new Label
        {
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(titleLabel, 0);
        // The header format receives RequestNo as argument 0 and Client as argument 1, in the
        // order the bindings are listed.
        titleLabel.SetBinding(Label.TextProperty, new MultiBinding
        {
            StringFormat = AppResources.TransportRequestHeaderFormat,
            Bindings =
            {
                new Binding(nameof(TransportRequestRow.RequestNo)),
                new Binding(nameof(TransportRequestRow.Client))
            }
        });
        header.Children.Add(titleLabel);

        var commentsLabel = new Label
        {
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End
        };
        Grid.SetColumn(commentsLabel, 1);
        commentsLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.CommentCount), stringFormat: AppResources.TransportCommentsCountFormat));
        commentsLabel.SetAppTheme<object>(Label.TextColorProperty, LookupResource("TextSecondaryLight"), LookupResource("TextSecondaryDark"));
        header.Children.Add(commentsLabel);
        content.Children.Add(header);

        var carrierLabel = new Label
        {
            FontSize = 14,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        carrierLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.CarrierName), stringFormat: AppResources.TransportCarrierFormat));
        content.Children.Add(carrierLabel);

        content.Children.Add(CreateSeparator());

        var datesRow = new HorizontalStackLayout { Spacing = 4 };
        var loadingLabel = new Label { FontSize = 14 };
        loadingLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.LoadingAtUtc), stringFormat: AppResources.TransportLoadingDateFormat));
        datesRow.Children.Add(loadingLabel);
        datesRow.Children.Add(new Label { Text = AppResources.TransportUntil, FontSize = 14 });
        var requiredByLabel = new Label { FontSize = 14 };
        // This date uses a fixed day.month.year pattern with two-digit day and month, unlike the
        // loading date, whose format comes from the string resources.
        requiredByLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.RequiredByUtc), stringFormat: "{0:dd.MM.yyyy}"));
        datesRow.Children.Add(requiredByLabel);
        content.Children.Add(datesRow);

        // The two star columns split the remaining width equally between the addresses, and the
        // auto column keeps the arrow at its natural width between them.
        var routeGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6
        };
        var loadingAddressLabel = new Label
        {
            FontSize = 14,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        Grid.SetColumn(loadingAddressLabel, 0);
        loadingAddressLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.LoadingAddress), stringFormat: AppResources.TransportAddressFormat));
        routeGrid.Children.Add(loadingAddressLabel);

        var arrowLabel = new Label
        {
            Text = "→",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(arrowLabel, 1);
        routeGrid.Children.Add(arrowLabel);

        var unloadingAddressLabel = new Label
        {
            FontSize = 14,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        Grid.SetColumn(unloadingAddressLabel, 2);
        // Unlike the loading address, this binding has no string format, so the raw address text
        // is shown.
        unloadingAddressLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.UnloadingAddress)));
        routeGrid.Children.Add(unloadingAddressLabel);
        content.Children.Add(routeGrid);

        content.Children.Add(CreateSeparator());

        var footer = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        // Stacks the requester above the accepter in the left footer column, leaving the right
        // column for the seen count.
        var peopleStack = new VerticalStackLayout { Spacing = 5 };
        Grid.SetColumn(peopleStack, 0);

        var requestedByLabel = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        requestedByLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.RequestedByName), stringFormat: AppResources.TransportRequestedByFormat));
        requestedByLabel.SetAppTheme<object>(Label.TextColorProperty, LookupResource("TextSecondaryLight"), LookupResource("TextSecondaryDark"));
        peopleStack.Children.Add(requestedByLabel);

        var acceptedByLabel = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        acceptedByLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.AcceptedByName), stringFormat: AppResources.TransportAcceptedByFormat));
        acceptedByLabel.SetAppTheme<object>(Label.TextColorProperty, LookupResource("TextSecondaryLight"), LookupResource("TextSecondaryDark"));
        // While Status is the string "new", opacity 0 hides the accepter line but keeps its space,
        // so the footer height stays the same before and after acceptance.
        acceptedByLabel.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = new Binding(nameof(TransportRequestRow.Status)),
            Value = "new",
            Setters =
            {
                new Setter { Property = VisualElement.OpacityProperty, Value = 0d }
            }
        });
        peopleStack.Children.Add(acceptedByLabel);
        footer.Children.Add(peopleStack);

        // Start alignment pins the seen count to the top of the footer, level with the requester
        // line.
        var seenLabel = new Label
        {
            FontSize = 13,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.End
        };
        Grid.SetColumn(seenLabel, 1);
        seenLabel.SetBinding(Label.TextProperty, new Binding(nameof(TransportRequestRow.SeenCount), stringFormat: AppResources.TransportSeenCountFormat));
        seenLabel.SetAppTheme<object>(Label.TextColorProperty, LookupResource("TextSecondaryLight"), LookupResource("TextSecondaryDark"));
        footer.Children.Add(seenLabel);
        content.Children.Add(footer);

        card.Content = content;
        return card;
    });

    /// <summary>
    /// Called once per divider because a view can have only one parent; each call returns a fresh
    /// 1-unit line with 3 units of space above and below.
    /// </summary>
    private BoxView CreateSeparator()
    {
        var separator = new BoxView
        {
            HeightRequest = 1,
            Margin = new Thickness(0, 3)
        };
        separator.SetAppTheme<object>(VisualElement.BackgroundColorProperty, LookupResource("SurfaceBorderLight"), LookupResource("SurfaceBorderDark"));
        return separator;
    }

    /// <summary>
    /// The theme is read at call time; when Application.Current is null, the comparison is false
    /// and the light key is used.
    /// </summary>
    private object ThemeResource(string lightKey, string darkKey) =>
        LookupResource(Application.Current?.RequestedTheme == AppTheme.Dark ? darkKey : lightKey);

    /// <summary>
    /// Page resources are searched before application resources, so a key defined on the page
    /// overrides the app-wide value of the same name.
    /// </summary>
    private object LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // If Application.Current is null, the null-conditional result compares unequal to true, so
        // the method returns null instead of throwing.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
