/*
 * Builds the local SQLite schema for a partial DatabaseService class and adds one column to an
 * existing table when it is missing. GetCreateTableSql yields the CREATE TABLE statements first,
 * with the statements from GetTransportCreateTableSql spliced in after tickets. It then yields the
 * CREATE INDEX statements, so a caller running them in sequence never indexes a table that does
 * not exist yet. Every statement uses IF NOT EXISTS, so the whole list can be replayed on an
 * existing database without error, but tables already present are left unchanged. For that reason
 * EnsureSessionCompanyIdColumnAsync reads session's columns and adds company_id with ALTER TABLE
 * when it is absent.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace Fennorio.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Iterator with no parameters and no connection: nothing runs until a caller enumerates
        /// it, and each string is produced on demand in written order. Running the statements, any
        /// transaction around them and error handling are left to the caller. Each table spelled
        /// out here carries the same bookkeeping columns: TEXT UTC created and updated timestamps,
        /// a nullable deleted_at_utc, sync_state and version.
        /// </summary>
        private static IEnumerable<string> GetCreateTableSql()
        {
            // Only the two timestamps are NOT NULL without a default, so every insert into
            // companies must supply created_at_utc and updated_at_utc itself; name and code may be
            // NULL.
            yield return @"
        CREATE TABLE IF NOT EXISTS companies (
            id               TEXT PRIMARY KEY,
            name             TEXT,
            code             TEXT,
            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1
        );
    ";

            // username is the only required business column, and no index in this list makes it
            // unique, so the database itself accepts duplicate usernames. password_hash is
            // nullable, so a user row can exist with no stored hash.
            yield return @"
        CREATE TABLE IF NOT EXISTS users (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,                 -- future sync (nullable)
            username         TEXT NOT NULL,
            display_name     TEXT,
            role             TEXT,
            password_hash    TEXT,                 -- важно: използва се при login/creation

            -- доп. полета (V1/MySQL), но локално са optional (device-friendly)
            email            TEXT,
            phone            TEXT,
            first_name       TEXT,
            last_name        TEXT,
            address          TEXT,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1
        );
    ";

            // session already declares company_id, so a fresh database gets the column from this
            // statement. When a session table exists without it, IF NOT EXISTS skips this
            // statement entirely and only EnsureSessionCompanyIdColumnAsync adds the column.
            yield return @"
        CREATE TABLE IF NOT EXISTS session (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,
            user_id          TEXT,
            access_token     TEXT,
            refresh_token    TEXT,
            expires_at_utc   TEXT,
            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,
            FOREIGN KEY (user_id) REFERENCES users(id)
        );
    ";

            // statuses is the one table here whose company_id is NOT NULL. That matters for
            // uq_statuses_company_entity_scope_code, because SQLite treats NULLs as distinct in a
            // unique index; a required company keeps that uniqueness effective. entity_type and
            // scope are free TEXT, and nothing limits them to the values named in the inline
            // comments.
            yield return @"
                               CREATE TABLE IF NOT EXISTS statuses (
                            id               TEXT PRIMARY KEY,
                            company_id       TEXT NOT NULL,

                            entity_type      TEXT NOT NULL,   -- plant / line / module
                            scope            TEXT NOT NULL,   -- template / asset
                            code             TEXT NOT NULL,   -- stable key, e.g. ACTIVE
                            name             TEXT NOT NULL,   -- display name
                            description      TEXT,
                            is_active        INTEGER NOT NULL DEFAULT 1,

                            created_at_utc   TEXT NOT NULL,
                            updated_at_utc   TEXT NOT NULL,
                            deleted_at_utc   TEXT,
                            sync_state       INTEGER NOT NULL DEFAULT 0,
                            version          INTEGER NOT NULL DEFAULT 1
                        );
                            ";
            yield return @"
                    CREATE TABLE IF NOT EXISTS plants (
                    id               TEXT PRIMARY KEY,
                    company_id       TEXT,            -- future sync (nullable)

                    factory_id       TEXT,            -- nullable (unassigned)

                    code             TEXT,
                    name             TEXT NOT NULL,
                    description      TEXT,

                    is_template      INTEGER NOT NULL DEFAULT 0,
                    status_id        TEXT,

                    created_at_utc   TEXT NOT NULL,
                    updated_at_utc   TEXT NOT NULL,
                    deleted_at_utc   TEXT,
                    sync_state       INTEGER NOT NULL DEFAULT 0,
                    version          INTEGER NOT NULL DEFAULT 1,

                    FOREIGN KEY (factory_id) REFERENCES factories(id),
                    FOREIGN KEY (status_id) REFERENCES statuses(id)
                );
            ";

            // lines sits below plants through plant_id, giving the chain plant to line to module.
            // A NULL plant_id is allowed and is not checked against plants. is_template is an
            // INTEGER 0/1 flag that defaults to 0.
            yield return @"
    CREATE TABLE IF NOT EXISTS lines (
        id               TEXT PRIMARY KEY,
        company_id       TEXT,            -- future sync (nullable)

        plant_id         TEXT,            -- nullable (unassigned / in transit)
        code             TEXT,
        name             TEXT NOT NULL,
        description      TEXT,

        is_template      INTEGER NOT NULL DEFAULT 0,
        status_id        TEXT,

        created_at_utc   TEXT NOT NULL,
        updated_at_utc   TEXT NOT NULL,
        deleted_at_utc   TEXT,
        sync_state       INTEGER NOT NULL DEFAULT 0,
        version          INTEGER NOT NULL DEFAULT 1,

        FOREIGN KEY (plant_id) REFERENCES plants(id),
        FOREIGN KEY (status_id) REFERENCES statuses(id)
    );
";

            // modules hang off lines through a nullable line_id, so a module row can exist with no
            // line at all. Its status_id points into the same statuses table as plants and lines.
            yield return @"
                        CREATE TABLE IF NOT EXISTS modules (
                            id               TEXT PRIMARY KEY,
                            company_id       TEXT,            -- future sync (nullable)

                            line_id          TEXT,            -- nullable (in stock / unassigned)
                            code             TEXT,
                            name             TEXT NOT NULL,
                            description      TEXT,

                            is_template      INTEGER NOT NULL DEFAULT 0,
                            status_id        TEXT,

                            created_at_utc   TEXT NOT NULL,
                            updated_at_utc   TEXT NOT NULL,
                            deleted_at_utc   TEXT,
                            sync_state       INTEGER NOT NULL DEFAULT 0,
                            version          INTEGER NOT NULL DEFAULT 1,

                            FOREIGN KEY (line_id) REFERENCES lines(id),
                            FOREIGN KEY (status_id) REFERENCES statuses(id)
                        );
                    ";

            // severity is a plain INTEGER that defaults to 0, with no range constraint in the
            // schema; issue_types has no foreign keys of its own.
            yield return @"
                            CREATE TABLE IF NOT EXISTS issue_types (
                                id               TEXT PRIMARY KEY,
                                company_id       TEXT,            -- future sync (nullable)

                                code             TEXT,
                                name             TEXT NOT NULL,
                                description      TEXT,
                                severity         INTEGER NOT NULL DEFAULT 0,

                                created_at_utc   TEXT NOT NULL,
                                updated_at_utc   TEXT NOT NULL,
                                deleted_at_utc   TEXT,
                                sync_state       INTEGER NOT NULL DEFAULT 0,
                                version          INTEGER NOT NULL DEFAULT 1
                            );
                        ";

            // client_local_id is required and forms a unique pair with company_id in
            // ux_tickets_company_client_local, while server_id stays NULL until a server value is
            // stored. sync_state defaults to 1 here instead of the usual 0, so a ticket inserted
            // without an explicit sync_state starts in the state the inline comment calls Pending.
            // factory_id and team_id have no foreign key.
            yield return @"
        CREATE TABLE IF NOT EXISTS tickets (
    id               TEXT PRIMARY KEY,
    company_id       TEXT,            -- future sync (nullable)

    -- sync identity (offline-first)
    server_id        TEXT,            -- nullable до sync
    client_local_id  TEXT NOT NULL,   -- idempotency key (local)

    plant_id         TEXT,
    line_id          TEXT,
    module_id        TEXT,
    issue_type_id    TEXT,

    title            TEXT,
    description      TEXT,
    status           INTEGER NOT NULL DEFAULT 0,
    priority         INTEGER NOT NULL DEFAULT 0,

    created_by_user_id   TEXT,
    assigned_to_user_id  TEXT,

    -- V1/MySQL additions (optional локално засега)
    factory_id       TEXT,
    team_id          TEXT,

    created_at_utc   TEXT NOT NULL,
    updated_at_utc   TEXT NOT NULL,
    deleted_at_utc   TEXT,

    -- IMPORTANT: new локален тикет = Pending
    sync_state       INTEGER NOT NULL DEFAULT 1,
    version          INTEGER NOT NULL DEFAULT 1,

    FOREIGN KEY (plant_id) REFERENCES plants(id),
    FOREIGN KEY (line_id) REFERENCES lines(id),
    FOREIGN KEY (module_id) REFERENCES modules(id),
    FOREIGN KEY (issue_type_id) REFERENCES issue_types(id),
    FOREIGN KEY (created_by_user_id) REFERENCES users(id),
    FOREIGN KEY (assigned_to_user_id) REFERENCES users(id)
);
    ";

            // Statements from GetTransportCreateTableSql are passed through unchanged at this
            // point. They run after every table above and before attachments and every index.
            foreach (var sql in GetTransportCreateTableSql()){
                yield return sql;
            }

            // ticket_id is required and points at tickets. client_local_id is unique across the
            // whole table through uq_attachments_client_local_id, with no company in the key. Like
            // tickets, sync_state defaults to 1, and retry_count and last_error sit beside it for
            // upload retries.
            yield return @"
        CREATE TABLE IF NOT EXISTS attachments (
    id               TEXT PRIMARY KEY,
    company_id       TEXT,            -- future sync (nullable)

    ticket_id        TEXT NOT NULL,
    created_by_user_id  TEXT,
    file_name        TEXT,
    content_type     TEXT,

    -- device-friendly
    local_path       TEXT,
    remote_url       TEXT,

    -- server-friendly
    storage_path     TEXT,

    -- sync identity (offline-first)
    server_id        TEXT,            -- nullable до pull-confirm
    client_local_id  TEXT NOT NULL,   -- idempotency key за upload

    sha256           TEXT,
    size_bytes       INTEGER NOT NULL DEFAULT 0,

    created_at_utc   TEXT NOT NULL,
    updated_at_utc   TEXT NOT NULL,
    deleted_at_utc   TEXT,

    -- IMPORTANT: new локален attachment = Pending
    sync_state       INTEGER NOT NULL DEFAULT 1,
    retry_count      INTEGER NOT NULL DEFAULT 0,
    last_error       TEXT,

    version          INTEGER NOT NULL DEFAULT 1,

    FOREIGN KEY (ticket_id) REFERENCES tickets(id)
);
    ";

            // One row per queued operation: entity_type and entity_id name the target, operation
            // names the action, and payload_json carries its data. attempt_count, last_error and
            // next_try_at_utc hold retry bookkeeping. next_try_at_utc is nullable, so a row can
            // have no scheduled retry time.
            yield return @"
        CREATE TABLE IF NOT EXISTS sync_queue (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            entity_type      TEXT NOT NULL,
            entity_id        TEXT NOT NULL,
            operation        TEXT NOT NULL,   -- e.g. UPSERT / DELETE
            payload_json     TEXT,
            attempt_count    INTEGER NOT NULL DEFAULT 0,
            last_error       TEXT,
            next_try_at_utc  TEXT,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1
        );
    ";

            // key is UNIQUE over the whole table regardless of company_id, so one database file
            // holds each key once. For example, a second plain INSERT with an existing key fails
            // with a constraint error unless the statement uses an upsert form.
            yield return @"
        CREATE TABLE IF NOT EXISTS sync_meta (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            key              TEXT NOT NULL UNIQUE,
            value            TEXT,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1
        );
    ";

            // factories is the parent of plants, teams, user_factories and on_call_assignments;
            // only name is required among its business columns.
            yield return @"
        CREATE TABLE IF NOT EXISTS factories (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            code             TEXT,
            name             TEXT NOT NULL,
            description      TEXT,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1
        );
    ";

            // code and name are required. Uniqueness of code is per company through
            // ux_app_modules_company_code. sort_order and is_enabled default to 0 and 1, so a new
            // row is enabled and sorts with the other zero-order rows.
            yield return @"
        CREATE TABLE IF NOT EXISTS app_modules (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,

            code             TEXT NOT NULL,
            name             TEXT NOT NULL,
            description      TEXT,
            sort_order       INTEGER NOT NULL DEFAULT 0,
            is_enabled       INTEGER NOT NULL DEFAULT 1,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1
        );
    ";

            // Links users to app_modules. Because can_view defaults to 1 and can_admin to 0, a row
            // inserted with only the two ids grants view and not admin.
            yield return @"
        CREATE TABLE IF NOT EXISTS user_app_modules (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,

            user_id          TEXT NOT NULL,
            app_module_id    TEXT NOT NULL,

            can_view         INTEGER NOT NULL DEFAULT 1,
            can_admin        INTEGER NOT NULL DEFAULT 0,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (user_id) REFERENCES users(id),
            FOREIGN KEY (app_module_id) REFERENCES app_modules(id)
        );
    ";

            // end_at_utc is nullable, so an assignment can be open-ended. start and end are TEXT,
            // so ordering and range checks compare strings and follow time order only if every
            // writer uses one fixed-width format. role is free TEXT.
            yield return @"
        CREATE TABLE IF NOT EXISTS on_call_assignments (
            id                   TEXT PRIMARY KEY,
            client_local_id      TEXT NOT NULL,
            company_id           TEXT,            -- future sync (nullable)

            factory_id           TEXT,
            user_id              TEXT NOT NULL,
            role                 TEXT NOT NULL,   -- Global / Combinate / Electrician / Mechanic

            start_at_utc         TEXT NOT NULL,
            end_at_utc           TEXT,

            created_by_user_id   TEXT,
            updated_by_user_id   TEXT,

            created_at_utc       TEXT NOT NULL,
            updated_at_utc       TEXT NOT NULL,
            deleted_at_utc       TEXT,
            sync_state           INTEGER NOT NULL DEFAULT 0,
            version              INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (factory_id) REFERENCES factories(id),
            FOREIGN KEY (user_id) REFERENCES users(id),
            FOREIGN KEY (created_by_user_id) REFERENCES users(id),
            FOREIGN KEY (updated_by_user_id) REFERENCES users(id)
        );
    ";

            // factory_id is optional, so a team can exist without a factory; name is the only
            // required business column.
            yield return @"
        CREATE TABLE IF NOT EXISTS teams (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            factory_id       TEXT,            -- optional (team може да е на ниво company)
            code             TEXT,
            name             TEXT NOT NULL,
            description      TEXT,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (factory_id) REFERENCES factories(id)
        );
    ";

            // Join table between teams and users. No unique index covers the (team_id, user_id)
            // pair, so the schema accepts the same membership twice.
            yield return @"
        CREATE TABLE IF NOT EXISTS team_members (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            team_id          TEXT NOT NULL,
            user_id          TEXT NOT NULL,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (team_id) REFERENCES teams(id),
            FOREIGN KEY (user_id) REFERENCES users(id)
        );
    ";

            // Join table between users and factories; as with team_members, no index rejects a
            // duplicate (user_id, factory_id) pair.
            yield return @"
        CREATE TABLE IF NOT EXISTS user_factories (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            user_id          TEXT NOT NULL,
            factory_id       TEXT NOT NULL,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (user_id) REFERENCES users(id),
            FOREIGN KEY (factory_id) REFERENCES factories(id)
        );
    ";

            // Join table between tickets and teams; both ids are required and checked as foreign
            // keys, and no unique index covers the pair.
            yield return @"
        CREATE TABLE IF NOT EXISTS ticket_teams (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            ticket_id        TEXT NOT NULL,
            team_id          TEXT NOT NULL,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (ticket_id) REFERENCES tickets(id),
            FOREIGN KEY (team_id) REFERENCES teams(id)
        );
    ";

            // Records when a user saw a ticket; seen_at_utc is required and kept separate from the
            // row's own created and updated timestamps.
            yield return @"
        CREATE TABLE IF NOT EXISTS ticket_seen (
            id               TEXT PRIMARY KEY,
            company_id       TEXT,            -- future sync (nullable)

            ticket_id        TEXT NOT NULL,
            user_id          TEXT NOT NULL,
            seen_at_utc      TEXT NOT NULL,   -- server-only по план, но локално го пазим като поле

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (ticket_id) REFERENCES tickets(id),
            FOREIGN KEY (user_id) REFERENCES users(id)
        );
    ";

            // Unlike tickets, attachments and notes, client_local_id here is nullable and has no
            // unique index. occurred_at_utc is required and separate from created_at_utc, so the
            // event time can differ from when the row was written.
            yield return @"
        CREATE TABLE IF NOT EXISTS ticket_activity (
            id               TEXT PRIMARY KEY,
            client_local_id  TEXT,
            company_id       TEXT,            -- future sync (nullable)

            ticket_id        TEXT NOT NULL,
            activity_type    TEXT NOT NULL,
            payload_json     TEXT,
            user_id          TEXT,
            occurred_at_utc  TEXT NOT NULL,

            created_at_utc   TEXT NOT NULL,
            updated_at_utc   TEXT NOT NULL,
            deleted_at_utc   TEXT,
            sync_state       INTEGER NOT NULL DEFAULT 0,
            version          INTEGER NOT NULL DEFAULT 1,

            FOREIGN KEY (ticket_id) REFERENCES tickets(id),
            FOREIGN KEY (user_id) REFERENCES users(id)
        );
    ";

            // entity_type and entity_id can point at a row in any of several tables, so entity_id
            // has no foreign key and nothing checks that the target exists. Only
            // created_by_user_id is checked against users. Lookups by target go through
            // idx_notes_entity.
            yield return @"
    CREATE TABLE IF NOT EXISTS notes (
        id                 TEXT PRIMARY KEY,
        client_local_id    TEXT NOT NULL,
        company_id         TEXT,            -- future sync (nullable)

        entity_type        TEXT NOT NULL,   -- ticket/factory/team/issue_type/plant/line/module
        entity_id          TEXT NOT NULL,
        content            TEXT NOT NULL,
        created_by_user_id TEXT,

        created_at_utc     TEXT NOT NULL,
        updated_at_utc     TEXT NOT NULL,
        deleted_at_utc     TEXT,
        sync_state         INTEGER NOT NULL DEFAULT 0,
        version            INTEGER NOT NULL DEFAULT 1,

        FOREIGN KEY (created_by_user_id) REFERENCES users(id)
    );
";

            // The index section starts here, after every CREATE TABLE, because CREATE INDEX on a
            // table that does not exist fails. This index on notes.client_local_id is not unique.
            yield return @"CREATE INDEX IF NOT EXISTS idx_notes_client_local_id ON notes(client_local_id);";

            // SQLite does not index foreign key columns on its own. These indexes serve child
            // lookups such as all lines of one plant, all plants of one factory or all modules of
            // one line.
            yield return @"CREATE INDEX IF NOT EXISTS idx_lines_plant_id ON lines(plant_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_plants_factory_id ON plants(factory_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_modules_line_id ON modules(line_id);";

            // Status foreign keys get the same treatment, so finding every plant, line or module
            // that uses one status does not scan the table.
            yield return @"CREATE INDEX IF NOT EXISTS idx_plants_status_id ON plants(status_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_lines_status_id ON lines(status_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_modules_status_id ON modules(status_id);";
            // Serves queries that list statuses by company, entity_type and scope. Its columns are
            // also the leading columns of the unique index on the next line.
            yield return @"CREATE INDEX IF NOT EXISTS idx_statuses_company_entity_scope ON statuses(company_id, entity_type, scope);";
            // Rejects a second status with the same company, entity_type, scope and code. For
            // example, two rows for one company with entity_type plant, scope template and the
            // same code fail on the second insert, while the same code under scope asset is
            // accepted.
            yield return @"CREATE UNIQUE INDEX IF NOT EXISTS uq_statuses_company_entity_scope_code ON statuses(company_id, entity_type, scope, code);";

            // Ticket filtering by status and ordering by update time; updated_at_utc is TEXT, so
            // sorting is by string comparison.
            yield return @"CREATE INDEX IF NOT EXISTS idx_tickets_status ON tickets(status);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_tickets_updated_at ON tickets(updated_at_utc);";
            // Lets all attachments of one ticket be found without a table scan.
            yield return @"CREATE INDEX IF NOT EXISTS idx_attachments_ticket_id ON attachments(ticket_id);";
            // Lets the queue be read by retry time; rows with NULL next_try_at_utc are in the
            // index too and sort first in ascending order.
            yield return @"CREATE INDEX IF NOT EXISTS idx_sync_queue_next_try ON sync_queue(next_try_at_utc);";

            // --- sync / company-ready indexes ---
            // sync = pending upload sort
            yield return @"CREATE INDEX IF NOT EXISTS idx_sync_queue_pending ON sync_queue(sync_state, deleted_at_utc, created_at_utc);";

            // company_id = бъдещ фильтър за server/multi-tenant
            yield return @"CREATE INDEX IF NOT EXISTS idx_users_company_id ON users(company_id);";
            // Per-table company_id indexes follow; each covers filtering one table by company.
            yield return @"CREATE INDEX IF NOT EXISTS idx_plants_company_id ON plants(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_lines_company_id ON lines(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_modules_company_id ON modules(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_issue_types_company_id ON issue_types(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_tickets_company_id ON tickets(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_attachments_company_id ON attachments(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_sync_queue_company_id ON sync_queue(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_sync_meta_company_id ON sync_meta(company_id);";

            yield return @"CREATE INDEX IF NOT EXISTS idx_factories_company_id ON factories(company_id);";
            // factory name index serves lookups and ordering by name; it is not unique, so two
            // factories may share a name.
            yield return @"CREATE INDEX IF NOT EXISTS idx_factories_name ON factories(name);";

            yield return @"CREATE INDEX IF NOT EXISTS idx_teams_company_id ON teams(company_id);";
            // teams are indexed by factory for listing a factory's teams and by name for search;
            // neither index is unique.
            yield return @"CREATE INDEX IF NOT EXISTS idx_teams_factory_id ON teams(factory_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_teams_name ON teams(name);";

            // Both sides of team_members are indexed so members of a team and teams of a user are
            // each found by index.
            yield return @"CREATE INDEX IF NOT EXISTS idx_team_members_team_id ON team_members(team_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_team_members_user_id ON team_members(user_id);";

            // Same two-sided indexing for user_factories, for factories of a user and users of a
            // factory.
            yield return @"CREATE INDEX IF NOT EXISTS idx_user_factories_user_id ON user_factories(user_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_user_factories_factory_id ON user_factories(factory_id);";

            // Two-sided indexing for ticket_teams, for teams on a ticket and tickets of a team.
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_teams_ticket_id ON ticket_teams(ticket_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_teams_team_id ON ticket_teams(team_id);";

            // ticket_seen is indexed by ticket, by user and by seen time, for who saw a ticket,
            // what a user saw and time-ordered reads.
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_seen_ticket_id ON ticket_seen(ticket_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_seen_user_id ON ticket_seen(user_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_seen_seen_at ON ticket_seen(seen_at_utc);";

            // ticket_activity is indexed by ticket, event time and user, so a ticket's history and
            // a user's actions are each read by index.
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_activity_ticket_id ON ticket_activity(ticket_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_activity_occurred_at ON ticket_activity(occurred_at_utc);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_ticket_activity_user_id ON ticket_activity(user_id);";

            // Composite (entity_type, entity_id) matches the pair notes use to point at their
            // target; created_at_utc supports time ordering.
            yield return @"CREATE INDEX IF NOT EXISTS idx_notes_entity ON notes(entity_type, entity_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_notes_created_at ON notes(created_at_utc);";

            // синк/пулл да е бърз
            yield return @"CREATE INDEX IF NOT EXISTS idx_tickets_server_id ON tickets(server_id);";

            // on_call_assignments indexes cover company, factory, user, role, time range, update
            // time, deletion marker and client_local_id.
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_company_id ON on_call_assignments(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_factory_id ON on_call_assignments(factory_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_user_id ON on_call_assignments(user_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_role ON on_call_assignments(role);";
            // The composite index can filter on start_at_utc alone or on start then end;
            // end_at_utc alone cannot use it because it is not the leading column.
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_start_end ON on_call_assignments(start_at_utc, end_at_utc);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_updated ON on_call_assignments(updated_at_utc);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_deleted ON on_call_assignments(deleted_at_utc);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_on_call_assignments_client_local_id ON on_call_assignments(client_local_id);";

            // Rejects a second assignment with the same company and client_local_id. Because
            // SQLite treats NULLs as distinct here, rows whose company_id is NULL are not checked
            // against each other.
            yield return @"CREATE UNIQUE INDEX IF NOT EXISTS ux_on_call_assignments_company_client_local ON on_call_assignments(company_id, client_local_id);";
            // Идемпотентен Ticket: 1 локален запис = 1 сървър запис
            yield return @"CREATE UNIQUE INDEX IF NOT EXISTS ux_tickets_company_client_local ON tickets(company_id, client_local_id);";

            // бърз outbox/pull за тикети
            yield return @"CREATE INDEX IF NOT EXISTS ix_tickets_company_sync_updated ON tickets(company_id, sync_state, updated_at_utc);";

            // server_id lookup for attachments, plus the table-wide unique client_local_id that
            // rejects a second attachment with the same key in any company.
            yield return @"CREATE INDEX IF NOT EXISTS idx_attachments_server_id ON attachments(server_id);";
            yield return @"CREATE UNIQUE INDEX IF NOT EXISTS uq_attachments_client_local_id ON attachments(client_local_id);";

            // app_modules indexes cover company, code, display order, enabled flag and deletion
            // marker for menu-style listing.
            yield return @"CREATE INDEX IF NOT EXISTS idx_app_modules_company_id ON app_modules(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_app_modules_code ON app_modules(code);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_app_modules_sort_order ON app_modules(sort_order);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_app_modules_enabled ON app_modules(is_enabled);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_app_modules_deleted ON app_modules(deleted_at_utc);";
            // One code per company; as with the other company-keyed unique indexes, rows with NULL
            // company_id do not collide with each other.
            yield return @"CREATE UNIQUE INDEX IF NOT EXISTS ux_app_modules_company_code ON app_modules(company_id, code);";

            // user_app_modules indexes cover company, user, module and deletion marker for
            // permission lookups.
            yield return @"CREATE INDEX IF NOT EXISTS idx_user_app_modules_company_id ON user_app_modules(company_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_user_app_modules_user_id ON user_app_modules(user_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_user_app_modules_app_module_id ON user_app_modules(app_module_id);";
            yield return @"CREATE INDEX IF NOT EXISTS idx_user_app_modules_deleted ON user_app_modules(deleted_at_utc);";
            // One permission row per company, user and module; a second grant for the same three
            // values fails unless the write updates the existing row.
            yield return @"CREATE UNIQUE INDEX IF NOT EXISTS ux_user_app_modules_company_user_module ON user_app_modules(company_id, user_id, app_module_id);";
        }

        // MIGRATION: session.company_id (за да има активна фирма/тенанн за сървър и локална изолация)
        private static async Task EnsureSessionCompanyIdColumnAsync(SqliteConnection conn)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(session);";

            await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

            // Stays false unless a matching column row is found; the ALTER below depends only on
            // this flag.
            bool hasCompanyId = false;
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Ordinal 1 is the column name; ordinal 0 is the column index cid.
                var colName = reader.GetString(1); // name
                // Compared case-insensitively because SQLite column names are case-insensitive, so
                // a column stored as Company_Id counts as present.
                if (string.Equals(colName, "company_id", StringComparison.OrdinalIgnoreCase))
                {
                    hasCompanyId = true;
                    // Stops reading once the column is found; the remaining rows are not needed.
                    break;
                }
            }

            if (!hasCompanyId)
            {
                await using var alter = conn.CreateCommand();
                // Adds a nullable TEXT column with no default, so every existing session row reads
                // company_id as NULL until it is written.
                alter.CommandText = "ALTER TABLE session ADD COLUMN company_id TEXT;";
                await alter.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
    }
}
