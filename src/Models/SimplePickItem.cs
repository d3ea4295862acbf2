/*
 * A picker item whose Display shows "Code - Name", or just Name when Code is blank.
 */
namespace Fennorio.Models;

public class SimplePickItem
{
    public string Id { get; set; } = "";
    public string? Code { get; set; }
    public string Name { get; set; } = "";

    public string Display => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} - {Name}";
}
