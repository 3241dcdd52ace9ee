/*
 * Turns text into a fixed 256-float vector without any external service. Text is normalized by
 * TextNormalize.ForSearch and split into lowercase alphanumeric runs of two or more characters.
 * Each token adds 2 to the slot of its synonym group, so related words such as "bill" and
 * "invoice" share a dimension, and adds 1 to a hashed slot in the range 32 to 255. The vector is
 * then normalized, so results can be compared by direction rather than by token count.
 */
namespace MemoryVault.Core.Implementations;

using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

/// <summary>
/// Deterministic local embedding provider based on synonym buckets + lexical hashing (no external APIs).
/// </summary>
public sealed class LexicalEmbeddingProvider : IEmbeddingProvider
{
    /// <summary>
    /// Slots 0 to 31 are kept for synonym groups and 32 to 255 for hashed tokens.
    /// </summary>
    public const int Size = 256;

    /// <summary>Known embedding dimension for vector indexing (matches <see cref="Size"/>).</summary>
    public int Dimensions => Size;

    /// <summary>
    /// A group's position in this array is its vector slot, so group slots stay below the hashed
    /// range only while there are at most 32 groups.
    /// </summary>
    private static readonly string[][] SynonymGroups =
    {
        new[] { "boiler", "heating", "heater", "furnace", "radiator", "hvac" },
        new[] { "inspection", "service", "maintenance", "annual", "check", "servicing" },
        new[] { "invoice", "bill", "receipt", "cost", "spend", "expense", "payment", "paid", "factura" },
        new[] { "bmw", "vehicle", "car", "auto", "automobile" },
        new[] { "apartment", "flat", "home", "property", "house", "condo", "apartament", "chirie" },
        new[] { "contract", "agreement", "lease", "tenancy", "contractul" },
        new[] { "reminder", "due", "followup", "follow-up", "deadline", "aminteste", "amintește" },
        new[] { "photo", "image", "picture", "poza", "poze", "imagine", "png", "jpg", "jpeg" },
        new[] { "document", "pdf", "docx", "file", "scan" },
    };

    /// <summary>
    /// Built once per process; a word listed in two groups maps to the later group, because
    /// BuildIndex overwrites earlier entries.
    /// </summary>
    private static readonly Dictionary<string, int> TokenToGroup = BuildIndex();

    public Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var v = new float[Size];
        foreach (var token in Tokenize(text ?? string.Empty))
        {
            if (TokenToGroup.TryGetValue(token, out var group))
                v[group] += 2f;

            // StableHash is non-negative, so the remainder modulo 224 plus 32 always lands between
            // 32 and 255.
            var idx = 32 + (StableHash(token) % (Size - 32));
            v[idx] += 1f;
        }

        VectorMath.L2Normalize(v);
        return Task.FromResult(v);
    }

    internal static IEnumerable<string> Tokenize(string text)
    {
        // Single-character matches are dropped, so a text made only of such tokens yields an
        // all-zero vector before normalization.
        foreach (Match m in Regex.Matches(TextNormalize.ForSearch(text), @"[a-z0-9]+"))
        {
            if (m.Value.Length >= 2)
                yield return m.Value;
        }
    }

    private static Dictionary<string, int> BuildIndex()
    {
        var d = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < SynonymGroups.Length; i++)
        {
            foreach (var t in SynonymGroups[i])
                d[t] = i;
        }

        return d;
    }

    private static int StableHash(string value)
    {
        // Overflow wraps instead of throwing, and the result depends only on the characters, so a
        // token maps to the same slot in every run, unlike string.GetHashCode, which is randomized
        // per process.
        unchecked
        {
            var h = 23;
            foreach (var ch in value)
                h = h * 31 + ch;
            return Math.Abs(h);
        }
    }
}
