// Stand-in for the AWS S3, SQS, SNS and Lambda endpoints the AWS connector (080) calls, reached
// through AWS_ENDPOINT_URL_<SERVICE>. Requests must carry a SigV4 Authorization with AccessKey.
//   S3     PUT /{bucket}/{key} (plain or aws-chunked body) → stores the object, ETag = MD5
//   SQS    POST / with X-Amz-Target AmazonSQS.SendMessage (JSON) → queues the body, MD5OfMessageBody
//   SNS    POST / form Action=Publish → records the message, XML PublishResponse with MessageId
//   Lambda POST /2015-03-31/functions/{name}/invocations → runs the named function from Functions
//          (RequestResponse: 200 + result; Event: 202); an unknown function gives 404, a throwing
//          one 200 with X-Amz-Function-Error: Unhandled.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.AwsApi;

public sealed class AwsApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }
    public ConcurrentDictionary<string, (string ContentType, byte[] Body)> Objects { get; } = new();
    public ConcurrentQueue<(string QueueUrl, string Body, int Delay)> Messages { get; } = new();
    public ConcurrentQueue<(string TopicArn, string Message, string? Subject)> Published { get; } = new();
    /// <summary>Lambda functions by name: payload JSON in, result JSON out.</summary>
    public ConcurrentDictionary<string, Func<JsonElement, object>> Functions { get; } = new();

    private AwsApiServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<AwsApiServer> StartAsync(string accessKey = "AKIDTEST", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        AwsApiServer? self = null;
        app.Use(async (c, next) =>
        {
            // Only the access key in the Credential prefix is checked; the signature, date and
            // payload hash are never verified, whereas AWS rejects a bad signature with 403.
            if (!c.Request.Headers.Authorization.ToString().StartsWith($"AWS4-HMAC-SHA256 Credential={accessKey}/"))
            {
                c.Response.StatusCode = 403;
                c.Response.Headers["x-amzn-ErrorType"] = "InvalidClientTokenId";
                if (c.Request.Headers.ContainsKey("X-Amz-Target"))
                    await c.Response.WriteAsJsonAsync(new { __type = "com.amazonaws.sqs#InvalidClientTokenId", message = "The security token included in the request is invalid." });
                else
                    await c.Response.WriteAsync("<ErrorResponse><Error><Type>Sender</Type><Code>InvalidClientTokenId</Code><Message>The security token included in the request is invalid.</Message></Error></ErrorResponse>");
                return;
            }
            await next();
        });
        app.MapPut("/{bucket}/{**key}", async (string bucket, string key, HttpContext c) =>
        {
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            var body = ms.ToArray();
            var sha = c.Request.Headers["x-amz-content-sha256"].ToString();
            if (sha.StartsWith("STREAMING-") || c.Request.Headers.ContentEncoding.ToString().Contains("aws-chunked")) body = Dechunk(body);
            // Any bucket name is accepted and created on demand; S3 answers NoSuchBucket for a
            // bucket that does not exist.
            self!.Objects[$"{bucket}/{key}"] = (c.Request.ContentType ?? "", body);
            c.Response.Headers.ETag = $"\"{Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant()}\"";
            return Results.Ok();
        });
        app.MapPost("/2015-03-31/functions/{name}/invocations", async (string name, HttpContext c) =>
        {
            if (!self!.Functions.TryGetValue(name, out var fn))
                return Results.Json(new { Type = "User", message = $"Function not found: {name}" }, statusCode: 404);
            var payload = (await JsonDocument.ParseAsync(c.Request.Body)).RootElement;
            object result;
            try { result = fn(payload); }
            catch (Exception e)
            {
                c.Response.Headers["X-Amz-Function-Error"] = "Unhandled";
                return Results.Json(new { errorMessage = e.Message, errorType = e.GetType().Name });
            }
            // An Event invocation has already run before 202 is returned; Lambda queues it and
            // runs it later.
            return c.Request.Headers["X-Amz-Invocation-Type"] == "Event" ? Results.StatusCode(202) : Results.Json(result);
        });
        app.MapPost("/", async (HttpContext c) =>
        {
            if (c.Request.Headers["X-Amz-Target"] == "AmazonSQS.SendMessage")
            {
                var req = (await JsonDocument.ParseAsync(c.Request.Body)).RootElement;
                var text = req.GetProperty("MessageBody").GetString() ?? "";
                var delay = req.TryGetProperty("DelaySeconds", out var d) ? d.GetInt32() : 0;
                self!.Messages.Enqueue((req.GetProperty("QueueUrl").GetString() ?? "", text, delay));
                return Results.Text(JsonSerializer.Serialize(new
                {
                    MessageId = Guid.NewGuid().ToString(),
                    MD5OfMessageBody = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(),
                }), "application/x-amz-json-1.0");
            }
            var form = await c.Request.ReadFormAsync();
            if (form["Action"] != "Publish") return Results.BadRequest();
            var id = Guid.NewGuid().ToString();
            self!.Published.Enqueue((form["TopicArn"].ToString(), form["Message"].ToString(), form.TryGetValue("Subject", out var s) ? s.ToString() : null));
            return Results.Text($"<PublishResponse xmlns=\"https://sns.amazonaws.com/doc/2010-03-31/\"><PublishResult><MessageId>{id}</MessageId></PublishResult></PublishResponse>", "text/xml");
        });
        await app.StartAsync();
        self = new AwsApiServer(app);
        return self;
    }

    /// <summary>Decodes an aws-chunked body: "hex-size[;chunk-signature=…]\r\n data \r\n" … "0…\r\n" then trailers.</summary>
    private static byte[] Dechunk(byte[] raw)
    {
        var output = new MemoryStream();
        int p = 0;
        while (p < raw.Length)
        {
            int eol = Array.IndexOf(raw, (byte)'\n', p);
            if (eol < 0) break;
            var header = Encoding.ASCII.GetString(raw, p, eol - p).TrimEnd('\r');
            var size = Convert.ToInt32(header.Split(';')[0], 16);
            p = eol + 1;
            if (size == 0) break;
            output.Write(raw, p, size);
            p += size + 2;
        }
        return output.ToArray();
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
