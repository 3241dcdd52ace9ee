namespace MatterBridge.Security.Certificates;

/// <summary>
/// Supplies node operational certificates and the matching NOC trust chain.
/// </summary>
public interface IOperationalCredentialProvider
{
    /// <summary>
    /// Gets the DER-encoded node operational certificate.
    /// </summary>
    ReadOnlyMemory<byte> GetNodeOperationalCertificate();

    /// <summary>
    /// Gets the DER-encoded intermediate certificate, or an empty buffer when the fabric uses a direct root chain.
    /// </summary>
    ReadOnlyMemory<byte> GetIntermediateCertificate();

    /// <summary>
    /// Gets the DER-encoded root certificate.
    /// </summary>
    ReadOnlyMemory<byte> GetRootCertificate();
}
