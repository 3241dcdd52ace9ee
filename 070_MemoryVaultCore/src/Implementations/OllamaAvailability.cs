namespace MemoryVault.Core.Implementations;

/// <summary>Process-wide flag: once Ollama failed, chat goes straight to the fallback.</summary>
public static class OllamaAvailability
{
    private static volatile bool _offline;
    public static bool IsOffline => _offline;
    public static void MarkOffline() => _offline = true;
}
