namespace Lanmedor.Queue.Migrations;

/// <summary>
/// The <c>queue.db</c> schema target and the ordered forward steps that reach it from an
/// empty database.
/// </summary>
/// <remarks>
/// Step ordering is an architectural contract; there are no down steps.
/// </remarks>
internal static class QueueSchema
{
    /// <summary>The schema version this binary expects; <c>PRAGMA user_version</c>.</summary>
    public const int TargetVersion = 3;

    /// <summary>
    /// Runs on an empty database, which has user_version 0, and creates every base table in one
    /// command inside the step transaction, so if a statement throws, nothing is committed. UNIQUE
    /// (claim_id) and UNIQUE (company_id, idempotency_key) make a second insert of the same claim,
    /// or of the same key for the same company, fail with a constraint error. In SQLite, the ON
    /// DELETE CASCADE from axis_state to outbound_item only takes effect when foreign key
    /// enforcement is on for the connection. CHECK (id = 1) limits update_state to a single row.
    /// All timestamps are stored as TEXT.
    /// </summary>
    private const string V1Sql = """
        CREATE TABLE outbound_item (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            claim_id            TEXT NOT NULL,
            company_id          TEXT NOT NULL,
            module_id           TEXT NOT NULL,
            dic                 TEXT NOT NULL,
            erp_document_id     TEXT NOT NULL,
            invoice_number      TEXT NOT NULL,
            idempotency_key     TEXT NOT NULL,
            xml_file_name       TEXT NOT NULL,
            document_id         TEXT NULL,
            invoice_uuid        TEXT NULL,
            status              TEXT NOT NULL,
            transient_attempts  INTEGER NOT NULL DEFAULT 0,
            next_attempt_at_utc TEXT NULL,
            last_error_code     TEXT NULL,
            created_at_utc      TEXT NOT NULL,
            updated_at_utc      TEXT NOT NULL,
            completed_at_utc    TEXT NULL,
            UNIQUE (claim_id),
            UNIQUE (company_id, idempotency_key)
        );
        CREATE INDEX idx_outbound_item_status ON outbound_item (status);
        CREATE INDEX idx_outbound_item_completed ON outbound_item (completed_at_utc);

        CREATE TABLE axis_state (
            outbound_item_id       INTEGER NOT NULL REFERENCES outbound_item (id) ON DELETE CASCADE,
            axis                    TEXT NOT NULL,
            state                   TEXT NOT NULL,
            confirmed_by_recipient  INTEGER NOT NULL DEFAULT 0,
            sequence                INTEGER NOT NULL,
            updated_at_utc          TEXT NOT NULL,
            PRIMARY KEY (outbound_item_id, axis)
        );

        CREATE TABLE status_outbox (
            id                     INTEGER PRIMARY KEY AUTOINCREMENT,
            status_event_id        TEXT NOT NULL UNIQUE,
            company_id             TEXT NOT NULL,
            branch_module_id       TEXT NOT NULL,
            branch_dic              TEXT NOT NULL,
            kind                    TEXT NOT NULL,
            direction               TEXT NULL,
            mode                    TEXT NOT NULL,
            erp_document_id         TEXT NULL,
            invoice_number          TEXT NULL,
            idempotency_key         TEXT NULL,
            document_id             TEXT NULL,
            invoice_uuid            TEXT NULL,
            axis                    TEXT NULL,
            state                   TEXT NULL,
            confirmed_by_recipient  INTEGER NOT NULL DEFAULT 0,
            reason_code             TEXT NULL,
            reason_label_sk         TEXT NULL,
            reason_label_en         TEXT NULL,
            occurred_at_utc         TEXT NULL,
            observed_at_utc         TEXT NOT NULL,
            sequence                INTEGER NOT NULL,
            created_at_utc          TEXT NOT NULL,
            written_at_utc          TEXT NULL
        );
        CREATE INDEX idx_status_outbox_pending ON status_outbox (written_at_utc);

        CREATE TABLE inbound_item (
            id                      INTEGER PRIMARY KEY AUTOINCREMENT,
            company_id              TEXT NOT NULL,
            document_id             TEXT NOT NULL,
            transmission_id         TEXT NULL,
            sender_participant_id   TEXT NULL,
            receiver_participant_id TEXT NULL,
            content_sha256          TEXT NULL,
            module_id               TEXT NOT NULL,
            dic                     TEXT NOT NULL,
            issue_date               TEXT NULL,
            year_source              TEXT NOT NULL,
            invoice_number           TEXT NULL,
            xml_file_name            TEXT NOT NULL,
            status                   TEXT NOT NULL,
            received_at_utc          TEXT NOT NULL,
            stored_at_utc            TEXT NULL,
            acknowledged_at_utc      TEXT NULL,
            completed_at_utc         TEXT NULL,
            UNIQUE (company_id, document_id)
        );
        CREATE INDEX idx_inbound_item_completed ON inbound_item (completed_at_utc);

        CREATE TABLE quarantine_item (
            id                       INTEGER PRIMARY KEY AUTOINCREMENT,
            leasing_company_id       TEXT NOT NULL,
            document_id              TEXT NOT NULL,
            transmission_id          TEXT NULL,
            sender_participant_id    TEXT NULL,
            receiver_participant_id  TEXT NULL,
            content_sha256           TEXT NULL,
            reason_code              TEXT NOT NULL,
            status                   TEXT NOT NULL,
            quarantined_at_utc       TEXT NOT NULL,
            resolved_at_utc          TEXT NULL,
            UNIQUE (leasing_company_id, document_id)
        );
        CREATE INDEX idx_quarantine_item_status ON quarantine_item (status);

        CREATE TABLE company_cursor (
            company_id     TEXT NOT NULL,
            lane           TEXT NOT NULL,
            cursor_value   TEXT NULL,
            updated_at_utc TEXT NOT NULL,
            PRIMARY KEY (company_id, lane)
        );

        CREATE TABLE warning_state (
            company_id           TEXT NOT NULL,
            reason_code          TEXT NOT NULL,
            sequence             INTEGER NOT NULL DEFAULT 0,
            last_observed_at_utc TEXT NULL,
            last_warned_at_utc   TEXT NULL,
            PRIMARY KEY (company_id, reason_code)
        );

        CREATE TABLE update_state (
            id                        INTEGER PRIMARY KEY CHECK (id = 1),
            current_manifest_version  TEXT NULL,
            staged_file_path          TEXT NULL,
            staged_sha256             TEXT NULL,
            postpone_count            INTEGER NOT NULL DEFAULT 0,
            last_postponed_at_utc     TEXT NULL,
            last_checked_at_utc       TEXT NULL,
            updated_at_utc            TEXT NOT NULL
        );
        """;

