/*
 * Keeps transport requests in the local SQLite database for the active company. It can wipe a
 * company's transport data, build report and list views, pick the next request number, create a
 * request offline, and record the server id once the server confirms a create. Each method opens
 * its own connection from DbPath and disposes it in a finally block, so no connection is shared
 * between calls. A request created here gets a fresh GUID that serves as both id and
 * client_local_id and is queued for sync. ConfirmTransportRequestCreateEarlyAsync later finds the
 * row by that client_local_id to store server_id and mark it synced.
 */
using Fennorio.Services.Attachments;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.IO;
using Fennorio.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using Microsoft.Maui.Storage;
using System.Text;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Removes every local transport row, queued transport sync operation and transport sync_meta
    /// marker for the active company inside one transaction, then deletes the company's transport
    /// attachment folder on disk. If any statement fails, CommitAsync is never reached and
    /// disposing the transaction rolls everything back, so the tables are either fully purged or
    /// untouched.
    /// </summary>
    public async Task PurgeTransportLocalAsync()
    {
        // The company id comes from GetActiveCompanyIdAsync rather than from the session query
        // used by the create method below. Without it nothing can be scoped, so the method throws
        // before logging or touching any data.
        string companyId = await GetActiveCompanyIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(companyId))
        {
            throw new InvalidOperationException("No active session or CompanyId.");
        }
        await App.Log.InfoAsync(
            $"DatabaseService: Transport local purge started. CompanyId={companyId}.");
        // Opened here and disposed in the outermost finally, so every exit path, including a
        // thrown SQL error, releases the file handle.
        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync().ConfigureAwait(false);

            // BeginTransactionAsync returns a DbTransaction, so each command below casts it to
            // SqliteTransaction. Microsoft.Data.Sqlite rejects executing a command on a connection
            // with a pending transaction unless the command's Transaction is set, so every command
            // assigns it.
            var transaction =
                await conn.BeginTransactionAsync().ConfigureAwait(false);

            try
            {
                // The same variable is reused for each statement, and each command is disposed in
                // its own finally before the next one is created.
                var cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    // The attachment, comment and seen rows are deleted before the requests and
                    // users they belong to, all filtered by company_id so other companies' data in
                    // the same file stays.
                    cmd.CommandText = @"
DELETE FROM transport_attachments
WHERE company_id = @company_id;";

                    cmd.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    cmd.CommandText = @"
DELETE FROM transport_comments
WHERE company_id = @company_id;";

                    cmd.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    cmd.CommandText = @"
DELETE FROM transport_seen
WHERE company_id = @company_id;";

                    cmd.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    cmd.CommandText = @"
DELETE FROM transport_requests
WHERE company_id = @company_id;";

                    cmd.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    cmd.CommandText = @"
DELETE FROM transport_users
WHERE company_id = @company_id;";

                    cmd.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    // Only queued operations for the four transport entity types are dropped.
                    // Queued work for other entity types of the same company stays in the queue.
                    cmd.CommandText = @"
DELETE FROM sync_queue
WHERE company_id = @company_id
  AND entity_type IN
  (
      'transport_request',
      'transport_comment',
      'transport_attachment',
      'transport_seen'
  );";

                    cmd.Parameters.AddWithValue(
                        "@company_id",
                        companyId);

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                cmd = conn.CreateCommand();

                try
                {
                    cmd.Transaction =
                        (SqliteTransaction)transaction;

                    // sync_meta has no company column here; the company is carried inside each
                    // key. For company id "c1" the keys are "domain_marker_transport_c1",
                    // "transport_requests_c1", "transport_comments_c1", "transport_attachments_c1"
                    // and "transport_seen_c1".
                    cmd.CommandText = @"
DELETE FROM sync_meta
WHERE key IN
(
    @domain_marker,
    @requests_marker,
    @comments_marker,
    @attachments_marker,
    @seen_marker
);";

                    cmd.Parameters.AddWithValue(
                        "@domain_marker",
                        $"domain_marker_transport_{companyId}");

                    cmd.Parameters.AddWithValue(
                        "@requests_marker",
                        $"transport_requests_{companyId}");

                    cmd.Parameters.AddWithValue(
                        "@comments_marker",
                        $"transport_comments_{companyId}");

                    cmd.Parameters.AddWithValue(
                        "@attachments_marker",
                        $"transport_attachments_{companyId}");

                    cmd.Parameters.AddWithValue(
                        "@seen_marker",
                        $"transport_seen_{companyId}");

                    await
                    cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                finally
                {
                    await cmd.DisposeAsync();
                }

                // After this commit the rows are gone for good. If the folder deletion below
                // throws, the exception propagates, the finish log line is not written, and the
                // database stays purged.
                await
                transaction.CommitAsync().ConfigureAwait(false);

                /*
                 Файлы удаляем после SQLite,
                 чтобы не удалить вложения при ошибке транзакции.
                */

                string transportFolder =
                    AttachmentStoragePath.GetModuleRoot(
                        companyId,
                        "transport");

                // A company that never stored attachments has no folder, and the existence check
                // keeps that case from being an error.
                if (Directory.Exists(transportFolder))
                {
                    Directory.Delete(
                        transportFolder,
                        recursive: true);
                }
                await App.Log.InfoAsync(
                    $"DatabaseService: Transport local purge finished. CompanyId={companyId}.");
            }
            finally
            {
                // After a successful commit this disposal has nothing to undo. On an exception
                // before the commit, it discards the uncommitted deletes.
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// История ТН для вкладки Отчёт.
    /// Фильтрует по дате создания ТН, локальное время устройства, включительно.
    /// В отчёт входят активные и удалённые ТН.
    /// </summary>
    public async Task<Models.Transport.TransportReportRow[]>
    GetTransportReportAsync(
        DateTime startDateLocal,
        DateTime endDateLocal,
        string status,
        string searchText,
        bool deletedOnly = false)
    {
        // Builds report rows for requests created within a whole-day range of the device's local
        // calendar. Unless deletedOnly is set, the range covers both active and soft-deleted
        // requests, and each row carries a count of its non-deleted comments.
        var result = new List<Models.Transport.TransportReportRow>();

        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync();

            // The start is cut to local midnight and the end is moved to the next midnight, then
            // both are converted to UTC. On a device at UTC+3, a start day becomes 21:00 UTC of
            // the previous day. ToUniversalTime treats a value of unspecified kind as local and
            // leaves a UTC value unchanged.
            var startLocal =
                startDateLocal.Date;

            // The exclusive next-midnight bound makes the end day inclusive. Passing the same day
            // as start and end gives a 24-hour window.
            var endLocalExclusive =
                endDateLocal.Date.AddDays(1);

            var startUtc =
                startLocal.ToUniversalTime();

            var endUtc =
                endLocalExclusive.ToUniversalTime();

            // The status filter is left out when deletedOnly is set, when status is blank, or when
            // it is "all". The condition must stay in step with the @status parameter added
            // further down.
            string sqlStatusFilter =
                deletedOnly
                    ? ""
                    : (
                        string.IsNullOrWhiteSpace(status) ||
                        status == "all")
                        ? ""
                        : "AND r.status = @status";

            // The search text is matched as a substring against the request's text columns and the
            // content of its non-deleted comments. The EXISTS subquery lets a comment hit select
            // the request without adding extra rows. Characters % and _ in the text are passed
            // through unescaped as LIKE wildcards.
            string sqlSearchFilter =
                string.IsNullOrWhiteSpace(searchText)
                    ? ""
                    : @"
    AND (
        r.request_no LIKE @search OR
        r.client LIKE @search OR
        r.material LIKE @search OR
        r.loading_address LIKE @search OR
        r.unloading_address LIKE @search OR
        r.freight_price LIKE @search OR
        r.note LIKE @search OR
        EXISTS (
            SELECT 1
            FROM transport_comments AS sc
            WHERE sc.transport_request_id = r.id
              AND sc.deleted_at_utc IS NULL
              AND sc.content LIKE @search
        )
    )";

            // In deleted-only mode the status column is replaced by the literal 'deleted', so the
            // report shows that label instead of the last workflow status.
            string deletedStatusField =
                deletedOnly
                    ? "'deleted' AS status"
                    : "r.status AS status";

            var cmd =
                conn.CreateCommand();

            // The LEFT JOIN keeps requests without comments. For them c.id is NULL, so COUNT(c.id)
            // yields 0. GROUP BY r.id folds the joined comment rows back into one row per request.
            // The date range is compared as text against the "o"-formatted bounds, so it depends
            // on created_at_utc being stored in that same layout.
            cmd.CommandText = $@"
SELECT
    r.id,
    r.request_no,

    r.client,
    r.freight_price,
    r.material,
    r.quantity_kg,
    r.loading_address,
    r.unloading_address,

    {deletedStatusField},

    r.created_at_utc,
    r.accepted_at_utc,
    r.ordered_at_utc,
    r.loaded_at_utc,
    r.completed_at_utc,
    r.cancelled_at_utc,
    r.deleted_at_utc,

    r.note,

    COUNT(c.id) AS comments_count

FROM transport_requests AS r

LEFT JOIN transport_comments AS c
       ON c.transport_request_id = r.id
      AND c.deleted_at_utc IS NULL

WHERE r.created_at_utc >= @start_utc
  AND r.created_at_utc < @end_utc

  {(deletedOnly ? "AND r.deleted_at_utc IS NOT NULL" : "")}

  {sqlStatusFilter}
  {sqlSearchFilter}

GROUP BY
    r.id

ORDER BY
    r.created_at_utc DESC;";

            cmd.Parameters.AddWithValue(
                "@start_utc",
                startUtc.ToString("o"));

            cmd.Parameters.AddWithValue(
                "@end_utc",
                endUtc.ToString("o"));

            // @status is added only under the exact condition that inserted "AND r.status =
            // @status" into the SQL. Changing one check without the other leaves either an unbound
            // parameter or an unused one.
            if (!deletedOnly &&
                !string.IsNullOrWhiteSpace(status) &&
                status != "all")
            {
                cmd.Parameters.AddWithValue(
                    "@status",
                    status);
            }

            // Wrapping the text in % on both sides turns it into a contains-match. For "sand" the
            // pattern is "%sand%".
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                cmd.Parameters.AddWithValue(
                    "@search",
                    $"%{searchText}%");
            }

            var reader =
                await cmd.ExecuteReaderAsync();

            try
            {
                while (await reader.ReadAsync())
                {
                    // Each reader row becomes one report row. CommentsCount reads the aggregated
                    // count, so it is 0 rather than absent for requests without comments.
                    result.Add(
                        new Models.Transport.TransportReportRow
                        {
                            Id = Text(reader, "id"),

                            RequestNo =
                                Text(reader, "request_no"),

                            Client =
                                Text(reader, "client"),

                            FreightPrice =
                                Decimal(reader, "freight_price"),

                            Material =
                                Text(reader, "material"),

                            QuantityKg =
                                Decimal(reader, "quantity_kg"),

                            LoadingAddress =
                                Text(reader, "loading_address"),

                            UnloadingAddress =
                                Text(reader, "unloading_address"),

                            Status =
                                Text(reader, "status"),

                            CreatedAtUtc =
                                UtcDate(reader, "created_at_utc"),

                            DeletedAtUtc =
                                UtcDate(reader, "deleted_at_utc"),

                            Note =
                                Text(reader, "note"),

                            CommentsCount =
                                reader.GetInt32(
                                    reader.GetOrdinal(
                                        "comments_count"))
                        });
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }

        return result.ToArray();
    }

    /// <summary>
    /// Возвращает следующий порядковый номер ТН.
    /// Считаем и активные, и удалённые ТН, чтобы номера не повторялись после soft delete.
    /// </summary>
    public async Task<int> GetNextTransportRequestNumberAsync()
    {
        // The next number is found by reading every non-null request_no, including soft-deleted
        // rows and rows of any company in the file. Each value is parsed as a trimmed integer and
        // the largest is kept. For values "7", " 12 " and "A-3", the last is skipped, the maximum
        // is 12, and the method returns 13. An empty table returns 1.
        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        int maxNumber = 0;

        try
        {
            await conn.OpenAsync();

            var cmd =
                conn.CreateCommand();

            cmd.CommandText = @"
SELECT request_no
FROM transport_requests
WHERE request_no IS NOT NULL;";

            var reader =
                await cmd.ExecuteReaderAsync();

            try
            {
                while (await reader.ReadAsync())
                {
                    string raw =
                        reader.IsDBNull(0)
                            ? ""
                            : reader.GetString(0);

                    // Values that are not plain integers, or that fall outside the int range, fail
                    // TryParse and are ignored instead of breaking the scan.
                    if (int.TryParse(
                            raw.Trim(),
                            out int number))
                    {
                        if (number > maxNumber)
                        {
                            maxNumber = number;
                        }
                    }
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }

        return maxNumber + 1;
    }

    /// <summary>
    /// Создаёт новую ТН локально и сразу добавляет её в очередь синхронизации.
    /// Пользователь не ждёт ответа сервера: данные появляются сразу после сохранения.
    /// </summary>
    public async Task<string>
    CreateTransportRequestLocalAsync(
        string? requestNo,
        string? client,
        string? carrierName,
        string? loadingAddress,
        DateTime? loadingAtUtc,
        DateTime? requiredByUtc,
        string? unloadingAddress,
        string? material,
        decimal? quantityKg,
        string? note)
    {
        // Creates the request in the local database first and then queues a create operation. The
        // caller gets the new local id without waiting for any server round trip.
        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync();

            // Company and user come from the most recently updated non-deleted session row. If
            // there is no such row, or a column is NULL, both stay empty and the checks below
            // throw.
            string companyId = "";
            string userId = "";

            var cmdSession =
                conn.CreateCommand();

            try
            {
                cmdSession.CommandText = @"
SELECT
    company_id,
    user_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";

                var reader =
                    await cmdSession.ExecuteReaderAsync();

                try
                {
                    if (await reader.ReadAsync())
                    {
                        companyId =
                            reader.IsDBNull(
                                reader.GetOrdinal("company_id"))
                                ? ""
                                : reader.GetString(
                                    reader.GetOrdinal(
                                        "company_id"));

                        userId =
                            reader.IsDBNull(
                                reader.GetOrdinal("user_id"))
                                ? ""
                                : reader.GetString(
                                    reader.GetOrdinal(
                                        "user_id"));
                    }
                }
                finally
                {
                    await reader.DisposeAsync();
                }
            }
            finally
            {
                await cmdSession.DisposeAsync();
            }

            // Both checks run before the insert, so nothing is written or queued without a
            // session.
            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException(
                    "No active session or CompanyId.");
            }

            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException(
                    "No active session or UserId.");
            }

            // The GUID serves as the primary key, as client_local_id and as the sync entity id.
            // That shared value is what lets the server confirmation find this row again.
            string id =
                Guid.NewGuid().ToString();

            // One timestamp is used for requested, created and updated, so all three are equal on
            // a new row.
            string now =
                DateTime.UtcNow.ToString("o");

            var cmd =
                conn.CreateCommand();

            try
            {
                // A new row starts with no server_id, status 'new', sync_state 1 and version 1.
                // Driver, truck, freight price, acceptance and all later lifecycle timestamps are
                // NULL until other code fills them.
                cmd.CommandText = @"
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
    NULL,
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

    NULL,
    NULL,
    NULL,

    'new',

    @note,

    @requested_by_user_id,
    NULL,
    @updated_by_user_id,

    @requested_at_utc,
    NULL,
    NULL,
    NULL,
    NULL,
    NULL,
    NULL,

    @created_at_utc,
    @updated_at_utc,
    NULL,

    1,
    1
);";

                cmd.Parameters.AddWithValue(
                    "@id",
                    id);

                cmd.Parameters.AddWithValue(
                    "@company_id",
                    companyId);

                cmd.Parameters.AddWithValue(
                    "@client_local_id",
                    id);

                // Null optional arguments are stored as SQL NULL through DBNull.Value instead of
                // being skipped.
                cmd.Parameters.AddWithValue(
                    "@request_no",
                    (object?)requestNo ?? DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@client",
                    (object?)client ?? DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@carrier_name",
                    (object?)carrierName ?? DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@loading_address",
                    (object?)loadingAddress ?? DBNull.Value);

                // Both date arguments are converted to UTC before formatting. A value of
                // unspecified kind is treated as local time by ToUniversalTime.
                cmd.Parameters.AddWithValue(
                    "@loading_at_utc",
                    loadingAtUtc.HasValue
                        ? loadingAtUtc.Value.ToUniversalTime().ToString("o")
                        : DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@required_by_utc",
                    requiredByUtc.HasValue
                        ? requiredByUtc.Value.ToUniversalTime().ToString("o")
                        : DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@unloading_address",
                    (object?)unloadingAddress ?? DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@material",
                    (object?)material ?? DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@quantity_kg",
                    quantityKg.HasValue
                        ? quantityKg.Value
                        : DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@note",
                    (object?)note ?? DBNull.Value);

                cmd.Parameters.AddWithValue(
                    "@requested_by_user_id",
                    userId);

                cmd.Parameters.AddWithValue(
                    "@updated_by_user_id",
                    userId);

                cmd.Parameters.AddWithValue(
                    "@requested_at_utc",
                    now);

                cmd.Parameters.AddWithValue(
                    "@created_at_utc",
                    now);

                cmd.Parameters.AddWithValue(
                    "@updated_at_utc",
                    now);

                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                await cmd.DisposeAsync();
            }

            // The queued payload repeats the user-entered fields with the local id under
            // snake_case names that match the table columns. The dates are passed as the original
            // DateTime values, not the UTC strings written to the table.
            var payload =
                new
                {
                    client_local_id =
                        id,

                    request_no =
                        requestNo,

                    client,
carrier_name = carrierName,
                    loading_address = loadingAddress,
                    loading_at_utc = loadingAtUtc,
required_by_utc = requiredByUtc,
                    unloading_address = unloadingAddress,

                    material,
                    quantity_kg = quantityKg,

                    note,

                    requested_by_user_id =
                        userId
                };

            // No transaction spans the insert and this call. If enqueueing throws, the inserted
            // row stays in the table and the exception reaches the caller.
            await EnqueueSyncOperationAsync(
                "transport_request",
                id,
                "create",
                payload);

            // The returned id is the value the server confirmation later matches as
            // client_local_id.
            return id;
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Сервер уже создал ТН в ответ на POST.
    /// Сохраняем server_id локально и считаем запись синхронизированной,
    /// чтобы автоматический pull не скачал её повторно как новую ТН.
    /// </summary>
    public async Task ConfirmTransportRequestCreateEarlyAsync(
        string clientLocalId,
        string serverId,
        DateTime updatedAtUtc,
        int version)
    {
        // Both ids are validated before any connection is opened, so a blank id never reaches the
        // database.
        if (string.IsNullOrWhiteSpace(clientLocalId))
        {
            throw new ArgumentException(
                "clientLocalId is required.",
                nameof(clientLocalId));
        }

        if (string.IsNullOrWhiteSpace(serverId))
        {
            throw new ArgumentException(
                "serverId is required.",
                nameof(serverId));
        }

        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync();

            string companyId = "";

            var cmdSession =
                conn.CreateCommand();

            try
            {
                // ExecuteScalarAsync returns the first column of the first row. It gives null when
                // no session row exists, which the fallback turns into "", and the check below
                // then throws.
                cmdSession.CommandText = @"
        SELECT company_id
        FROM session
        WHERE deleted_at_utc IS NULL
        ORDER BY updated_at_utc DESC
        LIMIT 1;";

                var sessionResult =
                    await cmdSession.ExecuteScalarAsync();

                companyId =
                    sessionResult?.ToString()
                    ?? "";
            }
            finally
            {
                await cmdSession.DisposeAsync();
            }

            if (string.IsNullOrWhiteSpace(companyId))
            {
                throw new InvalidOperationException(
                    "No active session or CompanyId.");
            }

            var cmd =
                conn.CreateCommand();

            try
            {
                // The row is matched by company and the client_local_id assigned at creation.
                // sync_state is set to 0 against the 1 set at creation, and the version is
                // replaced with the server's. A soft-deleted or missing row matches nothing, and
                // the update silently changes zero rows.
                cmd.CommandText = @"
        UPDATE transport_requests
        SET
            server_id = @server_id,
            updated_at_utc = @updated_at_utc,
            sync_state = 0,
            version = @version
        WHERE company_id = @company_id
          AND client_local_id = @client_local_id
          AND deleted_at_utc IS NULL;";

                cmd.Parameters.AddWithValue(
                    "@server_id",
                    serverId);

                // Unlike the create path, there is no ToUniversalTime here. The "o" string ends in
                // "Z" only when updatedAtUtc has UTC kind, so callers should pass a UTC value.
                cmd.Parameters.AddWithValue(
                    "@updated_at_utc",
                    updatedAtUtc.ToString("o"));

                cmd.Parameters.AddWithValue(
                    "@version",
                    version);

                cmd.Parameters.AddWithValue(
                    "@company_id",
                    companyId);

                cmd.Parameters.AddWithValue(
                    "@client_local_id",
                    clientLocalId);

                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Maps a server id to the local row id. It returns "" when no row has that server_id or the id
    /// is not a string. The lookup ignores company and soft deletion, and LIMIT 1 returns one match
    /// if several exist.
    /// </summary>
    public async Task<string>
    GetTransportRequestLocalIdByServerIdAsync(
        string transportRequestServerId)
    {
        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync();

            var cmd =
                conn.CreateCommand();

            cmd.CommandText = @"
SELECT id
FROM transport_requests
WHERE server_id = @server_id
LIMIT 1;";

            cmd.Parameters.AddWithValue(
                "@server_id",
                transportRequestServerId);

            var result =
                await cmd.ExecuteScalarAsync();

            return result as string ?? "";
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Возвращает ТН для списка.
    /// Формат даты синхронизируем с remaindersv3.
    /// </summary>
    public async Task<Models.Transport.TransportRequestRow[]>
    GetTransportRequestsForListAsync(int limit = 200)
    {
        // Returns non-deleted requests for the main list, capped at limit rows (200 by default).
        var result =
            new List<Models.Transport.TransportRequestRow>();

        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync();

            var cmd =
                conn.CreateCommand();

            // Rows are ordered by workflow stage: new, confirmed, on_loading, in_transit,
            // deferred, completed, then rejected. Any other status sorts last with rank 7. Within
            // a stage the newest requested_at_utc comes first, and LIMIT applies after this
            // ordering, so the cap drops the oldest finished requests first.
            cmd.CommandText = @"
SELECT
    id,
    request_no,

    client,
carrier_name,
    loading_address,
loading_at_utc,
required_by_utc,
unloading_address,

    freight_price,
    driver_name,
    truck_text,

    material,
    quantity_kg,

    status,
    deferred_until_utc,

    requested_at_utc,
    ordered_at_utc,
    loaded_at_utc,

    note,
    version
FROM transport_requests
WHERE deleted_at_utc IS NULL
ORDER BY
    CASE status
        WHEN 'new' THEN 0
        WHEN 'confirmed' THEN 1
        WHEN 'on_loading' THEN 2
        WHEN 'in_transit' THEN 3
        WHEN 'deferred' THEN 4
        WHEN 'completed' THEN 5
        WHEN 'rejected' THEN 6
        ELSE 7
    END,
    requested_at_utc DESC
LIMIT @limit;";

            cmd.Parameters.AddWithValue(
                "@limit",
                limit);

            var reader =
                await cmd.ExecuteReaderAsync();

            try
            {
                while (await reader.ReadAsync())
                {
                    // The field-to-column mapping matches the deleted-list method below. A column
                    // added to the SELECT must be added to both methods to reach the row model.
                    result.Add(
                        new Models.Transport.TransportRequestRow
                        {
                            Id =
                                Text(reader, "id"),

                            RequestNo =
                                Text(reader, "request_no"),

                            Client =
                                Text(reader, "client"),
CarrierName =
                                Text(reader, "carrier_name"),

                            LoadingAddress =
                                Text(reader, "loading_address"),

                            UnloadingAddress =
                                Text(reader, "unloading_address"),

                            FreightPrice =
                                Decimal(reader, "freight_price"),

                            DriverName =
                                Text(reader, "driver_name"),

                            TruckText =
                                Text(reader, "truck_text"),

                            Material =
                                Text(reader, "material"),

                            QuantityKg =
                                Decimal(reader, "quantity_kg"),

                            Status =
                                Text(reader, "status"),

                            DeferredUntilUtc =
                                UtcDate(reader, "deferred_until_utc"),

                            RequestedAtUtc =
                                UtcDate(reader, "requested_at_utc"),

                            OrderedAtUtc =
                                UtcDate(reader, "ordered_at_utc"),

                            LoadedAtUtc =
                                UtcDate(reader, "loaded_at_utc"),
LoadingAtUtc =
    UtcDate(reader, "loading_at_utc"),

RequiredByUtc =
    UtcDate(reader, "required_by_utc"),

                            Note =
                                Text(reader, "note"),

                            Version =
                                reader.GetInt32(
                                    reader.GetOrdinal("version"))
                        });
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }

        return result.ToArray();
    }

    /// <summary>
    /// Удалённые ТН для списка.
    /// Отдаём системным статусом deleted,
    /// чтобы UI показал метку "Удалена".
    /// </summary>
    public async Task<Models.Transport.TransportRequestRow[]>
    GetDeletedTransportRequestsForListAsync(
        int limit = 200)
    {
        // Returns soft-deleted requests in the same row shape as the active list, so the same UI
        // row model can display them.
        var result =
            new List<Models.Transport.TransportRequestRow>();

        var conn =
            new SqliteConnection($"Data Source={DbPath}");

        try
        {
            await conn.OpenAsync();

            var cmd =
                conn.CreateCommand();

            // The stored status is replaced by the literal 'deleted'. Rows are ordered by deletion
            // time, newest first, with ties broken by requested time.
            cmd.CommandText = @"
SELECT
    id,
    request_no,

    client,
carrier_name,
    loading_address,
loading_at_utc,
required_by_utc,
unloading_address,

    freight_price,
    driver_name,
    truck_text,

    material,
    quantity_kg,

    'deleted' AS status,
    deferred_until_utc,

    requested_at_utc,
    ordered_at_utc,
    loaded_at_utc,

    note,
    version
FROM transport_requests
WHERE deleted_at_utc IS NOT NULL
ORDER BY
    deleted_at_utc DESC,
    requested_at_utc DESC
LIMIT @limit;";

            cmd.Parameters.AddWithValue(
                "@limit",
                limit);

            var reader =
                await cmd.ExecuteReaderAsync();

            try
            {
                while (await reader.ReadAsync())
                {
                    // The mapping is the same as the active list. Status here is the "deleted"
                    // literal from the query, not the last workflow status.
                    result.Add(
                        new Models.Transport.TransportRequestRow
                        {
                            Id =
                                Text(reader, "id"),

                            RequestNo =
                                Text(reader, "request_no"),

                            Client =
                                Text(reader, "client"),
CarrierName =
                                Text(reader, "carrier_name"),

                            LoadingAddress =
                                Text(reader, "loading_address"),

                            UnloadingAddress =
                                Text(reader, "unloading_address"),

                            FreightPrice =
                                Decimal(reader, "freight_price"),

                            DriverName =
                                Text(reader, "driver_name"),

                            TruckText =
                                Text(reader, "truck_text"),

                            Material =
                                Text(reader, "material"),

                            QuantityKg =
                                Decimal(reader, "quantity_kg"),

                            Status =
                                Text(reader, "status"),

                            DeferredUntilUtc =
                                UtcDate(reader, "deferred_until_utc"),

                            RequestedAtUtc =
                                UtcDate(reader, "requested_at_utc"),

                            OrderedAtUtc =
                                UtcDate(reader, "ordered_at_utc"),

                            LoadedAtUtc =
                                UtcDate(reader, "loaded_at_utc"),
LoadingAtUtc =
    UtcDate(reader, "loading_at_utc"),

RequiredByUtc =
    UtcDate(reader, "required_by_utc"),

                            Note =
                                Text(reader, "note"),

                            Version =
                                reader.GetInt32(
                                    reader.GetOrdinal("version"))
                        });
                }
            }
            finally
            {
                await reader.DisposeAsync();
            }
        }
        finally
        {
            await conn.DisposeAsync();
        }

        return result.ToArray();
    }

}
