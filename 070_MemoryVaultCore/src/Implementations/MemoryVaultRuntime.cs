/*
 * Builds the whole memory vault from one configuration and hands out the wired services through a
 * single object. Create is the only way to construct it. Create first makes the data and file
 * directories, resolves the runtime options and applies native llama setup before any model is
 * created. It then picks MySQL or SQLite stores and chooses embedding and chat providers, falling
 * back when a model fails to load. Services are built in dependency order, and the default
 * workspace is ensured before the runtime is returned.
 */
using System;
using LLama.Native;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

public sealed class MemoryVaultRuntime : IDisposable
{
    public IMemoryVaultConfig Config { get; }
    public MemoryVaultRuntimeOptions Options { get; }
    public IMemoryVaultLogger Logger { get; }
    public IMemoryStore Store { get; }
    public IWorkspaceStore Workspaces { get; }
    public IRelationStore Relations { get; }
    public IFileStorage Files { get; }
    public IDocumentProcessor Documents { get; }
    public IEmbeddingProvider Embeddings { get; }
    public IModelProvider Model { get; }
    public IEntityExtractor Entities { get; }
    public IRetriever Retriever { get; }
    public MemoryIngestService Ingest { get; }
    public MemorySearchService Search { get; }
    public MemoryBackupService Backup { get; }
    public DocumentInteractionService DocumentInteraction { get; }
    public MemoryConversationService Conversation { get; }
    public ExtractionCorrectionLog Corrections { get; }
    public IAiModelFactory Models { get; }

    /// <summary>
    /// Only assigns the values; all wiring and fallback choices happen in Create.
    /// </summary>
    private MemoryVaultRuntime(
        IMemoryVaultConfig config,
        MemoryVaultRuntimeOptions options,
        IMemoryVaultLogger logger,
        IMemoryStore store,
        IWorkspaceStore workspaces,
        IRelationStore relations,
        IFileStorage files,
        IDocumentProcessor documents,
        IEmbeddingProvider embeddings,
        IModelProvider model,
        IEntityExtractor entities,
        IRetriever retriever,
        MemoryIngestService ingest,
        MemorySearchService search,
        MemoryBackupService backup,
        DocumentInteractionService documentInteraction,
        MemoryConversationService conversation,
        ExtractionCorrectionLog corrections,
        IAiModelFactory models)
    {
        Config = config;
        Options = options;
        Logger = logger;
        Store = store;
        Workspaces = workspaces;
        Relations = relations;
        Files = files;
        Documents = documents;
        Embeddings = embeddings;
        Model = model;
        Entities = entities;
        Retriever = retriever;
        Ingest = ingest;
        Search = search;
        Backup = backup;
        DocumentInteraction = documentInteraction;
        Conversation = conversation;
        Corrections = corrections;
        Models = models;
    }

