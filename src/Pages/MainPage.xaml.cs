/*
 * Drives the main screen: it shows up to 200 ticket rows from a loader, runs a sync when the user
 * pulls to refresh, and sends button taps and row selections to other pages or alerts. Loading and
 * syncing continue off the UI thread after ConfigureAwait(false), so changes to controls are sent
 * back through MainThread. A static lock lets only one sync run at a time across all instances. A
 * static flag set by RequestReloadOnNextAppearing makes the next appearance reload the list.
 * Failures are logged through App.Log and, for user actions, reported with an alert instead of
 * being thrown.
 */
using System;
using Microsoft.Maui.Controls;
using Fennorio.Models;
using Fennorio.Services.Sync;
using Fennorio.Services.Tickets;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Fennorio;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Static, so it is shared by every MainPage instance; with a count of 1, at most one sync runs
    /// at a time, and RunSyncAsync turns a second caller away rather than queuing it.
    /// </summary>
    private static readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Static so it can be set from elsewhere without a page reference; it is read and cleared only
    /// on appearances after the first.
    /// </summary>
    private static bool _shouldReloadTicketsOnNextAppearing;

    private bool _didInitialSync;
    /// <summary>
    /// Passed as the limit to the loader on every load.
    /// </summary>
    private const int TicketsLimit = 200;

    private readonly TicketsListLoader _ticketsLoader = new();

    public MainPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // After the first appearance, the list is reloaded only when a reload was requested;
        // otherwise returning to the page keeps the current rows.
        if (_didInitialSync)
        {
            if (_shouldReloadTicketsOnNextAppearing)
            {
                // Cleared before loading, so a request made while this load runs stays set and
                // triggers another reload on the next appearance.
                _shouldReloadTicketsOnNextAppearing = false;
                await LoadTicketsAsync(runSyncFirst: false).ConfigureAwait(false);
            }
            return;
        }

        // Set before the await so an appearance that happens while the first load is still running
        // takes the branch above instead of starting a second initial load.
        _didInitialSync = true;
        await LoadTicketsAsync(runSyncFirst: false).ConfigureAwait(false);
    }

    private async void OnRefreshRequested(object? sender, EventArgs e)
    {
        // The list is reloaded even when RunSyncAsync skipped the sync because another sync held
        // the lock.
        await RunSyncAsync().ConfigureAwait(false);
        await LoadTicketsAsync(runSyncFirst: false).ConfigureAwait(false);
    }

    private async Task RunSyncAsync()
    {
        // A zero timeout makes WaitAsync return false at once when the lock is held; the refresh
        // spinner is then stopped so it does not keep spinning with no sync behind it.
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
            await SyncBootstrapper.RunOnceAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Sync failed (MainPage).").ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed sync does not leave the lock held and block every
            // later refresh.
            _syncLock.Release();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ActiveRefreshView is not null)
                    ActiveRefreshView.IsRefreshing = false;
            }).ConfigureAwait(false);
        }
    }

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

            // Fetches the non-deleted notes for one fixed ticket with no since filter, then writes
            // them to the local database; the count shown is the number the API returned.
            var remote = await App.Api.GetNotesByEntityAsync(entityType, entityId, includeDeleted: false, sinceUtc: null, ct: CancellationToken.None);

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
            // Creates a ticket only in the local database, with every reference id null and
            // priority 0; the returned id is shown in an alert.
            var id = await App.Db.CreateTicketLocalAsync(
                factoryId: null,
                lineId: null,
                teamId: null,
                plantId: null,
                issueTypeId: null,
                moduleId: null,
                title: "TEST OFFLINE TICKET",
                description: "Created from Test Button",
                status: (int)TicketStatusLocal.New,
                priority: 0,
                createdByUserId: null,
                assignedToUserId: null
            ).ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("OK", $"Local ticket created:\n{id}", "OK")).ConfigureAwait(false);

            try
            {
                _ = Task.Run(async () =>
                {
                    return;
                });
            }
            catch (Exception exSync)
            {
                await App.Log.ErrorAsync(exSync, "SyncBootstrapper start hook failed after ticket create.")
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CreateTicketLocalAsync failed (Test Button).").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("ERROR", ex.Message, "OK")).ConfigureAwait(false);
        }
    }

    private async void OnSubmitEmergencyClicked(object sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync(nameof(Pages.SubmitTicketPage));
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Navigation to SubmitTicketPage failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("Error", "Не мога да отворя екрана за подаване.", "OK")).ConfigureAwait(false);
        }
    }

    private async void OnSubmitIssueClicked(object sender, EventArgs e)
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

    private async void OnOpenDashboardClicked(object sender, EventArgs e)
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
        // Takes the first selected item; anything that is not a TicketRow, or a row with a blank
        // Id, is ignored.
        var row = e.CurrentSelection is { Count: > 0 } ? e.CurrentSelection[0] as TicketRow : null;
        if (row is null || string.IsNullOrWhiteSpace(row.Id))
            return;

        try
        {
            // The id is escaped so characters such as & or ? in it cannot break the query string.
            await Shell.Current.GoToAsync($"{nameof(Pages.TicketDetailsPage)}?ticketId={Uri.EscapeDataString(row.Id)}");
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "Navigation to TicketDetailsPage failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => DisplayAlertAsync("Error", "Не мога да отворя тикета.", "OK")).ConfigureAwait(false);
        }
        finally
        {
            // Clearing the selection lets the same row be tapped again; it raises this handler
            // once more with an empty selection, which the check at the top returns from.
            if (sender is CollectionView cv)
                cv.SelectedItem = null;
        }
    }

    private async Task LoadTicketsAsync(bool runSyncFirst)
    {
        try
        {
            // runSyncFirst is handed to the loader; every caller in this class passes false and
            // syncs separately.
            var rows = await _ticketsLoader.LoadAsync(runSyncFirst, TicketsLimit).ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (TicketsCollection is not null)
                    TicketsCollection.ItemsSource = rows;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On failure the error is only logged, and the list keeps its previous items.
            await App.Log.ErrorAsync(ex, "LoadTicketsAsync failed (MainPage).").ConfigureAwait(false);
        }
    }
}
