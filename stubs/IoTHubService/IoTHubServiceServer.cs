// Stand-in for an Azure IoT Hub's service endpoint (device registry, twins, direct methods, cloud-to-device
// queue), used by the IoT Hub connector (051) through stubs/Microsoft.Azure.Devices. Plain HTTP on 127.0.0.1.
// Every request must carry a SAS token signed with the hub's policy key. Devices answer a direct method
// by echoing its name and payload (status 200); a device marked offline makes the hub answer 404. A device's
// lastActivityTime is when it was added or last answered a method, took a twin update or a message while online.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.IoTHubService;

public sealed class IoTHubServiceServer : IAsyncDisposable
{
    public sealed class HubDevice
    {
        public string Status { get; set; } = "enabled";
        public bool Online { get; set; } = true;
        public JsonObject Desired { get; set; } = new();
        public int Version { get; set; } = 1;
        public DateTime LastActivityTime { get; set; } = DateTime.UtcNow;
        public List<(string Body, Dictionary<string, string> Properties)> CloudToDevice { get; } = new();
    }

    private readonly WebApplication _app;
    public ConcurrentDictionary<string, HubDevice> Devices { get; } = new();
    public string HostName { get; }
    public string BaseUrl => _app.Urls.First();
    public string ConnectionString(string keyName, string key) => $"HostName={HostName};SharedAccessKeyName={keyName};SharedAccessKey={key}";

    private IoTHubServiceServer(string hostName, string keyName, string key, int port)
    {
        HostName = hostName;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.Use(async (c, next) =>
        {
            if (!ValidSas(c.Request.Headers.Authorization.ToString(), keyName, key)) { c.Response.StatusCode = 401; return; }
            await next(c);
        });
        _app.MapPost("/devices/query", (HttpContext c) =>
        {
            var page = int.TryParse(c.Request.Headers["x-ms-max-item-count"], out var n) ? n : 100;
            var skip = int.TryParse(c.Request.Headers["x-ms-continuation"], out var s) ? s : 0;
            var all = Devices.OrderBy(d => d.Key).ToList();
            if (skip + page < all.Count) c.Response.Headers["x-ms-continuation"] = (skip + page).ToString();
            return Results.Json(all.Skip(skip).Take(page).Select(d => new
            {
                deviceId = d.Key, status = d.Value.Status, connectionState = d.Value.Online ? "Connected" : "Disconnected",
                lastActivityTime = d.Value.LastActivityTime.ToString("O"),
            }));
        });
        _app.MapGet("/twins/{id}", (string id) => Devices.TryGetValue(id, out var d) ? Results.Text(Twin(id, d), "application/json") : Results.NotFound());
        _app.MapMethods("/twins/{id}", ["PATCH"], async (HttpContext c, string id) =>
        {
            if (!Devices.TryGetValue(id, out var d)) return Results.NotFound();
            var patch = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!;
            lock (d)
            {
                // The etag must match exactly. IoT Hub also accepts If-Match "*" as an
                // unconditional update, which gets 412 here.
                if (c.Request.Headers.IfMatch.ToString().Trim('"') != $"AAAA{d.Version}") return Results.StatusCode(412);
                // A desired value patched to null is stored as null here, whereas IoT Hub removes
                // that desired property.
                foreach (var (k, v) in patch["properties"]!["desired"]!.AsObject()) d.Desired[k] = v?.DeepClone();
                d.Version++;
                Touch(d);
                return Results.Text(Twin(id, d), "application/json");
            }
        });
        _app.MapPost("/twins/{id}/methods", async (HttpContext c, string id) =>
        {
            if (!Devices.TryGetValue(id, out var d) || !d.Online) return Results.Json(new { message = "device not online" }, statusCode: 404);
            var req = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!;
            Touch(d);
            return Results.Json(new { status = 200, payload = new JsonObject { ["method"] = req["methodName"]!.DeepClone(), ["received"] = req["payload"]?.DeepClone() } });
        });
        _app.MapPost("/devices/{id}/messages/deviceBound", async (HttpContext c, string id) =>
        {
            if (!Devices.TryGetValue(id, out var d)) return Results.NotFound();
            var props = c.Request.Headers.Where(h => h.Key.StartsWith("iothub-app-", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(h => h.Key["iothub-app-".Length..], h => h.Value.ToString());
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            lock (d) { d.CloudToDevice.Add((body, props)); Touch(d); }
            return Results.NoContent();
        });
    }

    private static void Touch(HubDevice d) { if (d.Online) d.LastActivityTime = DateTime.UtcNow; }

    private static string Twin(string id, HubDevice d)
    {
        lock (d)
        {
            var desired = (JsonObject)d.Desired.DeepClone();
            desired["$version"] = d.Version;
            return new JsonObject { ["deviceId"] = id, ["etag"] = $"AAAA{d.Version}", ["properties"] = new JsonObject { ["desired"] = desired, ["reported"] = new JsonObject() } }.ToJsonString();
        }
    }

    private bool ValidSas(string header, string keyName, string key)
    {
        if (!header.StartsWith("SharedAccessSignature ")) return false;
        var f = header["SharedAccessSignature ".Length..].Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        if (!f.TryGetValue("sr", out var sr) || !f.TryGetValue("sig", out var sig) || !f.TryGetValue("se", out var se) || !f.TryGetValue("skn", out var skn)) return false;
        if (skn != keyName || !sr.Equals(HostName, StringComparison.OrdinalIgnoreCase) || long.Parse(se) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false;
        using var hmac = new HMACSHA256(Convert.FromBase64String(key));
        return sig == Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{Uri.EscapeDataString(sr)}\n{se}")));
    }

    public static async Task<IoTHubServiceServer> StartAsync(string hostName, string keyName, string key, int port = 0)
    {
        var s = new IoTHubServiceServer(hostName, keyName, key, port);
        await s._app.StartAsync();
        return s;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
