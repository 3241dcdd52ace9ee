// Stands in for the AWSSDK.Lambda and AWSSDK.SimpleNotificationService packages (not served at v4
// beside AWSSDK.Core 4): shared request code for the two clients below. Signs each request with
// AWS Signature V4 and sends it to AWS_ENDPOINT_URL_<SERVICE>, else AWS_ENDPOINT_URL, else the
// regional AWS address. Without explicit credentials it reads AWS_ACCESS_KEY_ID/AWS_SECRET_ACCESS_KEY
// (it never asks the instance-metadata service).
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;

namespace Amazon.Runtime.Internal.Stand;

internal sealed class AwsQueryClient : IDisposable
{
    private readonly HttpClient _http = new();
    private readonly ImmutableCredentials _creds;
    private readonly string _region, _service;
    public Uri Endpoint { get; }

    public AwsQueryClient(AWSCredentials? credentials, RegionEndpoint region, string service, string envSuffix)
    {
        _region = region.SystemName;
        _service = service;
        // Credentials come only from the argument or the environment; the SDK's default chain also
        // reads the shared credentials file and profiles, which this stub never does.
        _creds = credentials?.GetCredentials()
            ?? (Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") is { Length: > 0 } ak
                ? new ImmutableCredentials(ak, Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") ?? "", Environment.GetEnvironmentVariable("AWS_SESSION_TOKEN"))
                : throw new AmazonClientException("Unable to find AWS credentials: set them on the node or in AWS_ACCESS_KEY_ID/AWS_SECRET_ACCESS_KEY."));
        var url = Environment.GetEnvironmentVariable($"AWS_ENDPOINT_URL_{envSuffix}") is { Length: > 0 } s ? s
            : Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") is { Length: > 0 } g ? g
            : $"https://{service}.{_region}.amazonaws.com";
        Endpoint = new Uri(url.TrimEnd('/') + "/");
    }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, byte[] body, string contentType,
        IDictionary<string, string>? headers, CancellationToken ct)
    {
        var uri = new Uri(Endpoint, path.TrimStart('/'));
        var now = DateTime.UtcNow;
        string amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture), date = amzDate[..8];
        var payloadHash = Hex(SHA256.HashData(body));
        var signed = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = uri.IsDefaultPort ? uri.Host : uri.Authority,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = amzDate,
        };
        if (_creds.UseToken) signed["x-amz-security-token"] = _creds.Token;
        var signedHeaders = string.Join(";", signed.Keys);
        var canonical = $"{method.Method}\n{uri.AbsolutePath}\n{uri.Query.TrimStart('?')}\n" +
            string.Concat(signed.Select(h => $"{h.Key}:{h.Value}\n")) + $"\n{signedHeaders}\n{payloadHash}";
        var scope = $"{date}/{_region}/{_service}/aws4_request";
        var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))}";
        var key = Encoding.UTF8.GetBytes("AWS4" + _creds.SecretKey);
        foreach (var part in new[] { date, _region, _service, "aws4_request" }) key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));

        using var req = new HttpRequestMessage(method, uri) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        foreach (var h in signed.Where(h => h.Key != "host")) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        foreach (var h in headers ?? new Dictionary<string, string>()) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        req.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={_creds.AccessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        return await _http.SendAsync(req, ct);
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    public void Dispose() => _http.Dispose();
}
