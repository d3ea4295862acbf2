/*
 * A user in a user list: login, name, role, factory and contact details. It also keeps whether a
 * password is set (not the password itself) and AppsDisplay, the user's apps already joined into
 * one string.
 */
namespace Fennorio.Models;

public class UserListItem
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public string? FactoryId { get; set; }
    public string? FactoryName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Address { get; set; }
    public bool HasPassword { get; set; }
    public string AppsDisplay { get; set; } = "";
}
