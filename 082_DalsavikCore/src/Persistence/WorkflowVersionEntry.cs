namespace Dalsavik.Core.Persistence;

/// <summary>
/// Summary of a single historical snapshot of a <see cref="SavedWorkflow"/>.
/// </summary>
/// <param name="Version">Version number for this workflow (1, 2, 3…).</param>
/// <param name="SavedAt">Timestamp when the snapshot was captured.</param>
/// <param name="Name">Workflow name at the time the snapshot was captured.</param>
public sealed record WorkflowVersionEntry(int Version, string SavedAt, string Name);
