namespace Dalsavik.Core.Marketing;

/// <summary>
/// Central definition of the platform's internal component inventory — SINGLE SOURCE OF TRUTH.
/// Update <see cref="Count"/> here (and numbers in <c>dalsavik-web/components/</c> only when customer-facing copy changes);
/// use these constants in launch/README/HTML plus <c>dalsavik-web/lib/platformStats.ts</c> — never hardcode digits.
/// Note: this counts INTERNAL blocks only; external connector integrations (<c>connectors/</c>) are tracked separately in GTM copy.
/// </summary>
public static class PlatformMarketingStats
{
    /// <summary>
    /// Label strings below are hand-written and are not derived from this value, so changing Count
    /// leaves them as they are.
    /// </summary>
    public const int Count = 200;

    public const string Label = "200+";

    /// <summary>Customer-facing bucketed template count (avoid overstating live derived registry size).</summary>
    public const string TemplatesLabel = "200+";

    /// <summary>Customer-facing bucketed internal block count same rationale as templates.</summary>
    public const string BlocksLabel = "200+";

    public const string ConnectorsAndBlocksLabel = "200+";

    public static string TemplatesPhrase => $"{TemplatesLabel} workflow templates";

    public static string BlocksPhrase => $"{BlocksLabel} connectors & blocks";

    public static string BlocksShortPhrase => $"{BlocksLabel} blocks";

    /// <summary>e.g. &quot;200+ connectors &amp; blocks and 200+ templates&quot;</summary>
    public static string CombinedPhrase => $"{BlocksPhrase} and {TemplatesLabel} templates";
}
