/*
 * A user choice whose DisplayText falls back from display name to username to id, skipping blank
 * values.
 */
namespace Fennorio.Models;

public class UserPickerItem
{
    public string Id { get; set; } = "";
    public string? Username { get; set; }
    public string? DisplayName { get; set; }

    public string DisplayText =>
        !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName!
        : !string.IsNullOrWhiteSpace(Username) ? Username!
        : Id;
}
