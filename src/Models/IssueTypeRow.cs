/*
 * An issue type for pickers and lists, with a numeric severity and a non-null description.
 */
namespace Fennorio.Models;

public class IssueTypeRow
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Severity { get; set; }
}
