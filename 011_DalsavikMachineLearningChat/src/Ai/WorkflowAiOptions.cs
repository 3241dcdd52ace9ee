namespace Dalsavik.MachineLearning.Chat.Ai;

/// <summary>Studio Workflow AI — embedded/local GGUF or optional external Ollama (<c>WorkflowAi</c>).</summary>
public sealed class WorkflowAiOptions
{
    /// <summary>
    /// Configuration section name; the "WorkflowAi:AllowBootstrapDownload" key quoted in bootstrap
    /// errors depends on it.
    /// </summary>
    public const string SectionName = "WorkflowAi";

    /// <summary>When false, Workflow AI returns 503 and falls back to heuristic-only parsing.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary><c>Gguf</c> (default) — in-process; <c>Ollama</c> — optional external Ollama server.</summary>
    public string Provider { get; set; } = "Gguf";

    /// <summary>Used only when <see cref="Provider"/> is Ollama.</summary>
    public string OllamaBaseUrl { get; set; } = "http://127.0.0.1:11434";

    /// <summary>Used only when <see cref="Provider"/> is Ollama.</summary>
    public string OllamaModel { get; set; } = "llama3.2";

    /// <summary>
    /// When true and <see cref="Enabled"/>, Workflow AI also handles help/how/where/what questions.
    /// When false, help questions stay on the legacy <c>/api/chat/message</c> engine.
    /// </summary>
    public bool AnswerHelpQuestions { get; set; } = true;

    /// <summary>Directory containing models.json, .gguf, and Data/DalsavikAssistantKnowledge.json. Relative paths resolve from the host content root.</summary>
    public string ModelsDirectory { get; set; } = string.Empty;

    /// <summary>Model id in models.json used for workflow generation (default <c>llama3.2</c>).</summary>
    public string DefaultChatModel { get; set; } = "llama3.2";

    /// <summary>
    /// Upper limit on tokens generated for one reply.
    /// </summary>
    public int MaxTokens { get; set; } = 768;

    /// <summary>
    /// Unsigned, so a negative context size cannot be configured.
    /// </summary>
    public uint ContextSize { get; set; } = 4096;

    /// <summary>0 = GPU when available.</summary>
    public int GpuLayerCount { get; set; }

    /// <summary>
    /// A low default keeps generated workflow JSON close to deterministic.
    /// </summary>
    public float Temperature { get; set; } = 0.2f;

    /// <summary>
    /// When true, Workflow AI asks for clarification on vague or multi-step requests before returning a workflow JSON.
    /// </summary>
    public bool AssistConversation { get; set; } = true;

    /// <summary>Messages at or above this length may skip clarification and go straight to the graph prompt.</summary>
    public int LongMessageChars { get; set; } = 40;

    /// <summary>
    /// Mirrors Console <c>CatalogUrl</c>. Empty uses production <c>https://www.dalsavik.example/models/v1/index.json</c> for Studio AI
    /// (same as Console setup — not localhost). Set to a full URL only to override (e.g. staging).
    /// </summary>
    public string CatalogUrl { get; set; } = string.Empty;

    /// <summary>When true, the API downloads a default chat GGUF on first use (~2–4 GB). Disable for locked-down environments.</summary>
    public bool AllowBootstrapDownload { get; set; } = true;

    /// <summary>
    /// Case-insensitive match on "Ollama". Any other value, including a blank or misspelled one,
    /// gives false.
    /// </summary>
    public bool IsOllamaProvider =>
        string.Equals(Provider, "Ollama", StringComparison.OrdinalIgnoreCase);
}
