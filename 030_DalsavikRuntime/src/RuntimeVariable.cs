namespace Dalsavik.Runtime;

/// <summary>
/// A workflow variable carried by the runtime manifest.
/// </summary>
public sealed class RuntimeVariable
{
	public int WorkflowId { get; init; }
	/// <summary>
	/// Key and Value default to empty strings when absent from the JSON, never null.
	/// </summary>
	public string Key     { get; init; } = string.Empty;
	public string Value   { get; init; } = string.Empty;
}