    /// <summary>
    /// The two UPDATEs must run in this order. The first copies completed_at_utc into the new
    /// accepted_at_utc column and falls back to updated_at_utc when completed_at_utc is NULL; the
    /// second then clears completed_at_utc on archived rows. Take an Archived row with a
    /// document_id, completed_at_utc A and updated_at_utc B: it ends with accepted_at_utc A and
    /// completed_at_utc NULL. If the order were swapped, accepted_at_utc would become B. Rows
    /// without a document_id keep accepted_at_utc NULL. The primary key on company_lane_pause
    /// allows only one row per company and reason.
    /// </summary>
    private const string V2Sql = """
        ALTER TABLE outbound_item ADD COLUMN accepted_at_utc TEXT NULL;
        ALTER TABLE outbound_item ADD COLUMN tracking_end TEXT NULL;
        UPDATE outbound_item
            SET accepted_at_utc = COALESCE(completed_at_utc, updated_at_utc)
            WHERE document_id IS NOT NULL;
        UPDATE outbound_item
            SET completed_at_utc = NULL
            WHERE status = 'Archived' AND document_id IS NOT NULL;

        CREATE TABLE company_lane_pause (
            company_id TEXT NOT NULL,
            reason     TEXT NOT NULL,
            code       TEXT NOT NULL,
            since_utc  TEXT NOT NULL,
            PRIMARY KEY (company_id, reason)
        );
        """;

    /// <summary>
    /// Adds the nullable route column, so every existing pause row gets NULL. This step reaches
    /// version 3, which matches TargetVersion, so it has to stay the last entry in Steps until the
    /// target is raised.
    /// </summary>
    private const string V3Sql = """
        ALTER TABLE company_lane_pause ADD COLUMN route TEXT NULL;
        """;

    /// <summary>
    /// The ordered forward steps from an empty database to <see cref="TargetVersion"/>.
    /// Each entry is <c>(version reached, SQL that reaches it)</c> — never edited once
    /// shipped; a schema change adds a new step.
    /// </summary>
    public static readonly IReadOnlyList<(int Version, string Sql)> Steps =
    [
        (1, V1Sql),
        (2, V2Sql),
        (3, V3Sql),
    ];
}
