using System.Text.Json.Nodes;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Soft deletion and metadata merges. An item is deleted when its metadata has
/// <c>deleted: true</c> or <c>status: "deleted"</c>, the same rule as the SQLite index.
/// </summary>
public static class ItemLifecycle
{
    public static bool IsDeleted(MemoryItem item)
    {
        var meta = Parse(item.Metadata);
        if (meta is null) return false;
        return (meta["deleted"] is JsonValue d && d.TryGetValue<bool>(out var deleted) && deleted)
            || string.Equals(meta["status"]?.ToString(), "deleted", StringComparison.OrdinalIgnoreCase);
    }

    public static string? MarkDeleted(string? metadata)
    {
        var meta = Parse(metadata) ?? new JsonObject();
        meta["deleted"] = true;
        meta["deletedAt"] = DateTimeOffset.UtcNow.ToString("O");
        return meta.ToJsonString();
    }

    public static string? MarkRestored(string? metadata)
    {
        var meta = Parse(metadata);
        if (meta is null) return metadata;
        meta.Remove("deleted");
        meta.Remove("deletedAt");
        if (string.Equals(meta["status"]?.ToString(), "deleted", StringComparison.OrdinalIgnoreCase)) meta.Remove("status");
        return meta.ToJsonString();
    }

    /// <summary>Writes the extraction's metadata over the stored fields, keeping the others.</summary>
    public static string? MergeExtraction(string? metadata, DocumentExtraction extraction)
    {
        var meta = Parse(metadata) ?? new JsonObject();
        foreach (var kv in extraction.Metadata) meta[kv.Key] = kv.Value;
        return meta.ToJsonString();
    }

    /// <summary>An " AND …" clause for SQLite, spliced before ORDER BY or the closing semicolon.</summary>
    public static string SoftDeleteSqlPredicate(string column, DeletedItemsFilter filter) => filter switch
    {
        DeletedItemsFilter.Include => " ",
        DeletedItemsFilter.Only => $" AND ({SqliteDeleted(column)}) ",
        _ => $" AND NOT ({SqliteDeleted(column)}) ",
    };

    /// <summary>The same clause for MySQL.</summary>
    public static string SoftDeleteMySqlPredicate(string column, DeletedItemsFilter filter) => filter switch
    {
        DeletedItemsFilter.Include => " ",
        DeletedItemsFilter.Only => $" AND ({MySqlDeleted(column)}) ",
        _ => $" AND NOT ({MySqlDeleted(column)}) ",
    };

    private static string SqliteDeleted(string c) =>
        $"ifnull(json_extract({c}, '$.deleted'), 0) = 1 OR lower(ifnull(json_extract({c}, '$.status'), '')) = 'deleted'";

    private static string MySqlDeleted(string c) =>
        $"COALESCE(JSON_UNQUOTE(JSON_EXTRACT({c}, '$.deleted')), 'false') = 'true' OR LOWER(COALESCE(JSON_UNQUOTE(JSON_EXTRACT({c}, '$.status')), '')) = 'deleted'";

    private static JsonObject? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
