/*
 * Entity for a linked runtime instance owned by one user, holding an API key hash, an optional
 * second hash with its own expiry, an active flag and optional exported graph and catalog binding
 * data.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Dalsavik.Cloud.Data;

public class RuntimeInstance
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(200)]
    public string InstanceId { get; set; } = "";

    [Required, MaxLength(128)]
    public string ApiKeyHash { get; set; } = "";

    [MaxLength(128)]
    public string? PreviousApiKeyHash { get; set; }

    public DateTime? PreviousApiKeyExpiresAt { get; set; }

    [Required]
    public string OwnerId { get; set; } = "";

    /// <summary>
    /// Navigation resolved through the required OwnerId; it may be null when not loaded.
    /// </summary>
    [ForeignKey(nameof(OwnerId))]
    public CloudUser? Owner { get; set; }

    [MaxLength(200)]
    public string DisplayName { get; set; } = "";

    public DateTime LinkedAt { get; set; } = DateTime.UtcNow;

    public bool IsActive { get; set; } = true;

    public string? ExportedGraphJson { get; set; }

    [MaxLength(64)]
    public string? CatalogPackageId { get; set; }

    [MaxLength(32)]
    public string? BindingMode { get; set; }
}
