using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.Ldap;

/// <summary>
/// Polls the directory for entries whose modifyTimestamp is at or after the last one seen (the
/// start time at first) and fires once per entry change, with the entry and its timestamp.
/// </summary>
public sealed class LdapEntryChangedTrigger : ITrigger
{
    /// <summary>
    /// modifyTimestamp values are compared as strings. The watermark must use this fixed-width UTC
    /// form so that ordinal order matches time order.
    /// </summary>
    private const string TimeFormat = "yyyyMMddHHmmss'Z'";
    private readonly ILogger _log;

    public LdapEntryChangedTrigger(ILogger<LdapEntryChangedTrigger>? log = null) => _log = (ILogger?)log ?? NullLogger.Instance;

    public string TypeId => "LdapEntryChangedTrigger";
    public string Title => "LDAP Entry Changed";
    public string Icon => "🔔";
    public string Color => "#0d9488";
    public string Description => "Fires when LDAP entries are created or modified (polling modifyTimestamp).";

    public IEnumerable<SettingDefinition> Properties => LdapCapabilitySettings.Connection.Concat(
    [
        new SettingDefinition { Name = "searchBase", Label = "Search base", Type = "text" },
        new SettingDefinition { Name = "ldapFilter", Label = "Extra LDAP filter (optional)", Type = "text" },
        new SettingDefinition { Name = "pollIntervalSeconds", Label = "Poll interval (seconds)", Type = "number", DefaultValue = "60" },
    ]);

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(Dictionary<string, object> config, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Values are flattened to strings under case-insensitive keys, so "LdapHost" and
        // "ldapHost" read the same setting.
        var s = config.ToDictionary(kv => kv.Key, kv => (object?)kv.Value?.ToString(), StringComparer.OrdinalIgnoreCase);
        var options = LdapExecutorHelpers.BuildConnection(s);
        var searchBase = LdapExecutorHelpers.Get(s, "searchBase", LdapExecutorHelpers.ResolveSearchBase(s));
        var extraFilter = LdapExecutorHelpers.Get(s, "ldapFilter", "");
        // The interval is floored at one second, so a zero or negative setting cannot make the
        // loop spin.
        var interval = TimeSpan.FromSeconds(Math.Max(1, LdapExecutorHelpers.GetInt(s, "pollIntervalSeconds", 60)));

        // Starting at the current time means entries changed before listening began never fire.
        var watermark = DateTime.UtcNow.ToString(TimeFormat, CultureInfo.InvariantCulture);
        // Changes already fired at the watermark second, since modifyTimestamp has one-second steps.
        var firedAtWatermark = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (!cancellationToken.IsCancellationRequested)
        {
            LdapSearchResult? result = null;
            try
            {
                // extraFilter is inserted as raw text inside the AND, so it must be empty or a
                // complete parenthesised filter.
                var filter = $"(&(modifyTimestamp>={watermark}){extraFilter})";
                result = await LdapClient.SearchChangedEntriesAsync(options, searchBase, filter, ["*", "modifyTimestamp"], 500, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "[LdapEntryChangedTrigger] Poll of {Base} failed.", searchBase);
            }

            // Handling entries in stamp order means the watermark only moves forward within a
            // poll.
            foreach (var entry in (result?.Entries ?? []).OrderBy(e => Stamp(e), StringComparer.Ordinal))
            {
                var stamp = Stamp(entry);
                // The >= filter returns entries at the watermark second on every poll. On a newer
                // second the set resets; within the same second, a DN already fired is skipped.
                if (string.CompareOrdinal(stamp, watermark) > 0) { watermark = stamp; firedAtWatermark.Clear(); }
                if (!firedAtWatermark.Add(entry.DistinguishedName)) continue;
                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new { entry = LdapExecutorHelpers.ToEntryOutput(entry), timestamp = stamp }
                };
            }

            // Cancellation during the wait ends the stream quietly instead of throwing.
            try { await Task.Delay(interval, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { yield break; }
        }
    }

    private static string Stamp(LdapEntryDto e) =>
        e.Attributes.TryGetValue("modifyTimestamp", out var v) && v.Count > 0 ? v[0] : "";
}
