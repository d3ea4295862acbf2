using System.Text.Json;
using System.Net.Http;
using Microsoft.Maui.Storage;
using Fennorio.Models;
using static Fennorio.Resources.Languages.Resources;

#if WINDOWS
using WinRT;
using WinRT.Interop;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
#endif

namespace Fennorio.Pages;

public partial class TicketDetailsPage : ContentPage
{
	private sealed class TicketTimelineTemplateHost : ContentView
	{
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			if (BindingContext is TicketTimelineItem item)
				ContentTemplate = item.IsSystem ? _systemTemplate : _commentTemplate;
		}
	}
	private sealed class StatusBindingInfo
	{
		public GasStation.A_Ticket_Status TicketStatus { get; init; }
		public int StatusId { get; init; }
		public string BindingValue { get; init; } = "0";
		public string DisplayText { get; init; } = "";
	}
}
