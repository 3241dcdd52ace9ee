namespace Dalsavik.MachineLearning.Chat.Models;

/// <summary>
/// A workflow graph suggested by the assistant for the left-hand editor.
/// </summary>
public class WorkflowGraphPreview
{
    /// <summary>
    /// Starts as an empty list, so callers can add nodes without a null check.
    /// </summary>
    public List<GraphPreviewNode> Nodes { get; set; } = [];
}

/// <summary>
/// Result of intent classification for a single conversational user message.
/// </summary>
public class WorkflowIntent
{
    /// <summary>
    /// Label and Confidence describe one classification of OriginalText and are read together.
    /// </summary>
    public IntentLabel Label { get; set; }

    /// <summary>Confidence 0–1 when using local ONNX; 1 when resolved by keyword heuristics.</summary>
    public float Confidence { get; set; }

    /// <summary>
    /// Defaults to empty rather than null, so a freshly built intent always holds a string.
    /// </summary>
    public string OriginalText { get; set; } = string.Empty;
}

/// <summary>
/// Slot-filling state accumulated across a multi-turn workflow design session.
/// Values are populated progressively as the user answers questions.
/// </summary>
public class WorkflowSlots
{
    // --- Trigger ---
    /// <summary>cron | interval | filesystem | serial | cli | script | mcp | ai | switch | maths | collector | batchmaker | when | email | notify | s7 | bacnet | solr | lorawan | aws | sftp | grafana | barcode | weather | vision | memoryvault | speech | mqtt | gpio | geo | sla | xml | csv | excel</summary>
    public string? TriggerType { get; set; }
    /// <summary>Cron expression when TriggerType = "cron".</summary>
    public string? CronExpression { get; set; }
    /// <summary>Polling interval seconds when TriggerType = "interval".</summary>
    public string? IntervalSeconds { get; set; }
    /// <summary>HH:mm time-of-day for When node.</summary>
    public string? ScheduleTime { get; set; }
    /// <summary>Watched folder path for filesystem triggers.</summary>
    public string? FolderPath { get; set; }
    /// <summary>Glob filter e.g. *.csv</summary>
    public string? FileFilter { get; set; }
    /// <summary>created | modified | deleted | any</summary>
    public string? FileChangeType { get; set; }
    /// <summary>Serial port name e.g. COM1.</summary>
    public string? SerialPort { get; set; }
    /// <summary>Baud rate e.g 9600.</summary>
    public string? BaudRate { get; set; }
    /// <summary>Sensor metric path e.g. "temperature".</summary>
    public string? SensorMetric { get; set; }
    /// <summary>Switch condition operator: eq | neq | gt | lt | gte | lte | contains</summary>
    public string? ConditionOperator { get; set; }
    /// <summary>Switch condition value.</summary>
    public string? ConditionValue { get; set; }
    /// <summary>Switch condition field path.</summary>
    public string? ConditionField { get; set; }

    // --- AI classification ---
    /// <summary>Short friendly model name e.g. "OpenAI default", "llama3.2:3b", "Claude Sonnet 4".</summary>
    public string? AIModel { get; set; }
    /// <summary>Raw model id or file name when configured, e.g. "llama3.2:3b", "gpt-4.1-mini".</summary>
    public string? AIModelName { get; set; }
    /// <summary>Prompt template for the AI node.</summary>
    public string? AIPrompt { get; set; }
    /// <summary>Ollama base URL when user wants a non-default local LLM endpoint (e.g. http://127.0.0.1:11434).</summary>
    public string? LlmLocalEndpoint { get; set; }

    // --- Output ---
    /// <summary>webhook | database | file | slack | redis | mcp | sftp | grafana | geo | sla | notify | weather | vision | memorysave | memorylookup | speech | mqttpublish | commandline | script | gpio | s7 | bacnet | solr | lorawan | aws | xml | csv | excel | debug</summary>
    public string? OutputType { get; set; }
    /// <summary>Webhook target URL when OutputType = "webhook".</summary>
    public string? WebhookUrl { get; set; }
    /// <summary>Database table name when OutputType = "database".</summary>
    public string? DatabaseTable { get; set; }
    /// <summary>Output file path when OutputType = "file".</summary>
    public string? OutputFilePath { get; set; }

