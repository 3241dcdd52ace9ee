namespace Dalsavik.Connector.Prometheus;

/// <summary>
/// Typed representation of a Prometheus Alertmanager webhook alert.
/// Attached to the run as <c>TriggerPayload</c> when an alert fires and the
/// workflow is resumed.
///
/// <para>
/// <b>Alertmanager status</b> values: "firing" or "resolved".
/// </para>
/// <para>
/// <b>Labels</b> is a JSON object with arbitrary string key-value pairs. It always
/// contains at least <c>alertname</c>. Dalsavik exposes <c>labels.alertname</c> explicitly
/// at the output level for easy reference in edge conditions and downstream nodes.
/// </para>
/// <para>
/// <b>Annotations</b> is a JSON object with operator-defined metadata
/// (typically summary and description).
/// </para>
/// </summary>
public sealed record PrometheusAlertPayload(
    string AlertName,
    string Status,
    object? Labels,
    object? Annotations,
    string StartsAt,
    string EndsAt);
