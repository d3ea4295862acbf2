/*
 * A line row carrying its plant's id and name beside its own code, name and description.
 */
namespace Fennorio.Models;

public class LineRow
{
    public string Id { get; set; } = "";
    public string PlantId { get; set; } = "";
    public string PlantName { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
