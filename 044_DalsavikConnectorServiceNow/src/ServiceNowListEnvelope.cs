/*
 * Generic wrapper for list responses, with the items under a nullable Result list.
 */
namespace Dalsavik.Connector.ServiceNow;

using System.Collections.Generic;

public sealed record ServiceNowListEnvelope<T>
{
    public List<T>? Result { get; init; }
}
