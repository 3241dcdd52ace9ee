/*
 * Runs the initiator side of a three-message CASE handshake over P-256 ECDH. CreateSigma1 makes an
 * ephemeral key pair and a 32-byte random, sends them in a TLV payload, and merges the private
 * key, public key, random and exact payload bytes into the security context's metadata.
 * ProcessSigma2 decodes the responder's reply, derives the shared secret, decrypts and parses the
 * encrypted block, validates the responder's certificate and signature, and derives a 16-byte
 * session key. CreateSigma3 reads those values back, encrypts a TLV proof under a third derived
 * key and returns the session as established. The steps must run in this order, because each one
 * reads only what the previous step put into the context it returned.
 */
using MatterBridge.Core.Common;
using MatterBridge.Core.Crypto;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Codecs;
using MatterBridge.Protocol.Messages;
using MatterBridge.Security.Certificates;
using MatterBridge.Security.Crypto;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Buffers.Binary;

namespace MatterBridge.Security.Protocols;

/// <summary>
/// Keeps no handshake state in fields. Everything a later step needs travels in the
/// MatterSecurityContext returned by the step before it.
/// </summary>
public sealed class MatterCaseProtocol : IMatterCaseProtocol
{
    private readonly IMatterMessageCodec _codec;
    /// <summary>
    /// This field and the next are both required for ProcessSigma2 to succeed. If either is null,
    /// Sigma2 fails with a configuration error before any signature check.
    /// </summary>
    private readonly ICertificateValidator? _certificateValidator;
    private readonly IOperationalCredentialProvider? _credentialProvider;

    public MatterCaseProtocol(
        IMatterMessageCodec? codec = null,
        ICertificateValidator? certificateValidator = null,
        IOperationalCredentialProvider? credentialProvider = null)
    {
        // Only the codec gets a default. The validator and the credential provider stay null
        // unless the caller supplies them.
        _codec = codec ?? new MatterMessageCodec();
        _certificateValidator = certificateValidator;
        _credentialProvider = credentialProvider;
    }

    /// <summary>
    /// Fixed labels used as AES-CCM nonces and HKDF info strings. The u8 literal yields the UTF-8
    /// bytes with no terminator.
    /// </summary>
    private static readonly byte[] Sigma2Nonce = "NCASE_Sigma2N"u8.ToArray();
    private static readonly byte[] Sigma2KeyInfo = "Sigma2"u8.ToArray();
    private static readonly byte[] Sigma3Nonce = "NCASE_Sigma3N"u8.ToArray();
    private static readonly byte[] Sigma3KeyInfo = "Sigma3"u8.ToArray();
    private static readonly byte[] SessionKeysInfo = "SessionKeys"u8.ToArray();

    /// <summary>
    /// Convenience overload that builds its exchange from the session's current message counter.
    /// </summary>
    public CaseResult CreateSigma1(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, CancellationToken cancellationToken)
    {
        return CreateSigma1(session, fabric, context, CreateDefaultExchange(session), cancellationToken);
    }

