using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Stubs.DiscoveryDevices;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dalsavik.Tests.Api;

/// <summary>Discovery through the Api: a probe finds a loopback stand-in and the event reaches a /hubs/workflow subscriber.</summary>
public sealed class ApiDiscoveryTests
{
    [Fact]
    public async Task Discovery_session_finds_a_loopback_printer_and_tells_hub_subscribers()
    {
        using var printer = new RawPrinter("DATAMAX I-4208");
        await using var api = await ApiHost.StartAsync();
        var events = new ConcurrentQueue<JsonElement>();
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(api.Http.BaseAddress!, "/hubs/workflow")).Build();
        hub.On<JsonElement>("DiscoveryEvent", e => events.Enqueue(e));
        // The hub connects before discovery starts, so no DiscoveryEvent is missed.
        await hub.StartAsync();

        var started = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/discovery/start", new
        {
            protocols = new[] { "printer" }, timeoutSeconds = 10,
            extraOptions = new Dictionary<string, string> { ["printer.subnet"] = "127.0.0.1/32", ["printer.port"] = printer.Port.ToString() },
        }));
        var sessionId = started.GetProperty("sessionId").GetString();
        // Polls at most 50 × 200 ms = 10 s, the same as timeoutSeconds.
        for (var i = 0; i < 50 && !events.Any(e => e.GetProperty("type").GetString() == "DeviceDiscovered"); i++) await Task.Delay(200);
        // Exactly one DeviceDiscovered event is expected: the device is reported once per session.
        var found = Assert.Single(events, e => e.GetProperty("type").GetString() == "DeviceDiscovered");
        Assert.Equal(sessionId, found.GetProperty("sessionId").GetString());
        Assert.Equal("DATAMAX I-4208", found.GetProperty("device").GetProperty("friendlyName").GetString());

        await api.JsonAsync(await api.Http.PostAsync($"/api/discovery/{sessionId}/stop", null));
        // The stop may land after the session has already finished, so either final state counts.
        for (var i = 0; i < 50 && !events.Any(e => e.GetProperty("type").GetString() == "SessionUpdated" && e.GetProperty("state").GetString() is "Stopped" or "Completed"); i++) await Task.Delay(100);
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "SessionUpdated" && e.GetProperty("sessionId").GetString() == sessionId
            && e.GetProperty("state").GetString() is "Stopped" or "Completed" && e.GetProperty("deviceCount").GetInt32() == 1);
    }
}