    // --- MCP (external tools) ---
    /// <summary>stdio (local trusted MCP server) or sse (remote MCP host).</summary>
    public string? McpTransport { get; set; }
    /// <summary>Local command for stdio transport, e.g. npx or uvx.</summary>
    public string? McpCommand { get; set; }
    /// <summary>Space-separated args for stdio MCP server (quote paths with spaces).</summary>
    public string? McpArgs { get; set; }
    /// <summary>HTTPS base URL for SSE MCP servers.</summary>
    public string? McpSseUrl { get; set; }
    /// <summary>MCP tool name e.g. search_files or create_issue.</summary>
    public string? McpToolName { get; set; }

    // --- SFTP output ---
    public string? SftpHost { get; set; }
    /// <summary>
    /// Ports and similar numeric settings are kept as strings, exactly as the user typed them;
    /// parsing happens wherever they are used.
    /// </summary>
    public string? SftpPort { get; set; }
    public string? SftpUsername { get; set; }
    /// <summary>
    /// The SFTP password, Grafana API key, AWS keys and other secrets sit on this object as plain
    /// strings, so anything that logs or serializes the slots carries them too.
    /// </summary>
    public string? SftpPassword { get; set; }
    public string? SftpRemotePath { get; set; }

    // --- Grafana output ---
    /// <summary>https://my-grafana.example.com</summary>
    public string? GrafanaUrl { get; set; }
    public string? GrafanaApiKey { get; set; }
    public string? GrafanaDashboardUid { get; set; }
    /// <summary>Maps pipeline output to a chart metric, e.g. peopleCount → servicesRequestedYesterday.</summary>
    public string? GrafanaMetricName { get; set; }

    // --- Barcode / Geo / SLA ---
    public string? BarcodePort { get; set; }
    /// <summary>BCM pin number for GPIO / Raspberry Pi action pin.</summary>
    public string? GpioPin { get; set; }
    /// <summary>
    /// GPIO edge, pull mode and debounce are free text until some consumer interprets them.
    /// </summary>
    public string? GpioEdge { get; set; }
    public string? GpioPullMode { get; set; }
    public string? GpioDebounceMs { get; set; }
    public string? GeoOperation { get; set; }
    /// <summary>
    /// Geo keeps three coordinate sets: a point pair for distance, a single point, and a center
    /// with radius; which one applies depends on GeoOperation.
    /// </summary>
    public string? GeoLat1 { get; set; }
    public string? GeoLon1 { get; set; }
    public string? GeoLat2 { get; set; }
    public string? GeoLon2 { get; set; }
    public string? GeoLat { get; set; }
    public string? GeoLon { get; set; }
    public string? GeoCenterLat { get; set; }
    public string? GeoCenterLon { get; set; }
    public string? GeoRadiusMeters { get; set; }
    public string? GeoDistanceUnit { get; set; }
    /// <summary>
    /// The SLA values are only meaningful together with SlaOperation.
    /// </summary>
    public string? SlaOperation { get; set; }
    public string? SlaDurationMinutes { get; set; }
    public string? SlaDeadline { get; set; }
    public string? SlaEntityId { get; set; }
    public string? SlaEscalateTo { get; set; }
    public string? SlaReason { get; set; }
    public string? SlaAutoEscalate { get; set; }

    // --- XML ---
    public string? XmlXpath { get; set; }
    public string? XmlResultField { get; set; }
    public string? XmlMultiple { get; set; }
    public string? XmlNamespaces { get; set; }
    public string? XmlText { get; set; }

    // --- CSV / Excel ---
    public string? CsvOperation { get; set; }
    public string? CsvFilePath { get; set; }
    public string? CsvDelimiter { get; set; }
    /// <summary>
    /// The "UseCloud" flags are strings, not bools, unlike the Use*Source flags further down.
    /// </summary>
    public string? CsvUseCloud { get; set; }
    public string? ExcelOperation { get; set; }
    public string? ExcelFilePath { get; set; }
    public string? ExcelUseCloud { get; set; }

