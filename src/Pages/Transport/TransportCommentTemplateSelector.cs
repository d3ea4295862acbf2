/*
 * Chooses how a transport comment row is drawn: rows with a non-null Attachment get PhotoTemplate
 * when it is set, and every other item gets TextTemplate.
 */
using Fennorio.Models.Transport;

namespace Fennorio.Pages.Transport;

public sealed class TransportCommentTemplateSelector : DataTemplateSelector
{
    public DataTemplate? TextTemplate { get; set; }
    public DataTemplate? PhotoTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        if (item is TransportCommentRow { Attachment: not null } && PhotoTemplate is not null)
            return PhotoTemplate;

        return TextTemplate!;
    }
}
