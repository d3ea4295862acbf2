/*
 * Picks a contact number for whoever is on duty, using assignments and user phones from
 * DatabaseService.
 */
using Fennorio.Data;

namespace Fennorio.Services;

public sealed class OnCallResolver
{
    private readonly DatabaseService _db;

    public OnCallResolver(DatabaseService db)
    {
        _db = db;
    }

    public sealed class OnCallResolveResult
    {
        public string? PhoneNumber { get; init; }
    }

    // The on-duty user's phone for the factory and role (a factory's own assignment first, then one for all factories).
    public async Task<OnCallResolveResult> ResolvePhoneAsync(string? factoryId, string role)
    {
        var nowUtc = DateTime.UtcNow;
        var assignments = await _db.GetOnCallAssignmentsAsync(factoryId, role, false).ConfigureAwait(false);

        var onDuty = assignments
            .Where(a => a.StartAtUtc <= nowUtc && (a.EndAtUtc is null || a.EndAtUtc > nowUtc))
            .OrderBy(a => factoryId != null && a.FactoryId == factoryId ? 0 : 1)
            .ThenByDescending(a => a.StartAtUtc);

        // Users without a phone are skipped. If none has one, the result's PhoneNumber is null.
        foreach (var assignment in onDuty)
        {
            var phone = await _db.GetUserPhoneByIdAsync(assignment.UserId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(phone))
                return new OnCallResolveResult { PhoneNumber = phone };
        }

        return new OnCallResolveResult();
    }
}
