/*
 * Picks the timeline bubble template for each item. The checks run in order, so attachments win
 * over system entries, and system entries win over own and other notes.
 */
namespace Fennorio.Models;

public sealed class TicketTimelineTemplateSelector : DataTemplateSelector
{
    public DataTemplate? MyNoteTemplate { get; set; }
    public DataTemplate? OtherNoteTemplate { get; set; }
    public DataTemplate? SystemTemplate { get; set; }
    public DataTemplate? ImageTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        // Anything that is not a timeline item gets the other-note template.
        if (item is not TicketTimelineItem entry)
            return OtherNoteTemplate!;

        // An item with an image path counts as an image even when its type is not "attachment".
        if (entry.ItemType == "attachment" || !string.IsNullOrWhiteSpace(entry.ImagePath))
            return ImageTemplate!;

        if (entry.IsSystem)
            return SystemTemplate!;

        return entry.IsMine ? MyNoteTemplate! : OtherNoteTemplate!;
    }
}
