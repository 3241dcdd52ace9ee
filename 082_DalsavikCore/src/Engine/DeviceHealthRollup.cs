namespace Dalsavik.Core.Engine;

/// <summary>
/// Narrow, observational rollup of device instance health.
/// Collection-only — no firing or summary wiring here.
/// </summary>
public sealed class DeviceHealthRollup
{
    /// <summary>Count of registry entries in <see cref="Connectors.DeviceHealthStatus.Healthy"/> — nothing to act on.</summary>
    public int Healthy { get; set; }

    /// <summary>
    /// Count of registry entries needing attention — anything not <see cref="Healthy"/> that
    /// isn't the unbound record, e.g. <see cref="Connectors.DeviceHealthStatus.Degraded"/>.
    /// </summary>
    public int Attention { get; set; }

    /// <summary>Total real instances in the registry. Excludes the unbound record.</summary>
    public int Total { get; set; }

    /// <summary>
    /// Computes the rollup from the in-memory registry. Excludes
    /// <see cref="Connectors.DeviceInstance.Unbound"/> from all three counts, and groups
    /// by <see cref="Connectors.DeviceInstance.HealthStatus"/> — the shared denominator
    /// enabling "N of M healthy" framing, consistent with connector.releaseGate's formula.
    /// </summary>
    public static DeviceHealthRollup FromRegistry(IDeviceInstanceRegistry registry)
    {
        var healthy = 0;
        var attention = 0;
        var total = 0;

        foreach (var instance in registry.GetAll())
        {
            // The unbound placeholder is recognised by its id alone, so a real instance that
            // shares that id would also be skipped.
            if (instance.DeviceInstanceId == Connectors.DeviceInstance.Unbound.DeviceInstanceId)
            {
                continue;
            }

            total++;
            // Statuses outside the four listed cases count toward Total but toward neither bucket,
            // so Healthy + Attention may fall short of Total. Example: 3 healthy, 1 offline and 1
            // of another status give Healthy 3, Attention 1, Total 5.
            switch (instance.HealthStatus)
            {
                case Connectors.DeviceHealthStatus.Healthy:
                    healthy++;
                    break;
                case Connectors.DeviceHealthStatus.Degraded:
                case Connectors.DeviceHealthStatus.Unhealthy:
                case Connectors.DeviceHealthStatus.Offline:
                    attention++;
                    break;
            }
        }

        return new DeviceHealthRollup { Healthy = healthy, Attention = attention, Total = total };
    }

    /// <summary>Returns the rollup for stamping onto a run, or null when there is nothing to report (no real instances).</summary>
    public static DeviceHealthRollup? NullIfEmpty(DeviceHealthRollup? rollup) =>
        rollup is null || rollup.Total <= 0 ? null : rollup;
}
