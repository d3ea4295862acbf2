/*
 * Builds the row template for a transport report list, where each row is a grid of fixed-width
 * columns holding one bound label per TransportReportRow property and a thin divider along the
 * bottom. Column widths come from a shared array, and its order must match the column indexes
 * given to grid.Add. The divider's light and dark colors are looked up first in page resources,
 * then in application resources.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Fennorio.Data;
using Fennorio.Models.Transport;

namespace Fennorio.Pages.Transport;

public partial class TransportReportsPage : ContentPage
{
    /// <summary>
    /// There are 16 widths in device-independent units, and width i sizes column i. Cells use
    /// indexes 0 to 15, so a new cell also needs a width here.
    /// </summary>
    private static readonly double[] ReportColumnWidths =
    {
        100, 150, 150, 160, 160, 200, 200, 160, 120, 160, 160, 120, 120, 160, 160, 160
    };

    private DataTemplate CreateReportRowTemplate() => new DataTemplate(() =>
    {
        var grid = new Grid
        {
            Padding = new Thickness(12, 10),
            ColumnSpacing = 10
        };

        foreach (var width in ReportColumnWidths)
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(width)));

        grid.Add(CreateReportCell(nameof(TransportReportRow.RequestNo)), 0);
        grid.Add(CreateReportCell(nameof(TransportReportRow.LoadingAtUtc), "{0:dd.MM.yyyy}"), 1);
        grid.Add(CreateReportCell(nameof(TransportReportRow.RequiredByUtc), "{0:dd.MM.yyyy}"), 2);
        grid.Add(CreateReportCell(nameof(TransportReportRow.Client)), 3);
        grid.Add(CreateReportCell(nameof(TransportReportRow.CarrierName)), 4);
        grid.Add(CreateReportCell(nameof(TransportReportRow.LoadingAddress)), 5);
        grid.Add(CreateReportCell(nameof(TransportReportRow.UnloadingAddress)), 6);
        grid.Add(CreateReportCell(nameof(TransportReportRow.Material)), 7);
        grid.Add(CreateReportCell(nameof(TransportReportRow.QuantityKg), "{0:N2}", alignEnd: true), 8);
        grid.Add(CreateReportCell(nameof(TransportReportRow.DriverName)), 9);
        grid.Add(CreateReportCell(nameof(TransportReportRow.TruckText)), 10);
        grid.Add(CreateReportCell(nameof(TransportReportRow.FreightPrice), "{0:N2}", alignEnd: true), 11);
        grid.Add(CreateReportCell(nameof(TransportReportRow.Status)), 12);
        grid.Add(CreateReportCell(nameof(TransportReportRow.RequestedByName)), 13);
        grid.Add(CreateReportCell(nameof(TransportReportRow.AcceptedByName)), 14);
        grid.Add(CreateReportCell(nameof(TransportReportRow.UpdatedByName)), 15);

        var divider = new BoxView
        {
            HeightRequest = 1,
            VerticalOptions = LayoutOptions.End
        };
        // The divider spans every column so it stretches across the full row, and
        // VerticalOptions.End pins it to the bottom edge of the cells.
        Grid.SetColumnSpan(divider, ReportColumnWidths.Length);
        // The color switches automatically between the light and dark border resources when the
        // app theme changes.
        divider.SetAppThemeColor(
            VisualElement.BackgroundColorProperty,
            FindColor("SurfaceBorderLight")!,
            FindColor("SurfaceBorderDark")!);
        grid.Add(divider);

        return grid;
    });

    /// <summary>
    /// Long text is cut at the end instead of wrapping. With "{0:N2}" and an English culture, a
    /// QuantityKg of 1234.5 shows as "1,234.50".
    /// </summary>
    private static Label CreateReportCell(string path, string? stringFormat = null, bool alignEnd = false)
    {
        var label = new Label
        {
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalTextAlignment = TextAlignment.Center
        };
        if (alignEnd)
            label.HorizontalTextAlignment = TextAlignment.End;
        label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: stringFormat));
        return label;
    }

    private Color? FindColor(string key)
    {
        // Page resources take priority. A value found under the key that isn't a Color returns
        // null here instead of falling through to the application.
        if (Resources.TryGetValue(key, out var local))
            return local as Color;

        object? value = null;
        // The comparison with true treats a null Application.Current as not found.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value as Color;

        return null;
    }
}
