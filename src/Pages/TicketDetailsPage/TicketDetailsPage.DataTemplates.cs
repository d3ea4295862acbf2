using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Services;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using ClosedXML.Excel;
using SkiaSharp;
using static Fennorio.Resources.Languages.Resources;
#if WINDOWS
using WinRT.Interop;
#endif

#if ANDROID
using Android.Content;
#endif

#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics;
#endif
#if IOS
using Foundation;
using UIKit;
#endif

namespace Fennorio.Pages;

[QueryProperty(nameof(TicketId), "ticketId")]
public partial class TicketDetailsPage : ContentPage
{
	private void LoadDataTemplate()
	{
		_systemTemplate = new DataTemplate(() =>
		{
			var authorLabel = new Label
			{
				FontSize = 11
			};

			authorLabel.SetBinding(
				Label.TextProperty,
				static (TicketTimelineItem item) => item.AuthorText,
				stringFormat: "от: {0}");

			authorLabel.SetAppThemeColor(
				Label.TextColorProperty,
				Get<Color>("TextSecondaryLight"),
				Get<Color>("TextSecondaryDark"));

			var timestampLabel = new Label
			{
				FontSize = 11
			};

			timestampLabel.SetBinding(
				Label.TextProperty,
				static (TicketTimelineItem item) => item.TimestampText,
				stringFormat: "на: {0}");

			timestampLabel.SetAppThemeColor(
				Label.TextColorProperty,
				Get<Color>("TextSecondaryLight"),
				Get<Color>("TextSecondaryDark"));

			var messageLabel = new Label
			{
				FontSize = 13,
				HorizontalTextAlignment = TextAlignment.Center
			};

			messageLabel.SetBinding(
				Label.TextProperty,
				static (TicketTimelineItem item) => item.Text);

			messageLabel.SetAppThemeColor(
				Label.TextColorProperty,
				Get<Color>("TextPrimaryLight"),
				Get<Color>("TextPrimaryDark"));

			var bubble = new Border
			{
				HorizontalOptions = LayoutOptions.Center,
				MaximumWidthRequest = 320,
				Padding = new Thickness(8),
				StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
				Content = new VerticalStackLayout
				{
					Spacing = 2,
					Children =
					{
						messageLabel,
						new HorizontalStackLayout
						{
							Spacing = 10,
							HorizontalOptions = LayoutOptions.Center,
							Children =
							{
								authorLabel,
								timestampLabel
							}
						}
					}
				}
			};

			bubble.SetAppThemeColor(
				VisualElement.BackgroundColorProperty,
				Get<Color>("SurfaceSecondaryLight"),
				Get<Color>("SurfaceSecondaryDark"));

			return new Grid
			{
				Padding = new Thickness(0, 0, 0, 8),
				Children =
				{
					bubble
				}
			};
		});

		_commentTemplate = new DataTemplate(() =>
		{
			var authorLabel = new Label
			{
				FontSize = 12,
				TextColor = Application.Current?.RequestedTheme == AppTheme.Dark
					? Get<Color>("TextSecondaryDark")
					: Get<Color>("TextSecondaryLight")
			};

			authorLabel.SetBinding(
				Label.TextProperty,
				static (TicketTimelineItem item) => item.AuthorText);

			var dateLabel = new Label
			{
				FontSize = 12,
				TextColor = Application.Current?.RequestedTheme == AppTheme.Dark
					? Get<Color>("TextSecondaryDark")
					: Get<Color>("TextSecondaryLight")
			};

			dateLabel.SetBinding(
				Label.TextProperty,
				static (TicketTimelineItem item) => item.TimestampText);

			var messageLabel = new Label();

			messageLabel.SetBinding(
				Label.TextProperty,
				static (TicketTimelineItem item) => item.Text);

			return new Border
			{
				Padding = new Thickness(8),
				Margin = new Thickness(4, 0),
				BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark
					? Get<Color>("SurfaceSecondaryDark")
					: Get<Color>("SurfaceSecondaryLight"),
				StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
				Content = new VerticalStackLayout
				{
					Spacing = 6,
					Children =
					{
						new HorizontalStackLayout
						{
							Spacing = 10,
							Children =
							{
								authorLabel,
								dateLabel
							}
						},
						messageLabel
					}
				}
			};
		});
	}
}