    // --- LoRaWan ---
    public string? LoRaWanOperation { get; set; }
    public string? LoRaWanProvider { get; set; }
    public string? LoRaWanApplicationId { get; set; }
    public string? LoRaWanDeviceId { get; set; }
    public string? LoRaWanDevEui { get; set; }
    public string? LoRaWanFPort { get; set; }
    public string? LoRaWanPayload { get; set; }
    public string? LoRaWanMqttHost { get; set; }
    public string? LoRaWanApiKey { get; set; }
    public string? LoRaWanClusterHost { get; set; }

    // --- AWS ---
    public string? AwsOperation { get; set; }
    public string? AwsRegion { get; set; }
    public string? AwsAccessKeyId { get; set; }
    public string? AwsSecretAccessKey { get; set; }
    public string? AwsBucketName { get; set; }
    public string? AwsS3Key { get; set; }
    public string? AwsS3Content { get; set; }
    public string? AwsSnsTopicArn { get; set; }
    public string? AwsSnsMessage { get; set; }
    public string? AwsSnsSubject { get; set; }
    public string? AwsSqsQueueUrl { get; set; }
    public string? AwsSqsMessage { get; set; }
    public string? AwsLambdaFunctionName { get; set; }
    public string? AwsLambdaPayload { get; set; }

    // --- Modbus ---
    public string? ModbusHost { get; set; }
    public string? ModbusPort { get; set; }
    public string? ModbusUnitId { get; set; }
    public string? ModbusOperation { get; set; }
    public string? ModbusStartAddress { get; set; }
    public string? ModbusCount { get; set; }

    // --- Serial ---
    public string? SerialInterface { get; set; }
    public string? SerialOperation { get; set; }
    public string? SerialWriteData { get; set; }
    public string? SerialReadMode { get; set; }

    // --- SSH ---
    public string? SshHost { get; set; }
    public string? SshPort { get; set; }
    public string? SshUsername { get; set; }
    public string? SshCommand { get; set; }

    // --- Telegram ---
    public string? TelegramBotToken { get; set; }
    public string? TelegramChatId { get; set; }
    public string? TelegramMessage { get; set; }

    // --- GoogleSheets ---
    public string? GoogleSheetsId { get; set; }
    public string? GoogleSheetsRange { get; set; }
    public string? GoogleSheetsApiKey { get; set; }

    // --- Jira/GitHub ---
    public string? JiraBaseUrl { get; set; }
    public string? JiraProjectKey { get; set; }
    public string? GitHubRepo { get; set; }
    public string? TicketTitle { get; set; }

    // --- WebSocket ---
    public string? WebSocketUrl { get; set; }
    public string? WebSocketMessage { get; set; }
    public string? WebSocketSubscribePayload { get; set; }
    public string? WebSocketAction { get; set; }

    // --- Notify ---
    public string? SlackWebhookUrl { get; set; }
    public string? SlackChannel { get; set; }
    public string? SlackMessage { get; set; }
    public string? EmailTo { get; set; }
    public string? EmailSubject { get; set; }
    public string? EmailBody { get; set; }

    // --- Integration nodes ---
    public string? SalesforceInstanceUrl { get; set; }
    public string? SalesforceAccessToken { get; set; }
    public string? SalesforceLastName { get; set; }
    public string? SalesforceCompany { get; set; }
    public string? SalesforceEmail { get; set; }
    public string? SalesforceSubject { get; set; }
    public string? SalesforceRecordId { get; set; }
    public string? SalesforceObjectType { get; set; }

    public string? ServiceNowInstanceUrl { get; set; }
    public string? ServiceNowTitle { get; set; }
    public string? ServiceNowDescription { get; set; }
    public string? ServiceNowSysId { get; set; }
    public string? ServiceNowIncidentNumber { get; set; }
    public string? ServiceNowWorkNote { get; set; }

    public string? HubSpotAccessToken { get; set; }
    public string? HubSpotEmail { get; set; }
    public string? HubSpotFirstName { get; set; }
    public string? HubSpotLastName { get; set; }
    public string? HubSpotCompany { get; set; }
    public string? HubSpotDealName { get; set; }
    public string? HubSpotContactId { get; set; }

