using Dalsavik.Connector.Discovery;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Discovery;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.MatterPeer;
using Dalsavik.Tests.Engine;
using MatterBridge.Core.Crypto;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Codecs;
using MatterBridge.Protocol.Messages;
using MatterBridge.Security.Certificates;
using MatterBridge.Security.Crypto;
using MatterBridge.Security.Protocols;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Tests.Bridges;

/// <summary>
/// matter.* through the engine against stubs/matter-peer: its mDNS responder on a port of the
/// test's own (multicast 224.0.0.251 on the default interface) and its UDP peer on 127.0.0.1;
/// and the Matter TLV, PASE and CASE code the bridge carries.
/// </summary>
public class MatterConnectorTests
{
    private static readonly Dictionary<string, string> Txt = new() { ["D"] = "3840", ["CM"] = "1", ["DN"] = "Test Light", ["VP"] = "65521+32768" };

    private static int FreeUdpPort()
    {
        using var s = new System.Net.Sockets.UdpClient(0);
        return ((System.Net.IPEndPoint)s.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task Discover_finds_the_peer_and_raw_datagrams_go_both_ways()
    {
        int mdnsPort = FreeUdpPort(), listenPort = FreeUdpPort();
        using var peer = new MatterPeer("dalsavik-light", mdnsPort, Txt);
        using var h = new EngineHarness();

        var discovered = await h.RunOnceAsync(EngineHarness.Chain(
            ("matter.discoverDevices", new() { ["mdnsPort"] = mdnsPort.ToString(), ["timeoutMs"] = "1000", ["serviceQueries"] = "_matterc._udp.local" }),
            ("matter.sendRaw", new() { ["address"] = "127.0.0.1", ["port"] = peer.UdpPort.ToString(), ["payloadHex"] = "0x15 30-01" })));

        var receive = h.RunOnceAsync(EngineHarness.Chain(("matter.receiveRaw", new() { ["listenPort"] = listenPort.ToString(), ["timeoutMs"] = "3000" })));
        for (var i = 0; i < 20 && !receive.IsCompleted; i++)
        {
            await peer.SendAsync(listenPort, [0x04, 0x00, 0xAB]);
            await Task.WhenAny(receive, Task.Delay(100));
        }
        var received = await receive;

        Assert.Equal(WorkflowRunState.Completed, discovered.State);
        var device = Assert.Single(discovered.Out("n1").GetProperty("devices").EnumerateArray());
        Assert.Equal("dalsavik-light._matterc._udp.local", device.GetProperty("instanceName").GetString());
        Assert.Equal("127.0.0.1", device.GetProperty("address").GetString());
        Assert.Equal(peer.UdpPort, device.GetProperty("port").GetInt32());
        Assert.Equal("3840", device.GetProperty("txtRecords").GetProperty("D").GetString());
        Assert.Equal("Test Light", device.GetProperty("txtRecords").GetProperty("DN").GetString());
        Assert.Equal(3, discovered.Out("n2").GetProperty("byteSent").GetInt32());
        lock (peer.Received) Assert.Contains(peer.Received, d => d.SequenceEqual(new byte[] { 0x15, 0x30, 0x01 }));
        Assert.Equal(WorkflowRunState.Completed, received.State);
        Assert.Equal("0400ab", received.Out("n1").GetProperty("payloadHex").GetString());
        Assert.Equal(peer.UdpPort, received.Out("n1").GetProperty("remotePort").GetInt32());
    }

    [Fact]
    public async Task Discover_with_a_service_query_listed_twice_finds_the_peer()
    {
        int mdnsPort = FreeUdpPort();
        using var peer = new MatterPeer("dalsavik-twice", mdnsPort, Txt);
        using var h = new EngineHarness();

        var discovered = await h.RunOnceAsync(EngineHarness.Chain(
            ("matter.discoverDevices", new() { ["mdnsPort"] = mdnsPort.ToString(), ["timeoutMs"] = "1000", ["serviceQueries"] = "_matterc._udp.local,_MATTERC._udp.local" })));

        Assert.Equal(WorkflowRunState.Completed, discovered.State);
        var device = Assert.Single(discovered.Out("n1").GetProperty("devices").EnumerateArray());
        Assert.Equal("dalsavik-twice._matterc._udp.local", device.GetProperty("instanceName").GetString());
    }

    [Fact]
    public async Task Probe_and_heartbeat_report_the_peer_until_it_stops()
    {
        int mdnsPort = FreeUdpPort();
        var peer = new MatterPeer("dalsavik-plug", mdnsPort, Txt);
        var found = new List<DiscoveredDevice>();
        await new MatterDiscoveryProbe(NullLogger<MatterDiscoveryProbe>.Instance).ProbeAsync(new DiscoveryOptions
        {
            Protocols = ["matter"],
            TimeoutSeconds = 1,
            ExtraOptions = new() { ["matter.mdnsPort"] = mdnsPort.ToString() },
        }, d => { lock (found) found.Add(d); }, CancellationToken.None);

        var device = Assert.Single(found);
        Assert.Equal(peer.UdpPort.ToString(), device.Metadata["port"]);
        var adapter = new MatterReachabilityAdapter("matter-1", new Dictionary<string, object?>
        {
            ["heartbeat:matter:address"] = "127.0.0.1",
            ["heartbeat:matter:port"] = peer.UdpPort.ToString(),
            ["heartbeat:matter:instanceName"] = device.Metadata["instanceName"],
            ["heartbeat:matter:mdnsPort"] = mdnsPort.ToString(),
            ["heartbeat:intervalSeconds"] = "1",
        });
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        var seenAt = adapter.LastHeartbeatAt;
        Assert.Equal(DeviceHealthStatus.Healthy, adapter.EvaluateHealth(DateTime.UtcNow));

        peer.Dispose();
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        Assert.Equal(seenAt, adapter.LastHeartbeatAt);
        Assert.Equal(DeviceHealthStatus.Offline, adapter.EvaluateHealth(seenAt!.Value.AddSeconds(3)));
    }

    [Fact]
    public async Task Send_raw_with_a_bad_address_or_payload_fails()
    {
        using var h = new EngineHarness();
        var badAddress = await h.RunOnceAsync(EngineHarness.Chain(("matter.sendRaw", new() { ["address"] = "not-an-ip", ["payloadHex"] = "01" })));
        var badPayload = await h.RunOnceAsync(EngineHarness.Chain(("matter.sendRaw", new() { ["address"] = "127.0.0.1", ["payloadHex"] = "123" })));

        Assert.Equal(WorkflowRunState.DeadLettered, badAddress.State);
        Assert.Contains("Invalid device address", badAddress.ErrorMessage);
        Assert.Equal(WorkflowRunState.DeadLettered, badPayload.State);
        Assert.Contains("Invalid payloadHex", badPayload.ErrorMessage);
    }

    [Fact]
    public void Tlv_context_tagged_and_four_byte_integers_read_back_as_written()
    {
        var buffer = new byte[16];
        var writer = new TlvWriter(buffer);
        writer.BeginStructure();
        writer.WriteContextUInt(1, 7);
        writer.WriteUInt32(TlvTag.Anonymous, 100_000);
        writer.EndStructure();
        var reader = new TlvReader(buffer.AsMemory(0, writer.WrittenCount));
        reader.TryRead(out _);
        reader.TryRead(out var first);
        reader.TryRead(out var second);

        Assert.Equal((TlvTag.Context(1), "07"), (first.Tag, Convert.ToHexString(first.Value.Span)));
        Assert.Equal((TlvTag.Anonymous, "A0860100"), (second.Tag, Convert.ToHexString(second.Value.Span)));
        Assert.Equal("1524010706A086010018", Convert.ToHexString(buffer, 0, writer.WrittenCount));
    }

    [Fact]
    public void Pase_accepts_the_device_confirmation_and_answers_with_its_own()
    {
        byte[] salt = "SPAKE2P Key Salt"u8.ToArray();
        var verifier = MatterSpake2Plus.DeriveVerifier(20202021, salt);
        var session = new MatterSessionContext(0, 1, ReadOnlyMemory<byte>.Empty);
        var pase = new MatterPaseProtocol();
        var pake1 = pase.CreatePasePake1(session, new MatterSecurityContext(default, default, salt, "PASE", new Dictionary<string, object?> { ["spake2.w0"] = verifier.W0 }), default);
        var pA = (byte[])pake1.SecurityContext.Metadata!["spake2.pA"]!;
        var device = MatterSpake2Plus.ProcessRound1(pA, verifier.W0, verifier.W1);
        var kc = HKDF.DeriveKey(HashAlgorithmName.SHA256, device.SharedSecret, 32, salt, "CHIP PAKE V2 Key Confirmation"u8.ToArray());
        string Confirm(byte[] key) => Convert.ToHexString(HMACSHA256.HashData(key, pA.Concat(device.PB).ToArray()), 0, 16);
        var payload = new byte[128];
        var writer = new TlvWriter(payload);
        writer.BeginStructure();
        writer.WriteByteString(TlvTag.Context(1), device.PB);
        writer.WriteByteString(TlvTag.Context(2), Convert.FromHexString(Confirm(kc[16..])));
        writer.EndStructure();

        var pake2 = pase.ProcessPasePake2(session, pake1.SecurityContext, new MatterMessageCodec().EncodeMessage(0, 2, 1, MatterSecureChannelProtocol.ProtocolId, MatterSecureChannelProtocol.PasePake2Opcode, 0, payload.AsSpan(0, writer.WrittenCount)), default);
        Assert.Null(pake2.Error);
        var pake3 = Convert.ToHexString(pase.CreatePasePake3(session, pake2.SecurityContext, default).OutboundPayload.Span);

        Assert.Contains(Confirm(kc[..16]), pake3);
        Assert.DoesNotContain(Confirm(kc[16..]), pake3);
    }

    [Fact]
    public void Case_takes_a_sigma2_only_when_signed_with_the_key_of_its_certificate()
    {
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var rootRequest = new CertificateRequest("CN=Fabric root", rootKey, HashAlgorithmName.SHA256);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using ECDsa nodeKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var nocCert = new CertificateRequest("CN=Node", nodeKey, HashAlgorithmName.SHA256).Create(root, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), [1, 2, 3, 4]);
        var caseProtocol = new MatterCaseProtocol(null, new DefaultCertificateValidator(), new FabricCredentials(root.RawData));
        var session = new MatterSessionContext(0, 1, ReadOnlyMemory<byte>.Empty);
        var fabric = new MatterFabricContext(1, 2, 0xFFF1, "Test");
        var sigma1 = caseProtocol.CreateSigma1(session, fabric, new MatterSecurityContext(default, default, default, "CASE"), default).SecurityContext;
        var initiatorPub = (byte[])sigma1.Metadata!["case.ecdh.public"]!;

        string? Sigma2(ECDsa signer)
        {
            using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            using var initiator = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = initiatorPub[1..33], Y = initiatorPub[33..] } });
            var q = eph.ExportParameters(false).Q;
            byte[] ephPub = [0x04, .. q.X!, .. q.Y!], random = RandomNumberGenerator.GetBytes(32), buffer = new byte[2048];
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, eph.DeriveKeyMaterial(initiator.PublicKey), 16, [.. sigma1.AttestationChallenge.Span, .. random, .. ephPub, .. SHA256.HashData((byte[])sigma1.Metadata!["case.sigma1.payload"]!)], "Sigma2"u8.ToArray());
            var w = new TlvWriter(buffer);
            w.BeginStructure(); w.WriteByteString(TlvTag.Context(1), nocCert.RawData); w.WriteByteString(TlvTag.Context(3), ephPub); w.WriteByteString(TlvTag.Context(4), initiatorPub); w.EndStructure();
            var signature = signer.SignData(buffer, 0, w.WrittenCount, HashAlgorithmName.SHA256);
            w = new TlvWriter(buffer);
            w.BeginStructure(); w.WriteByteString(TlvTag.Context(1), nocCert.RawData); w.WriteByteString(TlvTag.Context(3), signature); w.WriteByteString(TlvTag.Context(4), new byte[16]); w.EndStructure();
            var encrypted = MatterAesCcm.Encrypt(key, "NCASE_Sigma2N"u8, buffer.AsSpan(0, w.WrittenCount), default);
            w = new TlvWriter(buffer);
            w.BeginStructure(); w.WriteByteString(TlvTag.Context(1), random); w.WriteContextUInt(2, 0x1234); w.WriteByteString(TlvTag.Context(3), ephPub); w.WriteByteString(TlvTag.Context(4), encrypted); w.EndStructure();
            var frame = new MatterMessageCodec().EncodeMessage(0, 2, 1, MatterSecureChannelProtocol.ProtocolId, MatterSecureChannelProtocol.Sigma2Opcode, 0, buffer.AsSpan(0, w.WrittenCount));
            return caseProtocol.ProcessSigma2(session, fabric, sigma1, frame, default).Error;
        }

        Assert.Null(Sigma2(nodeKey));
        Assert.Equal("Responder signature verification failed.", Sigma2(otherKey));
    }

    private sealed class FabricCredentials(byte[] root) : IOperationalCredentialProvider
    {
        public ReadOnlyMemory<byte> GetNodeOperationalCertificate() => default;
        public ReadOnlyMemory<byte> GetIntermediateCertificate() => default;
        public ReadOnlyMemory<byte> GetRootCertificate() => root;
    }
}