    public CaseResult CreateSigma1(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This random is sent as tag 3 and also becomes AttestationChallenge. That value is the
        // first part of every HKDF salt built later in the handshake.
        Span<byte> random = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(random);

        using ECDiffieHellman ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Exporting with true includes the private scalar D. The ECDiffieHellman object is
        // disposed when this method returns, so the copy in metadata is the only way ProcessSigma2
        // gets the key back.
        ECParameters ecdhParams = ecdh.ExportParameters(true);
        byte[] localPub = ExportUncompressedPublicKey(ecdhParams);
        byte[] localPriv = NormalizePrivateKey(ecdhParams.D);

        // 512 bytes is ample: the payload is three unsigned integers, a 32-byte random and a
        // 65-byte public key, plus TLV headers.
        Span<byte> payloadSpan = stackalloc byte[512];
        TlvWriter writer = new(payloadSpan);
        writer.BeginStructure();
        writer.WriteContextUInt(0, (uint)fabric.FabricId);
        writer.WriteContextUInt(1, (uint)session.LocalNodeId);
        writer.WriteContextUInt(2, fabric.VendorId);
        writer.WriteByteString(TlvTag.Context(3), random);
        writer.WriteByteString(TlvTag.Context(4), localPub);
        writer.EndStructure();

        // Only the bytes the writer produced are encoded, not the whole 512-byte buffer.
        byte[] datagram = MatterSecureChannelEncoder.EncodeUnsecured(_codec, session, exchange, MatterSecureChannelProtocol.Sigma1Opcode, payloadSpan[..writer.WrittenCount]);
        // The Sigma1 payload is stored exactly as sent because ProcessSigma2 hashes these bytes
        // into the transcript. Any re-encoded copy would change the hash.
        IReadOnlyDictionary<string, object?> metadata = SecurityContextMetadata.Merge(context,
            ("case.nonce", random.ToArray()),
            ("case.ecdh.private", localPriv),
            ("case.ecdh.public", localPub),
            ("case.sigma1.payload", payloadSpan[..writer.WrittenCount].ToArray()));

        MatterSecurityContext updated = context with
        {
            AttestationChallenge = random.ToArray(),
            SecurityMode = "CASE-SIGMA1-SENT",
            Metadata = metadata
        };

        // The fourth argument is false for every result except a successful Sigma3.
        return new CaseResult(session, updated, datagram, false, "Sigma1");
    }

    public CaseResult ProcessSigma2(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Each failure path below returns the incoming context unchanged, with an empty datagram
        // and a message naming the failed check.
        if (!MatterSecureChannelEncoder.TryDecodeApplicationPayload(_codec, response, out byte opcode, out ReadOnlySpan<byte> payload) || opcode != MatterSecureChannelProtocol.Sigma2Opcode)
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Invalid Sigma2 frame.");
        }

