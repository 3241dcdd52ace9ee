using Dalsavik.Core.Engine;
using Dalsavik.Stubs.ObjectStorage;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>cloudStorage.uploadFile / downloadFile / deleteFile / listFiles: local, and S3/GCS/Azure against stubs/ObjectStorage.</summary>
public class CloudStorageConnectorTests
{
    /// <summary>
    /// Relative file paths in these tests resolve under this directory.
    /// </summary>
    private static readonly string DataRoot = Path.Combine(AppContext.BaseDirectory, "data");

    private static string WriteSource(string text)
    {
        // A Guid file name keeps tests from colliding. The path returned is relative to DataRoot,
        // which is how sourceFilePath is given.
        var rel = Path.Combine("c1a-src", $"{Guid.NewGuid():N}.csv");
        Directory.CreateDirectory(Path.Combine(DataRoot, "c1a-src"));
        File.WriteAllText(Path.Combine(DataRoot, rel), text);
        return rel;
    }

    [Theory]
    [InlineData("s3")]
    [InlineData("gcs")]
    [InlineData("azure")]
    public async Task Upload_download_delete_round_trip_through_the_object_store(string provider)
    {
        await using var store = await ObjectStorageServer.StartAsync();
        // Azure takes the endpoint URL as its accepted key; s3 and gcs take "cloud-key".
        var key = provider == "azure" ? store.BaseUrl : "cloud-key";
        store.AcceptedKeys.Add(key);
        var source = WriteSource("id,value\n1,42\n");
        var dl = $"c1a-dl-{Guid.NewGuid():N}";
        var conn = new Dictionary<string, object?> { ["storageProvider"] = provider, ["basePath"] = "reports", ["accessKey"] = key, ["endpointUrl"] = store.BaseUrl };
        using var harness = new EngineHarness();

        // new(conn) copies the shared connection settings, so each node's extra keys stay in that
        // node alone.
        var graph = EngineHarness.Chain(
            ("cloudStorage.uploadFile", new(conn) { ["sourceFilePath"] = source, ["destinationPath"] = "2026/q4.csv" }),
            ("cloudStorage.downloadFile", new(conn) { ["remotePath"] = "2026/q4.csv", ["localPath"] = dl }),
            ("cloudStorage.deleteFile", new(conn) { ["filePath"] = "2026/q4.csv" }));
        var ctx = await harness.RunAsync(graph);

        // deleteFile is Dangerous: the run waits for an operator before it.
        Assert.Equal(WorkflowRunState.AwaitingApproval, ctx.State);
        // Upload and download are already done before the pause; the object is keyed by (basePath,
        // destinationPath).
        Assert.Equal("id,value\n1,42\n", System.Text.Encoding.UTF8.GetString(store.Objects[("reports", "2026/q4.csv")].Data));
        Assert.Equal("id,value\n1,42\n", File.ReadAllText(ctx.Out("n2").GetProperty("localFilePath").GetString()!));

        ctx = await harness.ApproveAsync(graph, ctx);
        Assert.True(ctx.State == WorkflowRunState.Completed, $"{ctx.State}: {ctx.ErrorMessage}");
        // Only after approval does deleteFile remove the object.
        Assert.Empty(store.Objects);
    }

    [Fact]
    public async Task Local_storage_lists_uploaded_files_and_deletes_them()
    {
        var bucket = $"c1a-local-{Guid.NewGuid():N}";
        var source = WriteSource("a;b");
        using var harness = new EngineHarness();

        // No storageProvider is set, so files go under DataRoot/<bucket>.
        var graph = EngineHarness.Chain(
            ("cloudStorage.uploadFile", new() { ["basePath"] = bucket, ["sourceFilePath"] = source, ["destinationPath"] = "in/x.csv" }),
            ("cloudStorage.listFiles", new() { ["basePath"] = bucket, ["directory"] = "in" }),
            ("cloudStorage.deleteFile", new() { ["basePath"] = bucket, ["filePath"] = "in/x.csv" }));
        var ctx = await harness.RunAsync(graph);

        Assert.Equal(WorkflowRunState.AwaitingApproval, ctx.State);
        ctx = await harness.ApproveAsync(graph, ctx);
        Assert.True(ctx.State == WorkflowRunState.Completed, $"{ctx.State}: {ctx.ErrorMessage}");
        // The listing ran before the approved delete, so it still names x.csv.
        var listed = ctx.Out("n2");
        Assert.Contains("x.csv", listed.ToString());
        Assert.False(File.Exists(Path.Combine(DataRoot, bucket, "in", "x.csv")));
    }

    [Fact]
    public async Task A_refused_key_fails_the_upload()
    {
        await using var store = await ObjectStorageServer.StartAsync();
        store.AcceptedKeys.Add("right");
        using var harness = new EngineHarness();

        // The server refuses "wrong", so the upload stores nothing and dead-letters on its single
        // attempt.
        var ctx = await harness.RunOnceAsync(EngineHarness.Chain(("cloudStorage.uploadFile", new()
            { ["storageProvider"] = "s3", ["basePath"] = "b", ["accessKey"] = "wrong", ["endpointUrl"] = store.BaseUrl,
              ["sourceFilePath"] = WriteSource("x"), ["destinationPath"] = "x.txt" })));

        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Empty(store.Objects);
    }
}