    public string? StripeSecretKey { get; set; }
    public string? StripeAmount { get; set; }
    public string? StripeCurrency { get; set; }
    public string? StripeCustomerEmail { get; set; }
    public string? StripeCustomerName { get; set; }
    public string? StripePaymentIntentId { get; set; }
    public string? StripeWebhookSigningSecret { get; set; }
    public string? StripeEventTypeFilter { get; set; }

    // --- Redis ---
    public string? RedisHost { get; set; }
    public string? RedisPort { get; set; }
    public string? RedisKey { get; set; }
    public string? RedisValue { get; set; }
    public string? RedisChannel { get; set; }
    public string? RedisMessage { get; set; }

    // --- Unit convert ---
    public string? UnitConvertKind { get; set; }
    public string? UnitValue { get; set; }
    public string? UnitFrom { get; set; }
    public string? UnitTo { get; set; }
    public string? UnitFormula { get; set; }
    public string? UnitPrecision { get; set; }

    // --- Prometheus ---
    public string? PrometheusServerUrl { get; set; }
    public string? PrometheusMetricsUrl { get; set; }
    public string? PrometheusQuery { get; set; }
    public string? PrometheusAlertPath { get; set; }

    // --- InfluxDB ---
    public string? InfluxUrl { get; set; }
    public string? InfluxToken { get; set; }
    public string? InfluxOrg { get; set; }
    public string? InfluxBucket { get; set; }
    public string? InfluxMeasurement { get; set; }
    public string? InfluxField { get; set; }
    public string? InfluxValue { get; set; }
    public string? InfluxFlux { get; set; }

    // --- Kafka ---
    public string? KafkaBootstrapServers { get; set; }
    public string? KafkaTopic { get; set; }
    public string? KafkaGroupId { get; set; }
    public string? KafkaKey { get; set; }
    public string? KafkaValue { get; set; }
    public string? KafkaSecurityProtocol { get; set; }

    // --- Elasticsearch ---
    public string? ElasticUrl { get; set; }
    public string? ElasticIndex { get; set; }
    public string? ElasticQuery { get; set; }
    public string? ElasticDocument { get; set; }
    public string? ElasticApiKey { get; set; }

    // --- OpenSearch ---
    public string? OpenSearchUrl { get; set; }
    public string? OpenSearchIndex { get; set; }
    public string? OpenSearchQuery { get; set; }
    public string? OpenSearchDocument { get; set; }
    public string? OpenSearchApiKey { get; set; }
    public string? OpenSearchAlertThreshold { get; set; }

    // --- CAN Bus ---
    public string? CanBusInterface { get; set; }
    public string? CanBusCanId { get; set; }
    public string? CanBusDataHex { get; set; }

    // --- RabbitMQ ---
    public string? RabbitMqHost { get; set; }
    public string? RabbitMqPort { get; set; }
    public string? RabbitMqVirtualHost { get; set; }
    public string? RabbitMqQueue { get; set; }
    public string? RabbitMqRoutingKey { get; set; }
    public string? RabbitMqExchange { get; set; }
    public string? RabbitMqMessage { get; set; }

    // --- OPC UA ---
    public string? OpcUaEndpointUrl { get; set; }
    public string? OpcUaSecurityMode { get; set; }
    public string? OpcUaUsername { get; set; }
    public string? OpcUaNodeId { get; set; }
    public string? OpcUaWriteValue { get; set; }
    public string? OpcUaBrowseNodeId { get; set; }
    public string? OpcUaOperation { get; set; }

    // --- BACnet ---
    public string? BacnetIpAddress { get; set; }
    public string? BacnetPort { get; set; }
    public string? BacnetDeviceId { get; set; }
    public string? BacnetObjectType { get; set; }
    public string? BacnetObjectInstance { get; set; }
    public string? BacnetPropertyId { get; set; }
    public string? BacnetWriteValue { get; set; }
    public string? BacnetOperation { get; set; }
    public string? BacnetPriority { get; set; }

