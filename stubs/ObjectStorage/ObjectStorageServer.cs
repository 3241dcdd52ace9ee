// Stand-in for the object stores the CloudStorage connector (013) calls: Amazon S3 (path-style
// PUT/GET/DELETE /{bucket}/{key}), Azure Blob (the same paths under the account URL) and Google
// Cloud Storage (PUT /upload/storage/v1/b/{bucket}/o?uploadType=media&name={key},
// GET|DELETE /storage/v1/b/{bucket}/o/{key}). Objects are kept in memory; every call must carry
// "Authorization: Bearer <key>" with one of the accepted keys.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.ObjectStorage;

public sealed class ObjectStorageServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }
    /// <summary>Stored objects by (bucket, key): bytes and the content type they were sent with.</summary>
    public ConcurrentDictionary<(string Bucket, string Key), (byte[] Data, string ContentType)> Objects { get; } = new();
    /// <summary>Bearer keys that are let in. The Azure path sends the account URL itself as its key.</summary>
    public HashSet<string> AcceptedKeys { get; } = new();

    private ObjectStorageServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<ObjectStorageServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        ObjectStorageServer? self = null;

        app.Use(async (c, next) =>
        {
            var auth = c.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !self!.AcceptedKeys.Contains(auth["Bearer ".Length..]))
            {
                c.Response.StatusCode = 403;
                await c.Response.WriteAsync("<Error><Code>AccessDenied</Code><Message>Access Denied</Message></Error>");
                return;
            }
            await next();
        });

        async Task<IResult> Put(string bucket, string key, HttpContext c)
        {
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            self!.Objects[(bucket, key)] = (ms.ToArray(), c.Request.ContentType ?? "application/octet-stream");
            return Results.Ok(new { bucket, name = key, size = ms.Length.ToString() });
        }
        IResult Get(string bucket, string key) =>
            self!.Objects.TryGetValue((bucket, key), out var o) ? Results.Bytes(o.Data, o.ContentType)
                : Results.Text("<Error><Code>NoSuchKey</Code></Error>", "application/xml", statusCode: 404);
        IResult Delete(string bucket, string key) =>
            self!.Objects.TryRemove((bucket, key), out _) ? Results.NoContent()
                : Results.Text("<Error><Code>NoSuchKey</Code></Error>", "application/xml", statusCode: 404);

        // GCS JSON API
        app.MapPut("/upload/storage/v1/b/{bucket}/o", (string bucket, string name, HttpContext c) => Put(bucket, name, c));
        app.MapGet("/storage/v1/b/{bucket}/o/{**key}", (string bucket, string key) => Get(bucket, Uri.UnescapeDataString(key)));
        app.MapDelete("/storage/v1/b/{bucket}/o/{**key}", (string bucket, string key) => Delete(bucket, Uri.UnescapeDataString(key)));
        // S3 path-style and Azure Blob
        app.MapPut("/{bucket}/{**key}", (string bucket, string key, HttpContext c) => Put(bucket, Uri.UnescapeDataString(key), c));
        app.MapGet("/{bucket}/{**key}", (string bucket, string key) => Get(bucket, Uri.UnescapeDataString(key)));
        app.MapDelete("/{bucket}/{**key}", (string bucket, string key) => Delete(bucket, Uri.UnescapeDataString(key)));

        await app.StartAsync();
        self = new ObjectStorageServer(app);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
