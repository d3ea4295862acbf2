using Microsoft.Maui.Controls;

namespace Fennorio.Pages;

public partial class TicketDetailsPage : ContentPage
{
}
