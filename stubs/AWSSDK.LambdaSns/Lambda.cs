// Stands in for the AWSSDK.Lambda package (not served at v4): the Invoke call the AWS connector
// (080) makes, as POST /2015-03-31/functions/{name}/invocations.
using System.Net;
using System.Text;
using System.Text.Json;
using Amazon.Lambda.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Stand;

namespace Amazon.Lambda
{
    /// <summary>
    /// Only two constants; the SDK's InvocationType also has DryRun and converts implicitly from a
    /// string.
    /// </summary>
    public sealed class InvocationType
    {
        public static readonly InvocationType RequestResponse = new("RequestResponse");
        public static readonly InvocationType Event = new("Event");
        private InvocationType(string value) => Value = value;
        public string Value { get; }
        public override string ToString() => Value;
    }

    public class AmazonLambdaException : AmazonServiceException
    {
        public AmazonLambdaException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Unknown, errorCode, null, statusCode) { }
    }

    public sealed class AmazonLambdaClient : IDisposable
    {
        private readonly AwsQueryClient _client;
        public AmazonLambdaClient(AWSCredentials credentials, RegionEndpoint region) => _client = new(credentials, region, "lambda", "LAMBDA");
        public AmazonLambdaClient(RegionEndpoint region) => _client = new(null, region, "lambda", "LAMBDA");

        public async Task<InvokeResponse> InvokeAsync(InvokeRequest request, CancellationToken cancellationToken = default)
        {
            var headers = new Dictionary<string, string> { ["X-Amz-Invocation-Type"] = (request.InvocationType ?? InvocationType.RequestResponse).Value };
            using var resp = await _client.SendAsync(HttpMethod.Post, $"2015-03-31/functions/{Uri.EscapeDataString(request.FunctionName)}/invocations",
                Encoding.UTF8.GetBytes(request.Payload ?? ""), "application/json", headers, cancellationToken);
            var body = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
            if (!resp.IsSuccessStatusCode)
            {
                string message = resp.ReasonPhrase ?? "Lambda error", code = resp.Headers.TryGetValues("x-amzn-ErrorType", out var t) ? t.First().Split(':')[0] : "";
                try
                {
                    var e = JsonDocument.Parse(body).RootElement;
                    if (e.TryGetProperty("message", out var m) || e.TryGetProperty("Message", out m)) message = m.GetString() ?? message;
                }
                catch (JsonException) { }
                // Every failure becomes the base exception, whereas the SDK throws specific
                // subclasses such as ResourceNotFoundException.
                throw new AmazonLambdaException(message, code, resp.StatusCode);
            }
            return new InvokeResponse
            {
                StatusCode = (int)resp.StatusCode,
                FunctionError = resp.Headers.TryGetValues("X-Amz-Function-Error", out var fe) ? fe.First() : null,
                Payload = new MemoryStream(body),
            };
        }

        public void Dispose() => _client.Dispose();
    }
}

namespace Amazon.Lambda.Model
{
    public sealed class InvokeRequest
    {
        public string FunctionName { get; set; } = "";
        public string? Payload { get; set; }
        public InvocationType? InvocationType { get; set; }
    }

    public sealed class InvokeResponse
    {
        public MemoryStream? Payload { get; set; }
        public string? FunctionError { get; set; }
        public int StatusCode { get; set; }
    }
}
