/*
 * Turns a chat session's collected slots into a left-to-right workflow graph of nodes and edges
 * that Build returns. Build always starts with a trigger from CreateTriggerNode, then may add one
 * source connector, one SFTP or file read, one MCP or AI step, and a fixed series of optional
 * processing nodes from the TryCreate helpers. It ends with one terminal section: a condition
 * branch, a barcode pair, a circuit-breaker chain, or a plain CreateOutputNode result. Most
 * adaptor choices go through the injected availability service, so a missing adaptor makes a
 * branch fall through to a later choice or be skipped. Layout and linking share two locals: x
 * moves 320 right per chained node, and prevId holds the node that the next edge starts from.
 */
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Models;
using System.Text.Json;

namespace Dalsavik.MachineLearning.Chat
{
    /// <summary>
    /// The only instance state is the availability service. Build keeps its node list, edge list,
    /// layout cursor and tail id in locals, so the graph is rebuilt from nothing on every call and
    /// nothing carries over from one session's graph to the next.
    /// </summary>
    public class WorkflowGraphBuilder : IWorkflowGraphBuilder
    {
        /// <summary>
        /// This is the single source of adaptor availability and of catalog display names. Swapping
        /// in a different implementation changes which branches below are taken, because most
        /// conditions end with a CanUseNode test that turns a branch off when its adaptor is not
        /// offered.
        /// </summary>
        private readonly IWorkflowNodeAvailability _availability;

        /// <summary>
        /// The availability service is stored without any check. A null argument is accepted here
        /// and only fails later, with a NullReferenceException, the first time CanUseNode or
        /// GetDisplayName is called.
        /// </summary>
        public WorkflowGraphBuilder(IWorkflowNodeAvailability availability)
        {
            _availability = availability;
        }

        /// <summary>
        /// Conditions place this call last after the slot tests. Because &amp;&amp; short-circuits,
        /// the availability service is only asked about an adaptor once the session's slots already
        /// call for it.
        /// </summary>
        private bool CanUseNode(string nodeType) => _availability.IsNodeAvailable(nodeType);

