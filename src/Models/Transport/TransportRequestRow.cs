/*
 * A locally held transport request: route, load, driver, truck, freight price and a text status.
 * It records the time of each step (requested, ordered, loaded, deferred until) and the requester
 * and accepter names. It also holds comment and seen counters for the current user, plus ServerId,
 * SyncState and Version for sync.
 */
namespace Fennorio.Models.Transport;

public class TransportRequestRow
{
    public string Id { get; set; } = "";
    public string? ServerId { get; set; }
    public string? RequestNo { get; set; }
    public string? Client { get; set; }
    public string? CarrierName { get; set; }
    public string? LoadingAddress { get; set; }
    public DateTime? LoadingAtUtc { get; set; }
    public DateTime? RequiredByUtc { get; set; }
    public string? UnloadingAddress { get; set; }
    public string? Material { get; set; }
    public decimal? QuantityKg { get; set; }
    public string? DriverName { get; set; }
    public string? TruckText { get; set; }
    public decimal? FreightPrice { get; set; }
    public string Status { get; set; } = "";
    public string? Note { get; set; }

    public DateTime? RequestedAtUtc { get; set; }
    public DateTime? OrderedAtUtc { get; set; }
    public DateTime? LoadedAtUtc { get; set; }
    public DateTime? DeferredUntilUtc { get; set; }

    public string? RequestedByName { get; set; }
    public string? AcceptedByName { get; set; }

    public int CommentCount { get; set; }
    public int SeenCount { get; set; }
    public bool IsSeenByCurrentUser { get; set; }
    /// <summary>
    /// Holds the viewers' names as one string, not as a list.
    /// </summary>
    public string? SeenByNames { get; set; }

    public DateTime? UpdatedAtUtc { get; set; }
    public int SyncState { get; set; }
    public int Version { get; set; }
}
