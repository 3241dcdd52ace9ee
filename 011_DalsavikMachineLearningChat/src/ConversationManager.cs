using System.Reflection;
using System.Text.RegularExpressions;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Models;
using Dalsavik.MachineLearning.Chat.Templates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>
/// Runs one chat turn: an answer to the question asked last fills that slot; otherwise help
/// questions get the knowledge base, template requests the template assistant, and a workflow
/// request is classified, its missing slots asked one at a time, and once complete a preview is
/// offered for confirmation. The language model assists only when it is available.
/// </summary>
public sealed partial class ConversationManager : IConversationManager
{
    private readonly IntentClassifier _classifier;
    private readonly SlotFiller _slotFiller;
    private readonly ClarifyingQuestionBank _questions;
    private readonly WorkflowDeploymentGuard _guard;
    private readonly WorkflowGraphBuilder _graphBuilder;
    private readonly TemplateAssistantHandler _templates;
    private readonly IStudioLanguageModel _languageModel;
    private readonly IOutputDestinationCatalog _destinations;
    private readonly WorkflowAiOptions _options;
    private readonly ILogger<ConversationManager> _logger;

    public ConversationManager(
        IntentClassifier classifier,
        SlotFiller slotFiller,
        ClarifyingQuestionBank questions,
        WorkflowDeploymentGuard guard,
        WorkflowGraphBuilder graphBuilder,
        TemplateAssistantHandler templates,
        IStudioLanguageModel languageModel,
        IOutputDestinationCatalog destinations,
        IOptions<WorkflowAiOptions> options,
        ILogger<ConversationManager> logger)
    {
        _classifier = classifier;
        _slotFiller = slotFiller;
        _questions = questions;
        _guard = guard;
        _graphBuilder = graphBuilder;
        _templates = templates;
        _languageModel = languageModel;
        _destinations = destinations;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// History keeps the raw message, but the reply is computed from the trimmed one. The bot turn
    /// lists the slots filled after this turn.
    /// </summary>
    public async Task<BotResponse> ProcessMessageAsync(string userMessage, ConversationSession session, ContextHints? contextHints = null)
    {
        session.TurnCount++;
        session.History.Add(new ConversationTurn { Role = "user", Content = userMessage, Timestamp = DateTime.UtcNow });
        var response = await RespondAsync(userMessage.Trim(), session, contextHints).ConfigureAwait(false);
        session.History.Add(new ConversationTurn
        {
            Role = "bot",
            Content = response.Message,
            Timestamp = DateTime.UtcNow,
            ExtractedSlots = GetFilledSlotNames(session.Slots),
        });
        return response;
    }

    /// <summary>The slots that hold a value, by property name.</summary>
    public static string[] GetFilledSlotNames(WorkflowSlots slots) =>
        SlotProperties
            .Where(p => p.GetValue(slots) is string value && !string.IsNullOrWhiteSpace(value))
            .Select(p => p.Name)
            .ToArray();

    /// <summary>
    /// Only public read-write string properties count as slots. Slots of any other type never
    /// appear in GetFilledSlotNames.
    /// </summary>
    private static readonly PropertyInfo[] SlotProperties = typeof(WorkflowSlots)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite)
        .ToArray();

