// Stand-in for MAUI's XAML value handling: markup extensions, type names and string → value conversion.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml;

public static partial class XamlLoader
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static object? AttrValue(string raw, XElement e, Scope s)
    {
        if (raw.StartsWith("{}")) return raw[2..];
        return raw.TrimStart().StartsWith('{') ? Markup(raw.Trim(), e, s) : raw;
    }

    // ---- markup extensions ----

    /// <summary>Splits "{Name pos, Key=Value, Key={Nested}, Key='quoted, text'}" into its name and arguments.</summary>
    static (string Name, List<(string? Key, string Value)> Args) ParseMarkup(string text)
    {
        var body = text.Trim()[1..^1].Trim();
        var i = 0;
        while (i < body.Length && !char.IsWhiteSpace(body[i]) && body[i] != ',') i++;
        var name = body[..i];
        var args = new List<(string?, string)>();
        var cur = new StringBuilder();
        string? key = null;
        int depth = 0;
        var quote = '\0';
        void Flush()
        {
            var v = cur.ToString().Trim();
            if (key != null || v.Length > 0) args.Add((key, v));
            cur.Clear();
            key = null;
        }
        for (i++; i < body.Length; i++)
        {
            var c = body[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; cur.Append(c); continue; }
            if ((c == '\'' || c == '"') && cur.ToString().Trim().Length == 0) { quote = c; cur.Append(c); continue; }
            if (c == '{') depth++;
            if (c == '}') depth--;
            if (depth == 0 && c == ',') { Flush(); continue; }
            if (depth == 0 && c == '=' && key == null) { key = cur.ToString().Trim(); cur.Clear(); continue; }
            cur.Append(c);
        }
        Flush();
        return (name, args);
    }

    static object? Markup(string text, XElement e, Scope s)
    {
        var (name, args) = ParseMarkup(text);
        object? Arg(string key, int position = -1)
        {
            var a = args.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (a.Value == null && position >= 0) a = args.Where(x => x.Key == null).Skip(position).FirstOrDefault();
            var v = a.Value;
            if (v is { Length: >= 2 } && (v[0] == '\'' || v[0] == '"') && v[^1] == v[0]) return v[1..^1];
            return v == null ? null : v.StartsWith('{') ? Markup(v, e, s) : v;
        }
        bool Has(string key) => args.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));

        var colon = name.IndexOf(':');
        var ns = colon < 0 ? e.GetDefaultNamespace().NamespaceName : e.GetNamespaceOfPrefix(name[..colon])?.NamespaceName ?? "";
        var local = name[(colon + 1)..];
        if (local.EndsWith("Extension") && local != "Extension") local = local[..^9];
        if (XNs.Contains(ns))
            switch (local)
            {
                case "Null": return null;
                case "Static": return StaticMember((string?)Arg("Member", 0) ?? "", e);
                case "Reference":
                    var refName = (string?)Arg("Name", 0) ?? "";
                    return s.Names.GetValueOrDefault(refName) ?? (s.Root as Element)?.FindByName(refName);
            }
        switch (local)
        {
            case "Binding":
                var b = new Binding { Path = (string?)Arg("Path", 0) ?? Binding.SelfPath };
                if (Arg("Mode") is string mode) b.Mode = Enum.Parse<BindingMode>(mode, true);
                b.Converter = Arg("Converter") as IValueConverter;
                b.ConverterParameter = Arg("ConverterParameter");
                b.StringFormat = Arg("StringFormat") as string;
                if (Has("Source")) b.Source = Arg("Source");
                b.FallbackValue = Arg("FallbackValue");
                b.TargetNullValue = Arg("TargetNullValue");
                return b;
            case "StaticResource":
                // A key found nowhere gives null here, reported only as a debug message, unlike
                // MAUI, where a missing StaticResource key throws a XamlParseException.
                return Lookup((string?)Arg("Key", 0) ?? "", s);
            case "AppThemeBinding":
                return PickTheme(k => Has(k) ? Arg(k) : null);
            case "OnPlatform":
            case "OnIdiom":
                var key = local == "OnPlatform" ? DeviceInfo.Platform.ToString() : DeviceInfo.Idiom.ToString();
                return Has(key) ? Arg(key) : Arg("Default");
            case "DataTemplate":
                var t = ResolveTypeName((string?)Arg("TypeName", 0) ?? "", e);
                return t == null ? null : new DataTemplate(t);
        }
        // Only the fixed names in the switches above are recognised, so a custom IMarkupExtension
        // class is never instantiated; the attribute is warned about and skipped, unlike MAUI,
        // which creates any markup extension type it can resolve and fails with a
        // XamlParseException when it cannot.
        Warn(e, $"markup extension {{{name}}} not supported");
        return Skip;
    }

    /// <summary>{StaticResource}: the element and its ancestors' Resources (earlier keys of the dictionary being read included), then the App's.</summary>
    static object? Lookup(string key, Scope s)
    {
        for (var i = s.Stack.Count - 1; i >= 0; i--)
        {
            var rd = s.Stack[i] switch { ResourceDictionary d => d, VisualElement v => v.Resources, Application a => a.Resources, _ => null };
            if (rd != null && rd.TryGetValue(key, out var found)) return found;
        }
        if (Application.Current?.Resources is { } app && app.TryGetValue(key, out var value)) return value;
        Debug($"missing resource '{key}' in {s.Resource}");
        return null;
    }

    static object? StaticMember(string text, XElement e)
    {
        var dot = text.LastIndexOf('.');
        var type = dot < 0 ? null : ResolveTypeName(text[..dot], e);
        var member = text[(dot + 1)..];
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        if (type?.GetProperty(member, flags) is { } p) return p.GetValue(null);
        if (type?.GetField(member, flags) is { } f) return f.GetValue(null);
        // A member that cannot be found gives null with a warning here, unlike MAUI's x:Static,
        // which throws a XamlParseException.
        Warn(e, $"x:Static {text} not found");
        return null;
    }

    // ---- types ----

    static readonly Dictionary<string, Type?> Types = new();
    static readonly string[] MauiNamespaces = { "Microsoft.Maui.Controls", "Microsoft.Maui.Controls.Shapes", "Microsoft.Maui", "Microsoft.Maui.Graphics" };

    static Type? ResolveTypeName(string qualified, XElement e)
    {
        var colon = qualified.IndexOf(':');
        var ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(qualified[..colon].Trim());
        var local = qualified[(colon + 1)..].Trim();
        if (ns != null && XNs.Contains(ns.NamespaceName)) return XType(local);
        return ns == null ? null : ResolveType(ns + local, null);
    }

    static Type? ResolveType(XName name, Scope? s)
    {
        var key = name.ToString();
        lock (Types) if (Types.TryGetValue(key, out var cached)) return cached;
        Type? type = null;
        var local = name.LocalName;
        var ns = name.NamespaceName;
        if (ns == MauiNs || ns == "")
        {
            var assemblies = new[] { typeof(XamlLoader).Assembly, typeof(Color).Assembly };
            type = MauiNamespaces.SelectMany(n => assemblies.Select(a => a.GetType(n + "." + local))).FirstOrDefault(t => t != null);
        }
        else if (ns.StartsWith("clr-namespace:") || ns.StartsWith("using:"))
        {
            var parts = ns[(ns.IndexOf(':') + 1)..].Split(';');
            var clrNs = parts[0].Trim();
            var asmName = parts.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("assembly="))?[9..];
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            if (asmName == "Microsoft.Maui.Controls") assemblies.Insert(0, typeof(XamlLoader).Assembly);
            type = assemblies.Select(a => a.GetType(clrNs + "." + local)).FirstOrDefault(t => t != null);
            // MAUI does not search by bare type name like this; a type missing from the named
            // clr-namespace fails there with a XamlParseException.
            if (type == null && s != null)
            {
                // a prefix that names the wrong namespace: the one type of that name in the app
                var byName = s.Assembly.GetTypes().Where(t => t.Name == local).ToList();
                if (byName.Count == 1)
                {
                    type = byName[0];
                    Debug($"{clrNs}.{local} resolved as {type.FullName}");
                }
            }
        }
        lock (Types) Types[key] = type;
        return type;
    }

    // ---- values ----

    static object? TryConvert(object? value, Type type, XElement e, string what)
    {
        if (value == Skip) return Skip;
        try { return Convert(value, type, e); }
        catch (Exception ex)
        {
            // A value that cannot be converted is warned about and the property left unset, unlike
            // MAUI, which stops loading with a XamlParseException.
            Warn(e, $"{what}: cannot convert '{value}' to {type.Name} ({ex.GetBaseException().Message})");
            return Skip;
        }
    }

    static object? Convert(object? value, Type type, XElement? e)
    {
        if (value == null || type.IsInstanceOfType(value)) return value ?? (type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null);
        if (value is string s) return ConvertString(s, type, e);
        return HeadlessHost.ConvertTo(value, type);
    }

    static double[] Numbers(string s) => s.Split(',', StringSplitOptions.TrimEntries).Select(p => double.Parse(p, Inv)).ToArray();

    static object? ConvertString(string s, Type type, XElement? e)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        s = s.Trim();
        if (t == typeof(string) || t == typeof(object)) return s;
        if (t.IsEnum) return Enum.Parse(t, s.Replace(" ", ""), true);
        if (t == typeof(bool)) return bool.Parse(s);
        if (t == typeof(double)) return double.Parse(s, NumberStyles.Float, Inv);
        if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(s, t, Inv);
        if (t == typeof(Thickness))
        {
            var n = Numbers(s);
            return n.Length switch { 1 => new Thickness(n[0]), 2 => new Thickness(n[0], n[1]), 4 => new Thickness(n[0], n[1], n[2], n[3]), _ => throw new FormatException() };
        }
        if (t == typeof(CornerRadius))
        {
            var n = Numbers(s);
            return n.Length == 1 ? new CornerRadius(n[0]) : new CornerRadius(n[0], n[1], n[2], n[3]);
        }
        if (t == typeof(GridLength)) return ParseGridLength(s);
        if (t.BaseType is { IsGenericType: true } bt && bt.GetGenericTypeDefinition() == typeof(DefinitionCollection<>))
        {
            var item = bt.GetGenericArguments()[0];
            var items = Array.CreateInstance(item, s.Split(',').Length);
            var i = 0;
            foreach (var part in s.Split(',')) items.SetValue(Activator.CreateInstance(item, ParseGridLength(part)), i++);
            return Activator.CreateInstance(t, new object[] { items });
        }
        if (t == typeof(LayoutOptions))
        {
            var expands = s.EndsWith("AndExpand");
            var o = (LayoutOptions)typeof(LayoutOptions).GetField(expands ? s[..^9] : s, BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            return new LayoutOptions(o.Alignment, expands);
        }
        if (t == typeof(Color)) return ParseColor(s);
        if (typeof(Brush).IsAssignableFrom(t) && t.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(ParseColor(s));
        if (t == typeof(Type)) return e == null ? Type.GetType(s) : ResolveTypeName(s, e);
        if (typeof(Shape).IsAssignableFrom(t))
        {
            // StrokeShape="RoundRectangle 12" / "RoundRectangle 12,12,12,12"
            var space = s.IndexOf(' ');
            var shape = (Shape)Activator.CreateInstance(ResolveType(System.Xml.Linq.XName.Get(space < 0 ? s : s[..space], MauiNs), null)!)!;
            if (shape is RoundRectangle rr && space > 0) rr.CornerRadius = (CornerRadius)ConvertString(s[(space + 1)..], typeof(CornerRadius), e)!;
            return shape;
        }
        if (t.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && t.IsAssignableFrom(m.ReturnType)
                && m.GetParameters()[0].ParameterType == typeof(string)) is { } op)
            return op.Invoke(null, new object[] { s });
        var converter = TypeDescriptor.GetConverter(t);
        if (converter.GetType() != typeof(TypeConverter) && converter.CanConvertFrom(typeof(string))) return converter.ConvertFromInvariantString(s);
        if (StaticNamed(t, s) is { } named) return named;
        // an interface value named by an implementation's static member: ItemsLayout="VerticalList" → LinearItemsLayout.Vertical
        foreach (var impl in typeof(XamlLoader).Assembly.GetTypes().Where(x => t.IsAssignableFrom(x) && x != t))
            if ((StaticNamed(impl, s) ?? (s.EndsWith("List") ? StaticNamed(impl, s[..^4]) : null)) is { } v && t.IsInstanceOfType(v)) return v;
        throw new FormatException($"no conversion from string to {t.Name}");
    }

    static object? StaticNamed(Type t, string name)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;
        var v = t.GetProperty(name, flags) is { } p && p.GetIndexParameters().Length == 0 ? p.GetValue(null) : t.GetField(name, flags)?.GetValue(null);
        return v != null && t.IsInstanceOfType(v) ? v : null;
    }

    static GridLength ParseGridLength(string s)
    {
        s = s.Trim();
        if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (s.EndsWith('*')) return new GridLength(s.Length == 1 ? 1 : double.Parse(s[..^1], Inv), GridUnitType.Star);
        return new GridLength(double.Parse(s, Inv));
    }

    static Color ParseColor(string s)
    {
        if (typeof(Colors).GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null) is Color named) return named;
        if (Color.TryParse(s, out var c)) return c;
        throw new FormatException($"'{s}' is not a colour");
    }
}
