/*
 * Performs one reliable request/response exchange over the transport bridge, in the style of
 * Matter MRP. The request frame is encoded once with the request-acknowledgement bit set, and the
 * same bytes are resent on each attempt. After each successful send, the receive side is polled in
 * short slices until a per-attempt deadline passes. Frames from other endpoints, frames that
 * cannot be decoded and repeated frames are dropped. Any frame that asks for an acknowledgement
 * gets a standalone ACK. Duplicate tracking and the ACK counter are static, so every instance in
 * the process shares them.
 */
using System.Collections.Concurrent;
using System.Net;
using MatterBridge.Core.Logging;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Core.Validation;
using MatterBridge.Protocol.Codecs;
using MatterBridge.Transport.Bridges;

namespace MatterBridge.Integration.Communication
{
    /// <summary>
    /// Sends a Matter exchange frame and retries until a matching response is observed or attempts are exhausted.
    /// </summary>
    public sealed class MatterReliableExchangeClient : IMatterReliableExchangeClient
    {
        /// <summary>
        /// Bit masks tested against a message's PayloadFlags. The initiator bit is read only to set
        /// the initiator role on outgoing ACKs.
        /// </summary>
        private const byte InitiatorMessageFlag = 0x01;
        private const byte AcknowledgementMessageFlag = 0x02;
        private const byte RequestAcknowledgementFlag = 0x04;
        /// <summary>
        /// Typed as uint, so ORing it with the byte PayloadFlags yields a uint that must be cast
        /// back to byte.
        /// </summary>
        private const uint OutboundReliabilityFlag = RequestAcknowledgementFlag;

        /// <summary>
        /// Maps an endpoint, session, protocol and exchange key to the highest inbound message
        /// counter seen for it. Because the field is static, the map is shared by all clients for
        /// the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, uint> HighestInboundCounters = new ConcurrentDictionary<string, uint>(StringComparer.Ordinal);
        /// <summary>
        /// Starting value for standalone ACK message counters. It is seeded from the tick count and
        /// advanced atomically by NextAckMessageCounter.
        /// </summary>
        private static int _ackMessageCounterSeed = Environment.TickCount;

        private readonly IMatterTransportBridge _transport;
        private readonly IMatterMessageCodec _codec;
        private readonly IMatterLogger? _logger;

        public MatterReliableExchangeClient(
            IMatterTransportBridge transport,
            IMatterMessageCodec codec,
            IMatterLogger? logger = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _codec = codec ?? throw new ArgumentNullException(nameof(codec));
            _logger = logger;
        }

