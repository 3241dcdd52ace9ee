namespace MemoryVault.Core.Models;

/// <summary>
/// These string values are stored on items, so changing one leaves existing rows with the old
/// value.
/// </summary>
public static class MemoryCategories
{
    /// <summary>
    /// Document / scan / PDF — full extraction + chunks + LLM search.
    /// </summary>
    public const string Document = "document";

    /// <summary>Image / photo — caption search, OCR as context.</summary>
    public const string Photo = "photo";

    public const string Event = "event";
    public const string Reminder = "reminder";
    public const string Note = "note";
    public const string Conversation = "conversation";
    public const string Asset = "asset";
    public const string Invoice = "invoice";
    public const string Contract = "contract";
    public const string VehicleCost = "vehicle-cost";
    public const string Identity = "identity";
    public const string Passport = "passport";
    /// <summary>
    /// Unlike the other values, this one is camel case.
    /// </summary>
    public const string VoiceNote = "voiceNote";
}
