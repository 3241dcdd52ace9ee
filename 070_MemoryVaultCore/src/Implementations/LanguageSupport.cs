namespace MemoryVault.Core.Implementations;

public static class LanguageSupport
{
    /// <summary>Tesseract language packs combined for "auto" OCR, in order of preference.</summary>
    public static IEnumerable<string> PreferredOcrCodes { get; } =
        ["eng", "ron", "fra", "deu", "spa", "ita", "por", "nld", "swe", "pol"];

    /// <summary>The sentence appended to a system prompt that sets the answer's language.</summary>
    public static string ReplyInstruction(string replyLang, string sample) =>
        string.IsNullOrWhiteSpace(replyLang) || replyLang.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? $" Reply in the language of this text: \"{sample}\"."
            : $" Reply in {replyLang}.";
}
