/*
 * Sets up the ticket details page: the constructor loads the layout, asks Android to resize the
 * window for the soft keyboard, builds a command that opens a timeline image on its own page, and
 * binds the page to itself. The size handler relies on that resizing: it keeps the last page
 * height and scrolls to the bottom when the height drops while the comment editor has focus.
 */
using System.IO.Compression;
using System.Windows.Input;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Fennorio.Models;

namespace Fennorio.Pages;

public partial class TicketDetailsPage : ContentPage
{
    protected override async void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // A negative stored height means no baseline yet, so the first allocation only records the
        // height and skips the comparison.
        if (_lastPageHeight < 0)
        {
            _lastPageHeight = height;
            return;
        }

        var previousHeight = _lastPageHeight;
        _lastPageHeight = height;

        // НА iOS/Android размерът намалява, когато клавиатурата се отвори.
        // Ако полето е фокусирано и размерът намалява, скролваме.
        if (CommentEditor.IsFocused)
        {
            // Проверяваме дали размерът е намалял достатъчно (повече от 20px), за да е отваряне на клавиатурата
            if (height < previousHeight - 20)
            {
                // Example: a drop from 800 to 500 passes the check because 500 < 780, while 800 to
                // 790 does not.
                _isNearBottom = true;
                await RequestScrollToBottomAsync(ScrollRequestReason.MyCommentSent);
            }
        }
    }

    public ICommand OpenImageCommand { get; }

    public string TicketId
    {
        get => _ticketId;
        // The value is stored URL-decoded, and null becomes an empty string.
        set => _ticketId = Uri.UnescapeDataString(value ?? string.Empty);
    }

    public TicketDetailsPage()
    {
        InitializeComponent();

        Microsoft.Maui.Controls.Application.Current?
            .On<Microsoft.Maui.Controls.PlatformConfiguration.Android>()
            .UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);

        // Null items and items without an image path are ignored, and a failure while building or
        // pushing the page is logged instead of thrown.
        OpenImageCommand = new Command<TicketTimelineItem>(async item =>
        {
            if (item == null || string.IsNullOrWhiteSpace(item.ImagePath))
                return;

            try
            {
                var navigation = Navigation;
                var imagePage = new ContentPage
                {
                    Title = "Снимка",
                    BackgroundColor = Colors.Black
                };

                var grid = new Grid
                {
                    Padding = 12
                };
                grid.Children.Add(new Image
                {
                    Source = ImageSource.FromFile(item.ImagePath),
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                });
                imagePage.Content = grid;

                await navigation.PushAsync(imagePage);
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "TicketDetailsPage.OpenImageCommand failed.").ConfigureAwait(false);
            }
        });

        // The page is its own binding context, so bindings such as OpenImageCommand resolve
        // against its properties.
        BindingContext = this;
        TimelineCollection.ItemsSource = _timelineItems;
    }

    private void CommentEditor_Focused(object sender, FocusEventArgs e)
    {
    }
}
