namespace MatterBridge.Security.Certificates;

/// <summary>
/// Validates operational certificates against the fabric root of trust.
/// </summary>
public interface ICertificateValidator
{
    /// <summary>
    /// Validates the operational certificate against the provided issuing certificate.
    /// </summary>
    bool ValidateOperationalCertificate(ReadOnlySpan<byte> certificate, ReadOnlySpan<byte> issuingCertificate, out string? error);
}
