/*
 * A module row carrying its line's id and name beside its own code, name and description.
 */
namespace Fennorio.Models;

public class ModuleRow
{
    public string Id { get; set; } = "";
    public string LineId { get; set; } = "";
    public string LineName { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
