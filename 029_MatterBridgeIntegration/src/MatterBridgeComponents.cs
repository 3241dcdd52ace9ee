using MatterBridge.Clusters.Builders;
using MatterBridge.Clusters.Encoding;
using MatterBridge.Core.Logging;
using MatterBridge.Discovery.Bridges;
using MatterBridge.Discovery.DnsSd;
using MatterBridge.Integration.Communication;
using MatterBridge.Protocol.Codecs;
using MatterBridge.Security.Certificates;
using MatterBridge.Security.Protocols;
using MatterBridge.Transport.Bridges;
using MatterBridge.Transport.SocketHelpers;

namespace MatterBridge.Integration
{
    /// <summary>
    /// Wires the SDK bridges and workflow builders into one reusable dependency graph.
    /// </summary>
    public sealed class MatterBridgeComponents
    {
        /// <summary>
        /// Creates a component graph with SDK-owned defaults.
        /// </summary>
        public MatterBridgeComponents(
            MatterDiscoveryOptions? discoveryOptions = null,
            MatterTransportOptions? transportOptions = null,
            ICertificateValidator? certificateValidator = null,
            IOperationalCredentialProvider? credentialProvider = null,
            IUdpSocketFactory? socketFactory = null,
            IMatterMessageCodec? messageCodec = null,
            IMatterLogger? logger = null)
        {
            // The codec is resolved first because the invoke encoder, reliable exchange client and
            // both session protocols all share this one instance.
            MessageCodec = messageCodec ?? new MatterMessageCodec();
            // One invoke encoder is shared by every cluster builder below, so they all encode
            // commands through the same codec.
            InvokeCommandEncoder invokeEncoder = new InvokeCommandEncoder(MessageCodec);

            // The cast selects the constructor overload that takes a packet parser; passing null
            // leaves the parser choice to the discovery bridge.
            Discovery = new MatterDiscoveryBridge(discoveryOptions, (DnsPacketParser?)null);
            Transport = new MatterTransportBridge(transportOptions, socketFactory, logger);
            // The reliable exchange client sends and receives through the same transport instance
            // exposed as Transport, so both share one socket setup.
            ReliableExchange = new MatterReliableExchangeClient(Transport, MessageCodec, logger);
            Pase = new MatterPaseProtocol(MessageCodec);
            // Certificate validator and credential provider may be null here; only the operational
            // session protocol receives them.
            Case = new MatterCaseProtocol(MessageCodec, certificateValidator, credentialProvider);

            OnOffCluster = new MatterOnOffClusterBuilder(invokeEncoder);
            IdentifyCluster = new MatterIdentifyClusterBuilder(invokeEncoder);
            BasicInformationCluster = new MatterBasicInformationClusterBuilder(invokeEncoder);
            GenericCluster = new MatterGenericCommandBuilder(invokeEncoder);
            ThreadNetworkCommissioning = new MatterThreadNetworkCommissioningBuilder(invokeEncoder);
        }

        /// <summary>
        /// Gets the message codec shared by component instances.
        /// </summary>
        public IMatterMessageCodec MessageCodec { get; }

        /// <summary>
        /// Gets discovery bridge.
        /// </summary>
        public IMatterDiscoveryBridge Discovery { get; }

        /// <summary>
        /// Gets transport bridge.
        /// </summary>
        public IMatterTransportBridge Transport { get; }

        /// <summary>
        /// Gets reliable exchange client wired to the shared transport and codec.
        /// </summary>
        public IMatterReliableExchangeClient ReliableExchange { get; }

        /// <summary>
        /// Gets first-time commissioning protocol service.
        /// </summary>
        public IMatterPaseProtocol Pase { get; }

        /// <summary>
        /// Gets operational session protocol service.
        /// </summary>
        public IMatterCaseProtocol Case { get; }

        /// <summary>
        /// Gets On/Off cluster workflow builder.
        /// </summary>
        public IMatterOnOffClusterBuilder OnOffCluster { get; }

        /// <summary>
        /// Gets Identify cluster workflow builder.
        /// </summary>
        public IMatterIdentifyClusterBuilder IdentifyCluster { get; }

        /// <summary>
        /// Gets Basic Information cluster workflow builder.
        /// </summary>
        public IMatterBasicInformationClusterBuilder BasicInformationCluster { get; }

        /// <summary>
        /// Gets generic cluster command workflow builder.
        /// </summary>
        public IMatterGenericCommandBuilder GenericCluster { get; }

        /// <summary>
        /// Gets Thread Network Commissioning workflow builder.
        /// </summary>
        public IMatterThreadNetworkCommissioningBuilder ThreadNetworkCommissioning { get; }
    }
}
