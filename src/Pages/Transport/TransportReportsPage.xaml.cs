/*
 * Lets the user choose a date range and a status filter, lists the matching transport requests,
 * and exports the same query to an Excel file. The constructor sets the row template, the filter
 * choices and a default period, and each appearance of the page reloads the list. The on-screen
 * load and the export both turn the selected filter label into a status code and a deleted flag
 * before calling App.Db.LoadTransportRequestsReportAsync. Only the on-screen load passes search
 * text. The export builds a ClosedXML workbook, passes a save callback to
 * TransportReportExport.ExportAsync, and then opens the file at the path it returns.
 */
using ClosedXML.Excel;
using Fennorio.Resources.Strings;

namespace Fennorio.Pages.Transport;

public partial class TransportReportsPage : ContentPage
{
	public TransportReportsPage()
	{
		InitializeComponent();
		ReportResultsCollection.ItemTemplate = CreateReportRowTemplate();

		FilterValuePicker.ItemsSource = new List<string>
		{
			AppResources.TransportReportAll,
			AppResources.TransportTabNew,
			AppResources.TransportTabOrdered,
			AppResources.TransportTabLoaded,
			AppResources.TransportTabCompleted,
			AppResources.TransportStatusCancelled,
			AppResources.TransportDeleted
		};

		// Going back six days from today gives seven days including today, so if today is day 10
		// the default range is days 4 to 10.
		StartDatePicker.Date = DateTime.Today.AddDays(-6);
		EndDatePicker.Date = DateTime.Today;
		// Index 0 is the "all" entry, which maps to a null status and excludes deleted rows.
		FilterValuePicker.SelectedIndex = 0;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// This goes through the generate handler, which clears the search box, so any earlier
		// search text is dropped each time the page appears.
		OnGenerateReportClicked(this, EventArgs.Empty);
	}

	private async void OnExportClicked(object sender, EventArgs e)
	{
		// Either picker date can be null, and in that case the handler returns without showing
		// anything.
		if (StartDatePicker.Date is not DateTime startDate || EndDatePicker.Date is not DateTime endDate)
			return;

		if (endDate < startDate)
		{
			await DisplayAlertAsync(
				AppResources.TransportReportInvalidPeriodTitle,
				AppResources.TransportReportInvalidPeriodMessage,
				AppResources.OK);
			return;
		}

		try
		{
			string? selectedFilter = FilterValuePicker.SelectedItem?.ToString();
			// The deleted option has no case in the switch below, so it gives a null status with
			// includeDeleted set to true.
			bool includeDeleted = string.Equals(selectedFilter, AppResources.TransportDeleted, StringComparison.OrdinalIgnoreCase);
			// Localized labels are compared by plain equality and mapped to fixed lowercase status
			// codes, and any label that doesn't match, including the "all" entry, gives null.
			string? statusFilter = selectedFilter switch
			{
				var f when f == AppResources.TransportTabNew => "new",
				var f when f == AppResources.TransportTabOrdered => "ordered",
				var f when f == AppResources.TransportTabLoaded => "loaded",
				var f when f == AppResources.TransportTabCompleted => "completed",
				var f when f == AppResources.TransportStatusCancelled => "cancelled",
				_ => null
			};

			// The search argument is null here, so the export ignores SearchEntry even when the
			// list on screen was narrowed by a search.
			var rows = await App.Db.LoadTransportRequestsReportAsync(
				startDate,
				endDate,
				statusFilter,
				null,
				includeDeleted);

			// The workbook is disposed when the try block ends, which is after the save and the
			// launch have finished.
			using var workbook = CreateExcelWorkbook(rows, startDate, endDate);

			// If no filter is selected, the last segment of the file name is empty.
			var fileName = $"{AppResources.TransportReport}_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}_{selectedFilter}.xlsx";
			var path = await TransportReportExport.ExportAsync(fileName, stream => workbook.SaveAs(stream));

			await Launcher.Default.OpenAsync(new OpenFileRequest
			{
				File = new ReadOnlyFile(path)
			});
		}
		catch (Exception ex)
		{
			// A failure in the query, the workbook build, the save or the launch ends here and
			// shows the exception message.
			await DisplayAlertAsync(
				AppResources.Error,
				ex.Message,
				AppResources.OK);
		}
	}