        if (!TryReadSigma2Payload(payload, out byte[] responderRandom, out ushort responderSessionId, out byte[] responderEphPubKey, out byte[] encrypted2))
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Invalid Sigma2 TLV payload.");
        }

        // Anything other than the 32 bytes that NormalizePrivateKey guarantees in CreateSigma1 is
        // treated as a missing key.
        byte[] localPriv = SecurityContextMetadata.GetByteArray(context, "case.ecdh.private");
        if (localPriv.Length != 32)
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Missing local ephemeral private key.");
        }

        byte[] sharedSecret;
        try
        {
            // Creating the key objects or deriving the secret can throw CryptographicException,
            // for example for a responder point that is not on the curve. That exception becomes a
            // failed result rather than escaping.
            sharedSecret = ComputeEcdhSharedSecret(localPriv, responderEphPubKey);
        }
        catch (CryptographicException ex)
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", $"CASE ECDH failed: {ex.Message}");
        }

        byte[] sigma1Payload = SecurityContextMetadata.GetByteArray(context, "case.sigma1.payload");
        if (sigma1Payload.Length == 0)
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Missing Sigma1 transcript in security context.");
        }

        // The transcript hash is SHA-256 over the Sigma1 payload followed by the whole raw Sigma2
        // payload. It later feeds both the session key and the Sigma3 key.
        byte[] transcriptHash = MatterCryptoHelpers.Sha256(CombineBytes(sigma1Payload, payload));
        // The Sigma2 key can only cover Sigma1: the payload hashed above holds the data it encrypts.
        byte[] tbsInput = CombineBytes(context.AttestationChallenge.Span, responderRandom, responderEphPubKey, MatterCryptoHelpers.Sha256(sigma1Payload));
        // The salt is challenge (32) + responder random (32) + responder public key (65) + SHA-256
        // of Sigma1 (32), 161 bytes in all. From it a 16-byte AES key is drawn with the Sigma2
        // info label.
        byte[] sigma2Key = MatterCryptoHelpers.HkdfSha256(sharedSecret, tbsInput, Sigma2KeyInfo, 16);

        // A wrong key or tampered ciphertext makes the AES-CCM tag check fail, so no plaintext is
        // produced.
        if (!TryDecryptSigma2Encrypted(encrypted2, sigma2Key, out byte[] sigma2Plaintext))
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Sigma2 encrypted payload authentication failed.");
        }

        // Decrypts the same ciphertext again and parses the result. A structure lacking a NOC
        // fails here even though authentication passed above.
        if (!TryDecryptSigma2Encrypted(encrypted2, sigma2Key, out byte[] tbeData) || !TryReadSigma2TbeData(tbeData, out byte[] responderNoc, out byte[] signature, out byte[] resumptionId))
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Invalid Sigma2 encrypted payload structure.");
        }

        // The NOC is checked against the root certificate from the credential provider before the
        // NOC's public key is used for anything.
        if (_certificateValidator is not null && _credentialProvider is not null)
        {
            byte[] rootCert = _credentialProvider.GetRootCertificate().ToArray();
            if (!_certificateValidator.ValidateOperationalCertificate(responderNoc, rootCert, out var certError))
            {
                return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", certError ?? "Responder operational certificate validation failed.");
            }
        }
        else
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Responder operational certificate cannot be validated: no certificate validator or credential provider configured.");
        }

        // The responder proves it holds the NOC's key by signing its NOC and both ephemeral keys.
        byte[] sigma2Tbs = new byte[responderNoc.Length + 160];
        // The buffer is sized as NOC length plus 160 bytes, which holds two 65-byte keys and the
        // TLV headers. Only WrittenCount bytes are passed to verification, and tag 2 is not
        // written.
        TlvWriter tbsWriter = new(sigma2Tbs);
        tbsWriter.BeginStructure();
        tbsWriter.WriteByteString(TlvTag.Context(1), responderNoc);
        tbsWriter.WriteByteString(TlvTag.Context(3), responderEphPubKey);
        // Uses the initiator public key saved by CreateSigma1, so the signature binds this exact
        // handshake's pair of ephemeral keys.
        tbsWriter.WriteByteString(TlvTag.Context(4), SecurityContextMetadata.GetByteArray(context, "case.ecdh.public"));
        tbsWriter.EndStructure();

        // The NOC bytes are parsed as an X.509 certificate. GetECDsaPublicKey returns null for a
        // non-EC key, and that case is treated as a failed signature.
        using (X509Certificate2 noc = X509CertificateLoader.LoadCertificate(responderNoc))
        using (ECDsa? nocKey = noc.GetECDsaPublicKey())
        {
            // This span-based VerifyData overload hashes the data with SHA-256. It expects the
            // signature as fixed-width r followed by s, which is 64 bytes for P-256, not as DER.
            if (nocKey is null || !nocKey.VerifyData(sigma2Tbs.AsSpan(0, tbsWriter.WrittenCount), signature, HashAlgorithmName.SHA256))
            {
                return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma2", "Responder signature verification failed.");
            }
        }

        // The salt is challenge (32) + responder random (32) + transcript hash (32), 96 bytes.
        // CreateSigma3 rebuilds the same salt for its own key.
        byte[] sessionKeyInput = CombineBytes(context.AttestationChallenge.Span, responderRandom, transcriptHash);
        byte[] sessionKey = MatterCryptoHelpers.HkdfSha256(sharedSecret, sessionKeyInput, SessionKeysInfo, 16);

        // These values are what CreateSigma3 and later callers read back. The session id is
        // widened to uint for storage.
        IReadOnlyDictionary<string, object?> metadata = SecurityContextMetadata.Merge(context,
            ("case.sigma2.responderSessionId", (uint)responderSessionId),
            ("case.sigma2.responderRandom", responderRandom),
            ("case.sigma2.transcriptHash", transcriptHash),
            ("case.sigma2.responderNoc", responderNoc),
            ("case.sigma2.resumptionId", resumptionId));

        // SessionKey and SharedSecret go onto the context itself, not into metadata. CreateSigma3
        // reads both from there.
        MatterSecurityContext updated = context with { SessionKey = sessionKey, SharedSecret = sharedSecret, SecurityMode = "CASE-SIGMA2-PROCESSED", Metadata = metadata };
        return new CaseResult(session, updated, ReadOnlyMemory<byte>.Empty, false, "Sigma2");
    }

    public CaseResult CreateSigma3(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, CancellationToken cancellationToken)
    {
        return CreateSigma3(session, fabric, context, CreateDefaultExchange(session), cancellationToken);
    }

    public CaseResult CreateSigma3(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Both values come from the metadata written by ProcessSigma2. If that step did not
        // succeed, the length checks below reject the call.
        byte[] responderRandom = SecurityContextMetadata.GetByteArray(context, "case.sigma2.responderRandom");
        byte[] transcriptHash = SecurityContextMetadata.GetByteArray(context, "case.sigma2.transcriptHash");

        if (responderRandom.Length != 32 || transcriptHash.Length != 32)
        {
            return new CaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "Sigma3", "Missing Sigma2 context for Sigma3 derivation.");
        }

        byte[] tbiInput = CombineBytes(context.AttestationChallenge.Span, responderRandom, transcriptHash);
        // Same 96-byte salt as the session key but with the Sigma3 info label, so the two 16-byte
        // keys differ while sharing one secret.
        byte[] sigma3Key = MatterCryptoHelpers.HkdfSha256(context.SharedSecret.Span, tbiInput, Sigma3KeyInfo, 16);

        // The signed-data block holds the fabric id, the peer node id and a 32-byte SHA-256 of the
        // session key. 256 bytes covers this with room to spare.
        Span<byte> sigma3Tbs = stackalloc byte[256];
        TlvWriter tbsWriter = new(sigma3Tbs);
        tbsWriter.BeginStructure();
        tbsWriter.WriteContextUInt(0, (uint)fabric.FabricId);
        tbsWriter.WriteContextUInt(1, (uint)session.PeerNodeId);
        tbsWriter.WriteByteString(TlvTag.Context(2), MatterCryptoHelpers.Sha256(context.SessionKey.Span));
        tbsWriter.EndStructure();

        // Encrypted with the fixed Sigma3 nonce and no associated data. Uniqueness of the
        // key/nonce pair therefore rests on the per-handshake key.
        byte[] sigma3Encrypted = MatterAesCcm.Encrypt(sigma3Key, Sigma3Nonce, sigma3Tbs[..tbsWriter.WrittenCount], ReadOnlySpan<byte>.Empty);

        // Holds only the single byte string at tag 1 plus TLV headers.
        Span<byte> sigma3Payload = stackalloc byte[320];
        TlvWriter payloadWriter = new(sigma3Payload);
        payloadWriter.BeginStructure();
        payloadWriter.WriteByteString(TlvTag.Context(1), sigma3Encrypted);
        payloadWriter.EndStructure();

        byte[] datagram = MatterSecureChannelEncoder.EncodeUnsecured(_codec, session, exchange, MatterSecureChannelProtocol.Sigma3Opcode, sigma3Payload[..payloadWriter.WrittenCount]);

        // Installs the session key on the session and advances the counter by one, for the Sigma3
        // message just encoded.
        MatterSessionContext updatedSession = session with
        {
            SessionKey = context.SessionKey,
            MessageCounter = session.MessageCounter + 1
        };

        MatterSecurityContext updated = context with { SecurityMode = "CASE-ESTABLISHED" };
        return new CaseResult(updatedSession, updated, datagram, true, "Sigma3");
    }

    private static MatterExchangeContext CreateDefaultExchange(MatterSessionContext session)
    {
        // Built from constants plus the session's current counter, so repeated calls with the same
        // session yield the same exchange.
        return new MatterExchangeContext(1, MatterSecureChannelProtocol.ProtocolId, MatterSecureChannelProtocol.Sigma1Opcode, session.MessageCounter, true);
    }

    private static byte[] ExportUncompressedPublicKey(ECParameters parameters)
    {
        if (parameters.Q.X is null || parameters.Q.Y is null)
        {
            throw new CryptographicException("ECDH public key is missing coordinates.");
        }

        // SEC1 uncompressed point form: 0x04, then X and Y as 32-byte big-endian coordinates, 65
        // bytes in all. ComputeEcdhSharedSecret and TryReadSigma2Payload both rely on this layout.
        byte[] output = new byte[65];
        output[0] = 0x04;
        Buffer.BlockCopy(parameters.Q.X, 0, output, 1, 32);
        Buffer.BlockCopy(parameters.Q.Y, 0, output, 33, 32);
        return output;
    }

    /// <summary>
    /// Forces the private scalar to exactly 32 bytes. For example, 33 bytes keeps the last 32,
    /// dropping the leading byte, while 31 bytes is copied to output[1..32] with a zero byte in
    /// front.
    /// </summary>
    private static byte[] NormalizePrivateKey(byte[] privateKey)
    {
        if (privateKey is null || privateKey.Length == 0)
        {
            throw new CryptographicException("ECDH private key is missing.");
        }

        if (privateKey.Length == 32)
        {
            return privateKey;
        }

        if (privateKey.Length > 32)
        {
            return privateKey[^32..];
        }

        byte[] output = new byte[32];
        Buffer.BlockCopy(privateKey, 0, output, 32 - privateKey.Length, privateKey.Length);
        return output;
    }

    /// <summary>
    /// Reads context tags 1 to 4 from the top-level structure. Other tags are ignored, and a
    /// repeated tag overwrites the earlier value.
    /// </summary>
    private static bool TryReadSigma2Payload(ReadOnlySpan<byte> payload, out byte[] responderRandom, out ushort responderSessionId, out byte[] responderEphPubKey, out byte[] encrypted2)
    {
        responderRandom = Array.Empty<byte>();
        responderSessionId = 0;
        responderEphPubKey = Array.Empty<byte>();
        encrypted2 = Array.Empty<byte>();

        // The reader works on an array copy of the span, so the returned arrays do not alias the
        // caller's buffer.
        TlvReader reader = new(payload.ToArray());
        TlvElement root = default;
        if (!reader.TryRead(out root) || root.ElementType != TlvElementType.Structure)
        {
            return false;
        }

        TlvElement element = default;
        while (reader.TryRead(out element))
        {
            if (element.ElementType == TlvElementType.EndOfContainer)
            {
                break;
            }

            if (element.Tag.Control == TlvTagControl.ContextSpecific)
            {
                if (element.Tag.Value == 1)
                {
                    responderRandom = element.Value.ToArray();
                }
                else if (element.Tag.Value == 2 && element.Value.Length >= 2)
                {
                    // Little-endian over the first two bytes, so 0x34 0x12 gives 0x1234. A shorter
                    // value leaves the id at 0, which fails the final check.
                    responderSessionId = BinaryPrimitives.ReadUInt16LittleEndian(element.Value.Span);
                }
                else if (element.Tag.Value == 3)
                {
                    responderEphPubKey = element.Value.ToArray();
                }
                else if (element.Tag.Value == 4)
                {
                    encrypted2 = element.Value.ToArray();
                }
            }
        }

        // Requires a 32-byte random, a nonzero session id, a 65-byte uncompressed key starting
        // with 0x04, and ciphertext longer than 16 bytes.
        return responderRandom.Length == 32 && responderSessionId != 0 && responderEphPubKey.Length == 65 && responderEphPubKey[0] == 0x04 && encrypted2.Length > 16;
    }

    /// <summary>
    /// Uses one key object holding only the private scalar and a second holding only the peer
    /// point. X and Y are taken from bytes 1..33 and 33..65 of the SEC1 encoding.
    /// </summary>
    private static byte[] ComputeEcdhSharedSecret(ReadOnlySpan<byte> localPrivateKey, ReadOnlySpan<byte> responderEphPubKey)
    {
        using ECDiffieHellman local = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = localPrivateKey.ToArray()
        });
        using ECDiffieHellman responder = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = responderEphPubKey.Slice(1, 32).ToArray(),
                Y = responderEphPubKey.Slice(33, 32).ToArray()
            }
        });

        // The base DeriveKeyMaterial returns the SHA-256 hash of the raw shared X coordinate, so
        // the secret is 32 bytes rather than the bare point.
        return local.DeriveKeyMaterial(responder.PublicKey);
    }

    /// <summary>
    /// Plain concatenation in argument order. The two-, three- and four-part overloads differ only
    /// in the number of spans.
    /// </summary>
    private static byte[] CombineBytes(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        byte[] output = new byte[first.Length + second.Length];
        first.CopyTo(output);
        second.CopyTo(output.AsSpan(first.Length));
        return output;
    }

    private static byte[] CombineBytes(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> third)
    {
        byte[] output = new byte[first.Length + second.Length + third.Length];
        int offset = 0;
        first.CopyTo(output.AsSpan(offset));
        offset += first.Length;
        second.CopyTo(output.AsSpan(offset));
        offset += second.Length;
        third.CopyTo(output.AsSpan(offset));
        return output;
    }

    private static byte[] CombineBytes(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> third, ReadOnlySpan<byte> fourth)
    {
        byte[] output = new byte[first.Length + second.Length + third.Length + fourth.Length];
        int offset = 0;
        first.CopyTo(output.AsSpan(offset));
        offset += first.Length;
        second.CopyTo(output.AsSpan(offset));
        offset += second.Length;
        third.CopyTo(output.AsSpan(offset));
        offset += third.Length;
        fourth.CopyTo(output.AsSpan(offset));
        return output;
    }

    /// <summary>
    /// The output buffer is the ciphertext length minus the tag size. The plaintext is assigned
    /// only after TryDecrypt succeeds, so failure leaves an empty array.
    /// </summary>
    private static bool TryDecryptSigma2Encrypted(ReadOnlySpan<byte> encrypted2, ReadOnlySpan<byte> sigma2Key, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();

        byte[] dest = new byte[encrypted2.Length - MatterAesCcm.TagSize];
        bool ok = MatterAesCcm.TryDecrypt(sigma2Key, Sigma2Nonce, encrypted2, ReadOnlySpan<byte>.Empty, dest);
        if (!ok)
        {
            return false;
        }

        plaintext = dest;
        return true;
    }

    /// <summary>
    /// Reads the decrypted block: the NOC at tag 1, the signature at tag 3 and the resumption id at
    /// tag 4. Only the NOC is required, and an empty signature simply fails verification later.
    /// </summary>
    private static bool TryReadSigma2TbeData(ReadOnlySpan<byte> payload, out byte[] responderNoc, out byte[] signature, out byte[] resumptionId)
    {
        responderNoc = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        resumptionId = Array.Empty<byte>();

        TlvReader reader = new(payload.ToArray());
        TlvElement root = default;
        if (!reader.TryRead(out root) || root.ElementType != TlvElementType.Structure)
        {
            return false;
        }

        TlvElement element = default;
        while (reader.TryRead(out element))
        {
            if (element.ElementType == TlvElementType.EndOfContainer)
            {
                break;
            }

            if (element.Tag.Control == TlvTagControl.ContextSpecific)
            {
                if (element.Tag.Value == 1)
                {
                    responderNoc = element.Value.ToArray();
                }
                else if (element.Tag.Value == 3)
                {
                    signature = element.Value.ToArray();
                }
                else if (element.Tag.Value == 4)
                {
                    resumptionId = element.Value.ToArray();
                }
            }
        }

        return responderNoc.Length != 0;
    }
}
