/*
 * Works out which required workflow slots are still empty for a given intent, and fills in a few
 * slots on the way. RefreshMissingSlots calls ComputeMissingSlots and stores the result on the
 * same WorkflowSlots object. ComputeMissingSlots runs in three stages. First it infers OutputType
 * from whichever connection slots are filled. Then a switch on the intent picks one destination
 * family, using the Is*Output predicates and the matching Append*MissingSlots helpers. Last,
 * checks that ignore the intent add names for trigger types, operations and source flags.
 */
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>Determines which required workflow slots are still missing.</summary>
public partial class SlotFiller
{
    /// <summary>
    /// Overwrites MissingRequiredSlots on each call. The computation also writes OutputType and
    /// AIModel into the same slots object, so calling this changes more than the list. Call it
    /// again after any slot value changes, or the stored list goes stale.
    /// </summary>
    public void RefreshMissingSlots(WorkflowSlots slots, IntentLabel intent)
    {
        slots.MissingRequiredSlots = ComputeMissingSlots(slots, intent);
    }

    /// <summary>
    /// Returns slot names in the order the checks run. Names are only ever appended, never removed,
    /// so a name can appear once per check that adds it. For example, folder_path can appear twice
    /// for a ProcessFile intent with a fileChangeEvent trigger and no folder.
    /// </summary>
    private static List<string> ComputeMissingSlots(WorkflowSlots slots, IntentLabel intent)
    {
        // Inference runs only when no output type is set, and the first matching branch wins.
        // Example: SftpHost and GrafanaUrl are both set. With ProcessFile this gives "sftp", but
        // with MonitorDevice the SFTP branch does not apply, so the result is "grafana".
        if (string.IsNullOrEmpty(slots.OutputType))
        {
            if (!string.IsNullOrEmpty(slots.SftpHost) && intent is IntentLabel.ProcessFile or IntentLabel.DataTransform or IntentLabel.ScheduleTask)
                slots.OutputType = "sftp";
            else if (!string.IsNullOrEmpty(slots.GrafanaUrl) && intent is IntentLabel.MonitorDevice or IntentLabel.ProcessFile or IntentLabel.SendNotification or IntentLabel.DataTransform)
                slots.OutputType = "grafana";
            else if (!string.IsNullOrEmpty(slots.BarcodePort) && intent is IntentLabel.MonitorDevice or IntentLabel.DataTransform)
                slots.OutputType = "barcode";
            else if ((!string.IsNullOrEmpty(slots.ModbusHost) || !string.IsNullOrEmpty(slots.ModbusOperation)) && intent is IntentLabel.MonitorDevice or IntentLabel.DataTransform)
                slots.OutputType = "database";
            else if (!string.IsNullOrEmpty(slots.WebSocketUrl))
                slots.OutputType = slots.WebSocketAction == "send" ? "websocketSend" : "websocketFetch";
            else if (!string.IsNullOrEmpty(slots.PrometheusMetricsUrl))
                slots.OutputType = "prometheusScrape";
            else if (!string.IsNullOrEmpty(slots.PrometheusServerUrl) || !string.IsNullOrEmpty(slots.PrometheusQuery))
                slots.OutputType = "prometheusQueryPromQL";
            else if (!string.IsNullOrEmpty(slots.InfluxFlux))
                slots.OutputType = "influxQueryFlux";
            else if (!string.IsNullOrEmpty(slots.InfluxBucket) || !string.IsNullOrEmpty(slots.InfluxMeasurement))
                slots.OutputType = "influxWrite";
            else if (!string.IsNullOrEmpty(slots.CircuitBreakerKey))
                slots.OutputType = string.IsNullOrEmpty(slots.WebhookUrl)
                    ? "circuitBreakerGuard"
                    : "circuitBreakerResilientHttp";
            else
                slots.OutputType = null;
        }

        // The AI model gets its default before any check runs, so a missing model is never
        // reported. AnalyzeWithAI has no case in the switch below, so that intent only gets the
        // checks that ignore the intent.
        if (intent == IntentLabel.AnalyzeWithAI && string.IsNullOrEmpty(slots.AIModel))
            slots.AIModel = "ollama";

        var missing = new List<string>();
        // Only one branch of each intent's chain runs. Intents with no case here add nothing at
        // this stage.
        switch (intent)
        {
            case IntentLabel.MonitorDevice:
                // A WebSocket output only needs its URL. A barcode port alone also satisfies the
                // monitoring source, because the next branch is skipped when BarcodePort is set.
                if (slots.OutputType is "websocketFetch" or "websocketSend")
                {
                    if (string.IsNullOrEmpty(slots.WebSocketUrl))
                        missing.Add("websocket_url");
                }
                else if (string.IsNullOrEmpty(slots.BarcodePort))
                {
                    // Either Modbus slot selects Modbus, and only the host is then required.
                    // Otherwise the first matching protocol family is checked. If no family
                    // matches, serial_port is required, unless the trigger is mqttEvent or an MQTT
                    // topic or serial port is already given.
                    if (!string.IsNullOrEmpty(slots.ModbusOperation) || !string.IsNullOrEmpty(slots.ModbusHost))
                    {
                        if (string.IsNullOrEmpty(slots.ModbusHost))
                            missing.Add("modbus_host");
                    }
                    else if (!string.IsNullOrEmpty(slots.OpcUaEndpointUrl) || IsOpcUaOutput(slots.OutputType))
                        AppendOpcUaMissingSlots(missing, slots);
                    else if (!string.IsNullOrEmpty(slots.BacnetIpAddress) || IsBacnetOutput(slots.OutputType))
                        AppendBacnetMissingSlots(missing, slots);
                    else if (!string.IsNullOrEmpty(slots.GraphQLEndpoint) || IsGraphQLOutput(slots.OutputType))
                        AppendGraphQLMissingSlots(missing, slots);
                    else if (!string.IsNullOrEmpty(slots.GrpcEndpoint) || IsGrpcOutput(slots.OutputType))
                        AppendGrpcMissingSlots(missing, slots);
                    else if (IsCryptoOutput(slots.OutputType))
                        AppendCryptoMissingSlots(missing, slots);
                    else if (IsJwtOutput(slots.OutputType))
                        AppendJwtMissingSlots(missing, slots);
                    else if (IsCircuitBreakerOutput(slots.OutputType))
                        AppendCircuitBreakerMissingSlots(missing, slots);
                    else if (IsPrometheusOutput(slots.OutputType))
                        AppendPrometheusMissingSlots(missing, slots);
                    else if (IsInfluxOutput(slots.OutputType))
                        AppendInfluxMissingSlots(missing, slots);
                    else if (IsKafkaOutput(slots.OutputType))
                        AppendKafkaMissingSlots(missing, slots);
                    else if (IsElasticOutput(slots.OutputType))
                        AppendElasticMissingSlots(missing, slots);
                    else if (IsOpenSearchOutput(slots.OutputType))
                        AppendOpenSearchMissingSlots(missing, slots);
                    else if (IsCanBusOutput(slots.OutputType))
                        AppendCanBusMissingSlots(missing, slots);
                    else if (IsRabbitMqOutput(slots.OutputType))
                        AppendRabbitMqMissingSlots(missing, slots);
                    else if (slots.TriggerType != "mqttEvent" && string.IsNullOrEmpty(slots.MqttTopic) && string.IsNullOrEmpty(slots.SerialPort))
                        missing.Add("serial_port");
                }
                break;

            // File, transform and multi-step intents share one chain. The families are tried in
            // order, then unit conversion, Grafana, SFTP, and finally a plain folder source with
            // an optional output file.
            case IntentLabel.ProcessFile:
            case IntentLabel.DataTransform:
            case IntentLabel.MultiStep:
                if (IsCrmOutput(slots.OutputType))
                    AppendCrmMissingSlots(missing, slots);
                else if (IsServiceNowOutput(slots.OutputType))
                    AppendServiceNowMissingSlots(missing, slots);
                else if (IsRedisOutput(slots.OutputType))
                    AppendRedisMissingSlots(missing, slots);
                else if (IsPrometheusOutput(slots.OutputType))
                    AppendPrometheusMissingSlots(missing, slots);
                else if (IsInfluxOutput(slots.OutputType))
                    AppendInfluxMissingSlots(missing, slots);
                else if (IsKafkaOutput(slots.OutputType))
                    AppendKafkaMissingSlots(missing, slots);
                else if (IsElasticOutput(slots.OutputType))
                    AppendElasticMissingSlots(missing, slots);
                else if (IsOpenSearchOutput(slots.OutputType))
                    AppendOpenSearchMissingSlots(missing, slots);
                else if (IsCanBusOutput(slots.OutputType))
                    AppendCanBusMissingSlots(missing, slots);
                else if (IsRabbitMqOutput(slots.OutputType))
                    AppendRabbitMqMissingSlots(missing, slots);
                else if (IsGraphQLOutput(slots.OutputType))
                    AppendGraphQLMissingSlots(missing, slots);
                else if (IsGrpcOutput(slots.OutputType))
                    AppendGrpcMissingSlots(missing, slots);
                else if (IsCryptoOutput(slots.OutputType))
                    AppendCryptoMissingSlots(missing, slots);
                else if (IsJwtOutput(slots.OutputType))
                    AppendJwtMissingSlots(missing, slots);
                else if (IsCircuitBreakerOutput(slots.OutputType))
                    AppendCircuitBreakerMissingSlots(missing, slots);
                else if (!string.IsNullOrEmpty(slots.UnitConvertKind))
                    AppendUnitMissingSlots(missing, slots);
                else if (slots.OutputType == "grafana" || !string.IsNullOrEmpty(slots.GrafanaUrl))
                {
                    // Only one of the two Grafana names is reported at a time. grafana_url appears
                    // only after the folder path has been filled.
                    if (string.IsNullOrEmpty(slots.FolderPath))
                        missing.Add("folder_path");
                    else if (string.IsNullOrEmpty(slots.GrafanaUrl))
                        missing.Add("grafana_url");
                }
                else if (!string.IsNullOrEmpty(slots.SftpHost))
                {
                    // With an SFTP host, only the remote path is checked. The local folder path is
                    // not required in that case.
                    if (string.IsNullOrEmpty(slots.SftpRemotePath))
                        missing.Add("sftp_remote_path");
                }
                else if (string.IsNullOrEmpty(slots.FolderPath))
                    missing.Add("folder_path");
                else if (slots.OutputType == "file" && string.IsNullOrEmpty(slots.OutputFilePath) && string.IsNullOrEmpty(slots.SftpHost))
                    missing.Add("output_file_path");
                break;

            case IntentLabel.ScheduleTask:
                // Either a cron expression or an interval satisfies scheduling, and both missing
                // are reported under the single name "schedule".
                if (string.IsNullOrEmpty(slots.CronExpression) && string.IsNullOrEmpty(slots.IntervalSeconds))
                    missing.Add("schedule");
                break;

            case IntentLabel.ConditionalLogic:
                // The slot is ConditionValue, but it is reported under the name "threshold_value".
                if (string.IsNullOrEmpty(slots.ConditionValue))
                    missing.Add("threshold_value");
                break;

            case IntentLabel.SendNotification:
                // WebSocket notifications need only their URL, the same rule as in the
                // MonitorDevice case.
                if (slots.OutputType is "websocketSend" or "websocketFetch")
                {
                    if (string.IsNullOrEmpty(slots.WebSocketUrl))
                        missing.Add("websocket_url");
                }
                else if (!IsDeferredCredentialDestination(slots.OutputType))
                {
                    // Slack, email and Telegram style outputs skip this whole block, so no
                    // webhook_url is asked for. When no family matches and Grafana is not
                    // involved, webhook_url is the fallback. A notification with no output type
                    // therefore gets both webhook_url and, at the end, output_destination.
                    if (IsCrmOutput(slots.OutputType))
                        AppendCrmMissingSlots(missing, slots);
                    else if (IsServiceNowOutput(slots.OutputType))
                        AppendServiceNowMissingSlots(missing, slots);
                    else if (IsStripeOutput(slots.OutputType))
                        AppendStripeMissingSlots(missing, slots);
                    else if (IsAwsOutput(slots.OutputType))
                        AppendAwsMissingSlots(missing, slots);
                    else if (IsRedisOutput(slots.OutputType))
                        AppendRedisMissingSlots(missing, slots);
                    else if (IsPrometheusOutput(slots.OutputType))
                        AppendPrometheusMissingSlots(missing, slots);
                    else if (IsInfluxOutput(slots.OutputType))
                        AppendInfluxMissingSlots(missing, slots);
                    else if (IsKafkaOutput(slots.OutputType))
                        AppendKafkaMissingSlots(missing, slots);
                    else if (IsElasticOutput(slots.OutputType))
                        AppendElasticMissingSlots(missing, slots);
                    else if (IsOpenSearchOutput(slots.OutputType))
                        AppendOpenSearchMissingSlots(missing, slots);
                    else if (IsCanBusOutput(slots.OutputType))
                        AppendCanBusMissingSlots(missing, slots);
                    else if (IsRabbitMqOutput(slots.OutputType))
                        AppendRabbitMqMissingSlots(missing, slots);
                    else if (slots.OutputType == "grafana" || !string.IsNullOrEmpty(slots.GrafanaUrl))
                    {
                        // Grafana notifications need the URL first. The dashboard UID is reported
                        // only once the URL is set.
                        if (string.IsNullOrEmpty(slots.GrafanaUrl))
                            missing.Add("grafana_url");
                        else if (string.IsNullOrEmpty(slots.GrafanaDashboardUid))
                            missing.Add("grafana_dashboard_uid");
                    }
                    else if (string.IsNullOrEmpty(slots.WebhookUrl))
                        missing.Add("webhook_url");
                }
                break;

            case IntentLabel.SaveToDatabase:
                // This chain has no fallback. An output type such as "database" matches no branch,
                // and this intent then adds nothing.
                if (IsCrmOutput(slots.OutputType))
                    AppendCrmMissingSlots(missing, slots);
                else if (IsServiceNowOutput(slots.OutputType))
                    AppendServiceNowMissingSlots(missing, slots);
                else if (IsStripeOutput(slots.OutputType))
                    AppendStripeMissingSlots(missing, slots);
                else if (IsAwsOutput(slots.OutputType))
                    AppendAwsMissingSlots(missing, slots);
                else if (IsRedisOutput(slots.OutputType))
                    AppendRedisMissingSlots(missing, slots);
                else if (IsPrometheusOutput(slots.OutputType))
                    AppendPrometheusMissingSlots(missing, slots);
                else if (IsInfluxOutput(slots.OutputType))
                    AppendInfluxMissingSlots(missing, slots);
                else if (IsKafkaOutput(slots.OutputType))
                    AppendKafkaMissingSlots(missing, slots);
                else if (IsElasticOutput(slots.OutputType))
                    AppendElasticMissingSlots(missing, slots);
                else if (IsOpenSearchOutput(slots.OutputType))
                    AppendOpenSearchMissingSlots(missing, slots);
                else if (IsCanBusOutput(slots.OutputType))
                    AppendCanBusMissingSlots(missing, slots);
                else if (IsRabbitMqOutput(slots.OutputType))
                    AppendRabbitMqMissingSlots(missing, slots);
                else if (IsGraphQLOutput(slots.OutputType))
                    AppendGraphQLMissingSlots(missing, slots);
                else if (IsGrpcOutput(slots.OutputType))
                    AppendGrpcMissingSlots(missing, slots);
                else if (IsCryptoOutput(slots.OutputType))
                    AppendCryptoMissingSlots(missing, slots);
                else if (IsJwtOutput(slots.OutputType))
                    AppendJwtMissingSlots(missing, slots);
                else if (IsCircuitBreakerOutput(slots.OutputType))
                    AppendCircuitBreakerMissingSlots(missing, slots);
                break;
        }

        // A Stripe webhook trigger needs the Stripe slots whatever the intent or output type.
        if (slots.TriggerType == "stripeWebhook")
            AppendStripeMissingSlots(missing, slots);

        // AWS checks run when AwsOperation is non-null, even if it is empty. Because
        // SendNotification and SaveToDatabase may already have called the AWS helper, its names
        // can be added a second time.
        if (IsAwsOutput(slots.OutputType) || slots.AwsOperation != null)
            AppendAwsMissingSlots(missing, slots);

        // Event triggers need their source identifier here, whatever the intent.
        if (slots.TriggerType == "kafkaEvent" && string.IsNullOrEmpty(slots.KafkaTopic))
            missing.Add("kafka_topic");

        if (slots.TriggerType is "elasticScheduleSearch" or "elasticNewDocument")
        {
            // Both Elasticsearch triggers need an index, but only the scheduled search also needs
            // a query. The OpenSearch block below follows the same rule.
            if (string.IsNullOrEmpty(slots.ElasticIndex))
                missing.Add("elastic_index");
            if (slots.TriggerType == "elasticScheduleSearch" && string.IsNullOrEmpty(slots.ElasticQuery))
                missing.Add("elastic_query");
        }

        if (slots.TriggerType is "openSearchScheduleSearch" or "openSearchNewDocument" or "openSearchAlert")
        {
            if (string.IsNullOrEmpty(slots.OpenSearchIndex))
                missing.Add("opensearch_index");
            if (slots.TriggerType == "openSearchScheduleSearch" && string.IsNullOrEmpty(slots.OpenSearchQuery))
                missing.Add("opensearch_query");
        }

        if (slots.TriggerType == "rabbitMqEvent" && string.IsNullOrEmpty(slots.RabbitMqQueue))
            missing.Add("rabbitmq_queue");

        // A gRPC trigger needs the full endpoint, service and method set, the same as a gRPC call
        // output.
        if (slots.TriggerType == "grpcEvent")
            AppendGrpcMissingSlots(missing, slots);

        if (slots.TriggerType == "mqttEvent" && string.IsNullOrEmpty(slots.MqttTopic))
            missing.Add("mqtt_topic");

        // A file-change trigger needs the watched folder, even for intents that do not otherwise
        // check FolderPath.
        if (slots.TriggerType == "fileChangeEvent" && string.IsNullOrEmpty(slots.FolderPath))
            missing.Add("folder_path");

        if (slots.TriggerType == "gpioEvent" && string.IsNullOrEmpty(slots.GpioPin))
            missing.Add("gpio_pin");

        if (slots.TriggerType == "canBusMessageReceived")
            AppendCanBusMissingSlots(missing, slots);

        // A LoRaWAN trigger needs the application id. Downlink is checked separately below.
        if (slots.TriggerType == "lorawanEvent" && string.IsNullOrEmpty(slots.LoRaWanApplicationId))
            missing.Add("lorawan_application_id");

        if (slots.LoRaWanOperation == "downlink" || slots.OutputType == "lorawanDownlink")
        {
            // Either the device id or the DevEui is enough to address a downlink. Both missing are
            // reported as "lorawan_device".
            if (string.IsNullOrEmpty(slots.LoRaWanDeviceId) && string.IsNullOrEmpty(slots.LoRaWanDevEui))
                missing.Add("lorawan_device");
        }

        if (slots.GeoOperation == "geofence")
        {
            // For a geofence, GeoLat or GeoLat1 counts as the point to test. Only the latitude
            // slots are checked for the point and the center. The radius is checked separately.
            if (string.IsNullOrEmpty(slots.GeoLat) && string.IsNullOrEmpty(slots.GeoLat1))
                missing.Add("geo_point");
            if (string.IsNullOrEmpty(slots.GeoCenterLat))
                missing.Add("geo_center");
            if (string.IsNullOrEmpty(slots.GeoRadiusMeters))
                missing.Add("geo_radius_meters");
        }

        if (slots.GeoOperation == "distance")
        {
            // A distance needs both endpoints. If either latitude is missing, a single
            // "geo_coordinates" name is reported.
            if (string.IsNullOrEmpty(slots.GeoLat1) || string.IsNullOrEmpty(slots.GeoLat2))
                missing.Add("geo_coordinates");
        }

        // Each SLA operation needs its own slot: a duration to start, a deadline to check, and a
        // target to escalate to.
        if (slots.SlaOperation == "startTimer" && string.IsNullOrEmpty(slots.SlaDurationMinutes))
            missing.Add("sla_duration_minutes");
        if (slots.SlaOperation == "checkTimer" && string.IsNullOrEmpty(slots.SlaDeadline))
            missing.Add("sla_deadline");
        if (slots.SlaOperation == "escalateTimer" && string.IsNullOrEmpty(slots.SlaEscalateTo))
            missing.Add("sla_escalate_to");

        // This is the only output type compared case-insensitively. Every other comparison in this
        // method is an exact, case-sensitive match.
        if (string.Equals(slots.OutputType, "xmlParse", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(slots.XmlXpath))
        {
            missing.Add("xml_xpath");
        }

        // Parsing and writing a CSV both need the file path, under the same name. The Excel checks
        // below follow the same pattern.
        if (slots.CsvOperation == "parseFile" && string.IsNullOrEmpty(slots.CsvFilePath))
            missing.Add("csv_file_path");
        if (slots.CsvOperation == "writeFile" && string.IsNullOrEmpty(slots.CsvFilePath))
            missing.Add("csv_file_path");

        if (slots.ExcelOperation == "parseFile" && string.IsNullOrEmpty(slots.ExcelFilePath))
            missing.Add("excel_file_path");
        if (slots.ExcelOperation == "writeFile" && string.IsNullOrEmpty(slots.ExcelFilePath))
            missing.Add("excel_file_path");

        // The flags below enable a source without setting an output type, so the required slot is
        // checked from the flag itself.
        if (slots.UseWeatherSource && string.IsNullOrEmpty(slots.WeatherLocation))
            missing.Add("weather_location");

        if (slots.OutputType == "vision" && string.IsNullOrEmpty(slots.VisionImagePath))
            missing.Add("vision_image_path");

        // Speech checks run for a speech output type or when the speech source flag is set. The
        // helper then works out which operation applies.
        if (IsSpeechOutput(slots.OutputType) || slots.UseSpeechSource)
            AppendSpeechMissingSlots(missing, slots);

        // This line is read as (OutputType is "mqttPublish" or "mqttSubscribe") && topic empty,
        // because the pattern combinators bind inside the is expression.
        if (slots.OutputType is "mqttPublish" or "mqttSubscribe" && string.IsNullOrEmpty(slots.MqttTopic))
            missing.Add("mqtt_topic");

        if (slots.OutputType == "commandLine" && string.IsNullOrEmpty(slots.CommandLineCommand))
            missing.Add("command_line_command");

        // Setting an S7 host makes an S7 address required.
        if (!string.IsNullOrEmpty(slots.S7Host) && string.IsNullOrEmpty(slots.S7Address))
            missing.Add("s7_address");

        if (slots.UseZigbeeSource && string.IsNullOrEmpty(slots.ZigbeeDeviceName))
            missing.Add("zigbee_device_name");

        // Matter discovery mode does not need an address. Only the non-discovery source does.
        if (!slots.UseMatterDiscover && slots.UseMatterSource && string.IsNullOrEmpty(slots.MatterAddress))
            missing.Add("matter_address");

        // Triggers that can run a workflow on their own are exempt from needing an output
        // destination. Every other workflow with a null OutputType, which includes one that
        // started as an empty string, gets "output_destination".
        if (string.IsNullOrEmpty(slots.OutputType)
            && slots.TriggerType is not "stripeWebhook" and not "rabbitMqEvent" and not "prometheusAlert"
                and not "kafkaEvent" and not "lorawanEvent" and not "grpcEvent" and not "mqttEvent" and not "gpioEvent")
        {
            missing.Add("output_destination");
        }

        return missing;
    }

    /// <summary>
    /// Picks out destinations whose credentials are not asked for in SendNotification. Null or
    /// whitespace gives false.
    /// </summary>
    private static bool IsDeferredCredentialDestination(string? outputType)
    {
        if (string.IsNullOrWhiteSpace(outputType))
            return false;
        // The bare names match exactly. Any other spelling falls through to the lowercase checks.
        if (outputType == "slack" || outputType == "email" || outputType == "telegram")
            return true;
        // Lowercasing makes the substring tests case-insensitive. Example: "Slack.PostMessage"
        // becomes "slack.postmessage" and matches. "Email" becomes "email", which is not exact and
        // does not contain "sendemail", so it returns false.
        var v = outputType.ToLowerInvariant();
        return v.Contains("slack", StringComparison.Ordinal)
            || v.Contains("sendemail", StringComparison.Ordinal)
            || v.Contains("telegram", StringComparison.Ordinal)
            || v.EndsWith(".postmessage", StringComparison.Ordinal);
    }

    /// <summary>
    /// The predicates below use constant patterns. They are exact, case-sensitive matches and
    /// return false for null.
    /// </summary>
    private static bool IsSpeechOutput(string? outputType) =>
        outputType is "speechTranscribe" or "speechSynthesize";

    private static void AppendSpeechMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        // A non-null OutputType takes precedence over SpeechOperation. When the speech flag is set
        // but OutputType holds another value, neither branch matches and nothing is added.
        var op = slots.OutputType ?? slots.SpeechOperation;
        if (op is "speechTranscribe" or "transcribe")
        {
            if (string.IsNullOrEmpty(slots.SpeechAudioPath))
                missing.Add("speech_audio_path");
        }
        else if (op is "speechSynthesize" or "synthesize")
        {
            if (string.IsNullOrEmpty(slots.SpeechText))
                missing.Add("speech_text");
        }
    }

