/*
 * A stored on-call assignment of one user in a role over a start and optional end time, with sync
 * bookkeeping (SyncState, Version, a deletion time) and factory and user names joined in for
 * display.
 */
namespace Fennorio.Data;

public class OnCallAssignmentRow
{
    public string Id { get; set; } = "";
    public string? CompanyId { get; set; }
    public string? FactoryId { get; set; }
    public string UserId { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime StartAtUtc { get; set; }
    public DateTime? EndAtUtc { get; set; }
    public string? CreatedByUserId { get; set; }
    public string? UpdatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public int SyncState { get; set; }
    public int Version { get; set; }
    public string? FactoryName { get; set; }
    public string? UserDisplayName { get; set; }
    public string? Username { get; set; }
}
