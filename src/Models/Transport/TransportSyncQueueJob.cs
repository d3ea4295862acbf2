/*
 * A queued transport sync job: which entity, which operation, an optional JSON payload and how
 * many attempts so far.
 */
namespace Fennorio.Models.Transport;

public class TransportSyncQueueJob
{
    public string Id { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Operation { get; set; } = "";
    public string? PayloadJson { get; set; }
    public int AttemptCount { get; set; }
}
