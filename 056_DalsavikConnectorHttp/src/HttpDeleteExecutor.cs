namespace Dalsavik.Connector.Http;

/// <summary>Executes DELETE requests against an HTTP endpoint.</summary>
public sealed class HttpDeleteExecutor : HttpMethodExecutorBase
{
    /// <summary>
    /// Must equal the "deleteRequest" CapabilityId in HttpConnectorDefinition to bind to that
    /// contract.
    /// </summary>
    public override string CapabilityId => "deleteRequest";

    /// <summary>
    /// Verb sent on the wire.
    /// </summary>
    protected override string HttpMethod => "DELETE";

    /// <summary>
    /// No body is sent, so body and mergeInput are not offered.
    /// </summary>
    protected override bool HasBody => false;
}
