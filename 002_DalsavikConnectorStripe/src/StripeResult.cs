/*
 * Holds either Ok with JSON data or an error message. Its accessors read top-level properties of
 * the data.
 */
using System.Text.Json;

namespace Dalsavik.Connector.Stripe;

internal sealed record StripeResult(bool Ok, JsonElement? Data, string? ErrorMessage)
{
    public static StripeResult Success(JsonElement data) => new(true, data, null);
    public static StripeResult Fail(string error) => new(false, null, error);

    public string? Str(string prop) =>
        Data.HasValue && Data.Value.TryGetProperty(prop, out var v) ? v.GetString() : null;

    /// <summary>
    /// Returns null when there is no data, the property is missing, or its value does not fit a
    /// 64-bit integer.
    /// </summary>
    public long? Long(string prop) =>
        Data.HasValue && Data.Value.TryGetProperty(prop, out var v) && v.TryGetInt64(out var n) ? n : null;
}
