namespace Fennorio.Models;

// Ticket status ints as stored in tickets.status (0 New, 1 In Progress, 2 Waiting, 3 Resolved; see the status picker in TicketDetailsPage)
public enum TicketStatusLocal
{
    New = 0,
    Assigned = 1,
    Waiting = 2,
    Resolved = 3,
    Closed = 4
}
