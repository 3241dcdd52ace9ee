/*
 * Runs Redis commands from workflow nodes. Each executor reads its node's settings and checks the
 * required key or channel. It then either returns a fixed simulated result, or opens a fresh
 * connection, runs one command (GET, DEL or PUBLISH) and disposes the connection before returning.
 * RedisConnectionHelper holds the settings parsing and connect steps the executors share, so a
 * change there reaches all of them. RedisConnectorDefinition describes the capabilities and their
 * settings forms, and an executor pairs with an entry through the "redis" connector id and the
 * capability id. No state is kept between executions.
 */
using StackExchange.Redis;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Redis;

// ══════════════════════════════════════════════════════════════════════════════
//  Dalsavik.Connector.Redis
//
//  Connector: Redis
//  Service Category: NoSQL Database / In-Memory Data Store
//
//  Capabilities:
//    get     — GET a string value for a key; returns null if key does not exist
//    set     — SET a string value for a key with optional TTL
//    delete  — DEL a key
//    publish — PUBLISH a message to a Redis Pub/Sub channel
//
//  Connection settings (all work nodes):
//    host: Redis server hostname or IP (default: localhost)
//    port: Redis server port (default: 6379)
//    password: AUTH password (leave blank for unauthenticated servers)
//    database: Logical DB index 0–15 (default: 0)
//    ssl: Enable TLS/SSL
// ══════════════════════════════════════════════════════════════════════════════

// ── Shared connection helper ───────────────────────────────────────────────────

internal static class RedisConnectionHelper
{
    /// <summary>
    /// Turns the node's raw connection settings into typed values and falls back to a default for
    /// anything missing or unparsable. For example, port "abc" or blank gives 6379, database "x"
    /// gives 0, and ssl "TRUE" gives true while "yes" gives false.
    /// </summary>
    public static (string host, int port, string? password, int database, bool ssl) ReadConnection(NodeInstance node)
    {
        // S returns the fallback only when the setting is absent or null, so a host stored as an
        // empty string stays empty rather than becoming "localhost".
        string host      = S(node, "host",     "localhost");
        int    port      = int.TryParse(S(node, "port", ""),     out var p) ? p : 6379;
        string? password = S(node, "password", "");
        int    database  = int.TryParse(S(node, "database", ""), out var d) ? d : 0;
        bool   ssl       = S(node, "ssl", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        // A blank or whitespace-only password becomes null, which ConnectAsync reads as sending no
        // AUTH password.
        return (host, port, string.IsNullOrWhiteSpace(password) ? null : password, database, ssl);
    }

    /// <summary>
    /// Returns either an open multiplexer or an error message instead of throwing. Callers must
    /// check conn for null and must dispose any connection they get back.
    /// </summary>
    public static async Task<(IConnectionMultiplexer? conn, string? error)> ConnectAsync(
        string host, int port, string? password, bool ssl, CancellationToken ct)
    {
        // All three timeouts are in milliseconds, so each is 8 seconds. With AbortOnConnectFail
        // off, the library hands back a multiplexer even when the first connect fails, which is
        // why IsConnected is checked below.
        var opts = new ConfigurationOptions
        {
            AbortOnConnectFail = false,
            ConnectTimeout     = 8_000,
            SyncTimeout        = 8_000,
            AsyncTimeout       = 8_000,
            Ssl                = ssl
        };
        opts.EndPoints.Add(host, port);
        // The password is set only when it is non-blank, so a blank value from a direct caller is
        // also treated as no password.
        if (!string.IsNullOrWhiteSpace(password)) opts.Password = password;

        try
        {
            // WaitAsync lets the token end the wait. A cancellation surfaces as an exception, so
            // it lands in the catch below and gets the generic message.
            var conn = await ConnectionMultiplexer.ConnectAsync(opts).WaitAsync(ct);
            if (!conn.IsConnected)
            {
                // The unconnected multiplexer is disposed here because the caller only receives
                // null and could not release it.
                await conn.DisposeAsync();
                return (null, $"Could not connect to Redis at {host}:{port}.");
            }
            return (conn, null);
        }
        catch (Exception)
        {
            // Any failure, including cancellation, maps to this one message, and the exception
            // details are not passed on.
            return (null, $"Unable to connect to Redis. Check host, port, credentials, and network connectivity.");
        }
    }

    /// <summary>
    /// Reads a setting as trimmed text. A non-string value is converted with ToString, so a stored
    /// number 6379 becomes "6379".
    /// </summary>
    public static string S(NodeInstance node, string key, string fallback = "") =>
        node.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;
}

// ── Definition ────────────────────────────────────────────────────────────────

public sealed class RedisConnectorDefinition : DeviceConnectorDefinition
{
    public override string  ConnectorId          => "redis";
    public override string  DisplayName          => "Redis";
    public override string  Icon                 => "🔴";
    public override string  Color                => "#DC382D";
    public override string  Description          => "Read and write keys, delete entries, and publish Pub/Sub messages in Redis.";
    public override bool    SupportsCloudExecution => true;

