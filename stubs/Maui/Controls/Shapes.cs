// Stand-in for Microsoft.Maui.Controls.Shapes (Border.StrokeShape values; nothing drawn) and Microsoft.Maui.Layouts enums.
namespace Microsoft.Maui.Controls.Shapes
{
    public abstract class Shape : View { }

    public sealed class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get; set; }
    }
}

namespace Microsoft.Maui.Layouts
{
    public enum FlexWrap { NoWrap, Wrap }
    public enum FlexJustify { Start }
}
