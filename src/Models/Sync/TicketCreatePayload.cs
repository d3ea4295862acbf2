/*
 * A ticket to create with its team ids and notes; all three start non-null.
 */
namespace Fennorio.Models.Sync;

public class TicketCreatePayload
{
    public TicketPayload Ticket { get; set; } = new();
    public List<string> TeamIds { get; set; } = new();
    public List<NotePayload> Notes { get; set; } = new();
}
