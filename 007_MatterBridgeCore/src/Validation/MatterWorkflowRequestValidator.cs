namespace MatterBridge.Core.Validation;

using MatterBridge.Core.Models.Workflow;

/// <summary>
/// Validates typed commissioning workflow request objects.
/// </summary>
public static class MatterWorkflowRequestValidator
{
    /// <summary>
    /// Validates an mDNS discovery request.
    /// </summary>
    /// <param name="request">Discovery request.</param>
    /// <exception cref="ArgumentNullException">Thrown when required values are null.</exception>
    /// <exception cref="ArgumentException">Thrown when values are invalid.</exception>
    public static void Validate(MatterDiscoveryRequest request)
    {
        // Null is rejected before any member is read, so the guards below never see a null
        // request.
        ArgumentNullException.ThrowIfNull(request);
        MatterGuard.AgainstNullAddress(request.MdnsMulticastAddress, nameof(request));
        MatterGuard.AgainstInvalidPort(request.MdnsPort, nameof(request));
        MatterGuard.AgainstInvalidTimeout(request.Timeout, nameof(request));

        // A null or empty join list is allowed; only the entries that are present have to be
        // usable addresses.
        if (request.MulticastJoinAddresses is not null && request.MulticastJoinAddresses.Count > 0)
        {
            foreach (var join in request.MulticastJoinAddresses)
            {
                // The loop stops at the first null or "none" entry, and the exception names the
                // list rather than the index.
                MatterGuard.AgainstNullAddress(join, nameof(request.MulticastJoinAddresses));
            }
        }
    }

    /// <summary>
    /// Validates a connect request.
    /// </summary>
    /// <param name="request">Connect request.</param>
    /// <exception cref="ArgumentNullException">Thrown when required values are null.</exception>
    /// <exception cref="ArgumentException">Thrown when values are invalid.</exception>
    public static void Validate(MatterDeviceConnectRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Connect reuses the shared endpoint check, so its error names come out as
        // "request.Address" and "request.Port".
        MatterGuard.AgainstMissingNetworkEndpoint(request.Address, request.Port, nameof(request));
    }

    /// <summary>
    /// Validates receive request.
    /// </summary>
    /// <param name="request">Receive request.</param>
    /// <exception cref="ArgumentNullException">Thrown when required values are null.</exception>
    /// <exception cref="ArgumentException">Thrown when values are invalid.</exception>
    public static void Validate(MatterTransportReceiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Port zero passes this check, so a listen port of 0 is accepted.
        MatterGuard.AgainstInvalidPort(request.ListenPort, nameof(request));
        MatterGuard.AgainstInvalidTimeout(request.Timeout, nameof(request));
    }

    /// <summary>
    /// Validates a reliable transport exchange request.
    /// </summary>
    /// <param name="request">Reliable exchange request.</param>
    /// <exception cref="ArgumentNullException">Thrown when required values are null.</exception>
    /// <exception cref="ArgumentException">Thrown when values are invalid.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when retry settings are invalid.</exception>
    public static void Validate(MatterReliableExchangeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The nested connect and receive requests are checked first, so their failures surface
        // before any context, payload or retry failure.
        Validate(request.Connect);
        Validate(request.Receive);
        MatterGuard.AgainstNullMessageContext(request.Context, nameof(request.Context));
        // An empty payload would give the exchange nothing to send or retry, so it is rejected
        // here.
        if (request.Payload.IsEmpty)
        {
            throw new ArgumentException("Reliable exchange payload must not be empty.", nameof(request.Payload));
        }

        // The range is inclusive: 1 means a single try with no retry, and 11 or more throws.
        if (request.MaxAttempts is < 1 or > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(request.MaxAttempts), request.MaxAttempts, "MaxAttempts must be in range [1, 10].");
        }

        // The backoff base shares the timeout rule, so a zero or negative delay throws with the
        // backoff parameter name.
        MatterGuard.AgainstInvalidTimeout(request.BackoffBaseDelay, nameof(request.BackoffBaseDelay));
    }
}
