/*
 * Plain entities for the three metric tables that the bootstrap DDL creates: samples keyed by an
 * auto-increment Id, datasets keyed by OwnerId and Name together, and dashboards keyed by a string
 * Id, with JSON stored as text.
 */
using System;

namespace Dalsavik.Cloud.Data;

public sealed class CloudMetricSample
{
    public long Id { get; set; }

    public string OwnerId { get; set; } = "";

    public string? AgentId { get; set; }
    public string? WorkflowId { get; set; }
    public string? RunId { get; set; }

    public string Name { get; set; } = "";

    public double Value { get; set; }
    public string? Unit { get; set; }

    public string TagsJson { get; set; } = "{}";

    public DateTime TimestampUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
}

public sealed class CloudMetricDataset
{
    public string OwnerId { get; set; } = "";

    public string Name { get; set; } = "";

    public string RowsJson { get; set; } = "[]";

    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class CloudMetricDashboard
{
    public string Id { get; set; } = "";

    public string OwnerId { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// A new dashboard starts at definition version 1 with an empty widget list.
    /// </summary>
    public string DefinitionJson { get; set; } = "{\"version\":1,\"widgets\":[]}";

    public DateTime UpdatedAtUtc { get; set; }
}