    /// <summary>
    /// Both Salesforce and HubSpot output types count as CRM and share one set of required slots.
    /// </summary>
    private static bool IsCrmOutput(string? outputType) =>
        outputType is "salesforceLead" or "salesforceCase" or "salesforceUpdate"
            or "hubspotContact" or "hubspotDeal" or "hubspotUpdateContact";

    private static bool IsServiceNowOutput(string? outputType) =>
        outputType is "serviceNowCreateIncident" or "serviceNowUpdateIncident"
            or "serviceNowGetIncident" or "serviceNowCreateChange" or "serviceNowAddWorkNote";

    private static bool IsStripeOutput(string? outputType) =>
        outputType is "stripePaymentIntent" or "stripeCustomer" or "stripeRefund";

    private static bool IsAwsOutput(string? outputType) =>
        outputType is "awsS3Put" or "awsSnsPublish" or "awsSqsSend" or "awsLambdaInvoke";

    private static bool IsRedisOutput(string? outputType) =>
        outputType is "redisGet" or "redisSet" or "redisPublish" or "redisDelete";

    private static bool IsPrometheusOutput(string? outputType) =>
        outputType is "prometheusScrape" or "prometheusQueryPromQL";

    private static bool IsInfluxOutput(string? outputType) =>
        outputType is "influxWrite" or "influxQueryFlux";

