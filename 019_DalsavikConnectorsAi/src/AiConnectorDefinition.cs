/*
 * Describes the AI connector as data only. It makes no model or server calls itself, but declares
 * ten capability contracts with their settings, output fields, security levels and flags. Two
 * static arrays hold the fields that several capabilities share: the model-provider block and the
 * MCP transport block. Each contract copies one or both of them into its own Settings collection,
 * by spreading or by ToArray, and then appends its own fields. Capabilities builds a fresh list of
 * contracts on every read, pulling in the static arrays, which are initialised before they are
 * first read.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Ai;

/// <summary>
/// Connector definition for Artificial Intelligence provider capabilities.
/// </summary>
public class AiConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Six fields that every model-backed capability starts with. Seven of the ten contracts spread
    /// this array first: textClassify, summarize, extract, generate, imageAnalyze, llmCall and
    /// aiAgent. Numeric defaults are written as strings, for example timeoutMs "30000". apiKey is
    /// the only field here marked Required and IsSecret. A field added here appears in all seven
    /// contracts, so its Name must differ from every field they append and from every MCP field,
    /// because aiAgent carries both blocks. Spreading copies the elements into each contract's own
    /// collection, so adding or removing entries there never changes this array.
    /// </summary>
    private static readonly SettingDefinition[] ProviderSettings =
    [
        new SettingDefinition
        {
            // Name is the key the chosen value is kept under. The DefaultValue "openai" equals the
            // Value of the first option, so the default is always one of the offered choices; any
            // new default must match an option Value exactly. The apiVersion field below is
            // labelled Azure-only, yet it carries a default no matter which provider is chosen.
            // baseUrl has no default, only a placeholder that shows the two URL shapes, one for
            // the openai choice and one for the azure choice.
            Name = "provider",
            Label = "Provider",
            Type = "select",
            DefaultValue = "openai",
            Options =
            [
                new SettingOption { Value = "openai", Label = "OpenAI" },
                new SettingOption { Value = "azure", Label = "Azure OpenAI" },
                new SettingOption { Value = "custom", Label = "Custom / Self-hosted (OpenAI-compatible)" }
            ]
        },
        new SettingDefinition
        {
            Name = "apiKey",
            Label = "API Key",
            Type = "text",
            Required = true,
            IsSecret = true
        },
        new SettingDefinition
        {
            Name = "model",
            Label = "Model",
            Type = "text",
            DefaultValue = "gpt-4o-mini",
            Placeholder = "gpt-4o-mini"
        },
        new SettingDefinition
        {
            Name = "baseUrl",
            Label = "Base URL (optional override)",
            Type = "text",
            Placeholder = "https://api.openai.com/v1  or  https://myresource.openai.azure.com/openai/deployments/mydeployment"
        },
        new SettingDefinition
        {
            Name = "apiVersion",
            Label = "API Version (Azure only)",
            Type = "text",
            DefaultValue = "2024-02-01",
            Placeholder = "2024-02-01"
        },
        new SettingDefinition
        {
            Name = "timeoutMs",
            Label = "Timeout (ms)",
            Type = "number",
            DefaultValue = "30000"
        }
    ];

    /// <summary>
    /// Five fields that say how to reach an MCP server. Four contracts share them: mcpTools,
    /// mcpTool, mcpResource and aiAgent. None is Required, because the fields that matter depend on
    /// the transport. By their labels, mcpCommand and mcpArgs belong to stdio, mcpSseUrl to sse,
    /// and mcpTimeoutMs to both. Every name carries the mcp prefix, which keeps it apart from the
    /// provider block; mcpTimeoutMs versus timeoutMs is the case that counts. That is why aiAgent
    /// can hold both blocks without two settings sharing a name. The default timeout "30000"
    /// matches the provider block's.
    /// </summary>
    private static readonly SettingDefinition[] McpTransportSettings =
    [
        new SettingDefinition
        {
            // A select whose DefaultValue "stdio" equals the first option's Value. The two option
            // Values, "stdio" and "sse", are the only choices offered for this key, and the labels
            // of the fields below tie each field to one of them.
            Name = "mcpTransport",
            Label = "MCP Transport",
            Type = "select",
            DefaultValue = "stdio",
            Options =
            [
                new SettingOption { Value = "stdio", Label = "stdio (local process)" },
                new SettingOption { Value = "sse", Label = "SSE / HTTP (remote server)" }
            ]
        },
        new SettingDefinition
        {
            Name = "mcpCommand",
            Label = "Command (stdio)",
            Type = "text",
            Placeholder = "npx -y @modelcontextprotocol/server-filesystem /tmp"
        },
        new SettingDefinition
        {
            Name = "mcpArgs",
            Label = "Arguments (stdio)",
            Type = "text",
            Placeholder = ""
        },
        new SettingDefinition
        {
            Name = "mcpSseUrl",
            Label = "Server URL (SSE)",
            Type = "text",
            Placeholder = "http://localhost:3001/mcp"
        },
        new SettingDefinition
        {
            Name = "mcpTimeoutMs",
            Label = "Timeout (ms)",
            Type = "number",
            DefaultValue = "30000"
        }
    ];

    /// <summary>
    /// Identifier for the whole connector. The ten CapabilityId values below are all different from
    /// each other, and any new contract must keep it that way.
    /// </summary>
    public override string ConnectorId => "ai";
    public override string DisplayName => "AI";
    /// <summary>
    /// Icon is an emoji string, while each contract below sets its own Icon.
    /// </summary>
    public override string Icon => "🤖";
    /// <summary>
    /// A six-digit hex colour string. textClassify reuses this same value as its Color, while the
    /// other nine contracts each set a distinct colour.
    /// </summary>
    public override string Color => "#7c3aed";
    /// <summary>
    /// Built from two string literals joined with +. Because the property is expression-bodied, the
    /// text is produced each time it is read. It says the model output is treated as data and
    /// branching stays with operator-defined nodes. This matches the textClassify contract, whose
    /// description says its output feeds condition nodes.
    /// </summary>
    public override string Description => "Call AI language models (OpenAI, Azure OpenAI, or any compatible API) " +
        "as pipeline steps. AI produces data — control flow remains deterministic and operator-defined.";

    /// <summary>
    /// A flag for the whole connector. Separately, only the three pure-MCP contracts (mcpTools,
    /// mcpTool and mcpResource) set CloudCompatible to true; the other seven leave it at
    /// CapabilityContract's own default. The descriptions of those three tie the stdio transport to
    /// on-premises or runtime use and SSE/HTTP to cloud use.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied with a collection expression, so each read creates new CapabilityContract
    /// objects, Settings collections and OutputsSchema dictionaries. Two reads therefore never
    /// return the same instances. The security split: the six pure model processors use
    /// SecurityLevel.AiAssisted. mcpTools and mcpResource are ReadOnly and IsSideEffectFree.
    /// mcpTool and aiAgent are the only CapabilityType.Action entries, and both are Dangerous,
    /// which their descriptions pair with operator approval. mcpTools is the only contract with
    /// HasInput false, since it needs nothing from the payload to list a server's tools.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // OutputsSchema values are plain description strings shaped "type — meaning", for
            // example confidence "number | null". Defaults differ per contract on purpose:
            // temperature is "0" here but "0.7" for generate and llmCall, and maxTokens is "512"
            // for generate but "1024" for llmCall. Beyond apiKey, the Required fields are labels,
            // fieldsToExtract, userPrompt (in generate and llmCall), toolName, resourceUri and
            // userGoal. summarize and imageAnalyze add none, and mcpTools requires nothing.
            // aiAgent orders its settings as provider fields, systemPrompt, userGoal, MCP fields,
            // then maxIterations with default "10".
            CapabilityId = "textClassify",
            DisplayName = "Text Classify",
            Icon = "🏷️",
            Color = "#7c3aed",
            Category = "ai",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.AiAssisted,
            HasInput = true,
            HasOutput = true,
            Description = "Classifies text from the pipeline into one of the provided labels. " +
                          "Output feeds deterministic condition nodes.",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "inputField",
                    Label = "Input field (dot-path)",
                    Type = "fieldPath",
                    Placeholder = "body.text"
                },
                new SettingDefinition
                {
                    Name = "labels",
                    Label = "Labels (comma-separated)",
                    Type = "text",
                    Required = true,
                    Placeholder = "positive,negative,neutral"
                },
                new SettingDefinition
                {
                    Name = "temperature",
                    Label = "Temperature",
                    Type = "number",
                    DefaultValue = "0"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["label"] = "string — the winning label chosen by the model",
                ["confidence"] = "number | null — self-reported confidence score 0–1",
                ["allLabels"] = "object — array of { label, score } for every candidate",
                ["tokensUsed"] = "number — prompt + completion tokens consumed"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "summarize",
            DisplayName = "Summarize",
            Icon = "📝",
            Color = "#0891b2",
            Category = "ai",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.AiAssisted,
            HasInput = true,
            HasOutput = true,
            Description = "Summarises text from the pipeline into a concise form.",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "inputField",
                    Label = "Input field (dot-path)",
                    Type = "fieldPath",
                    Placeholder = "body.text"
                },
                new SettingDefinition
                {
                    Name = "maxWords",
                    Label = "Max words",
                    Type = "number",
                    DefaultValue = "100"
                },
                new SettingDefinition
                {
                    Name = "language",
                    Label = "Language",
                    Type = "text",
                    DefaultValue = "English"
                },
                new SettingDefinition
                {
                    Name = "additionalInstructions",
                    Label = "Additional instructions",
                    Type = "textarea"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["summary"] = "string — the generated summary",
                ["wordCount"] = "number — approximate word count of the summary",
                ["tokensUsed"] = "number — prompt + completion tokens consumed"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "extract",
            DisplayName = "Extract Fields",
            Icon = "🔍",
            Color = "#059669",
            Category = "ai",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.AiAssisted,
            HasInput = true,
            HasOutput = true,
            Description = "Extracts structured fields from unstructured text (e.g. invoice number, date, total from a scanned document).",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "inputField",
                    Label = "Input field (dot-path)",
                    Type = "fieldPath",
                    Placeholder = "body.text"
                },
                new SettingDefinition
                {
                    Name = "fieldsToExtract",
                    Label = "Fields to extract (JSON)",
                    Type = "textarea",
                    Required = true,
                    Placeholder = "{\"invoiceNumber\":\"string\",\"date\":\"string\",\"total\":\"number\"}"
                },
                new SettingDefinition
                {
                    Name = "additionalInstructions",
                    Label = "Additional instructions",
                    Type = "textarea"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["fields"] = "object — key/value pairs for every requested field; missing fields are null",
                ["tokensUsed"] = "number — prompt + completion tokens consumed"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "generate",
            DisplayName = "Generate Text",
            Icon = "✨",
            Color = "#d97706",
            Category = "ai",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.AiAssisted,
            HasInput = true,
            HasOutput = true,
            Description = "Generates text from a prompt template. Supports {{field}} placeholders resolved from the pipeline payload.",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "systemPrompt",
                    Label = "System Prompt",
                    Type = "textarea",
                    Placeholder = "You are a helpful assistant."
                },
                new SettingDefinition
                {
                    Name = "userPrompt",
                    Label = "User Prompt",
                    Type = "textarea",
                    Required = true,
                    Placeholder = "Summarise the following alert in one sentence: {{body.message}}"
                },
                new SettingDefinition
                {
                    Name = "temperature",
                    Label = "Temperature",
                    Type = "number",
                    DefaultValue = "0.7"
                },
                new SettingDefinition
                {
                    Name = "maxTokens",
                    Label = "Max tokens",
                    Type = "number",
                    DefaultValue = "512"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["text"] = "string — the generated text",
                ["tokensUsed"] = "number — prompt + completion tokens consumed"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "imageAnalyze",
            DisplayName = "Image Analyze",
            Icon = "🖼️",
            Color = "#dc2626",
            Category = "ai",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.AiAssisted,
            HasInput = true,
            HasOutput = true,
            Description = "Analyses an image via URL using a vision-capable model and returns a description, detected objects, and labels.",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "imageUrlField",
                    Label = "Image URL field (dot-path)",
                    Type = "fieldPath",
                    Placeholder = "body.imageUrl"
                },
                new SettingDefinition
                {
                    Name = "analysisMode",
                    Label = "Analysis mode",
                    Type = "select",
                    DefaultValue = "describe",
                    Options =
                    [
                        new SettingOption { Value = "describe", Label = "Describe (free-text)" },
                        new SettingOption { Value = "objects", Label = "Detect objects" },
                        new SettingOption { Value = "labels", Label = "Extract labels / tags" }
                    ]
                },
                new SettingDefinition
                {
                    Name = "additionalInstructions",
                    Label = "Additional instructions",
                    Type = "textarea"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["description"] = "string — textual description of the image",
                ["objects"] = "object — array of detected object names (when mode = objects)",
                ["labels"] = "object — array of label/tag strings (when mode = labels)",
                ["tokensUsed"] = "number — prompt + completion tokens consumed"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "mcpTools",
            DisplayName = "MCP Tools (Discover)",
            Icon = "🔌",
            Color = "#0ea5e9",
            Category = "mcp",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = false,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Connects to an MCP server and lists all available tools with their schemas. " +
                          "**stdio** transport spawns a local process (on-premises / runtime). " +
                          "**SSE/HTTP** connects to a remote URL (cloud + on-prem).",
            Settings = McpTransportSettings.ToArray(),
            CloudCompatible = true,
            OutputsSchema = new Dictionary<string, object>
            {
                ["tools"] = "object — array of { name, description, inputSchema } for each tool",
                ["toolCount"] = "number — total number of tools available",
                ["serverName"] = "string | null — MCP server name from initialize handshake",
                ["serverVersion"] = "string | null — MCP server version"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "mcpTool",
            DisplayName = "MCP Tool (Call)",
            Icon = "🔧",
            Color = "#f59e0b",
            Category = "mcp",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Dangerous,
            HasInput = true,
            HasOutput = true,
            Description = "Calls a specific tool on an MCP server with the given arguments. " +
                          "Supports {{field}} placeholders. **stdio** = on-premises / runtime; " +
                          "**SSE/HTTP** = cloud-compatible remote server. Requires operator approval.",
            Settings =
            [
                ..McpTransportSettings,
                new SettingDefinition
                {
                    Name = "toolName",
                    Label = "Tool name",
                    Type = "text",
                    Required = true,
                    Placeholder = "search_web"
                },
                new SettingDefinition
                {
                    Name = "arguments",
                    Label = "Arguments (JSON)",
                    Type = "textarea",
                    Placeholder = "{\"query\": \"{{body.question}}\"}"
                }
            ],
            CloudCompatible = true,
            OutputsSchema = new Dictionary<string, object>
            {
                ["result"] = "object — tool execution result content",
                ["isError"] = "boolean — true if the tool returned an error",
                ["toolName"] = "string — the tool that was called",
                ["durationMs"] = "number — execution time in milliseconds"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "mcpResource",
            DisplayName = "MCP Resource (Read)",
            Icon = "📦",
            Color = "#8b5cf6",
            Category = "mcp",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads a resource from an MCP server by URI (files, configs, API data). " +
                          "**stdio** = on-premises / runtime; **SSE/HTTP** = cloud-compatible.",
            Settings =
            [
                ..McpTransportSettings,
                new SettingDefinition
                {
                    Name = "resourceUri",
                    Label = "Resource URI",
                    Type = "text",
                    Required = true,
                    Placeholder = "file:///data/config.json"
                }
            ],
            CloudCompatible = true,
            OutputsSchema = new Dictionary<string, object>
            {
                ["contents"] = "object — array of { uri, mimeType, text } content blocks",
                ["resourceUri"] = "string — the requested resource URI"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "llmCall",
            DisplayName = "LLM Call",
            Icon = "💬",
            Color = "#6366f1",
            Category = "ai",
            CapabilityType = CapabilityType.Processor,
            SecurityLevel = SecurityLevel.AiAssisted,
            HasInput = true,
            HasOutput = true,
            Description = "Calls any OpenAI-compatible LLM (OpenAI, Ollama, vLLM, Azure, LM Studio, etc.) " +
                          "with a system/user prompt. Supports {{field}} template placeholders and optional JSON response format.",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "systemPrompt",
                    Label = "System Prompt",
                    Type = "textarea",
                    Placeholder = "You are a helpful assistant."
                },
                new SettingDefinition
                {
                    Name = "userPrompt",
                    Label = "User Prompt",
                    Type = "textarea",
                    Required = true,
                    Placeholder = "Analyze: {{body.text}}"
                },
                new SettingDefinition
                {
                    Name = "temperature",
                    Label = "Temperature",
                    Type = "number",
                    DefaultValue = "0.7"
                },
                new SettingDefinition
                {
                    Name = "maxTokens",
                    Label = "Max tokens",
                    Type = "number",
                    DefaultValue = "1024"
                },
                new SettingDefinition
                {
                    Name = "responseFormat",
                    Label = "Response format",
                    Type = "select",
                    DefaultValue = "text",
                    Options =
                    [
                        new SettingOption { Value = "text", Label = "Text (free-form)" },
                        new SettingOption { Value = "json", Label = "JSON object" }
                    ]
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["text"] = "string — the model response (or parsed JSON when format = json)",
                ["tokensUsed"] = "number — prompt + completion tokens consumed",
                ["model"] = "string — the model that was used"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "aiAgent",
            DisplayName = "AI Agent",
            Icon = "🧠",
            Color = "#ec4899",
            Category = "ai",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Dangerous,
            HasInput = true,
            HasOutput = true,
            Description = "Autonomous agent loop: the LLM discovers tools on an MCP server, reasons about " +
                          "which to call, executes them, and repeats until it has an answer. " +
                          "Dangerous — requires operator approval.",
            Settings =
            [
                ..ProviderSettings,
                new SettingDefinition
                {
                    Name = "systemPrompt",
                    Label = "System Prompt",
                    Type = "textarea",
                    DefaultValue = "You are a helpful agent. Use the available tools to answer the user's question. When you have the answer, respond with a final message (no tool calls)."
                },
                new SettingDefinition
                {
                    Name = "userGoal",
                    Label = "User Goal / Question",
                    Type = "textarea",
                    Required = true,
                    Placeholder = "Find the latest sales numbers and summarize them."
                },
                ..McpTransportSettings,
                new SettingDefinition
                {
                    Name = "maxIterations",
                    Label = "Max iterations",
                    Type = "number",
                    DefaultValue = "10"
                }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["answer"] = "string — the agent's final answer",
                ["reasoning"] = "object — array of { step, action, observation } trace entries",
                ["iterationsUsed"] = "number — how many LLM calls were made",
                ["tokensUsed"] = "number — total tokens consumed across all iterations",
                ["toolCalls"] = "object — array of { name, arguments, result } for each tool invocation"
            }
        }
    ];
}
