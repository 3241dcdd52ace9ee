using System.Security.Cryptography;
using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>Circuit breaker, crypto, CSV and Excel: local connectors run through the engine.</summary>
public sealed class LocalConnectorTests : IDisposable
{
    private readonly EngineHarness _h = new();
    public void Dispose() => _h.Dispose();

    private static Dictionary<string, object?> S(params (string K, object? V)[] kv) => kv.ToDictionary(x => x.K, x => x.V);

    [Fact]
    public async Task Circuit_breaker_opens_after_the_threshold_and_blocks_the_guard()
    {
        var key = Guid.NewGuid().ToString("N");
        var graph = EngineHarness.Chain(
            ("circuitBreaker.guard", S(("key", key), ("openDurationSeconds", "60"))),
            ("circuitBreaker.recordResult", S(("key", key), ("outcome", "failure"), ("failureThreshold", "2"))));
        var first = await _h.RunAsync(graph, new { });
        Assert.Equal("Closed", Out(first, "n2").GetProperty("state").GetString());
        var second = await _h.RunAsync(graph, new { });
        Assert.Equal("Open", Out(second, "n2").GetProperty("state").GetString());
        Assert.Equal(2, Out(second, "n2").GetProperty("failureCount").GetInt32());
        var third = await _h.RunAsync(graph, new { });
        Assert.Contains("n1", third.BlockedNodeIds);
        Assert.False(third.NodeOutputs.ContainsKey("n2"));
    }

    [Fact]
    public async Task Circuit_breaker_without_key_fails()
    {
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("circuitBreaker.guard", S())), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Equal("Circuit Key is required.", ctx.ErrorMessage);
    }

    [Fact]
    public async Task Crypto_hash_hmac_encrypt_and_decrypt()
    {
        var key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("crypto.hash", S(("algorithm", "SHA256"), ("input", "hello"))),
            ("crypto.hmac", S(("secretKey", "s3cret"), ("input", "hello"))),
            ("crypto.encrypt", S(("key", key), ("input", "top secret")))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(Convert.ToHexString(SHA256.HashData("hello"u8)), Out(ctx, "n1").GetProperty("hash").GetString(), ignoreCase: true);
        Assert.Equal(Convert.ToHexString(HMACSHA256.HashData("s3cret"u8.ToArray(), "hello"u8.ToArray())),
            Out(ctx, "n2").GetProperty("signature").GetString(), ignoreCase: true);
        var enc = Out(ctx, "n3");

        var dec = await _h.RunAsync(EngineHarness.Chain(("crypto.decrypt", S(("key", key),
            ("iv", enc.GetProperty("iv").GetString()), ("input", enc.GetProperty("ciphertext").GetString())))), new { });
        Assert.Equal("top secret", Out(dec, "n1").GetProperty("plaintext").GetString());
    }

    [Fact]
    public async Task Crypto_encrypt_with_a_short_key_fails()
    {
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("crypto.encrypt", S(("key", Convert.ToBase64String(new byte[16])), ("input", "x")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("32 bytes", ctx.ErrorMessage);
    }

    [Fact]
    public async Task Csv_parse_generate_write_and_parse_file()
    {
        var file = Path.Combine(_h.DataDir, "out.csv");
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("csv.parse", S(("content", "name;qty\nbolt;4\n\"nut;M6\";10"), ("delimiter", ";"))),
            ("csv.generate", S(("headers", "qty,name"))),
            ("csv.writeFile", S(("filePath", file))),
            ("csv.parseFile", S(("filePath", file))),
            ("csvCloud.parse", S(("content", "a,b\n1,2"))),
            ("csvCloud.generate", S())), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(2, Out(ctx, "n1").GetProperty("rowCount").GetInt32());
        Assert.Equal("nut;M6", Out(ctx, "n1").GetProperty("rows")[1].GetProperty("name").GetString());
        Assert.StartsWith("qty,name", File.ReadAllText(file));
        Assert.Equal("10", Out(ctx, "n4").GetProperty("rows")[1].GetProperty("qty").GetString());
        Assert.Contains("1,2", Out(ctx, "n6").GetProperty("content").GetString());
    }

    [Fact]
    public async Task Csv_parse_file_that_is_missing_fails()
    {
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("csv.parseFile", S(("filePath", Path.Combine(_h.DataDir, "none.csv"))))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
    }

    [Fact]
    public async Task Excel_generate_write_parse_file_and_cloud_round_trip()
    {
        var file = Path.Combine(_h.DataDir, "out.xlsx");
        var rows = JsonSerializer.SerializeToElement(new[] { new { sku = "A-1", qty = "3" }, new { sku = "B<2>", qty = "7" } });
        var ctx = await RunApprovedAsync(_h, EngineHarness.Chain(
            ("excel.generate", S()),
            ("excel.writeFile", S(("filePath", file))),
            ("excel.parseFile", S(("filePath", file)))), rows);
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var parsed = Out(ctx, "n3").GetProperty("rows");
        Assert.Equal("B<2>", parsed[1].GetProperty("sku").GetString());
        Assert.Equal("7", parsed[1].GetProperty("qty").GetString());

        var b64 = Out(ctx, "n1").GetProperty("content").GetString();
        var cloud = await RunApprovedAsync(_h, EngineHarness.Chain(("excelCloud.parse", S(("content", b64), ("hasHeaderRow", "false")))), new { });
        Assert.Equal("sku", Out(cloud, "n1").GetProperty("rows")[0].GetProperty("col1").GetString());
        Assert.Equal(3, Out(cloud, "n1").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Excel_parse_of_a_file_that_is_no_workbook_fails()
    {
        var file = Path.Combine(_h.DataDir, "plain.xlsx");
        File.WriteAllText(file, "not a workbook");
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("excel.parseFile", S(("filePath", file)))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("valid .xlsx", ctx.ErrorMessage);
    }
}
