/*
 * Persists agent-bound user sessions in a SQLite table, keyed by access token, with a lookup by
 * refresh token. Save replaces any earlier row for the same agent and user, GetByAccessToken
 * validates expiry and records access, and GetByRefreshToken matches a refresh token to its agent.
 * One instance lock serializes calls, and each call opens its own connection. Times are written as
 * UTC round-trip strings and converted back to UTC on read.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed store for agent-bound user sessions and their access and refresh tokens.
/// </summary>
public sealed class SqliteAgentSessionStore
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteAgentSessionStore> _log;
    /// <summary>
    /// Serializes every public operation on this instance, including the read-then-write steps in
    /// GetByAccessToken.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The schema is ensured here, so a failure surfaces as a constructor exception after being
    /// logged.
    /// </summary>
    public SqliteAgentSessionStore(IConfiguration configuration, ILogger<SqliteAgentSessionStore> log)
    {
        _log = log;
        var path = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={path}";
        EnsureSchema();
    }

    public void Save(UserSession session)
    {
        // Sessions that are not of the Agent kind, or that have no bound agent id, are ignored
        // without an error.
        if (session.Kind != SessionKind.Agent || string.IsNullOrWhiteSpace(session.BoundAgentId))
            return;

        lock (_gate)
        {
            using var conn = Open();
            // Removing the previous row for this agent and user before inserting leaves at most
            // one row per pair for sessions written through Save.
            using (var del = conn.CreateCommand())
            {
                del.CommandText = """
                    DELETE FROM AgentSessions
                    WHERE BoundAgentId = $agentId AND UserId = $userId;
                    """;
                del.Parameters.AddWithValue("$agentId", session.BoundAgentId);
                del.Parameters.AddWithValue("$userId", session.UserId);
                del.ExecuteNonQuery();
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO AgentSessions
                    (Token, RefreshToken, UserId, DisplayName, Role, BoundAgentId, ExpiresAt, CreatedAt, LastAccessAt)
                VALUES
                    ($token, $refresh, $userId, $displayName, $role, $agentId, $expiresAt, $createdAt, $lastAccess);
                """;
            cmd.Parameters.AddWithValue("$token", session.Token);
            cmd.Parameters.AddWithValue("$refresh", session.RefreshToken ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$userId", session.UserId);
            cmd.Parameters.AddWithValue("$displayName", session.DisplayName);
            cmd.Parameters.AddWithValue("$role", session.Role.ToString());
            cmd.Parameters.AddWithValue("$agentId", session.BoundAgentId);
            // Converting to UTC before formatting keeps every stored timestamp in one form, which
            // ReadSession relies on.
            cmd.Parameters.AddWithValue("$expiresAt", session.ExpiresAt.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$createdAt", session.CreatedAt.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$lastAccess", session.LastAccessAt.ToUniversalTime().ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// An empty or whitespace token returns null without touching the database.
    /// </summary>
    public UserSession? GetByAccessToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT Token, RefreshToken, UserId, DisplayName, Role, BoundAgentId, ExpiresAt, CreatedAt, LastAccessAt
                FROM AgentSessions WHERE Token = $token LIMIT 1;
                """;
            cmd.Parameters.AddWithValue("$token", token);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            var session = ReadSession(reader);
            // An expired row is deleted as soon as it is found. The next lookup with that token
            // then finds nothing.
            if (session.ExpiresAt < DateTime.UtcNow)
            {
                DeleteByToken(conn, token);
                return null;
            }

            // Updates both the stored row and the returned object, so the caller sees the same
            // access time that was saved.
            Touch(conn, token);
            session.LastAccessAt = DateTime.UtcNow;
            return session;
        }
    }

    /// <summary>
    /// Both inputs are trimmed before matching, and the refresh token must belong to the given
    /// agent. Unlike the access-token lookup, this one does not check expiry or update
    /// LastAccessAt.
    /// </summary>
    public UserSession? GetByRefreshToken(string refreshToken, string agentId)
    {
        if (string.IsNullOrWhiteSpace(refreshToken) || string.IsNullOrWhiteSpace(agentId))
            return null;

        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT Token, RefreshToken, UserId, DisplayName, Role, BoundAgentId, ExpiresAt, CreatedAt, LastAccessAt
                FROM AgentSessions
                WHERE RefreshToken = $refresh AND BoundAgentId = $agentId
                LIMIT 1;
                """;
            cmd.Parameters.AddWithValue("$refresh", refreshToken.Trim());
            cmd.Parameters.AddWithValue("$agentId", agentId.Trim());
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            return ReadSession(reader);
        }
    }

    /// <summary>
    /// Deletes the row keyed by the token, and does nothing when no row matches.
    /// </summary>
    public void DeleteByAccessToken(string token)
    {
        lock (_gate)
        {
            using var conn = Open();
            DeleteByToken(conn, token);
        }
    }

    /// <summary>
    /// Removes this user's sessions for every agent at once.
    /// </summary>
    public void DeleteForUser(string userId)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM AgentSessions WHERE UserId = $userId;";
            cmd.Parameters.AddWithValue("$userId", userId);
            cmd.ExecuteNonQuery();
        }
    }

    private void EnsureSchema()
    {
        // The error is logged and then rethrown, so the store cannot be built without its table.
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS AgentSessions (
                    Token TEXT PRIMARY KEY,
                    RefreshToken TEXT,
                    UserId TEXT NOT NULL,
                    DisplayName TEXT NOT NULL,
                    Role TEXT NOT NULL,
                    BoundAgentId TEXT NOT NULL,
                    ExpiresAt TEXT NOT NULL,
                    CreatedAt TEXT NOT NULL,
                    LastAccessAt TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS IX_AgentSessions_Refresh ON AgentSessions(RefreshToken);
                CREATE INDEX IF NOT EXISTS IX_AgentSessions_Agent ON AgentSessions(BoundAgentId);
                """;
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[AgentSessions] Failed to ensure schema.");
            throw;
        }
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Runs on the caller's connection, so it executes under the lock the caller already holds.
    /// </summary>
    private static void DeleteByToken(SqliteConnection conn, string token)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM AgentSessions WHERE Token = $token;";
        cmd.Parameters.AddWithValue("$token", token);
        cmd.ExecuteNonQuery();
    }

    private static void Touch(SqliteConnection conn, string token)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE AgentSessions SET LastAccessAt = $now WHERE Token = $token;";
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$token", token);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads columns by position, so the ordinals must match the column order of the SELECT
    /// statements above.
    /// </summary>
    private static UserSession ReadSession(SqliteDataReader reader)
    {
        var roleText = reader.GetString(4);
        // When parsing fails, role keeps the enum's default value. A numeric string such as "99"
        // parses but is not a defined member, so the line below replaces it with Operator.
        Enum.TryParse(roleText, ignoreCase: true, out UserRole role);
        return new UserSession
        {
            Token = reader.GetString(0),
            RefreshToken = reader.IsDBNull(1) ? null : reader.GetString(1),
            UserId = reader.GetString(2),
            DisplayName = reader.GetString(3),
            Role = Enum.IsDefined(role) ? role : UserRole.Operator,
            BoundAgentId = reader.GetString(5),
            ExpiresAt = DateTime.Parse(reader.GetString(6)).ToUniversalTime(),
            CreatedAt = DateTime.Parse(reader.GetString(7)).ToUniversalTime(),
            LastAccessAt = DateTime.Parse(reader.GetString(8)).ToUniversalTime(),
            Kind = SessionKind.Agent
        };
    }
}
