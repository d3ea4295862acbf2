/*
 * A note payload with no members, so it carries no note data.
 */
namespace Fennorio.Models.Sync;

public class NotePayload
{
}
