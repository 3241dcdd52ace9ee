// Replacement for the NuGet package Microsoft.Azure.Devices (Azure IoT Hub service SDK), which is not
// served here. Only the members the IoT Hub connector (051) calls, speaking the hub's service REST API
// (api-version 2021-04-12) with a SAS token signed from the connection string's SharedAccessKey:
//   RegistryManager.CreateQuery -> POST /devices/query        GetTwinAsync    -> GET   /twins/{id}
//   UpdateTwinAsync             -> PATCH /twins/{id} (If-Match) InvokeDeviceMethodAsync -> POST /twins/{id}/methods
//   ServiceClient.SendAsync     -> POST /devices/{id}/messages/deviceBound (a real hub takes cloud-to-device
//                                  messages over AMQP only; this HTTPS form is served by stubs/IoTHubService).
// The base address is https://{HostName}; the IOTHUB_ENDPOINT_URL environment variable replaces it
// (e.g. http://127.0.0.1:5000 for the stand-in), as AWS_ENDPOINT_URL does for the AWS SDK.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices
{
    internal sealed class HubRestClient : IDisposable
    {
        private const string ApiVersion = "2021-04-12";
        private readonly HttpClient _http;
        private readonly string _host, _keyName, _key;

        public HubRestClient(string connectionString)
        {
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("HostName", out var host) || !parts.TryGetValue("SharedAccessKeyName", out var keyName)
                || !parts.TryGetValue("SharedAccessKey", out var key))
                throw new ArgumentException("The connection string needs HostName, SharedAccessKeyName and SharedAccessKey.", nameof(connectionString));
            (_host, _keyName, _key) = (host, keyName, key);
            var baseUrl = Environment.GetEnvironmentVariable("IOTHUB_ENDPOINT_URL") is { Length: > 0 } e ? e : $"https://{host}";
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        }

        private string SasToken()
        {
            var resource = Uri.EscapeDataString(_host.ToLowerInvariant());
            var expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString();
            using var hmac = new HMACSHA256(Convert.FromBase64String(_key));
            var sig = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{resource}\n{expiry}")));
            return $"SharedAccessSignature sr={resource}&sig={Uri.EscapeDataString(sig)}&se={expiry}&skn={Uri.EscapeDataString(_keyName)}";
        }

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? json,
            Action<HttpRequestMessage>? headers, CancellationToken ct)
        {
            var req = new HttpRequestMessage(method, $"{path}?api-version={ApiVersion}");
            req.Headers.TryAddWithoutValidation("Authorization", SasToken());
            if (json is not null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            headers?.Invoke(req);
            var resp = await _http.SendAsync(req, ct);
            // Every failed status surfaces as HttpRequestException carrying the status code, where
            // the SDK throws its own IotHubException types such as DeviceNotFoundException.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"IoT Hub {method} {path} failed: {(int)resp.StatusCode} {await resp.Content.ReadAsStringAsync(ct)}", null, resp.StatusCode);
            return resp;
        }

        public void Dispose() => _http.Dispose();
    }

    public interface IQuery
    {
        bool HasMoreResults { get; }
        Task<IEnumerable<string>> GetNextAsJsonAsync();
    }

    internal sealed class RestQuery(HubRestClient client, string sql, int? pageSize) : IQuery
    {
        private string? _continuation;
        public bool HasMoreResults { get; private set; } = true;

        public async Task<IEnumerable<string>> GetNextAsJsonAsync()
        {
            using var resp = await client.SendAsync(HttpMethod.Post, "devices/query", JsonSerializer.Serialize(new { query = sql }), r =>
            {
                if (pageSize is { } n) r.Headers.TryAddWithoutValidation("x-ms-max-item-count", n.ToString());
                if (_continuation is not null) r.Headers.TryAddWithoutValidation("x-ms-continuation", _continuation);
            }, CancellationToken.None);
            _continuation = resp.Headers.TryGetValues("x-ms-continuation", out var c) ? c.FirstOrDefault() : null;
            HasMoreResults = !string.IsNullOrEmpty(_continuation);
            var items = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsArray();
            return items.Select(i => i!.ToJsonString()).ToList();
        }
    }

    public sealed class RegistryManager : IDisposable
    {
        private readonly HubRestClient _client;
        private RegistryManager(string cs) => _client = new HubRestClient(cs);
        public static RegistryManager CreateFromConnectionString(string connectionString) => new(connectionString);

        public IQuery CreateQuery(string sqlQueryString, int? pageSize) => new RestQuery(_client, sqlQueryString, pageSize);

        public async Task<Twin> GetTwinAsync(string deviceId, CancellationToken cancellationToken)
        {
            using var resp = await _client.SendAsync(HttpMethod.Get, $"twins/{Uri.EscapeDataString(deviceId)}", null, null, cancellationToken);
            return Twin.FromJson(await resp.Content.ReadAsStringAsync(cancellationToken));
        }

        public async Task<Twin> UpdateTwinAsync(string deviceId, Twin twinPatch, string etag, CancellationToken cancellationToken)
        {
            using var resp = await _client.SendAsync(HttpMethod.Patch, $"twins/{Uri.EscapeDataString(deviceId)}", twinPatch.ToPatchJson(),
                r => r.Headers.IfMatch.Add(new EntityTagHeaderValue($"\"{etag.Trim('"')}\"")), cancellationToken);
            return Twin.FromJson(await resp.Content.ReadAsStringAsync(cancellationToken));
        }

        public void Dispose() => _client.Dispose();
    }

    public sealed class Message
    {
        private readonly byte[] _body;
        public Message(byte[] byteArray) => _body = byteArray;
        public string? ContentType { get; set; }
        public string? ContentEncoding { get; set; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public byte[] GetBytes() => _body;
    }

    public sealed class CloudToDeviceMethod
    {
        public CloudToDeviceMethod(string methodName) => MethodName = methodName;
        public string MethodName { get; }
        public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(30);
        internal string? PayloadJson { get; private set; }
        public CloudToDeviceMethod SetPayloadJson(string json) { PayloadJson = json; return this; }
    }

    public sealed class CloudToDeviceMethodResult
    {
        public int Status { get; init; }
        internal string PayloadJson { get; init; } = "null";
        public string GetPayloadAsJson() => PayloadJson;
    }

    public sealed class ServiceClient : IDisposable
    {
        private readonly HubRestClient _client;
        private ServiceClient(string cs) => _client = new HubRestClient(cs);
        public static ServiceClient CreateFromConnectionString(string connectionString) => new(connectionString);

        public async Task SendAsync(string deviceId, Message message)
        {
            (await _client.SendAsync(HttpMethod.Post, $"devices/{Uri.EscapeDataString(deviceId)}/messages/deviceBound",
                Encoding.UTF8.GetString(message.GetBytes()), r =>
                {
                    if (message.ContentType is not null) r.Content!.Headers.ContentType = new MediaTypeHeaderValue(message.ContentType) { CharSet = message.ContentEncoding };
                    foreach (var (k, v) in message.Properties) r.Headers.TryAddWithoutValidation($"iothub-app-{k}", v);
                }, CancellationToken.None)).Dispose();
        }

        public async Task<CloudToDeviceMethodResult> InvokeDeviceMethodAsync(string deviceId, CloudToDeviceMethod method, CancellationToken cancellationToken)
        {
            var body = new JsonObject
            {
                ["methodName"] = method.MethodName,
                ["responseTimeoutInSeconds"] = (int)method.ResponseTimeout.TotalSeconds,
                ["payload"] = method.PayloadJson is null ? null : JsonNode.Parse(method.PayloadJson),
            };
            using var resp = await _client.SendAsync(HttpMethod.Post, $"twins/{Uri.EscapeDataString(deviceId)}/methods", body.ToJsonString(), null, cancellationToken);
            var result = JsonNode.Parse(await resp.Content.ReadAsStringAsync(cancellationToken))!;
            return new CloudToDeviceMethodResult { Status = result["status"]!.GetValue<int>(), PayloadJson = result["payload"]?.ToJsonString() ?? "null" };
        }

        public void Dispose() => _client.Dispose();
    }
}

namespace Microsoft.Azure.Devices.Shared
{
    public sealed class TwinCollection
    {
        private readonly JsonObject _json;
        public TwinCollection(string twinJson) => _json = JsonNode.Parse(twinJson)!.AsObject();
        public string ToJson() => _json.ToJsonString();
    }

    public sealed class TwinProperties
    {
        public TwinCollection Desired { get; set; } = new("{}");
        public TwinCollection Reported { get; set; } = new("{}");
    }

    public sealed class Twin
    {
        public string? DeviceId { get; set; }
        public string? ETag { get; set; }
        public TwinProperties Properties { get; set; } = new();

        internal static Twin FromJson(string json)
        {
            var n = JsonNode.Parse(json)!;
            return new Twin
            {
                DeviceId = n["deviceId"]?.GetValue<string>(),
                ETag = n["etag"]?.GetValue<string>(),
                Properties = new TwinProperties
                {
                    Desired = new TwinCollection(n["properties"]?["desired"]?.ToJsonString() ?? "{}"),
                    Reported = new TwinCollection(n["properties"]?["reported"]?.ToJsonString() ?? "{}"),
                },
            };
        }

        /// <summary>
        /// Only desired properties go into the patch; the SDK's Twin also carries tags, which this
        /// stub does not have.
        /// </summary>
        internal string ToPatchJson() => new JsonObject
        {
            ["properties"] = new JsonObject { ["desired"] = JsonNode.Parse(Properties.Desired.ToJson()) },
        }.ToJsonString();
    }
}
