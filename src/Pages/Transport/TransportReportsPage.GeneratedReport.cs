/*
 * Builds a transport request report for a chosen date range and filter, keeps it in memory as a
 * DataTable, and shows it in a searchable list. Generating fetches rows from the API service,
 * converts them into the table, saves that table through SaveReportToDownloads, and then refreshes
 * the list. Searching and refreshing never call the API again; they rebuild display rows from the
 * stored table. Export saves the same stored table again, so Generate has to run first.
 * BuildGeneratedReport and BuildRows share the table's column names.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Fennorio.Helpers;
using Fennorio.Pages.Orders;
using Fennorio.Resources.Strings;
using Fennorio.Services;

namespace Fennorio.Pages.Transport;

public partial class TransportReportsPage : ContentPage
{
    private readonly FennorioApiService _api;
    /// <summary>
    /// Only this one collection instance is bound to the list; it is cleared and refilled in place
    /// on every refresh.
    /// </summary>
    private readonly ObservableCollection<TransportRequestRow> _filteredReportRows = new();
    private readonly TransportRequestColumnSelection _selectedColumns = TransportRequestColumnSelection.CreateDefault();
    /// <summary>
    /// Stays null until the first successful fetch, and while it is null Export refuses to run and
    /// the list shows the "no generated report" message.
    /// </summary>
    private DataTable? _generatedReport;

    public TransportReportsPage(FennorioApiService api)
    {
        InitializeComponent();
        _api = api;
        BindingContext = this;
        Microsoft.Maui.Controls.Application.Current!.RequestedThemeChanged += OnRequestedThemeChanged;

        // The default range runs from the first day of the current month to today.
        var today = DateTime.Today;
        StartDatePicker.Date = new DateTime(today.Year, today.Month, 1);
        EndDatePicker.Date = today;

        // The status entries carry the enum's integer value and the client entries carry a numeric
        // id; the API call receives both together with the mode.
        FilterValuePicker.ItemsSource = new List<FilterOption>
        {
            new(AppResources.FilterAll, TransportReportFilterMode.All),
            new(AppResources.TransportStatusNotAccepted, TransportReportFilterMode.Status, (int)TransportRequestStatus.NotAccepted),
            new(AppResources.TransportStatusNewUnplanned, TransportReportFilterMode.Status, (int)TransportRequestStatus.NewUnplanned),
            new(AppResources.TransportStatusPlanned, TransportReportFilterMode.Status, (int)TransportRequestStatus.Planned),
            new(AppResources.TransportStatusReported, TransportReportFilterMode.Status, (int)TransportRequestStatus.Reported),
            new(AppResources.TransportStatusCancelled, TransportReportFilterMode.Status, (int)TransportRequestStatus.Cancelled),
            new("Northern Timber", TransportReportFilterMode.Client, 0),
            new("Baltic Paper", TransportReportFilterMode.Client, 3),
            new("Pinecrest Sawmill", TransportReportFilterMode.Client, 5)
        };
        FilterValuePicker.SelectedIndex = 0;

        // No report exists yet, so this call only shows the empty-state message.
        ApplySearchAndColumns();
    }

    /// <summary>
    /// As an async void event handler it catches every exception itself, because an exception
    /// escaping here would not reach any caller.
    /// </summary>
    private async void OnGenerateReportClicked(object? sender, EventArgs e)
    {
        try
        {
            if (!_api.IsAuthenticated)
            {
                await DisplayAlertAsync(AppResources.Error, AppResources.LoginToUseApp, AppResources.Ok);
                return;
            }

            // If nothing usable is selected, it falls back to an unfiltered "All" option with a
            // null value.
            var filter = FilterValuePicker.SelectedItem as FilterOption ?? new FilterOption(AppResources.FilterAll, TransportReportFilterMode.All);
            var orders = await _api.GetTransportRequestReportAsync(StartDatePicker.Date, EndDatePicker.Date, filter.Mode, filter.Value);

            // The table is stored before saving, so Export and Search can use it even if saving
            // throws.
            _generatedReport = BuildGeneratedReport(orders);
            SaveReportToDownloads(_generatedReport);

            ApplySearchAndColumns();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.Ok);
        }
    }

    private void OnSearchClicked(object? sender, EventArgs e)
    {
        ApplySearchAndColumns();
    }

    private async void OnExportClicked(object? sender, EventArgs e)
    {
        if (_generatedReport == null)
        {
            await DisplayAlertAsync(AppResources.Error, AppResources.TransportReportGenerateFirst, AppResources.Ok);
            return;
        }

        try
        {
            var filePath = SaveReportToDownloads(_generatedReport);
            await DisplayAlertAsync(AppResources.TransportReportExport, string.Format(AppResources.TransportReportDownloadSaved, filePath), AppResources.Ok);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(AppResources.Error, ex.Message, AppResources.Ok);
        }
    }

    /// <summary>
    /// Rebuilds the display rows from the stored table on every call, so each search starts from
    /// the full report and never narrows an earlier result.
    /// </summary>
    private void ApplySearchAndColumns()
    {
        if (_generatedReport == null)
        {
            _filteredReportRows.Clear();
            ReportResultsCollection.ItemsSource = _filteredReportRows;
            ReportEmptyLabel.Text = AppResources.TransportReportNoGeneratedReport;
            ReportEmptyLabel.IsVisible = true;
            return;
        }

        var rows = BuildRows(_generatedReport);
        // A null search box gives no tokens, and runs of spaces produce no empty tokens.
        var queryTokens = SearchEntry.Text?.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();

        IEnumerable<TransportRequestRow> filtered = rows;
        // Every token must appear in at least one of the five fields, case-insensitively. For
        // example, the query "ab 12" keeps a row whose client contains "ab" and whose truck
        // contains "12".
        if (queryTokens.Length > 0)
        {
            filtered = filtered.Where(row => queryTokens.All(token =>
                row.RequestNumber.Contains(token, StringComparison.OrdinalIgnoreCase)
                || row.Client.Contains(token, StringComparison.OrdinalIgnoreCase)
                || row.Carrier.Contains(token, StringComparison.OrdinalIgnoreCase)
                || row.Driver.Contains(token, StringComparison.OrdinalIgnoreCase)
                || row.Truck.Contains(token, StringComparison.OrdinalIgnoreCase)));
        }

        _filteredReportRows.Clear();
        foreach (var row in filtered)
            _filteredReportRows.Add(row);

        var hasRows = _filteredReportRows.Count > 0;
        ReportResultsCollection.ItemsSource = _filteredReportRows;
        // When a report exists, the label can only mean that the search matched nothing, so the
        // text differs from the one used before any report is generated.
        ReportEmptyLabel.Text = AppResources.TransportReportNoResults;
        ReportEmptyLabel.IsVisible = !hasRows;
    }

    private DataTable BuildGeneratedReport(List<TransportRequestReportRow> orders)
    {
        // The column names are also the keys that BuildRows reads, so renaming one here means
        // changing it there as well.
        var dataTable = new DataTable("TransportReport");
        dataTable.Columns.Add("Request Number", typeof(string));
        dataTable.Columns.Add("Loading Date", typeof(DateTime));
        dataTable.Columns.Add("Required By Date", typeof(DateTime));
        dataTable.Columns.Add("Client", typeof(string));
        dataTable.Columns.Add("Carrier", typeof(string));
        dataTable.Columns.Add("Loading Address", typeof(string));
        dataTable.Columns.Add("Unloading Address", typeof(string));
        dataTable.Columns.Add("Material", typeof(string));
        dataTable.Columns.Add("Quantity", typeof(string));
        dataTable.Columns.Add("Driver", typeof(string));
        dataTable.Columns.Add("Truck", typeof(string));
        dataTable.Columns.Add("Freight Exact Amount", typeof(decimal));
        dataTable.Columns.Add("Status", typeof(string));
        dataTable.Columns.Add("Report Accepted By", typeof(string));
        dataTable.Columns.Add("Report Accepted At", typeof(string));
        dataTable.Columns.Add("Report Sent By", typeof(string));
        dataTable.Columns.Add("Report Sent At", typeof(string));

        foreach (var order in orders)
        {
            var request = order.TransportRequest;
            var data = request.GetTransportRequestData();

            // The values must follow the column order above. The request type and number are
            // joined with no separator.
            dataTable.Rows.Add(
                $"{request.TransportRequestType}{request.RequestNumber}",
                request.LoadingDate,
                request.RequiredByDate,
                data.ClientName,
                data.CarrierName,
                data.LoadingAddress,
                data.UnloadingAddress,
                data.MaterialName,
                data.QuantityFormatted,
                data.DriverName,
                data.TruckLicensePlate,
                request.FreightExactAmount,
                data.StatusText,
                request.ReportAcceptedBy ?? string.Empty,
                request.ReportAcceptedDateTime?.ToString("dd.MM.yyyy HH:mm") ?? string.Empty,
                request.ReportSentBy ?? string.Empty,
                request.ReportSentDateTime?.ToString("dd.MM.yyyy HH:mm") ?? string.Empty);
        }

        return dataTable;
    }

    /// <summary>
    /// Turns each table row into a display row of strings. Columns that are read with a cast must
    /// hold values of the expected type, or the cast throws.
    /// </summary>
    private List<TransportRequestRow> BuildRows(DataTable reportTable)
    {
        var rows = new List<TransportRequestRow>();
        foreach (DataRow row in reportTable.Rows)
        {
            rows.Add(new TransportRequestRow(
                row["Request Number"].ToString() ?? string.Empty,
                ((DateTime)row["Loading Date"]).ToString("dd.MM.yyyy"),
                ((DateTime)row["Required By Date"]).ToString("dd.MM.yyyy"),
                row["Client"].ToString() ?? string.Empty,
                row["Carrier"].ToString() ?? string.Empty,
                row["Loading Address"].ToString() ?? string.Empty,
                row["Unloading Address"].ToString() ?? string.Empty,
                row["Material"].ToString() ?? string.Empty,
                row["Quantity"].ToString() ?? string.Empty,
                row["Driver"].ToString() ?? string.Empty,
                row["Truck"].ToString() ?? string.Empty,
                ((decimal)row["Freight Exact Amount"]).ToString("N2"),
                row["Status"].ToString() ?? string.Empty,
                row["Report Accepted By"].ToString() ?? string.Empty,
                row["Report Accepted At"].ToString() ?? string.Empty,
                row["Report Sent By"].ToString() ?? string.Empty,
                row["Report Sent At"].ToString() ?? string.Empty));
        }

        return rows;
    }

    /// <summary>
    /// Value is null only for the "All" option; status and client options always pass a number.
    /// </summary>
    private sealed record FilterOption(string Label, TransportReportFilterMode Mode, int? Value = null);
}
