using Microsoft.Data.Sqlite;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// The SQLite tables of the vault, the counterparts of <see cref="MySqlVaultSchema"/> without the
/// table prefix. Every statement is IF NOT EXISTS; later columns are added by
/// <see cref="SqliteConnectionFactory"/>.
/// </summary>
public static class SqliteSchema
{
    public static void EnsureCreated(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS workspaces (
                id TEXT NOT NULL PRIMARY KEY,
                user_id TEXT NOT NULL,
                name TEXT NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_workspaces_user ON workspaces(user_id);

            CREATE TABLE IF NOT EXISTS memory_items (
                id TEXT NOT NULL PRIMARY KEY,
                user_id TEXT NOT NULL,
                workspace_id TEXT NOT NULL,
                type TEXT NOT NULL,
                category TEXT NOT NULL,
                title TEXT NOT NULL,
                file_path TEXT NULL,
                extracted_text TEXT NULL,
                embedding_vector BLOB NULL,
                metadata TEXT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_items_user_ws ON memory_items(user_id, workspace_id);
            CREATE INDEX IF NOT EXISTS idx_items_category ON memory_items(user_id, workspace_id, category);

            CREATE TABLE IF NOT EXISTS memory_chunks (
                id TEXT NOT NULL PRIMARY KEY,
                user_id TEXT NOT NULL,
                workspace_id TEXT NOT NULL,
                item_id TEXT NOT NULL,
                chunk_index INTEGER NOT NULL,
                page INTEGER NULL,
                text TEXT NOT NULL,
                embedding_vector BLOB NULL
            );
            CREATE INDEX IF NOT EXISTS idx_chunks_scope ON memory_chunks(user_id, workspace_id);
            CREATE INDEX IF NOT EXISTS idx_chunks_item ON memory_chunks(item_id);

            CREATE TABLE IF NOT EXISTS relations (
                id TEXT NOT NULL PRIMARY KEY,
                user_id TEXT NOT NULL,
                workspace_id TEXT NOT NULL,
                from_item_id TEXT NOT NULL,
                relation_type TEXT NOT NULL,
                to_item_id TEXT NULL,
                to_entity TEXT NULL,
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_rel_user_ws ON relations(user_id, workspace_id);
            CREATE INDEX IF NOT EXISTS idx_rel_from ON relations(user_id, workspace_id, from_item_id);
            CREATE INDEX IF NOT EXISTS idx_rel_entity ON relations(user_id, workspace_id, to_entity);
            """;
        command.ExecuteNonQuery();
    }
}