    private async Task<BotResponse> RespondAsync(string message, ConversationSession session, ContextHints? hints)
    {
        var isCloud = hints?.IsCloud == true;
        var lower = message.ToLowerInvariant();

        // While a slot question is pending, every reply is taken as its answer unless it is an
        // explicit help query, so an answer never reaches intent classification.
        if (session.State == ConversationState.FillingSlots
            && session.DetectedIntent is not null
            && session.Slots.MissingRequiredSlots.Count > 0
            && !PlatformKnowledgeBase.IsExplicitHelpQuery(lower))
        {
            // Only the first missing slot is filled, matching the single question NextStepAsync
            // asked.
            StoreAnswer(session.Slots, session.Slots.MissingRequiredSlots[0], message);
            return await NextStepAsync(session, isCloud).ConfigureAwait(false);
        }

        // "Yes, generate it" answers the preview: the session stays as it is for the caller to build.
        if (session.State == ConversationState.Confirming && session.IsComplete && ConfirmPattern().IsMatch(lower))
            return await NextStepAsync(session, isCloud).ConfigureAwait(false);

        // A help answer leaves the session state as it is, so a pending flow resumes on the next
        // turn. An unanswered help question falls through to classification.
        if (PlatformKnowledgeBase.LooksLikeHelpQuestion(message))
        {
            var answer = PlatformKnowledgeBase.TryAnswer(message, hints);
            if (answer is not null)
                return Informational(answer.Answer, answer.Suggestions, answer.ActionIntent);
            if (_languageModel.IsAvailable && _options.AnswerHelpQuestions)
            {
                var text = await StudioConversationAssist.TryAnswerHelpAsync(_languageModel, message, isCloud).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text))
                    return Informational(text, []);
            }
        }

        var templateResponse = await _templates.TryHandleAsync(message, session, hints).ConfigureAwait(false);
        if (templateResponse is not null)
            return templateResponse;

        var intent = _classifier.Classify(message);
        // A label whose own keywords appear in the request is resolved by keyword: confidence 1.
        if (intent.Label != IntentLabel.Unknown
            && IntentSearchHints.ForIntent(intent.Label).Any(k => Regex.IsMatch(lower, $@"\b{Regex.Escape(k)}\b")))
            intent.Confidence = 1f;
        // Model refinement runs after the keyword boost and may replace the intent, confidence
        // included; a null result keeps the local one.
        if (_languageModel.IsAvailable && _options.AssistConversation)
            intent = await StudioConversationAssist.TryRefineIntentAsync(_languageModel, message, intent).ConfigureAwait(false) ?? intent;

        // Unknown leaves any earlier intent and slots in the session untouched.
        if (intent.Label == IntentLabel.Unknown)
        {
            session.State = ConversationState.ClarifyingIntent;
            return new BotResponse
            {
                Message = "What should the workflow do? For example: watch a folder, monitor a sensor, run on a schedule or send a notification.",
                Suggestions = ["Watch a folder for new files", "Monitor a sensor", "Run a task every hour", "Send a notification"],
                QuestionType = "intent",
            };
        }

        session.DetectedIntent = intent.Label;
        session.IntentConfidence = intent.Confidence;
        // A newly classified intent starts from empty slots, which discards earlier answers.
        session.Slots = new WorkflowSlots();
        if (_languageModel.IsAvailable && _options.AssistConversation)
        {
            // Missing slots are computed before extraction, so the model is asked only for
            // required ones.
            _slotFiller.RefreshMissingSlots(session.Slots, intent.Label);
            var extracted = await StudioConversationAssist.TryExtractSlotsAsync(
                _languageModel, message, intent.Label, session.Slots.MissingRequiredSlots, isCloud).ConfigureAwait(false);
            if (extracted is not null)
                StudioConversationAssist.MergeExtractedSlots(session.Slots, extracted, _destinations);
        }
        return await NextStepAsync(session, isCloud).ConfigureAwait(false);
    }

    private async Task<BotResponse> NextStepAsync(ConversationSession session, bool isCloud)
    {
        // This throws when no intent is stored; the slot and new-intent paths set one before
        // calling.
        var intent = session.DetectedIntent!.Value;
        _slotFiller.RefreshMissingSlots(session.Slots, intent);
        // Cloud constraints can change slot values, so the missing list is recomputed after
        // applying them.
        if (isCloud)
        {
            _guard.ApplyCloudConstraints(session.Slots);
            _slotFiller.RefreshMissingSlots(session.Slots, intent);
        }

        var missing = session.Slots.MissingRequiredSlots;
        if (missing.Count > 0)
        {
            session.State = ConversationState.FillingSlots;
            var slot = missing[0];
            var question = _questions.GetQuestion(slot, intent, session.Slots);
            if (_languageModel.IsAvailable && _options.AssistConversation)
                question = await StudioConversationAssist.TryRephraseQuestionAsync(_languageModel, question, slot).ConfigureAwait(false) ?? question;
            return new BotResponse
            {
                Message = question,
                Suggestions = _questions.GetSuggestions(slot).ToList(),
                QuestionType = "slot",
                MissingSlot = slot,
            };
        }

        // Blocked values are cleared and the state returns to FillingSlots, so the next reply
        // refills a slot the guard emptied.
        var validation = _guard.ValidateSlots(session.Slots);
        if (validation.IsBlocked)
        {
            _guard.ClearBlockedSlotSignals(session.Slots, validation);
            _slotFiller.RefreshMissingSlots(session.Slots, intent);
            session.State = ConversationState.FillingSlots;
            return new BotResponse { Message = validation.FormatBlockedMessage(_guard.Availability, null), QuestionType = "blocked" };
        }

        // A confirming reply re-enters here and gets the same preview; no workflow is built in
        // this method.
        session.State = ConversationState.Confirming;
        var graph = _graphBuilder.Build(session);
        return new BotResponse
        {
            Message = $"I have everything for a {intent} workflow with {graph.Nodes.Count} steps. Confirm to generate it.",
            Suggestions = ["Yes, generate it", "Start over"],
            QuestionType = "confirm",
            ReadyToGenerate = true,
            GraphPreview = new WorkflowGraphPreview
            {
                Nodes = graph.Nodes.Select(n => new GraphPreviewNode { Id = n.Id, Label = n.Data.Label, Type = n.Data.AdaptorId }).ToList(),
            },
        };
    }

    /// <summary>Writes the user's answer into the slot that was asked.</summary>
    private void StoreAnswer(WorkflowSlots slots, string slot, string answer)
    {
        // A schedule answer fills IntervalSeconds or CronExpression, never a property named
        // schedule.
        if (slot == "schedule")
        {
            StoreSchedule(slots, answer);
            return;
        }

        // Coordinate answers ("44.4268, 26.1025") fill their latitude and longitude slots in order.
        if (SlotKeys.TryGetValue(slot, out var keys) && keys.Length > 1)
        {
            // If the count of numbers differs, for example one number for a two-number slot,
            // nothing is stored and the slot stays missing.
            var numbers = NumberPattern().Matches(answer);
            if (numbers.Count == keys.Length)
                StudioConversationAssist.MergeExtractedSlots(slots, keys.Zip(numbers).ToDictionary(p => p.First, p => p.Second.Value), _destinations);
            return;
        }

        // Slots without a map entry use their own id as the key.
        var key = keys?[0] ?? slot;
        // The destination question offers phrases ("send HTTP webhook"); the graph builder reads their keys ("http").
        if (slot == "output_destination")
            answer = DestinationKeys.FirstOrDefault(d => answer.Contains(d.Word, StringComparison.OrdinalIgnoreCase)).Key ?? answer;
        var extracted = new Dictionary<string, string> { [key] = answer };
        if (StudioConversationAssist.MergeExtractedSlots(slots, extracted, _destinations) > 0) return;
        // Slot ids without an entry in the assistant's key map name the property in snake case.
        var pascal = string.Concat(key.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
        if (StudioConversationAssist.MergeExtractedSlots(slots, new Dictionary<string, string> { [pascal] = answer }, _destinations) == 0)
            _logger.LogDebug("Chat answer for slot {Slot} matched no slot property.", slot);
    }

    /// <summary>Slot ids whose answer goes to a property of another name: the one the slot's check reads.</summary>
    private static readonly Dictionary<string, string[]> SlotKeys = new()
    {
        ["output_destination"] = ["output_type"],
        ["threshold_value"] = ["condition_value"],
        ["hubspot_contact_email"] = [nameof(WorkflowSlots.HubSpotEmail)],
        ["stripe_webhook_secret"] = [nameof(WorkflowSlots.StripeWebhookSigningSecret)],
        ["aws_lambda_function"] = [nameof(WorkflowSlots.AwsLambdaFunctionName)],
        ["lorawan_device"] = [nameof(WorkflowSlots.LoRaWanDeviceId)],
        ["geo_point"] = [nameof(WorkflowSlots.GeoLat), nameof(WorkflowSlots.GeoLon)],
        ["geo_center"] = [nameof(WorkflowSlots.GeoCenterLat), nameof(WorkflowSlots.GeoCenterLon)],
        ["geo_coordinates"] = [nameof(WorkflowSlots.GeoLat1), nameof(WorkflowSlots.GeoLon1), nameof(WorkflowSlots.GeoLat2), nameof(WorkflowSlots.GeoLon2)],
    };

    /// <summary>
    /// Order matters: "email" precedes "mail", and "webhook" comes before "http", so a webhook
    /// answer maps to "http".
    /// </summary>
    private static readonly (string Word, string Key)[] DestinationKeys =
    [
        ("sftp", "sftp"), ("slack", "slack"), ("telegram", "telegram"), ("email", "email"), ("mail", "email"),
        ("database", "database"), ("webhook", "http"), ("http", "http"), ("file", "file"),
    ];

    /// <summary>
    /// "every 30 minutes" / "every hour" become an interval; "daily at 8am" a cron expression.
    /// Other text is kept only when the scheduler's cron parser (Cronos, standard format) accepts it,
    /// so "go" leaves the slot empty and the question is asked again.
    /// </summary>
    private static void StoreSchedule(WorkflowSlots slots, string answer)
    {
        var lower = answer.ToLowerInvariant();
        var every = EveryPattern().Match(lower);
        if (every.Success)
        {
            // "every hour" has no number, so the count is 1: 1 × 3600 = 3600. "every 30 minutes"
            // gives 30 × 60 = 1800.
            var count = every.Groups["n"].Success ? int.Parse(every.Groups["n"].Value) : 1;
            var unit = every.Groups["unit"].Value;
            // Any unit not starting with sec, min or hour is a day, 86400 seconds.
            var seconds = unit.StartsWith("sec") ? 1 : unit.StartsWith("min") ? 60 : unit.StartsWith("hour") ? 3600 : 86400;
            slots.IntervalSeconds = (count * seconds).ToString();
            return;
        }

        var daily = DailyPattern().Match(lower);
        if (daily.Success)
        {
            // Examples: "8pm" gives 8 % 12 + 12 = 20, "12am" gives 0 and "12pm" gives 12. Without
            // am or pm the hour stays as written, so "at 8" means 08:00.
            var hour = daily.Groups["midnight"].Success ? 0 : int.Parse(daily.Groups["h"].Value) % 12;
            if (daily.Groups["pm"].Success) hour += 12;
            else if (!daily.Groups["am"].Success && !daily.Groups["midnight"].Success) hour = int.Parse(daily.Groups["h"].Value);
            var minute = daily.Groups["m"].Success ? int.Parse(daily.Groups["m"].Value) : 0;
            // This is five-field cron with any day, month and weekday; "daily at 8:30am" becomes
            // "30 8 * * *".
            slots.CronExpression = $"{minute} {hour} * * *";
            return;
        }

        if (Cronos.CronExpression.TryParse(answer.Trim(), Cronos.CronFormat.Standard, out _))
            slots.CronExpression = answer.Trim();
    }

    private static BotResponse Informational(string text, IEnumerable<string> suggestions, string? actionIntent = null) => new()
    {
        Message = text,
        Suggestions = suggestions.ToList(),
        IsInformational = true,
        ActionIntent = actionIntent,
    };

    [GeneratedRegex(@"^(yes|y|ok|okay|sure|confirm|confirmed|generate|do it|da)\b")]
    private static partial Regex ConfirmPattern();

    [GeneratedRegex(@"every\s+(?:(?<n>\d+)\s+)?(?<unit>second|sec|minute|min|hour|day)s?\b")]
    private static partial Regex EveryPattern();

    /// <summary>
    /// The number has an optional minus sign and decimal part; in "44.4268, 26.1025" the comma only
    /// separates the two matches.
    /// </summary>
    [GeneratedRegex(@"-?\d+(?:\.\d+)?")]
    private static partial Regex NumberPattern();

    [GeneratedRegex(@"(?:daily|every day)\s+at\s+(?:(?<midnight>midnight)|(?<h>\d{1,2})(?::(?<m>\d{2}))?\s*(?:(?<am>am)|(?<pm>pm))?)")]
    private static partial Regex DailyPattern();
}
