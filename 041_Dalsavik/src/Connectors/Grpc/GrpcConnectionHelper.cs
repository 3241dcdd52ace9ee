/*
 * Sends JSON requests to gRPC endpoints as raw UTF-8 bytes and turns each reply back into a
 * JsonElement, or into plain text when the reply does not parse. The unary and server-streaming
 * calls follow the same path: BuildAddress normalises the endpoint, a channel is opened for that
 * call alone, a byte pass-through marshaller describes the method, the metadata becomes call
 * headers, and then the call is invoked. Apart from the marshaller, the only state shared across
 * calls is the process-wide HTTP/2 switch set for plaintext calls.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Dalsavik.Connectors.Grpc;

/// <summary>
/// Shared helper for the gRPC connector node classes.
/// Handles channel creation, metadata attachment, and binary JSON payloads:
/// the request JSON is UTF-8-encoded before being sent, and each response
/// frame is decoded from UTF-8 back to a JSON string for downstream deserialization.
/// Works with any gRPC endpoint that accepts/returns raw bytes payloads.
/// </summary>
internal static class GrpcConnectionHelper
{
    /// <summary>
    /// NullLogger discards every entry, so the debug messages below produce no output.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>Shared byte[] gRPC marshaller — serialize/deserialize as opaque bytes.</summary>
    private static readonly Marshaller<byte[]> ByteMarshaller =
        Marshallers.Create<byte[]>(bytes => bytes, bytes => bytes);

    public static async Task<object?> CallUnaryAsync(
        string endpoint,
        string service,
        string method,
        string requestJson,
        IReadOnlyDictionary<string, string>? metadata,
        bool useTls,
        CancellationToken ct)
    {
        // Plaintext gRPC needs HTTP/2 without TLS, which SocketsHttpHandler only allows with this
        // process-wide switch on; nothing here turns it back off.
        if (!useTls)
            AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

        var address = BuildAddress(endpoint, useTls);

        // The channel is disposed when the method returns, so each call opens and closes its own
        // connection.
        using var channel = GrpcChannel.ForAddress(address);
        var invoker = channel.CreateCallInvoker();

        // The call path becomes "/service/method", so the service must be given by its fully
        // qualified gRPC name.
        var grpcMethod = new Method<byte[], byte[]>(
            MethodType.Unary, service, method, ByteMarshaller, ByteMarshaller);

        var grpcMeta = new Metadata();
        if (metadata is not null)
            foreach (var (key, value) in metadata)
                grpcMeta.Add(key, value);

        var callOptions = new CallOptions(grpcMeta, cancellationToken: ct);
        var reqBytes    = Encoding.UTF8.GetBytes(requestJson);
        // A non-OK status raises RpcException from ResponseAsync, which is not caught here and
        // reaches the caller.
        var respBytes   = await invoker.AsyncUnaryCall(
            grpcMethod, null, callOptions, reqBytes).ResponseAsync;

        var respJson = Encoding.UTF8.GetString(respBytes);
        // For example, a reply of "42" becomes a numeric JsonElement, while a reply of "hello"
        // throws JsonException and is returned as the string "hello".
        try   { return JsonSerializer.Deserialize<JsonElement>(respJson); }
        catch (JsonException ex) { _log.LogDebug(ex, "[GrpcConnectionHelper] Unary response is not JSON — returning raw text."); return respJson; }
    }

    public static async IAsyncEnumerable<object?> StreamServerAsync(
        string endpoint,
        string service,
        string method,
        string requestJson,
        IReadOnlyDictionary<string, string>? metadata,
        bool useTls,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (!useTls)
            AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

        var address = BuildAddress(endpoint, useTls);

        using var channel = GrpcChannel.ForAddress(address);
        var invoker = channel.CreateCallInvoker();

        var grpcMethod = new Method<byte[], byte[]>(
            MethodType.ServerStreaming, service, method, ByteMarshaller, ByteMarshaller);

        var grpcMeta = new Metadata();
        if (metadata is not null)
            foreach (var (key, value) in metadata)
                grpcMeta.Add(key, value);

        var callOptions = new CallOptions(grpcMeta, cancellationToken: ct);
        var reqBytes    = Encoding.UTF8.GetBytes(requestJson);
        // Disposing the call when enumeration ends or is abandoned cancels the server stream.
        using var call  = invoker.AsyncServerStreamingCall(grpcMethod, null, callOptions, reqBytes);

        // The token also receives any token passed through WithCancellation, because of
        // EnumeratorCancellation.
        await foreach (var frame in call.ResponseStream.ReadAllAsync(ct))
        {
            var frameJson = Encoding.UTF8.GetString(frame);
            object? value;
            try   { value = JsonSerializer.Deserialize<JsonElement>(frameJson); }
            catch (JsonException ex) { _log.LogDebug(ex, "[GrpcConnectionHelper] Stream message is not JSON — returning raw text."); value = frameJson; }
            yield return value;
        }
    }

    public static string BuildAddress(string endpoint, bool useTls)
    {
        var ep = endpoint.Trim();
        if (ep.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) ||
            ep.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return ep;

        var scheme = useTls ? "https" : "http";
        return ep.Contains(':') ? $"{scheme}://{ep}" : $"{scheme}://{ep}:443";
    }
}
