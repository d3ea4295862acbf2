/*
 * Builds a filtered report of transport requests from a SQLite database, for the company of the
 * most recently updated live session. The one method opens its own connection and reads the
 * company id from the session table. It turns the caller's local date range into a half-open UTC
 * window and runs one query that joins user display names and filters by deleted state, status and
 * free text. Each row is mapped into a TransportReportRow, with stored timestamps reparsed as UTC,
 * and the rows come back as an array ordered by loading time, request number and id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Fennorio.Models.Transport;

namespace Fennorio.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Both dates are compared by calendar day only. A null or whitespace status or searchText
    /// switches that filter off. deletedOnly chooses between live rows and soft-deleted rows, never
    /// both. Throws ArgumentException when the end day precedes the start day, and
    /// InvalidOperationException when no session company is found.
    /// </summary>
    public async Task<TransportReportRow[]> LoadTransportRequestsReportAsync(
        DateTime startDateLocal,
        DateTime endDateLocal,
        string? status,
        string? searchText,
        bool deletedOnly)
    {
        // Times of day are dropped here, so passing the same day as start and end is valid and
        // yields a one-day window.
        if (endDateLocal.Date < startDateLocal.Date)
            throw new ArgumentException("Крайната дата не може да бъде преди началната дата.");

        await using var conn = new SqliteConnection($"Data Source={DbPath}");
        await conn.OpenAsync();
        // Replaces SQLite's built-in LOWER, which folds only ASCII letters, with .NET invariant
        // lowercasing for this connection. This lets Cyrillic search text and the Bulgarian status
        // labels in the query match case-insensitively. A null input stays null.
        conn.CreateFunction("LOWER", (string? value) => value?.ToLowerInvariant(), isDeterministic: true);

        string companyId;
        // A missing session row or a null company_id ends up as an empty string, which the check
        // below rejects.
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
            @"
SELECT company_id
FROM session
WHERE deleted_at_utc IS NULL
ORDER BY updated_at_utc DESC
LIMIT 1;";
            companyId = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("No active session or CompanyId.");

        // A start of day D and an end of day D+2 give a local window from D 00:00 up to, but not
        // including, D+3 00:00, so the whole end day is covered.
        var localStartOfDay = DateTime.SpecifyKind(startDateLocal.Date, DateTimeKind.Local);
        var localEndExclusive = DateTime.SpecifyKind(
            endDateLocal.Date.AddDays(1),
            DateTimeKind.Local);

        // Conversion uses the machine's time zone. In a UTC+2 zone, local midnight becomes 22:00
        // UTC of the previous day.
        var startUtc = localStartOfDay.ToUniversalTime();
        var endExclusiveUtc = localEndExclusive.ToUniversalTime();

        var list = new List<TransportReportRow>();

        await using (var cmd = conn.CreateCommand())
        {
            // The julianday comparisons compare instants rather than raw text, and rows with no
            // loading time never match. Users are joined on company_id as well as id, and a
            // missing user yields a null name. The search is a substring match across the request
            // columns, the numeric columns cast to text, the status code and its Bulgarian label,
            // the three user names, and the content of any non-deleted comment.
            cmd.CommandText =
            @"
SELECT
    tr.request_no,
    tr.loading_at_utc,
tr.required_by_utc,

    tr.client,
tr.carrier_name,
    tr.loading_address,
    tr.unloading_address,

    tr.material,
    tr.quantity_kg,

    tr.driver_name,
    tr.truck_text,
    tr.freight_price,

    tr.status,

    requested_user.display_name AS requested_by_name,
    accepted_user.display_name AS accepted_by_name,
    updated_user.display_name AS updated_by_name

FROM transport_requests tr

LEFT JOIN users requested_user
    ON requested_user.id = tr.requested_by_user_id
   AND requested_user.company_id = tr.company_id

LEFT JOIN users accepted_user
    ON accepted_user.id = tr.accepted_by_user_id
   AND accepted_user.company_id = tr.company_id

LEFT JOIN users updated_user
    ON updated_user.id = tr.updated_by_user_id
   AND updated_user.company_id = tr.company_id

WHERE tr.company_id = @company_id
  AND
(
    (@deleted_only = 0 AND tr.deleted_at_utc IS NULL)
    OR
    (@deleted_only = 1 AND tr.deleted_at_utc IS NOT NULL)
)
  AND tr.loading_at_utc IS NOT NULL

  AND julianday(tr.loading_at_utc) >= julianday(@start_utc)
  AND julianday(tr.loading_at_utc) < julianday(@end_exclusive_utc)

  AND
  (
      @status IS NULL
      OR tr.status = @status
  )

  AND
  (
      @search_text IS NULL

      OR LOWER(COALESCE(tr.request_no, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.client, ''))
         LIKE '%' || LOWER(@search_text) || '%'

        OR LOWER(COALESCE(tr.carrier_name, ''))
           LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.loading_address, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.unloading_address, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.material, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(CAST(tr.quantity_kg AS TEXT), ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.driver_name, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.truck_text, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(CAST(tr.freight_price AS TEXT), ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(tr.status, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(
            CASE tr.status
                WHEN 'new' THEN 'Нови'
                WHEN 'ordered' THEN 'Заявени'
                WHEN 'loaded' THEN 'Натоварени'
                WHEN 'completed' THEN 'Изпълнени'
                WHEN 'deferred' THEN 'Отложени'
                WHEN 'cancelled' THEN 'Отказани'
                ELSE COALESCE(tr.status, '')
            END
         )
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(requested_user.display_name, ''))
         LIKE '%' || LOWER(@search_text) || '%'

      OR LOWER(COALESCE(accepted_user.display_name, ''))
         LIKE '%' || LOWER(@search_text) || '%'
      OR LOWER(COALESCE(updated_user.display_name, ''))
         LIKE '%' || LOWER(@search_text) || '%'
      OR EXISTS (SELECT 1 FROM transport_comments c WHERE c.transport_request_id = tr.id AND c.deleted_at_utc IS NULL
                 AND LOWER(COALESCE(c.content, '')) LIKE '%' || LOWER(@search_text) || '%')
  )

ORDER BY
    julianday(tr.loading_at_utc) ASC,
    tr.request_no ASC,
    tr.id ASC;";

            cmd.Parameters.AddWithValue("@company_id", companyId);
            // The round-trip "o" format writes ISO 8601 text with a UTC marker, which is the form
            // the julianday comparisons parse.
            cmd.Parameters.AddWithValue("@start_utc", startUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@end_exclusive_utc", endExclusiveUtc.ToString("o"));
            // Whitespace-only status becomes NULL, so the status filter is skipped rather than
            // matching nothing.
            cmd.Parameters.AddWithValue(
                "@status",
                string.IsNullOrWhiteSpace(status) ? DBNull.Value : status);

            // Only outer whitespace is trimmed. A search for "a b" must therefore appear as that
            // exact substring, inner space included.
            cmd.Parameters.AddWithValue(
                "@search_text",
                string.IsNullOrWhiteSpace(searchText) ? DBNull.Value : searchText.Trim());
            // The flag is passed as 0 or 1 to match the integer comparisons in the WHERE clause.
            cmd.Parameters.AddWithValue("@deleted_only", deletedOnly ? 1 : 0);

            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal
                // converts text that has an offset into UTC. Text that fails to parse leaves the
                // value null instead of failing the whole report.
                DateTime? parsedLoading = null;
                if (!reader.IsDBNull(reader.GetOrdinal("loading_at_utc")) &&
                    DateTime.TryParse(
                        reader.GetString(reader.GetOrdinal("loading_at_utc")),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var loadingUtc))
                {
                    // Sets the Kind to Utc explicitly, so callers can convert the value to local
                    // time safely.
                    parsedLoading = DateTime.SpecifyKind(loadingUtc, DateTimeKind.Utc);
                }

                DateTime? parsedRequired = null;
                if (!reader.IsDBNull(reader.GetOrdinal("required_by_utc")) &&
                    DateTime.TryParse(
                        reader.GetString(reader.GetOrdinal("required_by_utc")),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var requiredUtc))
                {
                    parsedRequired = DateTime.SpecifyKind(requiredUtc, DateTimeKind.Utc);
                }

                // Nullable text columns map to null, except status, which becomes an empty string.
                // quantity_kg and freight_price are read through GetDecimal.
                list.Add(new TransportReportRow
                {
                    RequestNo = reader.IsDBNull(reader.GetOrdinal("request_no")) ? null : reader.GetString(reader.GetOrdinal("request_no")),
                    LoadingAtUtc = parsedLoading,
                    RequiredByUtc = parsedRequired,
                    Client = reader.IsDBNull(reader.GetOrdinal("client")) ? null : reader.GetString(reader.GetOrdinal("client")),
                    CarrierName = reader.IsDBNull(reader.GetOrdinal("carrier_name")) ? null : reader.GetString(reader.GetOrdinal("carrier_name")),
                    LoadingAddress = reader.IsDBNull(reader.GetOrdinal("loading_address")) ? null : reader.GetString(reader.GetOrdinal("loading_address")),
                    UnloadingAddress = reader.IsDBNull(reader.GetOrdinal("unloading_address")) ? null : reader.GetString(reader.GetOrdinal("unloading_address")),
                    Material = reader.IsDBNull(reader.GetOrdinal("material")) ? null : reader.GetString(reader.GetOrdinal("material")),
                    QuantityKg = reader.IsDBNull(reader.GetOrdinal("quantity_kg")) ? (decimal?)null : reader.GetDecimal(reader.GetOrdinal("quantity_kg")),
                    DriverName = reader.IsDBNull(reader.GetOrdinal("driver_name")) ? null : reader.GetString(reader.GetOrdinal("driver_name")),
                    TruckText = reader.IsDBNull(reader.GetOrdinal("truck_text")) ? null : reader.GetString(reader.GetOrdinal("truck_text")),
                    FreightPrice = reader.IsDBNull(reader.GetOrdinal("freight_price")) ? (decimal?)null : reader.GetDecimal(reader.GetOrdinal("freight_price")),
                    Status = reader.IsDBNull(reader.GetOrdinal("status")) ? "" : reader.GetString(reader.GetOrdinal("status")),
                    RequestedByName = reader.IsDBNull(reader.GetOrdinal("requested_by_name")) ? null : reader.GetString(reader.GetOrdinal("requested_by_name")),
                    AcceptedByName = reader.IsDBNull(reader.GetOrdinal("accepted_by_name")) ? null : reader.GetString(reader.GetOrdinal("accepted_by_name")),
                    UpdatedByName = reader.IsDBNull(reader.GetOrdinal("updated_by_name")) ? null : reader.GetString(reader.GetOrdinal("updated_by_name"))
                });
            }
        }

        // When nothing matches, the result is an empty array, not null.
        return list.ToArray();
    }
}
