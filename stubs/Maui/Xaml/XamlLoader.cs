// Stand-in for MAUI's XAML inflater: builds the tree of an embedded .xaml by reflection onto the x:Class instance (Maui.targets calls it).
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Maui.Controls.Xaml;

public static partial class XamlLoader
{
    const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
    static readonly HashSet<string> XNs = new() { "http://schemas.microsoft.com/winfx/2009/xaml", "http://schemas.microsoft.com/winfx/2006/xaml" };
    static readonly object Skip = new();
    static readonly Dictionary<(Assembly, string), XDocument> Documents = new();

    /// <summary>One build: the x:Class object (event handlers), its name scope and the objects under construction (resource lookups).</summary>
    sealed class Scope
    {
        public object Root = null!;
        public Assembly Assembly = null!;
        public string Resource = null!;
        public Dictionary<string, object> Names = new();
        public List<object> Stack = new();
    }

#pragma warning disable CA2255 // the stand-in installs its string conversion for bindings as soon as it is loaded
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Install() => HeadlessHost.StringConverter = (s, t) =>
    {
        try { return ConvertString(s, t, null); }
        catch (Exception) { return null; }
    };

    /// <summary>Loads the embedded XAML <paramref name="resourceName"/> onto <paramref name="root"/>; returns its x:Name scope.</summary>
    public static Dictionary<string, object> Load(object root, Assembly assembly, string resourceName)
    {
        var doc = ReadDocument(assembly, resourceName) ?? throw new FileNotFoundException($"XAML resource '{resourceName}' not found in {assembly.GetName().Name}");
        var scope = new Scope { Root = root, Assembly = assembly, Resource = resourceName };
        if (root is Element element) element.NameScope = scope.Names;
        Build(doc.Root!, scope, root);
        return scope.Names;
    }

