namespace Dalsavik.MachineLearning.Chat;

/// <summary>Versioning and knowledge freshness for Studio chat and Workflow AI.</summary>
public static class AssistantMetadata
{
    /// <summary>Dalsavik assistant / Workflow AI grounding (catalog v4, 8 groups, 175 nodes).</summary>
    public const string AssistantVersion = "2.5";

    /// <summary>
    /// Platform version the assistant's knowledge targets, kept separate from AssistantVersion.
    /// </summary>
    public const string SupportedPlatformVersion = "1.1";

    /// <summary>ISO yyyy-MM — update when <see cref="KnowledgeSnapshotCatalog.Nodes"/> changes.</summary>
    public const string LastKnowledgeUpdate = "2026-07";
}
