/*
 * Whether a user can use one app module, with the module's details, its sort order and an optional
 * transport role.
 */
namespace Fennorio.Models;

public class UserAppModuleAccessRow
{
    public string AppModuleId { get; set; } = "";
    public string ModuleCode { get; set; } = "";
    public string ModuleName { get; set; } = "";
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool HasAccess { get; set; }
    public string? TransportRole { get; set; }
}
