/*
 * Turns extracted workflow slots into a list of workflow node type identifiers using fixed rules,
 * and clears slot values whose node types are blocked. DiscoverRequiredNodeTypes runs its
 * detectors in a set order: trigger, primary source, AI, unit, geo, SLA, XML, CSV, Excel, LoRaWAN,
 * condition and logger, barcode parse, then output. It then removes case-insensitive duplicates.
 * The OutputTypeToNode map is shared: discovery uses it to resolve the output node, and
 * ClearSlotSignalsForNodeTypes uses it to null an OutputType whose mapped node is blocked.
 * ClearSlotSignalsForNodeTypes changes the slots object in place, nulling or resetting the fields
 * the discovery methods read for each blocked type, so discovery should run on the slots after
 * clearing.
 */
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Deployment;

/// <summary>
/// Discovers Workflow Studio node types from extracted <see cref="WorkflowSlots"/> (deterministic, no LLM).
/// </summary>
public static class WorkflowSlotNodePlanner
{
    /// <summary>
    /// Maps short OutputType values to node type identifiers, with case-insensitive keys. Several
    /// keys share one node: "http" and "webhook" both give http.postRequest, and both circuit
    /// breaker record keys give circuitBreaker.recordResult. An OutputType that contains a dot
    /// never reaches this map during discovery, because it is used as the node type itself.
    /// </summary>
    private static readonly Dictionary<string, string> OutputTypeToNode = new(StringComparer.OrdinalIgnoreCase)
    {
        ["database"] = "automation.databaseWrite",
        ["http"] = "http.postRequest",
        ["webhook"] = "http.postRequest",
        ["sftp"] = "sftp.sftpWrite",
        ["file"] = "filesystem.writeFile",
        ["slack"] = "slack.postMessage",
        ["salesforceLead"] = "salesforce.createLead",
        ["salesforceCase"] = "salesforce.createCase",
        ["salesforceUpdate"] = "salesforce.updateRecord",
        ["serviceNowCreateIncident"] = "serviceNow.createIncident",
        ["serviceNowUpdateIncident"] = "serviceNow.updateIncident",
        ["serviceNowGetIncident"] = "serviceNow.getIncident",
        ["serviceNowCreateChange"] = "serviceNow.createChangeRequest",
        ["serviceNowAddWorkNote"] = "serviceNow.addWorkNote",
        ["hubspotContact"] = "hubspot.createContact",
        ["hubspotDeal"] = "hubspot.createDeal",
        ["hubspotUpdateContact"] = "hubspot.updateContact",
        ["stripePaymentIntent"] = "stripe.createPaymentIntent",
        ["stripeCustomer"] = "stripe.createCustomer",
        ["stripeRefund"] = "stripe.refundPayment",
        ["redisGet"] = "redis.get",
        ["redisSet"] = "redis.set",
        ["redisDelete"] = "redis.delete",
        ["redisPublish"] = "redis.publish",
        ["prometheusScrape"] = "prometheus.scrapeMetrics",
        ["prometheusQueryPromQL"] = "prometheus.queryPromQL",
        ["influxWrite"] = "influxdb.writePoint",
        ["influxQueryFlux"] = "influxdb.queryFlux",
        ["kafkaProduce"] = "kafka.produce",
        ["kafkaConsume"] = "kafka.consume",
        ["kafkaCreateTopic"] = "kafka.createTopic",
        ["elasticIndex"] = "elastic.indexDocument",
        ["elasticSearch"] = "elastic.searchDocuments",
        ["elasticHealth"] = "elastic.healthCheck",
        ["openSearchIndex"] = "openSearch.indexDocument",
        ["openSearchSearch"] = "openSearch.searchDocuments",
        ["openSearchHealth"] = "openSearch.getClusterHealth",
        ["canBusSend"] = "canBus.send",
        ["canBusReceive"] = "canBus.receive",
        ["canBusDecode"] = "canBus.decode",
        ["rabbitMqPublish"] = "rabbitmq.publish",
        ["rabbitMqConsume"] = "rabbitmq.consume",
        ["opcUaRead"] = "opcUa.read",
        ["opcUaWrite"] = "opcUa.write",
        ["opcUaBrowse"] = "opcUa.browse",
        ["bacnetRead"] = "bacnet.readProperty",
        ["bacnetWrite"] = "bacnet.writeProperty",
        ["graphqlRequest"] = "graphql.request",
        ["grpcCall"] = "grpc.call",
        ["cryptoHash"] = "crypto.hash",
        ["cryptoHmac"] = "crypto.hmac",
        ["cryptoEncrypt"] = "crypto.encrypt",
        ["cryptoDecrypt"] = "crypto.decrypt",
        ["jwtSign"] = "jwt.sign",
        ["jwtVerify"] = "jwt.verify",
        ["circuitBreakerGuard"] = "circuitBreaker.guard",
        ["circuitBreakerRecordSuccess"] = "circuitBreaker.recordResult",
        ["circuitBreakerRecordFailure"] = "circuitBreaker.recordResult",
        ["websocketSend"] = "wsClient.sendMessage",
        ["websocketFetch"] = "wsClient.fetchMessages",
        ["mqttPublish"] = "mqtt.publish",
        ["commandLine"] = "commandLine.executeCommand",
        ["script"] = "script.execute",
        ["barcode"] = "barcode.barcodeRead",
        ["llmLocal"] = "llmLocal.generate",
        ["ssh"] = "ssh.sshCommand",
        ["telegram"] = "telegram.telegramSendMessage",
        ["googleSheetsAppend"] = "googleSheets.sheetsAppend",
        ["googleSheetsRead"] = "googleSheets.sheetsRead",
        ["jira"] = "ticketing.jiraCreateIssue",
        ["github"] = "ticketing.githubCreateIssue",
        ["grafana"] = "grafana.grafanaPushMetrics",
        ["geoDistance"] = "geo.distance",
        ["geoGeofence"] = "geo.geofence",
        ["slaStartTimer"] = "sla.startTimer",
        ["slaCheckTimer"] = "sla.checkTimer",
        ["slaEscalateTimer"] = "sla.escalateTimer",
        ["xmlParse"] = "xml.parse",
        ["csvParse"] = "csvCloud.parse",
        ["csvGenerate"] = "csvCloud.generate",
        ["csvParseFile"] = "csv.parseFile",
        ["csvWriteFile"] = "csv.writeFile",
        ["excelParse"] = "excelCloud.parse",
        ["excelGenerate"] = "excelCloud.generate",
        ["excelParseFile"] = "excel.parseFile",
        ["excelWriteFile"] = "excel.writeFile",
        ["lorawanDecode"] = "lorawan.decode",
        ["lorawanDownlink"] = "lorawan.downlink",
        ["awsS3Put"] = "aws.s3PutObject",
        ["awsSnsPublish"] = "aws.snsPublish",
        ["awsSqsSend"] = "aws.sqsSendMessage",
        ["awsLambdaInvoke"] = "aws.lambdaInvoke",
        ["speechTranscribe"] = "speech.transcribe",
        ["speechSynthesize"] = "speech.synthesize",
        ["memoryVault"] = "memoryVault.chat"
    };