        /// <summary>
        /// Encodes request payload, sends it, and waits for a response that shares the same exchange id and protocol id.
        /// </summary>
        /// <param name="request">Reliable exchange request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Exchange outcome.</returns>
        public async Task<MatterReliableExchangeResult> SendAsync(
            MatterReliableExchangeRequest request,
            CancellationToken cancellationToken)
        {
            // Validation and the cancellation check both run before any encoding or I/O happens.
            MatterWorkflowRequestValidator.Validate(request);
            cancellationToken.ThrowIfCancellationRequested();

            // Builds a copy of the caller's context with the request-ACK bit added. For example,
            // PayloadFlags 0x01 becomes 0x05, while request.Context itself keeps its original
            // flags.
            MatterMessageContext encodingContext = request.Context with
            {
                Exchange = request.Context.Exchange with
                {
                    PayloadFlags = (byte)(request.Context.Exchange.PayloadFlags | OutboundReliabilityFlag),
                },
            };
            // The context is passed by ref, so every later read of encodingContext (logging, the
            // expected ACK counter, response matching) sees whatever values the codec left in it.
            byte[] frame = _codec.EncodeMessage(ref encodingContext, request.Payload.Span);
            _logger.Information("reliable.exchange", "Starting reliable exchange.", new Dictionary<string, object?>
            {
                ["address"] = request.Connect.Address.ToString(),
                ["port"] = request.Connect.Port,
                ["exchangeId"] = encodingContext.Exchange.ExchangeId,
                ["protocolId"] = encodingContext.Exchange.ProtocolId,
                ["opcode"] = encodingContext.Exchange.Opcode,
                ["messageCounter"] = encodingContext.Exchange.MessageCounter,
                ["maxAttempts"] = request.MaxAttempts,
            });

            // These placeholders let any result carry Send and Receive values even when no send
            // succeeded or no receive was attempted.
            TransportResponse lastSend = new TransportResponse(0, DateTimeOffset.UtcNow, false, "Not sent.");
            TransportReceiveResult last = new TransportReceiveResult(
                0,
                IPAddress.None,
                0,
                ReadOnlyMemory<byte>.Empty,
                DateTimeOffset.UtcNow,
                false,
                "No receive attempt.");
            // A matching ACK must echo the outbound frame's message counter. Since the frame is
            // never re-encoded, this value stays the same across retries.
            uint expectedAckCounter = encodingContext.Exchange.MessageCounter;

            // If MaxAttempts is zero or less, the loop body never runs and the method falls
            // through to the exhausted-retries failure.
            for (int attempt = 1; attempt <= request.MaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug("reliable.exchange", "Sending attempt.", new Dictionary<string, object?>
                {
                    ["attempt"] = attempt,
                    ["exchangeId"] = encodingContext.Exchange.ExchangeId,
                    ["messageCounter"] = encodingContext.Exchange.MessageCounter,
                    ["bytes"] = frame.Length,
                });

                // On a failed send, the receive phase is skipped entirely for this attempt.
                lastSend = await _transport.SendAsync(request.Connect, frame, cancellationToken).ConfigureAwait(false);
                if (!lastSend.IsSuccess)
                {
                    _logger.Error("reliable.exchange", "Reliable exchange send failed.", null, new Dictionary<string, object?>
                    {
                        ["attempt"] = attempt,
                        ["error"] = lastSend.Error,
                    });

                    // On the final attempt, the method returns straight away without a backoff
                    // delay. Receive then holds the last receive from an earlier attempt, or the
                    // placeholder.
                    if (attempt >= request.MaxAttempts)
                    {
                        return new MatterReliableExchangeResult(
                            IsSuccess: false,
                            Attempts: attempt,
                            Send: lastSend,
                            Receive: last,
                            Response: null,
                            Error: "Send failed: " + lastSend.Error);
                    }

                    await DelayBackoff(request, attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Each successful send gets its own fresh receive window of Receive.Timeout.
                DateTimeOffset deadline = DateTimeOffset.UtcNow + request.Receive.Timeout;
                bool ackObservedForCurrentAttempt = false;
                MatterDecodedMessage? observedResponse = null;
                while (DateTimeOffset.UtcNow < deadline)
                {
                    TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
                    // Receives are capped at 400 ms so the deadline is rechecked often. For
                    // example, a 1000 ms timeout is polled as roughly 400, 400 and 200 ms slices.
                    TimeSpan receiveTimeout = remaining > TimeSpan.FromMilliseconds(400)
                        ? TimeSpan.FromMilliseconds(400)
                        : remaining;
                    // Time can run out between the loop test and computing remaining, so a
                    // non-positive slice ends the window here rather than being passed to the
                    // transport.
                    if (receiveTimeout <= TimeSpan.Zero)
                    {
                        break;
                    }

                    MatterTransportReceiveRequest receiveRequest = request.Receive with { Timeout = receiveTimeout };
                    last = await _transport.ReceiveAsync(receiveRequest, cancellationToken).ConfigureAwait(false);
                    // Failed or empty receives just start another slice until the deadline passes.
                    if (!last.IsSuccess || last.Payload.IsEmpty)
                    {
                        continue;
                    }

                    if (!IsExpectedRemote(request.Connect, last))
                    {
                        _logger.Warning("reliable.exchange", "Ignoring frame from unexpected remote endpoint.", new Dictionary<string, object?>
                        {
                            ["expectedAddress"] = request.Connect.Address.ToString(),
                            ["expectedPort"] = request.Connect.Port,
                            ["actualAddress"] = last.RemoteAddress.ToString(),
                            ["actualPort"] = last.RemotePort,
                        });
                        continue;
                    }

                    // Frames are decoded with the session key from the caller's original context.
                    // Frames that fail to decode are skipped.
                    if (!_codec.TryDecodeMessage(last.Payload.Span, request.Context.Session.SessionKey.Span, out MatterDecodedMessage decoded))
                    {
                        _logger.Warning("reliable.exchange", "Unable to decode inbound frame.", new Dictionary<string, object?>
                        {
                            ["attempt"] = attempt,
                            ["bytes"] = last.BytesReceived,
                            ["remoteAddress"] = last.RemoteAddress.ToString(),
                            ["remotePort"] = last.RemotePort,
                        });
                        continue;
                    }

                    _logger.Debug("reliable.exchange", "Inbound frame decoded.", new Dictionary<string, object?>
                    {
                        ["attempt"] = attempt,
                        ["exchangeId"] = decoded.ExchangeId,
                        ["protocolId"] = decoded.ProtocolId,
                        ["opcode"] = decoded.Opcode,
                        ["messageCounter"] = decoded.MessageCounter,
                        ["ackCounter"] = decoded.AckMessageCounter,
                        ["payloadBytes"] = decoded.Payload.Length,
                    });

                    // The duplicate check also records the counter as a side effect, so it must
                    // run exactly once per decoded frame. Duplicates are still acknowledged when
                    // they ask for it, so a peer that retransmits receives an ACK again.
                    if (IsDuplicateInbound(request.Connect, decoded))
                    {
                        _logger.Trace("reliable.exchange", "Duplicate inbound frame detected.", new Dictionary<string, object?>
                        {
                            ["exchangeId"] = decoded.ExchangeId,
                            ["messageCounter"] = decoded.MessageCounter,
                        });
                        if (ShouldSendAck(decoded))
                        {
                            await SendAckAsync(request, decoded, cancellationToken).ConfigureAwait(false);
                        }

                        continue;
                    }

                    // Every non-duplicate frame that requests an acknowledgement is ACKed,
                    // including frames that belong to other exchanges.
                    if (ShouldSendAck(decoded))
                    {
                        await SendAckAsync(request, decoded, cancellationToken).ConfigureAwait(false);
                    }

                    // The ACK flag stays set for the rest of this attempt. Seeing the ACK alone
                    // does not end the receive loop, which keeps waiting for a real response until
                    // the deadline.
                    ackObservedForCurrentAttempt = ackObservedForCurrentAttempt || IsAckForMessage(decoded, expectedAckCounter);
                    // A piggybacked ACK that carries payload counts as the response. A pure empty
                    // ACK does not.
                    if (IsSameExchangeResponse(decoded, encodingContext) && !IsAckOnly(decoded))
                    {
                        observedResponse = decoded;
                        break;
                    }
                }

                // A response takes precedence over an ACK seen in the same attempt.
                if (observedResponse is not null)
                {
                    _logger.Information("reliable.exchange", "Reliable exchange completed with response.", new Dictionary<string, object?>
                    {
                        ["attempts"] = attempt,
                        ["exchangeId"] = observedResponse.ExchangeId,
                        ["opcode"] = observedResponse.Opcode,
                        ["payloadBytes"] = observedResponse.Payload.Length,
                    });
                    return new MatterReliableExchangeResult(
                        IsSuccess: true,
                        Attempts: attempt,
                        Send: lastSend,
                        Receive: last,
                        Response: observedResponse,
                        Error: null);
                }

                // ACK-only success is reported only after the whole receive window has passed
                // without a response.
                if (ackObservedForCurrentAttempt)
                {
                    _logger.Information("reliable.exchange", "Reliable exchange completed with ACK only.", new Dictionary<string, object?>
                    {
                        ["attempts"] = attempt,
                        ["ackCounter"] = expectedAckCounter,
                    });
                    return new MatterReliableExchangeResult(
                        IsSuccess: true,
                        Attempts: attempt,
                        Send: lastSend,
                        Receive: last,
                        Response: null,
                        Error: null);
                }

                // No delay is added after the last attempt; the method falls through to the
                // failure result.
                if (attempt < request.MaxAttempts)
                {
                    await DelayBackoff(request, attempt, cancellationToken).ConfigureAwait(false);
                }
            }

            _logger.Warning("reliable.exchange", "Reliable exchange exhausted retries.", new Dictionary<string, object?>
            {
                ["attempts"] = request.MaxAttempts,
                ["exchangeId"] = encodingContext.Exchange.ExchangeId,
                ["messageCounter"] = encodingContext.Exchange.MessageCounter,
            });
            // Attempts reports MaxAttempts rather than a loop counter.
            return new MatterReliableExchangeResult(
                IsSuccess: false,
                Attempts: request.MaxAttempts,
                Send: lastSend,
                Receive: last,
                Response: null,
                Error: "No matching response after retries.");
        }

        /// <summary>
        /// True only when the request-ACK bit is set and the ACK bit is clear. For example, flags
        /// 0x04 gives true, while 0x06 gives false.
        /// </summary>
        private static bool ShouldSendAck(MatterDecodedMessage decoded)
        {
            bool requestsAck = (decoded.PayloadFlags & RequestAcknowledgementFlag) != 0;
            bool isAck = (decoded.PayloadFlags & AcknowledgementMessageFlag) != 0;
            return requestsAck && !isAck;
        }

        /// <summary>
        /// An ACK-flagged message that carries no payload is treated as a pure acknowledgement, not
        /// a response.
        /// </summary>
        private static bool IsAckOnly(MatterDecodedMessage decoded)
        {
            return (decoded.PayloadFlags & AcknowledgementMessageFlag) != 0
                && decoded.Payload.IsEmpty;
        }

        /// <summary>
        /// The message must have the ACK bit set and its AckMessageCounter must equal the outbound
        /// counter. A missing counter never matches.
        /// </summary>
        private static bool IsAckForMessage(MatterDecodedMessage decoded, uint expectedAckCounter)
        {
            return decoded.AckMessageCounter.HasValue
                && decoded.AckMessageCounter.Value == expectedAckCounter
                && (decoded.PayloadFlags & AcknowledgementMessageFlag) != 0;
        }

        /// <summary>
        /// The context's ProtocolId is narrowed to ushort before it is compared with the decoded
        /// protocol id.
        /// </summary>
        private static bool IsSameExchangeResponse(MatterDecodedMessage decoded, MatterMessageContext reliableContext)
        {
            return decoded.ExchangeId == reliableContext.Exchange.ExchangeId
                && decoded.ProtocolId == (ushort)reliableContext.Exchange.ProtocolId;
        }

        /// <summary>
        /// The key combines the connect endpoint with the frame's session, protocol and exchange
        /// ids. For example, if 10 is stored, an incoming 10 or 9 is a duplicate and 11 replaces
        /// it. The loop retries whenever a concurrent TryUpdate or TryAdd wins the race, so only
        /// one caller records a given higher counter.
        /// </summary>
        private static bool IsDuplicateInbound(MatterDeviceConnectRequest connect, MatterDecodedMessage decoded)
        {
            string key = $"{connect.Address}:{connect.Port}|{decoded.SessionId}|{decoded.ProtocolId}|{decoded.ExchangeId}";
            while (true)
            {
                if (HighestInboundCounters.TryGetValue(key, out uint previous))
                {
                    if (decoded.MessageCounter <= previous)
                    {
                        return true;
                    }

                    if (HighestInboundCounters.TryUpdate(key, decoded.MessageCounter, previous))
                    {
                        break;
                    }

                    continue;
                }

                if (HighestInboundCounters.TryAdd(key, decoded.MessageCounter))
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// The port must match exactly. The addresses match when they are equal, or when either
        /// side is an IPv4-mapped IPv6 form of the other.
        /// </summary>
        private static bool IsExpectedRemote(MatterDeviceConnectRequest connect, TransportReceiveResult receive)
        {
            if (connect.Port != receive.RemotePort)
            {
                return false;
            }

            if (connect.Address.Equals(receive.RemoteAddress))
            {
                return true;
            }

            if (connect.Address.IsIPv4MappedToIPv6 && connect.Address.MapToIPv4().Equals(receive.RemoteAddress))
            {
                return true;
            }

            if (receive.RemoteAddress.IsIPv4MappedToIPv6 && receive.RemoteAddress.MapToIPv4().Equals(connect.Address))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The result of the ACK send is not checked, so a failed ACK does not affect the exchange
        /// outcome.
        /// </summary>
        private async Task SendAckAsync(
            MatterReliableExchangeRequest request,
            MatterDecodedMessage incoming,
            CancellationToken cancellationToken)
        {
            byte[] ackFrame = BuildStandaloneAck(request.Context, incoming);
            _logger.Trace("reliable.exchange", "Sending standalone ACK.", new Dictionary<string, object?>
            {
                ["exchangeId"] = incoming.ExchangeId,
                ["ackCounter"] = incoming.MessageCounter,
                ["remoteAddress"] = request.Connect.Address.ToString(),
                ["remotePort"] = request.Connect.Port,
            });
            await _transport.SendAsync(request.Connect, ackFrame, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The ACK reuses the original session context but carries a new exchange header. That
        /// header uses the secure channel protocol, the standalone ACK opcode, a fresh counter, the
        /// opposite initiator role to the incoming frame, the ACK bit only, and the incoming
        /// message counter as AckMessageCounter.
        /// </summary>
        private byte[] BuildStandaloneAck(MatterMessageContext originalContext, MatterDecodedMessage incoming)
        {
            bool incomingInitiatorFlag = (incoming.PayloadFlags & InitiatorMessageFlag) != 0;
            MatterExchangeContext ackExchange = new MatterExchangeContext(
                ExchangeId: incoming.ExchangeId,
                ProtocolId: (uint)MatterBridge.Protocol.Messages.MatterSecureChannelProtocol.ProtocolId,
                Opcode: MatterBridge.Protocol.Messages.MatterSecureChannelProtocol.MrpStandaloneAckOpcode,
                MessageCounter: NextAckMessageCounter(),
                IsInitiator: !incomingInitiatorFlag,
                PayloadFlags: AcknowledgementMessageFlag,
                Metadata: null,
                AckMessageCounter: incoming.MessageCounter);

            MatterMessageContext ackContext = originalContext with { Exchange = ackExchange };
            return _codec.EncodeMessage(ref ackContext, ReadOnlySpan<byte>.Empty);
        }

        /// <summary>
        /// The delay is BackoffBaseDelay × 1.6^(attempt−1), with a floor of 10 ms. For example, a
        /// 100 ms base gives 100, 160 and 256 ms delays. Cancellation during the delay throws.
        /// </summary>
        private static async Task DelayBackoff(MatterReliableExchangeRequest request, int attempt, CancellationToken cancellationToken)
        {
            double multiplier = Math.Pow(1.6d, Math.Max(0, attempt - 1));
            TimeSpan delay = TimeSpan.FromMilliseconds(Math.Max(10, (int)Math.Round(request.BackoffBaseDelay.TotalMilliseconds * multiplier)));
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Interlocked.Increment may wrap to a negative int. The unchecked cast maps such values to
        /// large uint counters rather than throwing.
        /// </summary>
        private static uint NextAckMessageCounter()
        {
            return unchecked((uint)Interlocked.Increment(ref _ackMessageCounterSeed));
        }
    }

    /// <summary>
    /// Seam for reliable outbound exchange with matching response detection.
    /// </summary>
    public interface IMatterReliableExchangeClient
    {
        /// <summary>
        /// Sends a frame and waits for a matching response.
        /// </summary>
        Task<MatterReliableExchangeResult> SendAsync(
            MatterReliableExchangeRequest request,
            CancellationToken cancellationToken);
    }
}
