/*
 * Handles two actions on the ticket details page: changing a ticket's status and opening an
 * attached image. A status change goes through a main-thread picker, a local database update that
 * also queues the change, an activity entry, a reload, a best-effort ticket sync, a final refresh
 * and saving the conversation marker. Failures are logged, and the status path also shows an
 * alert.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Fennorio.Models;
using Fennorio.Services;
using Fennorio.Services.Sync;

namespace Fennorio.Pages;

public partial class TicketDetailsPage : ContentPage
{
    private static readonly TimeSpan PeriodicRefreshInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns the chosen label, the cancel label, or null if the sheet is dismissed.
    /// </summary>
    private async Task<string?> PickNewStatusAsync()
    {
        return await DisplayActionSheetAsync("Избери нов статус", "Отказ", null, "New", "In Progress", "Waiting", "Resolved");
    }

    private async Task ShowStatusNotUpdatedLocallyAsync()
    {
        await DisplayAlertAsync("Грешка", "Статусът не беше обновен локално.", "OK");
    }

    private async Task ShowChangeStatusFailedAsync()
    {
        await DisplayAlertAsync("Грешка", "Не можа да се смени статусът.", "OK");
    }

    /// <summary>
    /// Because this is an async void handler, anything it throws would escape to the event caller,
    /// so every step sits inside one try that logs and alerts.
    /// </summary>
    private async void OnChangeStatusClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TicketId))
            return;

        try
        {
            // The picker is marshalled to the main thread because ConfigureAwait(false) lets later
            // continuations resume on a worker thread.
            var selected = await MainThread.InvokeOnMainThreadAsync(PickNewStatusAsync).ConfigureAwait(false);
            // A cancel tap returns the cancel label and a dismissal returns null; both end the
            // handler with no change.
            if (string.IsNullOrWhiteSpace(selected) || selected == "Отказ")
                return;

            // The "In Progress" label maps to TicketStatusLocal.Assigned, not to a status of the
            // same name, and any unmapped label gives null and exits.
            int? status = selected switch
            {
                "New" => (int)TicketStatusLocal.New,
                "In Progress" => (int)TicketStatusLocal.Assigned,
                "Waiting" => (int)TicketStatusLocal.Waiting,
                "Resolved" => (int)TicketStatusLocal.Resolved,
                _ => null
            };

            if (!status.HasValue)
                return;

            // Only the status argument is supplied and the rest are null; the change is written
            // and queued locally before any sync.
            var updated = await App.Db.UpdateTicketHeaderLocalAndEnqueueAsync(TicketId, null, status.Value, null, null, null).ConfigureAwait(false);
            if (!updated)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowStatusNotUpdatedLocallyAsync).ConfigureAwait(false);
                return;
            }

            var userId = await GetActiveUserIdAsync().ConfigureAwait(false);
            await App.Db.AddTicketActivityLocalAsync(TicketId, 2, "Статусът е сменен на " + selected, userId).ConfigureAwait(false);

            // Reloading here shows the local change before the sync, which may be slow.
            await LoadPageAsync().ConfigureAwait(false);

            try
            {
                // A sync failure is only logged, so the user is not alerted and the page is still
                // refreshed below.
                await SyncBootstrapper.RunTicketRelatedSyncAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception syncEx)
            {
                await App.Log.ErrorAsync(syncEx, "Auto sync after change status failed.").ConfigureAwait(false);
            }

            await RefreshPageAsync().ConfigureAwait(false);
            await SaveCurrentConversationMarkerAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "OnChangeStatusClicked failed.").ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(ShowChangeStatusFailedAsync).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Pushes a black page that fits the image file to the screen; errors are only logged and show
    /// no alert.
    /// </summary>
    private async void OpenImage(TicketTimelineItem? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.ImagePath))
            return;

        try
        {
            var page = new ContentPage
            {
                Title = "Снимка",
                BackgroundColor = Colors.Black,
                Content = new Grid
                {
                    Padding = 12,
                    Children =
                    {
                        new Image
                        {
                            Source = ImageSource.FromFile(item.ImagePath),
                            Aspect = Aspect.AspectFit,
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalOptions = LayoutOptions.Fill
                        }
                    }
                }
            };

            await Navigation.PushAsync(page);
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "TicketDetailsPage.OpenImageCommand failed.").ConfigureAwait(false);
        }
    }
}
