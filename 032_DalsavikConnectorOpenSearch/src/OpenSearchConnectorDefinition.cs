/*
 * Declares the OpenSearch connector's catalogue entry: fixed display metadata plus capability
 * contracts for three triggers and fifteen actions, each with its settings form and output schema.
 * Every contract comes from one of two private factories, Trigger or Action, which fill the fields
 * shared by that kind and pass the capability's own settings through
 * OpenSearchCapabilitySettings.Merge. The capability ids declared here are the strings the
 * executor classes in this document return from CapabilityId, under the same connector id
 * "openSearch". Nothing is cached, so the whole list is rebuilt on every read of Capabilities.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Carries no fields; every member is an override returning a constant or a freshly built value, so
/// any two instances describe the same connector identically.
/// </summary>
public sealed class OpenSearchConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The executors in this document return this exact string from ConnectorId, so renaming it
    /// here alone would leave the definition and its executors with different connector ids.
    /// </summary>
    public override string ConnectorId => "openSearch";
    public override string DisplayName => "OpenSearch";
    public override string Icon => "🔎";
    public override string Color => "#005eb8";
    public override string Description => "Index, search, aggregate, and manage documents in self-hosted OpenSearch clusters and managed OpenSearch services.";
    /// <summary>
    /// Agrees with the per-capability flag: both factories set CloudCompatible to true, so no
    /// contract in this list opts out of cloud execution.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so each read allocates a new array and new contracts and calls Merge once
    /// per capability, eighteen times in all; repeated reads give equal but distinct objects.
    /// Default values are strings even for number and boolean settings, e.g. countGreaterThan
    /// defaults to "100" and upsert to "false". Only indexExists, getClusterHealth and
    /// getIndexStatistics pass sideEffectFree: true; read-only actions such as getDocument and
    /// searchDocuments keep false. getClusterHealth passes an empty settings array, so its Settings
    /// are only what Merge returns for no entries.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        Trigger(
            "scheduleSearch",
            "Schedule Search",
            "⏱️",
            "Runs a query on a configurable interval and emits matching documents.",
            new[]
            {
                new SettingDefinition { Name = "interval", Label = "Interval (e.g. 60s)", Type = "text", Required = true, DefaultValue = "60s" },
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query (JSON)", Type = "textarea", Required = true },
            },
            new Dictionary<string, string> { ["document"] = "object", ["timestamp"] = "string", ["documents"] = "array" }),

        Trigger(
            "newDocumentsDetected",
            "New Documents Detected",
            "🆕",
            "Monitors indexes and triggers when new documents are discovered.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index pattern", Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query filter (JSON, optional)", Type = "textarea" },
                new SettingDefinition { Name = "pollInterval", Label = "Poll interval (e.g. 30s)", Type = "text", DefaultValue = "30s" },
                new SettingDefinition { Name = "sortField", Label = "Sort field", Type = "text", DefaultValue = "@timestamp" },
            },
            new Dictionary<string, string> { ["document"] = "object", ["timestamp"] = "string" }),

        Trigger(
            "alertTrigger",
            "Alert Trigger",
            "🚨",
            "Monitors queries and starts workflows when thresholds are reached.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index pattern", Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query (JSON, optional)", Type = "textarea" },
                new SettingDefinition { Name = "countGreaterThan", Label = "Count greater than", Type = "number", Required = true, DefaultValue = "100" },
                new SettingDefinition { Name = "pollInterval", Label = "Poll interval (e.g. 60s)", Type = "text", DefaultValue = "60s" },
            },
            new Dictionary<string, string> { ["count"] = "number", ["thresholdExceeded"] = "boolean" }),

        Action(
            "indexDocument",
            "Index Document",
            "📥",
            "Creates or updates a document inside an index.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "id", Label = "Document ID (optional)", Type = "text" },
                new SettingDefinition { Name = "document", Label = "Document (JSON)", Type = "textarea", Required = true },
            },
            new Dictionary<string, string> { ["id"] = "string", ["index"] = "string", ["result"] = "string" }),

        Action(
            "getDocument",
            "Get Document",
            "📄",
            "Retrieves a document by identifier.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "id", Label = "Document ID", Type = "text", Required = true },
            },
            new Dictionary<string, string> { ["id"] = "string", ["document"] = "object" }),

        Action(
            "updateDocument",
            "Update Document",
            "✏️",
            "Partially updates an existing document.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "id", Label = "Document ID", Type = "text", Required = true },
                new SettingDefinition { Name = "document", Label = "Partial document (JSON)", Type = "textarea", Required = true },
                new SettingDefinition { Name = "upsert", Label = "Upsert if missing", Type = "boolean", DefaultValue = "false" },
            },
            new Dictionary<string, string> { ["result"] = "string" }),

        Action(
            "deleteDocument",
            "Delete Document",
            "🗑️",
            "Deletes a document.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "id", Label = "Document ID", Type = "text", Required = true },
            },
            new Dictionary<string, string> { ["result"] = "string" }),

        Action(
            "searchDocuments",
            "Search Documents",
            "🔍",
            "Executes a structured OpenSearch query with pagination, scroll, and search_after support.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query (JSON)", Type = "textarea", Required = true },
                new SettingDefinition { Name = "from", Label = "From", Type = "number", DefaultValue = "0" },
                new SettingDefinition { Name = "size", Label = "Size", Type = "number", DefaultValue = "10" },
                new SettingDefinition { Name = "scroll", Label = "Scroll duration (e.g. 1m)", Type = "text" },
                new SettingDefinition { Name = "scrollId", Label = "Scroll ID (continuation)", Type = "text" },
                new SettingDefinition { Name = "searchAfter", Label = "Search after (JSON array)", Type = "textarea" },
            },
            new Dictionary<string, string>
            {
                ["totalHits"] = "number",
                ["documents"] = "array",
                ["scrollId"] = "string",
                ["nextSearchAfter"] = "array",
            }),

        Action(
            "executeQueryDsl",
            "Execute Query DSL",
            "⚡",
            "Executes a custom OpenSearch Query DSL request.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Request body (JSON)", Type = "textarea", Required = true },
            },
            new Dictionary<string, string> { ["hits"] = "array", ["aggregations"] = "object", ["totalHits"] = "number" }),

        Action(
            "bulkIndex",
            "Bulk Index",
            "📦",
            "Indexes large batches of documents efficiently.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "documents", Label = "Documents (JSON array)", Type = "textarea", Required = true },
            },
            new Dictionary<string, string> { ["successful"] = "number", ["failed"] = "number" }),

        Action(
            "aggregateData",
            "Aggregate Data",
            "📊",
            "Executes aggregations and returns metrics.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "aggregation", Label = "Aggregations (JSON)", Type = "textarea", Required = true },
                new SettingDefinition { Name = "query", Label = "Query filter (JSON, optional)", Type = "textarea" },
            },
            new Dictionary<string, string> { ["aggregations"] = "object" }),

        Action(
            "createIndex",
            "Create Index",
            "➕",
            "Creates a new index.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
                new SettingDefinition { Name = "mappings", Label = "Mappings (JSON, optional)", Type = "textarea" },
                new SettingDefinition { Name = "settings", Label = "Settings (JSON, optional)", Type = "textarea" },
            },
            new Dictionary<string, string> { ["index"] = "string", ["acknowledged"] = "boolean" }),

        Action(
            "deleteIndex",
            "Delete Index",
            "❌",
            "Deletes an index.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
            },
            new Dictionary<string, string> { ["index"] = "string", ["acknowledged"] = "boolean" }),

        Action(
            "indexExists",
            "Index Exists",
            "❓",
            "Checks if an index exists.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
            },
            new Dictionary<string, string> { ["exists"] = "boolean" },
            sideEffectFree: true),

        Action(
            "getClusterHealth",
            "Get Cluster Health",
            "💚",
            "Retrieves cluster status and node information.",
            Array.Empty<SettingDefinition>(),
            new Dictionary<string, string>
            {
                ["clusterName"] = "string",
                ["status"] = "string",
                ["nodes"] = "number",
                ["activeShards"] = "number",
                ["unassignedShards"] = "number",
            },
            sideEffectFree: true),

        Action(
            "getIndexStatistics",
            "Get Index Statistics",
            "📈",
            "Returns storage usage and document counts.",
            new[]
            {
                new SettingDefinition { Name = "index", Label = "Index pattern", Type = "text", Required = true },
            },
            new Dictionary<string, string>
            {
                ["documentCount"] = "number",
                ["storageMb"] = "number",
            },
            sideEffectFree: true),

        Action(
            "createIndexTemplate",
            "Create Index Template",
            "📋",
            "Creates reusable index templates.",
            new[]
            {
                new SettingDefinition { Name = "name", Label = "Template name", Type = "text", Required = true },
                new SettingDefinition { Name = "template", Label = "Template body (JSON)", Type = "textarea", Required = true },
            },
            new Dictionary<string, string> { ["name"] = "string", ["acknowledged"] = "boolean" }),

        Action(
            "deleteIndexTemplate",
            "Delete Index Template",
            "🗂️",
            "Deletes an existing template.",
            new[]
            {
                new SettingDefinition { Name = "name", Label = "Template name", Type = "text", Required = true },
            },
            new Dictionary<string, string> { ["name"] = "string", ["acknowledged"] = "boolean" }),
    };

    /// <summary>
    /// Builds a trigger contract with Category "trigger", CapabilityType.Trigger, HasInput false
    /// and HasOutput true. IsSideEffectFree is not assigned, so triggers keep whatever default that
    /// property has. The outputs map from field name to type name, such as count to "number" for
    /// alertTrigger, is copied into a new Dictionary&lt;string, object&gt; with each string boxed;
    /// the source is already a dictionary, so ToDictionary never meets a duplicate key.
    /// </summary>
    private static CapabilityContract Trigger(
        string id,
        string name,
        string icon,
        string description,
        SettingDefinition[] settings,
        Dictionary<string, string> outputs)
    {
        // SecurityLevel.Task and CloudCompatible true are the same in both factories; Category,
        // CapabilityType and the HasInput/HasOutput pair are what set a trigger apart from an
        // action.
        return new CapabilityContract
        {
            CapabilityId = id,
            DisplayName = name,
            Icon = icon,
            Category = "trigger",
            CapabilityType = CapabilityType.Trigger,
            SecurityLevel = SecurityLevel.Task,
            CloudCompatible = true,
            HasInput = false,
            HasOutput = true,
            Description = description,
            Settings = OpenSearchCapabilitySettings.Merge(settings),
            OutputsSchema = outputs.ToDictionary(kv => kv.Key, kv => (object)kv.Value),
        };
    }

    /// <summary>
    /// Builds an action contract with Category "integration" and CapabilityType.Action.
    /// sideEffectFree defaults to false, so an action is marked side-effect-free only when its
    /// entry passes true explicitly. HasInput and HasOutput are not assigned here, unlike in
    /// Trigger, so actions keep those properties' defaults; settings and outputs are handled
    /// exactly as in Trigger.
    /// </summary>
    private static CapabilityContract Action(
        string id,
        string name,
        string icon,
        string description,
        SettingDefinition[] settings,
        Dictionary<string, string> outputs,
        bool sideEffectFree = false)
    {
        // Example: indexExists passes outputs { exists = "boolean" }, which becomes
        // OutputsSchema["exists"] holding the boxed string "boolean", a type name rather than a
        // value, together with IsSideEffectFree true.
        return new CapabilityContract
        {
            CapabilityId = id,
            DisplayName = name,
            Icon = icon,
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Task,
            CloudCompatible = true,
            IsSideEffectFree = sideEffectFree,
            Description = description,
            Settings = OpenSearchCapabilitySettings.Merge(settings),
            OutputsSchema = outputs.ToDictionary(kv => kv.Key, kv => (object)kv.Value),
        };
    }
}
