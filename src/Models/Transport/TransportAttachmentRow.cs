/*
 * A file attached to a transport comment, known both locally (LocalPath, ThumbnailPath) and on the
 * server (ServerId, StoredFileName). It keeps the file's size and SHA-256 hash, along with sync
 * bookkeeping: state, retry count, last error and version.
 */
namespace Fennorio.Models.Transport;

public class TransportAttachmentRow
{
    public string Id { get; set; } = "";
    public string? CompanyId { get; set; }
    public string? ServerId { get; set; }
    public string? ClientLocalId { get; set; }
    public string? TransportCommentId { get; set; }
    public string? OriginalFileName { get; set; }
    public string? StoredFileName { get; set; }
    public string? ContentType { get; set; }
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public string? LocalPath { get; set; }
    public string? ThumbnailPath { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public int SyncState { get; set; }
    public int RetryCount { get; set; }
    public string? LastError { get; set; }
    public int Version { get; set; }
}
