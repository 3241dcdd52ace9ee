/*
 * Lists the three license tiers offered at registration and folds any tier text into one of their
 * ids, defaulting to Free. NormalizeTier feeds both the validity check and the external
 * registration query, so only Free, Pro or Enterprise reaches that query.
 */
namespace Dalsavik.Runtime.Security;

public static class RuntimeRegisterOptions
{
   public static readonly LicenseTierOption[] Tiers =
   {
      new("Free", "Free", "Core workflow builder and cloud monitoring.", "Up to 3 instances", false),
      new("Pro", "Professional", "More capacity for teams and production workloads.", "Up to 25 instances", true),
      new("Enterprise", "Enterprise", "Unlimited scale for large deployments.", "Unlimited instances", true)
   };

   /// <summary>
   /// Matching ignores case and surrounding whitespace, so " professional " becomes Pro, while
   /// null, blank or "Gold" become Free.
   /// </summary>
   public static string NormalizeTier(string? tier)
   {
      if (string.IsNullOrWhiteSpace(tier))
         return "Free";

      var t = tier.Trim();
      if (t.Equals("Pro", StringComparison.OrdinalIgnoreCase)
          || t.Equals("Professional", StringComparison.OrdinalIgnoreCase))
         return "Pro";

      if (t.Equals("Enterprise", StringComparison.OrdinalIgnoreCase))
         return "Enterprise";

      return "Free";
   }

   /// <summary>
   /// Normalization always yields a listed id, so this returns true for every input, null included.
   /// </summary>
   public static bool IsValidTier(string? tier) =>
      Tiers.Any(x => x.Id.Equals(NormalizeTier(tier), StringComparison.OrdinalIgnoreCase));

   public static string BuildExternalRegisterQuery(string encodedReturnUrl, string licenseTier)
   {
      var tier = NormalizeTier(licenseTier);
      // The return URL is inserted as given and only the tier is escaped here; the flags ask for a
      // cloud account and no local account.
      return $"mode=register&returnUrl={encodedReturnUrl}&licenseTier={Uri.EscapeDataString(tier)}&createCloudAccount=true&createLocalAccount=false";
   }

   public sealed record LicenseTierOption(
      string Id,
      string Label,
      string Description,
      string Limit,
      bool RequiresApproval);
}
