namespace Fennorio.Models;

public class TicketDetailHeaderRow
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int Status { get; set; }
    public int Priority { get; set; }

    public string? FactoryId { get; set; }
    public string? PlantId { get; set; }
    public string? LineId { get; set; }
    public string? ModuleId { get; set; }

    public string? FactoryName { get; set; }
    public string? PlantName { get; set; }
    public string? LineName { get; set; }
    public string? ModuleName { get; set; }

    public string? CreatedByUserId { get; set; }
    public string? AssignedToUserId { get; set; }
    public string? CreatedByUserName { get; set; }
    public string? AssignedToUserName { get; set; }

    public int SyncState { get; set; }
    public int Version { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }

    public string StatusText => Status switch
    {
        (int)TicketStatusLocal.New => "New",
        (int)TicketStatusLocal.Assigned => "In Progress",
        (int)TicketStatusLocal.Waiting => "Waiting",
        (int)TicketStatusLocal.Resolved => "Resolved",
        (int)TicketStatusLocal.Closed => "Closed",
        _ => Status.ToString()
    };

    public string LocationText => string.Join(" / ", new[] { FactoryName, PlantName, LineName, ModuleName }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public string AssignedToText => !string.IsNullOrWhiteSpace(AssignedToUserName) ? AssignedToUserName! : AssignedToUserId ?? "-";

    public string UpdatedAtText => UpdatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}
