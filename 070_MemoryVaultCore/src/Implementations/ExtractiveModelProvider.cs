/*
 * Builds an answer without any language model by reading source headers and the first excerpt back
 * out of a retrieval prompt with regular expressions. The system prompt is ignored. The reply
 * quotes the excerpt under source [1], lists the distinct source titles when any were found, and
 * always ends with a fixed note.
 */
using System.Text;
using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

public sealed class ExtractiveModelProvider : IModelProvider
{
    public Task<string> GenerateAsync(string prompt, CancellationToken cancellationToken = default)
        => GenerateAsync("You are a helpful assistant that only uses the provided memories.", prompt, cancellationToken);

    /// <summary>
    /// The lazy title group stops before an optional ", page=n" or " (id=hex…)" suffix. Callers
    /// append \r?$, so a title with neither suffix runs to the end of its line.
    /// </summary>
    private const string SourceLine = @"^\[(\d+)\] (?<title>.+?)(?:, page=\d+| \(id=[a-f0-9]+.*)?";

    public Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var titles = new List<string>();
        // Collects titles from the source lines RagPrompt writes: "[n] title", "[n] title, page=p"
        // or "[n] title (id=hex)". A prompt without such lines yields an empty list.
        foreach (Match m in Regex.Matches(userPrompt, SourceLine + @"\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
        {
            titles.Add(m.Groups["title"].Value.Trim());
        }

        // Matches only the [1] header and captures the whole following line as the excerpt. If
        // there is no [1] header, the excerpt stays empty and the title falls back to the first
        // collected title, or to "stored memory" when none was found.
        var first = Regex.Match(userPrompt, @"^\[1\] (?<title>.+?)(?:, page=\d+| \(id=[a-f0-9]+.*)?\r?\n(?<excerpt>.*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var excerpt = first.Success ? first.Groups["excerpt"].Value.Trim() : string.Empty;
        var title = first.Success ? first.Groups["title"].Value.Trim() : titles.FirstOrDefault() ?? "stored memory";

        var sb = new StringBuilder();
        sb.AppendLine($"From \"{title}\": {excerpt}");
        if (titles.Count > 0)
        {
            sb.Append("Sources: ");
            sb.Append(string.Join(", ", titles.Distinct()));
        }

        sb.AppendLine();
        sb.Append("(Generated without a live LLM. Start Ollama to get a conversational answer.)");
        return Task.FromResult(sb.ToString());
    }
}
