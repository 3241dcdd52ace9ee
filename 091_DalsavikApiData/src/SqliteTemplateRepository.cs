/*
 * Stores workflow templates in a SQLite file and serves them as full records, summaries, filtered
 * pages and category lists. Construction first creates or upgrades the WorkflowTemplates table,
 * then syncs the BuiltInTemplates list into it. The sync is skipped when a stored stamp still
 * matches and every built-in id is present. Every query method opens its own short-lived
 * connection through Open and reads rows in fixed column orders. ReadSummary relies on those
 * orders.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using Microsoft.Extensions.Configuration;

using Dalsavik.Core.Templates;



namespace Dalsavik.Api.Data;



/// <summary>SQLite implementation of <see cref="ITemplateRepository"/>.</summary>

public sealed class SqliteTemplateRepository : ITemplateRepository

{

    private readonly string _connectionString;



    public SqliteTemplateRepository(IConfiguration configuration)

    {

        var path = SqlitePathResolver.Resolve(configuration);

        // The resolved path goes into the connection string as is, so every connection this
        // instance opens points at the same file.
        _connectionString = $"Data Source={path}";

        // The schema must exist, including the OnPremOnly column, before SeedTemplates inserts
        // rows that write that column.
        EnsureSchema();

        SeedTemplates();

    }



    private void EnsureSchema()

    {

        using var conn = Open();

        Exec(conn, """

CREATE TABLE IF NOT EXISTS WorkflowTemplates (

    Id          INTEGER PRIMARY KEY,

    Name        TEXT NOT NULL,

    Description TEXT NOT NULL DEFAULT '',

    Category    TEXT NOT NULL DEFAULT 'General',

    GraphJson   TEXT NOT NULL DEFAULT '{}',

    OnPremOnly  INTEGER NOT NULL DEFAULT 0,

    CreatedAt   TEXT NOT NULL

);

""");

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a table that already
        // existed without OnPremOnly needs the column added separately.
        EnsureOnPremOnlyColumn(conn);

    }



    private static void EnsureOnPremOnlyColumn(SqliteConnection conn)

    {

        using var cmd = conn.CreateCommand();

        cmd.CommandText = "PRAGMA table_info(WorkflowTemplates);";

        using var r = cmd.ExecuteReader();

        while (r.Read())

        {

            if (string.Equals(r.GetString(1), "OnPremOnly", StringComparison.OrdinalIgnoreCase))

                return;

        }



        // The default of 0 fills every existing row, so those templates read back as not on-prem
        // only and as cloud ready.
        Exec(conn, "ALTER TABLE WorkflowTemplates ADD COLUMN OnPremOnly INTEGER NOT NULL DEFAULT 0;");

    }



    private void SeedTemplates()

    {

        using var conn = Open();

        Exec(conn, """
CREATE TABLE IF NOT EXISTS SchemaMeta (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);
""");



        // The stamp joins the template count, the sum of ids and the sum of GraphJson lengths; for
        // example, ids 1, 2, 3 with graph lengths 10, 20, 30 give "3:6:60". A change to any of
        // these parts forces a reseed, but an edit that keeps all three the same does not.
        var stamp = $"{BuiltInTemplates.All.Count}:{BuiltInTemplates.All.Sum(t => (long)t.Id)}:{BuiltInTemplates.All.Sum(t => (long)(t.GraphJson?.Length ?? 0))}";

        using (var stampCmd = conn.CreateCommand())

        {

            stampCmd.CommandText = "SELECT Value FROM SchemaMeta WHERE Key = 'TemplatesSeedStamp' LIMIT 1;";

            // With no stored row this is null, which never equals the stamp, so the first run
            // always seeds.
            var existing = stampCmd.ExecuteScalar() as string;

            if (string.Equals(existing, stamp, StringComparison.Ordinal))

            {

                using var countCmd = conn.CreateCommand();

                countCmd.CommandText = "SELECT COUNT(*) FROM WorkflowTemplates;";

                // A matching stamp is not enough on its own: rows may have been deleted since, so
                // the count and id checks must also pass before seeding is skipped.
                if (Convert.ToInt32(countCmd.ExecuteScalar()) >= BuiltInTemplates.All.Count && !HasMissingBuiltInIds(conn))

                    return;

            }

        }



        // All upserts and the new stamp commit together, so a failure partway leaves the old stamp
        // in place and the next start retries the seed.
        using var tx = conn.BeginTransaction();

        foreach (var t in BuiltInTemplates.All)

        {

            using var cmd = conn.CreateCommand();

            cmd.Transaction = tx;

            // On conflict the update leaves CreatedAt out, so an existing row keeps its first
            // CreatedAt while its other built-in fields are overwritten. Rows whose ids are not in
            // the built-in list are never touched.
            cmd.CommandText = """
INSERT INTO WorkflowTemplates (Id, Name, Description, Category, GraphJson, OnPremOnly, CreatedAt)
VALUES ($id, $name, $desc, $cat, $graph, $onPrem, $created)
ON CONFLICT(Id) DO UPDATE SET
    Name        = excluded.Name,
    Description = excluded.Description,
    Category    = excluded.Category,
    GraphJson   = excluded.GraphJson,
    OnPremOnly  = excluded.OnPremOnly;
""";

            cmd.Parameters.AddWithValue("$id", t.Id);

            cmd.Parameters.AddWithValue("$name", t.Name);

            cmd.Parameters.AddWithValue("$desc", t.Description);

            cmd.Parameters.AddWithValue("$cat", t.Category);

            // GraphJson is stored trimmed of surrounding whitespace.
            cmd.Parameters.AddWithValue("$graph", t.GraphJson.Trim());

            cmd.Parameters.AddWithValue("$onPrem", t.OnPremOnly ? 1 : 0);

            cmd.Parameters.AddWithValue("$created", "2025-01-01T00:00:00");

            cmd.ExecuteNonQuery();

        }



        using (var metaCmd = conn.CreateCommand())

        {

            metaCmd.Transaction = tx;

            metaCmd.CommandText = """
INSERT INTO SchemaMeta (Key, Value) VALUES ('TemplatesSeedStamp', $v)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
""";

            metaCmd.Parameters.AddWithValue("$v", stamp);

            metaCmd.ExecuteNonQuery();

        }



        tx.Commit();

    }



    private static bool HasMissingBuiltInIds(SqliteConnection conn)

    {

        using var cmd = conn.CreateCommand();

        cmd.CommandText = "SELECT Id FROM WorkflowTemplates;";

        var ids = new HashSet<int>();

        using (var r = cmd.ExecuteReader())

        {

            while (r.Read())

                ids.Add(r.GetInt32(0));

        }



        // Returns true as soon as any built-in id is absent from the table. Extra ids in the table
        // have no effect.
        return BuiltInTemplates.All.Any(t => !ids.Contains(t.Id));

    }



    public async Task<IEnumerable<WorkflowTemplateSummary>> ListAsync()

    {

        using var conn = Open();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = "SELECT Id, Name, Description, Category, CreatedAt, OnPremOnly FROM WorkflowTemplates ORDER BY Id;";

        using var r = await cmd.ExecuteReaderAsync();

        var list = new List<WorkflowTemplateSummary>();

        while (await r.ReadAsync())

            list.Add(ReadSummary(r));

        return list;

    }



    public async Task<TemplatePageResult> ListPagedAsync(TemplateQuery query)

    {

        // Page numbers below 1 become 1, and page size is held between 1 and 100; page 3 of size
        // 20 gives offset 40.
        var page     = Math.Max(1, query.Page);

        var pageSize = Math.Clamp(query.PageSize, 1, 100);

        var offset   = (page - 1) * pageSize;



        var conditions = new List<string>();



        using var conn = Open();



        // Each token adds its own condition, and the conditions are joined with AND. A row must
        // therefore contain every token as a substring of Name, Description or Category, and
        // different tokens may match different columns.
        var searchTokens = TemplateSearch.Tokenize(query.Search, 2, 3);

        for (var i = 0; i < searchTokens.Length; i++)

            conditions.Add($"(Name LIKE $search{i} OR Description LIKE $search{i} OR Category LIKE $search{i})");

        if (!string.IsNullOrWhiteSpace(query.Category))

            conditions.Add("Category = $category");



        // Only fixed SQL text and parameter names are placed in the clause; user values are bound
        // as parameters below.
        var whereClause = conditions.Count > 0

            ? "WHERE " + string.Join(" AND ", conditions)

            : "";



        // Any Sort value not listed here, including null, sorts by Name. "newest" and "oldest" go
        // by Id, not CreatedAt.
        var orderBy = query.Sort switch

        {

            "category" => "ORDER BY Category, Name",

            "newest"   => "ORDER BY Id DESC",

            "oldest"   => "ORDER BY Id ASC",

            _          => "ORDER BY Name"

        };



        // The count and data commands have separate parameter collections, so the same search and
        // category values are bound on each one.
        using var countCmd = conn.CreateCommand();

        countCmd.CommandText = $"SELECT COUNT(*) FROM WorkflowTemplates {whereClause};";

        for (var i = 0; i < searchTokens.Length; i++)

            countCmd.Parameters.AddWithValue($"$search{i}", $"%{searchTokens[i]}%");

        if (!string.IsNullOrWhiteSpace(query.Category))

            countCmd.Parameters.AddWithValue("$category", query.Category);

        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());



        using var dataCmd = conn.CreateCommand();

        dataCmd.CommandText = $"SELECT Id, Name, Description, Category, CreatedAt, OnPremOnly FROM WorkflowTemplates {whereClause} {orderBy} LIMIT $limit OFFSET $offset;";

        for (var i = 0; i < searchTokens.Length; i++)

            dataCmd.Parameters.AddWithValue($"$search{i}", $"%{searchTokens[i]}%");

        if (!string.IsNullOrWhiteSpace(query.Category))

            dataCmd.Parameters.AddWithValue("$category", query.Category);

        dataCmd.Parameters.AddWithValue("$limit", pageSize);

        dataCmd.Parameters.AddWithValue("$offset", offset);



        var items = new List<WorkflowTemplateSummary>();

        using var r = await dataCmd.ExecuteReaderAsync();

        while (await r.ReadAsync())

            items.Add(ReadSummary(r));



        // For example, 45 matches at size 20 give 3 pages, and 0 matches give 0 pages. The
        // requested page is returned as is even when it lies past the last page, in which case
        // items is empty.
        var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

        return new TemplatePageResult(items, totalCount, page, pageSize, totalPages);

    }



    public async Task<IReadOnlyList<string>> GetCategoriesAsync()

    {

        using var conn = Open();

        using var cmd = conn.CreateCommand();

        // DISTINCT with ORDER BY returns each stored category once, sorted by SQLite's default
        // binary collation.
        cmd.CommandText = "SELECT DISTINCT Category FROM WorkflowTemplates ORDER BY Category;";

        var list = new List<string>();

        using var r = await cmd.ExecuteReaderAsync();

        while (await r.ReadAsync())

            list.Add(r.GetString(0));

        return list;

    }



    public async Task<WorkflowTemplate?> GetAsync(int id)

    {

        using var conn = Open();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = "SELECT Id, Name, Description, Category, GraphJson, OnPremOnly, CreatedAt FROM WorkflowTemplates WHERE Id = $id;";

        cmd.Parameters.AddWithValue("$id", id);

        using var r = await cmd.ExecuteReaderAsync();

        // A missing id yields null rather than an exception.
        if (!await r.ReadAsync()) return null;

        return new WorkflowTemplate

        {

            Id          = r.GetInt32(0),

            Name        = r.GetString(1),

            Description = r.GetString(2),

            Category    = r.GetString(3),

            GraphJson   = r.GetString(4),

            OnPremOnly  = r.GetInt32(5) != 0,

            CreatedAt   = r.GetString(6)

        };

    }



    /// <summary>
    /// Expects columns in the order Id, Name, Description, Category, CreatedAt, OnPremOnly.
    /// CloudReady is always the inverse of OnPremOnly.
    /// </summary>
    private static WorkflowTemplateSummary ReadSummary(SqliteDataReader r)

    {

        // Any nonzero stored value counts as on-prem only. The seeding code writes only 0 or 1.
        var onPremOnly = r.GetInt32(5) != 0;

        return new WorkflowTemplateSummary(

            Id:          r.GetInt32(0),

            Name:        r.GetString(1),

            Description: r.GetString(2),

            Category:    r.GetString(3),

            CreatedAt:   r.GetString(4),

            OnPremOnly:  onPremOnly,

            CloudReady: !onPremOnly);

    }



    /// <summary>
    /// Each caller gets a new open connection and disposes it, so no connection is shared between
    /// calls.
    /// </summary>
    private SqliteConnection Open()

    {

        var conn = new SqliteConnection(_connectionString);

        conn.Open();

        return conn;

    }



    /// <summary>
    /// Runs the SQL without parameters or a transaction. Here it is used only for schema
    /// statements.
    /// </summary>
    private static void Exec(SqliteConnection conn, string sql)

    {

        using var cmd = conn.CreateCommand();

        cmd.CommandText = sql;

        cmd.ExecuteNonQuery();

    }

}
