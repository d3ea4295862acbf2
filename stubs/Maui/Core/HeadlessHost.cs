// Stand-in glue between the MAUI stand-in and the headless host: printing, open dialogs, current page, the UI context.
using System.Globalization;
using System.Reflection;

namespace Microsoft.Maui.Controls;

public sealed class PendingDialog
{
    public string Kind { get; init; } = "alert"; // alert | sheet | prompt | file
    public string? Title { get; init; }
    public string? Message { get; init; }
    public string? Accept { get; init; }
    public string? Cancel { get; init; }
    public string? Destruction { get; init; }
    public string[] Buttons { get; init; } = Array.Empty<string>();
    public string? InitialValue { get; init; }
    public TaskCompletionSource<string?> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public override string ToString()
    {
        var parts = new List<string>();
        if (Accept != null) parts.Add($"[{Accept}]");
        if (Destruction != null) parts.Add($"[{Destruction}]");
        parts.AddRange(Buttons.Select(b => $"[{b}]"));
        if (Cancel != null) parts.Add($"[{Cancel}]");
        var init = InitialValue is { Length: > 0 } ? $" (value: {InitialValue})" : "";
        return $"{Kind}: {Title}{(string.IsNullOrEmpty(Message) ? "" : " | " + Message)}{init} {string.Join(" ", parts)}".TrimEnd();
    }
}

public static partial class HeadlessHost
{
    public static Action<string> Print { get; set; } = Console.WriteLine;
    public static List<PendingDialog> Dialogs { get; } = new();
    /// <summary>The host's single UI thread; null runs dispatched work inline.</summary>
    public static SynchronizationContext? UiContext { get; set; }

    /// <summary>Top modal page, else the Shell's current page / NavigationPage top, else Window.Page.</summary>
    public static Page? CurrentPage => Application.Current?.Windows.FirstOrDefault()?.VisibleChain().LastOrDefault();

    public static Task<string?> ShowDialog(PendingDialog d)
    {
        lock (Dialogs) Dialogs.Add(d);
        Print("== " + d);
        return d.Result.Task;
    }

    /// <summary>String → value conversion the XAML loader may install (colours, thickness, ...); used for bound and setter values.</summary>
    internal static Func<string, Type, object?>? StringConverter;

    internal static object? ConvertTo(object? value, Type type)
    {
        if (type == typeof(object)) return value;
        var under = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        if (under == typeof(string)) return value is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
        var op = FindImplicit(under, value.GetType());
        if (op != null) return op.Invoke(null, new[] { value });
        if (value is string s)
        {
            if (under.IsEnum) return Enum.Parse(under, s, true);
            if (under == typeof(Graphics.Color) && Graphics.Color.TryParse(s, out var color)) return color;
            var named = under.GetField(s, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? under.GetProperty(s, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (named != null && under.IsInstanceOfType(named)) return named;
            if (StringConverter != null) return StringConverter(s, under);
        }
        if (under.IsEnum) return Enum.ToObject(under, value);
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(under)) return System.Convert.ChangeType(value, under, CultureInfo.InvariantCulture);
        return value;
    }

    static MethodInfo? FindImplicit(Type target, Type from) =>
        target.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(from.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == target && m.GetParameters()[0].ParameterType.IsAssignableFrom(from));
}
