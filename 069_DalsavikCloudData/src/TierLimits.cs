/*
 * Maps a tier name to a maximum instance count, letting a per-user override take precedence.
 */
namespace Dalsavik.Cloud.Data;

public static class TierLimits
{
    public const int FreeTierMax = 3;
    public const int ProTierMax = 25;
    public const int EnterpriseTierMax = int.MaxValue;

    public static int GetMaxInstances(string tier, int? userOverride = null)
    {
        // Any override wins, even 0; an unknown or null tier falls through to Free, giving 3.
        if (userOverride.HasValue)
            return userOverride.Value;

        return tier switch
        {
            "Pro" => ProTierMax,
            "Enterprise" => EnterpriseTierMax,
            _ => FreeTierMax,
        };
    }
}
