/*
 * Describes the external-database connector to the platform: its identity and display metadata,
 * four capabilities, the settings each exposes and the output fields each promises. Every
 * capability starts from the same three connection settings, and all except testConnection append
 * their own fields. The setting names, default values and output keys mirror the strings
 * ExecuteQueryExecutor and ExecuteCommandExecutor read and return. Renaming one side without the
 * other separates what a user configures from what actually runs.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ExternalDatabase;

/// <summary>
/// Connector for external database integration (PostgreSQL, SQL Server, MySQL).
/// Designed for business process automation — query, update, and call external data sources.
/// </summary>
public sealed class ExternalDatabaseConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This equals the ConnectorId both ExecuteQueryExecutor and ExecuteCommandExecutor return.
    /// </summary>
    public override string ConnectorId    => "externalDb";
    public override string DisplayName    => "External Database";
    public override string Icon           => "🗄️";
    public override string Color          => "#0369a1";
    public override string Description    => "Connect to external relational databases (PostgreSQL, SQL Server, MySQL). Run queries, execute commands, call stored procedures, and test connectivity. Ideal for business process integrations that read or write enterprise data.";
    public override bool SupportsCloudExecution => true;

    // ── Outputs schemas ────────────────────────────────────────────────────────

    private static readonly Dictionary<string, object> QueryOutputs = new()
    {
        ["rows"]        = "array — result rows as JSON objects",
        ["rowCount"]    = "number — number of rows returned",
        ["columnNames"] = "array — list of column names",
        ["ok"]          = "boolean — true if query executed successfully"
    };

    /// <summary>
    /// Each schema value is a readable "type — meaning" string, not a typed schema. These keys
    /// match the object ExecuteCommandExecutor returns on success; its dry-run result also carries
    /// dryRun, which is not listed here.
    /// </summary>
    private static readonly Dictionary<string, object> CommandOutputs = new()
    {
        ["affectedRows"] = "number — number of rows affected",
        ["ok"]           = "boolean — true if command executed successfully"
    };

    /// <summary>
    /// Describes the fields promised for callProcedure. The result entry allows either a scalar or
    /// a first result set, so consumers must handle both shapes as well as null.
    /// </summary>
    private static readonly Dictionary<string, object> ProcedureOutputs = new()
    {
        ["result"]       = "object | null — scalar or first result set",
        ["affectedRows"] = "number — rows affected (if applicable)",
        ["ok"]           = "boolean — true if procedure executed successfully"
    };

    /// <summary>
    /// Describes the fields promised for testConnection. Besides connected, the declared outputs
    /// add the server version, which may be null, and a latency number in milliseconds.
    /// </summary>
    private static readonly Dictionary<string, object> TestOutputs = new()
    {
        ["connected"]      = "boolean — true if connection succeeded",
        ["serverVersion"]  = "string | null — database server version",
        ["latencyMs"]      = "number — connection latency in milliseconds",
        ["ok"]             = "boolean — true if test completed"
    };

    // ── Shared connection settings ─────────────────────────────────────────────

    private static readonly List<SettingDefinition> CommonConnectionSettings = new()
    {
        new SettingDefinition
        {
            // The option values are the exact strings CreateConnection switches on. The postgresql
            // default matches the fallback the executors use when this setting is absent. That
            // switch also sends unknown values to Npgsql, so any option added here needs a
            // matching case there, or it will quietly get a PostgreSQL connection.
            Name         = "dbProvider",
            Label        = "Database Provider",
            Type         = "select",
            DefaultValue = "postgresql",
            Options      =
            [
                new SettingOption { Value = "postgresql", Label = "PostgreSQL" },
                new SettingOption { Value = "sqlserver",  Label = "SQL Server" },
                new SettingOption { Value = "mysql",      Label = "MySQL" }
            ]
        },
        new SettingDefinition
        {
            Name        = "connectionString",
            Label       = "Connection String",
            Type        = "password",
            IsSecret    = true,
            Required    = true,
            Placeholder = "Host=localhost;Database=mydb;Username=user;Password=pass"
        },
        new SettingDefinition
        {
            Name         = "commandTimeoutSeconds",
            Label        = "Command Timeout (seconds)",
            Type         = "number",
            DefaultValue = "30"
        }
    };

    // ── Capabilities ───────────────────────────────────────────────────────────

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Capabilities is an expression-bodied property, so this list and every contract in it
            // are built anew on each read, though all of them share the static
            // CommonConnectionSettings list. The query, parameters and maxRows names and the 1000
            // default match what ExecuteQueryExecutor reads. Only this capability and
            // testConnection set IsSideEffectFree, and only testConnection drops to
            // SecurityLevel.NetworkRead. executeCommand and callProcedure leave IsSideEffectFree
            // unset because they can change data.
            CapabilityId    = "executeQuery",
            DisplayName     = "Execute Query",
            Icon            = "🔍",
            Color           = "#0369a1",
            Category        = "business",
            CapabilityType  = CapabilityType.Recipe,
            SecurityLevel   = SecurityLevel.NetworkReadWrite,
            HasInput        = true,
            HasOutput       = true,
            IsSideEffectFree = true,
            Description     = "Executes a SELECT query against an external database and returns the result rows as JSON objects. Uses parameterized queries to prevent SQL injection.",
            Settings        = CommonConnectionSettings
                .Concat([
                    new SettingDefinition { Name = "query", Label = "SQL Query (SELECT only)", Type = "textarea", Required = true,
                        Placeholder = "SELECT id, name, email FROM customers WHERE active = @active" },
                    new SettingDefinition { Name = "parameters", Label = "Parameters (JSON)", Type = "textarea",
                        Placeholder = "{\"active\": true, \"limit\": 100}" },
                    new SettingDefinition { Name = "maxRows", Label = "Max Rows", Type = "number", DefaultValue = "1000" }
                ]),
            OutputsSchema   = QueryOutputs
        },
        new CapabilityContract
        {
            CapabilityId    = "executeCommand",
            DisplayName     = "Execute Command",
            Icon            = "⚡",
            Color           = "#dc2626",
            Category        = "business",
            CapabilityType  = CapabilityType.Recipe,
            SecurityLevel   = SecurityLevel.NetworkReadWrite,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Executes an INSERT, UPDATE, or DELETE statement against an external database. Uses parameterized queries to prevent SQL injection. Returns the number of affected rows.",
            Settings        = CommonConnectionSettings
                .Concat([
                    new SettingDefinition { Name = "command", Label = "SQL Command", Type = "textarea", Required = true,
                        Placeholder = "UPDATE orders SET status = @status WHERE id = @orderId" },
                    new SettingDefinition { Name = "parameters", Label = "Parameters (JSON)", Type = "textarea",
                        Placeholder = "{\"status\": \"shipped\", \"orderId\": 42}" }
                ]),
            OutputsSchema   = CommandOutputs
        },
        new CapabilityContract
        {
            CapabilityId    = "callProcedure",
            DisplayName     = "Call Stored Procedure",
            Icon            = "📞",
            Color           = "#7c3aed",
            Category        = "business",
            CapabilityType  = CapabilityType.Recipe,
            SecurityLevel   = SecurityLevel.NetworkReadWrite,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Calls a stored procedure on an external database with optional parameters. Returns the scalar result or first result set.",
            Settings        = CommonConnectionSettings
                .Concat([
                    new SettingDefinition { Name = "procedureName", Label = "Procedure Name", Type = "text", Required = true,
                        Placeholder = "sp_process_order" },
                    new SettingDefinition { Name = "parameters", Label = "Parameters (JSON)", Type = "textarea",
                        Placeholder = "{\"orderId\": 42, \"action\": \"confirm\"}" }
                ]),
            OutputsSchema   = ProcedureOutputs
        },
        new CapabilityContract
        {
            CapabilityId     = "testConnection",
            DisplayName      = "Test Connection",
            Icon             = "🔗",
            Color            = "#059669",
            Category         = "business",
            CapabilityType   = CapabilityType.Recipe,
            SecurityLevel    = SecurityLevel.NetworkRead,
            HasInput         = true,
            HasOutput        = true,
            IsSideEffectFree = true,
            Description      = "Tests connectivity to an external database and returns server version and latency.",
            Settings         = CommonConnectionSettings.ToArray(),
            OutputsSchema    = TestOutputs
        }
    ];
}
