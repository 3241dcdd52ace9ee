/*
 * Serves the workflow template studio's chat endpoints: reporting and bootstrapping the local
 * language model, handling chat messages, and resetting sessions. SendMessage loads or creates a
 * session, passes the message to the conversation manager, and saves the session. It then uses an
 * intent confidence of at least 0.7 to decide whether a graph preview, the readiness flag and
 * graph generation are allowed. When the caller confirms and the session is complete, the
 * deployment guard checks the slots, a graph is built and checked again, the graph is marked as an
 * AI draft, and the session is saved a second time as confirmed.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Models;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Models;
using Dalsavik.MachineLearning.Chat.Templates;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Conversational AI chat endpoint. Natural language requests are processed
/// through the NLP pipeline and converted to workflow graphs.
/// </summary>
[ApiController]
[Route("api/chat")]
public class ChatController : ControllerBase
{
    private readonly ISessionRepository _sessionRepo;
    private readonly ConversationManager _conversationManager;
    private readonly WorkflowGraphBuilder _graphBuilder;
    /// <summary>
    /// Used twice per confirmed request: once on the filled slots before building, and again on the
    /// built graph.
    /// </summary>
    private readonly WorkflowDeploymentGuard _deploymentGuard;
    private readonly IStudioLanguageModel _studioLanguageModel;
    private readonly ILogger<ChatController> _logger;
    private readonly WorkflowAiBootstrapper _aiBootstrapper;

    public ChatController(
        ISessionRepository sessionRepo,
        ConversationManager conversationManager,
        WorkflowGraphBuilder graphBuilder,
        WorkflowDeploymentGuard deploymentGuard,
        IStudioLanguageModel studioLanguageModel,
        WorkflowAiBootstrapper aiBootstrapper,
        ILogger<ChatController> logger)
    {
        _sessionRepo = sessionRepo;
        _conversationManager = conversationManager;
        _graphBuilder = graphBuilder;
        _deploymentGuard = deploymentGuard;
        _studioLanguageModel = studioLanguageModel;
        _aiBootstrapper = aiBootstrapper;
        _logger = logger;
    }

    /// <summary>
    /// Reports AI chat availability for the workflow template studio.
    /// </summary>
    [HttpGet("ai-status")]
    public ActionResult<object> GetAiStatus()
    {
        // The provider field in the reply is a constant and does not come from the returned
        // status.
        var status = _studioLanguageModel.GetStatus();
        return Ok(new
        {
            enabled = status.Enabled,
            available = status.Available,
            modelId = status.ModelId,
            modelsDirectory = status.ModelsDirectory,
            gpuLayerCount = status.GpuLayerCount,
            message = status.Message,
            canBootstrap = status.CanBootstrap,
            catalogUrl = status.CatalogUrl,
            provider = "gguf-llamasharp"
        });
    }

    /// <summary>
    /// Ensures the default model is present (first-time setup).
    /// </summary>
    [HttpPost("ai-bootstrap")]
    public async Task<ActionResult<object>> BootstrapAi(CancellationToken cancellationToken)
    {
        // A failure returns 400 with the same fields as success, plus the error text.
        var result = await _aiBootstrapper.EnsureDefaultModelAsync(cancellationToken);
        if (!result.Success)
            return BadRequest(new
            {
                success = result.Success,
                error = result.Error,
                modelId = result.ModelId,
                fileName = result.FileName,
                alreadyPresent = result.AlreadyPresent,
                status = result.Status,
                provider = "gguf-llamasharp"
            });

        return Ok(new
        {
            success = result.Success,
            modelId = result.ModelId,
            fileName = result.FileName,
            alreadyPresent = result.AlreadyPresent,
            status = result.Status,
            provider = "gguf-llamasharp"
        });
    }

    /// <summary>
    /// Send a natural language message and receive a bot response with
    /// optional workflow graph preview.
    /// </summary>
    [HttpPost("message")]
    public async Task<ActionResult<ChatMessageResponse>> SendMessage(
        [FromBody] ChatMessageRequest request)
    {
        // Rejected before any session is loaded or created, so an empty message never touches
        // stored state.
        if (string.IsNullOrWhiteSpace(request.Message))
            return BadRequest("Message is required.");

        var session = await _sessionRepo.GetOrCreateAsync(request.SessionId);
        var response = await _conversationManager.ProcessMessageAsync(
            request.Message, session, request.ContextHints);

        // Saved straight after processing, so slot and intent updates persist even if the
        // confidence or guard checks below reject the request.
        await _sessionRepo.SaveAsync(session);

        // If user confirmed and all slots are filled, generate the executable graph.
        // 70% confidence is the minimum bar for graph generation.
        var meetsConfidence = session.IntentConfidence >= 0.7f;
        // Only a confirmed request fails on low confidence. For example, 0.65 with Confirmed true
        // returns 400, and P0 prints the confidence as a whole percentage. The same message
        // without confirmation still returns 200.
        if (request.Confirmed && !meetsConfidence)
        {
            return BadRequest(new
            {
                error = $"Intent confidence ({session.IntentConfidence:P0}) is below the 70% threshold required for graph generation. Please clarify your intent.",
                intentConfidence = session.IntentConfidence,
                minimumRequired = 0.7f
            });
        }

        WorkflowGraph? generatedGraph = null;
        // Below the threshold, the preview and ReadyToGenerate are withheld even if the
        // conversation manager produced them.
        WorkflowGraphPreview? graphPreview = meetsConfidence ? response.GraphPreview : null;
        var readyToGenerate = meetsConfidence && response.ReadyToGenerate;

        // Generation needs confirmation, enough confidence and a complete session together.
        // Otherwise generatedGraph stays null, so AiGeneratedDraft is false and the disclaimer is
        // null in the response.
        if (request.Confirmed && meetsConfidence && session.IsComplete)
        {
            // The slots are validated before Build, so a blocked node type is rejected without
            // building anything. The error text is formatted with the guard's current
            // availability.
            var slotsValidation = _deploymentGuard.ValidateSlots(session.Slots);
            if (slotsValidation.IsBlocked)
            {
                return BadRequest(new
                {
                    error = slotsValidation.FormatBlockedMessage(_deploymentGuard.Availability, null),
                    blockedNodeTypes = slotsValidation.BlockedNodeTypes
                });
            }

            generatedGraph = _graphBuilder.Build(session);

            // The built graph is validated on its own. A block here returns 400 before the session
            // is marked confirmed, so that state is never saved for a rejected graph.
            var graphValidation = _deploymentGuard.ValidateGraph(generatedGraph);
            if (graphValidation.IsBlocked)
            {
                return BadRequest(new
                {
                    error = graphValidation.FormatBlockedMessage(_deploymentGuard.Availability, null),
                    blockedNodeTypes = graphValidation.BlockedNodeTypes
                });
            }
            if (generatedGraph != null)
            {
                generatedGraph.AiGeneratedDraft = true;
            }

            // Mark session as confirmed/complete
            session.State = ConversationState.WorkflowConfirmed;
            // A second save is needed because WorkflowConfirmed is set after the first save.
            await _sessionRepo.SaveAsync(session);
        }

        // The draft flag and disclaimer depend only on whether a graph was generated in this
        // request. They do not depend on the session's state from earlier requests.
        return Ok(new ChatMessageResponse
        {
            SessionId = session.SessionId,
            BotMessage = response.Message,
            Suggestions = response.Suggestions,
            GraphPreview = graphPreview,
            GeneratedGraph = generatedGraph,
            ReadyToGenerate = readyToGenerate,
            QuestionType = response.QuestionType,
            MissingSlot = response.MissingSlot,
            DetectedIntent = session.DetectedIntent?.ToString(),
            IntentConfidence = session.IntentConfidence,
            SlotsFound = ConversationManager.GetFilledSlotNames(session.Slots),
            SlotsMissing = session.Slots.MissingRequiredSlots,
            AiGeneratedDraft = generatedGraph != null,
            AiDisclaimer = generatedGraph != null
                ? "This workflow was generated by AI and is an unverified draft. It must be reviewed, validated, and approved by a human operator before it can be activated or executed (PASUL 1-5 required)."
                : null,
            IsInformational = response.IsInformational,
            ActionIntent = response.ActionIntent,
            RecommendedTemplates = response.RecommendedTemplates.Select(t => new TemplateRecommendationDto
            {
                Id = t.Id,
                Name = t.Name,
                Description = t.Description,
                Category = t.Category,
                OnPremOnly = t.OnPremOnly,
                CloudReady = t.CloudReady,
                Score = t.Score
            }).ToList(),
            TemplateLoadId = response.TemplateLoadId
        });
    }

    /// <summary>Reset a conversation session.</summary>
    [HttpDelete("session/{sessionId}")]
    public async Task<IActionResult> ResetSession(string sessionId)
    {
        // Returns 204 after the delete call, whether or not a session with that id existed.
        await _sessionRepo.DeleteAsync(sessionId);
        return NoContent();
    }
}
