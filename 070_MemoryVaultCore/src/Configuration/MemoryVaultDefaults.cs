/*
 * Fixed fallback constants: the default user and workspace ids and workspace name, the local
 * Ollama endpoint with its embedding and chat model names, and the database file and
 * files-subfolder names.
 */
namespace MemoryVault.Core.Configuration;

public static class MemoryVaultDefaults
{
    public const string DefaultUserId = "default-user";
    public const string DefaultWorkspaceId = "default-workspace";
    public const string DefaultWorkspaceName = "Personal";

    public const string OllamaBaseUrl = "http://127.0.0.1:11434";
    public const string EmbeddingModel = "nomic-embed-text";
    public const string ChatModel = "llama3.2";

    public const string DatabaseFileName = "memoryvault.db";
    public const string FilesSubfolder = "files";
}
