/*
 * Backs the transport report page: it exposes fixed option lists and two commands for binding, and
 * installs a filter view model as the binding context. When the page first appears with no rows,
 * it loads the saved column settings once and then the report rows, showing a loading indicator
 * during the row load. Row load errors become an alert. A helper turns ISO or plain date text into
 * a local date, and a button handler shows one row's details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Fennorio.Models.Transport;
using Fennorio.Services;

namespace Fennorio.Pages.Transport;

public partial class TransportReportsPage : ContentPage
{
    public IReadOnlyList<string> CompanyOptions { get; }
        = ["VECO", "EKOUA", "ECO3", "VECOLOG", "NANO"];

    public IReadOnlyList<string> PageOptions { get; }
        = ["10", "20", "50", "100"];

    public IReadOnlyList<string> OrderOptions { get; }
        = ["DESC", "ASC"];

    public IReadOnlyList<TransportReportColumnDefinition> Columns { get; }
        = TransportReportMetadata.Columns;

    public ICommand ToggleCompanyCommand { get; }
    public ICommand DisableColumnCommand { get; }

    public TransportReportsPage()
    {
        InitializeComponent();

        ToggleCompanyCommand = new Command<string?>(ToggleCompany);
        DisableColumnCommand = new Command<string?>(DisableColumn);

        // The ViewModel property casts this context, so replacing it with another type would make
        // every ViewModel access throw.
        BindingContext = new TransportReportFilterViewModel();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Reloads only while no rows are held, so coming back to the page keeps the current
        // results.
        if (ViewModel.Rows.Count == 0)
        {
            await RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // Runs ahead of the try block, so the indicator covers only the row load.
        await LoadColumnSettingsOnceAsync();

        try
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;

            await ViewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("请求失败", ex.Message, "知道了");
        }
        finally
        {
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
        }
    }

    private TransportReportFilterViewModel ViewModel
        => (TransportReportFilterViewModel)BindingContext;

    private async Task LoadColumnSettingsOnceAsync()
    {
        if (ViewModel.ColumnSettingsLoaded)
            return;

        var settings = await ColumnSettingsService.Current.LoadByPageAsync(
            ColumnSettingsService.TransportReportsPageRoute);

        ApplySavedColumnSettings(settings);
        // Set only after the settings are applied, so later refreshes skip the service call.
        ViewModel.ColumnSettingsLoaded = true;
    }

    private static DateTime ParseDateTarget(string? value, DateTime fallback)
    {
        // Null becomes empty text, which fails both parses and yields the fallback date.
        var s = (value ?? "").Trim();

        // Text with a 'T' is read as a timestamp; RoundtripKind keeps a trailing Z as UTC, and
        // that value is converted to local time before taking the date, so a late UTC time can
        // land on the next local day.
        if (s.Contains('T') &&
            DateTime.TryParse(
                s,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var iso))
        {
            return iso.Kind == DateTimeKind.Utc
                ? iso.ToLocalTime().Date
                : iso.Date;
        }

        // Otherwise only the first ten characters are parsed as yyyy-MM-dd, so any trailing time
        // part is ignored.
        var dateText = s.Length >= 10 ? s[..10] : s;

        return DateTime.TryParseExact(
            dateText,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
                ? parsed.Date
                : fallback.Date;
    }

    private async void OnDetailClicked(object? sender, EventArgs e)
    {
        // Ignores senders that are not buttons carrying a report row.
        if (sender is not Button { CommandParameter: TransportReportRow row })
            return;

        await DisplayAlert(
            row.RequestNo,
            $"回单：{(row.HasReceipt ? "已上传" : "未上传")}\n" +
            $"车辆：{row.TruckText}\n" +
            $"司机：{row.DriverName}\n" +
            $"运价：{row.FreightPrice:0.########}",
            "确定");
    }
}
