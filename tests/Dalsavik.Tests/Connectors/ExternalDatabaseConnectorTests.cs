using System.Data.Common;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// externalDb against the Debian servers on 127.0.0.1: postgresql (role/db dalsavik_extdb, password extdb)
/// and mariadb-server (user dalsavik_extdb@127.0.0.1, db dalsavik_extdb). The sqlserver provider is not
/// run: SQL Server has no Debian package.
/// </summary>
public class ExternalDatabaseConnectorTests
{
    private const string Pg = "Host=127.0.0.1;Port=5432;Username=dalsavik_extdb;Password=extdb;Database=dalsavik_extdb";
    private const string My = "Server=127.0.0.1;Port=3306;User ID=dalsavik_extdb;Password=extdb;Database=dalsavik_extdb";

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public async Task Insert_select_and_procedure_run_against_the_server(string provider)
    {
        var pg = provider == "postgresql";
        var conn = pg ? Pg : My;
        var table = $"orders_{Guid.NewGuid():N}"[..20];
        var proc = $"order_total_{table[7..]}";
        await Exec(provider, conn, $"CREATE TABLE {table} (id int primary key, qty int, price int)",
            pg ? $"CREATE PROCEDURE {proc}(oid bigint, INOUT total int DEFAULT NULL) LANGUAGE sql AS $$ SELECT qty * price FROM {table} WHERE id = oid $$"
               : $"CREATE PROCEDURE {proc}(IN oid INT) SELECT qty * price FROM {table} WHERE id = oid");
        try
        {
            using var h = new EngineHarness();
            var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
                ("externalDb.testConnection", new() { ["dbProvider"] = provider, ["connectionString"] = conn }),
                ("externalDb.executeCommand", new() { ["dbProvider"] = provider, ["connectionString"] = conn,
                    ["command"] = $"INSERT INTO {table} (id, qty, price) VALUES (@id, @qty, 7), (@id + 1, 1, 1)",
                    ["parameters"] = "{\"id\":10,\"qty\":3}" }),
                ("externalDb.executeQuery", new() { ["dbProvider"] = provider, ["connectionString"] = conn,
                    ["query"] = $"SELECT id, qty * price AS total FROM {table} WHERE qty >= @min ORDER BY id", ["parameters"] = "{\"min\":2}" }),
                ("externalDb.callProcedure", new() { ["dbProvider"] = provider, ["connectionString"] = conn,
                    ["procedureName"] = proc, ["parameters"] = "{\"oid\":10}" })));

            Assert.Equal(WorkflowRunState.Completed, ctx.State);
            Assert.True(ctx.Out("n1").GetProperty("success").GetBoolean());
            Assert.False(ctx.Out("n1").GetProperty("simulated").GetBoolean());
            Assert.True(ctx.Out("n1").GetProperty("connected").GetBoolean());
            Assert.True(ctx.Out("n1").GetProperty("latencyMs").GetInt64() >= 0);
            Assert.Equal(2, ctx.Out("n2").GetProperty("affectedRows").GetInt32());
            var q = ctx.Out("n3");
            Assert.Equal(1, q.GetProperty("rowCount").GetInt32());
            Assert.Equal(21, q.GetProperty("rows")[0].GetProperty("total").GetInt32());
            Assert.Equal(21, ctx.Out("n4").GetProperty("output").GetInt32());
        }
        finally { await Exec(provider, conn, $"DROP PROCEDURE {proc}", $"DROP TABLE {table}"); }
    }

    [Fact]
    public async Task Refused_connection_and_mutating_query_are_reported()
    {
        using var h = new EngineHarness();
        var closed = $"Host=127.0.0.1;Port={WorkflowGraphs.ClosedPort()};Username=x;Password=y;Database=z;Timeout=3";
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("externalDb.testConnection", new() { ["connectionString"] = closed })));
        Assert.False(ctx.Out("n1").GetProperty("success").GetBoolean());
        Assert.False(ctx.Out("n1").GetProperty("connected").GetBoolean());
        Assert.True(ctx.Out("n1").GetProperty("ok").GetBoolean());

        ctx = await h.RunOnceAsync(EngineHarness.Chain(("externalDb.executeQuery", new() { ["connectionString"] = closed, ["query"] = "SELECT 1" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("externalDb.executeQuery", new() { ["connectionString"] = Pg, ["query"] = "SELECT 1 FROM t WHERE 1=1 OR DELETE" })));
        Assert.Contains("disallowed keywords", ctx.ErrorMessage);
    }

    private static async Task Exec(string provider, string conn, params string[] sql)
    {
        await using DbConnection c = provider == "mysql" ? new MySqlConnector.MySqlConnection(conn) : new Npgsql.NpgsqlConnection(conn);
        await c.OpenAsync();
        foreach (var s in sql) { await using var cmd = c.CreateCommand(); cmd.CommandText = s; await cmd.ExecuteNonQueryAsync(); }
    }
}
