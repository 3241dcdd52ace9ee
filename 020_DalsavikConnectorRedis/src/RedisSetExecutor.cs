/*
 * Writes a string to a Redis key as a workflow step, reading key, value and optional TTL from the
 * node's settings. Settings are checked before connecting, a dry run succeeds without contacting
 * Redis, and the connection is disposed after the write.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using StackExchange.Redis;

namespace Dalsavik.Connector.Redis;

public sealed class RedisSetExecutor : CapabilityExecutor
{
    public override string ConnectorId => "redis";
    public override string CapabilityId => "set";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var key = RedisConnectionHelper.S(node, "key");
        var value = RedisConnectionHelper.S(node, "value");
        var ttl = RedisConnectionHelper.S(node, "ttlSeconds");
        if (string.IsNullOrWhiteSpace(key)) return Fail(node, "Key is required.");
        // An empty value falls back to the step's resolved input as text, or to an empty string
        // when there is no input.
        if (string.IsNullOrWhiteSpace(value)) value = ResolveInput(node, ctx)?.ToString() ?? "";
        TimeSpan? expiry = null;
        if (!string.IsNullOrWhiteSpace(ttl))
        {
            // TTL "30" gives a 30-second expiry, while "0", "-5" or "abc" fail the step.
            if (!int.TryParse(ttl, out var sec) || sec <= 0) return Fail(node, "TTL must be a positive number of seconds when specified.");
            expiry = TimeSpan.FromSeconds(sec);
        }
        var (host, port, password, database, useSsl) = RedisConnectionHelper.ReadConnection(node);
        // A dry run returns before any network call.
        if (ctx.ExecutionMode == ExecutionMode.DryRun) return Ok(node, new { success = true, key, dryRun = true });
        var (connection, error) = await RedisConnectionHelper.ConnectAsync(host, port, password, useSsl, ct);
        if (connection == null) return Fail(node, error!);
        await using var _ = connection;
        var db = connection.GetDatabase(database);
        bool ok = expiry.HasValue
            ? await db.StringSetAsync(key, value, expiry.Value)
            : await db.StringSetAsync(key, value);
        // A false result from StringSetAsync fails the step.
        if (!ok) return Fail(node, "Redis SET did not confirm the write.");
        return Ok(node, new { success = true, key });
    }
    private static StepOutcome Ok(NodeInstance n, object output) => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);
    private static StepOutcome Fail(NodeInstance n, string msg) => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
