/*
 * One entry of a ticket's timeline (a note, a system activity or an attachment), with computed
 * properties that shape how its chat bubble looks.
 */
namespace Fennorio.Models;

public class TicketTimelineItem
{
    public string Id { get; set; } = "";
    public string ItemType { get; set; } = "";
    public string Text { get; set; } = "";
    public string? UserId { get; set; }
    public string? UserDisplayName { get; set; }
    public string? ActivityType { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime TimestampUtc { get; set; }
    public bool IsMine { get; set; }
    public bool IsSystem { get; set; }
    public string? AttachmentId { get; set; }
    public string? ImagePath { get; set; }

    // read by the templates in TicketDetailsPage.xaml
    public string Author => UserDisplayName ?? UserId ?? "";
    /// <summary>
    /// An absolute local date and time in dd.MM.yyyy HH:mm, the same format as
    /// TicketRow.UpdatedAtText.
    /// </summary>
    public string RelativeTimestamp => TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string ChatText => Text;
    /// <summary>
    /// Own messages use black text and sit at the end of the row; messages from others are dim grey
    /// and sit at the start.
    /// </summary>
    public Color TextColor => IsMine ? Colors.Black : Colors.DimGray;
    public LayoutOptions HorizontalAlignment => IsMine ? LayoutOptions.End : LayoutOptions.Start;
    /// <summary>
    /// Same value as ImagePath; the template selector also picks the image template whenever
    /// ImagePath is non-blank.
    /// </summary>
    public string? ImageChatUrl => ImagePath;
}
