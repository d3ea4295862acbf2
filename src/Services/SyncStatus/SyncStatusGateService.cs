/*
 * Decides whether a sync domain has new server changes by fetching the server's markers on each
 * call and comparing the domain's marker with the locally stored one.
 */
using System;

namespace Fennorio.Services.SyncStatus;

public sealed class SyncStatusGateService
{
    public async Task<bool> HasDomainChangesAsync(
        string domain,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            throw new ArgumentException("domain is required.", nameof(domain));
        }

        var normalizedDomain = domain.Trim().ToLowerInvariant();

        var serverStatus = await App.Api.GetSyncStatusAsync(ct);

        // A domain the server does not report yields false. A missing local marker yields true.
        // Otherwise the result is true only when the server marker is larger.
        if (!serverStatus.TryGetValue(normalizedDomain, out var serverMarker))
        {
            return false;
        }

        var localMarker = await App.Db.GetDomainMarkerAsync(normalizedDomain);

        if (localMarker is null)
        {
            return true;
        }

        return serverMarker > localMarker.Value;
    }
    }
