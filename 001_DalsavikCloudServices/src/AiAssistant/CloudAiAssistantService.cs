/*
 * Runs one chat turn of the workflow assistant. It loads or creates the session, passes the
 * message to ConversationManager and saves the session. When the caller has confirmed, the intent
 * confidence is at least 0.70 and the session is complete, it validates slots and then the built
 * graph with WorkflowDeploymentGuard before marking the session Confirmed. Failures come back from
 * CloudAiChatResult.Fail with status 400 and an anonymous body, and success carries a
 * CloudChatMessageResponse. Status and bootstrap calls go straight to the language model and the
 * bootstrapper.
 */
using Microsoft.Extensions.Options;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Cloud.Services.AiAssistant;

/// <summary>
/// Platform AI assistant for Dalsavik Cloud.
/// </summary>
public sealed class CloudAiAssistantService
{
    /// <summary>
    /// This is compared with session.IntentConfidence. The error text below writes 70% literally,
    /// so change the two together.
    /// </summary>
    private const float MinConfidenceForGraph = 0.70f;

    private readonly ISessionRepository _sessions;
    private readonly ConversationManager _conversationManager;
    private readonly WorkflowGraphBuilder _graphBuilder;
    private readonly WorkflowDeploymentGuard _deploymentGuard;
    private readonly IStudioLanguageModel _studioLanguageModel;
    private readonly WorkflowAiBootstrapper _aiBootstrapper;

    public CloudAiAssistantService(
        ISessionRepository sessions,
        ConversationManager conversationManager,
        WorkflowGraphBuilder graphBuilder,
        WorkflowDeploymentGuard deploymentGuard,
        IStudioLanguageModel studioLanguageModel,
        WorkflowAiBootstrapper aiBootstrapper)
    {
        _sessions = sessions;
        _conversationManager = conversationManager;
        _graphBuilder = graphBuilder;
        _deploymentGuard = deploymentGuard;
        _studioLanguageModel = studioLanguageModel;
        _aiBootstrapper = aiBootstrapper;
    }

    public StudioAiStatus GetAiStatus() => _studioLanguageModel.GetStatus();

    public Task<WorkflowAiBootstrapResult> BootstrapAiAsync(CancellationToken cancellationToken = default) =>
        _aiBootstrapper.EnsureDefaultModelAsync(cancellationToken);

    public async Task<CloudAiChatResult> ProcessMessageAsync(CloudChatMessageRequest request)
    {
        // Blank input is rejected before any session is loaded or created.
        if (string.IsNullOrWhiteSpace(request.Message))
            return CloudAiChatResult.Fail(400, "Message is required.");

        var session = await _sessions.GetOrCreateAsync(request.SessionId);

        var response = await _conversationManager.ProcessMessageAsync(
            request.Message, session, request.ContextHints);

        // The session is saved after every turn, even if a later check fails, so conversation
        // progress survives a rejected confirmation.
        await _sessions.SaveAsync(session);

        var meetsConfidenceThreshold = session.IntentConfidence >= MinConfidenceForGraph;

        // Confirming below the threshold is an error, e.g. a confidence of 0.65 is reported as a
        // whole percentage near 65. Without confirmation, a low score still returns Ok, but the
        // preview is hidden and ReadyToGenerate is false.
        if (request.Confirmed && !meetsConfidenceThreshold)
        {
            return CloudAiChatResult.Fail(400, new
            {
                error =
                    $"Intent confidence ({session.IntentConfidence:P0}) is below the 70% threshold required for graph generation. Please clarify your intent.",
                confidence = session.IntentConfidence,
                threshold = MinConfidenceForGraph
            });
        }

        WorkflowGraph? graph = null;
        // A confirmed but incomplete session falls through to an Ok response with no graph.
        if (request.Confirmed && meetsConfidenceThreshold && session.IsComplete)
        {
            // Slots are checked before building so blocked node types are reported early. The
            // built graph is then checked again, because building can add node types of its own.
            var slotValidation = _deploymentGuard.ValidateSlots(session.Slots);
            if (slotValidation.IsBlocked)
            {
                return CloudAiChatResult.Fail(400, new
                {
                    error = slotValidation.FormatBlockedMessage(_deploymentGuard.Availability),
                    blockedNodeTypes = slotValidation.BlockedNodeTypes
                });
            }

            graph = _graphBuilder.Build(session);
            var graphValidation = _deploymentGuard.ValidateGraph(graph);
            if (graphValidation.IsBlocked)
            {
                return CloudAiChatResult.Fail(400, new
                {
                    error = graphValidation.FormatBlockedMessage(_deploymentGuard.Availability),
                    blockedNodeTypes = graphValidation.BlockedNodeTypes
                });
            }

            if (graph is not null)
                graph.AiGeneratedDraft = true;
            // The Confirmed state is set and saved only after both validations pass.
            session.State = ConversationState.Confirmed;
            await _sessions.SaveAsync(session);
        }

        // GraphPreview and ReadyToGenerate are suppressed below the threshold, and
        // AiGeneratedDraft is true exactly when a graph was built on this turn.
        return CloudAiChatResult.Ok(new CloudChatMessageResponse
        {
            SessionId = session.SessionId,
            BotMessage = response.Message,
            Suggestions = response.Suggestions,
            GraphPreview = meetsConfidenceThreshold ? response.GraphPreview : null,
            GeneratedGraph = graph,
            ReadyToGenerate = meetsConfidenceThreshold && response.ReadyToGenerate,
            DetectedIntent = session.DetectedIntent?.ToString(),
            IntentConfidence = session.IntentConfidence,
            AiGeneratedDraft = graph is not null,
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

    public Task DeleteSessionAsync(string sessionId) => _sessions.DeleteAsync(sessionId);
}
