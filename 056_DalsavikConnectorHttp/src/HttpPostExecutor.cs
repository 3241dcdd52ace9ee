using System.Net.Http.Headers;
using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Http;

/// <summary>
/// Executes an HTTP POST request.
/// Shares all HTTP logic with HttpPutExecutor via HttpMethodExecutorBase.
/// </summary>
public sealed class HttpPostExecutor : HttpMethodExecutorBase
{
    /// <summary>
    /// CapabilityId selects this executor; only the id and the HTTP method differ from
    /// HttpPutExecutor.
    /// </summary>
    public override string CapabilityId => "postRequest";
    protected override string HttpMethod => "POST";
    protected override bool HasBody => true;
}
