/*
 * Stores agent export tokens in a SQLite table, one row per issued token, holding a generated
 * TokenId, the secret, the owner, an optional workflow and bundle, and a creation time. The
 * constructor resolves the database path and brings the table to the current layout before any
 * call: it creates the table when absent, rebuilds it when the TokenId column is missing, and
 * otherwise only ensures the OwnerId index. IssueToken takes the owner from WorkflowOwnerContext
 * and inserts a row with freshly generated identifiers. TryValidateSecret looks up a secret and
 * turns the matching row into an AgentExportToken. Each operation opens and disposes its own
 * connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using System.Security.Cryptography;
using System.Text;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed per-export agent token store (<c>DALSAVIK_AGENT_TOKEN</c>).
/// Each issued token maps to its own row in <c>AgentTokens</c> with a logical
/// <c>TokenId</c>, <c>OwnerId</c> (studio user personal lane), and optional
/// <c>WorkflowId</c> / <c>BundleId</c>.
/// </summary>
public sealed class SqliteAgentTokenStore : IAgentTokenStore
{
	/// <summary>
	/// Built once from the resolved path; every call to Open uses it.
	/// </summary>
	private readonly string _connectionString;
	private readonly ILogger<SqliteAgentTokenStore> _logger;

	public SqliteAgentTokenStore(IConfiguration configuration, ILogger<SqliteAgentTokenStore> logger)
	{
		var dbFile = SqlitePathResolver.Resolve(configuration);
		_connectionString = $"Data Source={dbFile}";
		_logger = logger;
		// Runs in the constructor so the table has the current layout before IssueToken or
		// TryValidateSecret can query it.
		EnsureSchema();
	}

	private void EnsureSchema()
	{
		using var conn = Open();

		if (!SqliteSchemaHelper.TableExists(conn, "AgentTokens"))
		{
			CreateCurrentSchema(conn);
			return;
		}

		// Legacy singleton schema (Token PK on integer WorkflowId) — rebuild.
		if (!SqliteSchemaHelper.ColumnExists(conn, "AgentTokens", "TokenId"))
		{
			RebuildFromLegacySchema(conn);
			return;
		}

		// The table already has TokenId, so only the OwnerId index is ensured here.
		SqliteSchemaHelper.Exec(conn, "CREATE INDEX IF NOT EXISTS IX_AgentTokens_OwnerId ON AgentTokens(OwnerId);");
	}

	private static void CreateCurrentSchema(SqliteConnection conn)
	{
		SqliteSchemaHelper.Exec(conn, """
			CREATE TABLE AgentTokens (
			    TokenId    TEXT    PRIMARY KEY,
			    Token      TEXT    NOT NULL UNIQUE,
			    OwnerId    TEXT    NOT NULL,
			    WorkflowId INTEGER NULL,
			    BundleId   TEXT    NULL,
			    CreatedAt  TEXT    NOT NULL
			);
			""");
		SqliteSchemaHelper.Exec(conn, "CREATE INDEX IF NOT EXISTS IX_AgentTokens_OwnerId ON AgentTokens(OwnerId);");
		SqliteSchemaHelper.Exec(conn, "CREATE INDEX IF NOT EXISTS IX_AgentTokens_WorkflowId ON AgentTokens(WorkflowId);");
	}

	private void RebuildFromLegacySchema(SqliteConnection conn)
	{
		_logger.LogInformation("[AgentTokenStore] Migrating AgentTokens to per-export TokenId schema.");
		// Checked before the transaction so the SELECT below asks only for columns the old table
		// has.
		var hadOwnerId = SqliteSchemaHelper.ColumnExists(conn, "AgentTokens", "OwnerId");

		// Copy, drop, rename and indexing share one transaction; any failure rolls back and leaves
		// the old table as it was.
		using var tx = conn.BeginTransaction();
		try
		{
			// Removes a leftover AgentTokens_New so that the CREATE TABLE below does not fail on
			// an existing name.
			SqliteSchemaHelper.Exec(conn, "DROP TABLE IF EXISTS AgentTokens_New;");
			SqliteSchemaHelper.Exec(conn, """
				CREATE TABLE AgentTokens_New (
				    TokenId    TEXT    PRIMARY KEY,
				    Token      TEXT    NOT NULL UNIQUE,
				    OwnerId    TEXT    NOT NULL,
				    WorkflowId INTEGER NULL,
				    BundleId   TEXT    NULL,
				    CreatedAt  TEXT    NOT NULL
				);
				""");

			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = hadOwnerId
					? """
					SELECT WorkflowId, Token, CreatedAt, OwnerId
					FROM AgentTokens;
					"""
					: """
					SELECT WorkflowId, Token, CreatedAt
					FROM AgentTokens;
					""";
				using var reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					var wfId  = reader.GetInt32(0);
					var token = reader.GetString(1);
					var created = reader.GetString(2);
					// OwnerId is NOT NULL in the new table, so rows with no owner, or tables
					// without the column, get the owner "legacy".
					var owner = hadOwnerId && !reader.IsDBNull(3)
						? reader.GetString(3)
						: "legacy";

					using var ins = conn.CreateCommand();
					// Token is UNIQUE in the new table; OR IGNORE skips a row whose Token was
					// already copied instead of aborting the migration.
					ins.CommandText = """
						INSERT OR IGNORE INTO AgentTokens_New
						    (TokenId, Token, OwnerId, WorkflowId, BundleId, CreatedAt)
						VALUES ($tokenId, $token, $ownerId, $workflowId, NULL, $createdAt);
						""";
					// Each copied row gets a new TokenId, and BundleId stays NULL because the old
					// layout has none.
					ins.Parameters.AddWithValue("$tokenId", Guid.NewGuid().ToString("N"));
					ins.Parameters.AddWithValue("$token", token);
					ins.Parameters.AddWithValue("$ownerId", owner);
					ins.Parameters.AddWithValue("$workflowId", wfId);
					ins.Parameters.AddWithValue("$createdAt", created);
					ins.ExecuteNonQuery();
				}
			}

			// The old table is dropped only after every row has been copied, and the rename gives
			// the new table its name.
			SqliteSchemaHelper.Exec(conn, "DROP TABLE AgentTokens;");
			SqliteSchemaHelper.Exec(conn, "ALTER TABLE AgentTokens_New RENAME TO AgentTokens;");
			SqliteSchemaHelper.Exec(conn, "CREATE INDEX IF NOT EXISTS IX_AgentTokens_OwnerId ON AgentTokens(OwnerId);");
			SqliteSchemaHelper.Exec(conn, "CREATE INDEX IF NOT EXISTS IX_AgentTokens_WorkflowId ON AgentTokens(WorkflowId);");

			tx.Commit();
		}
		catch
		{
			tx.Rollback();
			throw;
		}
	}

	/// <summary>Issue a new per-export token for the calling studio user.</summary>
	public (string TokenId, string Secret) IssueToken(
		int? workflowId = null,
		string? bundleId = null)
	{
		// The owner comes from ambient context rather than a parameter; a null or whitespace owner
		// throws before anything is written.
		var ownerId = WorkflowOwnerContext.OwnerUserId;
		if (string.IsNullOrWhiteSpace(ownerId))
			throw new InvalidOperationException("Cannot issue agent token without an authenticated studio user.");

		var tokenId = Guid.NewGuid().ToString("N");
		// TokenId and secret come from two separate GUIDs, each formatted as 32 hex digits without
		// hyphens.
		var secret = Guid.NewGuid().ToString("N");

		_logger.LogInformation(
			"[AgentTokenStore] IssueToken tokenId={TokenId} owner={Owner} workflow={WorkflowId} bundle={BundleId}",
			tokenId, ownerId, workflowId, bundleId);

		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = """
			INSERT INTO AgentTokens (TokenId, Token, OwnerId, WorkflowId, BundleId, CreatedAt)
			VALUES ($tokenId, $secret, $ownerId, $workflowId, $bundleId, $now);
			""";
		cmd.Parameters.AddWithValue("$tokenId", tokenId);
		cmd.Parameters.AddWithValue("$secret", secret);
		cmd.Parameters.AddWithValue("$ownerId", ownerId);
		// Absent optional values are bound as DBNull.Value so the columns hold SQL NULL.
		cmd.Parameters.AddWithValue("$workflowId", (object?)workflowId ?? DBNull.Value);
		cmd.Parameters.AddWithValue("$bundleId", (object?)bundleId ?? DBNull.Value);
		// Stored as UTC round-trip ("O") text.
		cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
		cmd.ExecuteNonQuery();

		return (tokenId, secret);
	}

	/// <inheritdoc />
	public bool TryValidateSecret(string secret, out AgentExportToken? token)
	{
		token = null;
		// Rejected without touching the database.
		if (string.IsNullOrWhiteSpace(secret))
		{
			_logger.LogWarning("[AgentTokenStore] Validate failed: empty secret.");
			return false;
		}

		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = """
			SELECT TokenId, OwnerId, WorkflowId, BundleId, Token
			FROM AgentTokens
			WHERE Token = $secret
			LIMIT 1;
			""";
		cmd.Parameters.AddWithValue("$secret", secret);

		using var reader = cmd.ExecuteReader();
		// No matching row leaves token null and returns false.
		if (!reader.Read())
			return false;

		var storedSecret = reader.GetString(4);
		// The stored value is compared again with FixedTimeEquals on UTF-8 bytes; any mismatch
		// returns false.
		if (!CryptographicOperations.FixedTimeEquals(
			    Encoding.UTF8.GetBytes(storedSecret),
			    Encoding.UTF8.GetBytes(secret)))
			return false;

		var tokenId = reader.GetString(0);
		var ownerId = reader.GetString(1);
		// NULL WorkflowId and BundleId columns map to null in the token.
		int? workflowId = reader.IsDBNull(2) ? null : reader.GetInt32(2);
		var bundleId = reader.IsDBNull(3) ? null : reader.GetString(3);

		token = new AgentExportToken(tokenId, ownerId, workflowId, bundleId);
		return true;
	}

	/// <summary>
	/// Returns an opened connection that the caller owns and disposes.
	/// </summary>
	private SqliteConnection Open()
	{
		var conn = new SqliteConnection(_connectionString);
		conn.Open();
		return conn;
	}
}
