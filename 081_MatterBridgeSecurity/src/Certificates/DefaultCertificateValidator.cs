/*
 * Tests whether a leaf certificate chains to a caller-supplied issuer, and returns a bool with
 * error text instead of throwing. Both spans are parsed into certificates, the issuer goes into
 * the chain's extra store, and the chain is built without revocation checks. The issuer's
 * thumbprint must then appear above the leaf. A CryptographicException from parsing or building
 * becomes false with its message.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MatterBridge.Security.Certificates;

/// <summary>
/// Performs basic certificate validation against a supplied issuing certificate.
/// </summary>
public sealed class DefaultCertificateValidator : ICertificateValidator
{
    /// <inheritdoc />
    public bool ValidateOperationalCertificate(ReadOnlySpan<byte> certificate, ReadOnlySpan<byte> issuingCertificate, out string? error)
    {
        error = null;
        try
        {
            if (certificate.IsEmpty)
            {
                error = "Operational certificate payload is empty.";
                return false;
            }

            // Without an issuing certificate there is no root of trust, so the payload is rejected.
            if (issuingCertificate.IsEmpty)
            {
                error = "Issuing certificate is empty.";
                return false;
            }

            using var chainRoot = new X509Certificate2(issuingCertificate.ToArray());
            using var chainLeaf = new X509Certificate2(certificate.ToArray());
            using var chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.Add(chainRoot);
            // Lets the build succeed when the chain ends at a root absent from the system store;
            // the thumbprint check below is what binds the result to the supplied issuer.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (!chain.Build(chainLeaf))
            {
                error = chain.ChainStatus.FirstOrDefault().StatusInformation ?? "Certificate chain validation failed.";
                return false;
            }

            // Skip(1) drops the leaf, so a leaf identical to the issuer cannot pass by matching
            // itself.
            if (!chain.ChainElements.Cast<X509ChainElement>().Skip(1).Any(element => element.Certificate.Thumbprint == chainRoot.Thumbprint))
            {
                error = "Certificate is not issued by the supplied issuing certificate.";
                return false;
            }

            return true;
        }
        catch (CryptographicException exception)
        {
            error = exception.Message;
            return false;
        }
    }
}
