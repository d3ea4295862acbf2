/*
 * Extends a ticket row with description, creator and assignee, and derives the header's display
 * texts.
 */
namespace Fennorio.Models;

public class TicketDetailHeaderRow : TicketRow
{
    public string? Description { get; set; }

    public string? CreatedByUserId { get; set; }
    public string? AssignedToUserId { get; set; }
    public string? CreatedByUserName { get; set; }
    public string? AssignedToUserName { get; set; }

    /// <summary>
    /// Labels each known TicketStatusLocal value, with Assigned shown as "In Progress"; any other
    /// value shows as its number.
    /// </summary>
    public string StatusText => Status switch
    {
        (int)TicketStatusLocal.New => "New",
        (int)TicketStatusLocal.Assigned => "In Progress",
        (int)TicketStatusLocal.Waiting => "Waiting",
        (int)TicketStatusLocal.Resolved => "Resolved",
        (int)TicketStatusLocal.Closed => "Closed",
        _ => Status.ToString()
    };

    /// <summary>
    /// Joins only the non-blank location names; factory "F1", no plant and line "L2" give "F1 /
    /// L2", and all blank gives an empty string.
    /// </summary>
    public string LocationText => string.Join(" / ", new[] { FactoryName, PlantName, LineName, ModuleName }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Prefers the assignee's name, then the raw user id, then "-".
    /// </summary>
    public string AssignedToText => !string.IsNullOrWhiteSpace(AssignedToUserName) ? AssignedToUserName! : AssignedToUserId ?? "-";
}
