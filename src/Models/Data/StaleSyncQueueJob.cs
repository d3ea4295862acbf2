/*
 * A sync queue job's identity, target entity, operation and attempt count, with its update time
 * kept as text.
 */
namespace Fennorio.Data;

public class StaleSyncQueueJob
{
    public string Id { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Operation { get; set; } = "";
    public int AttemptCount { get; set; }
    public string UpdatedAtUtc { get; set; } = "";
}
