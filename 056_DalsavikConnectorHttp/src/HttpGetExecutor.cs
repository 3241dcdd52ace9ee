namespace Dalsavik.Connector.Http;

/// <summary>Executes GET requests against an HTTP endpoint.</summary>
public sealed class HttpGetExecutor : HttpMethodExecutorBase
{
    /// <summary>
    /// Must equal the "getRequest" CapabilityId in HttpConnectorDefinition.
    /// </summary>
    public override string CapabilityId => "getRequest";

    /// <summary>
    /// Verb sent on the wire.
    /// </summary>
    protected override string HttpMethod => "GET";

    /// <summary>
    /// No body is sent for GET; the contract offers no body field.
    /// </summary>
    protected override bool HasBody => false;
}
