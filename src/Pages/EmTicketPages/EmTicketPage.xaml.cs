/*
 * Drives a ticket list page. On first appearance, and later only when a reload has been requested
 * through the static flag, it loads up to 200 rows through TicketsListLoader and assigns them to
 * the collection view on the main thread. Pull-to-refresh runs one sync pass, guarded by a static
 * single-slot semaphore, and then reloads the list without asking the loader to sync again. Button
 * and selection handlers navigate through Shell, create a local ticket, or fetch notes for one
 * entity, and they log failures through App.Log and show an alert.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Fennorio.Services.Sync;
using Fennorio.Services.Tickets;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fennorio.Pages.EmTicketPages;

public partial class EmTicketPage
{
    /// <summary>
    /// Static, so every instance of the page shares one sync slot. With capacity 1, at most one
    /// RunSyncAsync body runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Per instance, so a later OnAppearing on the same page object skips loading unless the reload
    /// flag is set.
    /// </summary>
    private bool _didInitialSync;
    private readonly TicketsListLoader _ticketsLoader = new();
    private const int TicketsLimit = 200;
    /// <summary>
    /// Static so RequestReloadOnNextAppearing can set it without a page reference. It is reset to
    /// false by the next OnAppearing of an instance that has already done its initial load.
    /// </summary>
    private static bool _shouldReloadTicketsOnNextAppearing = false;

    public EmTicketPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Example: the first appearance loads and sets _didInitialSync. A second appearance with
        // no request returns at once. After RequestReloadOnNextAppearing, the next appearance
        // clears the request and reloads once.
        if (_didInitialSync)
        {
            if (_shouldReloadTicketsOnNextAppearing)
            {
                _shouldReloadTicketsOnNextAppearing = false;
                await LoadTicketsAsync(runSyncFirst: false).ConfigureAwait(false);
            }
            return;
        }
        // Set before the await, so an appearance that happens during the load does not start a
        // second initial load.
        _didInitialSync = true;
        await LoadTicketsAsync(runSyncFirst: false).ConfigureAwait(false);
    }

    private async void OnRefreshRequested(object? sender, EventArgs e)
    {
        await RunSyncAsync().ConfigureAwait(false);
        // Sync has already run explicitly, so the loader is told not to sync. The list reloads
        // even when the sync was skipped or failed.
        await LoadTicketsAsync(runSyncFirst: false).ConfigureAwait(false);
    }

    private async Task RunSyncAsync()
    {
        // WaitAsync(0) does not wait. It returns false at once when another sync holds the slot,
        // so a second refresh only stops the spinner and returns instead of queueing.
        if (!await _syncLock.WaitAsync(0).ConfigureAwait(false))
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ActiveRefreshView is not null)
                    ActiveRefreshView.IsRefreshing = false;
            }).ConfigureAwait(false);
            return;
        }
        try
        {
            // Sync exceptions are logged, not rethrown, so the caller still goes on to reload the
            // list.
            await SyncBootstrapper.RunOnceAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Sync failed (MainPage)."). ConfigureAwait(false);
        }
        finally
        {
            // Reached only on the path that acquired the slot; the early return above never enters
            // this try.
            _syncLock.Release();
            // The indicator is reset on the main thread because, after ConfigureAwait(false), this
            // code may be running on a pool thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ActiveRefreshView is not null)
                    ActiveRefreshView.IsRefreshing = false;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Needs no page instance. The effect shows only on the next OnAppearing of a page that has
    /// already done its initial load.
    /// </summary>
    public static void RequestReloadOnNextAppearing()
    {
        _shouldReloadTicketsOnNextAppearing = true;
    }



    private async void OnTestNotificationClicked(object sender, EventArgs e)
    {
        try
        {
            var entityType = "Ticket";
            var entityId = "1da49a04-387b-4190-8118-7d8a8cef3f63";

            // Fetches notes for the fixed entity type and id above, upserts them into the local
            // database, then logs and shows how many arrived.
            var remote = await App.Api.GetNotesByEntityAsync(entityType, entityId, true, null, CancellationToken.None);
            await App.Db.UpsertNotesAsync(remote);
            await App.Log.InfoAsync($"Notes synced: {remote.Count}");
            await DisplayAlertAsync("OK", $"Notes synced: {remote.Count}", "OK");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Notes sync failed.");
            await DisplayAlertAsync("Error", "Notes sync failed. Check log.", "OK");
        }
    }


    private async void OnTestButtonClicked(object sender, EventArgs e)
    {
        try
        {
            // Creates the ticket only in the local database, with every reference id null, status
            // New and priority 0. The returned local id is shown to the user.
            var localId = await App.Db.CreateTicketLocalAsync(
                factoryId: null,
                lineId: null,
                moduleId: null,
                teamId: null,
                plantId: null,
                issueTypeId: null,
                title: "TEST OFFLINE TICKET",
                description: "Created from Test Button",
                status: (int)Models.TicketStatusLocal.New,
                priority: 0);

            await DisplayAlertAsync("OK", $"Local ticket created:\n{localId}", "OK")
                .ConfigureAwait(false);

            try
            {
                _ = Task.Run(async () =>
                {
                });
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "SyncBootstrapper start hook failed after ticket create.")
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A failure in the create or the alert lands here, and its message is shown in an
            // alert marshalled to the main thread.
            await App.Log.ErrorAsync(ex, "CreateTicketLocalAsync failed (Test Button).")
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
                DisplayAlertAsync("ERROR", ex.Message, "OK"))
                .ConfigureAwait(false);
        }
    }

    private async void OnSubmitEmergencyClicked(object? sender, EventArgs e)
    {
        try
        {
            // The route is the page type's name, so navigation depends on a Shell route registered
            // under that name.
            await Shell.Current.GoToAsync(nameof(Pages.SubmitTicketPage));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Navigation to SubmitTicketPage failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("Error", "Не мога да отворя екрана за подаване.", "OK")).ConfigureAwait(false);
        }
    }

    private async void OnSubmitIssueClicked(object? sender, EventArgs e)
    {
        try
        {
            await DisplayAlertAsync("Info", "Тук ще отворим екрана за нередност.", "OK");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "OnSubmitIssueClicked failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("Error", "Възникна грешка.", "OK")).ConfigureAwait(false);
        }
    }

    private async void OnOpenDashboardClicked(object? sender, EventArgs e)
    {
        try
        {
            await DisplayAlertAsync("Info", "Тук ще отворим dashboard.", "OK");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "OnOpenDashboardClicked failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("Error", "Възникна грешка.", "OK")).ConfigureAwait(false);
        }
    }
    private async void OnActiveItemSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Takes the first selected item only if it is a TicketRow. An empty selection, another
        // type, or a blank Id ends the handler without navigating.
        var item = e.CurrentSelection is { Count: > 0 } ? e.CurrentSelection[0] as Models.TicketRow : null;

        if (item is null || string.IsNullOrWhiteSpace(item.Id))
            return;

        try
        {
            // The id is escaped with Uri.EscapeDataString so characters such as & or ? cannot
            // break the ticketId query parameter.
            await Shell.Current.GoToAsync($"{nameof(Pages.TicketDetailsPage)}?ticketId={Uri.EscapeDataString(item.Id)}");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Navigation to TicketDetailsPage failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("Error", "Не мога да отворя тикета.", "OK")).ConfigureAwait(false);
        }
        finally
        {
            // чисти селекцията за да може да се кликне отново същият ред
            if (sender is CollectionView cv)
                cv.SelectedItem = null;
        }
    }

    private async Task LoadTicketsAsync(bool runSyncFirst)
    {
        try
        {
            // Passes the sync choice and the 200-row limit. The resulting rows replace the
            // collection's ItemsSource on the main thread.
            var rows = await _ticketsLoader
                .LoadAsync(runSyncFirst, TicketsLimit, CancellationToken.None)
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (TicketsCollection is not null)
                    TicketsCollection.ItemsSource = rows;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Load failures are only logged, so the list keeps whatever source it had before.
            await App.Log.ErrorAsync(ex, "LoadTicketsAsync failed (MainPage).").ConfigureAwait(false);
        }
    }
}
