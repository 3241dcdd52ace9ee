/*
 * Lists the required workflow settings that are still blank, with one helper per integration
 * family inside the SlotFiller class. Each helper reads a WorkflowSlots object and tests fields
 * with string.IsNullOrEmpty. For each blank field it appends a snake_case slot name to the shared
 * missing list. Nothing here removes, sorts or deduplicates entries, so the list keeps the order
 * in which the checks run. Most helpers branch on OutputType, and some on TriggerType or
 * UnitConvertKind, so a field is demanded just for the operations that use it.
 */
using System.Collections.Generic;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat;

public partial class SlotFiller
{
    /// <summary>
    /// A scrape needs the metrics URL, while a PromQL query needs both the server URL and the
    /// query, appended in that order. Any other OutputType, such as "influxWrite", leaves the list
    /// unchanged.
    /// </summary>
    private static void AppendPrometheusMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        switch (slots.OutputType)
        {
            case "prometheusScrape":
                // IsNullOrEmpty treats a whitespace-only value as filled, so "   " is not reported
                // as missing in any of these checks.
                if (string.IsNullOrEmpty(slots.PrometheusMetricsUrl))
                    missing.Add("prometheus_metrics_url");
                break;
            case "prometheusQueryPromQL":
                if (string.IsNullOrEmpty(slots.PrometheusServerUrl))
                    missing.Add("prometheus_server_url");
                if (string.IsNullOrEmpty(slots.PrometheusQuery))
                    missing.Add("prometheus_query");
                break;
        }
    }

    /// <summary>
    /// The URL and org are checked before the switch, so they are demanded for every OutputType
    /// that reaches this helper. For example, influxQueryFlux with just InfluxUrl set yields
    /// "influx_org" then "influx_flux".
    /// </summary>
    private static void AppendInfluxMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.InfluxUrl))
            missing.Add("influx_url");
        if (string.IsNullOrEmpty(slots.InfluxOrg))
            missing.Add("influx_org");
        switch (slots.OutputType)
        {
            case "influxWrite":
                if (string.IsNullOrEmpty(slots.InfluxBucket))
                    missing.Add("influx_bucket");
                break;
            case "influxQueryFlux":
                if (string.IsNullOrEmpty(slots.InfluxFlux))
                    missing.Add("influx_flux");
                break;
        }
    }

    /// <summary>
    /// The topic is required for every OutputType that reaches this helper, but the group id only
    /// for kafkaConsume. A non-consume type with a topic set therefore adds nothing.
    /// </summary>
    private static void AppendKafkaMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.KafkaTopic))
            missing.Add("kafka_topic");
        if (slots.OutputType == "kafkaConsume" && string.IsNullOrEmpty(slots.KafkaGroupId))
            missing.Add("kafka_group_id");
    }

    /// <summary>
    /// The URL and index are always checked, and the query only for elasticSearch. An empty slots
    /// object with that type yields three names in URL, index, query order.
    /// </summary>
    private static void AppendElasticMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.ElasticUrl))
            missing.Add("elastic_url");
        if (string.IsNullOrEmpty(slots.ElasticIndex))
            missing.Add("elastic_index");
        if (slots.OutputType == "elasticSearch" && string.IsNullOrEmpty(slots.ElasticQuery))
            missing.Add("elastic_query");
    }

    /// <summary>
    /// This helper mirrors the Elastic one: URL and index are checked unconditionally, and the
    /// query only for openSearchSearch.
    /// </summary>
    private static void AppendOpenSearchMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.OpenSearchUrl))
            missing.Add("opensearch_url");
        if (string.IsNullOrEmpty(slots.OpenSearchIndex))
            missing.Add("opensearch_index");
        if (slots.OutputType == "openSearchSearch" && string.IsNullOrEmpty(slots.OpenSearchQuery))
            missing.Add("opensearch_query");
    }

    private static void AppendCanBusMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        if (string.IsNullOrEmpty(slots.CanBusInterface))
            missing.Add("canbus_interface");
        // The CAN id is demanded if either the trigger or the output involves a specific frame. A
        // canBusMessageReceived trigger alone is enough, whatever the OutputType.
        if (slots.TriggerType == "canBusMessageReceived"
            || slots.OutputType == "canBusReceive"
            || slots.OutputType == "canBusSend")
        {
            if (string.IsNullOrEmpty(slots.CanBusCanId))
                missing.Add("canbus_can_id");
        }

        // With canBusSend and nothing set, the list gains "canbus_interface", "canbus_can_id" and
        // "canbus_data_hex" in that order.
        if (slots.OutputType == "canBusSend" && string.IsNullOrEmpty(slots.CanBusDataHex))
            missing.Add("canbus_data_hex");
    }

    /// <summary>
    /// No connection field is checked here. Publish needs a routing key, consume needs a queue, and
    /// other types add nothing.
    /// </summary>
    private static void AppendRabbitMqMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        switch (slots.OutputType)
        {
            case "rabbitMqPublish":
                if (string.IsNullOrEmpty(slots.RabbitMqRoutingKey))
                    missing.Add("rabbitmq_routing_key");
                break;
            case "rabbitMqConsume":
                if (string.IsNullOrEmpty(slots.RabbitMqQueue))
                    missing.Add("rabbitmq_queue");
                break;
        }
    }

    private static void AppendCrmMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        switch (slots.OutputType)
        {
            // The three Salesforce types fall through to one shared instance-URL check.
            case "salesforceLead":
            case "salesforceCase":
            case "salesforceUpdate":
                if (string.IsNullOrEmpty(slots.SalesforceInstanceUrl))
                    missing.Add("salesforce_instance_url");
                // The inner test narrows the shared case so that a record id is asked for only
                // when updating, not when creating a lead or case.
                if (slots.OutputType == "salesforceUpdate" &&
                    string.IsNullOrEmpty(slots.SalesforceRecordId))
                    missing.Add("salesforce_record_id");
                break;
            case "hubspotContact":
                // The appended name need not match the property name: HubSpotEmail is reported as
                // "hubspot_contact_email".
                if (string.IsNullOrEmpty(slots.HubSpotEmail))
                    missing.Add("hubspot_contact_email");
                break;
            case "hubspotDeal":
                if (string.IsNullOrEmpty(slots.HubSpotDealName))
                    missing.Add("hubspot_deal_name");
                break;
            case "hubspotUpdateContact":
                if (string.IsNullOrEmpty(slots.HubSpotContactId))
                    missing.Add("hubspot_contact_id");
                break;
        }
    }

    private static void AppendServiceNowMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        // The instance URL is required before the switch for every ServiceNow operation. Each case
        // then adds at most one operation-specific field.
        if (string.IsNullOrEmpty(slots.ServiceNowInstanceUrl))
            missing.Add("servicenow_instance_url");
        switch (slots.OutputType)
        {
            case "serviceNowCreateIncident":
            case "serviceNowCreateChange":
                if (string.IsNullOrEmpty(slots.ServiceNowTitle))
                    missing.Add("servicenow_title");
                break;
            case "serviceNowUpdateIncident":
            // Updating an incident and adding a work note both address an existing record, so both
            // fall through to the sys id check.
            case "serviceNowAddWorkNote":
                if (string.IsNullOrEmpty(slots.ServiceNowSysId))
                    missing.Add("servicenow_sys_id");
                break;
            case "serviceNowGetIncident":
                if (string.IsNullOrEmpty(slots.ServiceNowIncidentNumber))
                    missing.Add("servicenow_incident_number");
                break;
        }
    }

    private static void AppendStripeMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        switch (slots.OutputType)
        {
            case "stripePaymentIntent":
                if (string.IsNullOrEmpty(slots.StripeAmount))
                    missing.Add("stripe_amount");
                break;
            case "stripeCustomer":
                if (string.IsNullOrEmpty(slots.StripeCustomerEmail))
                    missing.Add("stripe_customer_email");
                break;
            case "stripeRefund":
                if (string.IsNullOrEmpty(slots.StripePaymentIntentId))
                    missing.Add("stripe_payment_intent_id");
                break;
        }

        // This check runs after the switch and depends on TriggerType, not OutputType. A
        // stripeWebhook trigger therefore needs the signing secret even when the output is not a
        // Stripe one. It is reported as "stripe_webhook_secret".
        if (slots.TriggerType == "stripeWebhook" &&
            string.IsNullOrEmpty(slots.StripeWebhookSigningSecret))
            missing.Add("stripe_webhook_secret");
    }

    private static void AppendAwsMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        switch (slots.OutputType)
        {
            case "awsSnsPublish":
                if (string.IsNullOrEmpty(slots.AwsSnsTopicArn))
                    missing.Add("aws_sns_topic_arn");
                break;
            case "awsSqsSend":
                if (string.IsNullOrEmpty(slots.AwsSqsQueueUrl))
                    missing.Add("aws_sqs_queue_url");
                break;
            case "awsLambdaInvoke":
                // The function name is reported as "aws_lambda_function", without a "_name"
                // suffix.
                if (string.IsNullOrEmpty(slots.AwsLambdaFunctionName))
                    missing.Add("aws_lambda_function");
                break;
        }
    }

    private static void AppendRedisMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        // The host is required for every Redis OutputType that reaches this helper, including
        // types the switch does not list.
        if (string.IsNullOrEmpty(slots.RedisHost))
            missing.Add("redis_host");
        switch (slots.OutputType)
        {
            case "redisGet":
            case "redisSet":
            case "redisDelete":
                if (string.IsNullOrEmpty(slots.RedisKey))
                    missing.Add("redis_key");
                // Only a set needs a value. For example, redisSet with a key but no value adds
                // "redis_value", while redisGet with the same slots adds nothing beyond the host
                // check.
                if (slots.OutputType == "redisSet" && string.IsNullOrEmpty(slots.RedisValue))
                    missing.Add("redis_value");
                break;
            case "redisPublish":
                if (string.IsNullOrEmpty(slots.RedisChannel))
                    missing.Add("redis_channel");
                if (string.IsNullOrEmpty(slots.RedisMessage))
                    missing.Add("redis_message");
                break;
        }
    }

    private static void AppendUnitMissingSlots(List<string> missing, WorkflowSlots slots)
    {
        // Any other UnitConvertKind, including null, takes the else branch and needs both the from
        // and to units. Only "convertGeneric" asks for a formula instead.
        if (slots.UnitConvertKind == "convertGeneric")
        {
            if (string.IsNullOrEmpty(slots.UnitFormula))
                missing.Add("unit_formula");
        }
        else
        {
            if (string.IsNullOrEmpty(slots.UnitFrom))
                missing.Add("unit_from");
            if (string.IsNullOrEmpty(slots.UnitTo))
                missing.Add("unit_to");
        }
    }
}
