/*
 * Turns a platform name and store URL into that platform's REST base address and a callback that
 * applies the platform's authentication to an HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

internal static class CatalogHelper
{
    /// <summary>
    /// Matching is exact and case-sensitive, so anything other than the four lowercase names throws
    /// NotSupportedException. TrimEnd strips trailing slashes so the appended path never starts
    /// with a doubled slash.
    /// </summary>
    internal static (string rest, Action<HttpClient> auth) GetPlatformConfig(string platform, string siteUrl, string apiKey, string apiSecret) => platform switch
    {
        "woocommerce" => ($"{siteUrl.TrimEnd('/')}/wp-json/wc/v3", c => ECommerceHttpHelper.ApplyBasicAuth(c, apiKey, apiSecret)),
        "magento" => ($"{siteUrl.TrimEnd('/')}/rest/V1", c => ECommerceHttpHelper.ApplyBearer(c, apiKey)),
        "prestashop" => ($"{siteUrl.TrimEnd('/')}/api", c => ECommerceHttpHelper.ApplyBasicAuth(c, apiKey, "")),
        "opencart" => ($"{siteUrl.TrimEnd('/')}/api/rest", c =>
        {
            c.DefaultRequestHeaders.TryAddWithoutValidation("X-Oc-Restadmin-Id", apiKey);
        }),
        _ => throw new NotSupportedException($"Unknown platform: {platform}")
    };
}
