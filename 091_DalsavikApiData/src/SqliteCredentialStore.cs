/*
 * Keeps named credentials in a SQLite Credentials table, storing each value only as text produced
 * by the injected ISecretEncryptor and decrypting it when asked for by name. The constructor
 * creates the table if absent, and list, get, save and delete each open their own connection.
 * SaveAsync encrypts the plain value first, then inserts or updates depending on the request Id.
 * GetOAuth2TokenAsync builds on GetPlainValueAsync: it reads a JSON config from the decrypted
 * value, posts a client-credentials request to the configured token URL, and keeps the access
 * token per credential name in an in-memory cache held by this instance.
 */
using Dalsavik.Core.Security;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace Dalsavik.Api.Data;

public sealed class SqliteCredentialStore : ICredentialStore
{
	/// <summary>
	/// One static handler is shared by all instances, and its pooled connections are recycled after
	/// two minutes; the per-call HttpClients reuse it.
	/// </summary>
	private static readonly SocketsHttpHandler _httpHandler = new()
	{
		PooledConnectionLifetime = TimeSpan.FromMinutes(2)
	};
	private readonly string _connectionString;
	private readonly ISecretEncryptor _encryptor;
	private readonly ILogger<SqliteCredentialStore> _log;

	/// <summary>
	/// Maps credential name to an access token and its absolute UTC expiry. Entries are only added
	/// or replaced in GetOAuth2TokenAsync, and SaveAsync and DeleteAsync do not touch them.
	/// </summary>
	private readonly ConcurrentDictionary<string, (string Token, DateTime Expiry)> _tokenCache = new();

	public SqliteCredentialStore(
		IConfiguration configuration,
		ISecretEncryptor encryptor,
		ILogger<SqliteCredentialStore> logger)
	{
		var dbFile = SqlitePathResolver.Resolve(configuration);
		_connectionString = $"Data Source={dbFile}";
		_encryptor = encryptor;
		_log = logger;
		// Creates the table before any method can query it.
		EnsureSchema();
	}

	/*
     * Decision: migrations use IF NOT EXISTS so the store is safe to construct
     * against an existing database without a migration runner being wired up.
     */
	private void EnsureSchema()
	{
		using var conn = Open();
		Exec(conn, """
            CREATE TABLE IF NOT EXISTS Credentials (
                Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                Name           TEXT    NOT NULL UNIQUE,
                Type           TEXT    NOT NULL,
                Description    TEXT    NOT NULL DEFAULT '',
                EncryptedValue TEXT    NOT NULL,
                CreatedAt      TEXT    NOT NULL,
                UpdatedAt      TEXT    NOT NULL
            );
        """);
	}

