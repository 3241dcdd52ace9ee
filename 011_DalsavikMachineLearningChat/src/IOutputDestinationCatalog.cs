/*
 * Contract for mapping free-text delivery destinations to catalog node types, flagging weak
 * defaults, and offering suggestion labels, model vocabulary and alternative nodes.
 */
namespace Dalsavik.MachineLearning.Chat;

/// <summary>Resolves delivery destinations against the Dalsavik node catalog.</summary>
public interface IOutputDestinationCatalog
{
    bool IsWeakDefault(string? outputType);

    string? ResolveNodeType(string? raw);

    IReadOnlyList<string> GetSuggestionLabels(int max = 12);

    string BuildModelVocabulary(int max = 40);

    IReadOnlyList<(string NodeType, string DisplayName)> SuggestAlternatives(string? nodeType, int max = 5);
}