        /// <summary>
        /// Reads session.Slots throughout and session.DetectedIntent for the serial and file
        /// branches. Slots must not be null. The returned lists are in creation order, and every
        /// edge refers to nodes only by their Id strings.
        /// </summary>
        public WorkflowGraph Build(ConversationSession session)
        {
            // Nodes and edges are collected separately. Each edge's Source and Target must match
            // an Id that has already been added to nodes, so nodes are always created before the
            // edges that point at them.
            var nodes = new List<FlowNode>();
            var edges = new List<FlowEdge>();
            // This is the layout cursor. The trigger sits at x = 100. Each chained node moves x by
            // 320, so the second node is at 420 and the third at 740. y stays at 200 except for
            // the two condition branches, which are placed 100 above and 100 below it.
            int x = 100, y = 200;
            // This is the Id of the current tail of the chain. Every appended node receives an
            // edge from it and then becomes the new tail. It starts null and is set by the trigger
            // a few lines below.
            string prevId = null;

            // Determine trigger type
            var trigger = CreateTriggerNode(session.Slots, x, y);
            // CreateTriggerNode always returns a node, falling back to a manual trigger. So every
            // graph has at least this node, and prevId is non-null from here on.
            nodes.Add(trigger);
            prevId = trigger.Id;
            // The trigger takes the first column. Whatever comes next, whether a source, a reader,
            // an AI step or the output, starts at x = 420.
            x += 320;

            // Determine source connector based on detected intent and slots
            if (!string.IsNullOrEmpty(session.Slots.ModbusHost) && CanUseNode("modbusTcp.request"))
            {
                // The source connector is one else-if chain, so branch order is a priority order.
                // With both ModbusHost and S7Host set, only the Modbus node is made. A branch
                // whose adaptor is unavailable lets later branches be tested. If nothing matches,
                // no source is added and the next stage links straight from the trigger. Here a
                // missing operation defaults to a holding-register read, and port, unit id, start
                // address and count fall back to string defaults.
                var modbusOp = session.Slots.ModbusOperation ?? "readHoldingRegisters";
                // Node ids are a kind prefix plus eight hex characters from NewShortId, for
                // example 'modbus-' plus eight hex digits. Because CreateEdge keeps only the first
                // eight characters of each id, the prefix makes up most of each edge id.
                var modbusNode = new FlowNode
                {
                    Id = "modbus-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "modbusTcp.request",
                        Label = "Modbus TCP (" + session.Slots.ModbusHost + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = session.Slots.ModbusHost,
                            ["port"] = session.Slots.ModbusPort ?? "502",
                            ["unitId"] = session.Slots.ModbusUnitId ?? "1",
                            ["operation"] = modbusOp,
                            ["startAddress"] = session.Slots.ModbusStartAddress ?? "0",
                            ["count"] = session.Slots.ModbusCount ?? "1"
                        }
                    }
                };
                // This four-step append is used by every chained node: add the node, link it from
                // the current tail, make it the new tail, and move the cursor one column right.
                // Dropping the edge leaves the node unconnected. Dropping the prevId update links
                // the next node to the wrong predecessor. Dropping the x step stacks two nodes at
                // the same position.
                nodes.Add(modbusNode);
                edges.Add(CreateEdge(prevId, modbusNode.Id));
                prevId = modbusNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.S7Host) && CanUseNode("s7.readTag"))
            {
                // S7 is entered only when the read adaptor exists. A missing operation means
                // 'read', and only the exact string 'write' selects the write adaptor. For
                // example, 'Write' with a capital W still maps to a read.
                var s7Op = session.Slots.S7Operation ?? "read";
                var s7Adaptor = s7Op == "write" ? "s7.writeTag" : "s7.readTag";
                // A requested write needs the write adaptor as well. If that adaptor is
                // unavailable, the node is built as a read, so the write value below is not added
                // either.
                if (!CanUseNode(s7Adaptor)) s7Adaptor = "s7.readTag";
                // Rack, slot, CPU type and data type are fixed strings, and only host and address
                // come from the slots. The address defaults to a data-block reference when the
                // user gave none.
                var s7Config = new Dictionary<string, object>
                {
                    ["host"] = session.Slots.S7Host,
                    ["rack"] = "0",
                    ["slot"] = "1",
                    ["cpuType"] = "S71200",
                    ["address"] = session.Slots.S7Address ?? "DB1.DBD0",
                    ["dataType"] = "real"
                };
                // Only the write adaptor gets a value key. Without an S7WriteValue slot it holds a
                // '{{$input.payload.value}}' template string that points at the incoming payload's
                // value field.
                if (s7Adaptor == "s7.writeTag") s7Config["value"] = session.Slots.S7WriteValue ?? "{{$input.payload.value}}";

                var s7Node = new FlowNode
                {
                    Id = "s7-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = s7Adaptor,
                        Label = $"S7 {s7Op} ({session.Slots.S7Host})",
                        Config = s7Config
                    }
                };
                nodes.Add(s7Node);
                edges.Add(CreateEdge(prevId, s7Node.Id));
                prevId = s7Node.Id;
                x += 320;
            }
            else if (session.Slots.UseWeatherSource && !string.IsNullOrEmpty(session.Slots.WeatherLocation) && CanUseNode("weather.current"))
            {
                // Weather needs the UseWeatherSource flag and a non-empty location together. A
                // location on its own does not select this branch. The provider is a fixed string,
                // and the label repeats the location.
                var weatherNode = new FlowNode
                {
                    Id = "weather-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "weather.current",
                        Label = "Weather (" + session.Slots.WeatherLocation + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["location"] = session.Slots.WeatherLocation,
                            ["provider"] = "open-meteo"
                        }
                    }
                };
                nodes.Add(weatherNode);
                edges.Add(CreateEdge(prevId, weatherNode.Id));
                prevId = weatherNode.Id;
                x += 320;
            }
            else if ((session.Slots.UseMemoryVault || string.Equals(session.Slots.OutputType, "memoryVault", StringComparison.OrdinalIgnoreCase)
                      || !string.IsNullOrEmpty(session.Slots.VisionImagePath) || !string.IsNullOrEmpty(session.Slots.MemoryVaultFilePath))
                     && CanUseNode("memoryVault.chat"))
            {
                // This branch is entered by the memory-vault flag, by OutputType 'memoryVault' in
                // any casing, or by a non-empty image path or vault file path. The file prefers
                // MemoryVaultFilePath, then VisionImagePath, then the '{{filePath}}' template. For
                // example, only an image path 'scan.png' gives filePath 'scan.png'.
                var memFile = session.Slots.MemoryVaultFilePath ?? session.Slots.VisionImagePath ?? "{{filePath}}";
                // The message depends only on UseMemoryVault. The longer prompt that lists the
                // fields to extract is used when the flag is set. The shorter one is used when the
                // branch was reached through OutputType or a file path.
                var memNode = new FlowNode
                {
                    Id = "memoryVault-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "memoryVault.chat",
                        Label = "Memory Vault",
                        Config = new Dictionary<string, object>
                        {
                            ["message"] = session.Slots.UseMemoryVault
                                ? "Save this document and extract key fields (supplier, number, date, total, currency)."
                                : "Save this document and extract key fields",
                            ["filePath"] = memFile,
                            ["modelSource"] = "landing"
                        }
                    }
                };
                nodes.Add(memNode);
                edges.Add(CreateEdge(prevId, memNode.Id));
                prevId = memNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.VisionImagePath) && CanUseNode("vision.ocr"))
            {
                // A non-empty VisionImagePath also satisfies the memory-vault test above. So this
                // OCR node is only built for an image when memoryVault.chat is unavailable and no
                // earlier source branch matched. The recognition language is fixed.
                var ocrNode = new FlowNode
                {
                    Id = "ocr-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "vision.ocr",
                        Label = "OCR Extract Text",
                        Config = new Dictionary<string, object>
                        {
                            ["imagePath"] = session.Slots.VisionImagePath,
                            ["language"] = "eng"
                        }
                    }
                };
                nodes.Add(ocrNode);
                edges.Add(CreateEdge(prevId, ocrNode.Id));
                prevId = ocrNode.Id;
                x += 320;
            }
            else if ((session.Slots.UseSpeechSource || session.Slots.OutputType == "speechTranscribe") && !string.IsNullOrEmpty(session.Slots.SpeechAudioPath) && CanUseNode("speech.transcribe"))
            {
                // Speech-to-text needs an audio path plus either the speech flag or OutputType
                // 'speechTranscribe' in exact case. The audioPath fallback to an empty string does
                // not come into play, because the condition already required a non-empty path. The
                // transcription profile is fixed.
                var sttNode = new FlowNode
                {
                    Id = "stt-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "speech.transcribe",
                        Label = "Speech to Text",
                        Config = new Dictionary<string, object>
                        {
                            ["audioPath"] = session.Slots.SpeechAudioPath ?? "",
                            ["sttProfile"] = "whisper-tiny-en"
                        }
                    }
                };
                nodes.Add(sttNode);
                edges.Add(CreateEdge(prevId, sttNode.Id));
                prevId = sttNode.Id;
                x += 320;
            }
            else if (session.Slots.UseMatterDiscover && CanUseNode("matter.discoverDevices"))
            {
                // Discovery needs only the UseMatterDiscover flag. Its multicast address, port and
                // timeout are fixed strings. It is tested before the raw Matter receive branch, so
                // a session with both Matter flags set gets discovery.
                var discNode = new FlowNode
                {
                    Id = "matter-disc-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "matter.discoverDevices",
                        Label = "Matter Discover Devices",
                        Config = new Dictionary<string, object>
                        {
                            ["mdnsMulticastAddress"] = "224.0.0.251",
                            ["mdnsPort"] = "5353",
                            ["timeoutMs"] = "5000"
                        }
                    }
                };
                nodes.Add(discNode);
                edges.Add(CreateEdge(prevId, discNode.Id));
                prevId = discNode.Id;
                x += 320;
            }
            else if (session.Slots.UseMatterSource && !string.IsNullOrEmpty(session.Slots.MatterAddress) && CanUseNode("matter.receiveRaw"))
            {
                // A raw Matter receive needs the flag and an address. The listen port falls back
                // to a default when MatterPort is empty, and the 2000 ms timeout is fixed.
                var matterNode = new FlowNode
                {
                    Id = "matter-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "matter.receiveRaw",
                        Label = "Matter (" + session.Slots.MatterAddress + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["listenPort"] = session.Slots.MatterPort ?? "5540",
                            ["timeoutMs"] = "2000",
                            ["address"] = session.Slots.MatterAddress
                        }
                    }
                };
                nodes.Add(matterNode);
                edges.Add(CreateEdge(prevId, matterNode.Id));
                prevId = matterNode.Id;
                x += 320;
            }
            else if (session.Slots.UseZigbeeSource && !string.IsNullOrEmpty(session.Slots.ZigbeeDeviceName) && CanUseNode("zigbee.readSensor"))
            {
                // The sensor read goes through broker settings taken from the MqttHost and
                // MqttPort slots, the same slots the MQTT subscribe branch and MQTT trigger use. A
                // missing broker means localhost on the default port string. valueField is an
                // empty string when no ZigbeeValueField slot exists.
                var zigbeeNode = new FlowNode
                {
                    Id = "zigbee-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "zigbee.readSensor",
                        Label = "ZigBee (" + session.Slots.ZigbeeDeviceName + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["mqttHost"] = session.Slots.MqttHost ?? "localhost",
                            ["mqttPort"] = session.Slots.MqttPort ?? "1883",
                            ["deviceName"] = session.Slots.ZigbeeDeviceName,
                            ["valueField"] = session.Slots.ZigbeeValueField ?? "",
                            ["timeoutMs"] = "5000"
                        }
                    }
                };
                nodes.Add(zigbeeNode);
                edges.Add(CreateEdge(prevId, zigbeeNode.Id));
                prevId = zigbeeNode.Id;
                x += 320;
            }
            else if (session.Slots.OutputType == "mqttSubscribe" && CanUseNode("mqtt.subscribe"))
            {
                // This branch is selected by OutputType 'mqttSubscribe' alone, in exact case.
                // Host, port and topic all have defaults, so no MQTT slot is required. The label
                // falls back to the word 'topic', while the config falls back to a wildcard topic
                // under 'sensors/'.
                var mqttSubNode = new FlowNode
                {
                    Id = "mqtt-sub-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "mqtt.subscribe",
                        Label = "MQTT Subscribe (" + (session.Slots.MqttTopic ?? "topic") + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = session.Slots.MqttHost ?? "localhost",
                            ["port"] = session.Slots.MqttPort ?? "1883",
                            ["topic"] = session.Slots.MqttTopic ?? "sensors/#"
                        }
                    }
                };
                nodes.Add(mqttSubNode);
                edges.Add(CreateEdge(prevId, mqttSubNode.Id));
                prevId = mqttSubNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.OpcUaEndpointUrl) && CanUseNode("opcUa.read"))
            {
                // The operation maps to one of three adaptors: 'write', 'browse', and anything
                // else, including null, becomes 'read'. Entry is gated on the read adaptor only,
                // so a requested write or browse whose adaptor is unavailable falls back to read
                // on the next line.
                var opcAdaptor = (session.Slots.OpcUaOperation ?? "read") switch
                {
                    "write" => "opcUa.write",
                    "browse" => "opcUa.browse",
                    _ => "opcUa.read"
                };
                if (!CanUseNode(opcAdaptor)) opcAdaptor = "opcUa.read";
                // The base config is shared by all three operations. The operation-specific keys
                // are added afterwards, so a browse node has browseNodeId but no nodeId, a read
                // node has nodeId only, and a write node has nodeId plus value. The username is
                // added only when non-empty.
                var opcConfig = new Dictionary<string, object>
                {
                    ["endpointUrl"] = session.Slots.OpcUaEndpointUrl,
                    ["securityMode"] = session.Slots.OpcUaSecurityMode ?? "none",
                    ["timeoutMs"] = "10000"
                };
                if (!string.IsNullOrEmpty(session.Slots.OpcUaUsername)) opcConfig["username"] = session.Slots.OpcUaUsername;
                // Worked case: operation 'browse' with opcUa.browse available gives config keys
                // endpointUrl, securityMode, timeoutMs and browseNodeId, plus username if set.
                // nodeId is only added for the read and write adaptors, with a default node string
                // when the slot is empty.
                if (opcAdaptor == "opcUa.read" || opcAdaptor == "opcUa.write") opcConfig["nodeId"] = session.Slots.OpcUaNodeId ?? "ns=2;s=Temperature";
                if (opcAdaptor == "opcUa.write") opcConfig["value"] = session.Slots.OpcUaWriteValue ?? "{{$input.payload.value}}";
                if (opcAdaptor == "opcUa.browse") opcConfig["browseNodeId"] = session.Slots.OpcUaBrowseNodeId ?? "i=85";

                // The label shows the operation text from the slot, or 'read', with the endpoint
                // URL in brackets. For example, operation 'browse' and endpoint E give 'OPC UA
                // browse (E)'.
                var opcNode = new FlowNode
                {
                    Id = "opcua-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = opcAdaptor,
                        Label = $"OPC UA {session.Slots.OpcUaOperation ?? "read"} ({session.Slots.OpcUaEndpointUrl})",
                        Config = opcConfig
                    }
                };
                nodes.Add(opcNode);
                edges.Add(CreateEdge(prevId, opcNode.Id));
                prevId = opcNode.Id;
                x += 320;
            }
            else if ((!string.IsNullOrEmpty(session.Slots.BacnetIpAddress) || IsBacnetOutput(session.Slots.OutputType))
                     && CanUseNode("bacnet.readProperty"))
            {
                // BACnet is entered when an IP address is set or OutputType is 'bacnetRead' or
                // 'bacnetWrite' (see IsBacnetOutput). The operation comes from BacnetOperation.
                // When that is null, OutputType 'bacnetWrite' means write and anything else means
                // read. So OutputType 'bacnetWrite' alone, with no IP, builds a write node against
                // the default address and device id.
                var bacnetOp = session.Slots.BacnetOperation
                    ?? (session.Slots.OutputType == "bacnetWrite" ? "write" : "read");
                var bacnetAdaptor = bacnetOp == "write" ? "bacnet.writeProperty" : "bacnet.readProperty";
                // As with S7 and OPC UA, entry only needs the read adaptor. A write whose adaptor
                // is unavailable becomes a read, and the write-only keys below are then skipped.
                if (!CanUseNode(bacnetAdaptor)) bacnetAdaptor = "bacnet.readProperty";

                // Every object-addressing field has a default: address, port, device id, object
                // type, instance 0 and the present-value property. A BACnet node can therefore be
                // built even when the user only named the protocol.
                var bacnetConfig = new Dictionary<string, object>
                {
                    ["ipAddress"] = session.Slots.BacnetIpAddress ?? "192.168.1.50",
                    ["port"] = session.Slots.BacnetPort ?? "47808",
                    ["deviceId"] = session.Slots.BacnetDeviceId ?? "12345",
                    ["objectType"] = session.Slots.BacnetObjectType ?? "analogInput",
                    ["objectInstance"] = session.Slots.BacnetObjectInstance ?? "0",
                    ["propertyId"] = session.Slots.BacnetPropertyId ?? "presentValue"
                };
                // Write-only keys: value defaults to the payload template, and priority is added
                // only when a non-empty BacnetPriority slot exists. A read node never carries
                // either key.
                if (bacnetAdaptor == "bacnet.writeProperty")
                {
                    bacnetConfig["value"] = session.Slots.BacnetWriteValue ?? "{{$input.payload.value}}";
                    if (!string.IsNullOrEmpty(session.Slots.BacnetPriority))
                        bacnetConfig["priority"] = session.Slots.BacnetPriority;
                }

                // The label shows the operation and the IP slot, or 'device' when no IP was given.
                // The config still uses the default address in that case.
                var bacnetNode = new FlowNode
                {
                    Id = "bacnet-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = bacnetAdaptor,
                        Label = $"BACnet {bacnetOp} ({session.Slots.BacnetIpAddress ?? "device"})",
                        Config = bacnetConfig
                    }
                };
                nodes.Add(bacnetNode);
                edges.Add(CreateEdge(prevId, bacnetNode.Id));
                prevId = bacnetNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.GraphQLEndpoint) && CanUseNode("graphql.request"))
            {
                // A GraphQL source needs an endpoint. The query defaults to a minimal '__typename'
                // query, variables to an empty JSON object string, and the operation name to
                // empty. TruncateUrl shortens long endpoints in the label.
                var gqlNode = new FlowNode
                {
                    Id = "graphql-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "graphql.request",
                        Label = "GraphQL (" + TruncateUrl(session.Slots.GraphQLEndpoint) + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["endpoint"] = session.Slots.GraphQLEndpoint,
                            ["query"] = session.Slots.GraphQLQuery ?? "query { __typename }",
                            ["variables"] = session.Slots.GraphQLVariables ?? "{}",
                            ["operationName"] = session.Slots.GraphQLOperationName ?? ""
                        }
                    }
                };
                nodes.Add(gqlNode);
                edges.Add(CreateEdge(prevId, gqlNode.Id));
                prevId = gqlNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.GrpcEndpoint) && CanUseNode("grpc.call"))
            {
                // A gRPC call needs an endpoint. The label and the config fall back separately:
                // the label uses 'Service' and 'Method' placeholders, while the config uses a
                // sample service name and 'Call'. useTls stays a string, defaulting to 'true'.
                var grpcNode = new FlowNode
                {
                    Id = "grpc-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "grpc.call",
                        Label = "gRPC " + (session.Slots.GrpcService ?? "Service") + "." + (session.Slots.GrpcMethod ?? "Method"),
                        Config = new Dictionary<string, object>
                        {
                            ["endpoint"] = session.Slots.GrpcEndpoint,
                            ["service"] = session.Slots.GrpcService ?? "my.package.Service",
                            ["method"] = session.Slots.GrpcMethod ?? "Call",
                            ["requestPayload"] = session.Slots.GrpcRequestPayload ?? "{}",
                            ["useTls"] = session.Slots.GrpcUseTls ?? "true"
                        }
                    }
                };
                nodes.Add(grpcNode);
                edges.Add(CreateEdge(prevId, grpcNode.Id));
                prevId = grpcNode.Id;
                x += 320;
            }
            else if (session.DetectedIntent == IntentLabel.MonitorDevice && !string.IsNullOrEmpty(session.Slots.SerialPort)
                     && CanUseNode("serialBus.request"))
            {
                // Both serial branches need the MonitorDevice intent and a port. This one prefers
                // serialBus.request, with interface 'rs232' and operation 'read' by default. The
                // label upper-cases the interface, so interface 'rs485', operation 'write' and
                // port 'COM4' give 'RS485 write (COM4)'.
                var serialIface = session.Slots.SerialInterface ?? "rs232";
                var serialOp = session.Slots.SerialOperation ?? "read";
                var serialNode = new FlowNode
                {
                    Id = "serial-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "serialBus.request",
                        Label = $"{serialIface.ToUpperInvariant()} {serialOp} ({session.Slots.SerialPort})",
                        Config = new Dictionary<string, object>
                        {
                            ["interface"] = serialIface,
                            ["operation"] = serialOp,
                            ["port"] = session.Slots.SerialPort,
                            ["baudRate"] = session.Slots.BaudRate ?? "9600",
                            ["readMode"] = session.Slots.SerialReadMode ?? "line",
                            ["writeData"] = session.Slots.SerialWriteData ?? ""
                        }
                    }
                };
                nodes.Add(serialNode);
                edges.Add(CreateEdge(prevId, serialNode.Id));
                prevId = serialNode.Id;
                x += 320;
            }
            else if (session.DetectedIntent == IntentLabel.MonitorDevice && !string.IsNullOrEmpty(session.Slots.SerialPort)
                     && CanUseNode("filesystem.readSerial"))
            {
                // This uses the same intent and port test as the branch above. Since the chain is
                // else-if, it only runs when serialBus.request is unavailable, and it then builds
                // a simpler node carrying only port and baud rate.
                var serialNode = new FlowNode
                {
                    Id = "serial-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "filesystem.readSerial",
                        Label = $"Serial Port ({session.Slots.SerialPort})",
                        Config = new Dictionary<string, object>
                        {
                            ["port"] = session.Slots.SerialPort,
                            ["baudRate"] = session.Slots.BaudRate ?? "9600"
                        }
                    }
                };
                nodes.Add(serialNode);
                edges.Add(CreateEdge(prevId, serialNode.Id));
                prevId = serialNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.WebSocketUrl) && session.Slots.WebSocketAction == "fetch" && session.Slots.OutputType is not "websocketFetch" && CanUseNode("wsClient.fetchMessages"))
            {
                // Needs a URL and WebSocketAction exactly 'fetch', with OutputType anything but
                // 'websocketFetch'. With that OutputType, this branch is skipped and the output
                // stage can make the fetch node instead. timeoutMs is derived from IntervalSeconds
                // times 1000, so '3' gives '3000', and an empty or null interval gives '5000'.
                // int.Parse throws FormatException when the interval text is not a number.
                var wsFetchNode = new FlowNode
                {
                    Id = "ws-fetch-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "wsClient.fetchMessages",
                        Label = "WS Fetch (" + TruncateUrl(session.Slots.WebSocketUrl) + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = session.Slots.WebSocketUrl,
                            ["subscribePayload"] = session.Slots.WebSocketSubscribePayload ?? "",
                            ["maxMessages"] = "10",
                            ["timeoutMs"] = session.Slots.IntervalSeconds is { Length: > 0 } ivStr ? (int.Parse(ivStr) * 1000).ToString() : "5000"
                        }
                    }
                };
                nodes.Add(wsFetchNode);
                edges.Add(CreateEdge(prevId, wsFetchNode.Id));
                prevId = wsFetchNode.Id;
                x += 320;
            }

            // Optional: SFTP Read node (before file/process)
            if (session.DetectedIntent is IntentLabel.ProcessFile or IntentLabel.DataTransform or IntentLabel.MultiStep
                && !string.IsNullOrEmpty(session.Slots.SftpHost) && CanUseNode("sftp.sftpRead"))
            {
                // The read stage is a second else-if pair, independent of the source chain, so it
                // can follow any source node or the trigger. SFTP needs a file-oriented intent
                // (ProcessFile, DataTransform or MultiStep) plus a host, and it wins over the
                // local file read when both apply. Port, remote path and filter have defaults.
                // Missing credentials become empty strings.
                var sftpReadNode = new FlowNode
                {
                    Id = "sftp-read-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "sftp.sftpRead",
                        Label = $"SFTP Read ({session.Slots.SftpHost})",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = session.Slots.SftpHost,
                            ["port"] = session.Slots.SftpPort ?? "22",
                            ["username"] = session.Slots.SftpUsername ?? "",
                            ["password"] = session.Slots.SftpPassword ?? "",
                            ["remotePath"] = session.Slots.SftpRemotePath ?? "/",
                            ["filter"] = session.Slots.FileFilter ?? "*.*"
                        }
                    }
                };
                nodes.Add(sftpReadNode);
                edges.Add(CreateEdge(prevId, sftpReadNode.Id));
                prevId = sftpReadNode.Id;
                x += 320;
            }
            // File input (use file path from trigger event when trigger is fileChangeEvent)
            else if ((session.DetectedIntent is IntentLabel.ProcessFile or IntentLabel.DataTransform or IntentLabel.MultiStep
                      || session.Slots.TriggerType == "fileChangeEvent")
                     && !string.IsNullOrEmpty(session.Slots.FolderPath)
                     && CanUseNode("filesystem.readFile"))
            {
                // With a fileChangeEvent trigger, the path is the '{{filePath}}' template instead
                // of the folder, and the label says 'Read Changed File'. That trigger alone
                // enables this branch even when the intent is not file-oriented, as long as
                // FolderPath is set. FolderPath also configures the trigger's watched path in
                // CreateTriggerNode.
                var filePath = session.Slots.TriggerType == "fileChangeEvent" ? "{{filePath}}" : session.Slots.FolderPath;
                var readFileNode = new FlowNode
                {
                    Id = "file-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "filesystem.readFile",
                        Label = session.Slots.TriggerType == "fileChangeEvent" ? "Read Changed File" : "Read File",
                        Config = new Dictionary<string, object>
                        {
                            ["path"] = filePath,
                            ["filter"] = session.Slots.FileFilter ?? "*.*"
                        }
                    }
                };
                nodes.Add(readFileNode);
                edges.Add(CreateEdge(prevId, readFileNode.Id));
                prevId = readFileNode.Id;
                x += 320;
            }

            // AI / LLM processing / MCP / Agent — explicit MCP connection overrides AI process
            if (!string.IsNullOrEmpty(session.Slots.McpCommand) || !string.IsNullOrEmpty(session.Slots.McpSseUrl))
            {
                // A non-empty McpCommand or McpSseUrl enters this branch. When it does, a set
                // AIModel produces an agent node here instead of the plain LLM node below.
                // Transport defaults to 'stdio'. Command, arguments and SSE URL are added only
                // when present, so the base config always has mcpTransport plus whichever
                // connection details exist.
                var mcpTransport = session.Slots.McpTransport ?? "stdio";
                var mcpConfig = new Dictionary<string, object> { ["mcpTransport"] = mcpTransport };
                if (!string.IsNullOrEmpty(session.Slots.McpCommand)) mcpConfig["mcpCommand"] = session.Slots.McpCommand;
                if (!string.IsNullOrEmpty(session.Slots.McpArgs)) mcpConfig["mcpArgs"] = session.Slots.McpArgs;
                if (!string.IsNullOrEmpty(session.Slots.McpSseUrl)) mcpConfig["mcpSseUrl"] = session.Slots.McpSseUrl;

                // The same connection config leads to one of three nodes. A tool name gives a
                // single tool-call node. Otherwise an AIModel gives an agent node. Otherwise a
                // node that lists the available tools is built.
                FlowNode mcpNode;
                if (!string.IsNullOrEmpty(session.Slots.McpToolName))
                {
                    // The copy constructor clones the base entries into a new dictionary, which
                    // then gets toolName and an empty JSON object for toolArguments. The base
                    // mcpConfig keeps only the connection keys.
                    var mcpToolConfig = new Dictionary<string, object>(mcpConfig) { ["toolName"] = session.Slots.McpToolName, ["toolArguments"] = "{}" };
                    mcpNode = new FlowNode
                    {
                        Id = "mcp-tool-" + NewShortId(), Type = "workflowNode",
                        Position = new NodePosition { X = x, Y = y },
                        Data = new NodeData { AdaptorId = "ai.mcpTool", Label = "MCP: " + session.Slots.McpToolName, Config = mcpToolConfig }
                    };
                }
                else if (!string.IsNullOrEmpty(session.Slots.AIModel))
                {
                    // The agent config starts from a copy of the connection keys and adds provider
                    // from AIModel, model from AIModelName (with a default), a fixed system
                    // prompt, the user goal from AIPrompt (with a generic default), and an
                    // iteration cap of '10'.
                    var agentConfig = new Dictionary<string, object>(mcpConfig)
                    {
                        ["provider"] = session.Slots.AIModel ?? "openai",
                        ["model"] = session.Slots.AIModelName ?? "gpt-4o-mini",
                        ["systemPrompt"] = "You are a helpful agent. Use the available tools to answer the user's question.",
                        ["userGoal"] = session.Slots.AIPrompt ?? "Analyze the input data.",
                        ["maxIterations"] = "10"
                    };
                    mcpNode = new FlowNode
                    {
                        Id = "agent-" + NewShortId(), Type = "workflowNode",
                        Position = new NodePosition { X = x, Y = y },
                        Data = new NodeData { AdaptorId = "ai.aiAgent", Label = "AI Agent", Config = agentConfig }
                    };
                }
                else
                {
                    // With neither a tool name nor a model, the discovery node gets the bare
                    // connection config unchanged.
                    mcpNode = new FlowNode
                    {
                        Id = "mcp-discover-" + NewShortId(), Type = "workflowNode",
                        Position = new NodePosition { X = x, Y = y },
                        Data = new NodeData { AdaptorId = "ai.mcpTools", Label = "Discover MCP Tools", Config = mcpConfig }
                    };
                }
                // All three MCP outcomes share the same append step. Exactly one AI-side node is
                // added by this branch, so the plain LLM branch below is skipped.
                nodes.Add(mcpNode);
                edges.Add(CreateEdge(prevId, mcpNode.Id));
                prevId = mcpNode.Id;
                x += 320;
            }
            else if (!string.IsNullOrEmpty(session.Slots.AIModel))
            {
                // IsLocalLlm decides the intent, but the local adaptor is used only if it is
                // available. Otherwise the cloud llmCall adaptor with provider-style config is
                // used. For example, AIModel 'local' with llmLocal.generate available gives a node
                // with endpoint, model, prompt, system prompt and temperature keys.
                var isLocalLlm = IsLocalLlm(session.Slots);
                var aiAdaptor = isLocalLlm && CanUseNode("llmLocal.generate") ? "llmLocal.generate" : "ai.llmCall";
                // The label is chosen from isLocalLlm alone. Cloud labels fall back to the AIModel
                // value itself when no model name exists, so AIModel 'X' with no AIModelName gives
                // 'LLM: X'.
                var aiLabel = isLocalLlm
                    ? "Local LLM: " + (session.Slots.AIModelName ?? "llama3")
                    : "LLM: " + (session.Slots.AIModelName ?? session.Slots.AIModel);

                Dictionary<string, object> aiConfig;
                // This repeats the test used for aiAdaptor. The config shape therefore always
                // matches the adaptor chosen above: local keys go only with llmLocal.generate and
                // provider keys only with ai.llmCall.
                if (isLocalLlm && CanUseNode("llmLocal.generate"))
                {
                    // The local config defaults the endpoint to a localhost address and the model
                    // to 'llama3'. The prompt embeds the '{{$input.payload}}' template when
                    // AIPrompt is missing. Temperature is a fixed string.
                    aiConfig = new Dictionary<string, object>
                    {
                        ["endpoint"] = session.Slots.LlmLocalEndpoint ?? "http://localhost:11434",
                        ["model"] = session.Slots.AIModelName ?? "llama3",
                        ["prompt"] = session.Slots.AIPrompt ?? "Analyze the following data: {{$input.payload}}",
                        ["systemPrompt"] = "You are a helpful assistant.",
                        ["temperature"] = "0.7"
                    };
                }
                else
                {
                    // The cloud config uses userPrompt where the local one uses prompt.
                    // Adaptor-specific key names are why the two dictionaries differ even though
                    // they carry the same prompt text.
                    aiConfig = new Dictionary<string, object>
                    {
                        ["provider"] = session.Slots.AIModel ?? "openai",
                        ["model"] = session.Slots.AIModelName ?? "gpt-4o-mini",
                        ["systemPrompt"] = "You are a helpful assistant.",
                        ["userPrompt"] = session.Slots.AIPrompt ?? "Analyze the following data: {{$input.payload}}"
                    };
                }

                var aiNode = new FlowNode
                {
                    Id = "ai-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = aiAdaptor,
                        Label = aiLabel,
                        Config = aiConfig
                    }
                };
                nodes.Add(aiNode);
                edges.Add(CreateEdge(prevId, aiNode.Id));
                prevId = aiNode.Id;
                x += 320;
            }

            // Optional: insert Unit Conversion / Geo / SLA node between source chain and output.
            var unitNode = TryCreateUnitNode(session.Slots, x, y);
            if (unitNode != null)
            {
                nodes.Add(unitNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, unitNode.Id));
                prevId = unitNode.Id;
                x += 320;
            }
            // Several helpers here also react to OutputType values such as 'geoDistance',
            // 'slaStartTimer', 'xmlParse' or 'csvParse'. Those names contain no dot and match no
            // CreateOutputNode arm, so the terminal stage still appends a default output node
            // after the node added here.
            var geoNode = TryCreateGeoNode(session.Slots, x, y);
            if (geoNode != null)
            {
                nodes.Add(geoNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, geoNode.Id));
                prevId = geoNode.Id;
                x += 320;
            }
            // Only one SLA node can be added, because TryCreateSlaNode returns at its first
            // matching operation.
            var slaNode = TryCreateSlaNode(session.Slots, x, y);
            if (slaNode != null)
            {
                nodes.Add(slaNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, slaNode.Id));
                prevId = slaNode.Id;
                x += 320;
            }
            // XML parsing comes after SLA and before CSV. If the order of these calls changes, the
            // order of the nodes and edges in the chain changes with it.
            var xmlNode = TryCreateXmlNode(session.Slots, x, y);
            if (xmlNode != null)
            {
                nodes.Add(xmlNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, xmlNode.Id));
                prevId = xmlNode.Id;
                x += 320;
            }
            // CSV and Excel are independent, so a session that asks for both gets a CSV node
            // followed by an Excel node.
            var csvNode = TryCreateCsvNode(session.Slots, x, y);
            if (csvNode != null)
            {
                nodes.Add(csvNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, csvNode.Id));
                prevId = csvNode.Id;
                x += 320;
            }
            var excelNode = TryCreateExcelNode(session.Slots, x, y);
            if (excelNode != null)
            {
                nodes.Add(excelNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, excelNode.Id));
                prevId = excelNode.Id;
                x += 320;
            }
            // LoRaWAN decode or downlink is the last optional step. Whatever it adds becomes the
            // predecessor of the terminal section.
            var lorawanNode = TryCreateLoRaWanNode(session.Slots, x, y);
            if (lorawanNode != null)
            {
                nodes.Add(lorawanNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, lorawanNode.Id));
                prevId = lorawanNode.Id;
                x += 320;
            }

            // Switch node if options/comparison asked
            if (!string.IsNullOrEmpty(session.Slots.ConditionValue))
            {
                // A non-empty ConditionValue takes precedence over every other terminal choice.
                // The graph ends in a switch node whose only case is 'case-true' and whose default
                // is 'case-false'. The field defaults to 'value' and the operator to '>', so
                // ConditionValue '30' alone gives the label 'If value > 30'.
                var field = session.Slots.ConditionField ?? "value";
                var op = session.Slots.ConditionOperator ?? ">";
                var val = session.Slots.ConditionValue;
                // cases is stored as a JSON string, not a nested object: an array holding one
                // object with the id, label, operator and caseValue keys, for example id
                // 'case-true', operator '>', caseValue '30'.
                var casesListForCondition = JsonSerializer.Serialize(new[]
                {
                    new Dictionary<string, string> { ["id"] = "case-true", ["label"] = "Match", ["operator"] = op, ["caseValue"] = val }
                });
                // Unlike the other nodes, its Type is 'switchNode'. No availability check is made
                // for automation.switchCondition, so this node is built whenever a condition value
                // exists.
                var switchNode = new FlowNode
                {
                    Id = "cond-" + NewShortId(), Type = "switchNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "automation.switchCondition",
                        Label = $"If {field} {op} {val}",
                        Config = new Dictionary<string, object> { ["fieldPath"] = field, ["cases"] = casesListForCondition, ["defaultId"] = "case-false" }
                    }
                };
                nodes.Add(switchNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, switchNode.Id));
                // The true branch gets a full output node one column right and 100 above the
                // chain, with the 'true-output' id prefix. Its edge uses 'case-true' as the source
                // handle. That handle must equal the case id in the config above, just as
                // 'case-false' below must equal defaultId.
                var trueNode = CreateOutputNode(session.Slots, x + 320, y - 100, "true-output");
                nodes.Add(trueNode);
                edges.Add(CreateEdge(switchNode.Id, trueNode.Id, "case-true", "#22c55e"));
                // The false branch ends at a data-logger node 100 below the true branch's y
                // position. It has no config, and no availability check is made for it.
                var skipNode = new FlowNode
                {
                    Id = "skip-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x + 320, Y = y + 100 },
                    Data = new NodeData { AdaptorId = "automation.dataLogger", Label = "No Action (condition false)" }
                };
                nodes.Add(skipNode);
                // The switch stage does not update prevId or x, because nothing is appended after
                // it.
                edges.Add(CreateEdge(switchNode.Id, skipNode.Id, "case-false", "#ef4444"));
            }
            else if (session.Slots.OutputType == "barcode" && CanUseNode("barcode.barcodeRead"))
            {
                // Entered only when OutputType is exactly 'barcode' and the reader adaptor is
                // available, and only when no condition value exists. CreateOutputNode's 'barcode'
                // arm builds the reader, whose port prefers BarcodePort, then SerialPort, then a
                // default.
                var barcodeOutput = CreateOutputNode(session.Slots, x, y, "output");
                nodes.Add(barcodeOutput);
                if (prevId != null) edges.Add(CreateEdge(prevId, barcodeOutput.Id));
                // The parse node sits one column right of the reader and is fed from the reader
                // rather than from prevId. It reads the 'barcode' field, and no availability check
                // is made for the parse adaptor.
                var parseNode = new FlowNode
                {
                    Id = "parse-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x + 320, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "barcode.barcodeParse",
                        Label = "Parse Barcode",
                        Config = new Dictionary<string, object> { ["barcodeField"] = "barcode" }
                    }
                };
                nodes.Add(parseNode);
                edges.Add(CreateEdge(barcodeOutput.Id, parseNode.Id));
            }
            else if (session.Slots.OutputType == "circuitBreakerResilientHttp" && CanUseNode("circuitBreaker.guard"))
            {
                // Circuit Breaker → HTTP Request → Record Result
                var cbKey = session.Slots.CircuitBreakerKey ?? "api-call";
                // Key and failure threshold are read once, so the guard and the record node below
                // carry identical values. With no slots, both get key 'api-call' and threshold
                // '5'. The guard alone gets the open duration, default '30'.
                var cbThreshold = session.Slots.CircuitFailureThreshold ?? "5";
                var cbOpenSec = session.Slots.CircuitOpenDurationSeconds ?? "30";
                var guardNode = new FlowNode
                {
                    Id = "cb-guard-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "circuitBreaker.guard",
                        Label = $"Circuit Guard ({cbKey})",
                        Config = new Dictionary<string, object>
                        {
                            ["key"] = cbKey,
                            ["failureThreshold"] = cbThreshold,
                            ["openDurationSeconds"] = cbOpenSec
                        }
                    }
                };
                // The guard is chained from the current tail and becomes the new tail, so the
                // optional HTTP and record steps below build on it.
                nodes.Add(guardNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, guardNode.Id));
                prevId = guardNode.Id;
                x += 320;

                // The HTTP step is optional. If http.request is unavailable, prevId still points
                // at the guard and the record node attaches directly to it. The URL falls back to
                // an example endpoint, and the POST body wraps the '{{$input.payload}}' template
                // in a JSON object.
                if (CanUseNode("http.request"))
                {
                    var httpNode = new FlowNode
                    {
                        Id = "cb-http-" + NewShortId(), Type = "workflowNode",
                        Position = new NodePosition { X = x, Y = y },
                        Data = new NodeData
                        {
                            AdaptorId = "http.request",
                            Label = "Protected HTTP Call",
                            Config = new Dictionary<string, object>
                            {
                                ["url"] = session.Slots.WebhookUrl ?? "https://api.example.com/endpoint",
                                ["method"] = "POST",
                                ["body"] = "{\"payload\":\"{{$input.payload}}\"}",
                                ["timeoutMs"] = "15000"
                            }
                        }
                    };
                    nodes.Add(httpNode);
                    edges.Add(CreateEdge(prevId, httpNode.Id));
                    prevId = httpNode.Id;
                    x += 320;
                }

                // The record node always records outcome 'success'. This branch builds no failure
                // path and no separate output node, so the graph ends here, or at the guard or
                // HTTP node if later adaptors are missing.
                if (CanUseNode("circuitBreaker.recordResult"))
                {
                    var recordNode = new FlowNode
                    {
                        Id = "cb-record-" + NewShortId(), Type = "workflowNode",
                        Position = new NodePosition { X = x, Y = y },
                        Data = new NodeData
                        {
                            AdaptorId = "circuitBreaker.recordResult",
                            Label = "Record Success",
                            Config = new Dictionary<string, object>
                            {
                                ["key"] = cbKey,
                                ["outcome"] = "success",
                                ["failureThreshold"] = cbThreshold
                            }
                        }
                    };
                    nodes.Add(recordNode);
                    edges.Add(CreateEdge(prevId, recordNode.Id));
                }
            }
            else
            {
                // Output node
                var outputNode = CreateOutputNode(session.Slots, x, y, "output");
                // This is the common ending: one output node from CreateOutputNode with the
                // 'output' id prefix, linked from whatever node is the current tail.
                nodes.Add(outputNode);
                if (prevId != null) edges.Add(CreateEdge(prevId, outputNode.Id));
            }

            // Node order is creation order. For the condition case, the true-branch node comes
            // before the skip node, and each edge sits directly after the node it targets.
            return new WorkflowGraph { Nodes = nodes, Edges = edges };
        }

        /// <summary>
        /// Typed triggers are tested in a fixed order. Each matches only its exact TriggerType
        /// string and only if its adaptor is available. An unavailable adaptor raises nothing and
        /// falls through to the timer and manual logic. For example, TriggerType 'kafkaEvent'
        /// without trigger.kafka and without interval slots gives a manual trigger.
        /// </summary>
        private FlowNode CreateTriggerNode(WorkflowSlots slots, int x, int y)
        {
            // Check if specific trigger IDs are available; fall back to cron/manual
            if (slots.TriggerType == "stripeWebhook" && CanUseNode("stripe.webhookEvent"))
                return new FlowNode { Id = "stripe-webhook-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "stripe.webhookEvent", Label = "Stripe Webhook Event",
                        Config = new Dictionary<string, object>
                        {
                            ["webhookSigningSecret"] = slots.StripeWebhookSigningSecret ?? "",
                            ["eventTypeFilter"] = slots.StripeEventTypeFilter ?? "payment_intent.succeeded"
                        } } };
            // This trigger's only setting is the path it listens on, which defaults to
            // '/prom-alerts' when PrometheusAlertPath is empty.
            if (slots.TriggerType == "prometheusAlert" && CanUseNode("prometheus.alertTrigger"))
                return new FlowNode { Id = "prom-alert-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "prometheus.alertTrigger", Label = "Prometheus Alert Trigger",
                        Config = new Dictionary<string, object>
                        {
                            ["path"] = slots.PrometheusAlertPath ?? "/prom-alerts"
                        } } };
            // Every connection setting has a default: servers, topic, consumer group and the
            // plaintext security protocol. A bare 'kafkaEvent' trigger type is therefore enough to
            // build this node.
            if (slots.TriggerType == "kafkaEvent" && CanUseNode("trigger.kafka"))
                return new FlowNode { Id = "kafka-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "trigger.kafka", Label = "Kafka Event",
                        Config = new Dictionary<string, object>
                        {
                            ["bootstrapServers"] = slots.KafkaBootstrapServers ?? "localhost:9092",
                            ["topic"] = slots.KafkaTopic ?? "events.orders",
                            ["groupId"] = slots.KafkaGroupId ?? "dalsavik-trigger",
                            ["securityProtocol"] = slots.KafkaSecurityProtocol ?? "PLAINTEXT"
                        } } };
            // The scheduled search uses fixed ApiKey authentication and a fixed 60-second
            // interval. The API key is an empty string when no slot is set, and the query defaults
            // to a match-all JSON string.
            if (slots.TriggerType == "elasticScheduleSearch" && CanUseNode("elastic.scheduleSearch"))
                return new FlowNode { Id = "elastic-schedule-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "elastic.scheduleSearch", Label = "Elasticsearch Schedule Search",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.ElasticUrl ?? "http://localhost:9200",
                            ["authenticationType"] = "ApiKey",
                            ["apiKey"] = slots.ElasticApiKey ?? "",
                            ["interval"] = "60s",
                            ["index"] = slots.ElasticIndex ?? "app-logs",
                            ["query"] = slots.ElasticQuery ?? "{\"match_all\":{}}"
                        } } };
            // New-document detection polls every 30 seconds and orders by the '@timestamp' field.
            // URL, key and index share the same slots as the scheduled search above.
            if (slots.TriggerType == "elasticNewDocument" && CanUseNode("elastic.newDocumentDetected"))
                return new FlowNode { Id = "elastic-newdoc-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "elastic.newDocumentDetected", Label = "Elasticsearch New Document",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.ElasticUrl ?? "http://localhost:9200",
                            ["authenticationType"] = "ApiKey",
                            ["apiKey"] = slots.ElasticApiKey ?? "",
                            ["index"] = slots.ElasticIndex ?? "app-logs",
                            ["pollInterval"] = "30s",
                            ["sortField"] = "@timestamp"
                        } } };
            // The OpenSearch triggers use fixed Basic authentication, but their config carries no
            // credential keys. Only the URL, index, interval and query come from slots or
            // defaults.
            if (slots.TriggerType == "openSearchScheduleSearch" && CanUseNode("openSearch.scheduleSearch"))
                return new FlowNode { Id = "opensearch-schedule-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "openSearch.scheduleSearch", Label = "OpenSearch Schedule Search",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.OpenSearchUrl ?? "https://localhost:9200",
                            ["authenticationType"] = "Basic",
                            ["index"] = slots.OpenSearchIndex ?? "app-logs",
                            ["interval"] = "60s",
                            ["query"] = slots.OpenSearchQuery ?? "{\"match_all\":{}}"
                        } } };
            if (slots.TriggerType == "openSearchNewDocument" && CanUseNode("openSearch.newDocumentsDetected"))
                return new FlowNode { Id = "opensearch-newdoc-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "openSearch.newDocumentsDetected", Label = "OpenSearch New Documents",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.OpenSearchUrl ?? "https://localhost:9200",
                            ["authenticationType"] = "Basic",
                            ["index"] = slots.OpenSearchIndex ?? "app-logs",
                            ["pollInterval"] = "30s",
                            ["sortField"] = "@timestamp"
                        } } };
            // The alert trigger fires on a document count threshold, defaulting to '100'. Its
            // default query matches error-level entries instead of everything.
            if (slots.TriggerType == "openSearchAlert" && CanUseNode("openSearch.alertTrigger"))
                return new FlowNode { Id = "opensearch-alert-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "openSearch.alertTrigger", Label = "OpenSearch Alert",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.OpenSearchUrl ?? "https://localhost:9200",
                            ["authenticationType"] = "Basic",
                            ["index"] = slots.OpenSearchIndex ?? "app-logs",
                            ["countGreaterThan"] = slots.OpenSearchAlertThreshold ?? "100",
                            ["pollInterval"] = "60s",
                            ["query"] = slots.OpenSearchQuery ?? "{\"match\":{\"level\":\"error\"}}"
                        } } };
            // The LoRaWAN trigger uses its own MQTT host slot, separate from MqttHost, with a
            // fixed port string. Provider and application id have defaults.
            if (slots.TriggerType == "lorawanEvent" && CanUseNode("trigger.lorawan"))
                return new FlowNode { Id = "lorawan-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "trigger.lorawan", Label = "LoRaWAN Uplink",
                        Config = new Dictionary<string, object>
                        {
                            ["provider"] = slots.LoRaWanProvider ?? "ttn",
                            ["applicationId"] = slots.LoRaWanApplicationId ?? "my-app",
                            ["host"] = slots.LoRaWanMqttHost ?? "localhost",
                            ["port"] = "1883"
                        } } };
            // The queue consumer takes host, port, virtual host and queue from slots, with a
            // default for each, so only the trigger type is required.
            if (slots.TriggerType == "rabbitMqEvent" && CanUseNode("trigger.rabbitmq"))
                return new FlowNode { Id = "rabbitmq-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "trigger.rabbitmq", Label = "RabbitMQ Event",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = slots.RabbitMqHost ?? "localhost",
                            ["port"] = slots.RabbitMqPort ?? "5672",
                            ["virtualHost"] = slots.RabbitMqVirtualHost ?? "/",
                            ["queue"] = slots.RabbitMqQueue ?? "orders.inbound"
                        } } };
            // The same gRPC slots also drive the grpc.call source branch in Build. So a
            // 'grpcEvent' trigger with a GrpcEndpoint set can be followed by a call node that uses
            // the same endpoint, service and method.
            if (slots.TriggerType == "grpcEvent" && CanUseNode("trigger.grpc"))
                return new FlowNode { Id = "grpc-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "trigger.grpc", Label = "gRPC Stream Event",
                        Config = new Dictionary<string, object>
                        {
                            ["endpoint"] = slots.GrpcEndpoint ?? "localhost:50051",
                            ["service"] = slots.GrpcService ?? "my.package.EventService",
                            ["method"] = slots.GrpcMethod ?? "Subscribe",
                            ["requestPayload"] = slots.GrpcRequestPayload ?? "{}",
                            ["useTls"] = slots.GrpcUseTls ?? "true"
                        } } };
            // The host and port slots are the ones the MQTT subscribe source and the ZigBee source
            // read too. The topic defaults to a wildcard under 'sensors/'.
            if (slots.TriggerType == "mqttEvent" && CanUseNode("trigger.mqtt"))
                return new FlowNode { Id = "mqtt-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "trigger.mqtt", Label = "MQTT Event",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = slots.MqttHost ?? "localhost",
                            ["port"] = slots.MqttPort ?? "1883",
                            ["topic"] = slots.MqttTopic ?? "sensors/#"
                        } } };
            // The watched folder comes from FolderPath, with a sample default. Because of this
            // trigger, Build's file-read branch reads the '{{filePath}}' template instead of the
            // folder itself. Subdirectories are never watched.
            if (slots.TriggerType == "fileChangeEvent" && CanUseNode("trigger.fileChanged"))
                return new FlowNode { Id = "file-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "trigger.fileChanged", Label = "File Changed",
                        Config = new Dictionary<string, object>
                        {
                            ["path"] = slots.FolderPath ?? "C:\\data\\inbox",
                            ["filter"] = slots.FileFilter ?? "*.*",
                            ["changeType"] = slots.FileChangeType ?? "Both",
                            ["includeSubdirectories"] = "false"
                        } } };

            // Pin, edge, pull mode and debounce all default, so a bare 'gpioEvent' trigger type
            // builds a complete node.
            if (slots.TriggerType == "gpioEvent" && CanUseNode("gpio.edge"))
                return new FlowNode { Id = "gpio-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "gpio.edge", Label = "GPIO Edge",
                        Config = new Dictionary<string, object>
                        {
                            ["pin"] = slots.GpioPin ?? "17",
                            ["edge"] = slots.GpioEdge ?? "Both",
                            ["pullMode"] = slots.GpioPullMode ?? "None",
                            ["debounceMs"] = slots.GpioDebounceMs ?? "50"
                        } } };

            // The label gets the CAN id appended when one is set. BuildCanBusIdFilters turns that
            // id into a JSON filter array and throws if the id is neither decimal nor
            // '0x'-prefixed hex. Simulation is forced on.
            if (slots.TriggerType == "canBusMessageReceived" && CanUseNode("canBus.messageReceived"))
                return new FlowNode { Id = "canbus-trigger-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "canBus.messageReceived", Label = "CAN Message" + (string.IsNullOrEmpty(slots.CanBusCanId) ? "" : " " + slots.CanBusCanId),
                        Config = new Dictionary<string, object>
                        {
                            ["interface"] = slots.CanBusInterface ?? "vcan0",
                            ["idFilters"] = BuildCanBusIdFilters(slots.CanBusCanId),
                            ["forceSimulation"] = "true"
                        } } };

            // Reached only when no typed trigger matched. A cron expression or an interval in
            // seconds produces a cron trigger. With neither, the method falls through to the
            // manual trigger at the end.
            if (!string.IsNullOrEmpty(slots.CronExpression) || !string.IsNullOrEmpty(slots.IntervalSeconds))
            {
                // When only a cron expression is given, interval defaults to 3600 and then only
                // affects the label. int.Parse throws FormatException for interval text that is
                // not a number.
                var interval = !string.IsNullOrEmpty(slots.IntervalSeconds) ? int.Parse(slots.IntervalSeconds) : 3600;
                string cron;
                // An explicit expression always wins, even when IntervalSeconds is also set. The
                // interval branches below only run for interval-only sessions.
                if (!string.IsNullOrEmpty(slots.CronExpression))
                {
                    cron = slots.CronExpression; // preserve original expression (e.g. "0 9 * * *")
                }
                else if (interval >= 86400 && interval % 86400 == 0)
                {
                    cron = $"0 0 */{Math.Min(31, interval / 86400)} * *"; // every N days
                }
                else if (interval >= 3600 && interval % 3600 == 0)
                {
                    cron = $"0 */{Math.Min(23, interval / 3600)} * * *"; // every N hours
                }
                else if (interval >= 60)
                {
                    cron = $"*/{Math.Min(59, Math.Max(1, interval / 60))} * * * *"; // every N minutes
                }
                else
                {
                    var sec = Math.Clamp(interval, 1, 59);
                    cron = $"*/{sec} * * * * *"; // every N seconds
                }

                // The label depends only on interval, not on which expression was built. Interval
                // 30 gives 'Every 30s'. A custom cron with no interval uses the 3600 default and
                // reads 'Timer Trigger'.
                return new FlowNode
                {
                    Id = "timer-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "trigger.cron",
                        Label = interval < 60 ? $"Every {interval}s" : "Timer Trigger",
                        Config = new Dictionary<string, object> { ["expression"] = cron }
                    }
                };
            }

            // This is the final fallback, with no config. It is what a session with no trigger
            // type, no cron expression and no interval receives.
            return new FlowNode
            {
                Id = "manual-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "trigger.manual", Label = "Manual Trigger" }
            };
        }

        /// <summary>
        /// Builds the terminal destination. idPrefix ('output' or 'true-output') starts the node
        /// Id, so the condition branch's node can be told apart from a plain output. OutputType is
        /// resolved in three layers: a dotted adaptor id, the named switch arms, then two defaults.
        /// </summary>
        private FlowNode CreateOutputNode(WorkflowSlots slots, int x, int y, string idPrefix)
        {
            // A dotted OutputType is treated as a literal adaptor id and goes to the generic
            // catalog builder when available. No switch arm contains a dot, so an unavailable
            // dotted id ends at one of the two default arms.
            if (!string.IsNullOrEmpty(slots.OutputType)
                && slots.OutputType.Contains('.')
                && CanUseNode(slots.OutputType))
            {
                return CreateCatalogDestinationNode(slots, x, y, idPrefix, slots.OutputType);
            }

            // Arms are tried top to bottom. Arms without a when clause, from database through
            // githubIssue, are built without availability checks. A guarded arm falls through when
            // its adaptor is missing, so the four 'email' arms form a preference order:
            // gmailOutbound, outlookOutbound, genericOutbound, then cloud.sendEmail. Null or
            // unknown OutputType uses the file-write default when available, else an HTTP POST.
            // GitHub 'a/b' gives owner 'a' and repo 'b', while 'a' alone gives repo 'repo'. The
            // file path replaces every case-sensitive 'input' in FolderPath with 'output'.
            FlowNode node = slots.OutputType switch
            {
                "database" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "automation.databaseWrite", Label = "Save to Database",
                        Config = new Dictionary<string, object> { ["table"] = slots.DatabaseTable ?? "workflow_data" } }
                },
                "http" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "http.postRequest", Label = "HTTP Alert",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.WebhookUrl ?? "https://your-webhook-url",
                            ["body"] = "{\"message\":\"Alert triggered\",\"value\":\"{{$input.payload.value}}\"}"
                        } }
                },
                "sftp" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "sftp.sftpWrite", Label = $"SFTP Write ({slots.SftpHost})",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = slots.SftpHost ?? "",
                            ["port"] = slots.SftpPort ?? "22",
                            ["username"] = slots.SftpUsername ?? "",
                            ["password"] = slots.SftpPassword ?? "",
                            ["remotePath"] = slots.SftpRemotePath ?? "/output.txt"
                        } }
                },
                "grafana" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = !string.IsNullOrEmpty(slots.GrafanaMetricName) ? "grafana.grafanaPushMetrics" : "grafana.grafanaAnnotation",
                        Label = !string.IsNullOrEmpty(slots.GrafanaMetricName) ? "Grafana Metrics (" + slots.GrafanaMetricName + ")" : "Grafana Annotation",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.GrafanaUrl ?? "https://grafana.example.com",
                            ["apiKey"] = slots.GrafanaApiKey ?? "",
                            ["dashboardUid"] = slots.GrafanaDashboardUid ?? "",
                            ["metricName"] = slots.GrafanaMetricName ?? "",
                            ["text"] = "{{message}}",
                            ["value"] = "{{value}}"
                        }
                    }
                },
                "barcode" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "barcode.barcodeRead", Label = "Read Barcode",
                        Config = new Dictionary<string, object>
                        {
                            ["port"] = slots.BarcodePort ?? slots.SerialPort ?? "COM3",
                            ["baudRate"] = "9600"
                        } }
                },
                "ssh" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "ssh.sshCommand", Label = "SSH Command (" + (slots.SshHost ?? "server") + ")",
                        Config = new Dictionary<string, object>
                        {
                            ["host"] = slots.SshHost ?? "your-server.com",
                            ["port"] = slots.SshPort ?? "22",
                            ["username"] = slots.SshUsername ?? "",
                            ["password"] = "",
                            ["command"] = slots.SshCommand ?? "echo Hello"
                        }
                    }
                },
                "telegram" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "telegram.telegramSendMessage", Label = "Send Telegram Message",
                        Config = new Dictionary<string, object>
                        {
                            ["botToken"] = slots.TelegramBotToken ?? "",
                            ["chatId"] = slots.TelegramChatId ?? "",
                            ["message"] = slots.TelegramMessage ?? "{{$input.payload}}"
                        } }
                },
                "googleSheets" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "googleSheets.sheetsAppend", Label = "Append to Google Sheets",
                        Config = new Dictionary<string, object>
                        {
                            ["spreadsheetId"] = slots.GoogleSheetsId ?? "",
                            ["range"] = slots.GoogleSheetsRange ?? "Sheet1!A:Z",
                            ["apiKey"] = slots.GoogleSheetsApiKey ?? "",
                            ["values"] = "{{$input.payload}}"
                        } }
                },
                "googleSheetsRead" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "googleSheets.sheetsRead", Label = "Read Google Sheets",
                        Config = new Dictionary<string, object>
                        {
                            ["spreadsheetId"] = slots.GoogleSheetsId ?? "",
                            ["range"] = slots.GoogleSheetsRange ?? "Sheet1!A1:Z100",
                            ["apiKey"] = slots.GoogleSheetsApiKey ?? ""
                        } }
                },
                "jira" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "ticketing.jiraCreateIssue", Label = "Create Jira Issue",
                        Config = new Dictionary<string, object>
                        {
                            ["baseUrl"] = slots.JiraBaseUrl ?? "https://your-org.atlassian.net",
                            ["email"] = "",
                            ["apiToken"] = "",
                            ["project"] = slots.JiraProjectKey ?? "PROJ",
                            ["issueType"] = "Task",
                            ["summary"] = slots.TicketTitle ?? "{{$input.payload.title}}",
                            ["description"] = "{{$input.payload.description}}"
                        } }
                },
                "githubIssue" => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "ticketing.githubCreateIssue", Label = "Create GitHub Issue",
                        Config = new Dictionary<string, object>
                        {
                            ["owner"] = (slots.GitHubRepo ?? "owner/repo").Split('/').FirstOrDefault() ?? "owner",
                            ["repo"] = (slots.GitHubRepo ?? "owner/repo").Split('/').ElementAtOrDefault(1) ?? "repo",
                            ["ghToken"] = "",
                            ["title"] = slots.TicketTitle ?? "{{$input.payload.title}}",
                            ["body"] = "{{$input.payload.description}}",
                            ["labels"] = ""
                        } }
                },
                // ── Notification outputs ──────────────────────────────────
                "slack" when CanUseNode("slack.postMessage") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "slack.postMessage", Label = "Post Slack Message",
                        Config = new Dictionary<string, object>
                        {
                            ["webhookUrl"] = slots.SlackWebhookUrl ?? "",
                            ["channel"] = slots.SlackChannel ?? "",
                            ["message"] = slots.SlackMessage ?? "Alert: {{$input.payload}}"
                        } }
                },
                "email" when CanUseNode("gmailOutbound.sendEmail") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "gmailOutbound.sendEmail", Label = "Send Email (Gmail)",
                        Config = new Dictionary<string, object>
                        {
                            ["username"] = "",
                            ["appPassword"] = "",
                            ["to"] = slots.EmailTo ?? "",
                            ["subject"] = slots.EmailSubject ?? "Workflow result",
                            ["bodyText"] = slots.EmailBody ?? "Result:\n\n{{$input.payload}}",
                            ["priority"] = "Normal"
                        } }
                },
                "email" when CanUseNode("outlookOutbound.sendEmail") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "outlookOutbound.sendEmail", Label = "Send Email (Outlook)",
                        Config = new Dictionary<string, object>
                        {
                            ["sendMethod"] = "Smtp",
                            ["mailboxUser"] = "",
                            ["password"] = "",
                            ["to"] = slots.EmailTo ?? "",
                            ["subject"] = slots.EmailSubject ?? "Workflow result",
                            ["bodyText"] = slots.EmailBody ?? "Result:\n\n{{$input.payload}}",
                            ["priority"] = "Normal"
                        } }
                },
                "email" when CanUseNode("genericOutbound.sendEmail") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "genericOutbound.sendEmail", Label = "Send Email (SMTP)",
                        Config = new Dictionary<string, object>
                        {
                            ["smtpHost"] = "",
                            ["smtpPort"] = "587",
                            ["username"] = "",
                            ["password"] = "",
                            ["to"] = slots.EmailTo ?? "",
                            ["subject"] = slots.EmailSubject ?? "Workflow result",
                            ["bodyText"] = slots.EmailBody ?? "Result:\n\n{{$input.payload}}",
                            ["priority"] = "Normal"
                        } }
                },
                "email" when CanUseNode("cloud.sendEmail") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "cloud.sendEmail", Label = "Send Email",
                        Config = new Dictionary<string, object>
                        {
                            ["smtpHost"] = "smtp.gmail.com",
                            ["smtpPort"] = "587",
                            ["username"] = "",
                            ["password"] = "",
                            ["from"] = "",
                            ["to"] = slots.EmailTo ?? "",
                            ["subject"] = slots.EmailSubject ?? "Workflow result",
                            ["body"] = slots.EmailBody ?? "Result:\n\n{{$input.payload}}",
                            ["useSsl"] = "true"
                        } }
                },
                // ── CRM / ERP / Ticketing outputs ────────────────────────
                "salesforceLead" when CanUseNode("salesforce.createLead") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "salesforce.createLead", Label = "Create Salesforce Lead",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.SalesforceInstanceUrl ?? "https://yourorg.my.salesforce.com",
                            ["accessToken"] = slots.SalesforceAccessToken ?? "",
                            ["lastName"] = slots.SalesforceLastName ?? "{{$input.payload.lastName}}",
                            ["company"] = slots.SalesforceCompany ?? "{{$input.payload.company}}",
                            ["email"] = slots.SalesforceEmail ?? "{{$input.payload.email}}",
                            ["leadSource"] = "Web"
                        } }
                },
                "salesforceCase" when CanUseNode("salesforce.createCase") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "salesforce.createCase", Label = "Create Salesforce Case",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.SalesforceInstanceUrl ?? "https://yourorg.my.salesforce.com",
                            ["accessToken"] = slots.SalesforceAccessToken ?? "",
                            ["subject"] = slots.SalesforceSubject ?? "{{$input.payload.subject}}",
                            ["description"] = "{{$input.payload.description}}",
                            ["priority"] = "Medium",
                            ["status"] = "New"
                        } }
                },
                "salesforceUpdate" when CanUseNode("salesforce.updateRecord") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "salesforce.updateRecord", Label = "Update Salesforce Record",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.SalesforceInstanceUrl ?? "https://yourorg.my.salesforce.com",
                            ["accessToken"] = slots.SalesforceAccessToken ?? "",
                            ["objectType"] = slots.SalesforceObjectType ?? "Lead",
                            ["recordId"] = slots.SalesforceRecordId ?? "{{$input.payload.recordId}}",
                            ["fieldsJson"] = "{\"Status\":\"Contacted\"}"
                        } }
                },
                "serviceNowCreateIncident" when CanUseNode("serviceNow.createIncident") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "serviceNow.createIncident", Label = "Create ServiceNow Incident",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.ServiceNowInstanceUrl ?? "https://yourcompany.service-now.com",
                            ["clientId"] = "", ["clientSecret"] = "", ["username"] = "", ["password"] = "",
                            ["title"] = slots.ServiceNowTitle ?? "{{$input.payload.title}}",
                            ["description"] = slots.ServiceNowDescription ?? "{{$input.payload.description}}",
                            ["urgency"] = "2", ["impact"] = "2"
                        } }
                },
                "serviceNowUpdateIncident" when CanUseNode("serviceNow.updateIncident") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "serviceNow.updateIncident", Label = "Update ServiceNow Incident",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.ServiceNowInstanceUrl ?? "https://yourcompany.service-now.com",
                            ["clientId"] = "", ["clientSecret"] = "", ["username"] = "", ["password"] = "",
                            ["sysId"] = slots.ServiceNowSysId ?? "{{$input.payload.sysId}}",
                            ["state"] = "6"
                        } }
                },
                "serviceNowGetIncident" when CanUseNode("serviceNow.getIncident") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "serviceNow.getIncident", Label = "Get ServiceNow Incident",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.ServiceNowInstanceUrl ?? "https://yourcompany.service-now.com",
                            ["clientId"] = "", ["clientSecret"] = "", ["username"] = "", ["password"] = "",
                            ["incidentNumber"] = slots.ServiceNowIncidentNumber ?? "{{$input.payload.incidentNumber}}"
                        } }
                },
                "serviceNowCreateChange" when CanUseNode("serviceNow.createChangeRequest") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "serviceNow.createChangeRequest", Label = "Create ServiceNow Change",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.ServiceNowInstanceUrl ?? "https://yourcompany.service-now.com",
                            ["clientId"] = "", ["clientSecret"] = "", ["username"] = "", ["password"] = "",
                            ["title"] = slots.ServiceNowTitle ?? "Scheduled maintenance",
                            ["description"] = slots.ServiceNowDescription ?? "{{$input.payload.description}}",
                            ["risk"] = "2", ["type"] = "normal"
                        } }
                },
                "serviceNowAddWorkNote" when CanUseNode("serviceNow.addWorkNote") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "serviceNow.addWorkNote", Label = "Add ServiceNow Work Note",
                        Config = new Dictionary<string, object>
                        {
                            ["instanceUrl"] = slots.ServiceNowInstanceUrl ?? "https://yourcompany.service-now.com",
                            ["clientId"] = "", ["clientSecret"] = "", ["username"] = "", ["password"] = "",
                            ["sysId"] = slots.ServiceNowSysId ?? "{{$input.payload.sysId}}",
                            ["workNotes"] = slots.ServiceNowWorkNote ?? "{{$input.payload.note}}"
                        } }
                },
                "hubspotContact" when CanUseNode("hubspot.createContact") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "hubspot.createContact", Label = "Create HubSpot Contact",
                        Config = new Dictionary<string, object>
                        {
                            ["accessToken"] = slots.HubSpotAccessToken ?? "",
                            ["email"] = slots.HubSpotEmail ?? "{{$input.payload.email}}",
                            ["firstName"] = slots.HubSpotFirstName ?? "{{$input.payload.firstName}}",
                            ["lastName"] = slots.HubSpotLastName ?? "{{$input.payload.lastName}}",
                            ["company"] = slots.HubSpotCompany ?? "{{$input.payload.company}}"
                        } }
                },
                "hubspotDeal" when CanUseNode("hubspot.createDeal") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "hubspot.createDeal", Label = "Create HubSpot Deal",
                        Config = new Dictionary<string, object>
                        {
                            ["accessToken"] = slots.HubSpotAccessToken ?? "",
                            ["dealName"] = slots.HubSpotDealName ?? "{{$input.payload.dealName}}",
                            ["dealStage"] = "appointmentscheduled",
                            ["pipeline"] = "default"
                        } }
                },
                "hubspotUpdateContact" when CanUseNode("hubspot.updateContact") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "hubspot.updateContact", Label = "Update HubSpot Contact",
                        Config = new Dictionary<string, object>
                        {
                            ["accessToken"] = slots.HubSpotAccessToken ?? "",
                            ["lookupBy"] = "id",
                            ["contactId"] = slots.HubSpotContactId ?? "{{$input.payload.contactId}}",
                            ["propertiesJson"] = "{\"lifecyclestage\":\"customer\"}"
                        } }
                },
                // ── Payments ──────────────────────────────────────────────
                "stripePaymentIntent" when CanUseNode("stripe.createPaymentIntent") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "stripe.createPaymentIntent", Label = "Create Stripe Payment Intent",
                        Config = new Dictionary<string, object>
                        {
                            ["secretKey"] = slots.StripeSecretKey ?? "",
                            ["amount"] = slots.StripeAmount ?? "1000",
                            ["currency"] = slots.StripeCurrency ?? "usd",
                            ["description"] = "{{$input.payload.description}}"
                        } }
                },
                "stripeCustomer" when CanUseNode("stripe.createCustomer") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "stripe.createCustomer", Label = "Create Stripe Customer",
                        Config = new Dictionary<string, object>
                        {
                            ["secretKey"] = slots.StripeSecretKey ?? "",
                            ["email"] = slots.StripeCustomerEmail ?? "{{$input.payload.email}}",
                            ["name"] = slots.StripeCustomerName ?? "{{$input.payload.name}}"
                        } }
                },
                "stripeRefund" when CanUseNode("stripe.refundPayment") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData { AdaptorId = "stripe.refundPayment", Label = "Refund Stripe Payment",
                        Config = new Dictionary<string, object>
                        {
                            ["secretKey"] = slots.StripeSecretKey ?? "",
                            ["paymentIntentId"] = slots.StripePaymentIntentId ?? "{{$input.payload.paymentIntentId}}"
                        } }
                },

            // ── AWS outputs ──────────────────────────────────────────
            "awsS3Put" when CanUseNode("aws.s3PutObject") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "aws.s3PutObject", Label = "S3 Put Object",
                    Config = new Dictionary<string, object>
                    {
                        ["region"] = slots.AwsRegion ?? "us-east-1",
                        ["accessKeyId"] = slots.AwsAccessKeyId ?? "",
                        ["secretAccessKey"] = slots.AwsSecretAccessKey ?? "",
                        ["bucketName"] = slots.AwsBucketName ?? "my-bucket",
                        ["key"] = slots.AwsS3Key ?? "exports/{{$input.payload.id}}.json",
                        ["content"] = slots.AwsS3Content ?? "{{$input.payload}}",
                        ["contentType"] = "application/json"
                    }
                }
            },
            "awsSnsPublish" when CanUseNode("aws.snsPublish") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "aws.snsPublish", Label = "SNS Publish",
                    Config = new Dictionary<string, object>
                    {
                        ["region"] = slots.AwsRegion ?? "us-east-1",
                        ["accessKeyId"] = slots.AwsAccessKeyId ?? "",
                        ["secretAccessKey"] = slots.AwsSecretAccessKey ?? "",
                        ["topicArn"] = slots.AwsSnsTopicArn ?? "",
                        ["message"] = slots.AwsSnsMessage ?? "Alert: {{$input.payload}}",
                        ["subject"] = slots.AwsSnsSubject ?? "Dalsavik Alert"
                    }
                }
            },
            "awsSqsSend" when CanUseNode("aws.sqsSendMessage") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "aws.sqsSendMessage", Label = "SQS Send Message",
                    Config = new Dictionary<string, object>
                    {
                        ["region"] = slots.AwsRegion ?? "us-east-1",
                        ["accessKeyId"] = slots.AwsAccessKeyId ?? "",
                        ["secretAccessKey"] = slots.AwsSecretAccessKey ?? "",
                        ["queueUrl"] = slots.AwsSqsQueueUrl ?? "",
                        ["message"] = slots.AwsSqsMessage ?? "{{$input.payload}}"
                    }
                }
            },
            "awsLambdaInvoke" when CanUseNode("aws.lambdaInvoke") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "aws.lambdaInvoke", Label = "Lambda Invoke",
                    Config = new Dictionary<string, object>
                    {
                        ["region"] = slots.AwsRegion ?? "us-east-1",
                        ["accessKeyId"] = slots.AwsAccessKeyId ?? "",
                        ["secretAccessKey"] = slots.AwsSecretAccessKey ?? "",
                        ["functionName"] = slots.AwsLambdaFunctionName ?? "my-function",
                        ["payload"] = slots.AwsLambdaPayload ?? "{{$input.payload}}",
                        ["invocationType"] = "RequestResponse"
                    }
                }
            },

            // ── Redis outputs ─────────────────────────────────────────
            "redisGet" when CanUseNode("redis.get") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "redis.get", Label = "Redis GET" + (string.IsNullOrEmpty(slots.RedisKey) ? "" : " (" + slots.RedisKey + ")"),
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.RedisHost ?? "localhost",
                        ["port"] = slots.RedisPort ?? "6379",
                        ["database"] = "0",
                        ["key"] = slots.RedisKey ?? "{{$input.payload.key}}"
                    }
                }
            },
            "redisSet" when CanUseNode("redis.set") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "redis.set", Label = "Redis SET" + (string.IsNullOrEmpty(slots.RedisKey) ? "" : " (" + slots.RedisKey + ")"),
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.RedisHost ?? "localhost",
                        ["port"] = slots.RedisPort ?? "6379",
                        ["database"] = "0",
                        ["key"] = slots.RedisKey ?? "{{$input.payload.key}}",
                        ["value"] = slots.RedisValue ?? "{{$input.payload}}"
                    }
                }
            },
            "redisDelete" when CanUseNode("redis.delete") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "redis.delete", Label = "Redis DELETE" + (string.IsNullOrEmpty(slots.RedisKey) ? "" : " (" + slots.RedisKey + ")"),
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.RedisHost ?? "localhost",
                        ["port"] = slots.RedisPort ?? "6379",
                        ["database"] = "0",
                        ["key"] = slots.RedisKey ?? "{{$input.payload.key}}"
                    }
                }
            },
            "redisPublish" when CanUseNode("redis.publish") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "redis.publish", Label = "Redis PUBLISH" + (string.IsNullOrEmpty(slots.RedisChannel) ? "" : " → " + slots.RedisChannel),
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.RedisHost ?? "localhost",
                        ["port"] = slots.RedisPort ?? "6379",
                        ["channel"] = slots.RedisChannel ?? "events",
                        ["message"] = slots.RedisMessage ?? "{{$input.payload}}"
                    }
                }
            },

            // ── Prometheus / InfluxDB outputs ─────────────────────────
            "prometheusScrape" when CanUseNode("prometheus.scrapeMetrics") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "prometheus.scrapeMetrics", Label = "Scrape Prometheus Metrics",
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.PrometheusMetricsUrl ?? "http://localhost:9100/metrics",
                        ["timeoutMs"] = "5000"
                    }
                }
            },
            "prometheusQueryPromQL" when CanUseNode("prometheus.queryPromQL") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "prometheus.queryPromQL", Label = "PromQL: " + (slots.PrometheusQuery ?? "up"),
                    Config = new Dictionary<string, object>
                    {
                        ["serverUrl"] = slots.PrometheusServerUrl ?? "http://localhost:9090",
                        ["query"] = slots.PrometheusQuery ?? "up",
                        ["timeoutMs"] = "10000"
                    }
                }
            },
            "influxWrite" when CanUseNode("influxdb.writePoint") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "influxdb.writePoint", Label = "InfluxDB Write" + (string.IsNullOrEmpty(slots.InfluxBucket) ? "" : " → " + slots.InfluxBucket),
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.InfluxUrl ?? "http://localhost:8086",
                        ["token"] = slots.InfluxToken ?? "",
                        ["org"] = slots.InfluxOrg ?? "my-org",
                        ["bucket"] = slots.InfluxBucket ?? "sensors",
                        ["measurement"] = slots.InfluxMeasurement ?? "sensor",
                        ["field"] = slots.InfluxField ?? "value",
                        ["value"] = slots.InfluxValue ?? "{{$input.payload.value}}",
                        ["tags"] = "{}",
                        ["precision"] = "s"
                    }
                }
            },
            "influxQueryFlux" when CanUseNode("influxdb.queryFlux") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "influxdb.queryFlux", Label = "InfluxDB Flux Query",
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.InfluxUrl ?? "http://localhost:8086",
                        ["token"] = slots.InfluxToken ?? "",
                        ["org"] = slots.InfluxOrg ?? "my-org",
                        ["flux"] = slots.InfluxFlux ?? "from(bucket:\"sensors\") |> range(start: -1h) |> limit(n: 10)"
                    }
                }
            },

            // ── Kafka output ──────────────────────────────────────────
            "kafkaProduce" when CanUseNode("kafka.produce") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "kafka.produce", Label = "Kafka Produce" + (string.IsNullOrEmpty(slots.KafkaTopic) ? "" : " → " + slots.KafkaTopic),
                    Config = new Dictionary<string, object>
                    {
                        ["bootstrapServers"] = slots.KafkaBootstrapServers ?? "localhost:9092",
                        ["securityProtocol"] = slots.KafkaSecurityProtocol ?? "PLAINTEXT",
                        ["topic"] = slots.KafkaTopic ?? "events.orders",
                        ["key"] = slots.KafkaKey ?? "{{$input.payload.id}}",
                        ["value"] = slots.KafkaValue ?? "{{$input.payload}}"
                    }
                }
            },

            // ── Elasticsearch outputs ─────────────────────────────────
            "elasticIndex" when CanUseNode("elastic.indexDocument") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "elastic.indexDocument", Label = "Elasticsearch Index" + (string.IsNullOrEmpty(slots.ElasticIndex) ? "" : " → " + slots.ElasticIndex),
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.ElasticUrl ?? "http://localhost:9200",
                        ["authenticationType"] = "ApiKey",
                        ["apiKey"] = slots.ElasticApiKey ?? "",
                        ["index"] = slots.ElasticIndex ?? "app-logs",
                        ["document"] = slots.ElasticDocument ?? "{{$input.payload}}"
                    }
                }
            },
            "elasticSearch" when CanUseNode("elastic.searchDocuments") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "elastic.searchDocuments", Label = "Elasticsearch Search" + (string.IsNullOrEmpty(slots.ElasticIndex) ? "" : " → " + slots.ElasticIndex),
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.ElasticUrl ?? "http://localhost:9200",
                        ["authenticationType"] = "ApiKey",
                        ["apiKey"] = slots.ElasticApiKey ?? "",
                        ["index"] = slots.ElasticIndex ?? "app-logs",
                        ["query"] = slots.ElasticQuery ?? "{\"match_all\":{}}",
                        ["size"] = "10"
                    }
                }
            },
            "elasticHealth" when CanUseNode("elastic.healthCheck") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "elastic.healthCheck", Label = "Elasticsearch Health Check",
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.ElasticUrl ?? "http://localhost:9200",
                        ["authenticationType"] = "ApiKey",
                        ["apiKey"] = slots.ElasticApiKey ?? ""
                    }
                }
            },

            // ── OpenSearch outputs ────────────────────────────────────
            "openSearchIndex" when CanUseNode("openSearch.indexDocument") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "openSearch.indexDocument", Label = "OpenSearch Index" + (string.IsNullOrEmpty(slots.OpenSearchIndex) ? "" : " → " + slots.OpenSearchIndex),
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.OpenSearchUrl ?? "https://localhost:9200",
                        ["authenticationType"] = "Basic",
                        ["index"] = slots.OpenSearchIndex ?? "app-logs",
                        ["document"] = slots.OpenSearchDocument ?? "{{$input.payload}}"
                    }
                }
            },
            "openSearchSearch" when CanUseNode("openSearch.searchDocuments") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "openSearch.searchDocuments", Label = "OpenSearch Search" + (string.IsNullOrEmpty(slots.OpenSearchIndex) ? "" : " → " + slots.OpenSearchIndex),
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.OpenSearchUrl ?? "https://localhost:9200",
                        ["authenticationType"] = "Basic",
                        ["index"] = slots.OpenSearchIndex ?? "app-logs",
                        ["query"] = slots.OpenSearchQuery ?? "{\"match_all\":{}}",
                        ["size"] = "10"
                    }
                }
            },
            "openSearchHealth" when CanUseNode("openSearch.getClusterHealth") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "openSearch.getClusterHealth", Label = "OpenSearch Cluster Health",
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.OpenSearchUrl ?? "https://localhost:9200",
                        ["authenticationType"] = "Basic"
                    }
                }
            },

            // ── CAN Bus outputs ───────────────────────────────────────
            "canBusSend" when CanUseNode("canBus.send") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "canBus.send", Label = "CAN Send" + (string.IsNullOrEmpty(slots.CanBusCanId) ? "" : " " + slots.CanBusCanId),
                    Config = new Dictionary<string, object>
                    {
                        ["interface"] = slots.CanBusInterface ?? "vcan0",
                        ["id"] = slots.CanBusCanId ?? "0x100",
                        ["dataHex"] = slots.CanBusDataHex ?? "00",
                        ["forceSimulation"] = "true"
                    }
                }
            },
            "canBusReceive" when CanUseNode("canBus.receive") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "canBus.receive", Label = "CAN Receive" + (string.IsNullOrEmpty(slots.CanBusCanId) ? "" : " " + slots.CanBusCanId),
                    Config = new Dictionary<string, object>
                    {
                        ["interface"] = slots.CanBusInterface ?? "vcan0",
                        ["idFilters"] = BuildCanBusIdFilters(slots.CanBusCanId),
                        ["timeoutMs"] = "2000",
                        ["forceSimulation"] = "true"
                    }
                }
            },
            "canBusDecode" when CanUseNode("canBus.decode") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "canBus.decode", Label = "CAN Decode",
                    Config = new Dictionary<string, object>
                    {
                        ["id"] = slots.CanBusCanId ?? "{{$input.id}}",
                        ["dataHex"] = slots.CanBusDataHex ?? "{{$input.dataHex}}",
                        ["payloadSchema"] = "{\"rpm\":{\"offset\":0,\"length\":2,\"type\":\"uint16\",\"littleEndian\":true}}"
                    }
                }
            },

            // ── AMQP/Streaming outputs ────────────────────────────────
            "kafkaConsume" when CanUseNode("kafka.consume") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "kafka.consume", Label = "Kafka Consume" + (string.IsNullOrEmpty(slots.KafkaTopic) ? "" : " ← " + slots.KafkaTopic),
                    Config = new Dictionary<string, object>
                    {
                        ["bootstrapServers"] = slots.KafkaBootstrapServers ?? "localhost:9092",
                        ["securityProtocol"] = slots.KafkaSecurityProtocol ?? "PLAINTEXT",
                        ["topic"] = slots.KafkaTopic ?? "events.orders",
                        ["groupId"] = slots.KafkaGroupId ?? "dalsavik-consumer",
                        ["timeoutMs"] = "10000"
                    }
                }
            },
            "kafkaCreateTopic" when CanUseNode("kafka.createTopic") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "kafka.createTopic", Label = "Kafka Create Topic" + (string.IsNullOrEmpty(slots.KafkaTopic) ? "" : " (" + slots.KafkaTopic + ")"),
                    Config = new Dictionary<string, object>
                    {
                        ["bootstrapServers"] = slots.KafkaBootstrapServers ?? "localhost:9092",
                        ["securityProtocol"] = slots.KafkaSecurityProtocol ?? "PLAINTEXT",
                        ["topic"] = slots.KafkaTopic ?? "events.orders",
                        ["partitions"] = "1",
                        ["replicationFactor"] = "1"
                    }
                }
            },
            "rabbitMqPublish" when CanUseNode("rabbitmq.publish") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "rabbitmq.publish", Label = "RabbitMQ Publish" + (string.IsNullOrEmpty(slots.RabbitMqRoutingKey) ? "" : " → " + slots.RabbitMqRoutingKey),
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.RabbitMqHost ?? "localhost",
                        ["port"] = slots.RabbitMqPort ?? "5672",
                        ["virtualHost"] = slots.RabbitMqVirtualHost ?? "/",
                        ["exchange"] = slots.RabbitMqExchange ?? "",
                        ["routingKey"] = slots.RabbitMqRoutingKey ?? "orders",
                        ["message"] = slots.RabbitMqMessage ?? "{{$input.payload}}",
                        ["persistent"] = "true"
                    }
                }
            },
            "rabbitMqConsume" when CanUseNode("rabbitmq.consume") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "rabbitmq.consume", Label = "RabbitMQ Consume" + (string.IsNullOrEmpty(slots.RabbitMqQueue) ? "" : " ← " + slots.RabbitMqQueue),
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.RabbitMqHost ?? "localhost",
                        ["port"] = slots.RabbitMqPort ?? "5672",
                        ["virtualHost"] = slots.RabbitMqVirtualHost ?? "/",
                        ["queue"] = slots.RabbitMqQueue ?? "orders.inbound",
                        ["autoAck"] = "true"
                    }
                }
            },
            // ── OPC UA outputs ────────────────────────────────────────
            "opcUaRead" when CanUseNode("opcUa.read") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "opcUa.read", Label = "OPC UA Read" + (string.IsNullOrEmpty(slots.OpcUaNodeId) ? "" : " " + slots.OpcUaNodeId),
                    Config = new Dictionary<string, object>
                    {
                        ["endpointUrl"] = slots.OpcUaEndpointUrl ?? "opc.tcp://localhost:4840",
                        ["securityMode"] = slots.OpcUaSecurityMode ?? "none",
                        ["nodeId"] = slots.OpcUaNodeId ?? "ns=2;s=Temperature",
                        ["timeoutMs"] = "10000"
                    }
                }
            },
            "opcUaWrite" when CanUseNode("opcUa.write") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "opcUa.write", Label = "OPC UA Write",
                    Config = new Dictionary<string, object>
                    {
                        ["endpointUrl"] = slots.OpcUaEndpointUrl ?? "opc.tcp://localhost:4840",
                        ["securityMode"] = slots.OpcUaSecurityMode ?? "none",
                        ["nodeId"] = slots.OpcUaNodeId ?? "ns=2;s=Setpoint",
                        ["value"] = slots.OpcUaWriteValue ?? "0",
                        ["timeoutMs"] = "10000"
                    }
                }
            },

            // ── BACnet outputs ────────────────────────────────────────
            "bacnetRead" when CanUseNode("bacnet.readProperty") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "bacnet.readProperty", Label = $"BACnet Read {slots.BacnetObjectType ?? "object"}:{slots.BacnetObjectInstance ?? "0"}",
                    Config = new Dictionary<string, object>
                    {
                        ["ipAddress"] = slots.BacnetIpAddress ?? "192.168.1.50",
                        ["port"] = slots.BacnetPort ?? "47808",
                        ["deviceId"] = slots.BacnetDeviceId ?? "12345",
                        ["objectType"] = slots.BacnetObjectType ?? "analogInput",
                        ["objectInstance"] = slots.BacnetObjectInstance ?? "0",
                        ["propertyId"] = slots.BacnetPropertyId ?? "presentValue"
                    }
                }
            },
            "bacnetWrite" when CanUseNode("bacnet.writeProperty") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "bacnet.writeProperty", Label = $"BACnet Write {slots.BacnetObjectType ?? "object"}:{slots.BacnetObjectInstance ?? "0"}",
                    Config = new Dictionary<string, object>
                    {
                        ["ipAddress"] = slots.BacnetIpAddress ?? "192.168.1.50",
                        ["port"] = slots.BacnetPort ?? "47808",
                        ["deviceId"] = slots.BacnetDeviceId ?? "12345",
                        ["objectType"] = slots.BacnetObjectType ?? "analogOutput",
                        ["objectInstance"] = slots.BacnetObjectInstance ?? "0",
                        ["propertyId"] = slots.BacnetPropertyId ?? "presentValue",
                        ["value"] = slots.BacnetWriteValue ?? "0"
                    }
                }
            },

            // ── GraphQL / gRPC outputs ────────────────────────────────
            "graphqlRequest" when CanUseNode("graphql.request") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "graphql.request", Label = "GraphQL (" + TruncateUrl(slots.GraphQLEndpoint) + ")",
                    Config = new Dictionary<string, object>
                    {
                        ["endpoint"] = slots.GraphQLEndpoint ?? "https://api.example.com/graphql",
                        ["query"] = slots.GraphQLQuery ?? "query { __typename }",
                        ["variables"] = slots.GraphQLVariables ?? "{}",
                        ["operationName"] = slots.GraphQLOperationName ?? ""
                    }
                }
            },
            "grpcCall" when CanUseNode("grpc.call") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "grpc.call", Label = $"gRPC {slots.GrpcService ?? "Service"}.{slots.GrpcMethod ?? "Method"}",
                    Config = new Dictionary<string, object>
                    {
                        ["endpoint"] = slots.GrpcEndpoint ?? "localhost:50051",
                        ["service"] = slots.GrpcService ?? "my.package.Service",
                        ["method"] = slots.GrpcMethod ?? "Call",
                        ["requestPayload"] = slots.GrpcRequestPayload ?? "{}",
                        ["useTls"] = slots.GrpcUseTls ?? "true"
                    }
                }
            },

            // ── Crypto / JWT outputs ──────────────────────────────────
            "cryptoHash" when CanUseNode("crypto.hash") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "crypto.hash", Label = $"Hash ({slots.CryptoAlgorithm ?? "SHA256"})",
                    Config = new Dictionary<string, object>
                    {
                        ["algorithm"] = slots.CryptoAlgorithm ?? "SHA256",
                        ["input"] = slots.CryptoInput ?? "{{$input.payload}}",
                        ["outputFormat"] = slots.CryptoOutputFormat ?? "hex"
                    }
                }
            },
            "cryptoHmac" when CanUseNode("crypto.hmac") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "crypto.hmac", Label = $"HMAC ({slots.CryptoAlgorithm ?? "HMACSHA256"})",
                    Config = new Dictionary<string, object>
                    {
                        ["algorithm"] = slots.CryptoAlgorithm ?? "HMACSHA256",
                        ["secretKey"] = slots.CryptoSecretKey ?? "",
                        ["input"] = slots.CryptoInput ?? "{{$input.payload}}",
                        ["outputFormat"] = slots.CryptoOutputFormat ?? "hex"
                    }
                }
            },
            "cryptoEncrypt" when CanUseNode("crypto.encrypt") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "crypto.encrypt", Label = "AES Encrypt",
                    Config = new Dictionary<string, object>
                    {
                        ["key"] = slots.CryptoKey ?? "",
                        ["input"] = slots.CryptoInput ?? "{{$input.payload}}"
                    }
                }
            },
            "cryptoDecrypt" when CanUseNode("crypto.decrypt") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "crypto.decrypt", Label = "AES Decrypt",
                    Config = new Dictionary<string, object>
                    {
                        ["key"] = slots.CryptoKey ?? "",
                        ["iv"] = slots.CryptoIv ?? "",
                        ["input"] = slots.CryptoInput ?? "{{$input.payload}}"
                    }
                }
            },
            "jwtSign" when CanUseNode("jwt.sign") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "jwt.sign", Label = $"JWT Sign ({slots.JwtAlgorithm ?? "HS256"})",
                    Config = new Dictionary<string, object>
                    {
                        ["algorithm"] = slots.JwtAlgorithm ?? "HS256",
                        ["secretKey"] = slots.JwtSecretKey ?? "",
                        ["payload"] = slots.JwtPayload ?? "{}",
                        ["issuer"] = slots.JwtIssuer ?? "",
                        ["subject"] = slots.JwtSubject ?? "",
                        ["expiresInSeconds"] = slots.JwtExpiresInSeconds ?? "3600"
                    }
                }
            },
            "jwtVerify" when CanUseNode("jwt.verify") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "jwt.verify", Label = "JWT Verify",
                    Config = new Dictionary<string, object>
                    {
                        ["algorithm"] = slots.JwtAlgorithm ?? "HS256",
                        ["secretKey"] = slots.JwtSecretKey ?? "",
                        ["token"] = slots.JwtToken ?? "{{$input.token}}"
                    }
                }
            },

            // ── Circuit Breaker nodes ──────────────────────────────────
            "circuitBreakerGuard" when CanUseNode("circuitBreaker.guard") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "circuitBreaker.guard", Label = $"Circuit Guard ({slots.CircuitBreakerKey ?? "key"})",
                    Config = new Dictionary<string, object>
                    {
                        ["key"] = slots.CircuitBreakerKey ?? "api-call",
                        ["failureThreshold"] = slots.CircuitFailureThreshold ?? "5",
                        ["openDurationSeconds"] = slots.CircuitOpenDurationSeconds ?? "30"
                    }
                }
            },
            "circuitBreakerRecordSuccess" when CanUseNode("circuitBreaker.recordResult") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "circuitBreaker.recordResult", Label = $"Record Circuit Success",
                    Config = new Dictionary<string, object>
                    {
                        ["key"] = slots.CircuitBreakerKey ?? "api-call",
                        ["outcome"] = "success",
                        ["failureThreshold"] = slots.CircuitFailureThreshold ?? "5"
                    }
                }
            },
            "circuitBreakerRecordFailure" when CanUseNode("circuitBreaker.recordResult") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "circuitBreaker.recordResult", Label = $"Record Circuit Failure",
                    Config = new Dictionary<string, object>
                    {
                        ["key"] = slots.CircuitBreakerKey ?? "api-call",
                        ["outcome"] = "failure",
                        ["failureThreshold"] = slots.CircuitFailureThreshold ?? "5"
                    }
                }
            },

            // ── WebSocket client nodes ────────────────────────────────
            "websocketSend" when CanUseNode("wsClient.sendMessage") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "wsClient.sendMessage", Label = "WS Send (" + TruncateUrl(slots.WebSocketUrl) + ")",
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.WebSocketUrl ?? "wss://example.com/ws",
                        ["message"] = slots.WebSocketMessage ?? "{{$input.payload}}"
                    }
                }
            },
            "websocketFetch" when CanUseNode("wsClient.fetchMessages") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "wsClient.fetchMessages", Label = "WS Fetch (" + TruncateUrl(slots.WebSocketUrl) + ")",
                    Config = new Dictionary<string, object>
                    {
                        ["url"] = slots.WebSocketUrl ?? "wss://example.com/ws",
                        ["subscribePayload"] = slots.WebSocketSubscribePayload ?? "",
                        ["maxMessages"] = "10",
                        ["timeoutMs"] = "5000"
                    }
                }
            },

            // ── MQTT publish node ─────────────────────────────────────
            "mqttPublish" when CanUseNode("mqtt.publish") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "mqtt.publish", Label = "MQTT Publish (" + (slots.MqttTopic ?? "topic") + ")",
                    Config = new Dictionary<string, object>
                    {
                        ["host"] = slots.MqttHost ?? "localhost",
                        ["port"] = slots.MqttPort ?? "1883",
                        ["topic"] = slots.MqttTopic ?? "dalsavik/data",
                        ["payload"] = slots.MqttPayload ?? "{{$input.payload}}"
                    }
                }
            },

            // ── Command line / script nodes ──────────────────────────
            "commandLine" when CanUseNode("commandLine.executeCommand") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "commandLine.executeCommand", Label = $"Run {slots.CommandLineCommand ?? "command"}",
                    Config = new Dictionary<string, object>
                    {
                        ["command"] = slots.CommandLineCommand ?? "echo",
                        ["arguments"] = slots.CommandLineArguments ?? "",
                        ["timeoutSeconds"] = "60",
                        ["shell"] = "true"
                    }
                }
            },
            "script" when CanUseNode("script.execute") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "script.execute", Label = "Run JavaScript",
                    Config = new Dictionary<string, object>
                    {
                        ["code"] = slots.ScriptCode ?? "const value = input?.value ?? input;\nreturn { result: value };",
                        ["timeoutSeconds"] = slots.ScriptTimeoutSeconds ?? "10"
                    }
                }
            },

            // ── Speech / TTS nodes ─────────────────────────────────
            "speechTranscribe" when CanUseNode("speech.transcribe") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "speech.transcribe", Label = "Speech to Text",
                    Config = new Dictionary<string, object>
                    {
                        ["audioPath"] = slots.SpeechAudioPath ?? "",
                        ["sttProfile"] = "whisper-tiny-en"
                    }
                }
            },
            "speechSynthesize" when CanUseNode("speech.synthesize") => new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = "speech.synthesize", Label = $"TTS ({slots.SpeechVoiceGender ?? "female"})",
                    Config = new Dictionary<string, object>
                    {
                        ["text"] = slots.SpeechText ?? "",
                        ["voiceGender"] = slots.SpeechVoiceGender ?? "female",
                        ["language"] = slots.SpeechLanguage ?? "en-US",
                        ["outputPath"] = slots.SpeechOutputPath ?? "",
                        ["speed"] = "1.0"
                    }
                }
            },

            _ when CanUseNode("filesystem.writeFile") => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "filesystem.writeFile", Label = "Write to File",
                        Config = new Dictionary<string, object>
                        {
                            ["path"] = slots.OutputFilePath ?? (slots.FolderPath?.Contains("input") == true ? slots.FolderPath.Replace("input", "output") : null) ?? "output.txt"
                        }
                    }
                },
            _ => new FlowNode
                {
                    Id = idPrefix + "-" + NewShortId(), Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "http.postRequest", Label = "HTTP Alert",
                        Config = new Dictionary<string, object>
                        {
                            ["url"] = slots.WebhookUrl ?? "https://your-webhook-url",
                            ["body"] = "{\"message\":\"Alert triggered\",\"value\":\"{{$input.payload.value}}\"}"
                        }
                    }
                }
            };
            // The switch ends with an unconditional discard arm, so a node is always returned and
            // callers never receive null.
            return node;
        }

        /// <summary>
        /// Builds a destination for an adaptor addressed directly by id. Only slots with non-empty
        /// values are copied, under the key names below, and no defaults are added here. The label
        /// is the availability service's display name for the id, not a fixed string.
        /// </summary>
        private FlowNode CreateCatalogDestinationNode(WorkflowSlots slots, int x, int y, string idPrefix, string adaptorId)
        {
            // The config starts empty. A session with no matching slots therefore produces a node
            // with an empty config dictionary, never null.
            var destinationConfig = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(slots.EmailTo))
                destinationConfig["to"] = slots.EmailTo;
            if (!string.IsNullOrEmpty(slots.EmailSubject))
                destinationConfig["subject"] = slots.EmailSubject;
            if (!string.IsNullOrEmpty(slots.EmailBody))
            {
                // The body is stored under both 'bodyText' and 'body'. An adaptor that reads
                // either key name gets the text, matching the two body key names the email arms in
                // CreateOutputNode use.
                destinationConfig["bodyText"] = slots.EmailBody;
                destinationConfig["body"] = slots.EmailBody;
            }
            // WebhookUrl and SlackWebhookUrl go to different keys, 'url' and 'webhookUrl'. Both
            // can be present when both slots are set.
            if (!string.IsNullOrEmpty(slots.WebhookUrl))
                destinationConfig["url"] = slots.WebhookUrl;
            if (!string.IsNullOrEmpty(slots.SlackWebhookUrl))
                destinationConfig["webhookUrl"] = slots.SlackWebhookUrl;
            if (!string.IsNullOrEmpty(slots.SlackChannel))
                destinationConfig["channel"] = slots.SlackChannel;
            if (!string.IsNullOrEmpty(slots.OutputFilePath))
                destinationConfig["path"] = slots.OutputFilePath;
            if (!string.IsNullOrEmpty(slots.DatabaseTable))
                destinationConfig["table"] = slots.DatabaseTable;

            return new FlowNode
            {
                Id = idPrefix + "-" + NewShortId(),
                Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData
                {
                    AdaptorId = adaptorId,
                    Label = _availability.GetDisplayName(adaptorId),
                    Config = destinationConfig
                }
            };
        }

        /// <summary>
        /// The adaptor id is the kind prefixed with 'unit.'. For example, kind 'convertPressure'
        /// gives 'unit.convertPressure', so any kind string the availability service accepts can
        /// produce a node. The method returns null when there is no kind or the adaptor is
        /// unavailable.
        /// </summary>
        private FlowNode TryCreateUnitNode(WorkflowSlots slots, int x, int y)
        {
            var kind = slots.UnitConvertKind;
            if (string.IsNullOrEmpty(kind)) return null;

            var adaptor = "unit." + kind;
            if (!CanUseNode(adaptor)) return null;

            var config = new Dictionary<string, object>();
            // The value comes from the slot when given. Otherwise it is the payload-value
            // template, which lets the node convert whatever the previous step produced.
            if (!string.IsNullOrEmpty(slots.UnitValue))
                config["value"] = slots.UnitValue;
            else
                config["value"] = "{{$input.payload.value}}";
            // Precision is added only when the slot is non-empty, so the key is absent instead of
            // empty.
            if (!string.IsNullOrEmpty(slots.UnitPrecision))
                config["precision"] = slots.UnitPrecision;

            string label;
            // The generic kind uses a formula instead of from/to units. The formula defaults to
            // 'x' and the label is fixed.
            if (kind == "convertGeneric")
            {
                config["formula"] = slots.UnitFormula ?? "x";
                label = "Unit Formula";
            }
            else
            {
                // Every non-generic kind gets from/to units, defaulting to the temperature pair.
                // For example, kind 'convertPressure' with from 'bar' and to 'psi' gives the label
                // 'Convert pressure bar → psi'. Any other kind string keeps the defaults and is
                // labelled 'Unit Conversion'.
                config["from"] = slots.UnitFrom ?? "celsius";
                config["to"] = slots.UnitTo ?? "fahrenheit";
                label = kind switch
                {
                    "convertTemperature" => $"Convert {config["from"]} → {config["to"]}",
                    "convertPressure"    => $"Convert pressure {config["from"]} → {config["to"]}",
                    "convertWeight"      => $"Convert weight {config["from"]} → {config["to"]}",
                    "convertLength"      => $"Convert length {config["from"]} → {config["to"]}",
                    "convertVolume"      => $"Convert volume {config["from"]} → {config["to"]}",
                    _ => "Unit Conversion"
                };
            }

            return new FlowNode
            {
                Id = "unit-" + NewShortId(),
                Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = adaptor, Label = label, Config = config }
            };
        }

        /// <summary>
        /// Geofence is checked before distance. Each is requested by GeoOperation or by a matching
        /// OutputType, compared case-insensitively. If geofence is requested but its adaptor is
        /// missing, the method returns null without trying distance.
        /// </summary>
        private FlowNode TryCreateGeoNode(WorkflowSlots slots, int x, int y)
        {
            if (string.Equals(slots.GeoOperation, "geofence", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slots.OutputType, "geoGeofence", StringComparison.OrdinalIgnoreCase))
            {
                if (!CanUseNode("geo.geofence")) return null;
                // Point coordinates fall back from GeoLat/GeoLon to GeoLat1/GeoLon1 and then to
                // '{{lat}}'/'{{lon}}' templates. Centre and radius have fixed defaults, with the
                // radius in metres defaulting to '500'.
                return new FlowNode
                {
                    Id = "geo-fence-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "geo.geofence",
                        Label = "Geofence Check",
                        Config = new Dictionary<string, object>
                        {
                            ["lat"]          = slots.GeoLat ?? slots.GeoLat1 ?? "{{lat}}",
                            ["lon"]          = slots.GeoLon ?? slots.GeoLon1 ?? "{{lon}}",
                            ["centerLat"]    = slots.GeoCenterLat ?? "44.4268",
                            ["centerLon"]    = slots.GeoCenterLon ?? "26.1025",
                            ["radiusMeters"] = slots.GeoRadiusMeters ?? "500"
                        }
                    }
                };
            }
            if (string.Equals(slots.GeoOperation, "distance", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slots.OutputType, "geoDistance", StringComparison.OrdinalIgnoreCase))
            {
                if (!CanUseNode("geo.distance")) return null;
                // Distance takes two explicit points, each coordinate with its own default. The
                // unit defaults to 'km'.
                return new FlowNode
                {
                    Id = "geo-dist-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "geo.distance",
                        Label = "Geo Distance",
                        Config = new Dictionary<string, object>
                        {
                            ["lat1"] = slots.GeoLat1 ?? "44.4268",
                            ["lon1"] = slots.GeoLon1 ?? "26.1025",
                            ["lat2"] = slots.GeoLat2 ?? "44.4378",
                            ["lon2"] = slots.GeoLon2 ?? "26.0979",
                            ["unit"] = slots.GeoDistanceUnit ?? "km"
                        }
                    }
                };
            }
            return null;
        }

        /// <summary>
        /// SLA requests are resolved in the order escalate, check, start, each matched
        /// case-insensitively on SlaOperation or OutputType. The first match returns, even with
        /// null when its adaptor is missing.
        /// </summary>
        private FlowNode TryCreateSlaNode(WorkflowSlots slots, int x, int y)
        {
            if (string.Equals(slots.SlaOperation, "escalateTimer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slots.OutputType, "slaEscalateTimer", StringComparison.OrdinalIgnoreCase))
            {
                if (!CanUseNode("sla.escalateTimer")) return null;
                // The escalation target and reason fall back to fixed sample strings when the
                // slots are empty.
                return new FlowNode
                {
                    Id = "sla-escalate-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "sla.escalateTimer",
                        Label = "Escalate SLA",
                        Config = new Dictionary<string, object>
                        {
                            ["escalateTo"] = slots.SlaEscalateTo ?? "ops@example.com",
                            ["reason"]     = slots.SlaReason ?? "SLA breached"
                        }
                    }
                };
            }
            if (string.Equals(slots.SlaOperation, "checkTimer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slots.OutputType, "slaCheckTimer", StringComparison.OrdinalIgnoreCase))
            {
                if (!CanUseNode("sla.checkTimer")) return null;
                // The check node reads a '{{deadline}}' template by default, and auto-escalation
                // defaults to the string 'true'.
                return new FlowNode
                {
                    Id = "sla-check-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "sla.checkTimer",
                        Label = "Check SLA Timer",
                        Config = new Dictionary<string, object>
                        {
                            ["deadline"]       = slots.SlaDeadline ?? "{{deadline}}",
                            ["autoEscalate"]   = slots.SlaAutoEscalate ?? "true"
                        }
                    }
                };
            }
            if (string.Equals(slots.SlaOperation, "startTimer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slots.OutputType, "slaStartTimer", StringComparison.OrdinalIgnoreCase))
            {
                if (!CanUseNode("sla.startTimer")) return null;
                // Starting a timer keys it by entity id, defaulting to an '{{entityId}}' template,
                // and defaults the duration to 60 minutes. The escalation target stays empty
                // unless a slot gives one.
                return new FlowNode
                {
                    Id = "sla-start-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "sla.startTimer",
                        Label = "Start SLA Timer",
                        Config = new Dictionary<string, object>
                        {
                            ["entityId"]         = slots.SlaEntityId ?? "{{entityId}}",
                            ["durationMinutes"]  = slots.SlaDurationMinutes ?? "60",
                            ["escalateTo"]       = slots.SlaEscalateTo ?? ""
                        }
                    }
                };
            }
            return null;
        }

        /// <summary>
        /// XML parsing is requested by OutputType 'xmlParse' in any case, or implied by any
        /// non-empty XPath slot. It then also needs xml.parse to be available.
        /// </summary>
        private FlowNode TryCreateXmlNode(WorkflowSlots slots, int x, int y)
        {
            if (!string.Equals(slots.OutputType, "xmlParse", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(slots.XmlXpath))
                return null;
            if (!CanUseNode("xml.parse")) return null;

            // The XPath defaults to '//result'. The input text defaults to the payload template,
            // and pass-through is fixed to 'false'.
            return new FlowNode
            {
                Id = "xml-parse-" + NewShortId(),
                Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData
                {
                    AdaptorId = "xml.parse",
                    Label = "XML Parse / XPath",
                    Config = new Dictionary<string, object>
                    {
                        ["xpath"]        = slots.XmlXpath ?? "//result",
                        ["resultField"]  = slots.XmlResultField ?? "result",
                        ["multiple"]     = slots.XmlMultiple ?? "false",
                        ["namespaces"]   = slots.XmlNamespaces ?? "",
                        ["xmlText"]      = slots.XmlText ?? "{{$input.payload}}",
                        ["passThrough"]  = "false"
                    }
                }
            };
        }

        /// <summary>
        /// Resolves an operation, chooses the local or cloud adaptor family, and builds config for
        /// that operation. An explicit CsvOperation wins, and OutputType is consulted only when
        /// CsvOperation is null.
        /// </summary>
        private FlowNode TryCreateCsvNode(WorkflowSlots slots, int x, int y)
        {
            var op = slots.CsvOperation;

            // Legacy: infer op from OutputType if CsvOperation not set
            if (op is null)
            {
                // Exact-case OutputType names map to operations. Any other OutputType hits the
                // when arm, which yields null because CsvOperation is null inside this block.
                op = slots.OutputType switch
                {
                    "csvParseFile"   => "parseFile",
                    "csvWriteFile"   => "writeFile",
                    "csvGenerate"    => "generate",
                    "csvParse"       => "parse",
                    _ when string.IsNullOrEmpty(slots.CsvOperation) => null,
                    _                => "parse"
                };
            }

            // Also handle legacy OutputType override when CsvOperation wasn't set
            if (op is null &&
                !string.Equals(slots.OutputType, "csvParse", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(slots.OutputType, "csvGenerate", StringComparison.OrdinalIgnoreCase))
                return null;

            // op can only be null here when OutputType equals 'csvParse' or 'csvGenerate' ignoring
            // case but not in the exact spelling above, for example 'CSVPARSE'. Such a value
            // becomes 'parse'.
            if (op is null) op = "parse";

            // Cloud is used for parse or generate when CsvUseCloud is 'true' in any case. It is
            // also chosen automatically when csvCloud.parse is available and csv.parse is not, and
            // that probe uses the parse ids even for generate. File operations are always local.
            bool useCloud = (op == "parse" || op == "generate") &&
                            string.Equals(slots.CsvUseCloud, "true", StringComparison.OrdinalIgnoreCase);
            if (!useCloud && (op == "parse" || op == "generate") && CanUseNode("csvCloud.parse") && !CanUseNode("csv.parse"))
                useCloud = true;
            if (op == "parseFile" || op == "writeFile")
                useCloud = false;

            var prefix = useCloud ? "csvCloud" : "csv";
            // For example, op 'generate' with useCloud gives 'csvCloud.generate'. op 'parseFile'
            // always gives 'csv.parseFile'. Anything not listed maps to the family's parse
            // adaptor.
            var adaptor = op switch
            {
                "parseFile"     => "csv.parseFile",
                "writeFile"     => "csv.writeFile",
                "generate"      => prefix + ".generate",
                _               => prefix + ".parse"   // "parse"
            };
            // There is no fallback between families. If CsvUseCloud is 'true' but the cloud
            // adaptor is missing, no CSV node is added at all.
            if (!CanUseNode(adaptor)) return null;

            var config = new Dictionary<string, object>();
            // Parse and parseFile assume a header row and take the delimiter slot, defaulting to a
            // comma. The stream parse reads the payload template, while the file parse reads
            // CsvFilePath or a sample Windows path.
            if (op == "parse" || op == "parseFile")
            {
                config["hasHeaderRow"] = "true";
                config["delimiter"]    = slots.CsvDelimiter ?? ",";
                if (op == "parse") config["content"] = "{{$input.payload}}";
                else               config["filePath"] = slots.CsvFilePath ?? @"C:\data\input.csv";
            }
            else if (op == "generate")
            {
                config["delimiter"] = slots.CsvDelimiter ?? ",";
            }
            else // writeFile
            {
                // The write config names the target file and takes its content from the
                // '{{content}}' template.
                config["filePath"] = slots.CsvFilePath ?? @"C:\data\output.csv";
                config["content"]  = "{{content}}";
            }

            var label = op switch
            {
                "parseFile"  => "Parse CSV File",
                "writeFile"  => "Write CSV File",
                "generate"   => "Generate CSV",
                _            => "Parse CSV Stream"
            };

            return new FlowNode
            {
                Id = "csv-" + NewShortId(),
                Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = adaptor, Label = label, Config = config }
            };
        }

        /// <summary>
        /// Mirrors TryCreateCsvNode: same operation resolution, exact-case OutputType mapping,
        /// cloud choice and availability rules, using the Excel slots, 'excel' prefixes and
        /// 'excelCloud' adaptors. The differences are in config: there is no delimiter, and a
        /// generate node gets an empty config.
        /// </summary>
        private FlowNode TryCreateExcelNode(WorkflowSlots slots, int x, int y)
        {
            var op = slots.ExcelOperation;

            // Legacy: infer op from OutputType if ExcelOperation not set
            if (op is null)
            {
                // As in the CSV helper, only exact-case OutputType names map here. Anything else
                // yields null because ExcelOperation is null in this block.
                op = slots.OutputType switch
                {
                    "excelParseFile"  => "parseFile",
                    "excelWriteFile"  => "writeFile",
                    "excelGenerate"   => "generate",
                    "excelParse"      => "parse",
                    _ when string.IsNullOrEmpty(slots.ExcelOperation) => null,
                    _                 => "parse"
                };
            }

            // Also handle legacy OutputType override when ExcelOperation wasn't set
            if (op is null &&
                !string.Equals(slots.OutputType, "excelParse", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(slots.OutputType, "excelGenerate", StringComparison.OrdinalIgnoreCase))
                return null;

            // Reached with a null op only for a differently cased 'excelParse' or 'excelGenerate'
            // OutputType, which is then treated as 'parse'.
            if (op is null) op = "parse";

            // The cloud family is chosen for parse or generate when ExcelUseCloud is 'true' in any
            // case, or when excelCloud.parse is the only parse adaptor available. The file
            // operations stay local.
            bool useCloud = (op == "parse" || op == "generate") &&
                            string.Equals(slots.ExcelUseCloud, "true", StringComparison.OrdinalIgnoreCase);
            if (!useCloud && (op == "parse" || op == "generate") && CanUseNode("excelCloud.parse") && !CanUseNode("excel.parse"))
                useCloud = true;
            if (op == "parseFile" || op == "writeFile")
                useCloud = false;

            var prefix = useCloud ? "excelCloud" : "excel";
            var adaptor = op switch
            {
                "parseFile"     => "excel.parseFile",
                "writeFile"     => "excel.writeFile",
                "generate"      => prefix + ".generate",
                _               => prefix + ".parse"   // "parse"
            };
            // An unavailable resolved adaptor gives no Excel node. Nothing falls back to the other
            // family.
            if (!CanUseNode(adaptor)) return null;

            var config = new Dictionary<string, object>();
            // Both parse forms assume a header row. The stream parse reads the payload template,
            // while the file parse reads ExcelFilePath or a sample path.
            if (op == "parse" || op == "parseFile")
            {
                config["hasHeaderRow"] = "true";
                if (op == "parse") config["content"] = "{{$input.payload}}";
                else               config["filePath"] = slots.ExcelFilePath ?? @"C:\data\input.xlsx";
            }
            else if (op == "writeFile")
            {
                config["filePath"] = slots.ExcelFilePath ?? @"C:\data\output.xlsx";
                config["content"]  = "{{content}}";
            }

            var label = op switch
            {
                "parseFile"  => "Parse Excel File",
                "writeFile"  => "Write Excel File",
                "generate"   => "Generate Excel",
                _            => "Parse Excel Stream"
            };

            return new FlowNode
            {
                Id = "excel-" + NewShortId(),
                Type = "workflowNode",
                Position = new NodePosition { X = x, Y = y },
                Data = new NodeData { AdaptorId = adaptor, Label = label, Config = config }
            };
        }

        /// <summary>
        /// A set LoRaWanOperation wins. The OutputType switch only runs when that slot is null,
        /// because the switch expression binds tighter than ??. Any operation other than 'decode'
        /// or 'downlink', including unknown slot values, returns null.
        /// </summary>
        private FlowNode TryCreateLoRaWanNode(WorkflowSlots slots, int x, int y)
        {
            var op = slots.LoRaWanOperation ?? slots.OutputType switch
            {
                "lorawanDecode"   => "decode",
                "lorawanDownlink" => "downlink",
                _                 => null
            };
            if (op is null) return null;

            if (op == "decode")
            {
                if (!CanUseNode("lorawan.decode")) return null;
                // Decoding only needs a provider, which defaults to 'auto' so the payload format
                // is left for the adaptor to determine.
                return new FlowNode
                {
                    Id = "lorawan-decode-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "lorawan.decode",
                        Label = "Decode LoRaWAN Uplink",
                        Config = new Dictionary<string, object>
                        {
                            ["provider"] = slots.LoRaWanProvider ?? "auto"
                        }
                    }
                };
            }

            if (op == "downlink")
            {
                if (!CanUseNode("lorawan.downlink")) return null;
                // A downlink fixes the transport. Every other setting has a slot with a default:
                // application, device (an '{{deviceId}}' template), port '1', a sample payload
                // string and a cluster host.
                return new FlowNode
                {
                    Id = "lorawan-downlink-" + NewShortId(),
                    Type = "workflowNode",
                    Position = new NodePosition { X = x, Y = y },
                    Data = new NodeData
                    {
                        AdaptorId = "lorawan.downlink",
                        Label = "Send LoRaWAN Downlink",
                        Config = new Dictionary<string, object>
                        {
                            ["provider"]        = slots.LoRaWanProvider ?? "ttn",
                            ["transport"]       = "ttnHttp",
                            ["applicationId"]   = slots.LoRaWanApplicationId ?? "my-app",
                            ["deviceId"]        = slots.LoRaWanDeviceId ?? "{{deviceId}}",
                            ["devEui"]          = slots.LoRaWanDevEui ?? "",
                            ["fPort"]           = slots.LoRaWanFPort ?? "1",
                            ["payload"]         = slots.LoRaWanPayload ?? "010203",
                            ["clusterHost"]     = slots.LoRaWanClusterHost ?? "eu1.cloud.thethings.network"
                        }
                    }
                };
            }

            return null;
        }

        /// <summary>
        /// The edge Id is 'e-' plus at most eight characters from each end. For example, source
        /// 'manual-1a2b3c4d' and target 'output-9f8e7d6c' give 'e-manual-1-output-9'. Math.Min
        /// keeps ids shorter than eight characters whole. The handles default to 'output-right' and
        /// 'input-left', and Style stays null without a color. A null source or target throws.
        /// </summary>
        private static FlowEdge CreateEdge(string source, string target, string sourceHandle = null, string color = null) => new()
        {
            Id = "e-" + source[..Math.Min(8, source.Length)] + "-" + target[..Math.Min(8, target.Length)],
            Source = source, Target = target,
            SourceHandle = sourceHandle ?? "output-right", TargetHandle = "input-left",
            Animated = false,
            Style = color is not null ? new EdgeStyle { Stroke = color } : null
        };

        /// <summary>
        /// The 'N' format gives 32 hex digits with no hyphens, and the first eight are kept, for
        /// example '3f2a9c1b'. This is the random part appended to every node Id prefix in this
        /// class.
        /// </summary>
        private static string NewShortId() => Guid.NewGuid().ToString("N")[..8];

        /// <summary>
        /// Produces the JSON id-filter array used by the CAN trigger and receive nodes. A blank or
        /// whitespace id gives '[]'. Both '0x100' and '256' give an id of 256, so the result is
        /// '[{"id":256,"mask":2047}]'.
        /// </summary>
        private static string BuildCanBusIdFilters(string? canId)
        {
            if (string.IsNullOrWhiteSpace(canId)) return "[]";

            var trimmed = canId.Trim();
            // Only a '0x' or '0X' prefix selects hex parsing. Other text goes through uint.Parse,
            // so non-numeric or out-of-range input throws instead of producing a filter.
            uint value = trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToUInt32(trimmed[2..], 16)
                : uint.Parse(trimmed);
            // The mask is written into the JSON as the decimal 2047, the value with the eleven
            // lowest bits set.
            const uint mask = 0x7FF;

            return $"[{{\"id\":{value},\"mask\":{mask}}}]";
        }

        /// <summary>
        /// Keeps labels short. A null or empty URL gives 'WebSocket', even for the GraphQL labels.
        /// A URL longer than 32 characters keeps its first 29 plus an ellipsis, so a 40-character
        /// URL becomes 30 characters. URLs of 32 characters or fewer are returned unchanged.
        /// </summary>
        private static string TruncateUrl(string? url) =>
            string.IsNullOrEmpty(url) ? "WebSocket" :
            url.Length > 32 ? url[..29] + "…" : url;

        /// <summary>True when the detected output type should produce a BACnet adaptor node.</summary>
        private static bool IsBacnetOutput(string? outputType)
            => outputType is "bacnetRead" or "bacnetWrite";

        /// <summary>True when the session signals a local LLM (no cloud API key needed).</summary>
        private static bool IsLocalLlm(WorkflowSlots slots)
            => slots.OutputType == "llmLocal"
               || string.Equals(slots.AIModel, "ollama", StringComparison.OrdinalIgnoreCase)
               || string.Equals(slots.AIModel, "local", StringComparison.OrdinalIgnoreCase);
    }
}
