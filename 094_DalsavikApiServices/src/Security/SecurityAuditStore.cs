/*
 * Stores network security scan reports in SQLite and reads them back as summary, per-finding and
 * full-report objects. The constructor builds the connection string from configuration and creates
 * the tables and indexes if they are absent, so later calls can rely on the schema. SaveScan
 * writes one scan row, which holds the whole report as JSON plus per-severity counts, then one row
 * per finding linked by the new scan id, all inside one transaction. Each public method opens its
 * own connection and disposes it before returning, so no connection is held between calls.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.Security;

namespace Dalsavik.Api.Services.Security;

/// <summary>
/// Persists security scan results to SQLite.
/// Tables: SecurityScans, SecurityFindings.
/// </summary>
public sealed class SecurityAuditStore
{
    /// <summary>
    /// Open builds a new connection from this string on every call.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SecurityAuditStore> _log;

    /// <summary>
    /// The schema is created synchronously here, so a database that cannot be opened raises an
    /// exception when the store is constructed rather than on first use.
    /// </summary>
    public SecurityAuditStore(IConfiguration config, ILogger<SecurityAuditStore> logger)
    {
        // Falls back to a file named dalsavik.db, resolved against the process working directory,
        // when Sqlite:Path is not configured.
        var path = config["Sqlite:Path"] ?? "dalsavik.db";
        _connectionString = $"Data Source={path}";
        _log              = logger;
        EnsureSchema();
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this on each construction against an existing
    /// database changes nothing. Existing tables are not altered to match the column lists below.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = Open();
        // Score defaults to 100, Grade to 'A' and both JSON columns to '[]'. SaveScan supplies
        // every column, so these defaults take effect only for inserts that omit them.
        Exec(conn, """
            CREATE TABLE IF NOT EXISTS SecurityScans (
                Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                ScannedAt    TEXT    NOT NULL,
                Subnet       TEXT    NOT NULL,
                HostsScanned INTEGER NOT NULL DEFAULT 0,
                HostsAlive   INTEGER NOT NULL DEFAULT 0,
                Score        INTEGER NOT NULL DEFAULT 100,
                Grade        TEXT    NOT NULL DEFAULT 'A',
                FindingsJson TEXT    NOT NULL DEFAULT '[]',
                HostsJson    TEXT    NOT NULL DEFAULT '[]',
                TotalFindings INTEGER NOT NULL DEFAULT 0,
                CriticalCount INTEGER NOT NULL DEFAULT 0,
                HighCount     INTEGER NOT NULL DEFAULT 0,
                MediumCount   INTEGER NOT NULL DEFAULT 0,
                LowCount      INTEGER NOT NULL DEFAULT 0
            );
            """);

        // Each finding row points back to its scan through ScanId. DeviceInstanceId, CveId and
        // Port are the only nullable columns, which matches the DBNull handling in SaveScan and
        // GetFindings.
        Exec(conn, """
            CREATE TABLE IF NOT EXISTS SecurityFindings (
                Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                ScanId           INTEGER NOT NULL,
                FindingId        TEXT    NOT NULL,
                HostIp           TEXT    NOT NULL,
                DeviceInstanceId TEXT,
                Severity         TEXT    NOT NULL,
                Category         TEXT    NOT NULL,
                Title            TEXT    NOT NULL,
                Description      TEXT    NOT NULL,
                Recommendation   TEXT    NOT NULL,
                CveId            TEXT,
                Port             INTEGER,
                FOREIGN KEY (ScanId) REFERENCES SecurityScans(Id)
            );
            """);

        // Each index is wrapped in its own try, so a failure on one is logged at debug level and
        // stops neither the remaining indexes nor the constructor. The ScanId index serves the
        // WHERE ScanId filter in GetFindings.
        try { Exec(conn, "CREATE INDEX IF NOT EXISTS IX_SecurityFindings_ScanId ON SecurityFindings(ScanId);"); }
        catch (Exception ex) { _log.LogDebug(ex, "Index IX_SecurityFindings_ScanId already exists"); }

        try { Exec(conn, "CREATE INDEX IF NOT EXISTS IX_SecurityFindings_Severity ON SecurityFindings(Severity);"); }
        catch (Exception ex) { _log.LogDebug(ex, "Index IX_SecurityFindings_Severity already exists"); }

        try { Exec(conn, "CREATE INDEX IF NOT EXISTS IX_SecurityScans_ScannedAt ON SecurityScans(ScannedAt);"); }
        catch (Exception ex) { _log.LogDebug(ex, "Index IX_SecurityScans_ScannedAt already exists"); }
    }

    // ── Write ─────────────────────────────────────────────────────────────────

    public long SaveScan(VulnerabilityDatabase.ScanReport report)
    {
        // The connection, transaction and commands are disposed at method end. If any insert
        // throws before Commit, disposing the uncommitted transaction rolls it back, so no scan
        // row is left without its findings.
        using var conn = Open();
        using var txn  = conn.BeginTransaction();

        // Insert scan row
        using var cmd = conn.CreateCommand();
        // The INSERT and SELECT last_insert_rowid() run as one command text. The INSERT yields no
        // rows, so ExecuteScalar returns the Id just assigned to the new scan row.
        cmd.CommandText = """
            INSERT INTO SecurityScans
                (ScannedAt, Subnet, HostsScanned, HostsAlive, Score, Grade,
                 FindingsJson, HostsJson, TotalFindings, CriticalCount, HighCount, MediumCount, LowCount)
            VALUES
                (@scannedAt, @subnet, @hostsScanned, @hostsAlive, @score, @grade,
                 @findingsJson, @hostsJson, @totalFindings, @criticalCount, @highCount, @mediumCount, @lowCount);
            SELECT last_insert_rowid();
        """;
        // Bands are tested from the top down. A score of 90 or more gives A, 75 or more B, 60 or
        // more C and 40 or more D; anything lower, including negatives, gives F. For example, 74
        // fails >= 75 and matches >= 60, so it gets C. The grade is stored here and is not
        // recomputed on read.
        var grade = report.Score switch { >= 90 => "A", >= 75 => "B", >= 60 => "C", >= 40 => "D", _ => "F" };
        // Stored as round-trip ("O") text. The read methods return this string as it is, without
        // parsing it back to a DateTime.
        cmd.Parameters.AddWithValue("@scannedAt",    report.ScannedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@subnet",       report.Subnet);
        cmd.Parameters.AddWithValue("@hostsScanned", report.HostsScanned);
        cmd.Parameters.AddWithValue("@hostsAlive",   report.HostsAlive);
        cmd.Parameters.AddWithValue("@score",        report.Score);
        cmd.Parameters.AddWithValue("@grade",        grade);
        // The full findings and hosts lists are kept as JSON alongside the per-finding rows
        // inserted below. GetFullScan returns this JSON unparsed.
        cmd.Parameters.AddWithValue("@findingsJson", JsonSerializer.Serialize(report.Findings));
        cmd.Parameters.AddWithValue("@hostsJson",    JsonSerializer.Serialize(report.Hosts));
        // All counts come from the same Findings list at save time. A finding whose severity is
        // none of the four named below counts only toward TotalFindings, so the four counts can
        // add up to less than the total.
        cmd.Parameters.AddWithValue("@totalFindings",   report.Findings.Count);
        cmd.Parameters.AddWithValue("@criticalCount",   report.Findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Critical));
        cmd.Parameters.AddWithValue("@highCount",       report.Findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.High));
        cmd.Parameters.AddWithValue("@mediumCount",     report.Findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Medium));
        cmd.Parameters.AddWithValue("@lowCount",        report.Findings.Count(f => f.Severity == VulnerabilityDatabase.Severity.Low));

        // SQLite returns integers as Int64, so the unboxing cast to long matches. The id then
        // becomes the foreign key for every finding row.
        var scanId = (long)cmd.ExecuteScalar()!;

        // Insert individual finding rows (for filtering)
        foreach (var f in report.Findings)
        {
            // One command is used per finding. Each row carries the scan id so that GetFindings
            // can filter and sort without parsing FindingsJson.
            using var fc = conn.CreateCommand();
            fc.CommandText = """
                INSERT INTO SecurityFindings
                    (ScanId, FindingId, HostIp, DeviceInstanceId, Severity, Category, Title, Description, Recommendation, CveId, Port)
                VALUES
                    (@scanId, @findingId, @hostIp, @deviceInstanceId, @severity, @category, @title, @description, @recommendation, @cveId, @port);
            """;
            fc.Parameters.AddWithValue("@scanId",           scanId);
            fc.Parameters.AddWithValue("@findingId",        f.FindingId);
            fc.Parameters.AddWithValue("@hostIp",           f.HostIp);
            // Missing optional values are written as DBNull.Value, which stores SQL NULL.
            // GetFindings maps NULL back to null.
            fc.Parameters.AddWithValue("@deviceInstanceId", (object?)f.DeviceInstanceId ?? System.DBNull.Value);
            // Severity is stored as the enum member's name, which is the text the CASE ordering in
            // GetFindings compares against.
            fc.Parameters.AddWithValue("@severity",         f.Severity.ToString());
            fc.Parameters.AddWithValue("@category",         f.Category);
            fc.Parameters.AddWithValue("@title",            f.Title);
            fc.Parameters.AddWithValue("@description",      f.Description);
            fc.Parameters.AddWithValue("@recommendation",   f.Recommendation);
            fc.Parameters.AddWithValue("@cveId",            (object?)f.CveId ?? System.DBNull.Value);
            fc.Parameters.AddWithValue("@port",             (object?)f.Port  ?? System.DBNull.Value);
            fc.ExecuteNonQuery();
        }

        // Commit happens only after every finding insert has succeeded. The log line and the
        // returned id come after the commit.
        txn.Commit();
        _log.LogInformation("[SecurityAuditStore] Saved scan {Id}: {Subnet}, score={Score}, findings={Count}.",
            scanId, report.Subnet, report.Score, report.Findings.Count);
        return scanId;
    }

    // ── Read ──────────────────────────────────────────────────────────────────

    public ScanSummaryDto? GetLatestScan()
    {
        // The highest Id is taken as the latest, because AUTOINCREMENT ids only increase.
        // ScannedAt is not consulted, so a report with an older timestamp that is saved later
        // still counts as latest. Returns null when the table is empty.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, ScannedAt, Subnet, HostsScanned, HostsAlive, Score, Grade,
                   TotalFindings, CriticalCount, HighCount, MediumCount, LowCount
            FROM SecurityScans ORDER BY Id DESC LIMIT 1;
        """;
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        // Ordinals must follow the SELECT list order. GetInt32 reads the stored integers as int.
        return new ScanSummaryDto
        {
            ScanId        = reader.GetInt64(0),
            ScannedAt     = reader.GetString(1),
            Subnet        = reader.GetString(2),
            HostsScanned  = reader.GetInt32(3),
            HostsAlive    = reader.GetInt32(4),
            Score         = reader.GetInt32(5),
            Grade         = reader.GetString(6),
            TotalFindings = reader.GetInt32(7),
            CriticalCount = reader.GetInt32(8),
            HighCount     = reader.GetInt32(9),
            MediumCount   = reader.GetInt32(10),
            LowCount      = reader.GetInt32(11)
        };
    }

    /// <summary>
    /// Returns at most limit scans, newest first. SQLite treats a negative LIMIT as no limit, so -1
    /// returns every scan, and 0 returns an empty list.
    /// </summary>
    public List<ScanSummaryDto> GetRecentScans(int limit = 20)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, ScannedAt, Subnet, HostsScanned, HostsAlive, Score, Grade,
                   TotalFindings, CriticalCount, HighCount, MediumCount, LowCount
            FROM SecurityScans ORDER BY Id DESC LIMIT @limit;
        """;
        cmd.Parameters.AddWithValue("@limit", limit);
        using var reader = cmd.ExecuteReader();
        var list = new List<ScanSummaryDto>();
        while (reader.Read())
        {
            // This is the same mapping as in GetLatestScan, and both depend on the same column
            // order. Adding a column means updating both queries and both ordinal lists.
            list.Add(new ScanSummaryDto
            {
                ScanId        = reader.GetInt64(0),
                ScannedAt     = reader.GetString(1),
                Subnet        = reader.GetString(2),
                HostsScanned  = reader.GetInt32(3),
                HostsAlive    = reader.GetInt32(4),
                Score         = reader.GetInt32(5),
                Grade         = reader.GetString(6),
                TotalFindings = reader.GetInt32(7),
                CriticalCount = reader.GetInt32(8),
                HighCount     = reader.GetInt32(9),
                MediumCount   = reader.GetInt32(10),
                LowCount      = reader.GetInt32(11)
            });
        }
        return list;
    }

    /// <summary>
    /// Reads one scan's finding rows, most severe first. An unknown scan id yields an empty list,
    /// not null.
    /// </summary>
    public List<FindingDto> GetFindings(long scanId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The CASE ranks Critical 0, High 1, Medium 2 and Low 3, and puts any other text at 4, so
        // unrecognised severities sort last. There is no secondary sort key, so rows of equal
        // severity have no guaranteed order.
        cmd.CommandText = """
            SELECT FindingId, HostIp, DeviceInstanceId, Severity, Category, Title,
                   Description, Recommendation, CveId, Port
            FROM SecurityFindings WHERE ScanId = @scanId
            ORDER BY
                CASE Severity
                    WHEN 'Critical' THEN 0
                    WHEN 'High'     THEN 1
                    WHEN 'Medium'   THEN 2
                    WHEN 'Low'      THEN 3
                    ELSE 4
                END;
        """;
        cmd.Parameters.AddWithValue("@scanId", scanId);
        using var reader = cmd.ExecuteReader();
        var list = new List<FindingDto>();
        while (reader.Read())
        {
            list.Add(new FindingDto
            {
                FindingId        = reader.GetString(0),
                HostIp           = reader.GetString(1),
                DeviceInstanceId = reader.IsDBNull(2) ? null : reader.GetString(2),
                Severity         = reader.GetString(3),
                Category         = reader.GetString(4),
                Title            = reader.GetString(5),
                Description      = reader.GetString(6),
                Recommendation   = reader.GetString(7),
                CveId            = reader.IsDBNull(8) ? null : reader.GetString(8),
                Port             = reader.IsDBNull(9) ? null : reader.GetInt32(9)
            });
        }
        return list;
    }

    /// <summary>
    /// Returns the scan row with FindingsJson and HostsJson exactly as SaveScan wrote them,
    /// unparsed. Returns null when no row has that Id.
    /// </summary>
    public FullScanDto? GetFullScan(long scanId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, ScannedAt, Subnet, HostsScanned, HostsAlive, Score, Grade,
                   FindingsJson, HostsJson, TotalFindings, CriticalCount, HighCount, MediumCount, LowCount
            FROM SecurityScans WHERE Id = @id;
        """;
        cmd.Parameters.AddWithValue("@id", scanId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new FullScanDto
        {
            ScanId        = reader.GetInt64(0),
            ScannedAt     = reader.GetString(1),
            Subnet        = reader.GetString(2),
            HostsScanned  = reader.GetInt32(3),
            HostsAlive    = reader.GetInt32(4),
            Score         = reader.GetInt32(5),
            Grade         = reader.GetString(6),
            FindingsJson  = reader.GetString(7),
            HostsJson     = reader.GetString(8),
            TotalFindings = reader.GetInt32(9),
            CriticalCount = reader.GetInt32(10),
            HighCount     = reader.GetInt32(11),
            MediumCount   = reader.GetInt32(12),
            LowCount      = reader.GetInt32(13)
        };
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private SqliteConnection Open()
    {
        // The caller owns the returned open connection and must dispose it; every method here does
        // so with using.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        // Runs one statement and ignores any result. It is used only by EnsureSchema.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // ── DTOs ──────────────────────────────────────────────────────────────────

    public sealed class ScanSummaryDto
    {
        /// <summary>
        /// Mirrors a SecurityScans row without the two JSON columns. ScannedAt stays the stored
        /// round-trip text.
        /// </summary>
        public long   ScanId        { get; init; }
        public string ScannedAt     { get; init; } = "";
        public string Subnet        { get; init; } = "";
        public int    HostsScanned  { get; init; }
        public int    HostsAlive    { get; init; }
        public int    Score         { get; init; }
        public string Grade         { get; init; } = "";
        public int    TotalFindings { get; init; }
        public int    CriticalCount { get; init; }
        public int    HighCount     { get; init; }
        public int    MediumCount   { get; init; }
        public int    LowCount      { get; init; }
    }

    public sealed class FindingDto
    {
        /// <summary>
        /// Severity holds the stored enum name as text rather than the enum. The nullable members
        /// correspond to the nullable columns.
        /// </summary>
        public string  FindingId        { get; init; } = "";
        public string  HostIp           { get; init; } = "";
        public string? DeviceInstanceId { get; init; }
        public string  Severity         { get; init; } = "";
        public string  Category         { get; init; } = "";
        public string  Title            { get; init; } = "";
        public string  Description      { get; init; } = "";
        public string  Recommendation   { get; init; } = "";
        public string? CveId            { get; init; }
        public int?    Port             { get; init; }
    }

    public sealed class FullScanDto
    {
        /// <summary>
        /// Same fields as ScanSummaryDto plus the raw JSON columns, whose defaults of "[]" match
        /// the column defaults.
        /// </summary>
        public long   ScanId        { get; init; }
        public string ScannedAt     { get; init; } = "";
        public string Subnet        { get; init; } = "";
        public int    HostsScanned  { get; init; }
        public int    HostsAlive    { get; init; }
        public int    Score         { get; init; }
        public string Grade         { get; init; } = "";
        public string FindingsJson  { get; init; } = "[]";
        public string HostsJson     { get; init; } = "[]";
        public int    TotalFindings { get; init; }
        public int    CriticalCount { get; init; }
        public int    HighCount     { get; init; }
        public int    MediumCount   { get; init; }
        public int    LowCount      { get; init; }
    }
}
