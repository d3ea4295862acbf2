/*
 * A menu entry for one app module, with the user's rights and three transport counters; only the
 * counters raise PropertyChanged, so bound badges follow them while the other properties are not
 * observed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fennorio.Models;

public class AppMenuModuleRow : INotifyPropertyChanged
{
    private int _transportNewCount;
    private int _transportOrderedCount;
    private int _transportLoadedCount;

    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool CanView { get; set; }
    public bool CanAdmin { get; set; }

    public int TransportNewCount { get => _transportNewCount; set => Set(ref _transportNewCount, value); }
    public int TransportOrderedCount { get => _transportOrderedCount; set => Set(ref _transportOrderedCount, value); }
    public int TransportLoadedCount { get => _transportLoadedCount; set => Set(ref _transportLoadedCount, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only on a real change, with the calling property's name filled in by
    /// CallerMemberName; setting TransportNewCount from 3 to 3 raises nothing.
    /// </summary>
    private void Set(ref int field, int value, [CallerMemberName] string? name = null)
    {
        if (field == value)
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
