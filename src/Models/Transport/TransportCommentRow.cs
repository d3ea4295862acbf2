/*
 * A comment on a transport request, linked by TransportRequestId, with its author, sync state,
 * version and at most one attachment.
 */
namespace Fennorio.Models.Transport;

public class TransportCommentRow
{
    public string Id { get; set; } = "";
    public string? ServerId { get; set; }
    public string? ClientLocalId { get; set; }
    public string TransportRequestId { get; set; } = "";
    public string? AuthorUserId { get; set; }
    public string? AuthorName { get; set; }
    /// <summary>
    /// IsMine is stored on the row; it is not computed here from AuthorUserId.
    /// </summary>
    public bool IsMine { get; set; }
    public string? Content { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public int SyncState { get; set; }
    public int Version { get; set; }

    public TransportAttachmentRow? Attachment { get; set; }

    // read by the comment templates (TransportRequestDetailsPage.xaml, TransportRequestCommentsPage.xaml)
    public string DisplayContent => Content ?? "";
    /// <summary>
    /// Follows DateTime.ToLocalTime, so a value already of Local kind is returned unchanged.
    /// </summary>
    public DateTime CreatedAtLocal => CreatedAtUtc.ToLocalTime();
}
