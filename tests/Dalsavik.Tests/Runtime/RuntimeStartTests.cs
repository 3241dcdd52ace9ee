using System.Net;
using System.Text.Json;
using Stubs.ChatPlatforms;

namespace Dalsavik.Tests.Runtime;

/// <summary>Start-up from the shipped example and from bad manifests; approve/arm/cancel on a dangerous step.</summary>
public sealed class RuntimeStartTests
{
    [Fact]
    public async Task Start_WithShippedExample_ServesDashboardAndRunsTheWorkflow()
    {
        var example = Path.Combine(RuntimeHost.RepoRoot, "examples", "runtime", "runtime-manifest.nodpkg");
        await using var host = await RuntimeHost.StartAsync(example);

        Assert.Contains("Hello Runtime", await host.Http.GetStringAsync("/"));
        using var resp = await host.Http.PostAsync("/api/agent/event", RuntimeFixture.JsonContent(new { workflowId = 1 }));
        Assert.Equal(HttpStatusCode.Accepted, resp.StatusCode);
        var job = await host.WaitForJobAsync(j => j.GetProperty("state").GetString() == "Completed");
        var steps = await host.GetJsonAsync($"/api/steps/{job.GetProperty("jobId").GetString()}");
        Assert.Contains("hello from the runtime", steps[1].GetProperty("output").GetString());
    }

    [Fact]
    public async Task Start_WithMissingOrCorruptManifest_ExitsWithCode1()
    {
        var empty = Directory.CreateTempSubdirectory("dalsavik-rt-empty-").FullName;
        var (code, output) = await RuntimeHost.RunToExitAsync(empty);
        Assert.Equal(1, code);
        Assert.Contains("No runtime manifest found", output);

        File.WriteAllBytes(Path.Combine(empty, "runtime-manifest.nodpkg"), "NODP not a package"u8.ToArray());
        (code, output) = await RuntimeHost.RunToExitAsync(empty);
        Assert.Equal(1, code);
        Assert.Contains("[FATAL] Failed to load runtime manifest", output);
        Directory.Delete(empty, recursive: true);
    }

    [Fact]
    public void ShippedPackage_DecryptsToTheShippedJson()
    {
        var dir = Path.Combine(RuntimeHost.RepoRoot, "examples", "runtime");
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "runtime-manifest.json")),
            Dalsavik.Runtime.Security.RuntimeManifestPackage.Decrypt(File.ReadAllBytes(Path.Combine(dir, "runtime-manifest.nodpkg"))));
    }

    [Fact]
    public async Task DangerousStep_WaitsForApproval_AlertsTheWebhook_RunsAfterApprove_AndCancels()
    {
        await using var receiver = await ChatPlatformServer.StartAsync("unused");
        // cloudStorage "local" keeps files under the Runtime's data/storage folder.
        var fileName = $"runtime-tests/{Guid.NewGuid():N}.txt";
        var file = Path.Combine(Path.GetDirectoryName(RuntimeHost.RuntimeDll)!, "data", "storage", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, "old report");
        var manifest = RuntimeHost.PackManifest(JsonSerializer.Serialize(new
        {
            workflowId = 2,
            workflowName = "Dangerous cleanup",
            graphJson = RuntimeFixture.Graph(("cloudStorage.deleteFile", new { storageProvider = "local", filePath = fileName })),
        }));
        await using var host = await RuntimeHost.StartAsync(manifest,
            "--Runtime:ApprovalAlerts:Enabled=true",
            "--Runtime:ApprovalAlerts:WebhookPlatform=slack",
            $"--Runtime:ApprovalAlerts:WebhookUrl={receiver.BaseUrl}/hooks/approvals");

        await host.PostFormAsync("/run");
        var waiting = await host.WaitForJobAsync(j => j.GetProperty("state").GetString() == "AwaitingApproval");
        var runId = waiting.GetProperty("runId").GetString()!;
        Assert.Contains("action=\"/approve\"", await host.Http.GetStringAsync("/"));
        var alert = await RuntimeHost.EventuallyAsync(() => Task.FromResult(receiver.WebhookPosts.FirstOrDefault()));
        Assert.Contains(runId, alert["text"]!.GetValue<string>());

        // Arm is refused while the run waits for approval, and without confirmation text.
        var page = await host.PostFormAsync("/arm", new() { ["runId"] = runId, ["operatorName"] = "bob", ["confirmationText"] = "" });
        Assert.Contains("Confirmation text is required for arm.", page);

        await host.PostFormAsync("/approve", new() { ["runId"] = runId, ["operatorName"] = "alice", ["comment"] = "ok" });
        var done = await host.WaitForJobAsync(j => j.GetProperty("runId").GetString() == runId
                                                  && j.GetProperty("state").GetString() == "Completed");
        Assert.False(File.Exists(file));

        await host.PostFormAsync("/run");
        var second = await host.WaitForJobAsync(j => j.GetProperty("state").GetString() == "AwaitingApproval");
        await host.PostFormAsync("/cancel", new() { ["jobId"] = second.GetProperty("jobId").GetString()! });
        await host.WaitForJobAsync(j => j.GetProperty("jobId").GetString() == second.GetProperty("jobId").GetString()
                                        && j.GetProperty("state").GetString() == "Cancelled");
    }

    [Fact]
    public async Task EventIngress_WithToken_RequiresIt_EvenFromLoopback()
    {
        var example = Path.Combine(RuntimeHost.RepoRoot, "examples", "runtime", "runtime-manifest.nodpkg");
        await using var host = await RuntimeHost.StartAsync(example, "--Runtime:EventIngressToken=s3cret");

        using var none = await host.Http.PostAsync("/api/agent/event", RuntimeFixture.JsonContent(new { workflowId = 1 }));
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);

        using var wrong = new HttpRequestMessage(HttpMethod.Post, "/api/agent/event") { Content = RuntimeFixture.JsonContent(new { workflowId = 1 }) };
        wrong.Headers.Add("X-Agent-Token", "nope");
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Http.SendAsync(wrong)).StatusCode);

        using var right = new HttpRequestMessage(HttpMethod.Post, "/api/agent/event") { Content = RuntimeFixture.JsonContent(new { workflowId = 1 }) };
        right.Headers.Add("X-Agent-Token", "s3cret");
        Assert.Equal(HttpStatusCode.Accepted, (await host.Http.SendAsync(right)).StatusCode);
    }
}