    /// <summary>
    /// The expression body builds a fresh list on each access. Every capability lists the five
    /// shared connection fields from ConnectionSettings first and appends its own fields after
    /// them.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // This id, together with ConnectorId "redis", matches RedisGetExecutor's ConnectorId
            // and CapabilityId. The delete and publish entries pair with their executors below in
            // the same way.
            CapabilityId   = "get",
            DisplayName    = "Redis GET",
            Icon           = "📥",
            Color          = "#DC382D",
            Category       = "data",
            CapabilityType = CapabilityType.Storage,
            SecurityLevel  = SecurityLevel.Governed,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = true,   // GET is a pure read
            CloudCompatible  = true,
            Description    = "Reads a string value from a Redis key.",
            Settings       = ConnectionSettings().Concat(
            [
                new SettingDefinition { Name = "key", Label = "Key", Type = "text", Required = true,
                    Placeholder = "session:user:123" }
            ]).ToList(),
            OutputsSchema  = new()
            {
                ["ok"]    = "boolean",
                ["key"]   = "string",
                ["value"] = "string? — null when key does not exist",
                ["found"] = "boolean — true when the key exists"
            }
        },
        new()
        {
            CapabilityId   = "set",
            DisplayName    = "Redis SET",
            Icon           = "📤",
            Color          = "#DC382D",
            Category       = "data",
            CapabilityType = CapabilityType.Storage,
            SecurityLevel  = SecurityLevel.Governed,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = false,
            CloudCompatible  = true,
            Description    = "Sets a string value on a Redis key with an optional TTL.",
            Settings       = ConnectionSettings().Concat(
            [
                new SettingDefinition { Name = "key",        Label = "Key",         Type = "text",     Required = true  },
                new SettingDefinition { Name = "value",      Label = "Value",       Type = "textarea", Required = true,
                    Placeholder = "{{$input.payload}}" },
                new SettingDefinition { Name = "ttlSeconds", Label = "TTL (seconds)", Type = "number",   Required = false,
                    HelpText = "Optional expiry. Leave blank for no expiration." }
            ]).ToList(),
            OutputsSchema  = new() { ["ok"] = "boolean", ["key"] = "string" }
        },
        new()
        {
            CapabilityId   = "delete",
            DisplayName    = "Redis DELETE",
            Icon           = "🗑️",
            Color          = "#DC382D",
            Category       = "data",
            CapabilityType = CapabilityType.Storage,
            SecurityLevel  = SecurityLevel.Governed,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = false,
            CloudCompatible  = true,
            Description    = "Deletes one or more Redis keys.",
            Settings       = ConnectionSettings().Concat(
            [
                new SettingDefinition { Name = "key", Label = "Key", Type = "text", Required = true }
            ]).ToList(),
            OutputsSchema  = new() { ["ok"] = "boolean", ["key"] = "string", ["deleted"] = "boolean — true when the key existed and was removed" }
        },
        new()
        {
            CapabilityId   = "publish",
            DisplayName    = "Redis PUBLISH",
            Icon           = "📡",
            Color          = "#DC382D",
            Category       = "integration",
            CapabilityType = CapabilityType.Storage,
            SecurityLevel  = SecurityLevel.Governed,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = false,
            CloudCompatible  = true,
            Description    = "Publishes a message to a Redis Pub/Sub channel.",
            Settings       = ConnectionSettings().Concat(
            [
                new SettingDefinition { Name = "channel", Label = "Channel", Type = "text",     Required = true,
                    Placeholder = "events.orders" },
                new SettingDefinition { Name = "message", Label = "Message", Type = "textarea", Required = true,
                    Placeholder = "{{$input.payload}}" }
            ]).ToList(),
            OutputsSchema  = new()
            {
                ["ok"]          = "boolean",
                ["channel"]     = "string",
                ["subscribers"] = "number — subscribers that received the message"
            }
        }
    ];

    // ---------------------------------------------------------------------------
    // Connection settings shared by every capability.
    // ---------------------------------------------------------------------------
    private static IEnumerable<SettingDefinition> ConnectionSettings() =>
    [
        new SettingDefinition { Name = "host",     Label = "Host",     Type = "text",   Required = true,  DefaultValue = "localhost" },
        new SettingDefinition { Name = "port",     Label = "Port",     Type = "number", Required = false, DefaultValue = "6379" },
        new SettingDefinition { Name = "password", Label = "Password", Type = "text",   Required = false, IsSecret = true },
        new SettingDefinition { Name = "database", Label = "Database", Type = "number", Required = false, DefaultValue = "0",
            HelpText = "Redis logical database index (0–15 by default)." },
        new SettingDefinition { Name = "ssl",      Label = "Use TLS",  Type = "toggle", Required = false, DefaultValue = "false" }
    ];
}

