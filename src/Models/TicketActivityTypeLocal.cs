namespace Fennorio.Models;

// Activity type ints as mapped by DatabaseService.BuildActivityText ("1" = TicketTaken, "2" = StatusChanged, ...)
public enum TicketActivityTypeLocal
{
    TicketTaken = 1,
    StatusChanged = 2,
    TicketClosed = 6
}