    /// <summary>
    /// A null config becomes a default MemoryVaultConfig, and a null logger becomes the null
    /// logger.
    /// </summary>
    public static MemoryVaultRuntime Create(IMemoryVaultConfig? config = null, IMemoryVaultLogger? logger = null)
    {
        config ??= new MemoryVaultConfig();
        logger ??= NullMemoryVaultLogger.Instance;
        // The logger is wrapped even when the caller supplies one, so every component built below
        // logs through the redacting wrapper.
        logger = new RedactingMemoryVaultLogger(logger);

        // Both directories exist before any store, file storage or correction log is created on
        // them.
        System.IO.Directory.CreateDirectory(config.DataDirectory);
        System.IO.Directory.CreateDirectory(config.FilesRoot);

        var modelsDir = AiModelFactory.FindModelsDirectory();
        var options = MemoryVaultRuntimeOptions.Resolve(config, modelsDir);
        // Native setup runs before the model factory below is obtained or any model is created.
        LlamaNativeSetup.Apply(options, logger);

        IMemoryStore store;
        IChunkIndex chunkIndex;
        IWorkspaceStore workspaces;
        IRelationStore relations;

        // MySQL is used only when the config is the concrete MemoryVaultConfig with StorageKind
        // MySql. Every other config, including other IMemoryVaultConfig implementations, uses
        // SQLite at SqlitePath.
        if (config is MemoryVaultConfig portableConfig
            && portableConfig.StorageKind == MemoryVaultStorageKind.MySql)
        {
            if (string.IsNullOrWhiteSpace(portableConfig.MySqlConnectionString))
            {
                // A null or whitespace connection string fails here, before the schema is touched.
                throw new InvalidOperationException("Memory Vault is configured for MySQL but no connection string was provided.");
            }

            // The schema is ensured before any MySQL store is constructed on the connection
            // factory.
            MemoryVaultMySqlBootstrap.EnsureSchema(portableConfig.MySqlConnectionString);
            var mysqlFactory = new MySqlConnectionFactory(portableConfig.MySqlConnectionString);
            store = new MySqlMemoryStore(mysqlFactory, logger);
            chunkIndex = new MySqlChunkIndex(mysqlFactory);
            workspaces = new MySqlWorkspaceStore(mysqlFactory);
            relations = new MySqlRelationStore(mysqlFactory);
        }
        else
        {
            var factory = new SqliteConnectionFactory(config.SqlitePath);
            store = new SqliteMemoryStore(factory, logger);
            chunkIndex = new SqliteChunkIndex(factory);
            workspaces = new SqliteWorkspaceStore(factory);
            relations = new SqliteRelationStore(factory);
        }

        var files = new DiskFileStorage(config, logger);
        var ocr = new BasicDocumentProcessor(logger, options.OcrLanguages, options.MaxPdfOcrPages, options.MaxPdfOcrImagesPerPage, NullSpeechToTextProvider.Instance);
        var corrections = new ExtractionCorrectionLog(config.DataDirectory, logger);

        // The factory is also exposed as Models, and Dispose below does not release it.
        var aiFactory = AiModelFactory.Shared(logger, config.ChatModel, config.EmbeddingModel, options.EffectiveGpuLayers);
        var lexicalEmbedding = new LexicalEmbeddingProvider();
        var extractive = new ExtractiveModelProvider();

        IEmbeddingProvider embeddings;
        // If the embedding model cannot be created, the lexical provider is used directly.
        // Otherwise the adapter also receives the lexical provider as its fallback.
        try
        {
            embeddings = new AiModelEmbeddingAdapter(aiFactory.CreateEmbedding(), lexicalEmbedding, logger);
        }
        catch (Exception ex)
        {
            logger.Warn($"Portable embedding GGUF unavailable ({ex.Message}); using lexical fallback.");
            embeddings = lexicalEmbedding;
        }

        IModelProvider chatModel;
        // There are three chat modes. Search-only never loads a chat model. Lazy chat defers
        // CreateChat to the adapter's factory delegate. Any other mode loads the model now and
        // falls back to the extractive provider if that throws.
        if (options.SearchOnly)
        {
            logger.Info("Search-only mode: chat GGUF will not be loaded.");
            chatModel = extractive;
        }
        else if (options.LazyChat)
        {
            logger.Info("Lazy chat: Llama loads only on query, not on store/search.");
            // The delegate catches load failures itself and returns the extractive provider, so it
            // yields a provider instead of throwing.
            chatModel = new LazyChatAdapter(() =>
            {
                try
                {
                    var chat = aiFactory.CreateChat();
                    return new AiModelChatAdapter(chat, extractive, logger);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Chat GGUF unavailable ({ex.Message}); using extractive fallback.");
                    return extractive;
                }
            });
        }
        else
        {
            try
            {
                chatModel = new AiModelChatAdapter(aiFactory.CreateChat(), extractive, logger);
            }
            catch (Exception ex)
            {
                logger.Warn($"Chat GGUF unavailable ({ex.Message}); using extractive fallback.");
                chatModel = extractive;
            }
        }

        // The order matters because each service takes earlier ones: the retriever needs ingest
        // and search, and the conversation service needs documentInteraction and the correction
        // log.
        var entityExtractor = new RuleBasedEntityExtractor();
        var ingest = new MemoryIngestService(store, chunkIndex, files, ocr, embeddings, entityExtractor, relations, logger, options);
        var search = new MemorySearchService(store, chunkIndex, embeddings);
        var retriever = new RagRetriever(store, chatModel, relations, logger, ingest, search, options);
        var backup = new MemoryBackupService(config, logger);
        var documentInteraction = new DocumentInteractionService(search, chatModel, retriever, store, relations, logger, options);
        var conversation = new MemoryConversationService(chatModel, retriever, ingest, store, relations, documentInteraction, search, logger, options, corrections);

        // Blocks synchronously until the default user's "Personal" workspace exists. Any failure
        // here propagates out of Create.
        workspaces.EnsureAsync(config.DefaultUserId, config.DefaultWorkspaceId, "Personal").GetAwaiter().GetResult();

        return new MemoryVaultRuntime(
            config,
            options,
            logger,
            store,
            workspaces,
            relations,
            files,
            ocr,
            embeddings,
            chatModel,
            entityExtractor,
            retriever,
            ingest,
            search,
            backup,
            documentInteraction,
            conversation,
            corrections,
            aiFactory);
    }

    /// <summary>
    /// Releases nothing: the stores, the services and the model factory are not disposed here.
    /// </summary>
    public void Dispose()
    {
        // Shared models stay warm for the host process.
    }
}
