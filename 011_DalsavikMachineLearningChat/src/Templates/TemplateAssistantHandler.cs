/*
 * Decides whether a user turn is about the template library and, if so, answers it with a load or
 * search reply; for any other turn TryHandleAsync returns null. Checks run in a fixed order:
 * custom-build opt-out, numeric load, load by name, bare template number, short confirmation,
 * "similar templates", then general search, and the first match wins. Search and load replies
 * overwrite LastRecommendedTemplateIds on the session, which later turns read for confirmations,
 * name resolution and similar-template requests. A successful load also sets
 * PendingTemplateLoadId. Search context comes from ConversationDialogContext.BuildSearchContext.
 */
using System.Text;
using System.Text.RegularExpressions;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Templates;

/// <summary>
/// Handles template.list, template.search, and template.load user turns.
/// </summary>
public sealed class TemplateAssistantHandler
{
    /// <summary>Explicit numeric load: "load template 132", "open template #10".</summary>
    private static readonly Regex LoadByIdPattern = new(
        @"\b(?:load|open|apply)\s+(?:the\s+)?template\s+#?(\d{1,4})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>"load Invoice-OCR-to-Excel-Factory" or "load template Invoice OCR to Excel".</summary>
    private static readonly Regex LoadByNamePattern = new(
        @"^(?:load|use|open|apply)(?:\s+(?:the\s+)?template)?[:\s]+(?!\d+\b|#)(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a number after "template" with no verb, e.g. "template #7" yields 7, limited to four
    /// digits.
    /// </summary>
    private static readonly Regex TemplateRefPattern = new(
        @"\btemplate\s+#?(\d{1,4})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Explicit request to browse the library — not inside a template build description.</summary>
    private static readonly Regex ExplicitBrowsePattern = new(
        @"\b(templates?|premade|ready[\s-]?made|example\s+workflows?|workflow\s+templates?|load\s+templates?|show\s+templates?|find\s+(?:a\s+)?templates?|suggest\s+(?:a\s+)?templates?|recommend\s+(?:a\s+)?templates?|use\s+(?:a\s+)?templates?|available\s+templates?|template\s+library)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Needs a verb somewhere before "template(s)", with any text between them, e.g. "find me an
    /// invoice template".
    /// </summary>
    private static readonly Regex FindTemplateLibraryPattern = new(
        @"\b(show|find|suggest|recommend|list|search)\b.+\btemplates?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SimilarTemplatesPattern = new(
        @"\b(similar|related)\s+templates?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly TemplateRecommendationService _recommender;

    public TemplateAssistantHandler(TemplateRecommendationService recommender)
        => _recommender = recommender;

    /// <summary>
    /// Returns a response for template mode (list, search, load), or null if the intent is not a template turn.
    /// </summary>
    public async Task<BotResponse?> TryHandleAsync(
        string userMessage,
        ConversationSession session,
        ContextHints? contextHints,
        CancellationToken cancellationToken = default)
    {
        // Missing hints are treated as on-prem mode.
        var isCloud = contextHints?.IsCloud == true;
        // The lowercased copy is used only for the opt-out and confirmation string checks. The
        // regexes run on the original message with IgnoreCase.
        var lower = userMessage.Trim().ToLowerInvariant();

        // The opt-out is checked first, so a message containing "build a custom workflow" is never
        // treated as a template turn, even if it also names a template.
        if (IsBuildCustomInstead(lower))
            return null;

        // ── template.load (wins over search when ID is explicit) ─────────────
        var idMatch = LoadByIdPattern.Match(userMessage);
        // At most four digits, so TryParse cannot overflow. "open template #10" loads id 10, and
        // BuildLoadResponseAsync reports an error if that id is not found.
        if (idMatch.Success && int.TryParse(idMatch.Groups[1].Value, out var templateId))
            return await BuildLoadResponseAsync(templateId, isCloud, session, cancellationToken);

        // The lookahead (?!\d+\b|#) keeps numeric forms like "load template 12" out of the name
        // path. The anchors require the whole message to start with the verb.
        var nameMatch = LoadByNamePattern.Match(userMessage);
        if (nameMatch.Success)
        {
            // Strips surrounding quotes, so load "Invoice OCR" yields Invoice OCR.
            var namePart = nameMatch.Groups[1].Value.Trim().Trim('"', '\'');
            // Very short names, "load now" and custom-build phrases are not resolved. If
            // resolution returns null, control falls through to the later checks instead of
            // replying.
            if (namePart.Length >= 3
                && !namePart.Equals("now", StringComparison.OrdinalIgnoreCase)
                && !IsBuildCustomInstead(namePart.ToLowerInvariant()))
            {
                var resolved = await _recommender.ResolveByNameAsync(
                    namePart, isCloud, session.LastRecommendedTemplateIds, cancellationToken);
                if (resolved is not null)
                    return await BuildLoadResponseAsync(resolved.Id, isCloud, session, cancellationToken);
            }
        }

        var refMatch = TemplateRefPattern.Match(userMessage);
        if (refMatch.Success && int.TryParse(refMatch.Groups[1].Value, out var refId)
            && IsExplicitTemplateIntent(userMessage))
        {
            return await BuildLoadResponseAsync(refId, isCloud, session, cancellationToken);
        }

        // Only exact, whole-message confirmations count. The first id of the last list is loaded;
        // after a load that list holds only the loaded id, so "load template now" targets it
        // again.
        if (IsLoadConfirmation(lower) && session.LastRecommendedTemplateIds.Count > 0)
        {
            var firstId = session.LastRecommendedTemplateIds[0];
            return await BuildLoadResponseAsync(firstId, isCloud, session, cancellationToken);
        }

        // ── template.search — do NOT hijack workflow build descriptions ───────
        if (SimilarTemplatesPattern.IsMatch(userMessage) && session.LastRecommendedTemplateIds.Count > 0)
        {
            // The first recommended template is the anchor. The query is its category, its name
            // keywords and the dialog context. The query is passed as the message too, so
            // recommendation runs on it. If the anchor is not found, control falls through to the
            // general search.
            var anchor = await _recommender.ResolveByIdAsync(
                session.LastRecommendedTemplateIds[0], isCloud, cancellationToken);
            if (anchor is not null)
            {
                var context = ConversationDialogContext.BuildSearchContext(session, userMessage);
                var similarQuery = $"{anchor.Category} {ExtractNameKeywords(anchor.Name)} {context}".Trim();
                return await BuildSearchResponseAsync(
                    similarQuery,
                    similarQuery,
                    isCloud,
                    session,
                    heading: $"Templates related to **{anchor.Name}**:",
                    cancellationToken);
            }
        }

        if (ShouldSearchTemplates(userMessage, session))
        {
            // A build description is left to other code unless it is also a strict library
            // request. For example, "show templates for invoice" still searches.
            if (IsWorkflowBuildDescription(userMessage) && !IsStrictTemplateLibraryRequest(userMessage))
                return null;

            var searchQuery = TemplateRecommendationService.ExtractSearchTerms(userMessage);
            // When the message asks to browse without real terms, the terms are emptied and
            // BrowseAsync lists templates instead of scoring them.
            var browseAll = TemplateRecommendationService.IsBrowseWithoutTerms(userMessage, searchQuery);
            var searchTerms = browseAll ? string.Empty : searchQuery;
            var response = await BuildSearchResponseAsync(
                searchTerms,
                userMessage,
                isCloud,
                session,
                heading: isCloud
                    ? "Here are cloud-ready templates that match your request:"
                    : "Here are templates from the library that match your request:",
                cancellationToken,
                browseAll);

            // An empty result for a build description returns null rather than the "couldn't find"
            // reply.
            if (response.RecommendedTemplates.Count == 0 && IsWorkflowBuildDescription(userMessage))
                return null;

            return response;
        }

        return null;
    }

    /// <summary>
    /// Recommends library templates for a workflow build description (scored search + context).
    /// </summary>
    public Task<IReadOnlyList<TemplateRecommendation>> RecommendForMessageAsync(
        ConversationSession session,
        string userMessage,
        bool isCloud,
        CancellationToken cancellationToken = default)
    {
        var context = ConversationDialogContext.BuildSearchContext(session, userMessage);
        return _recommender.RecommendForWorkflowAsync(
            userMessage, isCloud, session.DetectedIntent, context, maxResults: 5, cancellationToken);
    }

    /// <summary>
    /// Uses the same context building and the same limit of five results as
    /// RecommendForMessageAsync.
    /// </summary>
    public Task<IReadOnlyList<TemplateRecommendation>> RecommendForWorkflowAsync(
        ConversationSession session,
        string userMessage,
        bool isCloud,
        CancellationToken cancellationToken = default)
    {
        var context = ConversationDialogContext.BuildSearchContext(session, userMessage);
        return _recommender.RecommendForWorkflowAsync(
            userMessage, isCloud, session.DetectedIntent, context, maxResults: 5, cancellationToken);
    }

    private async Task<BotResponse> BuildSearchResponseAsync(
        string searchQuery,
        string userMessage,
        bool isCloud,
        ConversationSession session,
        string heading,
        CancellationToken cancellationToken,
        bool browseAll = false)
    {
        var templates = browseAll
            ? await _recommender.BrowseAsync(isCloud, maxResults: 5, cancellationToken)
            : await _recommender.RecommendForWorkflowAsync(
                userMessage, isCloud, session.DetectedIntent,
                ConversationDialogContext.BuildSearchContext(session, userMessage),
                maxResults: 5, cancellationToken);

        // The list is overwritten even when empty. A failed search therefore clears earlier
        // recommendations and disables the confirmation and similar-template paths until the next
        // hit.
        session.LastRecommendedTemplateIds = templates.Select(r => r.Id).ToList();

        if (templates.Count == 0)
        {
            var cloudNote = isCloud
                ? " In cloud mode, only cloud-compatible templates are listed."
                : "";

            return new BotResponse
            {
                Message = "I couldn't find a matching template in the library." + cloudNote +
                          "\n\nDescribe what you want automated and I'll **build a custom workflow from available components** — " +
                          "or try different keywords (e.g. \"invoice\", \"slack alert\", \"onboarding\").",
                IsInformational = true,
                Suggestions = ["Build a custom workflow instead", "Show templates", "Monitor sensor and alert"]
            };
        }

        var lines = new StringBuilder();
        lines.AppendLine(heading);
        lines.AppendLine();

        for (var i = 0; i < templates.Count; i++)
        {
            var t = templates[i];
            // On-prem-only takes precedence. The cloud-ready badge shows only outside cloud mode,
            // since in cloud mode every listed template is cloud-compatible.
            var badge = t.OnPremOnly ? " · on-prem only" : isCloud ? "" : t.CloudReady ? " · cloud-ready" : "";
            lines.AppendLine($"{i + 1}. **{t.Name}** — {t.Category}{badge}");
            if (!string.IsNullOrWhiteSpace(t.Description))
                lines.AppendLine($"   {Truncate(t.Description, 120)}");
        }

        lines.AppendLine();
        lines.AppendLine("Click **Load** on a template card below to apply it.");

        return new BotResponse
        {
            Message = lines.ToString().TrimEnd(),
            IsInformational = true,
            RecommendedTemplates = templates.ToList(),
            Suggestions = templates.Take(3)
                .Select(t => "Load: " + Truncate(t.Name, 48))
                .Concat(["Build a custom workflow instead"])
                .ToList()
        };
    }

    private async Task<BotResponse> BuildLoadResponseAsync(
        int id,
        bool isCloud,
        ConversationSession session,
        CancellationToken cancellationToken)
    {
        // Resolution is filtered by mode, so null covers both a missing id and a template excluded
        // from cloud. The reason text is chosen by mode alone.
        var template = await _recommender.ResolveByIdAsync(id, isCloud, cancellationToken);
        if (template is null)
        {
            var reason = isCloud
                ? "This template is not available in **cloud mode** (on-prem only or uses local device nodes)."
                : "No template with that ID exists in the library.";

            return new BotResponse
            {
                Message = $"Cannot load template **#{id}**. {reason}",
                IsInformational = true,
                Suggestions = ["Show templates", "Start over"]
            };
        }

        // Session state changes only when the template resolves. The single-id list makes later
        // confirmations and similar requests refer to this template.
        session.PendingTemplateLoadId = id;
        session.LastRecommendedTemplateIds = [id];

        return new BotResponse
        {
            Message = $"Ready to load **{template.Name}** onto the canvas. Click **Load Template** below.",
            IsInformational = true,
            ActionIntent = "load_template",
            TemplateLoadId = id,
            RecommendedTemplates = [template],
            Suggestions = ["Load template now", "Show similar templates"]
        };
    }

    private static bool ShouldSearchTemplates(string userMessage, ConversationSession session)
    {
        // Inside template states, only explicit browse, load or use phrasing counts. The
        // word-plus-terms fallback below is not reached.
        if (session.State is ConversationState.TemplateList or ConversationState.TemplateSearch)
        {
            return ExplicitBrowsePattern.IsMatch(userMessage)
                   || LoadByIdPattern.IsMatch(userMessage)
                   || LoadByNamePattern.IsMatch(userMessage)
                   || FindTemplateLibraryPattern.IsMatch(userMessage)
                   || Regex.IsMatch(userMessage, @"\b(use|try)\s+(?:a\s+)?template\b", RegexOptions.IgnoreCase);
        }

        if (IsStrictTemplateLibraryRequest(userMessage))
            return true;

        // Otherwise the word "template" is enough if the extracted search terms have at least
        // three characters.
        return Regex.IsMatch(userMessage, @"\btemplate\b", RegexOptions.IgnoreCase)
               && TemplateRecommendationService.ExtractSearchTerms(userMessage).Length >= 3;
    }

    internal static bool IsStrictTemplateLibraryRequest(string message)
        => ExplicitBrowsePattern.IsMatch(message)
           || FindTemplateLibraryPattern.IsMatch(message)
           || LoadByIdPattern.IsMatch(message)
           || Regex.IsMatch(message, @"\b(use|try)\s+(?:a\s+)?template\b", RegexOptions.IgnoreCase);

    internal static bool IsWorkflowBuildDescription(string message)
    {
        // A strict library request without an action keyword is not a build description, e.g.
        // "show templates" returns false. "show templates for invoice" contains "invoice" and goes
        // on to the broader test.
        if (IsStrictTemplateLibraryRequest(message)
            && !Regex.IsMatch(message, @"\b(folder|email|slack|modbus|cron|schedule|webhook|pdf|invoice|ocr|file|send|read|watch|monitor|alert|notify)\b", RegexOptions.IgnoreCase))
        {
            return false;
        }

        return Regex.IsMatch(message,
            @"\b(every|each|hour|minute|daily|weekly|cron|schedule|when\b|monitor\b|alert\b|notify\b|webhook|save\b|store\b|read\b|write\b|send\b|post\b|publish\b|watch\b|folder|file\b|email|slack|telegram|invoice|pdf|ocr|modbus|plc\b|mqtt\b|automate\b|automation|create\s+(?:a\s+)?workflow|build\s+(?:a\s+)?workflow|make\s+(?:a\s+)?workflow|process\b|extract\b|analyze\b|yahoo|gmail|outlook)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Expects lowercase input. The two short phrases must match the whole message exactly.
    /// </summary>
    internal static bool IsBuildCustomInstead(string lower)
        => lower.Contains("build a custom workflow", StringComparison.Ordinal)
           || lower.Contains("build custom workflow", StringComparison.Ordinal)
           || lower == "custom workflow"
           || lower == "build from components";

    /// <summary>
    /// Any standalone mention of "template" qualifies.
    /// </summary>
    internal static bool IsExplicitTemplateIntent(string message)
        => ExplicitBrowsePattern.IsMatch(message)
           || LoadByIdPattern.IsMatch(message)
           || FindTemplateLibraryPattern.IsMatch(message)
           || Regex.IsMatch(message, @"\btemplate\b", RegexOptions.IgnoreCase);

    private static bool IsLoadConfirmation(string lower)
        => lower is "load it" or "yes load" or "load template now" or "apply template"
            or "open template" or "yes, load template";

    /// <summary>
    /// Drops words shorter than three letters and stop words, e.g. "Invoice OCR to Excel Workflow"
    /// becomes "Invoice OCR Excel".
    /// </summary>
    private static string ExtractNameKeywords(string name)
    {
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "workflow", "template", "pipeline", "with", "and", "the", "for"
        };
        return string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && !stop.Contains(w)));
    }

    /// <summary>
    /// The result is at most max characters: max − 1 characters, trimmed, plus "…". A 130-character
    /// description cut to 120 keeps its first 119 characters.
    /// </summary>
    private static string Truncate(string text, int max)
        => text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
}
