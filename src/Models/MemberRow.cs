/*
 * A team member entry: membership id, user id and display text.
 */
namespace Fennorio.Models;

public class MemberRow
{
    public string TeamMemberId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Text { get; set; } = "";
}
