/*
 * Describes the "aws" connector and its four capability contracts (S3 put, SNS publish, SQS send
 * and Lambda invoke) as data: display metadata, setting fields and output schemas. Every
 * capability is an action with read-write security, side effects and cloud compatibility, and each
 * settings list begins with the same three region and credential fields before its own fields. The
 * executors' ConnectorId and CapabilityId overrides use the same strings, such as "aws" with
 * "s3PutObject", "snsPublish" and "lambdaInvoke". Output schemas describe each key as a "type —
 * meaning" string.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Aws;

/// <summary>
/// Pure description with no behaviour: it holds no state beyond the static credential array, and
/// every member returns constants or freshly built objects.
/// </summary>
public sealed class AwsConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same identifier the AWS executors return from their ConnectorId override.
    /// </summary>
    public override string ConnectorId => "aws";
    public override string DisplayName => "AWS";
    /// <summary>
    /// A cloud character followed by U+FE0F, the Unicode variation selector that asks for emoji
    /// rather than text rendering.
    /// </summary>
    public override string Icon => "☁\uFE0F";
    public override string Color => "#ff9900";
    public override string Description => "Amazon Web Services integrations: S3, SNS, SQS, and Lambda invoke.";
    /// <summary>
    /// Matches the CloudCompatible flag that every contract in Capabilities sets to true.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    // Credential settings shared across all AWS SDK capabilities.
    private static readonly SettingDefinition[] CredentialSettings =
    [
        new SettingDefinition { Name = "region",          Label = "AWS Region",           Type = "text", Required = true,  DefaultValue = "us-east-1" },
        new SettingDefinition { Name = "accessKeyId",     Label = "Access Key ID",        Type = "text", IsSecret = true },
        new SettingDefinition { Name = "secretAccessKey", Label = "Secret Access Key",    Type = "text", IsSecret = true },
    ];

    /// <summary>
    /// Expression-bodied, so each read builds a new list and new contracts, while the spread reuses
    /// the same three CredentialSettings objects in every capability. Region is required with
    /// default "us-east-1". The two key fields are optional because BuildCredentials returns null
    /// when either is blank, and the executors then build the client from the region alone.
    /// Defaults mirror executor fallbacks: the Lambda payload "{}" and invocationType
    /// "RequestResponse", where any value other than "Event" is sent as RequestResponse.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Content is marked required here, yet the executor only fails when both this setting
            // and the upstream "content" or "body" string are blank. For example, empty content
            // with upstream {"body":"hi"} uploads "hi". The contentType default "text/plain"
            // equals the executor's fallback when the setting is absent.
            CapabilityId = "s3PutObject",
            DisplayName  = "S3 Put Object",
            Icon         = "🪣",
            Color        = "#ff9900",
            Category     = "integration",
            Description  = "Uploads content to an object in an S3 bucket.",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.ReadWrite,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Settings = [.. CredentialSettings,
                new SettingDefinition { Name = "bucketName",   Label = "Bucket Name",   Type = "text",     Required = true },
                new SettingDefinition { Name = "key",          Label = "Object Key",    Type = "text",     Required = true },
                new SettingDefinition { Name = "content",      Label = "Content",       Type = "textarea", Required = true },
                new SettingDefinition { Name = "contentType",  Label = "Content Type",  Type = "text",     DefaultValue = "text/plain" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["bucket"] = "string — bucket name",
                ["key"]    = "string — object key",
                ["etag"]   = "string — S3 ETag of the uploaded object",
                ["ok"]     = "boolean — success flag",
            },
        },
        new CapabilityContract
        {
            CapabilityId = "snsPublish",
            DisplayName  = "SNS Publish",
            Icon         = "📢",
            Color        = "#ff9900",
            Category     = "integration",
            Description  = "Publishes a message to an SNS topic.",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.ReadWrite,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Settings = [.. CredentialSettings,
                new SettingDefinition { Name = "topicArn", Label = "Topic ARN",    Type = "text",     Required = true },
                new SettingDefinition { Name = "message",  Label = "Message",       Type = "textarea", Required = true },
                new SettingDefinition { Name = "subject",  Label = "Subject",       Type = "text" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["messageId"] = "string — SNS message ID",
                ["ok"]        = "boolean — success flag",
            },
        },
        new CapabilityContract
        {
            CapabilityId = "sqsSendMessage",
            DisplayName  = "SQS Send Message",
            Icon         = "📨",
            Color        = "#ff9900",
            Category     = "integration",
            Description  = "Sends a message to an SQS queue.",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.ReadWrite,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Settings = [.. CredentialSettings,
                new SettingDefinition { Name = "queueUrl",     Label = "Queue URL",     Type = "text",     Required = true },
                new SettingDefinition { Name = "message",      Label = "Message",       Type = "textarea", Required = true },
                new SettingDefinition { Name = "delaySeconds", Label = "Delay (seconds)", Type = "number" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["messageId"] = "string — SQS message ID",
                ["ok"]        = "boolean — success flag",
            },
        },
        new CapabilityContract
        {
            CapabilityId = "lambdaInvoke",
            DisplayName  = "Lambda Invoke",
            Icon         = "λ",
            Color        = "#ff9900",
            Category     = "integration",
            Description  = "Invokes an AWS Lambda function.",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.ReadWrite,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Settings = [.. CredentialSettings,
                new SettingDefinition { Name = "functionName",   Label = "Function Name",    Type = "text",     Required = true },
                new SettingDefinition { Name = "payload",        Label = "Payload (JSON)",   Type = "textarea", DefaultValue = "{}" },
                new SettingDefinition { Name = "invocationType", Label = "Invocation Type",  Type = "select",   DefaultValue = "RequestResponse",
                    Options =
                    [
                        new SettingOption { Value = "RequestResponse", Label = "Request/Response (synchronous)" },
                        new SettingOption { Value = "Event",           Label = "Event (asynchronous)" },
                    ] },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["statusCode"] = "number — HTTP status code returned by Lambda",
                ["payload"]    = "string — response payload (empty for Event invocations)",
                ["ok"]         = "boolean — success flag",
            },
        },
    ];
}