	public async Task<IEnumerable<CredentialSummary>> ListAsync()
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		// Summaries leave out EncryptedValue; Type text is parsed back into the enum and UpdatedAt
		// back into a DateTime.
		cmd.CommandText = "SELECT Id, Name, Type, Description, UpdatedAt FROM Credentials ORDER BY Name;";
		var list = new List<CredentialSummary>();
		using var r = await cmd.ExecuteReaderAsync();
		while (await r.ReadAsync())
		{
			list.Add(new CredentialSummary
			{
				Id          = r.GetInt32(0),
				Name        = r.GetString(1),
				Type        = Enum.Parse<CredentialType>(r.GetString(2)),
				Description = r.GetString(3),
				UpdatedAt   = DateTime.Parse(r.GetString(4))
			});
		}
		return list;
	}

	public async Task<CredentialEntry?> GetByIdAsync(int id)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "SELECT Id, Name, Type, Description, EncryptedValue, CreatedAt, UpdatedAt FROM Credentials WHERE Id=$id;";
		cmd.Parameters.AddWithValue("$id", id);
		using var r = await cmd.ExecuteReaderAsync();
		// MapFull reads by ordinal, so it depends on this SELECT's column order.
		return await r.ReadAsync() ? MapFull(r) : null;
	}

	/*
     * Decision: upsert is handled explicitly rather than with ON CONFLICT to keep
     * compatibility across SQLite versions and to allow returning the correct Id.
     */
	public async Task<CredentialEntry> SaveAsync(SaveCredentialRequest req)
	{
		if (string.IsNullOrWhiteSpace(req.Name))
			throw new ArgumentException("Credential name is required.");

		// Encryption happens before any database work, so only encrypted text reaches the table.
		var encrypted = _encryptor.Encrypt(req.PlainValue);
		var now = DateTime.UtcNow;

		using var conn = Open();

		// An Id of null or 0 means a new credential; any other Id updates that row.
		if (req.Id is null or 0)
		{
			using var cmd = conn.CreateCommand();
			// Two statements in one command: ExecuteScalar returns last_insert_rowid from the
			// second. A Name that already exists violates the UNIQUE constraint and the insert
			// throws.
			cmd.CommandText = """
                INSERT INTO Credentials (Name, Type, Description, EncryptedValue, CreatedAt, UpdatedAt)
                VALUES ($name, $type, $desc, $val, $ca, $ua);
                SELECT last_insert_rowid();
            """;
			cmd.Parameters.AddWithValue("$name", req.Name);
			cmd.Parameters.AddWithValue("$type", req.Type.ToString());
			cmd.Parameters.AddWithValue("$desc", req.Description);
			cmd.Parameters.AddWithValue("$val", encrypted);
			// CreatedAt and UpdatedAt share one instant, written as round-trip text so
			// DateTime.Parse can read it back.
			cmd.Parameters.AddWithValue("$ca", now.ToString("O"));
			cmd.Parameters.AddWithValue("$ua", now.ToString("O"));
			var newId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
			return new CredentialEntry { Id = newId, Name = req.Name, Type = req.Type, Description = req.Description, EncryptedValue = encrypted, CreatedAt = now, UpdatedAt = now };
		}
		else
		{
			using var cmd = conn.CreateCommand();
			// CreatedAt is not part of the update, so the original creation time stays.
			cmd.CommandText = """
                UPDATE Credentials SET Name=$name, Type=$type, Description=$desc,
                    EncryptedValue=$val, UpdatedAt=$ua
                WHERE Id=$id;
            """;
			cmd.Parameters.AddWithValue("$name", req.Name);
			cmd.Parameters.AddWithValue("$type", req.Type.ToString());
			cmd.Parameters.AddWithValue("$desc", req.Description);
			cmd.Parameters.AddWithValue("$val", encrypted);
			cmd.Parameters.AddWithValue("$ua", now.ToString("O"));
			cmd.Parameters.AddWithValue("$id", req.Id.Value);
			await cmd.ExecuteNonQueryAsync();
			// The row is not read back, so the returned entry's CreatedAt keeps its default value.
			return new CredentialEntry { Id = req.Id.Value, Name = req.Name, Type = req.Type, Description = req.Description, EncryptedValue = encrypted, UpdatedAt = now };
		}
	}

	public async Task DeleteAsync(int id)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "DELETE FROM Credentials WHERE Id=$id;";
		cmd.Parameters.AddWithValue("$id", id);
		await cmd.ExecuteNonQueryAsync();
	}

	public async Task<string?> GetPlainValueAsync(string name)
	{
		using var conn = Open();
		using var cmd = conn.CreateCommand();
		cmd.CommandText = "SELECT EncryptedValue FROM Credentials WHERE Name=$name;";
		cmd.Parameters.AddWithValue("$name", name);
		// A missing name returns null without calling Decrypt.
		var enc = await cmd.ExecuteScalarAsync() as string;
		return enc is null ? null : _encryptor.Decrypt(enc);
	}

	/*
     * Decision: OAuth2 tokens are cached in-process with a 30-second early-expiry
     * window so connector calls never use a token that expires mid-request.
     */
	public async Task<string?> GetOAuth2TokenAsync(string credentialName, CancellationToken ct = default)
	{
		// A cached token is used only while more than 30 seconds remain; with expires_in 3600 it
		// is served for about 3570 seconds, then fetched again.
		if (_tokenCache.TryGetValue(credentialName, out var cached) &&
			cached.Expiry > DateTime.UtcNow.AddSeconds(30))
			return cached.Token;

		var plainValue = await GetPlainValueAsync(credentialName);
		if (plainValue is null) return null;

		JsonElement cfg;
		// A value that is not valid JSON is logged and yields null.
		try { cfg = JsonDocument.Parse(plainValue).RootElement; }
		catch (Exception ex)
		{
			_log.LogWarning(ex, "[CredentialStore] OAuth2 credential '{Name}' has invalid JSON value.", credentialName);
			return null;
		}
		var clientId     = cfg.TryGetProperty("clientId",     out var ci) ? ci.GetString() : null;
		var clientSecret = cfg.TryGetProperty("clientSecret", out var cs) ? cs.GetString() : null;
		var tokenUrl     = cfg.TryGetProperty("tokenUrl",     out var tu) ? tu.GetString() : null;
		var scope        = cfg.TryGetProperty("scope",        out var sc) ? sc.GetString() : null;

		// clientId, clientSecret and tokenUrl are required, and no request is sent without them;
		// scope is optional.
		if (string.IsNullOrWhiteSpace(clientId) ||
			string.IsNullOrWhiteSpace(clientSecret) ||
			string.IsNullOrWhiteSpace(tokenUrl))
			return null;

		// The client is disposed per call, but disposeHandler false keeps the shared handler
		// alive.
		using var http = new HttpClient(_httpHandler, disposeHandler: false);
		var form = new Dictionary<string, string>
		{
			["grant_type"]    = "client_credentials",
			["client_id"]     = clientId,
			["client_secret"] = clientSecret,
		};
		if (!string.IsNullOrWhiteSpace(scope)) form["scope"] = scope;

		using var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(form), ct);
		// A failed response returns null and caches nothing, so the next call tries again.
		if (!resp.IsSuccessStatusCode) return null;

		var body      = await resp.Content.ReadAsStringAsync(ct);
		var tokenJson = JsonDocument.Parse(body).RootElement;
		var token     = tokenJson.TryGetProperty("access_token", out var at) ? at.GetString() : null;
		// When the response has no expires_in, the token is treated as valid for 3600 seconds.
		var expiresIn = tokenJson.TryGetProperty("expires_in",   out var ei) ? ei.GetInt32() : 3600;

		if (token is null) return null;
		// Replaces any earlier entry; the expiry is absolute, counted from the time the response
		// is read.
		_tokenCache[credentialName] = (token, DateTime.UtcNow.AddSeconds(expiresIn));
		return token;
	}

	private SqliteConnection Open()
	{
		var conn = new SqliteConnection(_connectionString);
		conn.Open();
		return conn;
	}

	/// <summary>
	/// Runs a statement that returns no rows; EnsureSchema uses it.
	/// </summary>
	private static void Exec(SqliteConnection conn, string sql)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = sql;
		cmd.ExecuteNonQuery();
	}

	/// <summary>
	/// Reads by ordinal, matching the column order of the SELECT in GetByIdAsync.
	/// </summary>
	private static CredentialEntry MapFull(SqliteDataReader r) => new()
	{
		Id             = r.GetInt32(0),
		Name           = r.GetString(1),
		Type           = Enum.Parse<CredentialType>(r.GetString(2)),
		Description    = r.GetString(3),
		EncryptedValue = r.GetString(4),
		CreatedAt      = DateTime.Parse(r.GetString(5)),
		UpdatedAt      = DateTime.Parse(r.GetString(6))
	};
}
