/*
 * Converts the export binding mode between lenient request strings, the enum and fixed manifest
 * strings, and reads the catalog publisher settings from configuration.
 */
using Microsoft.Extensions.Configuration;
using Dalsavik.Core;
using Dalsavik.Api.Services.Cloud;

namespace Dalsavik.Api.Services.Export;

/// <summary>Export visibility mode and catalog publisher settings.</summary>
public static class ExportBindingModeHelper
{
    public const string UserOwnedValue = "userOwned";
    public const string CatalogClaimableValue = "catalogClaimable";

    public static ExportBindingMode Parse(string? value)
    {
        // Null, empty or blank input, and every unrecognised value below, yields UserOwned.
        if (string.IsNullOrWhiteSpace(value))
            return ExportBindingMode.UserOwned;

        // The match runs after trimming and lowercasing, so " Catalog " maps to CatalogClaimable,
        // while a spelling such as "catalog-claimable" falls through to UserOwned.
        return value.Trim().ToLowerInvariant() switch
        {
            "catalog" or "catalogclaimable" or "claimable" => ExportBindingMode.CatalogClaimable,
            _ => ExportBindingMode.UserOwned
        };
    }

    public static string ToManifestValue(ExportBindingMode mode) =>
        mode == ExportBindingMode.CatalogClaimable ? CatalogClaimableValue : UserOwnedValue;

    public static bool IsCatalogPublisherEnabled(IConfiguration config) =>
        config.GetValue("Export:CatalogPublisher:Enabled", false);

    public static string? ResolveCatalogCloudUrl(IConfiguration config)
    {
        // The order is the configured CloudUrl, then the auth base URL, then the monitoring URL,
        // then a fixed default. Each branch returns a non-blank value, so the nullable result is
        // never null in practice.
        var cloudUrl = DalsavikPublicOrigin.NormalizeControlPlaneBase(
            config["Export:CatalogPublisher:CloudUrl"]?.Trim().TrimEnd('/'));
        if (!string.IsNullOrWhiteSpace(cloudUrl))
            return cloudUrl;

        var authBase = CloudUrlResolver.ResolveAuthBaseUrl(config) ?? CloudUrlResolver.ResolveMonitoringUrl(config);
        if (!string.IsNullOrWhiteSpace(authBase))
            return authBase;

        return "https://dalsavik.example";
    }
}
