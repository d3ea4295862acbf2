namespace Fennorio.Models;

// Activity type ints as mapped by DatabaseService.BuildActivityText ("1" = TicketTaken, ...)
public enum TicketActivityTypeLocal
{
    TicketTaken = 1,
    TicketClosed = 6
}
