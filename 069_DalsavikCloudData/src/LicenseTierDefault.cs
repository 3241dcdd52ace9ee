/*
 * Entity of per-tier admin defaults keyed by tier id: an optional agent cap, a term in years
 * starting at 1, and a label.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalsavik.Cloud.Data;

/// <summary>
/// Admin-configurable defaults per license tier.
/// </summary>
public sealed class LicenseTierDefault
{
    [Key]
    [MaxLength(50)]
    public string TierId { get; set; } = "";

    public int? DefaultMaxAgents { get; set; }

    public int DefaultTermYears { get; set; } = 1;

    [MaxLength(100)]
    public string Label { get; set; } = "";
}
