/*
 * One transport request as a report line: dates, parties and addresses, cargo with QuantityKg and
 * FreightPrice as decimals, status as text, the names of who requested, accepted and last updated
 * it, and a comment count. Unlike TransportRequestRow it has no sync fields.
 */
namespace Fennorio.Models.Transport;

public class TransportReportRow
{
    public string Id { get; set; } = "";
    public string? RequestNo { get; set; }
    public DateTime? LoadingAtUtc { get; set; }
    public DateTime? RequiredByUtc { get; set; }
    public string? Client { get; set; }
    public string? CarrierName { get; set; }
    public string? LoadingAddress { get; set; }
    public string? UnloadingAddress { get; set; }
    public string? Material { get; set; }
    public decimal? QuantityKg { get; set; }
    public string? DriverName { get; set; }
    public string? TruckText { get; set; }
    public decimal? FreightPrice { get; set; }
    public string Status { get; set; } = "";
    public string? RequestedByName { get; set; }
    public string? AcceptedByName { get; set; }
    public string? UpdatedByName { get; set; }
    public string? Note { get; set; }
    public int CommentsCount { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
