using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>What kind of file a path names, by its extension.</summary>
public static class FileKinds
{
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic" };
    private static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase)
        { ".wav", ".mp3", ".m4a", ".ogg", ".flac" };

    public static bool IsImage(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Images.Contains(Path.GetExtension(path));

    public static string Describe(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (Images.Contains(ext)) return "image";
        if (Audio.Contains(ext)) return "audio";
        return ext switch
        {
            ".pdf" => "pdf",
            ".docx" or ".doc" or ".odt" or ".rtf" => "document",
            ".xlsx" or ".xls" or ".csv" => "spreadsheet",
            ".eml" or ".msg" => "email",
            ".txt" or ".md" => "text",
            _ => "file",
        };
    }

    public static string InferCategory(string fileName) => Describe(fileName) switch
    {
        "image" => MemoryCategories.Photo,
        "audio" => MemoryCategories.VoiceNote,
        _ => MemoryCategories.Document,
    };
}
