namespace Fennorio.Models;

// Ticket status ints as stored in tickets.status (0 New, 1 In Progress, 2 Waiting, 3 Resolved, as in the status picker in TicketDetailsPage; 4 Closed)
public enum TicketStatusLocal
{
    /// <summary>
    /// Stored as these ints, so renumbering changes the meaning of existing rows.
    /// </summary>
    New = 0,
    Assigned = 1,
    Waiting = 2,
    Resolved = 3,
    Closed = 4
}
