/*
 * String keys under which handshake values are stored in a security context's metadata dictionary
 * and read back through SecurityContextMetadata. They are grouped by dotted prefix (pbkdf, spake2,
 * case, case.sigma2). Lookups use the literal text, so renaming a key leaves values stored under
 * the old text unreachable.
 */
using MatterBridge.Core.Models;

namespace MatterBridge.Core.Common;

public static class SecurityContextKeys
{
    public const string Passcode = "passcode";

    public const string PbkdfSalt = "pbkdf.salt";

    public const string PbkdfIterations = "pbkdf.iterations";

    /// <summary>
    /// GetW0 reads this key as a ulong; any other stored type, such as a byte array, makes it
    /// return 0.
    /// </summary>
    public const string Spake2W0 = "spake2.w0";

    public const string Spake2W1 = "spake2.w1";

    public const string Spake2L = "spake2.L";

    public const string Spake2XPrivate = "spake2.xPrivate";

    public const string Spake2PA = "spake2.pA";

    public const string Spake2PB = "spake2.pB";

    public const string Spake2SharedSecret = "spake2.shared";

    public const string CaseNonce = "case.nonce";

    public const string CaseEcdhPrivate = "case.ecdh.private";

    public const string CaseEcdhPublic = "case.ecdh.public";

    public const string CaseSigma1Payload = "case.sigma1.payload";

    public const string CaseSigma2ResponderSessionId = "case.sigma2.responderSessionId";

    public const string CaseSigma2ResponderRandom = "case.sigma2.responderRandom";

    public const string CaseSigma2TranscriptHash = "case.sigma2.transcriptHash";

    public const string CaseSigma2ResponderNoc = "case.sigma2.responderNoc";

    public const string CaseSigma2ResumptionId = "case.sigma2.resumptionId";
}
