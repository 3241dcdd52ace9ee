/*
 * Supplies the text of a clarifying question and a list of suggested answers for a named workflow
 * slot, for a chat flow that still needs that value. GetQuestion looks up a per-slot lambda and
 * calls it with the current intent and slots, so a few questions can quote values the user has
 * already given. GetSuggestions reads a static per-slot table, except for output destinations,
 * which can come from an injected catalog instead. Both tables are built once per instance when it
 * is created. Folder suggestions therefore reflect the environment at construction time, not at
 * the time of a call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat
{
    /// <summary>
    /// Keyed by slot-name strings that must match exactly what the caller passes. Nothing ties the
    /// question table to the suggestion table, so a slot can have a question with no suggestions,
    /// or the reverse.
    /// </summary>
    public class ClarifyingQuestionBank
    {
        /// <summary>
        /// Optional source of output-destination labels. When null, the output_destination slot
        /// gets suggestions only from the static table, and that table has no entry for it.
        /// </summary>
        private readonly IOutputDestinationCatalog? _destinations;

        /// <summary>
        /// The catalog is optional, so a bank built with no arguments still answers every question
        /// and every static suggestion.
        /// </summary>
        public ClarifyingQuestionBank(IOutputDestinationCatalog? destinations = null) =>
            _destinations = destinations;

        /// <summary>
        /// Each factory takes the intent and the current slots and returns the question text. Every
        /// entry here discards the intent. Only output_file_path, threshold_value, condition_field,
        /// sftp_remote_path and modbus_start_address read the slots, and they fall back to fixed
        /// wording when the value is null. Strings without the $ prefix are not interpolated, so
        /// text such as {{$input.payload}} reaches the user with its doubled braces as written.
        /// Adding $ to such a string would turn them into single literal braces.
        /// </summary>
        private readonly Dictionary<string, Func<IntentLabel, WorkflowSlots, string>> _questions = new()
        {
            ["serial_port"] = (_, _) =>
                "Which COM port is your device connected to? (e.g., COM3, COM4, /dev/ttyUSB0)",

            ["serial_interface"] = (_, _) =>
                "Which serial interface? RS232 (point-to-point) or RS485 (half-duplex bus)?",

            ["polling_interval"] = (_, _) =>
                "How often should I read from the device? (e.g., every 5 seconds, every minute)",

            ["folder_path"] = (_, _) =>
                "Which file or folder should I read from? Please provide the full path.",

            ["output_file_path"] = (_, slots) =>
                $"Where should I write the output? Enter the full path (e.g., {SuggestOutputPath(slots.FolderPath)})",

            ["schedule"] = (_, _) =>
                "When should this run? (e.g., every hour, daily at 8am, every 30 minutes)",

            ["ai_model"] = (_, _) =>
                "Which AI model should I use? I can use local Ollama (free, private) or OpenAI API.",

            ["threshold_value"] = (_, slots) =>
                $"What threshold should trigger the condition? (e.g., if {slots.SensorMetric ?? "value"} exceeds X)",

            ["condition_field"] = (_, slots) =>
                $"Which value should I check in the condition? (e.g., {slots.SensorMetric ?? "temperature"}, status, count)",

            ["output_destination"] = (_, _) =>
                "Where should I send the results? Options: send email, save to database, send HTTP webhook, write to file, upload to SFTP, post to Slack",

            ["email_to"] = (_, _) =>
                "Who should receive the email? (e.g. you@company.com)",

            ["webhook_url"] = (_, _) =>
                "What is the endpoint URL to send the data to? (e.g., https://my-server.com/webhook)",

            ["websocket_url"] = (_, _) =>
                "What is the WebSocket URL? (e.g., wss://stream.binance.com:9443/ws/btcusdt@trade)",

            ["slack_webhook_url"] = (_, _) =>
                "What is your Slack Incoming Webhook URL? (https://hooks.slack.com/services/...)",

            ["salesforce_instance_url"] = (_, _) =>
                "What is your Salesforce instance URL? (e.g., https://yourorg.my.salesforce.com)",

            ["salesforce_record_id"] = (_, _) =>
                "What is the Salesforce record ID to update? (18-character ID)",

            ["servicenow_instance_url"] = (_, _) =>
                "What is your ServiceNow instance URL? (e.g., https://yourcompany.service-now.com)",

            ["servicenow_title"] = (_, _) =>
                "What should the incident or change request title be? (short description)",

            ["servicenow_sys_id"] = (_, _) =>
                "What is the ServiceNow record sys_id? (32-character hex)",

            ["servicenow_incident_number"] = (_, _) =>
                "What is the incident number? (e.g., INC0010001)",

            ["hubspot_contact_email"] = (_, _) =>
                "What email address should the HubSpot contact use?",

            ["hubspot_deal_name"] = (_, _) =>
                "What should the HubSpot deal be named?",

            ["hubspot_contact_id"] = (_, _) =>
                "What is the HubSpot Contact ID to update?",

            ["stripe_amount"] = (_, _) =>
                "What is the payment amount? (e.g. 1999 for $19.99 in cents, or 19.99 for dollars)",

            ["stripe_customer_email"] = (_, _) =>
                "What email should the Stripe customer use?",

            ["stripe_payment_intent_id"] = (_, _) =>
                "What is the Stripe Payment Intent ID to refund? (pi_…)",

            ["stripe_webhook_secret"] = (_, _) =>
                "What is your Stripe webhook signing secret? (whsec_… from Stripe Dashboard)",

            ["aws_sns_topic_arn"] = (_, _) =>
                "What is the SNS Topic ARN? (arn:aws:sns:region:account:topic-name)",

            ["aws_sqs_queue_url"] = (_, _) =>
                "What is the SQS Queue URL? (https://sqs.region.amazonaws.com/account/queue-name)",

            ["aws_lambda_function"] = (_, _) =>
                "What is the Lambda function name or ARN to invoke?",

            ["redis_host"] = (_, _) =>
                "What is the Redis server hostname or IP address? (e.g., localhost, redis.example.com)",

            ["redis_key"] = (_, _) =>
                "What Redis key should I use? (e.g., session:user:123, cache:sensor:latest)",

            ["redis_value"] = (_, _) =>
                "What value should I store in Redis? (e.g., {{$input.payload}} or a static string)",

            ["redis_channel"] = (_, _) =>
                "What Redis Pub/Sub channel should I publish to? (e.g., events.orders)",

            ["redis_message"] = (_, _) =>
                "What message should I publish to the Redis channel? (e.g., {{$input.payload}})",

            ["unit_from"] = (_, _) =>
                "What is the source unit? (e.g., celsius, fahrenheit, kelvin, bar, psi, kg, lb, m, inch)",

            ["unit_to"] = (_, _) =>
                "What is the target unit? (e.g., fahrenheit, celsius, kPa, kg, feet)",

            ["unit_formula"] = (_, _) =>
                "What formula should I apply? Use x as the input variable (e.g., x * 3.28084)",

            ["prometheus_server_url"] = (_, _) =>
                "What is the Prometheus server base URL? (e.g., http://localhost:9090)",

            ["prometheus_metrics_url"] = (_, _) =>
                "What is the /metrics endpoint URL to scrape? (e.g., http://localhost:9100/metrics)",

            ["prometheus_query"] = (_, _) =>
                "What PromQL expression should I run? (e.g., up, rate(http_requests_total[5m]))",

            ["prometheus_alert_path"] = (_, _) =>
                "What webhook path should receive Alertmanager events? (e.g., /prom-alerts/high-temp)",

            ["influx_url"] = (_, _) =>
                "What is the InfluxDB server URL? (e.g., http://localhost:8086)",

            ["influx_org"] = (_, _) =>
                "What is your InfluxDB organization name? (e.g., my-org)",

            ["influx_bucket"] = (_, _) =>
                "Which InfluxDB bucket should receive the data points? (e.g., sensors, telemetry)",

            ["influx_flux"] = (_, _) =>
                "What Flux query should I run? (e.g., from(bucket:\"sensors\") |> range(start: -1h))",

            ["kafka_bootstrap_servers"] = (_, _) =>
                "What are the Kafka bootstrap servers? (e.g., localhost:9092)",

            ["kafka_topic"] = (_, _) =>
                "Which Kafka topic should be used? (e.g., events.orders, sensors.readings)",

            ["kafka_group_id"] = (_, _) =>
                "What consumer group ID should be used? (e.g., dalsavik-consumer)",

            ["elastic_url"] = (_, _) =>
                "What is the Elasticsearch cluster URL? (e.g., http://localhost:9200)",

            ["elastic_index"] = (_, _) =>
                "Which Elasticsearch index should be used? (e.g., app-logs, orders)",

            ["elastic_query"] = (_, _) =>
                "What Elasticsearch Query DSL should I run? (e.g., {\"match\":{\"level\":\"error\"}})",

            ["opensearch_url"] = (_, _) =>
                "What is the OpenSearch cluster URL? (e.g., https://localhost:9200)",

            ["opensearch_index"] = (_, _) =>
                "Which OpenSearch index should be used? (e.g., app-logs, orders)",

            ["opensearch_query"] = (_, _) =>
                "What OpenSearch Query DSL should I run? (e.g., {\"match\":{\"level\":\"error\"}})",

            ["canbus_interface"] = (_, _) =>
                "Which CAN interface should be used? (e.g., vcan0 for simulation, can0 on Linux)",

            ["canbus_can_id"] = (_, _) =>
                "Which CAN ID should be filtered? (e.g., 0x180 engine RPM, 0x200 speed, 0x300 doors)",

            ["canbus_data_hex"] = (_, _) =>
                "What payload data should be sent (hex bytes)? (e.g., 00FA01020304)",

            ["lorawan_application_id"] = (_, _) =>
                "What is the LoRaWAN application ID? (TTN or ChirpStack application name, e.g., my-app)",

            ["lorawan_device"] = (_, _) =>
                "What is the target device? TTN device ID (e.g., sensor-01) or ChirpStack DevEUI (16 hex chars)",

            ["lorawan_mqtt_host"] = (_, _) =>
                "What MQTT broker hosts the LoRaWAN integration? (e.g., localhost or eu1.cloud.thethings.network)",

            ["rabbitmq_host"] = (_, _) =>
                "What is the RabbitMQ host? (e.g., localhost, rabbitmq.example.com)",

            ["rabbitmq_queue"] = (_, _) =>
                "Which RabbitMQ queue should be used? (e.g., orders.inbound, sensors.readings)",

            ["rabbitmq_routing_key"] = (_, _) =>
                "What routing key should messages be published with? (e.g., orders.created, sensors.temp)",

            ["bacnet_ip_address"] = (_, _) =>
                "What is the BACnet device IP address? (e.g., 192.168.1.50)",

            ["bacnet_device_id"] = (_, _) =>
                "What is the BACnet device instance ID? (e.g., 12345)",

            ["bacnet_object_type"] = (_, _) =>
                "Which BACnet object type? (e.g., analogInput, analogOutput, binaryValue)",

            ["bacnet_object_instance"] = (_, _) =>
                "What is the BACnet object instance number? (e.g., 0, 1, 2)",

            ["bacnet_write_value"] = (_, _) =>
                "What value should be written to the BACnet property? (e.g., 22.5, 1, 0)",

            ["graphql_endpoint"] = (_, _) =>
                "What is the GraphQL endpoint URL? (e.g., https://api.example.com/graphql)",

            ["graphql_query"] = (_, _) =>
                "What GraphQL query or mutation should be executed? (e.g., query { users { id name } })",

            ["grpc_endpoint"] = (_, _) =>
                "What is the gRPC endpoint (host:port)? (e.g., localhost:50051, api.example.com:443)",

            ["grpc_service"] = (_, _) =>
                "What is the gRPC service name? (e.g., my.package.UserService)",

            ["grpc_method"] = (_, _) =>
                "What is the gRPC method name? (e.g., GetUser, CreateOrder)",

            ["crypto_secret_key"] = (_, _) =>
                "What is the HMAC secret key?",

            ["crypto_key"] = (_, _) =>
                "What is the AES key (base64-encoded, 32 bytes)?",

            ["crypto_iv"] = (_, _) =>
                "What is the AES IV (base64-encoded)?",

            ["jwt_secret_key"] = (_, _) =>
                "What is the JWT HMAC secret key?",

            ["circuit_breaker_key"] = (_, _) =>
                "What is the circuit key? (e.g., payment-api, inventory-service — used to track state per protected endpoint)",

            ["sftp_host"] = (_, _) =>
                "What is the SFTP server hostname or IP address? (e.g., sftp.example.com)",

            ["sftp_remote_path"] = (_, slots) =>
                $"What is the remote file path on the SFTP server? (e.g., /data/reports{(string.IsNullOrEmpty(slots.FileFilter) ? "" : $" — filter: {slots.FileFilter}")})",

            ["grafana_url"] = (_, _) =>
                "What is the Grafana instance URL? (e.g., https://grafana.example.com)",

            ["grafana_dashboard_uid"] = (_, _) =>
                "What is the Grafana dashboard UID to annotate? (You can find it in the dashboard URL after /d/)",

            ["grafana_api_key"] = (_, _) =>
                "What is the Grafana API key or service account token? (starts with glsa_...)",

            ["grafana_metric_name"] = (_, _) =>
                "What metric name should be pushed? (e.g., sensor_temperature_celsius)",

            ["barcode_port"] = (_, _) =>
                "Which serial port is the barcode scanner connected to? (e.g., COM3, /dev/ttyUSB0)",

            ["gpio_pin"] = (_, _) =>
                "Which GPIO pin number (BCM)? (e.g., 17 for a button on Raspberry Pi)",

            ["geo_radius_meters"] = (_, _) =>
                "What is the geofence radius in meters? (e.g., 500 for a warehouse zone)",

            ["geo_center"] = (_, _) =>
                "What are the geofence center coordinates? (latitude, longitude — e.g., 44.4268, 26.1025)",

            ["geo_point"] = (_, _) =>
                "What are the point coordinates to check? (latitude, longitude from GPS payload)",

            ["geo_coordinates"] = (_, _) =>
                "Provide two coordinate pairs as lat,lon (e.g., 44.4268,26.1025 and 44.4378,26.0979)",

            ["sla_duration_minutes"] = (_, _) =>
                "What is the SLA duration in minutes? (e.g., 60 for a one-hour response target)",

            ["sla_deadline"] = (_, _) =>
                "What is the SLA deadline? (ISO timestamp, or use {{deadline}} from a prior Start Timer node)",

            ["sla_escalate_to"] = (_, _) =>
                "Who should receive the escalation? (email, Slack channel, or team name — e.g., ops@example.com or #support-escalations)",

            ["xml_xpath"] = (_, _) =>
                "What XPath expression should extract the value? (e.g., //Envelope/Body/Result or /response/status)",

            ["csv_file_path"] = (_, _) =>
                "What is the local CSV file path? (e.g., C:\\data\\report.csv or /data/input.csv)",

            ["excel_file_path"] = (_, _) =>
                "What is the local Excel file path? (e.g., C:\\data\\report.xlsx or /data/input.xlsx)",

            ["modbus_host"] = (_, _) =>
                "What is the PLC or Modbus gateway IP address or hostname? (e.g., 192.168.1.10)",

            ["modbus_port"] = (_, _) =>
                "Which TCP port does the Modbus device listen on? (default: 502)",

            ["modbus_start_address"] = (_, slots) =>
                $"What is the start register/coil address for {slots.ModbusOperation ?? "readHoldingRegisters"}? (e.g., 0 or 40001)",

            ["modbus_operation"] = (_, _) =>
                "Which Modbus operation? readHoldingRegisters, readInputRegisters, readCoils, writeSingleRegister, etc.",

            ["opcua_endpoint_url"] = (_, _) =>
                "What is the OPC UA server endpoint URL? (e.g., opc.tcp://192.168.1.10:4840)",

            ["opcua_node_id"] = (_, _) =>
                "What is the OPC UA Node ID to read or write? (e.g., ns=2;s=Temperature or ns=2;i=1001)",

            ["opcua_write_value"] = (_, _) =>
                "What value should I write to the OPC UA node? (e.g., 42, true, \"ON\")",

            ["mcp_transport"] = (_, _) =>
                "How does the MCP server connect? stdio (local process like npx) or SSE (remote HTTP URL)?",

            ["mcp_command"] = (_, _) =>
                "What command starts the MCP server? (e.g., npx @modelcontextprotocol/server-filesystem /tmp)",

            ["mcp_sse_url"] = (_, _) =>
                "What is the SSE URL of the MCP server? (e.g., http://localhost:3001/sse)",

            ["llm_api_key"] = (_, _) =>
                "What is the API key for the LLM provider? (leave blank for local Ollama)",

            ["weather_location"] = (_, _) =>
                "Which location should I fetch weather for? (city name or lat,lon — e.g. London or 44.4,26.1)",

            ["vision_image_path"] = (_, _) =>
                "What is the full path to the image file for OCR? (e.g. C:/scans/invoice.png)",

            ["speech_audio_path"] = (_, _) =>
                "What is the path to the audio file to transcribe? (WAV recommended, e.g. C:/recordings/call.wav)",

            ["speech_text"] = (_, _) =>
                "What text should be spoken by text-to-speech?",

            ["mqtt_topic"] = (_, _) =>
                "Which MQTT topic should I use? (e.g. sensors/temperature or home/light/set)",

            ["command_line_command"] = (_, _) =>
                "Which command should I run on the host? (e.g. ping, dotnet, python script.py)",

            ["s7_host"] = (_, _) =>
                "What is the Siemens S7 PLC IP address? (e.g. 192.168.1.10)",

            ["s7_address"] = (_, _) =>
                "Which S7 tag address should I read or write? (e.g. DB1.DBD0, M0.0, I0.1)",

            ["zigbee_device_name"] = (_, _) =>
                "Which ZigBee device name (Zigbee2MQTT friendly name)? (e.g. bedroom_sensor)",

            ["matter_address"] = (_, _) =>
                "What is the Matter device IP address? (e.g. 192.168.1.50)",

        };

        /// <summary>
        /// Dictionary lookup is case-sensitive and throws ArgumentNullException for a null slot.
        /// Slots must be non-null whenever the key is one of the five factories that read it,
        /// because those factories dereference it. Two traces show how the text is built. For
        /// "modbus_start_address" with ModbusOperation null, the question reads "...for
        /// readHoldingRegisters? (e.g., 0 or 40001)". For "output_file_path" with FolderPath
        /// "C:/data/input.csv", the example becomes C:/data/output.csv.
        /// </summary>
        public string GetQuestion(string slot, IntentLabel intent, WorkflowSlots slots)
        {
            // Any unknown slot still gets a question: underscores become spaces. For example,
            // "tank_level_limit" yields "Can you tell me more about tank level limit?".
            return _questions.TryGetValue(slot, out var factory)
                ? factory(intent, slots)
                : $"Can you tell me more about {slot.Replace('_', ' ')}?";
        }

        /// <summary>
        /// Never returns null: the result is the catalog labels, the static list, or an empty list.
        /// Callers can render the result directly without a null check.
        /// </summary>
        public List<string> GetSuggestions(string slot)
        {
            // Only the output_destination slot consults the catalog. Every other slot goes
            // straight to the static table.
            if (slot == "output_destination" && _destinations != null)
            {
                // The argument 12 is passed to the catalog as is. This method does not trim or
                // check how many labels come back.
                var dynamic = _destinations.GetSuggestionLabels(12);
                // An empty catalog result falls through to the static lookup. Because the static
                // table has no output_destination key, the caller then gets an empty list. ToList
                // copies the labels, so this path gives the caller its own list.
                if (dynamic.Count > 0)
                    return dynamic.ToList();
            }

            // On a hit, the list returned is the same instance stored in _suggestions, not a copy.
            // Changes a caller makes to it are seen by later calls on this bank. An unknown slot
            // gets a new empty list on each call.
            return _suggestions.TryGetValue(slot, out var suggestions)
                ? suggestions
                : new List<string>();
        }


        /// <summary>
        /// Holds static answer options per slot. Entries such as "Configure in node after
        /// generation" or {{$input.payload...}} templates are offered as answers in their own
        /// right. Slots like salesforce_record_id, crypto_iv, geo_point and sla_deadline have
        /// questions but no entry here, so they get an empty list. folder_path and output_file_path
        /// each call BuildFolderSuggestions separately, giving two distinct lists with the same
        /// contents.
        /// </summary>
        private readonly Dictionary<string, List<string>> _suggestions = new()
        {
            ["serial_port"] = new() { "COM3", "COM4", "COM5", "COM8", "/dev/ttyUSB0" },
            ["serial_interface"] = new() { "RS232", "RS485" },
            ["polling_interval"] = new() { "Every 5 seconds", "Every minute", "Every hour" },
            ["folder_path"] = BuildFolderSuggestions(),
            ["ai_model"] = new() { "Ollama (local)", "OpenAI GPT-4o", "Ollama Mistral" },
            ["email_to"] = new() { "me@company.com", "configure on node after generation" },
            ["output_file_path"] = BuildFolderSuggestions(),
            ["schedule"] = new() { "Every hour", "Daily at 8am", "Every 30 minutes", "Every day at midnight" },
            ["threshold_value"] = new() { "30", "50", "100", "Custom value" },
            ["condition_field"] = new() { "temperature", "humidity", "pressure", "value" },
            ["webhook_url"] = new() { "https://webhook.site/...", "https://api.example.com/notify" },
            ["websocket_url"] = new() { "wss://stream.binance.com:9443/ws/btcusdt@trade", "wss://api.example.com/ws" },
            ["slack_webhook_url"] = new() { "https://hooks.slack.com/services/T.../B.../...", "Configure in node after generation" },
            ["salesforce_instance_url"] = new() { "https://yourorg.my.salesforce.com", "https://company.my.salesforce.com" },
            ["servicenow_instance_url"] = new() { "https://dev12345.service-now.com", "https://yourcompany.service-now.com" },
            ["servicenow_title"] = new() { "Server unreachable", "Application error", "Scheduled maintenance" },
            ["servicenow_sys_id"] = new() { "a1b2c3d4e5f6789012345678abcdef01" },
            ["servicenow_incident_number"] = new() { "INC0010001", "INC0010042" },
            ["hubspot_contact_email"] = new() { "lead@example.com", "{{$input.payload.email}}" },
            ["hubspot_deal_name"] = new() { "New Enterprise Deal", "{{$input.payload.dealName}}" },
            ["stripe_amount"] = new() { "1999", "4999", "9900" },
            ["stripe_customer_email"] = new() { "customer@example.com", "{{$input.payload.email}}" },
            ["stripe_payment_intent_id"] = new() { "pi_...", "{{$input.payload.paymentIntentId}}" },
            ["aws_sns_topic_arn"] = new() { "arn:aws:sns:us-east-1:123456789012:alerts", "Configure in node after generation" },
            ["aws_sqs_queue_url"] = new() { "https://sqs.us-east-1.amazonaws.com/123456789012/my-queue", "Configure in node after generation" },
            ["aws_lambda_function"] = new() { "process-webhook", "my-api-handler", "{{$input.payload.functionName}}" },
            ["redis_host"] = new() { "localhost", "127.0.0.1", "redis.example.com" },
            ["redis_key"] = new() { "session:user:123", "cache:sensor:latest", "{{$input.payload.key}}" },
            ["redis_value"] = new() { "{{$input.payload}}", "{{$input.payload.value}}" },
            ["redis_channel"] = new() { "events.orders", "alerts.sensors", "notifications" },
            ["redis_message"] = new() { "{{$input.payload}}", "{{$input.payload.message}}" },
            ["unit_from"] = new() { "celsius", "fahrenheit", "bar", "psi", "kg", "lb", "m", "inch" },
            ["unit_to"] = new() { "fahrenheit", "celsius", "kPa", "kg", "feet", "m" },
            ["unit_formula"] = new() { "x * 3.28084", "x * 1.8 + 32", "x / 1000" },
            ["prometheus_server_url"] = new() { "http://localhost:9090", "http://prometheus:9090", "https://prometheus.example.com" },
            ["prometheus_metrics_url"] = new() { "http://localhost:9100/metrics", "http://node-exporter:9100/metrics" },
            ["prometheus_query"] = new() { "up", "rate(http_requests_total[5m])", "node_cpu_seconds_total" },
            ["prometheus_alert_path"] = new() { "/prom-alerts", "/prom-alerts/high-temp", "/webhooks/alertmanager" },
            ["influx_url"] = new() { "http://localhost:8086", "http://influxdb:8086", "https://us-east-1-1.aws.cloud2.influxdata.com" },
            ["influx_org"] = new() { "my-org", "default", "production" },
            ["influx_bucket"] = new() { "sensors", "telemetry", "metrics", "iot" },
            ["kafka_bootstrap_servers"] = new() { "localhost:9092", "kafka:9092", "broker.example.com:9092" },
            ["kafka_topic"] = new() { "events.orders", "sensors.readings", "notifications.alerts" },
            ["kafka_group_id"] = new() { "dalsavik-consumer", "dalsavik-trigger", "my-app-group" },
            ["elastic_url"] = new() { "http://localhost:9200", "https://my-deployment.es.us-east-1.aws.elastic-cloud.com" },
            ["elastic_index"] = new() { "app-logs", "orders", "sensors", "alerts-*" },
            ["elastic_query"] = new() { "{\"match_all\":{}}", "{\"match\":{\"level\":\"error\"}}", "{\"range\":{\"@timestamp\":{\"gte\":\"now-1h\"}}}" },
            ["canbus_interface"] = new() { "vcan0", "can0", "can1" },
            ["canbus_can_id"] = new() { "0x180", "0x200", "0x300", "0x100" },
            ["canbus_data_hex"] = new() { "00FA", "01020304", "DEADBEEF" },
            ["opensearch_url"] = new() { "https://localhost:9200", "https://search-my-domain.us-east-1.es.amazonaws.com" },
            ["opensearch_index"] = new() { "app-logs", "orders", "sensors", "alerts-*" },
            ["opensearch_query"] = new() { "{\"match_all\":{}}", "{\"match\":{\"level\":\"error\"}}", "{\"range\":{\"@timestamp\":{\"gte\":\"now-1h\"}}}" },
            ["lorawan_application_id"] = new() { "my-app", "sensors", "fleet-tracker" },
            ["lorawan_device"] = new() { "sensor-01", "0123456789ABCDEF", "valve-controller" },
            ["lorawan_mqtt_host"] = new() { "localhost", "eu1.cloud.thethings.network", "mqtt.example.com" },
            ["rabbitmq_host"] = new() { "localhost", "rabbitmq", "rabbitmq.example.com" },
            ["rabbitmq_queue"] = new() { "orders.inbound", "sensors.readings", "notifications.alerts" },
            ["rabbitmq_routing_key"] = new() { "orders.created", "sensors.temp", "notifications.alert" },
            ["bacnet_ip_address"] = new() { "192.168.1.50", "192.168.0.100", "10.0.0.25" },
            ["bacnet_device_id"] = new() { "12345", "1001", "200" },
            ["bacnet_object_type"] = new() { "analogInput", "analogOutput", "analogValue", "binaryInput", "binaryValue" },
            ["bacnet_object_instance"] = new() { "0", "1", "2" },
            ["bacnet_write_value"] = new() { "22.5", "1", "0", "75" },
            ["graphql_endpoint"] = new() { "https://api.example.com/graphql", "https://countries.example/graphql", "http://localhost:4000/graphql" },
            ["graphql_query"] = new() { "query { users { id name email } }", "mutation { createOrder(input: {}) { id } }", "query { __typename }" },
            ["grpc_endpoint"] = new() { "localhost:50051", "api.example.com:443", "grpc.internal:50051" },
            ["grpc_service"] = new() { "my.package.UserService", "orders.OrderService", "inventory.InventoryService" },
            ["grpc_method"] = new() { "GetUser", "CreateOrder", "ListItems" },
            ["crypto_secret_key"] = new() { "my-webhook-secret", "prod-signing-key", "shared-hmac-key" },
            ["jwt_secret_key"] = new() { "my-jwt-secret", "prod-api-key", "shared-hs256-key" },
            ["circuit_breaker_key"] = new() { "payment-api", "inventory-service", "partner-webhook" },
            ["crypto_key"] = new() { "base64-32-byte-key", "paste-from-secrets-manager" },
            ["influx_flux"] = new() { "from(bucket:\"sensors\") |> range(start: -1h) |> limit(n: 10)", "from(bucket:\"metrics\") |> range(start: -24h)" },
            ["sftp_host"] = new() { "sftp.example.com", "192.168.1.100", "files.myserver.com" },
            ["sftp_remote_path"] = new() { "/data/reports", "/uploads", "/home/deploy/incoming" },
            ["grafana_url"] = new() { "https://grafana.example.com", "http://localhost:3000", "https://monitoring.mycompany.com" },
            ["grafana_dashboard_uid"] = new() { "abc123", "production-overview", "sensor-metrics" },
            ["grafana_api_key"] = new() { "glsa_xxxxxxxxxxxx", "Service account token" },
            ["grafana_metric_name"] = new() { "sensor_temperature_celsius", "cpu_usage_percent", "memory_used_bytes" },
            ["barcode_port"] = new() { "COM3", "COM4", "/dev/ttyUSB0" },
            ["gpio_pin"] = new() { "17", "27", "22", "23" },
            ["geo_radius_meters"] = new() { "100", "250", "500", "1000" },
            ["geo_center"] = new() { "44.4268, 26.1025", "51.5074, -0.1278", "40.7128, -74.0060" },
            ["sla_duration_minutes"] = new() { "30", "60", "120", "240" },
            ["sla_escalate_to"] = new() { "ops@example.com", "#support-escalations", "manager@example.com" },
            ["xml_xpath"] = new() { "//result", "//Envelope/Body/Response", "/catalog/book/title" },
            ["csv_file_path"] = new() { "C:\\data\\report.csv", "C:\\exports\\output.csv", "/data/feeds/input.csv" },
            ["excel_file_path"] = new() { "C:\\data\\report.xlsx", "C:\\exports\\output.xlsx", "/data/feeds/input.xlsx" },
            ["modbus_host"] = new() { "192.168.1.10", "192.168.0.100", "plc.local" },
            ["modbus_port"] = new() { "502", "1502" },
            ["modbus_start_address"] = new() { "0", "40001", "30001", "1" },
            ["modbus_operation"] = new() { "readHoldingRegisters", "readInputRegisters", "readCoils", "writeSingleRegister" },
            ["opcua_endpoint_url"] = new() { "opc.tcp://localhost:4840", "opc.tcp://192.168.1.10:4840" },
            ["opcua_node_id"] = new() { "ns=2;s=Temperature", "ns=2;i=1001", "i=85" },
            ["opcua_write_value"] = new() { "42", "true", "false", "{{$input.payload.value}}" },
            ["mcp_transport"] = new() { "stdio (local process)", "sse (remote HTTP)" },
            ["mcp_command"] = new() { "npx @modelcontextprotocol/server-filesystem /tmp", "npx @modelcontextprotocol/server-github", "uvx mcp-server-sqlite" },
            ["mcp_sse_url"] = new() { "http://localhost:3001/sse", "https://mcp.example.com/sse" },
            ["llm_api_key"] = new() { "sk-... (OpenAI)", "Leave blank for Ollama" },
            ["weather_location"] = new() { "London", "Bucharest", "Berlin", "51.5,-0.1" },
            ["vision_image_path"] = new() { "C:/scans/invoice.png", "/data/meter.jpg", "C:/images/doc.png" },
            ["speech_audio_path"] = new() { "C:/recordings/call.wav", "C:/voice/note.wav", "{{$input.payload.path}}" },
            ["speech_text"] = new() { "Attention: line stop required.", "Order ready for pickup.", "All clear on floor three." },
            ["mqtt_topic"] = new() { "sensors/temperature", "home/bedroom/light", "zigbee2mqtt/+/state" },
            ["command_line_command"] = new() { "ping", "dotnet", "python", "powershell" },
            ["s7_host"] = new() { "192.168.1.10", "192.168.0.50", "plc.local" },
            ["s7_address"] = new() { "DB1.DBD0", "M0.0", "I0.1", "DB10.DBW2" },
            ["zigbee_device_name"] = new() { "bedroom_sensor", "kitchen_plug", "livingroom_temp" },
            ["matter_address"] = new() { "192.168.1.50", "192.168.1.100" },

        };

        /// <summary>
        /// Builds a short list of sensible folder suggestions for the current OS.
        /// </summary>
        private static List<string> BuildFolderSuggestions()
        {
            // The user profile is the base for the Downloads folder on every platform, and for
            // Documents off Windows. If it resolves to an empty string, the My Documents folder is
            // used instead.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // If both folders resolve to empty, Path.Combine("", "Downloads") gives the relative
            // path "Downloads". The suggestions are then relative rather than absolute.
            if (string.IsNullOrEmpty(userProfile))
                userProfile = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The two branches differ in both source and separators. Windows takes Documents from
            // the special folder and rewrites backslashes to forward slashes. Other systems build
            // both paths under the profile and keep the native separator.
            if (OperatingSystem.IsWindows())
            {
                // On Windows, Documents comes from the special folder itself, not from profile +
                // "Documents". It therefore follows the folder's configured location rather than
                // assuming it sits under the profile.
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var downloads = Path.Combine(userProfile, "Downloads");
                // Downloads is listed first, then Documents, and the order is the same on both
                // branches.
                return new List<string>
                {
                    downloads.Replace('\\', '/'),
                    docs.Replace('\\', '/'),
                };
            }

            // With a profile of /home/user, this returns /home/user/Downloads and
            // /home/user/Documents. No separator rewrite is needed because the native separator is
            // already a forward slash.
            return new List<string>
            {
                Path.Combine(userProfile, "Downloads"),
                Path.Combine(userProfile, "Documents"),
            };
        }

        /// <summary>
        /// Constructs a sensible suggested output path from the input folder path.
        /// e.g. C:/data/input.csv  ->  C:/data/output.csv
        /// </summary>
        private static string SuggestOutputPath(string? inputPath)
        {
            // With no input path, a fixed Windows-style default is suggested regardless of the
            // operating system.
            if (string.IsNullOrEmpty(inputPath))
                return "C:/output/result.txt";

            // Replace "input" anywhere in the path with "output", otherwise append "_out"
            var dir = System.IO.Path.GetDirectoryName(inputPath) ?? "";
            // The directory, name and extension computed here are used only by the fallback at the
            // end, when the path contains no "input".
            var name = System.IO.Path.GetFileNameWithoutExtension(inputPath) ?? "";
            // The extension includes its leading dot, for example ".csv". It is empty when the
            // path has none, so the fallback then appends "_out" with no extension.
            var ext = System.IO.Path.GetExtension(inputPath) ?? "";

            // Replaces every case-insensitive match anywhere in the full path, including directory
            // names and parts of longer words, always with lowercase "output". Examples:
            // C:/data/input.csv becomes C:/data/output.csv, C:/Inputs/a.csv becomes
            // C:/outputs/a.csv, and /srv/inputfile.txt becomes /srv/outputfile.txt.
            var replaced = System.Text.RegularExpressions.Regex.Replace(
                inputPath,
                @"input",
                "output",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The strings differ only if at least one match was replaced. In that case the
            // rewritten path is returned with backslashes turned into forward slashes, and "_out"
            // is not added.
            if (replaced != inputPath)
                return replaced.Replace('\\', '/');

            // Fallback when no "input" occurs. /srv/data/sales.csv becomes
            // /srv/data/sales_out.csv, and a folder path like /srv/data becomes /srv/data_out. A
            // trailing slash, as in /srv/data/, leaves an empty name and extension, giving
            // /srv/data/_out.
            return Path.Combine(dir, name + "_out" + ext).Replace('\\', '/');
        }
    }
}
