/*
 * A ticket's list data: the ids and names of its factory, plant, line and module, sync state and
 * version, and UTC timestamps. Only HasConversationChanges raises PropertyChanged, so bindings see
 * only that flag change.
 */
using System.ComponentModel;

namespace Fennorio.Models;

public class TicketRow : INotifyPropertyChanged
{
    private bool _hasConversationChanges;

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Status { get; set; }
    public int Priority { get; set; }

    public string? FactoryId { get; set; }
    public string? PlantId { get; set; }
    public string? LineId { get; set; }
    public string? ModuleId { get; set; }

    public string? FactoryName { get; set; }
    public string? PlantName { get; set; }
    public string? LineName { get; set; }
    public string? ModuleName { get; set; }

    public int SyncState { get; set; }
    public int Version { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }

    /// <summary>
    /// Converts to the device's local time before formatting, so 14:05 UTC in a UTC+2 zone shows as
    /// 16:05. Following DateTime.ToLocalTime, a value whose Kind is already Local is not shifted
    /// again.
    /// </summary>
    public string UpdatedAtText => UpdatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public bool HasConversationChanges
    {
        get => _hasConversationChanges;
        set
        {
            // Skips the event when the value is unchanged, so re-marking an already flagged ticket
            // raises nothing.
            if (_hasConversationChanges == value)
                return;
            _hasConversationChanges = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasConversationChanges)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
