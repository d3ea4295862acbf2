/*
 * A plant row carrying its factory's id and name beside its own code, name and description.
 */
namespace Fennorio.Models;

public class PlantRow
{
    public string Id { get; set; } = "";
    public string FactoryId { get; set; } = "";
    public string FactoryName { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