    /// <summary>Returns ordered, deduplicated node types for <c>Plan.NodeTypes</c>.</summary>
    public static IReadOnlyList<string> DiscoverRequiredNodeTypes(WorkflowSlots slots)
    {
        // Nodes are appended in a fixed order, so triggers come before sources, processing steps
        // and the output. The same node can be produced by more than one detector, and the final
        // Distinct keeps one copy.
        var nodes = new List<string>();

        // DiscoverTriggerTypes always yields exactly one value, so the list always has a trigger,
        // trigger.manual if nothing else matches.
        foreach (var trigger in DiscoverTriggerTypes(slots))
            nodes.Add(trigger);

        // At most one source node is added, chosen by the first matching check in
        // DiscoverPrimarySourceType.
        var sourceNode = DiscoverPrimarySourceType(slots);
        if (sourceNode is not null)
            nodes.Add(sourceNode);

        // Adds zero or one AI node; the MCP branch and the plain model branch never both yield.
        foreach (var ai in DiscoverAiNodes(slots))
            nodes.Add(ai);

        // Each of the following TryGet detectors returns at most one node, or null when its slots
        // are absent or unrecognized.
        var unitNode = TryGetUnitNodeType(slots);
        if (unitNode is not null)
            nodes.Add(unitNode);

        var geoNode = TryGetGeoNodeType(slots);
        if (geoNode is not null)
            nodes.Add(geoNode);

        var slaNode = TryGetSlaNodeType(slots);
        if (slaNode is not null)
            nodes.Add(slaNode);

        var xmlNode = TryGetXmlNodeType(slots);
        if (xmlNode is not null)
            nodes.Add(xmlNode);

        var csvNode = TryGetCsvNodeType(slots);
        if (csvNode is not null)
            nodes.Add(csvNode);

        var excelNode = TryGetExcelNodeType(slots);
        if (excelNode is not null)
            nodes.Add(excelNode);

        var lorawanNode = TryGetLoRaWanNodeType(slots);
        if (lorawanNode is not null)
            nodes.Add(lorawanNode);

        // Any non-empty ConditionValue adds two nodes together, the condition and the data logger,
        // in that order.
        if (!string.IsNullOrEmpty(slots.ConditionValue))
        {
            nodes.Add("automation.condition");
            nodes.Add("automation.dataLogger");
        }

        // This check is case-sensitive, unlike the map lookup. With OutputType "barcode", the
        // parse node is added here and barcode.barcodeRead is added later as the output, so parse
        // comes first in the list.
        if (slots.OutputType == "barcode" || !string.IsNullOrEmpty(slots.BarcodePort))
            nodes.Add("barcode.barcodeParse");

        // The three circuit breaker output values replace the single output node with a guard, an
        // http.request and a recordResult, in that order. These values are never looked up in
        // OutputTypeToNode here.
        if (IsCircuitBreakerOutput(slots.OutputType))
        {
            nodes.Add("circuitBreaker.guard");
            nodes.Add("http.request");
            nodes.Add("circuitBreaker.recordResult");
        }
        else
        {
            // Returns null for an empty OutputType or an unknown short value, so no output node is
            // added.
            var outputNode = DiscoverOutputNodeType(slots);
            if (outputNode is not null)
                nodes.Add(outputNode);
        }

        // Collapses duplicates case-insensitively. For example, TriggerType "mqttEvent" with
        // MqttHost and MqttTopic set gives trigger.mqtt from both the trigger and the source, and
        // only one copy is kept.
        return nodes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Implemented as an iterator, so the switch runs only when the caller enumerates it.
    /// </summary>
    private static IEnumerable<string> DiscoverTriggerTypes(WorkflowSlots slots)
    {
        // The named trigger patterns are matched case-sensitively and win over schedule fields.
        // TriggerType "kafkaEvent" with a CronExpression still gives trigger.kafka. A null or
        // unknown TriggerType falls to the schedule check: any non-empty CronExpression,
        // IntervalSeconds or ScheduleTime gives trigger.cron, and otherwise the result is
        // trigger.manual.
        var trigger = slots.TriggerType switch
        {
            "stripeWebhook" => "stripe.webhookEvent",
            "prometheusAlert" => "prometheus.alertTrigger",
            "kafkaEvent" => "trigger.kafka",
            "elasticScheduleSearch" => "elastic.scheduleSearch",
            "elasticNewDocument" => "elastic.newDocumentDetected",
            "openSearchScheduleSearch" => "openSearch.scheduleSearch",
            "openSearchNewDocument" => "openSearch.newDocumentsDetected",
            "openSearchAlert" => "openSearch.alertTrigger",
            "canBusMessageReceived" => "canBus.messageReceived",
            "lorawanEvent" => "trigger.lorawan",
            "rabbitMqEvent" => "trigger.rabbitmq",
            "grpcEvent" => "trigger.grpc",
            "mqttEvent" => "trigger.mqtt",
            "fileChangeEvent" => "trigger.fileChanged",
            "gpioEvent" => "gpio.edge",
            _ when !string.IsNullOrEmpty(slots.CronExpression)
                || !string.IsNullOrEmpty(slots.IntervalSeconds)
                || !string.IsNullOrEmpty(slots.ScheduleTime) => "trigger.cron",
            _ => "trigger.manual"
        };

        yield return trigger;
    }

    /// <summary>
    /// Checks run from top to bottom and the first match returns, which sets the priority. If both
    /// ModbusHost and S7Host are set, only modbusTcp.request is chosen. Returning null means the
    /// workflow has no source node.
    /// </summary>
    private static string? DiscoverPrimarySourceType(WorkflowSlots slots)
    {
        if (!string.IsNullOrEmpty(slots.ModbusHost))
            return "modbusTcp.request";

        if (!string.IsNullOrEmpty(slots.S7Host))
        {
            // Only an S7Operation of "write", in any case, selects the write tag node; null or any
            // other value reads.
            return string.Equals(slots.S7Operation, "write", StringComparison.OrdinalIgnoreCase)
                ? "s7.writeTag"
                : "s7.readTag";
        }

        // Both the flag and a non-empty location are required; the flag alone adds no weather
        // node.
        if (slots.UseWeatherSource && !string.IsNullOrEmpty(slots.WeatherLocation))
            return "weather.current";

        // Any one of the three signals is enough. OutputType "memoryVault" also maps to the same
        // node in OutputTypeToNode, so the output step produces a duplicate that Distinct removes.
        if (slots.UseMemoryVault
            || string.Equals(slots.OutputType, "memoryVault", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(slots.MemoryVaultFilePath))
        {
            return "memoryVault.chat";
        }

        if (!string.IsNullOrEmpty(slots.VisionImagePath))
            return "vision.ocr";

        // Requires the flag, an audio path and a transcribe intent. The SpeechOperation and
        // OutputType comparisons here are case-sensitive. Synthesis is never a source;
        // speechSynthesize only arrives through the output map.
        if (slots.UseSpeechSource && !string.IsNullOrEmpty(slots.SpeechAudioPath)
            && (slots.SpeechOperation == "transcribe" || slots.OutputType == "speechTranscribe"))
        {
            return "speech.transcribe";
        }

        // Device discovery needs only its flag and is checked before raw receive. If both Matter
        // flags are set, only discovery is chosen.
        if (slots.UseMatterDiscover)
            return "matter.discoverDevices";

        if (slots.UseMatterSource && !string.IsNullOrEmpty(slots.MatterAddress))
            return "matter.receiveRaw";

        if (slots.UseZigbeeSource && !string.IsNullOrEmpty(slots.ZigbeeDeviceName))
            return "zigbee.readSensor";

        // Both host and topic must be set. When TriggerType is "mqttEvent", the source duplicates
        // the trigger node and is deduplicated later. Otherwise the broker is read through a
        // subscribe node.
        if (!string.IsNullOrEmpty(slots.MqttHost) && !string.IsNullOrEmpty(slots.MqttTopic))
        {
            return string.Equals(slots.TriggerType, "mqttEvent", StringComparison.OrdinalIgnoreCase)
                ? "trigger.mqtt"
                : "mqtt.subscribe";
        }

        if (!string.IsNullOrEmpty(slots.OpcUaEndpointUrl))
        {
            // Exact-case match on OpcUaOperation; null or any other value, such as "Write", falls
            // back to read.
            return slots.OpcUaOperation switch
            {
                "write" => "opcUa.write",
                "browse" => "opcUa.browse",
                _ => "opcUa.read"
            };
        }

        if (!string.IsNullOrEmpty(slots.BacnetIpAddress))
        {
            // Only "write", in any case, chooses writeProperty; every other value reads.
            return string.Equals(slots.BacnetOperation, "write", StringComparison.OrdinalIgnoreCase)
                ? "bacnet.writeProperty"
                : "bacnet.readProperty";
        }

        // Either an endpoint or the matching OutputType is enough. When OutputType is the trigger,
        // the output map yields the same node, which Distinct removes.
        if (!string.IsNullOrEmpty(slots.GraphQLEndpoint)
            || string.Equals(slots.OutputType, "graphqlRequest", StringComparison.OrdinalIgnoreCase))
        {
            return "graphql.request";
        }

        if (!string.IsNullOrEmpty(slots.GrpcEndpoint)
            || string.Equals(slots.OutputType, "grpcCall", StringComparison.OrdinalIgnoreCase))
        {
            return "grpc.call";
        }

        // A serial interface alone, or a port together with an operation, selects the serial bus
        // request. A port without an operation falls through to the plain serial read below.
        if (!string.IsNullOrEmpty(slots.SerialInterface)
            || (!string.IsNullOrEmpty(slots.SerialPort) && !string.IsNullOrEmpty(slots.SerialOperation)))
        {
            return "serialBus.request";
        }

        if (!string.IsNullOrEmpty(slots.SerialPort))
            return "filesystem.readSerial";

        // Only the "fetch" action adds a WebSocket source. Sending is expressed through OutputType
        // "websocketSend" and the output map.
        if (!string.IsNullOrEmpty(slots.WebSocketUrl)
            && string.Equals(slots.WebSocketAction, "fetch", StringComparison.OrdinalIgnoreCase))
        {
            return "wsClient.fetchMessages";
        }

        // SFTP is read as a source only when no OutputType is set at all. With OutputType "sftp",
        // the host feeds the sftp.sftpWrite output instead.
        if (!string.IsNullOrEmpty(slots.SftpHost) && string.IsNullOrEmpty(slots.OutputType))
            return "sftp.sftpRead";

        // These two triggers also act as sources, but only when no earlier check matched. The node
        // equals the trigger node, so deduplication keeps one.
        if (string.Equals(slots.TriggerType, "gpioEvent", StringComparison.OrdinalIgnoreCase))
            return "gpio.edge";

        if (string.Equals(slots.TriggerType, "fileChangeEvent", StringComparison.OrdinalIgnoreCase))
            return "trigger.fileChanged";

        // FolderPath counts as a local file source unless it starts with /services/ or /api/, or
        // the output is one of the cloud-only types. FolderPath "/api/orders" or OutputType
        // "slack" therefore yields no source node.
        if (!string.IsNullOrEmpty(slots.FolderPath)
            && !LooksLikeUrlPath(slots.FolderPath)
            && !IsCloudOnlyOutput(slots.OutputType))
        {
            return "filesystem.readFile";
        }

        return null;
    }

    /// <summary>
    /// Geofence is checked first, so slots naming both geofence and distance give only
    /// geo.geofence. Operation names compare case-insensitively.
    /// </summary>
    private static string? TryGetGeoNodeType(WorkflowSlots slots)
    {
        if (string.Equals(slots.GeoOperation, "geofence", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slots.OutputType, "geoGeofence", StringComparison.OrdinalIgnoreCase))
        {
            return "geo.geofence";
        }

        if (string.Equals(slots.GeoOperation, "distance", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slots.OutputType, "geoDistance", StringComparison.OrdinalIgnoreCase))
        {
            return "geo.distance";
        }

        return null;
    }

    /// <summary>
    /// Priority is escalate, then check, then start, so only one SLA node is ever emitted even if
    /// several signals are present.
    /// </summary>
    private static string? TryGetSlaNodeType(WorkflowSlots slots)
    {
        if (string.Equals(slots.SlaOperation, "escalateTimer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slots.OutputType, "slaEscalateTimer", StringComparison.OrdinalIgnoreCase))
        {
            return "sla.escalateTimer";
        }

        if (string.Equals(slots.SlaOperation, "checkTimer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slots.OutputType, "slaCheckTimer", StringComparison.OrdinalIgnoreCase))
        {
            return "sla.checkTimer";
        }

        if (string.Equals(slots.SlaOperation, "startTimer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slots.OutputType, "slaStartTimer", StringComparison.OrdinalIgnoreCase))
        {
            return "sla.startTimer";
        }

        return null;
    }

    /// <summary>
    /// Either an XPath value or OutputType "xmlParse" is enough to add the XML parse node.
    /// </summary>
    private static string? TryGetXmlNodeType(WorkflowSlots slots)
    {
        if (string.Equals(slots.OutputType, "xmlParse", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(slots.XmlXpath))
        {
            return "xml.parse";
        }

        return null;
    }

    private static string? TryGetCsvNodeType(WorkflowSlots slots)
    {
        // The switch binds tighter than ??, so an explicit CsvOperation wins. OutputType is
        // translated only when CsvOperation is null. OutputType values are matched
        // case-sensitively, and unknown ones give null.
        var op = slots.CsvOperation ?? slots.OutputType switch
        {
            "csvParseFile" => "parseFile",
            "csvWriteFile" => "writeFile",
            "csvGenerate" => "generate",
            "csvParse" => "parse",
            _ => null
        };

        // File operations ignore CsvUseCloud. Any other operation text, even an unknown one,
        // becomes generate or parse. CsvUseCloud is a string and only "true", in any case, selects
        // the cloud variant. For example, CsvOperation "merge" with CsvUseCloud "TRUE" gives
        // csvCloud.parse. With OutputType "csvParse" and no cloud flag this returns csv.parse,
        // while the output lookup separately adds csvCloud.parse from the map.
        return op switch
        {
            null => null,
            "parseFile" => "csv.parseFile",
            "writeFile" => "csv.writeFile",
            _ => string.Equals(slots.CsvUseCloud, "true", StringComparison.OrdinalIgnoreCase)
                ? (op == "generate" ? "csvCloud.generate" : "csvCloud.parse")
                : (op == "generate" ? "csv.generate" : "csv.parse")
        };
    }

    private static string? TryGetExcelNodeType(WorkflowSlots slots)
    {
        // Same resolution as the CSV detector: ExcelOperation wins over OutputType, and OutputType
        // values are matched case-sensitively.
        var op = slots.ExcelOperation ?? slots.OutputType switch
        {
            "excelParseFile" => "parseFile",
            "excelWriteFile" => "writeFile",
            "excelGenerate" => "generate",
            "excelParse" => "parse",
            _ => null
        };

        // File operations ignore ExcelUseCloud. Any other operation becomes generate, or parse if
        // it is not "generate". The cloud variant requires ExcelUseCloud to equal "true" in any
        // case.
        return op switch
        {
            null => null,
            "parseFile" => "excel.parseFile",
            "writeFile" => "excel.writeFile",
            _ => string.Equals(slots.ExcelUseCloud, "true", StringComparison.OrdinalIgnoreCase)
                ? (op == "generate" ? "excelCloud.generate" : "excelCloud.parse")
                : (op == "generate" ? "excel.generate" : "excel.parse")
        };
    }

    private static string? TryGetLoRaWanNodeType(WorkflowSlots slots)
    {
        // LoRaWanOperation wins over OutputType, and OutputType is translated only when the
        // operation is null.
        var op = slots.LoRaWanOperation ?? slots.OutputType switch
        {
            "lorawanDecode" => "decode",
            "lorawanDownlink" => "downlink",
            _ => null
        };

        // Unlike CSV and Excel, an unrecognized operation gives null rather than a default node.
        // Matching is case-sensitive, so "Decode" gives nothing.
        return op switch
        {
            "decode" => "lorawan.decode",
            "downlink" => "lorawan.downlink",
            _ => null
        };
    }

    private static IEnumerable<string> DiscoverAiNodes(WorkflowSlots slots)
    {
        // A stdio command or an SSE URL switches to MCP mode. A named tool gives the single-tool
        // node. Otherwise an AI model gives the agent node, and with neither the result is the
        // generic tools node.
        if (!string.IsNullOrEmpty(slots.McpCommand) || !string.IsNullOrEmpty(slots.McpSseUrl))
        {
            if (!string.IsNullOrEmpty(slots.McpToolName))
                yield return "ai.mcpTool";
            else if (!string.IsNullOrEmpty(slots.AIModel))
                yield return "ai.aiAgent";
            else
                yield return "ai.mcpTools";
            // Stops here so an MCP setup never also emits an llmCall or llmLocal node for the same
            // AIModel.
            yield break;
        }

        if (string.IsNullOrEmpty(slots.AIModel))
            yield break;

        // With no MCP signals, an AIModel is required. "ollama" or "local", or OutputType
        // "llmLocal", chooses the local generator; any other model gives ai.llmCall.
        yield return IsLocalLlm(slots) ? "llmLocal.generate" : "ai.llmCall";
    }

    private static string? DiscoverOutputNodeType(WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.OutputType))
            return null;

        // A dotted OutputType such as "kafka.produce" is taken as a node type verbatim, with no
        // check against the map. A short value such as "kafkaProduce" goes through the map.
        if (slots.OutputType.Contains('.', StringComparison.Ordinal))
            return slots.OutputType;

        return OutputTypeToNode.TryGetValue(slots.OutputType, out var node) ? node : null;
    }

    private static string? TryGetUnitNodeType(WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.UnitConvertKind))
            return null;

        // Matches case-sensitively against six known kinds; any other non-empty value gives no
        // unit node.
        return slots.UnitConvertKind switch
        {
            "convertTemperature" => "unit.convertTemperature",
            "convertPressure" => "unit.convertPressure",
            "convertWeight" => "unit.convertWeight",
            "convertLength" => "unit.convertLength",
            "convertVolume" => "unit.convertVolume",
            "customFormula" => "unit.customFormula",
            _ => null
        };
    }

    /// <summary>
    /// Only these two prefixes count as URL-like, compared case-insensitively; full URLs with a
    /// scheme do not match.
    /// </summary>
    private static bool LooksLikeUrlPath(string path) =>
        path.StartsWith("/services/", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The pattern match is case-sensitive and covers exactly seven output values. It decides only
    /// whether FolderPath is read as a local file source.
    /// </summary>
    private static bool IsCloudOnlyOutput(string? outputType) =>
        outputType is "slack" or "http" or "webhook" or "telegram" or "salesforceLead" or "salesforceCase" or "hubspotContact";

    /// <summary>
    /// Case-sensitive, so "CircuitBreakerGuard" misses this branch. It is then resolved through the
    /// case-insensitive map to a single circuitBreaker.guard node.
    /// </summary>
    private static bool IsCircuitBreakerOutput(string? outputType) =>
        outputType is "circuitBreakerGuard" or "circuitBreakerRecordSuccess" or "circuitBreakerRecordFailure";

    /// <summary>
    /// Used only when clearing speech signals, to decide whether OutputType also goes.
    /// </summary>
    private static bool IsSpeechOutput(string? outputType) =>
        outputType is "speechTranscribe" or "speechSynthesize";

    /// <summary>
    /// Shared by discovery and clearing. During clearing it is evaluated after OutputType may
    /// already have been nulled, so there only the AIModel checks can still be true.
    /// </summary>
    private static bool IsLocalLlm(WorkflowSlots slots) =>
        string.Equals(slots.OutputType, "llmLocal", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(slots.AIModel, "ollama", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(slots.AIModel, "local", StringComparison.OrdinalIgnoreCase);

    /// <summary>Clears slot signals that reference node types blocked by policy.</summary>
    public static void ClearSlotSignalsForNodeTypes(WorkflowSlots slots, IEnumerable<string> blockedNodeTypes)
    {
        // Each blocked type first clears its own slot group through the switch, which matches
        // exact case. It then goes through the two generic OutputType checks, so a type with no
        // case here is still removed when OutputType names it.
        foreach (var blocked in blockedNodeTypes)
        {
            switch (blocked)
            {
                case "modbusTcp.request":
                    // The chained assignment sets every listed Modbus field to null in one
                    // statement.
                    slots.ModbusHost = slots.ModbusPort = slots.ModbusUnitId =
                        slots.ModbusOperation = slots.ModbusStartAddress = slots.ModbusCount = null;
                    break;
                case "s7.readTag":
                case "s7.writeTag":
                    slots.S7Host = slots.S7Address = slots.S7Operation = slots.S7WriteValue = null;
                    break;
                case "weather.current":
                    slots.UseWeatherSource = false;
                    slots.WeatherLocation = null;
                    break;
                case "memoryVault.chat":
                    slots.UseMemoryVault = false;
                    slots.MemoryVaultFilePath = null;
                    // OutputType is cleared only when it names memory vault itself, so an
                    // unrelated output survives.
                    if (string.Equals(slots.OutputType, "memoryVault", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "vision.ocr":
                    slots.VisionImagePath = null;
                    break;
                case "speech.transcribe":
                case "speech.synthesize":
                    // Blocking either speech node clears the whole speech group, because both
                    // share the same fields.
                    slots.UseSpeechSource = false;
                    slots.SpeechAudioPath = slots.SpeechText = slots.SpeechLanguage = slots.SpeechVoiceGender =
                        slots.SpeechOutputPath = slots.SpeechOperation = null;
                    if (IsSpeechOutput(slots.OutputType))
                        slots.OutputType = null;
                    break;
                case "zigbee.readSensor":
                    slots.UseZigbeeSource = false;
                    slots.ZigbeeDeviceName = slots.ZigbeeValueField = null;
                    break;
                case "matter.discoverDevices":
                    slots.UseMatterDiscover = false;
                    break;
                case "matter.receiveRaw":
                case "matter.sendRaw":
                    slots.UseMatterSource = false;
                    slots.MatterAddress = slots.MatterPort = slots.MatterInstanceName = null;
                    break;
                // A blocked subscribe leaves the MQTT connection fields in place when the trigger
                // is "mqttEvent", since the trigger still needs them. Blocking publish always
                // clears them. For example, blocking mqtt.subscribe with TriggerType "mqttEvent"
                // keeps MqttHost and MqttTopic.
                case "mqtt.subscribe":
                case "mqtt.publish":
                    if (blocked == "mqtt.publish" || slots.TriggerType != "mqttEvent")
                        slots.MqttHost = slots.MqttPort = slots.MqttTopic = slots.MqttPayload = null;
                    if (string.Equals(slots.OutputType, "mqttPublish", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                // Nulling TriggerType makes DiscoverTriggerTypes fall back to cron or manual. Host
                // and topic go too, so the MQTT source check no longer matches, while MqttPayload
                // is left as is.
                case "trigger.mqtt":
                    slots.TriggerType = null;
                    slots.MqttHost = slots.MqttPort = slots.MqttTopic = null;
                    break;
                // Each trigger case below nulls TriggerType, so discovery falls back to a schedule
                // or manual trigger, and also clears that trigger's connection fields.
                case "trigger.kafka":
                    slots.TriggerType = null;
                    slots.KafkaBootstrapServers = slots.KafkaTopic = slots.KafkaGroupId = null;
                    break;
                case "trigger.lorawan":
                    slots.TriggerType = null;
                    slots.LoRaWanApplicationId = slots.LoRaWanMqttHost = slots.LoRaWanProvider = null;
                    break;
                case "trigger.rabbitmq":
                    slots.TriggerType = null;
                    slots.RabbitMqHost = slots.RabbitMqPort = slots.RabbitMqQueue = null;
                    break;
                case "trigger.grpc":
                    slots.TriggerType = null;
                    break;
                // Clearing FolderPath here also removes the filesystem.readFile source that the
                // same folder would otherwise produce.
                case "trigger.fileChanged":
                    slots.TriggerType = null;
                    slots.FolderPath = slots.FileFilter = slots.FileChangeType = null;
                    break;
                case "gpio.edge":
                    slots.TriggerType = null;
                    slots.GpioPin = slots.GpioEdge = slots.GpioPullMode = slots.GpioDebounceMs = null;
                    break;
                // GeoOperation is reset whatever it held, so blocking distance also drops a
                // geofence operation value.
                case "geo.distance":
                    slots.GeoOperation = null;
                    slots.GeoLat1 = slots.GeoLon1 = slots.GeoLat2 = slots.GeoLon2 = slots.GeoDistanceUnit = null;
                    if (string.Equals(slots.OutputType, "geoDistance", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "geo.geofence":
                    slots.GeoOperation = null;
                    slots.GeoLat = slots.GeoLon = slots.GeoCenterLat = slots.GeoCenterLon = slots.GeoRadiusMeters = null;
                    if (string.Equals(slots.OutputType, "geoGeofence", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                // SlaEscalateTo is shared by start and escalate, so blocking either one clears it.
                case "sla.startTimer":
                    slots.SlaOperation = null;
                    slots.SlaEntityId = slots.SlaDurationMinutes = slots.SlaEscalateTo = null;
                    if (string.Equals(slots.OutputType, "slaStartTimer", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "sla.checkTimer":
                    slots.SlaOperation = null;
                    slots.SlaDeadline = slots.SlaAutoEscalate = null;
                    if (string.Equals(slots.OutputType, "slaCheckTimer", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "sla.escalateTimer":
                    slots.SlaOperation = null;
                    slots.SlaEscalateTo = slots.SlaReason = null;
                    if (string.Equals(slots.OutputType, "slaEscalateTimer", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "xml.parse":
                    slots.XmlText = slots.XmlXpath = slots.XmlResultField = slots.XmlMultiple = slots.XmlNamespaces = null;
                    if (string.Equals(slots.OutputType, "xmlParse", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                // Plain and cloud variants share one clearing branch; CsvUseCloud is left as it
                // is.
                case "csv.parse":
                case "csvCloud.parse":
                    slots.CsvOperation = null;
                    slots.CsvDelimiter = null;
                    if (string.Equals(slots.OutputType, "csvParse", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "csv.generate":
                case "csvCloud.generate":
                    slots.CsvOperation = null;
                    slots.CsvDelimiter = null;
                    if (string.Equals(slots.OutputType, "csvGenerate", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "csv.parseFile":
                    slots.CsvOperation = null;
                    slots.CsvFilePath = null;
                    if (string.Equals(slots.OutputType, "csvParseFile", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "csv.writeFile":
                    slots.CsvOperation = null;
                    slots.CsvFilePath = null;
                    if (string.Equals(slots.OutputType, "csvWriteFile", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "excel.parse":
                case "excelCloud.parse":
                    slots.ExcelOperation = null;
                    if (string.Equals(slots.OutputType, "excelParse", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "excel.generate":
                case "excelCloud.generate":
                    slots.ExcelOperation = null;
                    if (string.Equals(slots.OutputType, "excelGenerate", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "excel.parseFile":
                    slots.ExcelOperation = null;
                    slots.ExcelFilePath = null;
                    if (string.Equals(slots.OutputType, "excelParseFile", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "excel.writeFile":
                    slots.ExcelOperation = null;
                    slots.ExcelFilePath = null;
                    if (string.Equals(slots.OutputType, "excelWriteFile", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "lorawan.decode":
                    slots.LoRaWanOperation = null;
                    if (string.Equals(slots.OutputType, "lorawanDecode", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "lorawan.downlink":
                    slots.LoRaWanOperation = null;
                    slots.LoRaWanDeviceId = slots.LoRaWanDevEui = null;
                    slots.LoRaWanFPort = slots.LoRaWanPayload = null;
                    if (string.Equals(slots.OutputType, "lorawanDownlink", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                // No discovery method reads the AWS fields; AWS nodes come only from OutputType
                // through the map, so nulling OutputType is what removes them from the plan.
                case "aws.s3PutObject":
                    slots.AwsOperation = null;
                    slots.AwsBucketName = slots.AwsS3Key = slots.AwsS3Content = null;
                    if (string.Equals(slots.OutputType, "awsS3Put", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "aws.snsPublish":
                    slots.AwsOperation = null;
                    slots.AwsSnsTopicArn = slots.AwsSnsMessage = slots.AwsSnsSubject = null;
                    if (string.Equals(slots.OutputType, "awsSnsPublish", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "aws.sqsSendMessage":
                    slots.AwsOperation = null;
                    slots.AwsSqsQueueUrl = slots.AwsSqsMessage = null;
                    if (string.Equals(slots.OutputType, "awsSqsSend", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "aws.lambdaInvoke":
                    slots.AwsOperation = null;
                    slots.AwsLambdaFunctionName = slots.AwsLambdaPayload = null;
                    if (string.Equals(slots.OutputType, "awsLambdaInvoke", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "opcUa.read":
                case "opcUa.write":
                case "opcUa.browse":
                    // Blocking any one OPC UA operation clears the whole OPC UA group, since all
                    // three share the endpoint and node fields.
                    slots.OpcUaEndpointUrl = slots.OpcUaNodeId = slots.OpcUaOperation = slots.OpcUaWriteValue =
                        slots.OpcUaBrowseNodeId = slots.OpcUaUsername = slots.OpcUaSecurityMode = null;
                    if (IsOpcUaOutput(slots.OutputType))
                        slots.OutputType = null;
                    break;
                case "bacnet.readProperty":
                case "bacnet.writeProperty":
                    // The BACnet fields are cleared in three assignments that together cover the
                    // full group.
                    slots.BacnetIpAddress = slots.BacnetPort = slots.BacnetDeviceId = null;
                    slots.BacnetObjectType = slots.BacnetObjectInstance = slots.BacnetPropertyId = null;
                    slots.BacnetWriteValue = slots.BacnetOperation = slots.BacnetPriority = null;
                    if (IsBacnetOutput(slots.OutputType))
                        slots.OutputType = null;
                    break;
                case "serialBus.request":
                    // SerialPort is kept here. After blocking serialBus.request, a remaining
                    // SerialPort makes discovery pick filesystem.readSerial instead.
                    slots.SerialInterface = slots.SerialOperation = slots.SerialWriteData = slots.SerialReadMode = null;
                    break;
                case "filesystem.readSerial":
                    slots.SerialPort = slots.BaudRate = null;
                    break;
                case "filesystem.readFile":
                    slots.FolderPath = slots.FileFilter = null;
                    break;
                case "filesystem.writeFile":
                    if (string.Equals(slots.OutputType, "file", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    slots.OutputFilePath = null;
                    break;
                // OutputType is nulled first, so the IsLocalLlm check that follows depends only on
                // AIModel. For example, OutputType "llmLocal" with AIModel "gpt" keeps the model,
                // and discovery then yields ai.llmCall.
                case "llmLocal.generate":
                    if (string.Equals(slots.OutputType, "llmLocal", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    if (IsLocalLlm(slots))
                        slots.AIModel = slots.AIModelName = slots.LlmLocalEndpoint = null;
                    break;
                case "commandLine.executeCommand":
                    slots.CommandLineCommand = slots.CommandLineArguments = null;
                    if (string.Equals(slots.OutputType, "commandLine", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                case "script.execute":
                    slots.ScriptCode = slots.ScriptTimeoutSeconds = null;
                    if (string.Equals(slots.OutputType, "script", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
                // Both barcode nodes clear BarcodePort, which also stops the barcode.barcodeParse
                // signal in discovery.
                case "barcode.barcodeRead":
                case "barcode.barcodeParse":
                    slots.BarcodePort = null;
                    if (string.Equals(slots.OutputType, "barcode", StringComparison.OrdinalIgnoreCase))
                        slots.OutputType = null;
                    break;
            }

            // Catches every blocked type reached through the map, such as kafka.produce with
            // OutputType "kafkaProduce". The empty-string fallback avoids passing a null key,
            // which Dictionary rejects.
            if (OutputTypeToNode.TryGetValue(slots.OutputType ?? string.Empty, out var mappedNode) &&
                string.Equals(mappedNode, blocked, StringComparison.OrdinalIgnoreCase))
            {
                slots.OutputType = null;
            }

            // Covers a dotted OutputType that is the blocked node type itself.
            if (string.Equals(slots.OutputType, blocked, StringComparison.OrdinalIgnoreCase))
                slots.OutputType = null;
        }

        // Runs once after the loop rather than once for each blocked type, and enumerates
        // blockedNodeTypes again.
        ClearMcpStdioSignalsIfNeeded(slots, blockedNodeTypes);
    }

    /// <summary>Removes local MCP stdio signals when the stdio transport or a command is set.</summary>
    public static void ClearMcpStdioSignals(WorkflowSlots slots)
    {
        // Does nothing unless the transport is "stdio", in any case, or a command is set.
        // McpSseUrl is never cleared, so afterwards discovery can still enter the MCP branch and
        // yields ai.aiAgent if AIModel is set, or ai.mcpTools otherwise.
        if (!string.Equals(slots.McpTransport, "stdio", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(slots.McpCommand))
        {
            return;
        }

        slots.McpTransport = null;
        slots.McpCommand = null;
        slots.McpArgs = null;
        slots.McpToolName = null;
    }

    private static void ClearMcpStdioSignalsIfNeeded(WorkflowSlots slots, IEnumerable<string> blockedNodeTypes)
    {
        // Matches ai.mcpTool and ai.mcpTools by their shared prefix, case-insensitively; blocking
        // ai.aiAgent alone does not clear MCP signals.
        if (blockedNodeTypes.Any(n => n.StartsWith("ai.mcp", StringComparison.OrdinalIgnoreCase)))
            ClearMcpStdioSignals(slots);
    }

    /// <summary>
    /// Case-sensitive match on three OPC UA values; none of them is a key in OutputTypeToNode.
    /// </summary>
    private static bool IsOpcUaOutput(string? outputType) =>
        outputType is "opcUaRead" or "opcUaWrite" or "opcUaBrowse";

    /// <summary>
    /// Case-sensitive match on the two BACnet values; both are keys in OutputTypeToNode.
    /// </summary>
    private static bool IsBacnetOutput(string? outputType) =>
        outputType is "bacnetRead" or "bacnetWrite";
}