    static XDocument? ReadDocument(Assembly assembly, string name)
    {
        lock (Documents)
        {
            if (Documents.TryGetValue((assembly, name), out var doc)) return doc;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream == null) return null;
            return Documents[(assembly, name)] = XDocument.Load(stream, LoadOptions.SetLineInfo);
        }
    }

    /// <summary>ResourceDictionary Source: relative to the XAML's folder, then the project root (src/), then by file name.</summary>
    static string? FindResource(Assembly assembly, string from, string source)
    {
        source = source.Split(';')[0].Replace('\\', '/').TrimStart('/');
        var names = assembly.GetManifestResourceNames();
        var dir = from.Contains('/') ? from[..from.LastIndexOf('/')] + "/" : "";
        var candidates = new[] { Normalize(dir + source), Normalize(source) };
        return candidates.FirstOrDefault(names.Contains)
            ?? names.FirstOrDefault(n => n.EndsWith(".xaml") && Path.GetFileName(n) == Path.GetFileName(source));
    }

    static string Normalize(string path)
    {
        var parts = new List<string>();
        foreach (var p in path.Split('/'))
            if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (p != "." && p != "") parts.Add(p);
        return string.Join("/", parts);
    }

    static ResourceDictionary? LoadDictionary(Assembly assembly, string from, string source)
    {
        var name = FindResource(assembly, from, source);
        if (name == null) return null;
        var rd = new ResourceDictionary();
        Build(ReadDocument(assembly, name)!.Root!, new Scope { Root = rd, Assembly = assembly, Resource = name }, rd);
        return rd;
    }

    // ---- object elements ----

    static object? Build(XElement e, Scope s, object? instance = null)
    {
        var local = e.Name.LocalName;
        if (XNs.Contains(e.Name.NamespaceName))
        {
            if (local == "Null") return null;
            var xt = XType(local);
            if (xt == null) { Warn(e, $"x:{local} is not supported"); return null; }
            return xt == typeof(string) ? e.Value : ConvertString(e.Value.Trim(), xt, e);
        }
        if (instance == null && e.Name.NamespaceName == MauiNs)
            switch (local)
            {
                // Resolved once, at load, to the Light or Dark value for the current theme, or
                // Default when that value is missing, while MAUI's AppThemeBinding keeps updating
                // the property when the theme changes.
                case "AppThemeBinding": return PickTheme(n => e.Attribute(n) is { } a ? AttrValue(a.Value, e, s) : e.Element(e.Name.Namespace + (e.Name.LocalName + "." + n))?.Elements().Select(c => Build(c, s)).FirstOrDefault());
                case "DataTemplate": return BuildTemplate(e, s);
                // A ControlTemplate is dropped and yields null, whereas MAUI builds it, so
                // templated controls show its content.
                case "ControlTemplate": return null;
                case "Setter": return BuildSetter(e, s);
            }

        var type = instance?.GetType() ?? ResolveType(e.Name, s);
        // An unknown type is reported on standard error and the element is skipped, where MAUI's
        // loader throws a XamlParseException.
        if (type == null) { Warn(e, $"unknown element type {e.Name}"); return null; }
        if (instance == null && !e.HasElements && e.Value.Trim().Length > 0) return ConvertString(e.Value.Trim(), type, e);
        instance ??= Create(type, e);
        if (instance == null) return null;

        if (e.Attribute(XAttr(e, "Name")) is { } name) s.Names[name.Value] = instance;
        s.Stack.Add(instance);
        try
        {
            foreach (var a in e.Attributes()) ApplyAttribute(instance, a, e, s);
            var content = e.Elements().Where(c => !IsPropertyElement(c)).ToList();
            foreach (var c in e.Elements())
            {
                if (IsPropertyElement(c)) ApplyPropertyElement(instance, c, s);
                else AddContent(instance, Build(c, s), c, content.Count);
            }
        }
        finally { s.Stack.RemoveAt(s.Stack.Count - 1); }
        return instance;
    }

    static XName XAttr(XElement e, string local) => System.Xml.Linq.XName.Get(local, e.GetNamespaceOfPrefix("x")?.NamespaceName ?? XNs.First());

    static bool IsPropertyElement(XElement c) => c.Name.LocalName.Contains('.');

    static Type? XType(string local) => local switch
    {
        "String" => typeof(string), "Double" => typeof(double), "Int32" => typeof(int), "Int64" => typeof(long),
        "Boolean" => typeof(bool), "Single" => typeof(float), "Decimal" => typeof(decimal), "Object" => typeof(object),
        "TimeSpan" => typeof(TimeSpan), "DateTime" => typeof(DateTime), "Char" => typeof(char), "Byte" => typeof(byte),
        _ => null,
    };

    static object? Create(Type type, XElement e)
    {
        if (type.IsAbstract) { Warn(e, $"{type.Name} is abstract"); return null; }
        // Only parameterless constructors and structs are used; x:Arguments and x:FactoryMethod,
        // which MAUI honours, are not read.
        if (type.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(type);
        if (type.IsValueType) return Activator.CreateInstance(type);
        Warn(e, $"{type.Name} has no parameterless constructor");
        return null;
    }

    static DataTemplate BuildTemplate(XElement e, Scope s)
    {
        var child = e.Elements().FirstOrDefault(c => !IsPropertyElement(c));
        var stack = s.Stack.ToList();
        return new DataTemplate(() =>
        {
            var ts = new Scope { Root = s.Root, Assembly = s.Assembly, Resource = s.Resource, Stack = stack.ToList() };
            var view = child == null ? null : Build(child, ts);
            if (view is Element el) el.NameScope = ts.Names;
            return view!;
        });
    }

    static Setter BuildSetter(XElement e, Scope s)
    {
        var target = e.Ancestors().Select(a => a.Attribute("TargetType")?.Value).FirstOrDefault(v => v != null) is { } tn
            ? ResolveTypeName(tn, e) ?? typeof(BindableObject) : typeof(BindableObject);
        var setter = new Setter();
        var name = e.Attribute("Property")?.Value ?? "";
        setter.Property = PropertyFor(target, name);
        var clrType = BindableObject.FindClrProperty(target, name)?.PropertyType ?? setter.Property.ReturnType;
        object? value = e.Attribute("Value") is { } v ? AttrValue(v.Value, e, s) : null;
        setter.Value = TryConvert(value, clrType, e, $"Setter {target.Name}.{name}");
        return setter;
    }

    static readonly Dictionary<(Type, string), BindableProperty> Placeholders = new();

    /// <summary>The target type's XxxProperty, else a stand-in property by name (styles are visual only here).</summary>
    static BindableProperty PropertyFor(Type target, string name)
    {
        var bp = BindableObject.FindBindableProperty(target, name);
        if (bp != null) return bp;
        lock (Placeholders)
        {
            if (!Placeholders.TryGetValue((target, name), out bp))
                Placeholders[(target, name)] = bp = BindableProperty.Create(name, BindableObject.FindClrProperty(target, name)?.PropertyType ?? typeof(object), target);
            return bp;
        }
    }

    static object? PickTheme(Func<string, object?> get)
    {
        var dark = Application.Current?.RequestedTheme == ApplicationModel.AppTheme.Dark;
        return (dark ? get("Dark") : get("Light")) ?? get("Default");
    }

    // ---- attributes and property elements ----

    static void ApplyAttribute(object instance, XAttribute a, XElement e, Scope s)
    {
        if (a.IsNamespaceDeclaration || XNs.Contains(a.Name.NamespaceName)) return;
        var name = a.Name.LocalName;
        if (a.Name.Namespace != XNamespace.None && !name.Contains('.')) return; // mc:Ignorable and similar
        if (instance is ResourceDictionary rd && name == "Source")
        {
            var loaded = LoadDictionary(s.Assembly, s.Resource, a.Value);
            if (loaded == null) { Warn(e, $"ResourceDictionary Source '{a.Value}' not found"); return; }
            foreach (var kv in loaded) rd[kv.Key] = kv.Value;
            foreach (var m in loaded.MergedDictionaries) rd.MergedDictionaries.Add(m);
            rd.Source = new Uri(a.Value, UriKind.RelativeOrAbsolute);
            return;
        }
        if (name.Contains('.'))
        {
            var dot = name.IndexOf('.');
            var ownerName = a.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() + name[..dot] : a.Name.Namespace + name[..dot];
            var owner = ResolveType(ownerName, s);
            if (owner == null) { Debug($"attached property owner {ownerName} unknown ({name})"); return; }
            if (owner.IsInstanceOfType(instance)) SetMember(instance, name[(dot + 1)..], AttrValue(a.Value, e, s), e, s);
            else SetAttached(instance, owner, name[(dot + 1)..], AttrValue(a.Value, e, s), e);
            return;
        }
        if (instance.GetType().GetEvent(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) is { } ev)
        {
            WireEvent(instance, ev, a.Value, e, s);
            return;
        }
        SetMember(instance, name, AttrValue(a.Value, e, s), e, s);
    }

    static void ApplyPropertyElement(object instance, XElement p, Scope s)
    {
        var dot = p.Name.LocalName.IndexOf('.');
        var owner = ResolveType(p.Name.Namespace + p.Name.LocalName[..dot], s);
        var name = p.Name.LocalName[(dot + 1)..];
        var children = p.Elements().ToList();
        if (owner != null && !owner.IsInstanceOfType(instance))
        {
            var v = children.Count > 0 ? Build(children[0], s) : p.Value.Trim();
            SetAttached(instance, owner, name, v, p);
            return;
        }
        if (children.Count == 0) { SetMember(instance, name, p.Value.Trim(), p, s); return; }
        var prop = BindableObject.FindClrProperty(instance.GetType(), name);
        if (prop == null)
        {
            if (children.Count == 1) SetMember(instance, name, Build(children[0], s), p, s);
            else Warn(p, $"{instance.GetType().Name} has no property {name}");
            return;
        }
        foreach (var c in children)
        {
            var v = Build(c, s);
            if (v == Skip) continue;
            var settable = prop.GetSetMethod(true) != null;
            if (children.Count == 1 && settable && (v == null || v is string || v is BindingBase || prop.PropertyType.IsInstanceOfType(v) || !IsCollection(prop.PropertyType)))
            {
                SetMember(instance, name, v, c, s);
                continue;
            }
            var collection = prop.GetValue(instance);
            if (collection == null && settable && !prop.PropertyType.IsAbstract && !prop.PropertyType.IsInterface)
                prop.SetValue(instance, collection = Activator.CreateInstance(prop.PropertyType));
            if (collection == null) { Warn(c, $"{instance.GetType().Name}.{name} is null"); continue; }
            AddTo(collection, v, c);
        }
    }

    static bool IsCollection(Type t) => t != typeof(string) && (typeof(IEnumerable).IsAssignableFrom(t));

    static void AddContent(object instance, object? value, XElement c, int count)
    {
        if (value == Skip) return;
        if (instance is ResourceDictionary rd) { AddTo(rd, value, c); return; }
        var cp = ContentPropertyOf(instance.GetType());
        if (cp == null)
        {
            if (instance is IList or ICollection<object>) AddTo(instance, value, c);
            else Warn(c, $"{instance.GetType().Name} takes no content");
            return;
        }
        var prop = BindableObject.FindClrProperty(instance.GetType(), cp)!;
        if (prop.GetSetMethod(true) != null && (count == 1 || !IsCollection(prop.PropertyType)) && (value == null || prop.PropertyType.IsInstanceOfType(value) || value is string))
            SetMember(instance, cp, value, c, null);
        else if (prop.GetValue(instance) is { } collection) AddTo(collection, value, c);
        else Warn(c, $"{instance.GetType().Name}.{cp} is null");
    }

    static string? ContentPropertyOf(Type type) =>
        type.GetCustomAttributes(typeof(ContentPropertyAttribute), true).OfType<ContentPropertyAttribute>().FirstOrDefault()?.Name;

    static void AddTo(object collection, object? item, XElement c)
    {
        var key = c.Attribute(XAttr(c, "Key"))?.Value;
        try
        {
            switch (collection)
            {
                case ResourceDictionary rd:
                    if (key != null) rd[key] = item!;
                    else if (item is ResourceDictionary merged) rd.MergedDictionaries.Add(merged);
                    else Warn(c, "resource without x:Key");
                    return;
                case IList list:
                    list.Add(item);
                    return;
            }
            var add = collection.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1
                && (item == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(item)));
            if (add != null) add.Invoke(collection, new[] { item });
            else Warn(c, $"cannot add {item?.GetType().Name} to {collection.GetType().Name}");
        }
        catch (Exception ex) { Warn(c, $"cannot add {item?.GetType().Name} to {collection.GetType().Name}: {ex.Message}"); }
    }

    static void SetMember(object instance, string name, object? value, XElement e, Scope? s)
    {
        if (value == Skip) return;
        var type = instance.GetType();
        var prop = BindableObject.FindClrProperty(type, name);
        if (value is BindingBase binding && (prop == null || !typeof(BindingBase).IsAssignableFrom(prop.PropertyType)))
        {
            if (instance is BindableObject bo)
            {
                if (prop == null && BindableObject.FindBindableProperty(type, name) == null) Warn(e, $"{type.Name}.{name}: binding to an unknown property");
                bo.SetBinding(name, binding);
            }
            else Warn(e, $"{type.Name} is not bindable ({name})");
            return;
        }
        if (prop == null)
        {
            if (BindableObject.FindBindableProperty(type, name) is { } bp && instance is BindableObject b)
                b.SetValue(bp, TryConvert(value, bp.ReturnType, e, $"{type.Name}.{name}"));
            else Debug($"{type.Name}.{name} ignored (no such property)");
            return;
        }
        if (prop.GetSetMethod(true) == null)
        {
            if (prop.GetValue(instance) is IList list && value is IEnumerable items && value is not string)
                foreach (var item in items) list.Add(item);
            else Debug($"{type.Name}.{name} is read-only");
            return;
        }
        var converted = TryConvert(value, prop.PropertyType, e, $"{type.Name}.{name}");
        if (converted == Skip) return;
        try { prop.SetValue(instance, converted); }
        catch (TargetInvocationException ex) { Warn(e, $"{type.Name}.{name} = {value}: {ex.InnerException?.Message}"); }
    }

    static void SetAttached(object instance, Type owner, string name, object? value, XElement e)
    {
        if (value == Skip) return;
        if (value is BindingBase binding)
        {
            if (BindableObject.FindBindableProperty(owner, name) is { } bp && instance is BindableObject bo) bo.SetBinding(bp, binding);
            else Debug($"attached binding {owner.Name}.{name} ignored");
            return;
        }
        var setter = owner.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "Set" + name && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(instance));
        if (setter == null) { Debug($"attached property {owner.Name}.{name} ignored"); return; }
        var converted = TryConvert(value, setter.GetParameters()[1].ParameterType, e, $"{owner.Name}.{name}");
        if (converted != Skip) setter.Invoke(null, new[] { instance, converted });
    }

    static void WireEvent(object instance, EventInfo ev, string handler, XElement e, Scope s)
    {
        for (var t = s.Root.GetType(); t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != handler) continue;
                var d = Delegate.CreateDelegate(ev.EventHandlerType!, s.Root, m, false);
                if (d == null) continue;
                ev.AddEventHandler(instance, d);
                return;
            }
        Warn(e, $"handler {handler} for {ev.Name} not found on {s.Root.GetType().Name}");
    }

    // ---- diagnostics ----

    static readonly HashSet<string> Logged = new();
    static readonly bool DebugOn = Environment.GetEnvironmentVariable("FENNORIO_XAML_DEBUG") is { Length: > 0 };

    static void Warn(XObject at, string message)
    {
        var line = at is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 0;
        var uri = at.Document?.Root?.Attribute(System.Xml.Linq.XName.Get("Class", XNs.First()))?.Value ?? "xaml";
        var text = $"xaml: {uri}:{line}: {message}";
        lock (Logged) if (!Logged.Add(text)) return;
        Console.Error.WriteLine(text);
    }

    static void Debug(string message)
    {
        if (!DebugOn) return;
        lock (Logged) if (!Logged.Add(message)) return;
        Console.Error.WriteLine("xaml (debug): " + message);
    }
}
