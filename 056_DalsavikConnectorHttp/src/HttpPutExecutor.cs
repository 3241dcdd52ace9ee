using System.Net.Http.Headers;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Http;

/// <summary>
/// Executes an HTTP PUT request.
/// Shares all HTTP logic with HttpPostExecutor via HttpMethodExecutorBase.
/// </summary>
public sealed class HttpPutExecutor : HttpMethodExecutorBase
{
    /// <summary>
    /// Identical to HttpPostExecutor except for the capability id and the HTTP method sent.
    /// </summary>
    public override string CapabilityId => "putRequest";
    protected override string HttpMethod => "PUT";
    protected override bool HasBody => true;
}
