/*
 * Describes the Elasticsearch connector to the platform: its identity, appearance and thirteen
 * capabilities, made up of two event triggers and eleven actions. Each capability is built by the
 * Trigger or Action helper. These helpers fix the category, capability type and security level,
 * and place the shared connection settings in front of the capability's own settings through
 * Merge. The Connection and Capabilities properties are expression-bodied, so every read builds
 * new arrays and definitions. Outputs are declared as maps from name to type string, and the
 * helpers widen them to object values for the contract's schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Elasticsearch;

/// <summary>
/// Shared connection settings. Each name matches an ElasticsearchOptions property in camel case,
/// and the configurator's error messages use the same names.
/// </summary>
internal static class ElasticsearchCapabilitySettings
{
    /// <summary>
    /// Nine definitions, rebuilt on each access. The authenticationType default is the enum name
    /// ApiKey, matching the ElasticsearchOptions default. The boolean default is stored as the
    /// string "false".
    /// </summary>
    public static SettingDefinition[] Connection => new[]
    {
        new SettingDefinition { Name = "url", Label = "Cluster URL", Type = "text", Required = true },
        new SettingDefinition { Name = "authenticationType", Label = "Authentication", Type = "text", DefaultValue = ElasticsearchAuthenticationType.ApiKey.ToString() },
        new SettingDefinition { Name = "apiKey", Label = "API Key", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "username", Label = "Username", Type = "text" },
        new SettingDefinition { Name = "password", Label = "Password", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "bearerToken", Label = "Bearer Token", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "cloudId", Label = "Elastic Cloud ID", Type = "text" },
        new SettingDefinition { Name = "certificateFingerprint", Label = "TLS certificate fingerprint", Type = "text" },
        new SettingDefinition { Name = "skipTlsVerification", Label = "Skip TLS verification", Type = "boolean", DefaultValue = "false" }
    };

    /// <summary>
    /// Puts the connection settings first, then the capability's own. For example, indexDocument's
    /// three settings produce 9 + 3 = 12 entries, with url at position 0 and index at position 9.
    /// healthCheck passes an empty array and gets only the nine connection settings. Names are not
    /// checked for duplicates.
    /// </summary>
    public static SettingDefinition[] Merge(params SettingDefinition[] operation)
    {
        var result = new SettingDefinition[Connection.Length + operation.Length];
        Connection.CopyTo(result, 0);
        // Offsetting by Connection.Length starts the capability settings right after the
        // connection settings. Each read of Connection yields a new array, but the length is
        // always nine, so the offset is consistent with the allocation.
        operation.CopyTo(result, Connection.Length);
        return result;
    }
}

/// <summary>
/// C# connector definition for Elasticsearch (elastic.co). Supports 13 capabilities
/// across CRUD, search, indexing, and management.
/// </summary>
public sealed class ElasticsearchConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "elastic";
    public override string DisplayName => "Elasticsearch";
    public override string Icon => "🔎";
    public override string Color => "#00bfb3";
    public override string Description =>
        "Index, search, aggregate, and manage documents in Elasticsearch clusters and Elastic Cloud.";
    /// <summary>
    /// Every capability built below also sets CloudCompatible to true, consistent with this flag.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        Trigger("scheduleSearch", "Schedule Search", "⏱\uFE0F",
            "Executes a query periodically and emits matching results.",
            [
                new SettingDefinition { Name = "interval", Label = "Interval (e.g. 60s)",
                                        Type = "text", Required = true, DefaultValue = "60s" },
                new SettingDefinition { Name = "index", Label = "Index",
                                        Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query (JSON)",
                                        Type = "textarea", Required = true }
            ],
            new() { ["timestamp"] = "string", ["documents"] = "array" }),

        Trigger("newDocumentDetected", "New Document Detected", "🆕",
            "Monitors indices and triggers when new documents are detected.",
            [
                new SettingDefinition { Name = "index", Label = "Index pattern",
                                        Type = "text", Required = true },
                new SettingDefinition { Name = "query", Label = "Query filter (JSON, optional)",
                                        Type = "textarea" },
                new SettingDefinition { Name = "pollInterval", Label = "Poll interval (e.g. 30s)",
                                        Type = "text", DefaultValue = "30s" },
                new SettingDefinition { Name = "sortField", Label = "Sort field",
                                        Type = "text", DefaultValue = "@timestamp" }
            ],
            new() { ["document"] = "object", ["timestamp"] = "string" }),

        Action("indexDocument", "Index Document", "📥", "Creates a new document in an index.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "id", Label = "Document ID (optional)", Type = "text" },
              new SettingDefinition { Name = "document", Label = "Document (JSON)", Type = "textarea", Required = true } ],
            new() { ["id"] = "string", ["index"] = "string", ["result"] = "string" }),

        Action("getDocument", "Get Document", "📄", "Retrieves a document by ID.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "id", Label = "Document ID", Type = "text", Required = true } ],
            new() { ["id"] = "string", ["document"] = "object" }),

        Action("updateDocument", "Update Document", "✏\uFE0F", "Updates an existing document.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "id", Label = "Document ID", Type = "text", Required = true },
              new SettingDefinition { Name = "document", Label = "Partial document (JSON)", Type = "textarea", Required = true },
              new SettingDefinition { Name = "upsert", Label = "Upsert if missing", Type = "boolean", DefaultValue = "false" } ],
            new() { ["result"] = "string" }),

        Action("deleteDocument", "Delete Document", "🗑\uFE0F", "Deletes a document by ID.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "id", Label = "Document ID", Type = "text", Required = true } ],
            new() { ["result"] = "string" }),

        Action("searchDocuments", "Search Documents", "🔍",
            "Performs a structured search query with pagination and scroll support.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "query", Label = "Query (JSON)", Type = "textarea", Required = true },
              new SettingDefinition { Name = "from", Label = "From", Type = "number", DefaultValue = "0" },
              new SettingDefinition { Name = "size", Label = "Size", Type = "number", DefaultValue = "10" },
              new SettingDefinition { Name = "scroll", Label = "Scroll duration (e.g. 1m)", Type = "text" },
              new SettingDefinition { Name = "scrollId", Label = "Scroll ID (continuation)", Type = "text" } ],
            new() { ["totalHits"] = "number", ["documents"] = "array", ["scrollId"] = "string" }),

        Action("executeRawQuery", "Execute Raw Query", "⚡", "Executes any Elasticsearch Query DSL request.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "body", Label = "Request body (JSON)", Type = "textarea", Required = true } ],
            new() { ["hits"] = "array", ["aggregations"] = "object", ["totalHits"] = "number" }),

        Action("bulkIndex", "Bulk Index", "📦", "Indexes multiple documents efficiently.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "documents", Label = "Documents (JSON array)", Type = "textarea", Required = true } ],
            new() { ["successful"] = "number", ["failed"] = "number" }),

        Action("aggregateData", "Aggregate Data", "📊", "Runs Elasticsearch aggregations.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "aggregation", Label = "Aggregations (JSON)", Type = "textarea", Required = true },
              new SettingDefinition { Name = "query", Label = "Query filter (JSON, optional)", Type = "textarea" } ],
            new() { ["aggregations"] = "object" }),

        Action("createIndex", "Create Index", "➕", "Creates a new Elasticsearch index.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true },
              new SettingDefinition { Name = "mappings", Label = "Mappings (JSON, optional)", Type = "textarea" },
              new SettingDefinition { Name = "settings", Label = "Settings (JSON, optional)", Type = "textarea" } ],
            new() { ["index"] = "string", ["acknowledged"] = "boolean" }),

        Action("deleteIndex", "Delete Index", "❌", "Deletes an Elasticsearch index.",
            [ new SettingDefinition { Name = "index", Label = "Index", Type = "text", Required = true } ],
            new() { ["index"] = "string", ["acknowledged"] = "boolean" }),

        Action("healthCheck", "Health Check", "💚", "Retrieves cluster health information.",
            [],
            new() { ["clusterName"] = "string", ["status"] = "string", ["numberOfNodes"] = "number" },
            sideEffectFree: true)
    ];

    /// <summary>
    /// Triggers are event capabilities that take no input and produce output, and they are marked
    /// SideEffecting. The outputs map is copied into a new dictionary with object values, so the
    /// contract does not share the caller's dictionary.
    /// </summary>
    private static CapabilityContract Trigger(
        string id, string name, string icon, string description,
        SettingDefinition[] settings,
        Dictionary<string, string> outputs) => new()
    {
        CapabilityId = id,
        DisplayName = name,
        Icon = icon,
        Category = "trigger",
        CapabilityType = CapabilityType.Event,
        SecurityLevel = SecurityLevel.SideEffecting,
        CloudCompatible = true,
        HasInput = false,
        HasOutput = true,
        Description = description,
        Settings = ElasticsearchCapabilitySettings.Merge(settings),
        OutputsSchema = outputs.ToDictionary(kv => kv.Key, kv => (object)kv.Value)
    };

    /// <summary>
    /// Actions use the integration category and CapabilityType.Ai. SecurityLevel stays
    /// SideEffecting even when sideEffectFree is true, so healthCheck differs from the other
    /// actions only in IsSideEffectFree. Unlike Trigger, this helper leaves HasInput and HasOutput
    /// unset. Outputs are copied the same way as in Trigger.
    /// </summary>
    private static CapabilityContract Action(
        string id, string name, string icon, string description,
        SettingDefinition[] settings,
        Dictionary<string, string> outputs,
        bool sideEffectFree = false) => new()
    {
        CapabilityId = id,
        DisplayName = name,
        Icon = icon,
        Category = "integration",
        CapabilityType = CapabilityType.Ai,
        SecurityLevel = SecurityLevel.SideEffecting,
        CloudCompatible = true,
        IsSideEffectFree = sideEffectFree,
        Description = description,
        Settings = ElasticsearchCapabilitySettings.Merge(settings),
        OutputsSchema = outputs.ToDictionary(kv => kv.Key, kv => (object)kv.Value)
    };
}
