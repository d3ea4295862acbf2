/*
 * A display-ready on-call assignment: the raw start and end times kept beside preformatted
 * StartText and EndText, with user and factory names already held as strings.
 */
namespace Fennorio.Models;

public class OnCallAssignmentRowViewModel
{
    public string AssignmentId { get; set; } = "";
    public string Role { get; set; } = "";
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string? FactoryId { get; set; }
    public string FactoryName { get; set; } = "";
    public DateTime StartAtUtc { get; set; }
    public DateTime? EndAtUtc { get; set; }
    public string StartText { get; set; } = "";
    public string EndText { get; set; } = "";
}
