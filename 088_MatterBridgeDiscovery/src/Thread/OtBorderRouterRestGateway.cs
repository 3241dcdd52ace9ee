/*
 * Fetches a dataset over HTTP from the border router's REST interface and passes the body to the
 * response parser. The base address comes from BaseUrl when it parses, and otherwise from the
 * router's IP address and RestPort. The active and pending calls differ only in the path they
 * append. Every failure short of caller cancellation returns empty, which lets a composite gateway
 * move on to its next gateway.
 */
using System.Net.Http;
using System.Net.Sockets;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Fetches operational datasets from ot-br-posix REST API when the border router exposes it.
/// </summary>
public sealed class OtBorderRouterRestGateway : IThreadBorderRouterGateway
{
    private readonly OtBorderRouterRestOptions _options;

    public OtBorderRouterRestGateway(OtBorderRouterRestOptions? options = null)
    {
        _options = options ?? new OtBorderRouterRestOptions();
    }

    public async ValueTask<ReadOnlyMemory<byte>> GetActiveOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken)
    {
        return await FetchDatasetAsync(borderRouter, _options.ActiveDatasetPath, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<ReadOnlyMemory<byte>> GetPendingOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken)
    {
        return await FetchDatasetAsync(borderRouter, _options.PendingDatasetPath, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ReadOnlyMemory<byte>> FetchDatasetAsync(
        ThreadBorderRouterInfo borderRouter,
        string path,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!TryBuildBaseUri(borderRouter, out Uri? baseUri) || baseUri is null)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        // Dropping the leading slash makes the path relative, so it extends the base path instead
        // of replacing it. A base ending "/api/" yields "/api/node/dataset/active".
        Uri requestUri = new(baseUri, path.TrimStart('/'));

        // RequestTimeout bounds each request and is eight seconds by default.
        using var http = new HttpClient { Timeout = _options.RequestTimeout };
        try
        {
            using HttpResponseMessage response = await http.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return ReadOnlyMemory<byte>.Empty;
            }

            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return OtBorderRouterDatasetResponseParser.TryParseDatasetTlv(body, out byte[] dataset)
                ? dataset
                : ReadOnlyMemory<byte>.Empty;
        }
        catch (HttpRequestException)
        {
            return ReadOnlyMemory<byte>.Empty;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout arrives as a TaskCanceledException while the caller's token is still live,
            // and it maps to empty here. A real cancellation by the caller fails the filter and
            // propagates.
            return ReadOnlyMemory<byte>.Empty;
        }
    }

    private bool TryBuildBaseUri(ThreadBorderRouterInfo borderRouter, out Uri? baseUri)
    {
        baseUri = null;

        // A valid BaseUrl overrides the router's address, and the trailing slash is forced so
        // relative paths append. An unparsable BaseUrl falls back to the router address instead of
        // failing.
        if (!string.IsNullOrWhiteSpace(_options.BaseUrl) &&
            Uri.TryCreate(_options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out Uri? configured))
        {
            baseUri = configured;
            return true;
        }

        if (borderRouter.Address is null)
        {
            return false;
        }

        // IPv6 literals must be bracketed in a URI authority; otherwise their colons would read as
        // a port separator.
        string host = borderRouter.Address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{borderRouter.Address}]"
            : borderRouter.Address.ToString();

        // Out-of-range ports abort URI building.
        if (_options.RestPort is < 0 or > 65535)
        {
            return false;
        }

        if (Uri.TryCreate($"http://{host}:{_options.RestPort}", UriKind.Absolute, out Uri? derived))
        {
            baseUri = derived;
            return true;
        }

        return false;
    }
}