    private static bool IsKafkaOutput(string? outputType) =>
        outputType is "kafkaProduce" or "kafkaConsume" or "kafkaCreateTopic";

    private static bool IsElasticOutput(string? outputType) =>
        outputType is "elasticIndex" or "elasticSearch" or "elasticHealth";

    private static bool IsOpenSearchOutput(string? outputType) =>
        outputType is "openSearchIndex" or "openSearchSearch" or "openSearchHealth";

    private static bool IsCanBusOutput(string? outputType) =>
        outputType is "canBusSend" or "canBusReceive" or "canBusDecode";

    private static bool IsRabbitMqOutput(string? outputType) =>
        outputType is "rabbitMqPublish" or "rabbitMqConsume";

    private static bool IsOpcUaOutput(string? outputType) =>
        outputType is "opcUaRead" or "opcUaWrite" or "opcUaBrowse";

    private static bool IsBacnetOutput(string? outputType) =>
        outputType is "bacnetRead" or "bacnetWrite";

    private static bool IsGraphQLOutput(string? outputType) =>
        outputType is "graphqlRequest";

    private static bool IsGrpcOutput(string? outputType) =>
        outputType is "grpcCall";

    private static bool IsCryptoOutput(string? outputType) =>
        outputType is "cryptoHash" or "cryptoHmac" or "cryptoEncrypt" or "cryptoDecrypt";

