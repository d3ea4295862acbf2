/*
 * Keeps transport requests in a local SQLite database in step with a server. The update,
 * soft-delete and status methods each open their own connection and take the company from the most
 * recently updated live session row. They look up the request's server_id, change the row with
 * sync_state set to 1 and version raised by one, then queue a sync operation addressed by that
 * server_id. UpsertTransportRequestsAsync works in the other direction: it writes server rows into
 * the table inside one transaction and marks them synced, unless a newer local edit is still
 * pending. The schema statements, a search over completed requests and a per-user seen marker
 * complete the set.
 */
using Microsoft.Data.Sqlite;
using Fennorio.Models;
using Fennorio.Models.Transport;
using Fennorio.Services;
using static Fennorio.Services.ApiClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime;
using System.Text;
using Path = System.IO.Path;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Applies an edit to a request found by its local id and queues an "update" operation for the
    /// server. Every field argument is written as given, so passing null clears that column rather
    /// than leaving it as it was. Throws ArgumentException for a blank id. Throws
    /// InvalidOperationException when no session company is found, when the row has no server_id,
    /// or when the update touches no rows.
    /// </summary>
    public async Task UpdateTransportRequestLocalAsync(
    string id,
    string? requestNo,
    string? client,
    string? carrierName,
    string? loadingAddress,
    DateTime? loadingAtUtc,
    DateTime? requiredByUtc,
    string? unloadingAddress,
    string? material,
    decimal? quantityKg,
    string? driverName,
    string? truckText,
    decimal? freightPrice,
    string? note)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required.", nameof(id));

        // Each call opens its own connection from DbPath, and this connection is not passed to
        // EnqueueSyncOperationAsync.
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string? serverId = null;
        int expectedVersion = 0;

        await using (var cmd = conn.CreateCommand())
        {
            // The newest non-deleted session row decides the company, and every later query is
            // scoped by that company_id, so a request that belongs to another company is treated
            // as missing.
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
SELECT
    server_id,
    version
FROM transport_requests
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL
LIMIT 1;";

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", id);

            await using var reader = await cmd.ExecuteReaderAsync();
            // If no row matches, serverId stays null and expectedVersion stays 0, and the
            // server_id check below throws. A missing or soft-deleted request is therefore
            // reported with the same message as one that was never synced.
            if (await reader.ReadAsync())
            {
                serverId = reader.IsDBNull(reader.GetOrdinal("server_id"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("server_id"));

                // The version is read before the UPDATE below increments it, so the queued payload
                // carries the version this edit was based on: a row at version 3 becomes 4 locally
                // while ExpectedVersion is sent as 3.
                expectedVersion = reader.GetInt32(reader.GetOrdinal("version"));
            }
        }

        // Only requests already known to the server can be edited here, because the queued
        // operation is addressed by server_id rather than by the local id.
        if (string.IsNullOrWhiteSpace(serverId))
            throw new InvalidOperationException("Transport request has no server_id yet.");

        // One round-trip ("o") UTC string is used for updated_at_utc. Timestamps in this table are
        // kept as ISO 8601 text, which is what the range comparisons in the search rely on.
        var nowUtc = DateTime.UtcNow.ToString("o");

        await using (var cmd = conn.CreateCommand())
        {
            // sync_state = 1 marks the row as holding an unsent local change, and
            // UpsertTransportRequestsAsync checks that value to decide whether a server row may
            // overwrite it. version + 1 keeps the local version ahead of the one this edit started
            // from.
            cmd.CommandText = @"
UPDATE transport_requests
SET
    request_no = @request_no,
    client = @client,
carrier_name = @carrier_name,
    loading_address = @loading_address,
    loading_at_utc = @loading_at_utc,
required_by_utc = @required_by_utc,
    unloading_address = @unloading_address,
    material = @material,
    quantity_kg = @quantity_kg,
    driver_name = @driver_name,
    truck_text = @truck_text,
    freight_price = @freight_price,
    note = @note,
    updated_at_utc = @updated_at_utc,
    sync_state = 1,
    version = version + 1
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL;";

            cmd.Parameters.AddWithValue("@request_no", (object?)requestNo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@client", (object?)client ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@carrier_name", (object?)carrierName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@loading_address", (object?)loadingAddress ?? DBNull.Value);
            // Dates are converted to UTC before formatting, and a DateTime whose Kind is
            // Unspecified is treated as local time by ToUniversalTime. The payload built below
            // receives the unconverted values.
            cmd.Parameters.AddWithValue("@loading_at_utc",
                loadingAtUtc.HasValue ? loadingAtUtc.Value.ToUniversalTime().ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@required_by_utc",
                requiredByUtc.HasValue ? requiredByUtc.Value.ToUniversalTime().ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@unloading_address", (object?)unloadingAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@material", (object?)material ?? DBNull.Value);
            // Nullable numbers are bound either as a decimal or as DBNull. The columns are
            // declared REAL, so SQLite stores them as floating point.
            cmd.Parameters.AddWithValue("@quantity_kg", quantityKg.HasValue ? quantityKg.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@driver_name", (object?)driverName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@truck_text", (object?)truckText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@freight_price", freightPrice.HasValue ? freightPrice.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", id);

            var affected = await cmd.ExecuteNonQueryAsync();
            // Zero affected rows means the row vanished or was soft-deleted between the lookup and
            // this UPDATE. Throwing here stops a sync operation from being queued for a change
            // that was not applied.
            if (affected == 0)
                throw new InvalidOperationException("Transport request was not found.");
        }

        // The server payload mirrors the local fields. DeferredUntilUtc is sent as null because
        // this path does not touch deferral; ChangeTransportRequestStatusLocalAsync writes
        // deferred_until_utc.
        var request = new UpdateTransportRequest
        {
            RequestNo = requestNo,
            Client = client,
CarrierName = carrierName,
            LoadingAddress = loadingAddress,
            LoadingAtUtc = loadingAtUtc,
            RequiredByUtc = requiredByUtc,
            UnloadingAddress = unloadingAddress,
            Material = material,
            QuantityKg = quantityKg,
            DriverName = driverName,
            TruckText = truckText,
            FreightPrice = freightPrice,
            Note = note,
            DeferredUntilUtc = null,
            ExpectedVersion = expectedVersion
        };

        // The local UPDATE has already been committed at this point, so if queuing throws, the
        // edit stays in the table with sync_state 1.
        await EnqueueSyncOperationAsync(
            entityType: "transport_request",
            entityId: serverId,
            operationType: "update",
            request: request
        );
    }

    /// <summary>
    /// Marks a request deleted locally by stamping deleted_at_utc instead of removing the row, then
    /// queues a "delete" operation for the server. It applies the same session, server_id and
    /// affected-row checks as UpdateTransportRequestLocalAsync, and a request that is already
    /// soft-deleted counts as not found.
    /// </summary>
    public async Task SoftDeleteTransportRequestLocalAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required.", nameof(id));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string? serverId = null;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
SELECT server_id
FROM transport_requests
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL
LIMIT 1;";

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", id);

            // If no row matches, the call gives null, and a NULL server_id gives an empty string
            // from DBNull. IsNullOrWhiteSpace below rejects both.
            serverId = (await cmd.ExecuteScalarAsync())?.ToString();
        }

        if (string.IsNullOrWhiteSpace(serverId))
            throw new InvalidOperationException("Transport request has no server_id yet.");

        var nowUtc = DateTime.UtcNow.ToString("o");

        await using (var cmd = conn.CreateCommand())
        {
            // deleted_at_utc and updated_at_utc get the same instant. The edit methods, the
            // completed search and the seen marker all filter on deleted_at_utc IS NULL, so all of
            // them skip the row once this runs.
            cmd.CommandText = @"
UPDATE transport_requests
SET
    deleted_at_utc = @deleted_at_utc,
    updated_at_utc = @updated_at_utc,
    sync_state = 1,
    version = version + 1
WHERE company_id = @company_id
  AND id = @id
  AND deleted_at_utc IS NULL;";

            cmd.Parameters.AddWithValue("@deleted_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", id);

            var affected = await cmd.ExecuteNonQueryAsync();
            if (affected == 0)
                throw new InvalidOperationException("Transport request was not found.");
        }

        // The delete payload is an empty object. The server is addressed only by server_id and the
        // operation type, and no expected version is sent.
        await EnqueueSyncOperationAsync(
            entityType: "transport_request",
            entityId: serverId,
            operationType: "delete",
            request: new { }
        );
    }

    /// <summary>
    /// Sets status, accepted_by_user_id and deferred_until_utc together and queues a "status"
    /// operation. Optional arguments that are left out are written as NULL: a call without
    /// acceptedByUserId clears any earlier acceptor, and one without deferredUntilUtc clears a
    /// deferral. The status text is stored as given; only blank values are rejected.
    /// </summary>
    public async Task ChangeTransportRequestStatusLocalAsync(
    string id,
    string status,
    string? acceptedByUserId = null,
    DateTime? deferredUntilUtc = null)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required.", nameof(id));

        if (string.IsNullOrWhiteSpace(status))
            throw new ArgumentException("status is required.", nameof(status));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string? serverId = null;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
        SELECT company_id
        FROM session
        WHERE deleted_at_utc IS NULL
        ORDER BY updated_at_utc DESC
        LIMIT 1;";

            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
        SELECT server_id
        FROM transport_requests
        WHERE company_id = @company_id
          AND id = @id
          AND deleted_at_utc IS NULL
        LIMIT 1;";

            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", id);

            serverId = (await cmd.ExecuteScalarAsync())?.ToString();
        }

        if (string.IsNullOrWhiteSpace(serverId))
            throw new InvalidOperationException("Transport request has no server_id yet.");

        var nowUtc = DateTime.UtcNow.ToString("o");

        await using (var cmd = conn.CreateCommand())
        {
            // Unlike the field edit, this path does not read the prior version, and the queued
            // status request sets no expected version.
            cmd.CommandText = @"
        UPDATE transport_requests
        SET
            status = @status,
            accepted_by_user_id = @accepted_by_user_id,
            deferred_until_utc = @deferred_until_utc,
            updated_at_utc = @updated_at_utc,
            sync_state = 1,
            version = version + 1
        WHERE company_id = @company_id
          AND id = @id
          AND deleted_at_utc IS NULL;";

            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@accepted_by_user_id", (object?)acceptedByUserId ?? DBNull.Value);
            // The deferral is stored as UTC text, while the payload receives the DateTime as it
            // was passed in.
            cmd.Parameters.AddWithValue("@deferred_until_utc",
                deferredUntilUtc.HasValue
                    ? deferredUntilUtc.Value.ToUniversalTime().ToString("o")
                    : DBNull.Value);
            cmd.Parameters.AddWithValue("@updated_at_utc", nowUtc);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@id", id);

            await cmd.ExecuteNonQueryAsync();
        }

        await EnqueueSyncOperationAsync(
            entityType: "transport_request",
            entityId: serverId,
            operationType: "status",
            request: new ChangeTransportRequestStatusRequest
            {
                Status = status,
                AcceptedByUserId = acceptedByUserId,
                DeferredUntilUtc = deferredUntilUtc
            }
        );
    }

    /// <summary>
    /// Merges server rows into the local table, matching them to local rows by client_local_id.
    /// Each row is first inserted if absent. It is then updated in place when the local copy has no
    /// pending change or is not newer than the server copy. All rows share one transaction, so a
    /// failure part-way through leaves none of the batch applied.
    /// </summary>
    public async Task UpsertTransportRequestsAsync(
    IEnumerable<TransportRequestApiDto> remoteRequests)
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        // The transaction makes the batch atomic and saves a separate SQLite commit for each
        // statement. It is rolled back on dispose if CommitAsync is never reached.
        await using var tx = await conn.BeginTransactionAsync();

        // One timestamp serves the whole batch. It fills any required date that the server left at
        // its default, so all such rows get the same fallback value.
        var syncedAtUtc = DateTime.UtcNow.ToString("o");

        foreach (var r in remoteRequests)
        {
            // Rows without a ClientLocalId are skipped, because the column is NOT NULL and the
            // UPDATE below finds its row only by this value.
            if (string.IsNullOrWhiteSpace(r.ClientLocalId))
                continue;

            await using var insertCmd = conn.CreateCommand();

            // INSERT OR IGNORE adds a row only when neither the primary key id nor the
            // (company_id, client_local_id) unique index already holds it. Otherwise it does
            // nothing, and the UPDATE that follows handles the existing row. New rows are stored
            // with sync_state 0, as already synced.
            insertCmd.CommandText = @"
INSERT OR IGNORE INTO transport_requests (
    id,
    company_id,

    server_id,
    client_local_id,

    request_no,
    client,
carrier_name,
    loading_address,
    loading_at_utc,
required_by_utc,
    unloading_address,
    material,
    quantity_kg,
    driver_name,
    truck_text,
    freight_price,
    note,

    status,

    requested_by_user_id,
    accepted_by_user_id,
    updated_by_user_id,

    requested_at_utc,
    accepted_at_utc,
    ordered_at_utc,
    loaded_at_utc,
    completed_at_utc,
    cancelled_at_utc,
    deferred_until_utc,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    version
)
VALUES (
    @id,
    @company_id,

    @server_id,
    @client_local_id,

    @request_no,
    @client,
@carrier_name,
@loading_address,
    @loading_at_utc,
    @required_by_utc,
@unloading_address,
    @material,
    @quantity_kg,

    @driver_name,
    @truck_text,
    @freight_price,

    @note,
    @status,

    @requested_by_user_id,
    @accepted_by_user_id,
    @updated_by_user_id,

    @requested_at_utc,
    @accepted_at_utc,
    @ordered_at_utc,
    @loaded_at_utc,
    @completed_at_utc,
    @cancelled_at_utc,
    @deferred_until_utc,

    @created_at_utc,
    @updated_at_utc,
    @deleted_at_utc,

    0,
    @version
);";

            // The server id fills both id and server_id, so a row first seen through a pull has a
            // local id equal to its server id.
            insertCmd.Parameters.AddWithValue("@id", r.Id);
            insertCmd.Parameters.AddWithValue("@company_id", r.CompanyId);

            insertCmd.Parameters.AddWithValue("@server_id", r.Id);
            insertCmd.Parameters.AddWithValue("@client_local_id", r.ClientLocalId);

            insertCmd.Parameters.AddWithValue("@request_no", (object?)r.RequestNo ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@client", (object?)r.Client ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@carrier_name", (object?)r.CarrierName ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@loading_address", (object?)r.LoadingAddress ?? DBNull.Value);

            insertCmd.Parameters.AddWithValue("@loading_at_utc",
                r.LoadingAtUtc.HasValue ? r.LoadingAtUtc.Value.ToString("o") : DBNull.Value);

            insertCmd.Parameters.AddWithValue("@required_by_utc",
                r.RequiredByUtc.HasValue ? r.RequiredByUtc.Value.ToString("o") : DBNull.Value);

            insertCmd.Parameters.AddWithValue("@unloading_address", (object?)r.UnloadingAddress ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@material", (object?)r.Material ?? DBNull.Value);

            insertCmd.Parameters.AddWithValue("@quantity_kg",
                r.QuantityKg.HasValue ? r.QuantityKg.Value : DBNull.Value);

            insertCmd.Parameters.AddWithValue("@driver_name", (object?)r.DriverName ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@truck_text", (object?)r.TruckText ?? DBNull.Value);

            insertCmd.Parameters.AddWithValue("@freight_price",
                r.FreightPrice.HasValue ? r.FreightPrice.Value : DBNull.Value);

            // A blank status falls back to "new", the same value the column defaults to, so the
            // NOT NULL status column is always filled.
            insertCmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(r.Status) ? "new" : r.Status);
            insertCmd.Parameters.AddWithValue("@note", (object?)r.Note ?? DBNull.Value);

            insertCmd.Parameters.AddWithValue("@requested_by_user_id", (object?)r.RequestedByUserId ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@accepted_by_user_id", (object?)r.AcceptedByUserId ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@updated_by_user_id", (object?)r.UpdatedByUserId ?? DBNull.Value);

            // requested_at_utc, created_at_utc and updated_at_utc are NOT NULL. A DateTime equal
            // to default (DateTime.MinValue) is taken as missing and replaced by syncedAtUtc.
            // Server dates are formatted with "o" as received, without a UTC conversion.
            insertCmd.Parameters.AddWithValue("@requested_at_utc",
                r.RequestedAtUtc == default ? syncedAtUtc : r.RequestedAtUtc.ToString("o"));

            insertCmd.Parameters.AddWithValue("@accepted_at_utc", (object?)r.AcceptedAtUtc?.ToString("o") ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@ordered_at_utc", (object?)r.OrderedAtUtc?.ToString("o") ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@loaded_at_utc", (object?)r.LoadedAtUtc?.ToString("o") ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@completed_at_utc", (object?)r.CompletedAtUtc?.ToString("o") ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@cancelled_at_utc", (object?)r.CancelledAtUtc?.ToString("o") ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@deferred_until_utc", (object?)r.DeferredUntilUtc?.ToString("o") ?? DBNull.Value);

            insertCmd.Parameters.AddWithValue("@created_at_utc",
                r.CreatedAtUtc == default ? syncedAtUtc : r.CreatedAtUtc.ToString("o"));

            insertCmd.Parameters.AddWithValue("@updated_at_utc",
                r.UpdatedAtUtc == default ? syncedAtUtc : r.UpdatedAtUtc.ToString("o"));

            insertCmd.Parameters.AddWithValue("@deleted_at_utc", (object?)r.DeletedAtUtc?.ToString("o") ?? DBNull.Value);
            // Versions of 0 or below are stored as 1, matching the column default, and the UPDATE
            // compares against the same normalized value.
            insertCmd.Parameters.AddWithValue("@version", r.Version > 0 ? r.Version : 1);

            await insertCmd.ExecuteNonQueryAsync();

            await using var updateCmd = conn.CreateCommand();

            // The WHERE clause decides which copy wins. With sync_state 0 the local row has no
            // unsent change and is always overwritten. With a pending change, the server copy wins
            // only if its version is at least the local one. Local version 4 against server 3
            // keeps the local edit, while server 4 or 5 replaces it and resets sync_state to 0. A
            // row just inserted above has sync_state 0, so it is rewritten with the same values.
            updateCmd.CommandText = @"
UPDATE transport_requests
SET
    id = @id,
    company_id = @company_id,

    server_id = @server_id,

    request_no = @request_no,
    client = @client,
carrier_name = @carrier_name,
    loading_address = @loading_address,
    loading_at_utc = @loading_at_utc,
required_by_utc = @required_by_utc,
    unloading_address = @unloading_address,
    material = @material,
    quantity_kg = @quantity_kg,
    driver_name = @driver_name,
    truck_text = @truck_text,
    freight_price = @freight_price,
    note = @note,

    status = @status,

    requested_by_user_id = @requested_by_user_id,
    accepted_by_user_id = @accepted_by_user_id,
    updated_by_user_id = @updated_by_user_id,

    requested_at_utc = @requested_at_utc,
    accepted_at_utc = @accepted_at_utc,
    ordered_at_utc = @ordered_at_utc,
    loaded_at_utc = @loaded_at_utc,
    completed_at_utc = @completed_at_utc,
    cancelled_at_utc = @cancelled_at_utc,
    deferred_until_utc = @deferred_until_utc,

    created_at_utc = @created_at_utc,
    updated_at_utc = @updated_at_utc,
    deleted_at_utc = @deleted_at_utc,

    sync_state = 0,
    version = @version
WHERE client_local_id = @client_local_id
  AND (
        sync_state = 0
        OR COALESCE(version, 0) <= @version
      );";

            // For a row created locally, id = @id in the UPDATE swaps its local primary key for
            // the server id once the pull matches it by client_local_id.
            updateCmd.Parameters.AddWithValue("@id", r.Id);
            updateCmd.Parameters.AddWithValue("@company_id", r.CompanyId);

            updateCmd.Parameters.AddWithValue("@server_id", r.Id);
            updateCmd.Parameters.AddWithValue("@client_local_id", r.ClientLocalId);

            updateCmd.Parameters.AddWithValue("@request_no", (object?)r.RequestNo ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@client", (object?)r.Client ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@carrier_name", (object?)r.CarrierName ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@loading_address", (object?)r.LoadingAddress ?? DBNull.Value);

            updateCmd.Parameters.AddWithValue("@loading_at_utc",
                r.LoadingAtUtc.HasValue ? r.LoadingAtUtc.Value.ToString("o") : DBNull.Value);

            updateCmd.Parameters.AddWithValue("@required_by_utc",
                r.RequiredByUtc.HasValue ? r.RequiredByUtc.Value.ToString("o") : DBNull.Value);

            updateCmd.Parameters.AddWithValue("@unloading_address", (object?)r.UnloadingAddress ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@material", (object?)r.Material ?? DBNull.Value);

            updateCmd.Parameters.AddWithValue("@quantity_kg",
                r.QuantityKg.HasValue ? r.QuantityKg.Value : DBNull.Value);

            updateCmd.Parameters.AddWithValue("@driver_name", (object?)r.DriverName ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@truck_text", (object?)r.TruckText ?? DBNull.Value);

            updateCmd.Parameters.AddWithValue("@freight_price",
                r.FreightPrice.HasValue ? r.FreightPrice.Value : DBNull.Value);

            updateCmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(r.Status) ? "new" : r.Status);
            updateCmd.Parameters.AddWithValue("@note", (object?)r.Note ?? DBNull.Value);

            updateCmd.Parameters.AddWithValue("@requested_by_user_id", (object?)r.RequestedByUserId ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@accepted_by_user_id", (object?)r.AcceptedByUserId ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@updated_by_user_id", (object?)r.UpdatedByUserId ?? DBNull.Value);

            updateCmd.Parameters.AddWithValue("@requested_at_utc",
                r.RequestedAtUtc == default ? syncedAtUtc : r.RequestedAtUtc.ToString("o"));

            updateCmd.Parameters.AddWithValue("@accepted_at_utc", (object?)r.AcceptedAtUtc?.ToString("o") ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@ordered_at_utc", (object?)r.OrderedAtUtc?.ToString("o") ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@loaded_at_utc", (object?)r.LoadedAtUtc?.ToString("o") ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@completed_at_utc", (object?)r.CompletedAtUtc?.ToString("o") ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@cancelled_at_utc", (object?)r.CancelledAtUtc?.ToString("o") ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@deferred_until_utc", (object?)r.DeferredUntilUtc?.ToString("o") ?? DBNull.Value);

            updateCmd.Parameters.AddWithValue("@created_at_utc",
                r.CreatedAtUtc == default ? syncedAtUtc : r.CreatedAtUtc.ToString("o"));

            updateCmd.Parameters.AddWithValue("@updated_at_utc",
                r.UpdatedAtUtc == default ? syncedAtUtc : r.UpdatedAtUtc.ToString("o"));

            updateCmd.Parameters.AddWithValue("@deleted_at_utc", (object?)r.DeletedAtUtc?.ToString("o") ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@version", r.Version > 0 ? r.Version : 1);

            // The affected count is not read, so a row kept because of a newer local edit is not
            // reported to the caller.
            await updateCmd.ExecuteNonQueryAsync();
        }

        // Nothing written in the loop is visible to other connections until this commit.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns the schema statements one by one for the caller to run in order: the five tables
    /// first, then their indexes, so each index names a table that already exists. IF NOT EXISTS
    /// makes every statement a no-op on an existing database. It also means a table created earlier
    /// with a different shape is not altered by these statements.
    /// </summary>
    private static IEnumerable<string> GetTransportCreateTableSql()
    {
        // Requests created locally default to sync_state 1 (pending) and version 1, and rows
        // written by UpsertTransportRequestsAsync override this with sync_state 0. Date columns
        // are TEXT because the code stores ISO 8601 strings, while quantity_kg and freight_price
        // are REAL.
        yield return @"
CREATE TABLE IF NOT EXISTS transport_requests (
    id                     TEXT PRIMARY KEY,
    company_id             TEXT,

    -- sync identity / offline-first
    server_id              TEXT,
    client_local_id        TEXT NOT NULL,

    request_no             TEXT,

    client                 TEXT,
    carrier_name           TEXT,
    loading_address        TEXT,
    loading_at_utc         TEXT,
    required_by_utc        TEXT,
    unloading_address      TEXT,

    material               TEXT,
    quantity_kg            REAL,

    driver_name            TEXT,
    truck_text             TEXT,
    freight_price          REAL,

    status                 TEXT NOT NULL DEFAULT 'new',

    note                   TEXT,

    requested_by_user_id   TEXT,
    accepted_by_user_id    TEXT,
    updated_by_user_id     TEXT,

    requested_at_utc       TEXT NOT NULL,
    accepted_at_utc        TEXT,
    ordered_at_utc         TEXT,
    loaded_at_utc          TEXT,
    completed_at_utc       TEXT,
    cancelled_at_utc       TEXT,
    deferred_until_utc     TEXT,

    created_at_utc         TEXT NOT NULL,
    updated_at_utc         TEXT NOT NULL,
    deleted_at_utc         TEXT,

    -- new local transport request = Pending
    sync_state             INTEGER NOT NULL DEFAULT 1,
    version                INTEGER NOT NULL DEFAULT 1,

    FOREIGN KEY (requested_by_user_id) REFERENCES users(id),
    FOREIGN KEY (accepted_by_user_id) REFERENCES users(id),
    FOREIGN KEY (updated_by_user_id) REFERENCES users(id)
);
";

        // Comments point at transport_requests(id), the local primary key. SQLite checks declared
        // foreign keys only when foreign key enforcement is switched on for the connection.
        yield return @"
CREATE TABLE IF NOT EXISTS transport_comments (
    id                     TEXT PRIMARY KEY,
    company_id             TEXT,

    -- sync identity / offline-first
    server_id              TEXT,
    client_local_id        TEXT NOT NULL,

    transport_request_id   TEXT NOT NULL,
    author_user_id         TEXT,
    content                TEXT,

    created_at_utc         TEXT NOT NULL,
    updated_at_utc         TEXT NOT NULL,
    deleted_at_utc         TEXT,

    -- new local transport comment = Pending
    sync_state             INTEGER NOT NULL DEFAULT 1,
    version                INTEGER NOT NULL DEFAULT 1,

    FOREIGN KEY (transport_request_id) REFERENCES transport_requests(id),
    FOREIGN KEY (author_user_id) REFERENCES users(id)
);
";

        // Attachments reference comments rather than requests, so reaching a request means going
        // through transport_comments. size_bytes is NOT NULL with a default of 0, and retry_count
        // starts at 0 next to a nullable last_error.
        yield return @"
CREATE TABLE IF NOT EXISTS transport_attachments (
    id                     TEXT PRIMARY KEY,
    company_id             TEXT,

    -- sync identity / offline-first
    server_id              TEXT,
    client_local_id        TEXT NOT NULL,

    -- локалният id на transport_comments
    transport_comment_id   TEXT NOT NULL,

    original_file_name     TEXT,
    stored_file_name       TEXT,
    content_type           TEXT,

    size_bytes             INTEGER NOT NULL DEFAULT 0,
    sha256                 TEXT,

    -- физическият файл върху устройството
    local_path             TEXT,

    created_at_utc         TEXT NOT NULL,
    updated_at_utc         TEXT NOT NULL,
    deleted_at_utc         TEXT,

    -- нов локален attachment = Pending
    sync_state             INTEGER NOT NULL DEFAULT 1,
    retry_count            INTEGER NOT NULL DEFAULT 0,
    last_error             TEXT,

    version                INTEGER NOT NULL DEFAULT 1,

    FOREIGN KEY (transport_comment_id)
        REFERENCES transport_comments(id)
);
";

        // ux_transport_seen_company_request_user below allows one seen row per company, request
        // and user, and the ON CONFLICT clause in CreateTransportSeenLocalAsync depends on that
        // index.
        yield return @"
CREATE TABLE IF NOT EXISTS transport_seen (
    id                     TEXT PRIMARY KEY,
    company_id             TEXT,

    -- sync identity / offline-first
    server_id              TEXT,
    client_local_id        TEXT NOT NULL,

    -- локалният id на transport_requests
    transport_request_id   TEXT NOT NULL,
    user_id                TEXT NOT NULL,

    -- локално време при pending запис;
    -- след pull се заменя със server timestamp
    seen_at_utc            TEXT NOT NULL,

    created_at_utc         TEXT NOT NULL,
    updated_at_utc         TEXT NOT NULL,
    deleted_at_utc         TEXT,

    -- нов локален seen запис = Pending
    sync_state             INTEGER NOT NULL DEFAULT 1,
    retry_count            INTEGER NOT NULL DEFAULT 0,
    last_error             TEXT,

    version                INTEGER NOT NULL DEFAULT 1,

    FOREIGN KEY (transport_request_id)
        REFERENCES transport_requests(id),

    FOREIGN KEY (user_id)
        REFERENCES users(id)
);
";

        // transport_users has no client_local_id or server_id, and its sync_state defaults to 0.
        // The CHECK constraint rejects any role other than the three listed, so a new role needs
        // this constraint changed; on an existing database the table also has to be rebuilt, since
        // CREATE TABLE IF NOT EXISTS leaves it as it is.
        yield return @"
                            CREATE TABLE IF NOT EXISTS transport_users (
                                id                     TEXT PRIMARY KEY,
                                company_id             TEXT NOT NULL,
                                user_id                TEXT NOT NULL,
                                role                   TEXT NOT NULL,

                                created_at_utc         TEXT NOT NULL,
                                updated_at_utc         TEXT NOT NULL,
                                deleted_at_utc         TEXT,

                                -- server-first mirror
                                sync_state             INTEGER NOT NULL DEFAULT 0,
                                version                INTEGER NOT NULL DEFAULT 1,

                                CHECK (role IN ('requester', 'dispatcher', 'supervisor')),

                                FOREIGN KEY (user_id)
                                    REFERENCES users(id)
                            );
                            ";

        // This unique index is what makes INSERT OR IGNORE in UpsertTransportRequestsAsync skip a
        // server row whose local counterpart already exists in the same company.
        yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_transport_requests_company_client_local ON transport_requests(company_id, client_local_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_server_id ON transport_requests(server_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_company_id ON transport_requests(company_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_status ON transport_requests(status);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_updated_at ON transport_requests(updated_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_deleted_at ON transport_requests(deleted_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_loading_at ON transport_requests(loading_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_requested_by ON transport_requests(requested_by_user_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_accepted_by ON transport_requests(accepted_by_user_id);";
        // Composite index that covers a company filter, the deleted_at_utc test and newest-first
        // ordering by updated_at_utc, with id as the tie-breaker.
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_requests_list ON transport_requests(company_id, deleted_at_utc, updated_at_utc DESC, id DESC);";

        yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_transport_comments_company_client_local ON transport_comments(company_id, client_local_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_server_id ON transport_comments(server_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_company_id ON transport_comments(company_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_request_id ON transport_comments(transport_request_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_author_id ON transport_comments(author_user_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_created_at ON transport_comments(created_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_updated_at ON transport_comments(updated_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_comments_deleted_at ON transport_comments(deleted_at_utc);";

        yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_transport_attachments_company_client_local ON transport_attachments(company_id, client_local_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_attachments_server_id ON transport_attachments(server_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_attachments_company_id ON transport_attachments(company_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_attachments_comment_id ON transport_attachments(transport_comment_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_attachments_updated_at ON transport_attachments(updated_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_attachments_deleted_at ON transport_attachments(deleted_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_attachments_sync_updated ON transport_attachments(sync_state, updated_at_utc);";

        // Required by the ON CONFLICT(company_id, transport_request_id, user_id) target in
        // CreateTransportSeenLocalAsync. SQLite rejects that upsert if no unique index matches
        // those columns.
        yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_transport_seen_company_request_user ON transport_seen(company_id, transport_request_id, user_id);";
        yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_transport_seen_company_client_local ON transport_seen(company_id, client_local_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_seen_server_id ON transport_seen(server_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_seen_company_id ON transport_seen(company_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_seen_request_id ON transport_seen(transport_request_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_seen_user_id ON transport_seen(user_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_seen_seen_at ON transport_seen(seen_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_seen_sync_updated ON transport_seen(sync_state, updated_at_utc);";

        // Each user appears at most once per company in transport_users, so a user holds one role
        // per company.
        yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_transport_users_company_user ON transport_users(company_id, user_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_users_company_id ON transport_users(company_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_users_user_id ON transport_users(user_id);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_users_company_role ON transport_users(company_id, role);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_users_updated_at ON transport_users(company_id, updated_at_utc);";
        yield return "CREATE INDEX IF NOT EXISTS idx_transport_users_deleted_at ON transport_users(company_id, deleted_at_utc);";

    }

    /// <summary>
    /// Lists completed, non-deleted requests whose completed_at_utc lies in the half-open range
    /// from fromUtc up to, but not including, toUtc. Results come newest completion first, with an
    /// optional case-insensitive text filter over nine text columns. Passing the start of one day
    /// and the start of the next returns exactly that day, with no overlap between adjacent calls.
    /// At most limit rows are returned.
    /// </summary>
    public async Task<TransportRequestRow[]> SearchCompletedTransportRequestsAsync(
    DateTime fromUtc,
    DateTime toUtc,
    string? searchText,
    int limit = 200)
    {
        var list = new List<TransportRequestRow>();

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        // Replaces SQLite's built-in LOWER on this connection with .NET ToLowerInvariant, because
        // the built-in one folds only ASCII letters. With this in place, Cyrillic or accented text
        // matches regardless of case, and a NULL input stays NULL.
        conn.CreateFunction("LOWER", (string? value) => value?.ToLowerInvariant(), isDeterministic: true);

        // A null or whitespace-only search text turns the filter off through @hasFilter. The
        // pattern is still bound but has no effect on the result.
        var filter = searchText?.Trim() ?? "";
        var hasFilter = !string.IsNullOrWhiteSpace(filter);

        await using (var cmd = conn.CreateCommand())
        {
            // The range test compares ISO 8601 strings, which order correctly only because the
            // stored values and the bounds share the same round-trip format. IFNULL tests a NULL
            // column as an empty string instead of making its whole LIKE term NULL. ESCAPE '\'
            // makes a backslash in the pattern escape the character after it.
            cmd.CommandText = @"
SELECT
    id,
    status,
    loading_address,
    loading_at_utc,
    unloading_address,
    material,
    quantity_kg,
    client,
    carrier_name,
    driver_name,
    truck_text,
    freight_price,
    note,
    request_no
FROM transport_requests
WHERE deleted_at_utc IS NULL
  AND completed_at_utc IS NOT NULL
  AND completed_at_utc >= @fromUtc
  AND completed_at_utc < @toUtc
  AND (
        @hasFilter = 0
        OR LOWER(IFNULL(loading_address, '')) LIKE LOWER(@like) ESCAPE '\'
      OR LOWER(IFNULL(unloading_address, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(material, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(client, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(carrier_name, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(driver_name, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(truck_text, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(note, '')) LIKE LOWER(@like) ESCAPE '\'
        OR LOWER(IFNULL(request_no, '')) LIKE LOWER(@like) ESCAPE '\'
      )
ORDER BY
    completed_at_utc DESC,
    loading_at_utc ASC,
    updated_at_utc DESC
LIMIT @limit;";

            // The bounds are converted to UTC and formatted the way the write paths format dates.
            // A Kind of Unspecified is treated as local time.
            cmd.Parameters.AddWithValue("@fromUtc", fromUtc.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("@toUtc", toUtc.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("@hasFilter", hasFilter ? 1 : 0);
            // The same @like value is lowered and reused for all nine columns.
            cmd.Parameters.AddWithValue("@like", LikePattern(filter));
            // SQLite treats a negative LIMIT as no limit and a LIMIT of 0 as no rows, so only a
            // positive value, such as the default 200, caps the result.
            cmd.Parameters.AddWithValue("@limit", limit);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL status reads as "new" and missing addresses read as empty strings, while
                // the other text columns stay null. REAL columns go through Convert.ToDecimal, so
                // a stored double of 1250.5 becomes 1250.5m.
                list.Add(new TransportRequestRow
                {
                    Id = reader.GetString(reader.GetOrdinal("id")),
                    Status = reader.IsDBNull(reader.GetOrdinal("status"))
                        ? "new"
                        : reader.GetString(reader.GetOrdinal("status")),

                    LoadingAddress = reader.IsDBNull(reader.GetOrdinal("loading_address"))
                        ? ""
                        : reader.GetString(reader.GetOrdinal("loading_address")),

                    LoadingAtUtc = reader.IsDBNull(reader.GetOrdinal("loading_at_utc"))
                        ? null
                        : ToNullableDateTime(reader.GetString(reader.GetOrdinal("loading_at_utc"))),

                    UnloadingAddress = reader.IsDBNull(reader.GetOrdinal("unloading_address"))
                        ? ""
                        : reader.GetString(reader.GetOrdinal("unloading_address")),

                    Material = reader.IsDBNull(reader.GetOrdinal("material"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("material")),

                    QuantityKg = reader.IsDBNull(reader.GetOrdinal("quantity_kg"))
                        ? null
                        : Convert.ToDecimal(reader["quantity_kg"]),

                    Client = reader.IsDBNull(reader.GetOrdinal("client"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("client")),

                    CarrierName = reader.IsDBNull(reader.GetOrdinal("carrier_name"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("carrier_name")),

                    DriverName = reader.IsDBNull(reader.GetOrdinal("driver_name"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("driver_name")),

                    TruckText = reader.IsDBNull(reader.GetOrdinal("truck_text"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("truck_text")),

                    FreightPrice = reader.IsDBNull(reader.GetOrdinal("freight_price"))
                        ? null
                        : Convert.ToDecimal(reader["freight_price"]),

                    Note = reader.IsDBNull(reader.GetOrdinal("note"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("note")),

                    RequestNo = reader.IsDBNull(reader.GetOrdinal("request_no"))
                        ? null
                        : reader.GetString(reader.GetOrdinal("request_no"))
                });
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Records that the session user has seen a request and returns the seen row's id. An existing
    /// live row is returned unchanged. Otherwise a pending row with sync_state 1 is inserted, or a
    /// soft-deleted row for the same company, request and user is revived. Unlike the request edit
    /// methods, this one queues no sync operation.
    /// </summary>
    public async Task<string> CreateTransportSeenLocalAsync(string transportRequestId)
    {
        if (string.IsNullOrWhiteSpace(transportRequestId))
            throw new ArgumentException("transportRequestId is required.", nameof(transportRequestId));

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();

        string companyId = "";
        string userId = "";

        // Both company and user come from the newest live session row. If there is no session row
        // at all, the method throws, and empty values are rejected just after.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
SELECT company_id, user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                throw new InvalidOperationException("No active session.");

            companyId = reader.GetString(0);
            userId = reader.GetString(1);
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active company.");

        if (string.IsNullOrWhiteSpace(userId))
            throw new InvalidOperationException("No active user.");

        var requestExists = false;

        await using (var cmd = conn.CreateCommand())
        {
            // The request must exist under its local id in the session's company and must not be
            // soft-deleted. COUNT(*) always returns one row, so the scalar is never null here.
            cmd.CommandText = @"
SELECT COUNT(*)
FROM transport_requests
WHERE id = @request_id
  AND company_id = @company_id
  AND deleted_at_utc IS NULL;";

            cmd.Parameters.AddWithValue("@request_id", transportRequestId);
            cmd.Parameters.AddWithValue("@company_id", companyId);

            var count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            requestExists = count > 0;
        }

        if (!requestExists)
            throw new InvalidOperationException("Transport request not found.");

        // seen_at_utc, created_at_utc and updated_at_utc all receive this one instant.
        var nowUtc = DateTime.UtcNow.ToString("o");

        // Ако вече има seen/read запис – не създаваме втори.
        await using (var cmd = conn.CreateCommand())
        {
            // The unique index allows at most one row per company, request and user, so this finds
            // that row only while it is live. A soft-deleted row is left for the upsert below.
            cmd.CommandText = @"
SELECT id
FROM transport_seen
WHERE transport_request_id = @request_id
  AND company_id = @company_id
  AND user_id = @user_id
  AND deleted_at_utc IS NULL
ORDER BY seen_at_utc ASC
LIMIT 1;";

            cmd.Parameters.AddWithValue("@request_id", transportRequestId);
            cmd.Parameters.AddWithValue("@company_id", companyId);
            cmd.Parameters.AddWithValue("@user_id", userId);

            // Returning early keeps seen_at_utc at the first time the user saw the request, so
            // repeated calls neither move it nor raise the version.
            var existingId = (await cmd.ExecuteScalarAsync())?.ToString();
            if (!string.IsNullOrWhiteSpace(existingId))
                return existingId;
        }

        // client_local_id gets its own GUID, separate from id, which satisfies its NOT NULL and
        // per-company unique constraints.
        var seenId = Guid.NewGuid().ToString();
        var clientLocalId = Guid.NewGuid().ToString();

        await using (var insert = conn.CreateCommand())
        {
            // The live-row check above misses a soft-deleted row, but that row still occupies the
            // unique (company_id, transport_request_id, user_id) slot. ON CONFLICT then revives
            // it. deleted_at_utc is cleared, the seen and updated times move to now, sync_state
            // returns to 1 and version goes up by one. RETURNING id yields the surviving row's id,
            // which in that case differs from seenId.
            insert.CommandText = @"
INSERT INTO transport_seen (
    id,
    company_id,

    server_id,
    client_local_id,

    transport_request_id,
    user_id,

    seen_at_utc,

    created_at_utc,
    updated_at_utc,
    deleted_at_utc,

    sync_state,
    retry_count,
    last_error,

    version
)
VALUES (
    @id,
    @company_id,

    NULL,
    @client_local_id,

    @transport_request_id,
    @user_id,

    @seen_at_utc,

    @created_at_utc,
    @updated_at_utc,
    NULL,

    1,
    0,
    NULL,

    1
)
ON CONFLICT(company_id, transport_request_id, user_id) DO UPDATE SET
    seen_at_utc = excluded.seen_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = NULL,
    sync_state = 1,
    version = version + 1
RETURNING id;";

            insert.Parameters.AddWithValue("@id", seenId);
            insert.Parameters.AddWithValue("@company_id", companyId);
            insert.Parameters.AddWithValue("@client_local_id", clientLocalId);
            insert.Parameters.AddWithValue("@transport_request_id", transportRequestId);
            insert.Parameters.AddWithValue("@user_id", userId);
            insert.Parameters.AddWithValue("@seen_at_utc", nowUtc);
            insert.Parameters.AddWithValue("@created_at_utc", nowUtc);
            insert.Parameters.AddWithValue("@updated_at_utc", nowUtc);

            // ExecuteScalarAsync reads the single RETURNING value, and the generated seenId is
            // used only if nothing comes back.
            seenId = (await insert.ExecuteScalarAsync())?.ToString() ?? seenId;
        }

        return seenId;
    }
}
