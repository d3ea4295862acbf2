/*
 * The ticket fields sent for sync: ids for the location chain and issue type, status and priority
 * as ints, creator and assignee ids, and the two timestamps held as strings rather than DateTime.
 */
namespace Fennorio.Models.Sync;

public class TicketPayload
{
    public string Id { get; set; } = "";
    public string ClientLocalId { get; set; } = "";
    public string? FactoryId { get; set; }
    public string? TeamId { get; set; }
    public string? PlantId { get; set; }
    public string? LineId { get; set; }
    public string? ModuleId { get; set; }
    public string? IssueTypeId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public int Status { get; set; }
    public int Priority { get; set; }
    public string? CreatedByUserId { get; set; }
    public string? AssignedToUserId { get; set; }
    public string CreatedAtUtc { get; set; } = "";
    public string UpdatedAtUtc { get; set; } = "";
}
