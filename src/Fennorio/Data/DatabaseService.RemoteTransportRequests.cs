/*
 * Merges a batch of server-side transport requests into the local SQLite transport_requests table,
 * filed under the company of the current session, inside one transaction. The company is read
 * first from the newest session row that is not soft-deleted. Without one, the method throws
 * before anything is written. Each request is first tried as an UPDATE keyed by company and
 * client-local id, and is inserted only when no row matches; an ON CONFLICT clause on id turns a
 * clashing insert into a full overwrite. Both paths store sync_state 0 and the server's version,
 * and nothing becomes visible until the final commit.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using TransportRequestDto = Fennorio.Services.ApiClient.TransportRequestApiDto;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Применяет пакет серверных транспортных заявок к локальной БД.
        /// Сервер считается источником истины для синхронизируемых строк.
        /// </summary>
        public async Task ApplyRemoteTransportRequestsAsync(
            IEnumerable<TransportRequestDto> remoteRequests)
        {
            // Each call opens its own connection, and await using disposes it on every exit path,
            // including an exception thrown partway through the batch.
            await using var connection = new SqliteConnection($"Data Source={DbPath}");
            await connection.OpenAsync();

            // Starts empty so that a missing row and a NULL company_id both end up in the same
            // check below.
            string companyId = "";

            // The session lookup uses its own command, disposed before the transaction begins, so
            // it runs outside the transaction.
            await using (var companyCommand = connection.CreateCommand())
            {
                // Picks the company of the most recently updated session that is not soft-deleted.
                // If several live rows exist, only the newest counts; with none,
                // ExecuteScalarAsync returns null.
                companyCommand.CommandText = @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var result = await companyCommand.ExecuteScalarAsync();
                // A null result becomes the empty string through ??. A NULL column comes back as
                // DBNull.Value, whose ToString() is also the empty string.
                companyId = result?.ToString() ?? "";
            }

            // Checked before the transaction opens, so a missing or whitespace-only company id
            // fails fast with nothing written, even when the batch is empty.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new InvalidOperationException("No active session or CompanyId.");

            // One transaction spans the whole batch. If any row throws, CommitAsync is never
            // reached and disposing the transaction rolls back every row already applied in this
            // call, so the batch lands all or nothing. The cast is needed because
            // BeginTransactionAsync returns the base DbTransaction type.
            await using var transaction =
                (SqliteTransaction)await connection.BeginTransactionAsync();

            // The sequence is enumerated once, while the connection and transaction are open. An
            // empty sequence just commits an empty transaction.
            foreach (var remote in remoteRequests)
            {
                string serverId = remote.Id;

                // A request whose ClientLocalId is null, empty or whitespace is keyed by its
                // server id instead. For example, Id "S1" with a blank ClientLocalId gives
                // clientLocalId "S1", which the insert also uses as the row id, so a later pull of
                // the same request matches that row again.
                string clientLocalId =
                    string.IsNullOrWhiteSpace(remote.ClientLocalId)
                        ? serverId
                        : remote.ClientLocalId;

                // Timestamps are stored as text in the round-trip "o" format, which keeps
                // fractional seconds and the kind or offset suffix. Absent optional values stay
                // null and are bound as SQL NULL below.
                string? loadingAtUtc =
                    remote.LoadingAtUtc.HasValue
                        ? remote.LoadingAtUtc.Value.ToString("o")
                        : null;

                string? requiredByUtc =
                    remote.RequiredByUtc.HasValue
                        ? remote.RequiredByUtc.Value.ToString("o")
                        : null;

                // RequestedAtUtc, CreatedAtUtc and UpdatedAtUtc are not nullable here, so these
                // three columns are always filled.
                string requestedAtUtc =
                    remote.RequestedAtUtc.ToString("o");

                string? acceptedAtUtc =
                    remote.AcceptedAtUtc.HasValue
                        ? remote.AcceptedAtUtc.Value.ToString("o")
                        : null;

                string? orderedAtUtc =
                    remote.OrderedAtUtc.HasValue
                        ? remote.OrderedAtUtc.Value.ToString("o")
                        : null;

                string? loadedAtUtc =
                    remote.LoadedAtUtc.HasValue
                        ? remote.LoadedAtUtc.Value.ToString("o")
                        : null;

                string? completedAtUtc =
                    remote.CompletedAtUtc.HasValue
                        ? remote.CompletedAtUtc.Value.ToString("o")
                        : null;

                string? cancelledAtUtc =
                    remote.CancelledAtUtc.HasValue
                        ? remote.CancelledAtUtc.Value.ToString("o")
                        : null;

                string? deferredUntilUtc =
                    remote.DeferredUntilUtc.HasValue
                        ? remote.DeferredUntilUtc.Value.ToString("o")
                        : null;

                string createdAtUtc =
                    remote.CreatedAtUtc.ToString("o");

                string updatedAtUtc =
                    remote.UpdatedAtUtc.ToString("o");

                // A non-null DeletedAtUtc is stored like any other field, so a soft-deleted server
                // row is kept locally with deleted_at_utc set rather than removed.
                string? deletedAtUtc =
                    remote.DeletedAtUtc.HasValue
                        ? remote.DeletedAtUtc.Value.ToString("o")
                        : null;

                // First attempt: overwrite an existing local row with the server's values. The
                // update and the insert are separate commands, so each needs its own full
                // parameter set.
                await using (var updateCommand = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite will not run a command on a connection with an open
                    // transaction unless the command is enlisted in that transaction.
                    updateCommand.Transaction = transaction;

                    // Matches on company_id and client_local_id rather than on id, so a row that
                    // already exists under this client id has its server_id filled in or replaced.
                    // The columns id, company_id and client_local_id are left unchanged, and
                    // sync_state is reset to 0 whatever local value it had.
                    updateCommand.CommandText = @"
UPDATE transport_requests
SET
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

    status = @status,

    note = @note,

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
WHERE company_id = @company_id
  AND client_local_id = @client_local_id;";

                    // Each nullable DTO field falls back to DBNull.Value so the column is written
                    // as SQL NULL; the (object) cast gives both sides of ?? a common type. A null
                    // from the server therefore clears a locally filled column rather than keeping
                    // it.
                    updateCommand.Parameters.AddWithValue("@server_id", serverId);

                    updateCommand.Parameters.AddWithValue(
                        "@request_no",
                        remote.RequestNo ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@client",
                        remote.Client ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@carrier_name",
                        remote.CarrierName ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@loading_address",
                        remote.LoadingAddress ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@loading_at_utc",
                        loadingAtUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@required_by_utc",
                        requiredByUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@unloading_address",
                        remote.UnloadingAddress ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@material",
                        remote.Material ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@quantity_kg",
                        remote.QuantityKg ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@driver_name",
                        remote.DriverName ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@truck_text",
                        remote.TruckText ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@freight_price",
                        remote.FreightPrice ?? (object)DBNull.Value);

                    // Status is bound exactly as received, with no null fallback.
                    updateCommand.Parameters.AddWithValue(
                        "@status",
                        remote.Status);

                    updateCommand.Parameters.AddWithValue(
                        "@note",
                        remote.Note ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@requested_by_user_id",
                        remote.RequestedByUserId ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@accepted_by_user_id",
                        remote.AcceptedByUserId ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@updated_by_user_id",
                        remote.UpdatedByUserId ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@requested_at_utc",
                        requestedAtUtc);

                    updateCommand.Parameters.AddWithValue(
                        "@accepted_at_utc",
                        acceptedAtUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@ordered_at_utc",
                        orderedAtUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@loaded_at_utc",
                        loadedAtUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@completed_at_utc",
                        completedAtUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@cancelled_at_utc",
                        cancelledAtUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@deferred_until_utc",
                        deferredUntilUtc ?? (object)DBNull.Value);

                    updateCommand.Parameters.AddWithValue(
                        "@created_at_utc",
                        createdAtUtc);

                    updateCommand.Parameters.AddWithValue(
                        "@updated_at_utc",
                        updatedAtUtc);

                    updateCommand.Parameters.AddWithValue(
                        "@deleted_at_utc",
                        deletedAtUtc ?? (object)DBNull.Value);

                    // The server's version is copied as is. It is not compared with the stored
                    // version, so incoming values replace the local row whatever version it holds.
                    updateCommand.Parameters.AddWithValue(
                        "@version",
                        remote.Version);

                    // These two parameters select the row. They must match what the insert path
                    // writes, or a re-applied request would miss its row and fall through to the
                    // insert.
                    updateCommand.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    updateCommand.Parameters.AddWithValue(
                        "@client_local_id",
                        clientLocalId);

                    int updatedRows =
                        await updateCommand.ExecuteNonQueryAsync();

                    // One or more matched rows means the request has been applied, and continue
                    // skips the insert. The await using block still disposes the update command on
                    // the way out.
                    if (updatedRows > 0)
                        continue;
                }

                // Reached only when no row under this company has this client-local id.
                await using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;

                    // The new row's id is the client-local id. ON CONFLICT(id) catches a row that
                    // already has that id but was not matched above, for example one stored under
                    // another company_id or with a different client_local_id. That row is then
                    // overwritten in full, including company_id, client_local_id and server_id,
                    // and sync_state becomes 0 through excluded.
                    insertCommand.CommandText = @"
INSERT INTO transport_requests
(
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

    status,

    note,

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
VALUES
(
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

    @status,

    @note,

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
)
ON CONFLICT(id) DO UPDATE SET
    company_id = excluded.company_id,
    server_id = excluded.server_id,
    client_local_id = excluded.client_local_id,

    request_no = excluded.request_no,

    client = excluded.client,
carrier_name = excluded.carrier_name,
    loading_address = excluded.loading_address,
    loading_at_utc = excluded.loading_at_utc,
required_by_utc = excluded.required_by_utc,
    unloading_address = excluded.unloading_address,

    material = excluded.material,
    quantity_kg = excluded.quantity_kg,

    driver_name = excluded.driver_name,
    truck_text = excluded.truck_text,
    freight_price = excluded.freight_price,

    status = excluded.status,

    note = excluded.note,

    requested_by_user_id = excluded.requested_by_user_id,
    accepted_by_user_id = excluded.accepted_by_user_id,
    updated_by_user_id = excluded.updated_by_user_id,

    requested_at_utc = excluded.requested_at_utc,
    accepted_at_utc = excluded.accepted_at_utc,
    ordered_at_utc = excluded.ordered_at_utc,
    loaded_at_utc = excluded.loaded_at_utc,
    completed_at_utc = excluded.completed_at_utc,
    cancelled_at_utc = excluded.cancelled_at_utc,
    deferred_until_utc = excluded.deferred_until_utc,

    created_at_utc = excluded.created_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    deleted_at_utc = excluded.deleted_at_utc,

    sync_state = excluded.sync_state,
    version = excluded.version;";

                    // id and client_local_id get the same value, so for rows created here the
                    // update path's client_local_id lookup and this id conflict target point at
                    // the same row.
                    insertCommand.Parameters.AddWithValue("@id", clientLocalId);
                    insertCommand.Parameters.AddWithValue("@company_id", companyId);
                    insertCommand.Parameters.AddWithValue("@server_id", serverId);
                    insertCommand.Parameters.AddWithValue("@client_local_id", clientLocalId);

                    insertCommand.Parameters.AddWithValue(
                        "@request_no",
                        remote.RequestNo ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@client",
                        remote.Client ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@carrier_name",
                        remote.CarrierName ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@loading_address",
                        remote.LoadingAddress ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@loading_at_utc",
                        loadingAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@required_by_utc",
                        requiredByUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@unloading_address",
                        remote.UnloadingAddress ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@material",
                        remote.Material ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@quantity_kg",
                        remote.QuantityKg ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@driver_name",
                        remote.DriverName ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@truck_text",
                        remote.TruckText ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@freight_price",
                        remote.FreightPrice ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@status",
                        remote.Status);

                    insertCommand.Parameters.AddWithValue(
                        "@note",
                        remote.Note ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@requested_by_user_id",
                        remote.RequestedByUserId ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@accepted_by_user_id",
                        remote.AcceptedByUserId ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@updated_by_user_id",
                        remote.UpdatedByUserId ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@requested_at_utc",
                        requestedAtUtc);

                    insertCommand.Parameters.AddWithValue(
                        "@accepted_at_utc",
                        acceptedAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@ordered_at_utc",
                        orderedAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@loaded_at_utc",
                        loadedAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@completed_at_utc",
                        completedAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@cancelled_at_utc",
                        cancelledAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@deferred_until_utc",
                        deferredUntilUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@created_at_utc",
                        createdAtUtc);

                    insertCommand.Parameters.AddWithValue(
                        "@updated_at_utc",
                        updatedAtUtc);

                    insertCommand.Parameters.AddWithValue(
                        "@deleted_at_utc",
                        deletedAtUtc ?? (object)DBNull.Value);

                    insertCommand.Parameters.AddWithValue(
                        "@version",
                        remote.Version);

                    // The affected-row count is not checked: the statement either inserts or, on
                    // an id conflict, updates. A constraint or type failure surfaces as an
                    // exception that aborts the whole batch.
                    await insertCommand.ExecuteNonQueryAsync();
                }
            }

            // Makes every applied row visible at once. An exception anywhere earlier leaves the
            // table as it was before the call.
            await transaction.CommitAsync();
        }
    }
}
