/*
 * Runs schema statements so they can be repeated against databases at any schema stage.
 * SafeMigrate matches "ALTER TABLE t ADD COLUMN c" with the generated regex, then uses TableExists
 * and ColumnExists to skip the statement when the table is missing or the column is already there.
 * Any other SQL, such as CREATE INDEX, is executed directly and must make itself repeatable.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Dalsavik.Api.Data;

internal static partial class SqliteSchemaHelper
{
    /// <summary>
    /// Captures plain word identifiers only; quoted or bracketed names do not match, and such
    /// statements run without the existence checks.
    /// </summary>
    [GeneratedRegex(@"^\s*ALTER\s+TABLE\s+(?<table>\w+)\s+ADD\s+COLUMN\s+(?<column>\w+)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AddColumnRegex();
    // -------------------------------------------------------------------------
    // Low-level helpers
    // -------------------------------------------------------------------------

    public static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public static bool TableExists(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n LIMIT 1;";
        cmd.Parameters.AddWithValue("$n", table);
        // ExecuteScalar yields null when no row matches, so a non-null result means the table
        // exists.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Uses <c>PRAGMA table_info(...)</c>. SQLite does not support a reliable
    /// <c>ADD COLUMN IF NOT EXISTS</c> clause, so callers probe the schema first.
    /// </summary>
    public static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        // The table name is wrapped in double quotes with embedded quotes doubled; each result row
        // has the column name at index 1.
        cmd.CommandText = $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\");";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Compared ignoring case, matching SQLite's case-insensitive identifiers, so "ownerid"
            // finds OwnerId.
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static void ConfigureConcurrency(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // busy_timeout is in milliseconds, so a locked database is retried for up to 30 seconds
        // before failing.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;";
        cmd.ExecuteNonQuery();
    }

    public static void SafeMigrate(SqliteConnection conn, string sql)
    {
        var m = AddColumnRegex().Match(sql.Trim());
        if (m.Success)
        {
            var table  = m.Groups["table"].Value;
            var column = m.Groups["column"].Value;
            // A missing table makes the ADD COLUMN a silent no-op instead of an error.
            if (!TableExists(conn, table))
            {
                return;
            }

            if (ColumnExists(conn, table, column))
            {
                return;
            }
        }

        Exec(conn, sql);
    }
}
