/*
 * Opens connections to a SQLite file and brings its schema up to date the first time a connection
 * is opened. The first Open call runs the table setup, adds any missing columns, creates the
 * file-hash indexes and fills in empty search columns, all under a lock. After that, Open returns
 * a plain open connection. Each connection belongs to the caller, who must dispose it.
 */
using Microsoft.Data.Sqlite;

namespace MemoryVault.Core.Implementations;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only after every schema step has finished, so if a step throws out of Open, the next
    /// Open runs the whole sequence again.
    /// </summary>
    private bool _schemaReady;
    private readonly object _gate = new();

    /// <summary>
    /// Creates the parent directory when the path has one; a bare file name has no directory part
    /// and resolves against the working directory. Shared cache lets connections in this process
    /// share one page cache.
    /// </summary>
    public SqliteConnectionFactory(string sqlitePath)
    {
        var dir = Path.GetDirectoryName(sqlitePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = sqlitePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
    }

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Double-checked locking: the outer test skips the lock once the schema is ready, and the
        // inner test stops a second thread that was waiting on the lock from repeating the work.
        if (!_schemaReady)
        {
            lock (_gate)
            {
                if (!_schemaReady)
                {
                    SqliteSchema.EnsureCreated(connection);
                    TryAddColumn(connection, "memory_items", "file_hash", "TEXT");
                    TryAddColumn(connection, "memory_items", "search_blob", "TEXT");
                    TryAddColumn(connection, "memory_chunks", "text_search", "TEXT");
                    EnsureActiveHashIndex(connection);
                    BackfillSearchIndexes(connection);
                    _schemaReady = true;
                }
            }
        }

        return connection;
    }

    /// <summary>
    /// Because it runs once per factory instance, one call fills at most 2000 items and 5000
    /// chunks; any rows left over stay empty until a later factory runs it again.
    /// </summary>
    private static void BackfillSearchIndexes(SqliteConnection connection)
    {
        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = """
SELECT id, IFNULL(title,''), IFNULL(extracted_text,''), IFNULL(metadata,'')
FROM memory_items
WHERE search_blob IS NULL OR search_blob = ''
LIMIT 2000;
""";
                using var reader = cmd.ExecuteReader();
                var pending = new List<(string Id, string Blob)>();

                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    var title = reader.GetString(1);
                    var text = reader.GetString(2);
                    var meta = reader.GetString(3);
                    // For example, title "A", text "B" and empty metadata are normalized as
                    // "A\nB\n".
                    var blob = TextNormalize.ForSearch(title + "\n" + text + "\n" + meta);
                    pending.Add((id, blob));
                }

                // All rows are read and the reader is closed before any update runs, so no UPDATE
                // touches the table while the SELECT is still stepping through it.
                reader.Close();

                foreach (var row in pending)
                {
                    using var update = connection.CreateCommand();
                    update.CommandText = "UPDATE memory_items SET search_blob = $b WHERE id = $id;";
                    update.Parameters.AddWithValue("$b", row.Blob);
                    update.Parameters.AddWithValue("$id", row.Id);
                    update.ExecuteNonQuery();
                }
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = """
SELECT id, IFNULL(text,'') FROM memory_chunks
WHERE text_search IS NULL OR text_search = ''
LIMIT 5000;
""";
                using var reader = cmd.ExecuteReader();
                var pending = new List<(string Id, string Norm)>();

                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    var text = reader.GetString(1);
                    pending.Add((id, TextNormalize.ForSearch(text)));
                }

                reader.Close();

                foreach (var row in pending)
                {
                    using var update = connection.CreateCommand();
                    update.CommandText = "UPDATE memory_chunks SET text_search = $t WHERE id = $id;";
                    update.Parameters.AddWithValue("$t", row.Norm);
                    update.Parameters.AddWithValue("$id", row.Id);
                    update.ExecuteNonQuery();
                }
            }
        }
        catch (SqliteException)
        {
            // Ignorera backfill-fel så att appen kan starta.
        }
    }

    private static void TryAddColumn(SqliteConnection connection, string table, string column, string type)
    {
        using var check = connection.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table});";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        reader.Close();
        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
        alter.ExecuteNonQuery();

        // Runs every time a column is actually added, whichever table received it.
        using var addIndex = connection.CreateCommand();
        addIndex.CommandText = "CREATE INDEX IF NOT EXISTS idx_memory_hash ON memory_items(user_id, workspace_id, file_hash);";
        addIndex.ExecuteNonQuery();
    }

    /// <summary>
    /// A partial unique index allows only one row per user, workspace and hash among rows that have
    /// a hash and are not marked deleted. Deleted rows may repeat a hash.
    /// </summary>
    private static void EnsureActiveHashIndex(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
CREATE UNIQUE INDEX IF NOT EXISTS idx_memory_hash_active
ON memory_items(user_id, workspace_id, file_hash)
WHERE file_hash IS NOT NULL
  AND NOT (
        ifnull(json_extract(metadata, '$.deleted'), 0) = 1
     OR lower(ifnull(json_extract(metadata, '$.status'), '')) = 'deleted'
  );
""";
        // Creation fails if active duplicates already exist; that error is swallowed so Open still
        // succeeds, and the index is left missing.
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
        }
    }
}
