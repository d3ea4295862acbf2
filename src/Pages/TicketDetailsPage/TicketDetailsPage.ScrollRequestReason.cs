/*
 * Declares, inside the page's partial class, a private enum naming four causes for which the page
 * may request a scroll.
 */
using System.Collections.Concurrent;
using SkiaSharp;
using Fennorio.Models;
using Fennorio.Services;
using Microsoft.Extensions.Logging;

namespace Fennorio.Pages;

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
