using MimeKit;

namespace Dalsavik.Connectors.Generic;

public static class EmailPriorityHelper
{
    /// <summary>
    /// High is checked first, so a message with both high and low signals counts as High.
    /// X-Priority must match exactly, so "2" or "1 (Highest)" fall to Normal.
    /// </summary>
    public static (string Label, int Rank) Resolve(MimeMessage message)
    {
        var xPriority = message.Headers["X-Priority"];
        var importance = message.Importance;

        if (importance == MessageImportance.High || xPriority == "1" || xPriority == "High")
        {
            return ("High", 3);
        }

        if (importance == MessageImportance.Low || xPriority == "5" || xPriority == "Low")
        {
            return ("Low", 1);
        }

        return ("Normal", 2);
    }

    /// <summary>
    /// Ranks are 3, 2 and 1. Unknown filter values let everything through.
    /// </summary>
    public static bool MatchesFilter(EmailPriorityFilter filter, int rank) => filter switch
    {
        EmailPriorityFilter.Any => true,
        EmailPriorityFilter.High => rank >= 3,
        EmailPriorityFilter.Normal => rank == 2,
        EmailPriorityFilter.Low => rank <= 1,
        _ => true
    };

    public static bool MatchesGraphImportance(string? importance, EmailPriorityFilter filter)
    {
        // Null or unrecognised importance counts as Normal (rank 2).
        var rank = importance?.ToLowerInvariant() switch
        {
            "high" => 3,
            "low" => 1,
            _ => 2
        };
        return MatchesFilter(filter, rank);
    }
}
