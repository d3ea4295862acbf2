/*
 * Local SQLite operations for removing a tenant, tracking login sessions and reading statuses.
 * Each public method that touches the database opens its own connection through OpenConnection and
 * disposes it on return. Sessions are soft-deleted rather than removed: the two session setters
 * and LogoutAsync mark every row with a NULL deleted_at_utc as deleted, and the setters then
 * insert one fresh row in the same transaction. The readers that take LIMIT 1 from non-deleted
 * rows therefore find that row. The purge deletes a company's rows table by table inside one
 * transaction and removes its attachment folder only after commit, and a schema helper adds two
 * transport_requests columns when they are missing.
 */
using Microsoft.Data.Sqlite;
using ClosedXML.Excel;
using System.Text;
using SkiaSharp;
using System.IO.Compression;
using System.Security.Cryptography;
using Fennorio.Models;
using Fennorio.Services.Attachments;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        private static async Task EnsureTransportRequestColumnsAsync(SqliteConnection conn)
        {
            var hasCarrierName = false;
            var hasRequiredByUtc = false;

            // The reader lives in its own block so it is disposed before any ALTER statement runs
            // on the same connection.
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(transport_requests);";
                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    var columnName = reader.GetString(1);
                    if (string.Equals(columnName, "carrier_name", StringComparison.OrdinalIgnoreCase))
                    {
                        hasCarrierName = true;
                    }

                    if (string.Equals(columnName, "required_by_utc", StringComparison.OrdinalIgnoreCase))
                    {
                        hasRequiredByUtc = true;
                    }
                }
            }

            if (!hasCarrierName)
            {
                await using var cmd = conn.CreateCommand();
                // The new columns are nullable TEXT with no default, so rows already in the table
                // read NULL in them.
                cmd.CommandText = "ALTER TABLE transport_requests ADD COLUMN carrier_name TEXT;";
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            if (!hasRequiredByUtc)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "ALTER TABLE transport_requests ADD COLUMN required_by_utc TEXT;";
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }


        // ==========
        // Tenant / tabule purge
        // ==========
        public async Task PurgeTenantLocalAsync(string companyId)
        {
            // Removes every local row tagged with companyId, then the company row itself, then its
            // attachment folder on disk. A null, empty or whitespace id is rejected before any
            // connection is opened.
            if (string.IsNullOrWhiteSpace(companyId))
                throw new ArgumentException("Company id is required.", nameof(companyId));

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            // Foreign key enforcement is a per-connection setting in SQLite and is ignored while a
            // transaction is open, so it is switched on here, before BeginTransaction. With it on,
            // deleting a row that other rows still reference fails unless the schema cascades.
            await using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "PRAGMA foreign_keys = ON;";
                await pragma.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            using var tx = conn.BeginTransaction();

            try
            {
                // The order runs from sync, activity and membership tables toward reference tables
                // such as plants, factories and users, with companies last. With foreign keys
                // enforced, a table whose rows are still referenced by rows in a later table would
                // reject its delete, and the catch below would roll the whole purge back.
                await DeleteByCompanyAsync(conn, tx, "sync_queue", companyId);
                await DeleteByCompanyAsync(conn, tx, "sync_meta", companyId);

                await DeleteByCompanyAsync(conn, tx, "transport_attachments", companyId);
                await DeleteByCompanyAsync(conn, tx, "transport_comments", companyId);
                await DeleteByCompanyAsync(conn, tx, "transport_seen", companyId);

                await DeleteByCompanyAsync(conn, tx, "attachments", companyId);
                await DeleteByCompanyAsync(conn, tx, "ticket_seen", companyId);
                await DeleteByCompanyAsync(conn, tx, "ticket_activity", companyId);
                await DeleteByCompanyAsync(conn, tx, "ticket_teams", companyId);
                await DeleteByCompanyAsync(conn, tx, "notes", companyId);

                await DeleteByCompanyAsync(conn, tx, "team_members", companyId);
                await DeleteByCompanyAsync(conn, tx, "user_factories", companyId);
                await DeleteByCompanyAsync(conn, tx, "user_app_modules", companyId);
                await DeleteByCompanyAsync(conn, tx, "transport_requests", companyId);
                await DeleteByCompanyAsync(conn, tx, "transport_users", companyId);
                await DeleteByCompanyAsync(conn, tx, "tickets", companyId);
                await DeleteByCompanyAsync(conn, tx, "on_call_assignments", companyId);

                await DeleteByCompanyAsync(conn, tx, "modules", companyId);
                await DeleteByCompanyAsync(conn, tx, "lines", companyId);
                await DeleteByCompanyAsync(conn, tx, "plants", companyId);
                await DeleteByCompanyAsync(conn, tx, "teams", companyId);
                await DeleteByCompanyAsync(conn, tx, "issue_types", companyId);
                await DeleteByCompanyAsync(conn, tx, "statuses", companyId);
                await DeleteByCompanyAsync(conn, tx, "factories", companyId);
                await DeleteByCompanyAsync(conn, tx, "app_modules", companyId);

                await DeleteByCompanyAsync(conn, tx, "session", companyId);
                await DeleteByCompanyAsync(conn, tx, "users", companyId);

                // The companies row is matched on its id column rather than company_id, so it
                // cannot go through DeleteByCompanyAsync.
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
                        DELETE FROM companies
                        WHERE id = $company_id;
                    ";
                    cmd.Parameters.AddWithValue("$company_id", companyId);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                tx.Commit();
            }
            catch
            {
                // A failure in any delete undoes every earlier delete in this purge and the
                // exception goes on to the caller. The attachment folder below is then never
                // touched.
                tx.Rollback();
                throw;
            }

            // The folder is removed only after the commit, so a rolled-back purge leaves the files
            // in place. If Directory.Delete throws, for example on a file held open, the database
            // rows are already gone and the exception reaches the caller.
            var attachmentRoot = AttachmentStoragePath.GetCompanyRoot(companyId);
            if (Directory.Exists(attachmentRoot))
            {
                Directory.Delete(attachmentRoot, recursive: true);
            }
        }

        /// <summary>
        /// Deletes one table's rows for a company inside the caller's transaction. The table name
        /// is spliced into the SQL text because SQLite parameters bind values, not identifiers,
        /// while the company id is bound as $company_id. A table without a company_id column makes
        /// SQLite raise an error here.
        /// </summary>
        private static async Task DeleteByCompanyAsync(
            SqliteConnection conn,
            SqliteTransaction tx,
            string tableName,
            string companyId)
        {
            await using var cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite refuses to execute a command on a connection with a pending
            // transaction unless the command's Transaction is set to it.
            cmd.Transaction = tx;
            cmd.CommandText = $"DELETE FROM {tableName} WHERE company_id = $company_id;";
            cmd.Parameters.AddWithValue("$company_id", companyId);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        // ==========
        // Session
        // - Enforces "single active session" by soft-deleting old sessions.
        // ==========
        public async Task SetActiveSessionFromApiAsync(
            string companyId,
            string userId,
            string accessToken,
            string refreshToken,
            DateTime expiresAtUtc,
            string username,
            string role,
            string displayName)
        {
            // Stores a server-issued login in three steps inside one transaction: it retires any
            // active session, upserts the user with the server's identity, and inserts a new
            // session carrying the company and tokens. Timestamps are whole-second UTC text, so a
            // time of 14:05:09.8 UTC is written as ...T14:05:09Z with the fraction dropped.
            var nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // ToUniversalTime converts Local and Unspecified kinds as if they were local time and
            // leaves Utc unchanged. An expiry of 10:00 Local in a UTC+2 zone is therefore stored
            // as 08:00:00Z.
            var expiresAtUtcText = expiresAtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            // Disposing the transaction without Commit rolls it back. An exception in any of the
            // three steps therefore leaves the previous session active and the users table
            // unchanged.
            using (var tx = conn.BeginTransaction())
            {
                // 1) Soft-delete existing active session(s) (local bookkeeping)
                using (var del = conn.CreateCommand())
                {
                    del.Transaction = tx;
                    // Every non-deleted session row is retired, whatever its company or user, so
                    // after commit the only non-deleted row is the one inserted in step 3.
                    del.CommandText = @"
                    UPDATE session
                    SET deleted_at_utc = $now,
                        updated_at_utc = $now
                    WHERE deleted_at_utc IS NULL;";
                    del.Parameters.AddWithValue("$now", nowUtc);
                    await del.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // 2) Upsert user identity from API (authoritative)
                using (var upsertUserCmd = conn.CreateCommand())
                {
                    upsertUserCmd.Transaction = tx;
                    // On conflict, the existing row keeps its password_hash, created_at_utc,
                    // sync_state and version. A null displayName keeps the stored display name,
                    // and deleted_at_utc is cleared, so a soft-deleted user becomes visible to the
                    // session joins again. New rows get a NULL password_hash, so ValidateUserAsync
                    // can never match them.
                    upsertUserCmd.CommandText = @"
                    INSERT INTO users
                    (
                        id, username, display_name, role, password_hash,
                        created_at_utc, updated_at_utc, deleted_at_utc,
                        sync_state, version
                    )
                    VALUES
                    (
                        $id, $username, $display_name, $role, NULL,
                        $now, $now, NULL,
                        0, 1
                    )
                    ON CONFLICT(id) DO UPDATE SET
                        username = excluded.username,
                        display_name = COALESCE(excluded.display_name, users.display_name),
                        role = excluded.role,
                        updated_at_utc = excluded.updated_at_utc,
                        deleted_at_utc = NULL;
                ";
                    upsertUserCmd.Parameters.AddWithValue("$id", userId);
                    upsertUserCmd.Parameters.AddWithValue("$username", username);
                    // A missing display name is sent as DBNull, which is SQL NULL, and the
                    // COALESCE above turns that into keeping the stored name.
                    upsertUserCmd.Parameters.AddWithValue("$display_name", (object?)displayName ?? DBNull.Value);
                    upsertUserCmd.Parameters.AddWithValue("$role", role);
                    upsertUserCmd.Parameters.AddWithValue("$now", nowUtc);
                    await upsertUserCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // 3) Insert new active session
                using (var insertSessionCmd = conn.CreateCommand())
                {
                    insertSessionCmd.Transaction = tx;
                    insertSessionCmd.CommandText = @"
                    INSERT INTO session
                    (
                        id, company_id, user_id,
                        access_token, refresh_token, expires_at_utc,
                        created_at_utc, updated_at_utc, deleted_at_utc,
                        sync_state, version
                    )
                    VALUES
                    (
                        $id, $company_id, $user_id,
                        $access_token, $refresh_token, $expires_at_utc,
                        $now, $now, NULL,
                        0, 1
                    );";
                    // Each session gets a fresh GUID id, so repeated logins add rows instead of
                    // replacing one, and older rows stay behind as soft-deleted history.
                    insertSessionCmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                    insertSessionCmd.Parameters.AddWithValue("$company_id", companyId);
                    insertSessionCmd.Parameters.AddWithValue("$user_id", userId);
                    insertSessionCmd.Parameters.AddWithValue("$access_token", accessToken);
                    insertSessionCmd.Parameters.AddWithValue("$refresh_token", refreshToken);
                    // The expiry is stored as text in the same whole-second format as the
                    // timestamps.
                    insertSessionCmd.Parameters.AddWithValue("$expires_at_utc", expiresAtUtcText);
                    insertSessionCmd.Parameters.AddWithValue("$now", nowUtc);
                    await insertSessionCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Counts only users that are not soft-deleted, so a database whose users were all
        /// soft-deleted reports false. COUNT(*) always yields one row, which SQLite returns as a
        /// 64-bit integer that Convert.ToInt32 narrows.
        /// </summary>
        public async Task<bool> HasAnyUsersAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT COUNT(*) 
                FROM users 
                WHERE deleted_at_utc IS NULL;
            ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value)
                return false;

            return Convert.ToInt32(result) > 0;
        }

        /// <summary>
        /// True when some non-deleted session row has a user_id. Unlike the user readers below, it
        /// does not join users, so a session pointing to a soft-deleted or absent user still
        /// counts.
        /// </summary>
        public async Task<bool> HasActiveSessionAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            // Active session = not soft-deleted AND has a user_id
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                                        SELECT 1
                                        FROM session
                                        WHERE deleted_at_utc IS NULL
                                          AND user_id IS NOT NULL
                                        LIMIT 1;
                                        ";
                // ExecuteScalar returns null when the query yields no row, and that is how a
                // missing active session is detected.
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return result != null && result != DBNull.Value;
            }
        }
        /// <summary>
        /// Checks a local username and password and returns the user's id, or null when no
        /// non-deleted user matches. The password is compared as a lowercase hex SHA-256 digest, so
        /// the stored password_hash must be in exactly that form. Rows with a NULL password_hash,
        /// such as users created by the two session setters, never match.
        /// </summary>
        public async Task<string?> ValidateUserAsync(string username, string password)
        {
            // hash the password once (local auth)
            var passwordHash = ComputeSha256Hex(password);

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                                    SELECT id
                                    FROM users
                                    WHERE deleted_at_utc IS NULL
                                      AND username = $u
                                      AND password_hash = $ph
                                    LIMIT 1;
                                    ";
                // Username matching follows the column's collation, which in SQLite is
                // case-sensitive unless the schema declares otherwise.
                cmd.Parameters.AddWithValue("$u", username);
                cmd.Parameters.AddWithValue("$ph", passwordHash);

                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (result == null || result == DBNull.Value)
                    return null;

                return result.ToString();
            }
        }

        // sets active session to an already-validated local userId
        public async Task SetActiveSessionAsync(string userId)
        {
            // Follows the same three steps as SetActiveSessionFromApiAsync, but for a local login.
            // The new session carries no company id and no tokens, so GetActiveCompanyIdAsync,
            // GetActiveAccessTokenAsync and GetActiveRefreshTokenAsync return null while it is the
            // active one.
            var nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using (var tx = conn.BeginTransaction())
            {
                // 1) soft-delete existing active session(s)
                await using (var del = conn.CreateCommand())
                {
                    del.Transaction = tx;
                    del.CommandText = @"
                                            UPDATE session
                                            SET deleted_at_utc = $now,
                                                updated_at_utc = $now
                                            WHERE deleted_at_utc IS NULL;
                                            ";
                    del.Parameters.AddWithValue("$now", nowUtc);
                    await del.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // 2) guarantee the user row exists (so session.user_id can be non-null)
                await using (var insertUserCmd = conn.CreateCommand())
                {
                    insertUserCmd.Transaction = tx;
                    // A missing user is created with username set to the id and with NULL display
                    // name, role and password. ON CONFLICT DO NOTHING leaves an existing row
                    // untouched, including its deleted_at_utc. For a soft-deleted user, the
                    // readers that join non-deleted users then find nothing, while
                    // GetSessionUserIdAsync still returns the id.
                    insertUserCmd.CommandText = @"
                                                    INSERT INTO users
                                                    (
                                                        id, username, display_name, role, password_hash,
                                                        created_at_utc, updated_at_utc, deleted_at_utc,
                                                        sync_state, version
                                                    )
                                                    VALUES
                                                    (
                                                        $id, $username, NULL, NULL, NULL,
                                                        $now, $now, NULL,
                                                        0, 1
                                                    )
                                                    ON CONFLICT(id) DO NOTHING;
                                                    ";
                    insertUserCmd.Parameters.AddWithValue("$id", userId);
                    insertUserCmd.Parameters.AddWithValue("$username", userId);
                    insertUserCmd.Parameters.AddWithValue("$now", nowUtc);
                    await insertUserCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // 3) insert new active session
                await using (var insertSessionCmd = conn.CreateCommand())
                {
                    insertSessionCmd.Transaction = tx;
                    // company_id is left out and the token columns are set to NULL, so this row
                    // reads NULL in all four.
                    insertSessionCmd.CommandText = @"
                                            INSERT INTO session
                                            (
                                                id, user_id,
                                                access_token, refresh_token, expires_at_utc,
                                                created_at_utc, updated_at_utc, deleted_at_utc,
                                                sync_state, version
                                            )
                                            VALUES
                                            (
                                                $id, $user_id,
                                                NULL, NULL, NULL,
                                                $now, $now, NULL,
                                                0, 1
                                            );
                                            ";
                    insertSessionCmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                    insertSessionCmd.Parameters.AddWithValue("$user_id", userId);
                    insertSessionCmd.Parameters.AddWithValue("$now", nowUtc);
                    await insertSessionCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes of input as 64 lowercase hex characters,
        /// two per byte: byte 10 gives "0a" and byte 255 gives "ff".
        /// </summary>
        private static string ComputeSha256Hex(string input)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hash = sha.ComputeHash(bytes);

            var sb = new System.Text.StringBuilder(hash.Length * 2);
            for (var i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));

            return sb.ToString();
        }

        /// <summary>
        /// Returns the active user's display name, falling back to the username when display_name
        /// is NULL. An empty display_name string is returned as is, since COALESCE skips only NULL.
        /// It returns an empty string when there is no active session, when the session's user is
        /// missing or soft-deleted, or when both names are NULL.
        /// </summary>
        public async Task<string> GetActiveUserDisplayNameAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                                    SELECT COALESCE(u.display_name, u.username)
                                    FROM session s
                                    JOIN users u ON u.id = s.user_id
                                    WHERE s.deleted_at_utc IS NULL
                                      AND u.deleted_at_utc IS NULL
                                    LIMIT 1;
                                    ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            return result != null && result != DBNull.Value
                ? result.ToString() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Returns the active session's user id only when that user row exists and is not
        /// soft-deleted, and turns a blank id into null. GetSessionUserIdAsync below skips the
        /// users join.
        /// </summary>
        public async Task<string?> GetActiveUserIdAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                        SELECT s.user_id
                        FROM session s
                        JOIN users u ON u.id = s.user_id
                        WHERE s.deleted_at_utc IS NULL
                          AND u.deleted_at_utc IS NULL
                        LIMIT 1;
                        ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value)
                return null;

            var userId = result.ToString();
            return string.IsNullOrWhiteSpace(userId) ? null : userId;
        }

        /// <summary>
        /// Reads user_id straight from the session table without checking users, so it can return
        /// an id whose user row is soft-deleted or absent.
        /// </summary>
        public async Task<string?> GetSessionUserIdAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT user_id
                FROM session
                WHERE deleted_at_utc IS NULL
                  AND user_id IS NOT NULL
                LIMIT 1;
            ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value)
                return null;

            var userId = result.ToString();
            return string.IsNullOrWhiteSpace(userId) ? null : userId;
        }
        /// <summary>
        /// Retires every active session in a single UPDATE. The rows and their token columns stay
        /// in the table, marked deleted, and with no active session the call updates nothing.
        /// </summary>
        public async Task LogoutAsync()
        {
            var nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                                        UPDATE session
                                        SET deleted_at_utc = $now,
                                            updated_at_utc = $now
                                        WHERE deleted_at_utc IS NULL;
                                        ";
                cmd.Parameters.AddWithValue("$now", nowUtc);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Returns the active user's role, or an empty string when the role is NULL, as it is for
        /// users created by SetActiveSessionAsync. It also returns an empty string when no active
        /// session joins to a non-deleted user.
        /// </summary>
        public async Task<string> GetActiveUserRoleAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT COALESCE(u.role, '')
                FROM session s
                JOIN users u ON u.id = s.user_id
                WHERE s.deleted_at_utc IS NULL
                  AND u.deleted_at_utc IS NULL
                LIMIT 1;
            ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            return result != null && result != DBNull.Value ? (result.ToString() ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Returns the access token of a non-deleted session that has one, turning a
        /// whitespace-only value into null. Without ORDER BY, LIMIT 1 takes whichever matching row
        /// SQLite reads first, which is unambiguous while the session setters leave a single active
        /// row.
        /// </summary>
        public async Task<string?> GetActiveAccessTokenAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                                        SELECT access_token
                                        FROM session
                                        WHERE deleted_at_utc IS NULL
                                          AND access_token IS NOT NULL
                                        LIMIT 1;
                                        ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value)
                return null;

            var token = result.ToString();
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }

        /// <summary>
        /// Returns null for sessions created by SetActiveSessionAsync, because those store no
        /// company id.
        /// </summary>
        public async Task<string?> GetActiveCompanyIdAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT company_id
                FROM session
                WHERE deleted_at_utc IS NULL
                  AND company_id IS NOT NULL
                LIMIT 1;
            ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value)
                return null;

            var value = result.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        /// <summary>
        /// When several active rows hold a refresh token, the most recently updated one wins. The
        /// fixed-width UTC text sorts chronologically as plain strings, so ...T09:59:59Z orders
        /// before ...T10:00:00Z.
        /// </summary>
        public async Task<string?> GetActiveRefreshTokenAsync()
        {
            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT refresh_token
                FROM session
                WHERE deleted_at_utc IS NULL
                  AND refresh_token IS NOT NULL
                ORDER BY updated_at_utc DESC
                LIMIT 1;
            ";

            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            if (result == null || result == DBNull.Value)
                return null;

            var token = result.ToString();
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        public async Task<List<StatusRow>> GetStatusesAsync(string companyId)
        {
            var result = new List<StatusRow>();

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT
                    id,
                    company_id,
                    entity_type,
                    scope,
                    code,
                    name,
                    description,
                    is_active
                FROM statuses
                WHERE company_id = @company_id
                  AND deleted_at_utc IS NULL
                ORDER BY entity_type, scope, code;";

            cmd.Parameters.AddWithValue("@company_id", companyId);

            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Columns 0 to 5 are read with GetString, which throws on NULL, so those columns
                // must hold values; only description may be NULL, and it becomes "". is_active
                // counts as true only when it equals 1, so a stored 2 or -1 reads as false.
                result.Add(new StatusRow
                {
                    Id = reader.GetString(0),
                    CompanyId = reader.GetString(1),
                    EntityType = reader.GetString(2),
                    Scope = reader.GetString(3),
                    Code = reader.GetString(4),
                    Name = reader.GetString(5),
                    Description = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    IsActive = reader.GetInt32(7) == 1
                });
            }

            return result;
        }
        /// <summary>
        /// Marks one status deleted by its id without checking the company, after which
        /// GetStatusesAsync leaves it out. A blank id returns before any connection opens, and an
        /// unknown id updates nothing. Calling it again on the same status moves the deletion time
        /// forward.
        /// </summary>
        public async Task SoftDeleteStatusLocalAsync(string statusId)
        {
            if (string.IsNullOrWhiteSpace(statusId))
                return;

            // The "o" format gives round-trip UTC text with seven fractional digits and a trailing
            // Z, unlike the whole-second format written by the session methods.
            var nowUtc = DateTime.UtcNow.ToString("o");

            using var conn = OpenConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                                        UPDATE statuses
                                        SET deleted_at_utc = @now,
                                            updated_at_utc = @now
                                        WHERE id = @id;
                                        ";
            cmd.Parameters.AddWithValue("@now", nowUtc);
            cmd.Parameters.AddWithValue("@id", statusId);

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }
}