	/// <summary>
	/// Row 1 holds the title, row 2 the period, row 3 is left blank, row 4 holds the headers and
	/// data starts at row 5. The caller disposes the returned workbook.
	/// </summary>
	private static XLWorkbook CreateExcelWorkbook(Fennorio.Models.Transport.TransportReportRow[] rows, DateTime startDate, DateTime endDate)
	{
		var workbook = new XLWorkbook();
		var worksheet = workbook.Worksheets.Add(AppResources.TransportReportWorksheetName);

		worksheet.Cell(1, 1).Value = AppResources.TransportReportExcelTitle;
		worksheet.Cell(2, 1).Value = AppResources.TransportReportPeriod;
		worksheet.Cell(2, 2).Value = $"{startDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}";

		// The title merge spans 16 columns, which matches the number of headers below.
		worksheet.Range(1, 1, 1, 16).Merge();
		worksheet.Cell(1, 1).Style.Font.Bold = true;
		worksheet.Cell(1, 1).Style.Font.FontSize = 16;
		worksheet.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

		var headers = new[]
		{
			AppResources.TransportReportRequestNumber,
			AppResources.TransportLoadingDate,
			AppResources.TransportRequiredByDate,
			AppResources.TransportClient,
			AppResources.TransportCarrier,
			AppResources.TransportLoadingAddress,
			AppResources.TransportUnloadingAddress,
			AppResources.TransportMaterial,
			AppResources.TransportQuantity,
			AppResources.TransportDriver,
			AppResources.TransportTruck,
			AppResources.TransportFreight,
			AppResources.TransportStatus,
			AppResources.TransportReportRequestedBy,
			AppResources.TransportReportAcceptedBy,
			AppResources.TransportReportUpdatedBy
		};

		for (int i = 0; i < headers.Length; i++)
		{
			worksheet.Cell(4, i + 1).Value = headers[i];
		}

		var headerRange = worksheet.Range(4, 1, 4, headers.Length);
		headerRange.Style.Font.Bold = true;
		headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
		headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
		headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

		int row = 5;
		foreach (var r in rows)
		{
			worksheet.Cell(row, 1).Value = r.RequestNo ?? "";

			if (r.LoadingAtUtc != null)
			{
				// Only the date part of the stored UTC value is written, with no conversion to
				// local time.
				worksheet.Cell(row, 2).Value = r.LoadingAtUtc.Value.Date;
				worksheet.Cell(row, 2).Style.DateFormat.Format = "dd.MM.yyyy";
			}

			if (r.RequiredByUtc != null)
			{
				worksheet.Cell(row, 3).Value = r.RequiredByUtc.Value.Date;
				worksheet.Cell(row, 3).Style.DateFormat.Format = "dd.MM.yyyy";
			}

			worksheet.Cell(row, 4).Value = r.Client ?? "";
			worksheet.Cell(row, 5).Value = r.CarrierName ?? "";
			worksheet.Cell(row, 6).Value = r.LoadingAddress ?? "";
			worksheet.Cell(row, 7).Value = r.UnloadingAddress ?? "";
			worksheet.Cell(row, 8).Value = r.Material ?? "";

			// A null quantity leaves the cell empty instead of writing zero, and the same applies
			// to freight.
			if (r.QuantityKg != null)
			{
				worksheet.Cell(row, 9).Value = r.QuantityKg.Value;
				worksheet.Cell(row, 9).Style.NumberFormat.Format = "#,##0.00";
			}

			worksheet.Cell(row, 10).Value = r.DriverName ?? "";
			worksheet.Cell(row, 11).Value = r.TruckText ?? "";

			if (r.FreightPrice != null)
			{
				worksheet.Cell(row, 12).Value = r.FreightPrice.Value;
				worksheet.Cell(row, 12).Style.NumberFormat.Format = "#,##0.00";
			}

			worksheet.Cell(row, 13).Value = GetStatusDisplayName(r.Status);
			worksheet.Cell(row, 14).Value = r.RequestedByName ?? "";
			worksheet.Cell(row, 15).Value = r.AcceptedByName ?? "";
			worksheet.Cell(row, 16).Value = r.UpdatedByName ?? "";

			row++;
		}

		// row - 1 is the last data row, so three rows give a range of rows 4 to 7, and with no
		// rows the range covers only the header row.
		var dataRange = worksheet.Range(4, 1, row - 1, headers.Length);
		dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

		// Freezing four rows keeps the title, the period and the headers visible while scrolling.
		worksheet.SheetView.FreezeRows(4);
		dataRange.SetAutoFilter();
		// Auto-fit runs first and the fixed widths below then override it for the long text
		// columns, so swapping the order would lose those widths.
		worksheet.Columns().AdjustToContents();

		worksheet.Column(4).Width = 22;
		worksheet.Column(5).Width = 22;
		worksheet.Column(6).Width = 30;
		worksheet.Column(7).Width = 30;
		worksheet.Column(8).Width = 22;
		worksheet.Column(10).Width = 20;
		worksheet.Column(11).Width = 20;
		worksheet.Column(14).Width = 20;
		worksheet.Column(15).Width = 20;
		worksheet.Column(16).Width = 20;

		worksheet.Columns(9, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
		worksheet.Columns(12, 12).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

		return workbook;
	}

	/// <summary>
	/// An unknown code is returned unchanged, and "deferred" has a display name even though the
	/// filter list has no option for it.
	/// </summary>
	private static string GetStatusDisplayName(string status)
	{
		return status switch
		{
			"new" => AppResources.TransportStatusNew,
			"ordered" => AppResources.TransportStatusOrdered,
			"loaded" => AppResources.TransportStatusLoaded,
			"completed" => AppResources.TransportStatusCompleted,
			"deferred" => AppResources.TransportStatusDeferred,
			"cancelled" => AppResources.TransportStatusCancelled,
			_ => status
		};
	}

	private async void OnGenerateReportClicked(object sender, EventArgs e)
	{
		SearchEntry.Text = string.Empty;
		await LoadReportAsync(null);
	}

	private async void OnSearchClicked(object sender, EventArgs e)
	{
		// After trimming, blank input becomes an empty string rather than null.
		await LoadReportAsync(SearchEntry.Text?.Trim());
	}

	private async Task LoadReportAsync(string? searchText)
	{
		try
		{
			// These checks sit inside the try block, so a failure while showing the alert is also
			// caught.
			if (StartDatePicker.Date is not DateTime startDate || EndDatePicker.Date is not DateTime endDate)
				return;

			if (endDate < startDate)
			{
				await DisplayAlertAsync(
					AppResources.TransportReportInvalidPeriodTitle,
					AppResources.TransportReportInvalidPeriodMessage,
					AppResources.OK);
				return;
			}

			var selectedFilter = FilterValuePicker.SelectedItem?.ToString();
			var includeDeleted = string.Equals(selectedFilter, AppResources.TransportDeleted, StringComparison.OrdinalIgnoreCase);
			var statusFilter = selectedFilter switch
			{
				var f when f == AppResources.TransportTabNew => "new",
				var f when f == AppResources.TransportTabOrdered => "ordered",
				var f when f == AppResources.TransportTabLoaded => "loaded",
				var f when f == AppResources.TransportTabCompleted => "completed",
				var f when f == AppResources.TransportStatusCancelled => "cancelled",
				_ => null
			};

			var rows = await App.Db.LoadTransportRequestsReportAsync(
				startDate,
				endDate,
				statusFilter,
				searchText,
				includeDeleted);

			ShowRows(rows);
		}
		catch (Exception ex)
		{
			await DisplayAlertAsync(
				AppResources.Error,
				ex.Message,
				AppResources.OK);
		}
	}

	private void ShowRows(Fennorio.Models.Transport.TransportReportRow[] rows)
	{
		ReportResultsCollection.ItemsSource = rows;
		// The empty-state label is shown only when the query returns zero rows.
		ReportEmptyLabel.IsVisible = rows.Length == 0;
	}
}