    // --- GraphQL ---
    public string? GraphQLEndpoint { get; set; }
    public string? GraphQLQuery { get; set; }
    public string? GraphQLVariables { get; set; }
    public string? GraphQLOperationName { get; set; }
    public string? GraphQLAuthToken { get; set; }

    // --- gRPC ---
    public string? GrpcEndpoint { get; set; }
    public string? GrpcService { get; set; }
    public string? GrpcMethod { get; set; }
    public string? GrpcRequestPayload { get; set; }
    public string? GrpcMetadata { get; set; }
    public string? GrpcUseTls { get; set; }

    // --- Crypto ---
    public string? CryptoOperation { get; set; }
    public string? CryptoAlgorithm { get; set; }
    public string? CryptoSecretKey { get; set; }
    public string? CryptoKey { get; set; }
    public string? CryptoInput { get; set; }
    public string? CryptoIv { get; set; }
    public string? CryptoOutputFormat { get; set; }

    // --- JWT ---
    public string? JwtAlgorithm { get; set; }
    public string? JwtSecretKey { get; set; }
    public string? JwtPayload { get; set; }
    public string? JwtToken { get; set; }
    public string? JwtIssuer { get; set; }
    public string? JwtSubject { get; set; }
    public string? JwtExpiresInSeconds { get; set; }

    // --- Circuit Breaker ---
    public string? CircuitBreakerKey { get; set; }
    public string? CircuitFailureThreshold { get; set; }
    public string? CircuitOpenDurationSeconds { get; set; }

    // --- Location, vision, memory, speech, matter ---
    public string? WeatherLocation { get; set; }
    /// <summary>
    /// The Use*Source flags are real bools and default to false, so a slot never set reads as "not
    /// used", not as "unknown".
    /// </summary>
    public bool UseWeatherSource { get; set; }
    public string? VisionImagePath { get; set; }
    public bool UseMemoryVault { get; set; }
    public string? MemoryVaultFilePath { get; set; }
    public string? SpeechAudioPath { get; set; }
    public string? SpeechText { get; set; }
    public string? SpeechVoiceGender { get; set; }
    public string? SpeechLanguage { get; set; }
    public string? SpeechOutputPath { get; set; }
    /// <summary>listen (STT) or speak (TTS)</summary>
    public string? SpeechOperation { get; set; }
    public bool UseSpeechSource { get; set; }

    // --- Device / LLM output ---
    public string? MqttHost { get; set; }
    public string? MqttPort { get; set; }
    public string? MqttTopic { get; set; }
    public string? MqttPayload { get; set; }
    public string? CommandLineCommand { get; set; }
    public string? CommandLineArguments { get; set; }
    public string? ScriptCode { get; set; }
    public string? ScriptTimeoutSeconds { get; set; }
    public string? S7Host { get; set; }
    public string? S7Address { get; set; }
    public string? S7Operation { get; set; }
    public string? S7WriteValue { get; set; }
    /// <summary>
    /// Zigbee and Matter source details are grouped with the device outputs but carry their own
    /// Use*Source switches.
    /// </summary>
    public string? ZigbeeDeviceName { get; set; }
    public string? ZigbeeValueField { get; set; }
    public bool UseZigbeeSource { get; set; }
    public string? MatterAddress { get; set; }
    public string? MatterPort { get; set; }
    public string? MatterInstanceName { get; set; }
    public bool UseMatterSource { get; set; }
    public bool UseMatterDiscover { get; set; }

    /// <summary>Fraction of required slots filled (0–1).</summary>
    public float CompletionScore
    {
        get
        {
            // Only three slots count, and each entry is the first non-null of its group, so any
            // one of TriggerType, CronExpression or IntervalSeconds fills the first entry.
            string?[] required =
            [
                TriggerType ?? CronExpression ?? IntervalSeconds,
                SerialPort ?? FolderPath,
                OutputType
            ];
            // Empty strings count as unfilled; with only OutputType set the score is 1/3 ≈ 0.33,
            // and with all three groups set it is 1.0.
            return (float)required.Count(s => !string.IsNullOrEmpty(s)) / required.Length;
        }
    }

    /// <summary>Slots that still need user input before the workflow can be built.</summary>
    public List<string> MissingRequiredSlots { get; set; } = [];
}
