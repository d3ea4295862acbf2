// Stand-in for the Microsoft.Maui value types and enums the app and its XAML use (headless: values are stored, never drawn).
namespace Microsoft.Maui
{

public struct Thickness
{
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
    public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
    public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
    public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    public static implicit operator Thickness(double uniform) => new(uniform);
    public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
}

public struct CornerRadius
{
    public double TopLeft { get; }
    public double TopRight { get; }
    public double BottomLeft { get; }
    public double BottomRight { get; }
    public CornerRadius(double uniform) : this(uniform, uniform, uniform, uniform) { }
    public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight)
    { TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight; }
    public static implicit operator CornerRadius(double uniform) => new(uniform);
}

public enum GridUnitType { Absolute, Star, Auto }

public struct GridLength
{
    public double Value { get; }
    public GridUnitType GridUnitType { get; }
    public GridLength(double value) : this(value, GridUnitType.Absolute) { }
    public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
    public static readonly GridLength Auto = new(1, GridUnitType.Auto);
    public static readonly GridLength Star = new(1, GridUnitType.Star);
    public bool IsAuto => GridUnitType == GridUnitType.Auto;
    public bool IsStar => GridUnitType == GridUnitType.Star;
    public static implicit operator GridLength(double value) => new(value);
    public override string ToString() => IsAuto ? "Auto" : IsStar ? $"{Value}*" : Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public enum TextAlignment { Start, Center, End }
public enum LineBreakMode { NoWrap, WordWrap, TailTruncation, MiddleTruncation }
public enum Aspect { AspectFit, AspectFill }
public enum ClearButtonVisibility { Never, WhileEditing }
public enum ScrollBarVisibility { Default }
[Flags] public enum TextDecorations { None = 0, Underline = 1 }
public enum ScrollOrientation { Vertical, Horizontal }

public struct SafeAreaEdges
{
    public static SafeAreaEdges All => new() { Value = "All" };
    public string Value { get; init; }
}

public class Keyboard
{
    readonly string _name;
    Keyboard(string name) => _name = name;
    public static Keyboard Default { get; } = new("Default");
    public static Keyboard Numeric { get; } = new("Numeric");
    public static Keyboard Email { get; } = new("Email");
    public override string ToString() => _name;
}

/// <summary>The parameter of Application.CreateWindow (nothing to carry headless).</summary>
public interface IActivationState { }

/// <summary>Marker for what Layout.Children holds.</summary>
public interface IView { }

public static class SoftKeyboardExtensions
{
    /// <summary>
    /// Does nothing and reports success with true, while MAUI tries to hide the platform soft
    /// keyboard and returns whether it did.
    /// </summary>
    public static Task<bool> HideSoftInputAsync(this Controls.InputView view, CancellationToken token) => Task.FromResult(true);
}

}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }
}
