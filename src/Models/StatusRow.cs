/*
 * A company's status definition, keyed by entity type and scope, with code, name, description and
 * an active flag.
 */
namespace Fennorio.Models;

public class StatusRow
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsActive { get; set; }
}
