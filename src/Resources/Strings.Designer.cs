namespace Fennorio.Resources.Strings;

public static partial class AppResources {
    /// <summary>
    /// Gets the TransportRequestsTitle string.
    /// </summary>
    public static string TransportRequestsTitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestsSubtitle string.
    /// </summary>
    public static string TransportRequestsSubtitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestsEmptyTitle string.
    /// </summary>
    public static string TransportRequestsEmptyTitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestsEmptyMessage string.
    /// </summary>
    public static string TransportRequestsEmptyMessage => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAssignedTasksTitle string.
    /// </summary>
    public static string TransportAssignedTasksTitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAssignedTasksSubtitle string.
    /// </summary>
    public static string TransportAssignedTasksSubtitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAssignedTasksEmptyTitle string.
    /// </summary>
    public static string TransportAssignedTasksEmptyTitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAssignedTasksEmptyMessage string.
    /// </summary>
    public static string TransportAssignedTasksEmptyMessage => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestUnavailableTitle string.
    /// </summary>
    public static string TransportRequestUnavailableTitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestUnavailableMessage string.
    /// </summary>
    public static string TransportRequestUnavailableMessage => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAssignedTaskUnavailableTitle string.
    /// </summary>
    public static string TransportAssignedTaskUnavailableTitle => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAssignedTaskUnavailableMessage string.
    /// </summary>
    public static string TransportAssignedTaskUnavailableMessage => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestHeaderFormat string.
    /// </summary>
    public static string TransportRequestHeaderFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportCommentsCountFormat string.
    /// </summary>
    public static string TransportCommentsCountFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportCarrierFormat string.
    /// </summary>
    public static string TransportCarrierFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportLoadingDateFormat string.
    /// </summary>
    public static string TransportLoadingDateFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportUntil string.
    /// </summary>
    public static string TransportUntil => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAddressFormat string.
    /// </summary>
    public static string TransportAddressFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportRequestedByFormat string.
    /// </summary>
    public static string TransportRequestedByFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportAcceptedByFormat string.
    /// </summary>
    public static string TransportAcceptedByFormat => GetLocalizedString();
    /// <summary>
    /// Gets the TransportSeenCountFormat string.
    /// </summary>
    public static string TransportSeenCountFormat => GetLocalizedString();
}
