/*
 * Runs a background loop that pings the backend once a minute and reports whether it is reachable.
 * It then applies any security change, and ends with a forced local logout if the current user is
 * revoked. If the cached menu holds a transport module, it checks the transport domain, and at
 * most every thirty minutes it looks for an app update. Start and Stop share _stateLock. Awaits
 * use ConfigureAwait(false), so the events may be raised off the UI thread.
 */
using Fennorio.Models;

namespace Fennorio.Services.Sync;

public sealed class DesktopSyncMonitor
{
    /// <summary>
    /// The delay comes before each check, so the first ping happens one interval after Start rather
    /// than at once.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(30);
    private readonly CheckOnlineService _checkOnlineService = new();
    private readonly object _stateLock = new();

    private readonly AppUpdateService _appUpdateService = new();
    /// <summary>
    /// MinValue makes the first iteration that reaches the update step check immediately;
    /// afterwards this holds the earliest time of the next check.
    /// </summary>
    private DateTime _nextUpdateCheckAtUtc = DateTime.MinValue;
    /// <summary>
    /// Remembers the version already announced, so UpdateAvailable fires once per version for this
    /// monitor instance.
    /// </summary>
    private string? _lastNotifiedUpdateVersion;

    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public event EventHandler? TransportChanged;
    public event Action<bool>? BackendStatusChanged;
    public event Action<AppUpdateCheckResult>? UpdateAvailable;

    public void Start()
    {
        lock (_stateLock)
        {
            // A loop that is still running makes Start a no-op, including one that Stop has
            // cancelled but which has not yet finished.
            if (_loopTask is { IsCompleted: false })
                return;

            // The previous source is disposed only here, once its loop has completed and no longer
            // uses the token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _loopTask = RunLoopAsync(_cts.Token);
        }
    }

    /// <summary>
    /// Only requests cancellation and does not wait for the loop to end; the source stays until the
    /// next Start replaces it.
    /// </summary>
    public void Stop()
    {
        lock (_stateLock)
        {
            if (_cts is null)
                return;

            if (!_cts.IsCancellationRequested)
                _cts.Cancel();
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(CheckInterval, ct).ConfigureAwait(false);

                var backendAvailable = await _checkOnlineService.PingAsync(ct).ConfigureAwait(false);
                BackendStatusChanged?.Invoke(backendAvailable);

                if (!backendAvailable)
                {
                    await App.Log.InfoAsync("DesktopSyncMonitor: Backend unavailable. Iteration skipped.")
                        .ConfigureAwait(false);
                    continue;
                }

                var currentUserRevoked = await SyncBootstrapper
                    .RunSecurityIfChangedAsync(ct)
                    .ConfigureAwait(false);

                // Any result other than true lets the iteration continue.
                if (currentUserRevoked == true)
                {
                    await App.Log.InfoAsync("DesktopSyncMonitor: Current user is security-revoked. Forced local logout started.")
                        .ConfigureAwait(false);

                    // If the current application is not an App, the logout call is skipped but the
                    // loop still ends.
                    var app = Application.Current as App;

                    if (app is not null)
                    {
                        await app.HandleSecurityRevokedUserAsync().ConfigureAwait(false);
                    }

                    break;
                }

                var menuCache = await App.Db.GetAppMenuModulesAsync().ConfigureAwait(false);
                var hasTransportMenu = menuCache.Exists(module =>
                    string.Equals(
                        module.Code,
                        "transport",
                        StringComparison.OrdinalIgnoreCase));

                if (hasTransportMenu)
                {
                    var transportChanged = await SyncBootstrapper
                        .RunTransportIfChangedAsync(ct)
                        .ConfigureAwait(false);

                    if (transportChanged)
                    {
                        TransportChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    await App.Log.InfoAsync(
                            "DesktopSyncMonitor: Transport access not available. Transport domain check skipped.")
                        .ConfigureAwait(false);
                }

                if (DateTime.UtcNow >= _nextUpdateCheckAtUtc)
                {
                    await CheckForAppUpdateAsync(ct).ConfigureAwait(false);
                    // The next time is set only after a check returns; if it throws, the catch
                    // below logs it and the following iteration tries again.
                    _nextUpdateCheckAtUtc = DateTime.UtcNow.Add(UpdateCheckInterval);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this monitor's own token ends the loop; any other
                // OperationCanceledException goes to the general catch and the loop retries.
                break;
            }
            catch (Exception ex)
            {
                await App.Log.ErrorAsync(ex, "DesktopSyncMonitor iteration failed. Will retry.")
                    .ConfigureAwait(false);
            }
        }
    }

    private async Task CheckForAppUpdateAsync(CancellationToken ct)
    {
        var result = await _appUpdateService
            .CheckForUpdateAsync(ct)
            .ConfigureAwait(false);

        if (!result.Success)
        {
            await App.Log.InfoAsync(
                    $"DesktopSyncMonitor: update check failed. Error={result.ErrorMessage}")
                .ConfigureAwait(false);

            return;
        }

        if (!result.HasUpdate)
        {
            await App.Log.InfoAsync(
                    $"DesktopSyncMonitor: no app update. Current={result.CurrentVersion}.")
                .ConfigureAwait(false);

            return;
        }

        // If 2.1.0 was announced, a later 2.1.0 result stays silent, while 2.2.0 is announced and
        // remembered. Failed and no-update checks leave the remembered version unchanged.
        if (string.Equals(
                _lastNotifiedUpdateVersion,
                result.LatestVersion,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastNotifiedUpdateVersion = result.LatestVersion;

        await App.Log.InfoAsync(
                $"DesktopSyncMonitor: app update available. " +
                $"Current={result.CurrentVersion}, " +
                $"Latest={result.LatestVersion}.")
            .ConfigureAwait(false);

        UpdateAvailable?.Invoke(result);
    }
}