// ── GET executor ──────────────────────────────────────────────────────────────

public sealed class RedisGetExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "redis";
    public override string CapabilityId => "get";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // The key is checked before anything else, so even a simulated run fails when the key is
        // blank.
        string key = RedisConnectionHelper.S(node, "key");
        if (string.IsNullOrWhiteSpace(key)) return Fail(node, "Key is required.");

        var (host, port, password, database, ssl) = RedisConnectionHelper.ReadConnection(node);

        // Simulation returns a fixed not-found result without opening any connection, so no Redis
        // server is needed.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
            return Ok(node, new { ok = true, key, value = (string?)null, found = false, simulated = true });

        var (conn, connError) = await RedisConnectionHelper.ConnectAsync(host, port, password, ssl, ct);
        // ConnectAsync sets an error message on both of its null returns, so connError is present
        // whenever conn is null.
        if (conn == null) return Fail(node, connError!);

        // The discard-named using disposes the multiplexer when the method returns, so each
        // execution opens and closes its own connection.
        await using var _ = conn;
        // Selects the logical database index from settings, which is 0 when the setting is missing
        // or not a number.
        var db    = conn.GetDatabase(database);
        var value = await db.StringGetAsync(key);
        // A missing key yields a RedisValue with no value, reported as value null and found false.
        // Otherwise value holds the stored string.
        return Ok(node, new
        {
            ok    = true,
            key,
            value = value.HasValue ? value.ToString() : (string?)null,
            found = value.HasValue
        });
    }

    /// <summary>
    /// Wraps output or an error message in a StepOutcome that carries the node's id, type and
    /// label.
    /// </summary>
    private static StepOutcome Ok(NodeInstance n, object output)   => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);
    private static StepOutcome Fail(NodeInstance n, string msg)    => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}

// ── DELETE executor ───────────────────────────────────────────────────────────

public sealed class RedisDeleteExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "redis";
    public override string CapabilityId => "delete";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // Follows the same order as GET: validate the key, read the settings, return early in
        // simulation, then connect.
        string key = RedisConnectionHelper.S(node, "key");
        if (string.IsNullOrWhiteSpace(key)) return Fail(node, "Key is required.");

        var (host, port, password, database, ssl) = RedisConnectionHelper.ReadConnection(node);

        // The simulated result reports deleted false because nothing is removed.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
            return Ok(node, new { ok = true, key, deleted = false, simulated = true });

        var (conn, connError) = await RedisConnectionHelper.ConnectAsync(host, port, password, ssl, ct);
        if (conn == null) return Fail(node, connError!);

        await using var _ = conn;
        // KeyDeleteAsync returns true only when the key existed and was removed. A missing key
        // gives false, yet the step still succeeds with ok true.
        bool deleted = await conn.GetDatabase(database).KeyDeleteAsync(key);
        return Ok(node, new { ok = true, key, deleted });
    }

    private static StepOutcome Ok(NodeInstance n, object output)   => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);
    private static StepOutcome Fail(NodeInstance n, string msg)    => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}

// ── PUBLISH executor ──────────────────────────────────────────────────────────

public sealed class RedisPublishExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "redis";
    public override string CapabilityId => "publish";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        string channel = RedisConnectionHelper.S(node, "channel");
        string message = RedisConnectionHelper.S(node, "message");
        // Only the channel is mandatory, and a blank message is not an error.
        if (string.IsNullOrWhiteSpace(channel)) return Fail(node, "Channel is required.");

        // When the message setting is blank, the value from ResolveInput is sent as text, and a
        // null result sends an empty string.
        if (string.IsNullOrWhiteSpace(message))
            message = ResolveInput(node, ctx)?.ToString() ?? "";

        // Redis Pub/Sub channels are not tied to a logical database, so the database index is
        // discarded here.
        var (host, port, password, _, ssl) = RedisConnectionHelper.ReadConnection(node);

        // Simulation reports zero subscribers as a long, the same type PublishAsync returns.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
            return Ok(node, new { ok = true, channel, subscribers = 0L, simulated = true });

        var (conn, connError) = await RedisConnectionHelper.ConnectAsync(host, port, password, ssl, ct);
        if (conn == null) return Fail(node, connError!);

        await using var _ = conn;
        // RedisChannel.Literal sends the name as an exact channel rather than a pattern, so a name
        // containing '*' is not treated as a wildcard. PublishAsync returns how many clients
        // received the message. Zero means nobody was subscribed, not a failure.
        var subscribers = await conn.GetSubscriber().PublishAsync(RedisChannel.Literal(channel), message);
        return Ok(node, new { ok = true, channel, subscribers });
    }

    private static StepOutcome Ok(NodeInstance n, object output)   => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);
    private static StepOutcome Fail(NodeInstance n, string msg)    => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
