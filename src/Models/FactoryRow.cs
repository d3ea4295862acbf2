/*
 * A factory's id, code, name and optional description for lists.
 */
namespace Fennorio.Models;

public class FactoryRow
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
}
