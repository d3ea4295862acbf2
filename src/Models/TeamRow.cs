/*
 * A team with code, name and description; FactoryId may be null.
 */
namespace Fennorio.Models;

public class TeamRow
{
    public string Id { get; set; } = "";
    public string? FactoryId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
