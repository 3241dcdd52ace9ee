/*
 * Stores workflow share links in a SQLite table, creates that table when the store is constructed,
 * and opens a fresh connection for each call. Create inserts a row with a random token and returns
 * the new link. Validate finds the unrevoked row whose token matches, rejects it once it has
 * expired or used all its accesses, and otherwise counts one access. The listing, revoke and
 * extend methods work on rows by workflow id or link id. Times are written as round-trip UTC text
 * and parsed back by MapReader, which every read in this class uses.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed share link store.
/// 
/// Manages ephemeral access tokens for workflow viewing.
/// Links are stored in the configured SQLite DB.
/// Links have an expiry and optionally a max-access limit.
/// </summary>
public class SqliteShareLinkStore
{
    /// <summary>
    /// Built from the resolved database path; every method opens its own connection with it, so no
    /// connection is held between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteShareLinkStore> _logger;

    public SqliteShareLinkStore(IConfiguration configuration, ILogger<SqliteShareLinkStore> logger)
    {
        var dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
        // Runs in the constructor so the table exists before any method runs; the IF NOT EXISTS
        // form makes a repeated construction harmless.
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Token is UNIQUE, IsRevoked holds 0 or 1, and a NULL MaxAccesses means no access limit in
        // Validate. Times are TEXT in round-trip format, which MapReader expects when it parses
        // them.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ShareLinks (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Token          TEXT    NOT NULL UNIQUE,
    WorkflowId     INTEGER NOT NULL,
    Scope          TEXT    NOT NULL DEFAULT 'view',
    CreatedAt      TEXT    NOT NULL,
    ExpiresAt      TEXT    NOT NULL,
    CreatedByUser  TEXT    NOT NULL,
    Label          TEXT    NULL,
    IsRevoked      INTEGER NOT NULL DEFAULT 0,
    AccessCount    INTEGER NOT NULL DEFAULT 0,
    MaxAccesses    INTEGER NULL,
    LastAccessAt   TEXT    NULL
);";
        cmd.ExecuteNonQuery();
    }

    public ShareLink Create(int workflowId, string scope, string createdByUser, int expiresInMinutes = 1440, int? maxAccesses = null, string? label = null)
    {
        _logger.LogInformation("[ShareLink] Create for workflowId={WorkflowId} scope={Scope} by={User} expiresIn={Minutes}m",
            workflowId, scope, createdByUser, expiresInMinutes);

        var token = GenerateToken();
        var now = DateTime.UtcNow;
        // With the default of 1440 minutes, the link lapses 24 hours after creation. A zero or
        // negative value gives a link that Validate rejects almost at once.
        var expiresAt = now.AddMinutes(expiresInMinutes);

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The insert and last_insert_rowid() run in one command on one connection, so the returned
        // id is this row's id.
        cmd.CommandText = @"INSERT INTO ShareLinks (Token, WorkflowId, Scope, CreatedAt, ExpiresAt, CreatedByUser, Label, MaxAccesses)
VALUES (@token, @wfId, @scope, @createdAt, @expiresAt, @createdBy, @label, @maxAccesses);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@wfId", workflowId);
        cmd.Parameters.AddWithValue("@scope", scope);
        cmd.Parameters.AddWithValue("@createdAt", now.ToString("o"));
        cmd.Parameters.AddWithValue("@expiresAt", expiresAt.ToString("o"));
        cmd.Parameters.AddWithValue("@createdBy", createdByUser);
        // Null values must be passed as DBNull. IsRevoked and AccessCount are left to their column
        // defaults of 0.
        cmd.Parameters.AddWithValue("@label", label ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@maxAccesses", (object?)maxAccesses ?? DBNull.Value);

        // SQLite returns the row id as a 64-bit integer, so it is converted here.
        var newId = Convert.ToInt32(cmd.ExecuteScalar());

        // Built from the values in memory rather than read back from the table, so LastAccessAt
        // stays null.
        return new ShareLink
        {
            Id = newId,
            Token = token,
            WorkflowId = workflowId,
            Scope = scope,
            CreatedAt = now,
            ExpiresAt = expiresAt,
            CreatedByUser = createdByUser,
            Label = label,
            IsRevoked = false,
            AccessCount = 0,
            MaxAccesses = maxAccesses
        };
    }

    // Constant-time token compare to prevent timing attacks on string comparison
    public ShareLink? Validate(string token)
    {
        using var conn = OpenConnection();
        using var sel = conn.CreateCommand();
        // All unrevoked rows are fetched and each token is compared in code instead of being
        // filtered in SQL. The work therefore grows with the number of active links.
        sel.CommandText = @"SELECT Id, Token, WorkflowId, Scope, CreatedAt, ExpiresAt, CreatedByUser, Label, IsRevoked, AccessCount, MaxAccesses, LastAccessAt
FROM ShareLinks
WHERE IsRevoked = 0";

        using var reader = sel.ExecuteReader();
        ShareLink? link = null;
        while (reader.Read())
        {
            var storedToken = reader.GetString(1);
            // Both tokens are compared as UTF-8 bytes. Tokens of different lengths never match.
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(token),
                    Encoding.UTF8.GetBytes(storedToken)))
            {
                link = MapReader(reader);
                break;
            }
        }

        // The reader is closed before the update runs on the same connection.
        reader.Close();
        if (link is null)
            return null;

        // Both sides are UTC: ExpiresAt is parsed with RoundtripKind from the "Z"-suffixed text
        // written by Create or ExtendExpiry.
        if (DateTime.UtcNow > link.ExpiresAt)
            return null;

        // For example, MaxAccesses 3 with AccessCount 3 returns null, while AccessCount 2 goes on
        // to the increment.
        if (link.MaxAccesses.HasValue && link.AccessCount >= link.MaxAccesses.Value)
            return null;

        // The increment checks the limit again in the same statement, so of two concurrent calls
        // only one can take the last access.
        using var upd = conn.CreateCommand();
        upd.CommandText = "UPDATE ShareLinks SET AccessCount = AccessCount + 1, LastAccessAt = @now WHERE Id = @id AND (MaxAccesses IS NULL OR AccessCount < MaxAccesses)";
        upd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
        upd.Parameters.AddWithValue("@id", link.Id);
        // Zero affected rows means another call used the last access between the read and this
        // update, so this call is refused.
        if (upd.ExecuteNonQuery() == 0)
            return null;
        // The in-memory count is raised so the caller sees this access. LastAccessAt on the
        // returned object still holds the previous value.
        link.AccessCount++;

        return link;
    }

    public List<ShareLink> ListByWorkflow(int workflowId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Includes revoked and expired links. Sorting the CreatedAt text is chronological because
        // every value is written in the same UTC "o" format.
        cmd.CommandText = @"SELECT Id, Token, WorkflowId, Scope, CreatedAt, ExpiresAt, CreatedByUser, Label, IsRevoked, AccessCount, MaxAccesses, LastAccessAt
FROM ShareLinks WHERE WorkflowId = @wfId ORDER BY CreatedAt DESC";
        cmd.Parameters.AddWithValue("@wfId", workflowId);

        var results = new List<ShareLink>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            results.Add(MapReader(reader));
        return results;
    }

    public bool Revoke(int linkId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE ShareLinks SET IsRevoked = 1 WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", linkId);
        // Returns true whenever a row with this id exists, even if that row was already revoked.
        return cmd.ExecuteNonQuery() > 0;
    }

    public int RevokeAllForWorkflow(int workflowId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The IsRevoked = 0 filter makes the returned count cover only the links this call newly
        // revoked.
        cmd.CommandText = "UPDATE ShareLinks SET IsRevoked = 1 WHERE WorkflowId = @wfId AND IsRevoked = 0";
        cmd.Parameters.AddWithValue("@wfId", workflowId);
        return cmd.ExecuteNonQuery();
    }

    public ShareLink? ExtendExpiry(int linkId, int workflowId, int additionalMinutes)
    {
        using var conn = OpenConnection();
        using var sel = conn.CreateCommand();
        // A link that is missing, revoked or belongs to another workflow returns null, and nothing
        // is changed.
        sel.CommandText = @"SELECT Id, Token, WorkflowId, Scope, CreatedAt, ExpiresAt, CreatedByUser, Label, IsRevoked, AccessCount, MaxAccesses, LastAccessAt
FROM ShareLinks WHERE Id = @id AND WorkflowId = @wfId AND IsRevoked = 0";
        sel.Parameters.AddWithValue("@id", linkId);
        sel.Parameters.AddWithValue("@wfId", workflowId);

        using var reader = sel.ExecuteReader();
        if (!reader.Read())
            return null;

        var link = MapReader(reader);
        reader.Close();

        // An expired link is extended from now, not from its old expiry. For example, a link that
        // expired 10 minutes ago, extended by 60, lapses 60 minutes from now rather than 50.
        var baseExpiry = link.ExpiresAt > DateTime.UtcNow ? link.ExpiresAt : DateTime.UtcNow;
        var newExpiry = baseExpiry.AddMinutes(additionalMinutes);

        using var upd = conn.CreateCommand();
        upd.CommandText = "UPDATE ShareLinks SET ExpiresAt = @newExpiry WHERE Id = @id";
        upd.Parameters.AddWithValue("@newExpiry", newExpiry.ToString("o"));
        upd.Parameters.AddWithValue("@id", linkId);
        upd.ExecuteNonQuery();

        // The returned link carries the new expiry; its other fields are as read before the
        // update.
        link.ExpiresAt = newExpiry;
        return link;
    }

    private static string GenerateToken()
    {
        // 32 random bytes encode to 44 Base64 characters ending in one '='. Swapping '+' and '/'
        // and trimming the padding gives a 43-character URL-safe token.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    /// <summary>
    /// The ordinals follow the column order of the SELECT lists in Validate, ListByWorkflow and
    /// ExtendExpiry, so those lists and this mapping must change together.
    /// </summary>
    private static ShareLink MapReader(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Token = r.GetString(1),
        WorkflowId = r.GetInt32(2),
        Scope = r.GetString(3),
        CreatedAt = DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        ExpiresAt = DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        CreatedByUser = r.GetString(6),
        Label = r.IsDBNull(7) ? null : r.GetString(7),
        IsRevoked = r.GetInt32(8) != 0,
        AccessCount = r.GetInt32(9),
        MaxAccesses = r.IsDBNull(10) ? null : r.GetInt32(10),
        LastAccessAt = r.IsDBNull(11) ? null : DateTime.Parse(r.GetString(11), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
    };

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

}

public class ShareLink
{
    public int Id { get; set; }
    public string Token { get; set; } = "";
    public int WorkflowId { get; set; }
    public string Scope { get; set; } = "view";
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string CreatedByUser { get; set; } = "";
    public string? Label { get; set; }
    public bool IsRevoked { get; set; }
    public int AccessCount { get; set; }
    public int? MaxAccesses { get; set; }
    public DateTime? LastAccessAt { get; set; }
}
