/*
 * Wraps a raw token as an authorization header with the Bearer scheme, rejecting empty or
 * whitespace tokens.
 */
using Elastic.Transport;

namespace Dalsavik.Connectors.Elasticsearch;

internal sealed class BearerAuthentication(string token) : AuthorizationHeader
{
    public override string AuthScheme => "Bearer";
    public override bool TryGetAuthorizationParameters(out string parameters)
    {
        parameters = token;
        return !string.IsNullOrWhiteSpace(token);
    }
}
