namespace Dalsavik.MachineLearning.Chat;

/// <summary>
/// An answer produced by a knowledge source for a user prompt.
/// </summary>
/// <param name="Answer">The text response produced by the knowledge source.</param>
/// <param name="Suggestions">
/// Follow-up questions the user might ask next.
/// </param>
/// <param name="ActionIntent">
/// Optional intent hint that downstream callers can use to enrich the response with structured
/// data. <see langword="null"/> when none is given.
/// </param>
public sealed record KnowledgeAnswer(string Answer, string[] Suggestions, string? ActionIntent = null);
