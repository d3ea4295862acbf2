/*
 * Builds the data template for image entries in the ticket conversation timeline: a padded grid
 * holding a rounded bubble that stacks a fixed-size image above a small timestamp. Each view is
 * bound to a TicketTimelineItem. IsMine triggers push the bubble to the right or left edge. Light
 * and dark colours are taken from resources through FindStaticResource. Tapping the image raises
 * OnImageTapped on this page.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using Fennorio.Services;
using Fennorio.Models;
using Fennorio.Controls;

namespace Fennorio.Pages;

[QueryProperty(nameof(TicketId), "ticketId")]
public partial class TicketDetailsPage : ContentPage
{
    private string? _ticketId;
    private bool _isLoading;
    private List<object> _conversationItems = new();
    private List<string> _timelineImagePaths = new();
    private string? _currentUserEmail;
    private readonly HashSet<string> _seenMessageKeys = new();
    private readonly HashSet<string> _pendingMessageKeys = new();
    private int _lastProcessedMessageCount = 0;

    /// <summary>
    /// The factory lambda runs for each item the list creates a view for, so every item gets its
    /// own views and its own tap subscription to this page.
    /// </summary>
    private DataTemplate CreateImageTimelineItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 8)
            };

            var bubble = new Border
            {
                MaximumWidthRequest = 220,
                Padding = new Thickness(8),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
            };
            // The app theme picks the light or dark value at runtime; a missing resource key
            // passes null.
            bubble.SetAppTheme<object?>(VisualElement.BackgroundColorProperty,
                FindStaticResource("SurfaceBackgroundLight"),
                FindStaticResource("SurfaceBackgroundDark"));

            // Two triggers are needed because a DataTrigger only applies while its binding equals
            // its Value, so true and false each need their own setter.
            var mineTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding(nameof(TicketTimelineItem.IsMine)),
                Value = true
            };
            mineTrigger.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End });
            bubble.Triggers.Add(mineTrigger);

            var othersTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding(nameof(TicketTimelineItem.IsMine)),
                Value = false
            };
            othersTrigger.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start });
            bubble.Triggers.Add(othersTrigger);

            var stack = new VerticalStackLayout
            {
                Spacing = 6
            };

            var image = new Image
            {
                WidthRequest = 180,
                HeightRequest = 180,
                Aspect = Aspect.AspectFill
            };
            image.SetBinding(Image.SourceProperty, new Binding(nameof(TicketTimelineItem.ImagePath)));

            var tap = new TapGestureRecognizer();
            tap.Tapped += OnImageTapped;
            // Binding to "." passes the whole TicketTimelineItem as the parameter, so the tap
            // handler can tell which image was tapped.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            image.GestureRecognizers.Add(tap);
            stack.Children.Add(image);

            var timestamp = new Label
            {
                FontSize = 11
            };
            timestamp.SetBinding(Label.TextProperty, new Binding(nameof(TicketTimelineItem.TimestampText)));
            timestamp.SetAppTheme<object?>(Label.TextColorProperty,
                FindStaticResource("TextSecondaryLight"),
                FindStaticResource("TextSecondaryDark"));
            stack.Children.Add(timestamp);

            bubble.Content = stack;
            grid.Children.Add(bubble);
            return grid;
        });
    }

    /// <summary>
    /// Page resources are checked first, so a page entry overrides an application entry with the
    /// same key; null comes back when neither has it.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
