/*
 * Sits in the HTTP pipeline and attaches a Bearer token before each outgoing request. It asks the
 * token provider for the token, sets it as the Authorization header, then passes the request on.
 * The provider reuses a cached token until it nears expiry.
 */
namespace Dalsavik.Connector.ServiceNow;

using System.Net.Http.Headers;

using System.Net.Http;

using System.Threading;

using System.Threading.Tasks;

internal sealed class ServiceNowBearerHandler : DelegatingHandler
{
    private readonly ServiceNowOAuthTokenProvider _tokenProvider;

    public ServiceNowBearerHandler(ServiceNowOAuthTokenProvider tokenProvider)
    {
        this._tokenProvider = tokenProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var accessToken = await this._tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // This replaces any Authorization header the caller set, so each request leaving this
        // handler carries the provider's current token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