    private static bool IsJwtOutput(string? outputType) =>
        outputType is "jwtSign" or "jwtVerify";

    private static bool IsCircuitBreakerOutput(string? outputType) =>
        outputType is "circuitBreakerGuard" or "circuitBreakerRecordSuccess"
            or "circuitBreakerRecordFailure" or "circuitBreakerResilientHttp";

    /// <summary>
    /// The endpoint URL is required for every OPC UA operation. The operation then decides which
    /// node slots are also needed.
    /// </summary>
    private static void AppendOpcUaMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.OpcUaEndpointUrl))
            missing.Add("opcua_endpoint_url");

        // The explicit operation takes precedence over the output type, so both "write" and
        // "opcUaWrite" reach the same case.
        var op = slots.OpcUaOperation ?? slots.OutputType;
        switch (op)
        {
            case "write":
            case "opcUaWrite":
                if (string.IsNullOrEmpty(slots.OpcUaNodeId))
                    missing.Add("opcua_node_id");
                if (string.IsNullOrEmpty(slots.OpcUaWriteValue))
                    missing.Add("opcua_write_value");
                break;
            case "browse":
            case "opcUaBrowse":
                break;
            // Read, any unrecognised operation, and a null operation all need a node id.
            default:
                if (string.IsNullOrEmpty(slots.OpcUaNodeId))
                    missing.Add("opcua_node_id");
                break;
        }
    }

    /// <summary>
    /// All four addressing slots are required for both reading and writing.
    /// </summary>
    private static void AppendBacnetMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.BacnetIpAddress))
            missing.Add("bacnet_ip_address");
        if (string.IsNullOrEmpty(slots.BacnetDeviceId))
            missing.Add("bacnet_device_id");
        if (string.IsNullOrEmpty(slots.BacnetObjectType))
            missing.Add("bacnet_object_type");
        if (string.IsNullOrEmpty(slots.BacnetObjectInstance))
            missing.Add("bacnet_object_instance");

        // A write is detected from either the output type or the operation slot. Only then is a
        // value to write required.
        if (slots.OutputType == "bacnetWrite" || slots.BacnetOperation == "write")
        {
            if (string.IsNullOrEmpty(slots.BacnetWriteValue))
                missing.Add("bacnet_write_value");
        }
    }

    /// <summary>
    /// Both the endpoint and the query are required. Neither can stand in for the other.
    /// </summary>
    private static void AppendGraphQLMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.GraphQLEndpoint))
            missing.Add("graphql_endpoint");
        if (string.IsNullOrEmpty(slots.GraphQLQuery))
            missing.Add("graphql_query");
    }

    /// <summary>
    /// Each of the three gRPC slots is required on its own, so up to three names can be added.
    /// </summary>
    private static void AppendGrpcMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.GrpcEndpoint))
            missing.Add("grpc_endpoint");
        if (string.IsNullOrEmpty(slots.GrpcService))
            missing.Add("grpc_service");
        if (string.IsNullOrEmpty(slots.GrpcMethod))
            missing.Add("grpc_method");
    }

    private static void AppendCryptoMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        // cryptoHash matches no case and needs no key. Encryption needs only the key, while
        // decryption also needs the IV.
        switch (slots.OutputType)
        {
            case "cryptoHmac":
                if (string.IsNullOrEmpty(slots.CryptoSecretKey))
                    missing.Add("crypto_secret_key");
                break;
            case "cryptoEncrypt":
            case "cryptoDecrypt":
                if (string.IsNullOrEmpty(slots.CryptoKey))
                    missing.Add("crypto_key");
                if (slots.OutputType == "cryptoDecrypt" && string.IsNullOrEmpty(slots.CryptoIv))
                    missing.Add("crypto_iv");
                break;
        }
    }

    /// <summary>
    /// Signing and verifying both need the secret key, so the operation is not checked here.
    /// </summary>
    private static void AppendJwtMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.JwtSecretKey))
            missing.Add("jwt_secret_key");
    }

    /// <summary>
    /// The key is checked because an output type set directly, not through inference, may arrive
    /// without one. Only the resilient HTTP variant also needs the webhook URL.
    /// </summary>
    private static void AppendCircuitBreakerMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.CircuitBreakerKey))
            missing.Add("circuit_breaker_key");
        if (slots.OutputType == "circuitBreakerResilientHttp" && string.IsNullOrEmpty(slots.WebhookUrl))
            missing.Add("webhook_url");
    }
}
