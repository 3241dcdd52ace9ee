using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsavik.Tests.Api;
using Dalsavik.Tests.Cloud;

namespace Dalsavik.Tests.Runtime;

/// <summary>
/// The Runtime program against the Api as its control plane, both started, over real HTTP.
/// Heartbeats go out at start and then every 30 s, so the tests restart the Runtime on the same
/// data directory (same agent id and pairing) to get the next heartbeat at once.
/// </summary>
[Collection("cloud")]
public sealed class ControlPlaneTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// Builds a manual-trigger node "start" followed by the steps in a straight line with ids n0,
    /// n1, …, placed 200 apart on x. The third step is therefore "n2".
    /// </summary>
    private static string Graph(params (string Type, object Settings)[] steps)
    {
        var nodes = new JsonArray(new JsonObject { ["id"] = "start", ["position"] = new JsonObject { ["x"] = 0, ["y"] = 0 },
            ["data"] = new JsonObject { ["nodeType"] = "trigger.manual", ["label"] = "Start", ["settings"] = new JsonObject() } });
        var edges = new JsonArray();
        for (var i = 0; i < steps.Length; i++)
        {
            nodes.Add(new JsonObject { ["id"] = $"n{i}", ["position"] = new JsonObject { ["x"] = 200 * (i + 1), ["y"] = 0 },
                ["data"] = new JsonObject { ["nodeType"] = steps[i].Type, ["label"] = $"n{i}", ["settings"] = JsonSerializer.SerializeToNode(steps[i].Settings) } });
            edges.Add(new JsonObject { ["id"] = $"e{i}", ["source"] = i == 0 ? "start" : $"n{i - 1}", ["target"] = $"n{i}" });
        }
        return new JsonObject { ["nodes"] = nodes, ["edges"] = edges }.ToJsonString();
    }

    /// <summary>
    /// Polls every 300 ms until the probe returns a value; throws TimeoutException once the
    /// deadline passes.
    /// </summary>
    private static async Task<JsonElement> EventuallyJsonAsync(Func<Task<JsonElement?>> probe, int seconds = 40)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(300);
        }
        throw new TimeoutException("Condition not met in time.");
    }

    /// <summary>
    /// Returns the listed agent with this id and, when a status is given, that status as well;
    /// otherwise null, so it can serve as a probe for EventuallyJsonAsync.
    /// </summary>
    private static async Task<JsonElement?> AgentAsync(ApiHost api, string agentId, string? status = null)
    {
        var list = await api.JsonAsync(await api.Http.GetAsync("/api/agents"));
        foreach (var a in list.EnumerateArray())
            if (a.GetProperty("agentId").GetString() == agentId && (status is null || a.GetProperty("status").GetString() == status))
                return a;
        return null;
    }

    [Fact]
    public async Task Dashboard_login_pairs_the_runtime_which_heartbeats_and_uploads_metrics_to_the_api()
    {
        var (email, _) = await cloud.RegisterAsync("Pro");
        await using var api = await ApiHost.StartAsync($"Cloud:ControlPlaneUrl={cloud.BaseUrl}");
        // The metric is stamped three hours back. The ±5 minute query window below finds it only
        // if the upload keeps this timestamp rather than the upload time.
        var at = DateTime.UtcNow.AddHours(-3);
        var manifest = JsonNode.Parse(RuntimeHost.ExampleManifestJson)!.AsObject();
        manifest["graphJson"] = Graph(("metrics.publish", new { name = "line.pressure", value = "4.5", timestamp = at.ToString("O") }),
            ("formInput.createForm", new { title = "Shift report", fields = "[{\"name\":\"shift\",\"type\":\"text\"}]", requireAuth = "true" }),
            ("formInput.createForm", new { title = "Visitor log", fields = "[{\"name\":\"shift\",\"type\":\"text\"}]" }));
        manifest.Remove("dashboardConfigSchemaJson");
        var dir = RuntimeHost.PackManifest(manifest.ToJsonString());
        var data = Directory.CreateTempSubdirectory("dalsavik-cp-data-").FullName;
        // The same arguments, including the data directory, are used for the restart, so the agent
        // id and pairing carry over.
        string[] args = [$"--Runtime:ControlPlaneUrl={api.Http.BaseAddress}", "--Runtime:DashboardAuthEnabled=true",
            $"--Runtime:DataDirectory={data}", "--Runtime:EventIngressToken=line-token"];

        string agentId;
        await using (var rt = await RuntimeHost.StartAsync(dir, args))
        {
            // With dashboard login on, an anonymous request for "/" ends on the login page.
            Assert.Contains("/login", (await rt.Http.GetAsync("/")).RequestMessage!.RequestUri!.ToString());
            Assert.Equal(HttpStatusCode.Unauthorized, (await rt.Http.PostAsync("/api/agent/unpair", null)).StatusCode);
            // Sign-in goes Runtime -> Api -> cloud stand-in, and pairs the agent in the same request.
            var wrong = await rt.PostFormAsync("/auth/login", new() { ["email"] = email, ["password"] = "wrong-pass", ["returnUrl"] = "/" }, "/login");
            // A wrong password returns the login form again and leaves the agent unpaired.
            Assert.Contains("action=\"/auth/login\"", wrong);
            Assert.False((await rt.GetJsonAsync("/api/agent/pair/status")).GetProperty("isPaired").GetBoolean());
            await rt.PostFormAsync("/auth/login", new() { ["email"] = email, ["password"] = "Passw0rd!x", ["returnUrl"] = "/" }, "/login");
            var status = await rt.GetJsonAsync("/api/agent/pair/status");
            Assert.True(status.GetProperty("isPaired").GetBoolean(), status.ToString());
            agentId = status.GetProperty("agentId").GetString()!;

            // Forms pass the dashboard login: one created with requireAuth takes a submission from a signed-in user only, the other from anyone.
            rt.Http.DefaultRequestHeaders.Add("X-Agent-Token", "line-token");
            using (var run = await rt.Http.PostAsync("/api/agent/event", JsonContent.Create(new { workflowId = 1 })))
                Assert.Equal(HttpStatusCode.Accepted, run.StatusCode);
            var job = await rt.WaitForJobAsync(j => j.GetProperty("state").GetString() == "Completed");
            // Four step records: the trigger plus three steps. n1 and n2 are the two forms (n0
            // publishes the metric), so urls[0] is the form with requireAuth.
            var urls = (await rt.StepsAsync(job.GetProperty("jobId").GetString()!, 4)).EnumerateArray().Where(x => x.GetProperty("nodeId").GetString() is "n1" or "n2")
                .Select(x => JsonDocument.Parse(x.GetProperty("output").GetString()!).RootElement.GetProperty("formUrl").GetString()!).ToArray();
            using var anonymous = new HttpClient { BaseAddress = rt.Http.BaseAddress };
            // The anonymous client carries no sign-in cookie, so only the requireAuth form refuses
            // it.
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync(urls[0], new { data = new { shift = "late" } })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await rt.Http.PostAsJsonAsync(urls[0], new { data = new { shift = "late" } })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsJsonAsync(urls[1], new { data = new { shift = "late" } })).StatusCode);
        }

        // Restarted on the same data: the paired agent heartbeats with its session at once.
        await using var rt2 = await RuntimeHost.StartAsync(dir, args);
        // A separate Api login lists the agents of the newly registered user; the first entry is
        // taken as this agent.
        var me = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/auth/login", new { email, password = "Passw0rd!x" }));
        api.Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", me.GetProperty("token").GetString());
        var agent = await EventuallyJsonAsync(async () =>
        {
            var list = await api.JsonAsync(await api.Http.GetAsync("/api/agents"));
            return list.EnumerateArray().Any() ? list[0] : null;
        }, 20);
        Assert.Equal("Hello Runtime", agent.GetProperty("workflowName").GetString());
        Assert.Equal(agentId, agent.GetProperty("agentId").GetString());

        // A run publishes a metric; the reporting service uploads it with its own timestamp.
        rt2.Http.DefaultRequestHeaders.Add("X-Agent-Token", "line-token");
        using (var run = await rt2.Http.PostAsync("/api/agent/event", JsonContent.Create(new { workflowId = 1 })))
            Assert.Equal(HttpStatusCode.Accepted, run.StatusCode);
        var q = $"/api/metrics/query?name=line.pressure&agg=AVG&from={Uri.EscapeDataString(at.AddMinutes(-5).ToString("O"))}&to={Uri.EscapeDataString(at.AddMinutes(5).ToString("O"))}";
        var series = await EventuallyJsonAsync(async () =>
        {
            var s = await api.JsonAsync(await api.Http.GetAsync(q));
            return s.GetProperty("points").GetArrayLength() > 0 ? s : null;
        });
        // Compared to three decimal places.
        Assert.Equal(4.5, series.GetProperty("points")[0].GetProperty("value").GetDouble(), 3);
    }

    [Fact]
    public async Task Exported_package_starts_as_a_runtime_that_runs_heartbeats_and_obeys_a_queued_pause()
    {
        // The shipped setting, resolved from the Api's folder as `dotnet run` does: the Runtime's build output.
        var apiDir = Path.Combine(RuntimeHost.RepoRoot, "074_DalsavikApi");
        var bin = JsonNode.Parse(File.ReadAllText(Path.Combine(apiDir, "appsettings.json")))!["Export"]!["RuntimeBinPath"]!.GetValue<string>();
        // The port is picked first so that the Api's own address can be given as the Runtime
        // control plane URL.
        var apiUrl = $"http://127.0.0.1:{RuntimeHost.FreePort()}";
        await using var api = await ApiHost.StartAsync($"urls={apiUrl}", $"Runtime:ControlPlaneUrl={apiUrl}",
            $"Export:RuntimeBinPath={Path.GetFullPath(Path.Combine(apiDir, bin))}");
        api.SignIn("ops@example.test");
        var saved = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows",
            new { name = "Line check", graphJson = Graph(("automation.variableWrite", new { key = "seen", literalValue = "yes" })) }));
        var id = saved.GetProperty("id").GetInt32();

        // Ingress: the saved event route shows in the preview and travels in the package.
        var ingress = new { eventRoutes = new[] { new { source = "http", type = "order.created", workflowId = id } } };
        await api.JsonAsync(await api.Http.PutAsJsonAsync($"/api/workflows/{id}/export-ingress-config", ingress));
        Assert.Contains("order.created", (await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/export-ingress-config"))).GetRawText());
        var preview = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/export-ingress-preview", new { dashboardPort = 9090, ingress }));
        Assert.Equal("order.created", preview.GetProperty("eventRoutes")[0].GetProperty("type").GetString());
        Assert.True(preview.GetProperty("workflows")[0].GetProperty("isIngressOnly").GetBoolean());

        var bundle = await api.Http.PostAsJsonAsync("/api/workflows/export-bundle", new { os = "linux", workflowIds = new[] { id }, bundleName = "Line" });
        Assert.True(bundle.IsSuccessStatusCode, await bundle.Content.ReadAsStringAsync());
        using (var zip = new ZipArchive(await bundle.Content.ReadAsStreamAsync()))
            Assert.NotNull(zip.GetEntry("runtime-bundle-manifest.nodpkg"));

        var export = await api.Http.GetAsync($"/api/workflows/{id}/export?os=linux");
        Assert.True(export.IsSuccessStatusCode, await export.Content.ReadAsStringAsync());
        var dir = Directory.CreateTempSubdirectory("dalsavik-pkg-").FullName;
        using (var zip = new ZipArchive(await export.Content.ReadAsStreamAsync()))
            zip.ExtractToDirectory(dir);
        var manifestPath = Path.Combine(dir, "runtime-manifest.nodpkg");
        // The agent token is read from the decrypted package manifest and used to authenticate
        // events sent to the exported runtime.
        var token = JsonDocument.Parse(Dalsavik.Runtime.Security.RuntimeManifestPackage.Decrypt(File.ReadAllBytes(manifestPath)))
            .RootElement.GetProperty("agentToken").GetString();
        var dll = Path.Combine(dir, "bin", "Dalsavik.Runtime.dll");
        // One data directory serves both starts, so the restarted runtime reports as the same
        // agent.
        string[] args = [$"--Runtime:DataDirectory={Directory.CreateTempSubdirectory("dalsavik-pkg-data-").FullName}"];

        string agentId;
        // The package's bin/appsettings.json turns dashboard login on; the job list is read without it here.
        await using (var rt = await RuntimeHost.StartDllAsync(dll, manifestPath, [.. args, "--Runtime:DashboardAuthEnabled=false"]))
        {
            rt.Http.DefaultRequestHeaders.Add("X-Agent-Token", token);
            using (var run = await rt.Http.PostAsync("/api/agent/event", JsonContent.Create(new { type = "order.created" })))
                Assert.Equal(HttpStatusCode.Accepted, run.StatusCode);
            await rt.WaitForJobAsync(j => j.GetProperty("state").GetString() == "Completed");
            // The exported agent token authenticates its heartbeat; the exporting user sees the agent.
            agentId = (await EventuallyJsonAsync(async () =>
            {
                var list = await api.JsonAsync(await api.Http.GetAsync("/api/agents"));
                return list.EnumerateArray().Any() ? list[0] : null;
            }, 20)).GetProperty("agentId").GetString()!;
        }

        // Queued while the agent is away; its next heartbeat (at restart) carries it, and the
        // agent pauses and reports it at once.
        var queued = await api.Http.PostAsJsonAsync($"/api/agents/{agentId}/commands", new { commandType = "Pause" });
        // Accepted means the command is only queued; the agent is stopped at this point.
        Assert.Equal(HttpStatusCode.Accepted, queued.StatusCode);
        await using (var rt2 = await RuntimeHost.StartDllAsync(dll, manifestPath, args))
        {
            // Started outside bin/, as the service units do, it still reads the package's settings.
            Assert.Equal(HttpStatusCode.Unauthorized, (await rt2.Http.GetAsync("/api/jobs")).StatusCode);
            await EventuallyJsonAsync(() => AgentAsync(api, agentId, "Paused"), 20);
        }
        Directory.Delete(dir, recursive: true);
        var commands = await api.JsonAsync(await api.Http.GetAsync($"/api/agents/{agentId}/commands"));
        // The only queued command is the Pause, and it must report success.
        Assert.True(commands[0].GetProperty("success").GetBoolean());

        var exported = await api.JsonAsync(await api.Http.GetAsync($"/api/agents/{agentId}/logs/export"));
        var events = exported.GetProperty("activity").EnumerateArray().Select(e => e.GetProperty("eventType").GetString()).ToList();
        Assert.Contains("Paused", events);
        Assert.Contains("CommandCompleted", events);
        Assert.NotEqual(0, exported.GetProperty("logs").GetArrayLength());
    }
}
