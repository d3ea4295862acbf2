using System.Collections.Concurrent;
using SkiaSharp;
using Fennorio.Models;
using Fennorio.Services;
using Fennorio.Services.UI;
using Microsoft.Extensions.Logging;
using Fennorio.Services.Logging;
using Fennorio.Services.Session;

namespace Fennorio.Pages;

[QueryProperty(nameof(TicketId), "ticketId")]
public partial class TicketDetailsPage : ContentPage
{
    private enum ScrollRequestReason
    {
        PageOpened,
        MyCommentSent,
        MyAttachmentAdded,
        RefreshWithNewItems
    }
}
