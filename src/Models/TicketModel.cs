
/*
 * Lists the synchronization states a ticket can be in.
 */
namespace Fennorio.Models
{
    public enum TicketSyncState
    {
        Synced,
        Pending,
        Sending,
        Failed
    }
}
