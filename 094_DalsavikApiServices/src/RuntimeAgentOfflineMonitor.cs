/*
 * Runs a hosted loop that, every 30 seconds, asks the agent registry to mark agents Offline after
 * 90 seconds without a heartbeat, then logs each returned transition and broadcasts it to every
 * SignalR client of WorkflowHub. The registry does the staleness check and the status change; this
 * class only supplies the threshold and reports what comes back. Pushes within one sweep run one
 * at a time, and a failed push is logged without ending the sweep or the service. Cancelling the
 * stopping token ends the loop quietly.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Services.Notifications;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Notifications;

namespace Dalsavik.Api.Services;

/// <summary>
/// Periodically sweeps <see cref="IRuntimeAgentRegistry"/> for agents whose last heartbeat is
/// older than <see cref="OfflineTimeout"/>, marks them <see cref="AgentStatus.Offline"/>, and
/// notifies Studio via SignalR so workflows/agents views update without polling.
/// </summary>
public sealed class RuntimeAgentOfflineMonitor : BackgroundService
{
    /// <summary>
    /// Sweep cadence; the first sweep runs only after one full interval has passed, not at startup.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Heartbeat age threshold handed to the registry; with a 30 s sweep, an agent that crosses it
    /// can go unreported for up to one more interval.
    /// </summary>
    private static readonly TimeSpan OfflineTimeout = TimeSpan.FromSeconds(90);

    private readonly IRuntimeAgentRegistry _registry;
    private readonly IHubContext<WorkflowHub> _hub;
    private readonly ILogger<RuntimeAgentOfflineMonitor> _log;

    public RuntimeAgentOfflineMonitor(
        IRuntimeAgentRegistry registry,
        IHubContext<WorkflowHub> hub,
        ILogger<RuntimeAgentOfflineMonitor> log)
    {
        _registry = registry;
        _hub = hub;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _log.LogInformation(
                "[AgentMonitor] Started — sweep every {Interval}s, offline threshold {Timeout}s.",
                SweepInterval.TotalSeconds,
                OfflineTimeout.TotalSeconds);

            while (!stoppingToken.IsCancellationRequested)
            {
                // On shutdown the delay throws OperationCanceledException, which the outer catch
                // filter treats as a normal exit.
                await Task.Delay(SweepInterval, stoppingToken).ConfigureAwait(false);

                // Each returned item is deconstructed into the agent and its previous status, and
                // that previous status is sent as AgentPreviousStatus.
                var transitioned = _registry.MarkStaleAgentsOffline(OfflineTimeout);
                foreach (var (agent, previousStatus) in transitioned)
                {
                    _log.LogWarning(
                        "[AgentMonitor] Agent '{Name}' ({Id}) marked Offline — no heartbeat for >{Timeout}s.",
                        agent.DisplayName,
                        agent.AgentId,
                        OfflineTimeout.TotalSeconds);

                    // Pushes are awaited one after another. An exception from SendAsync is
                    // logged here, and the sweep continues with the next agent.
                    try
                    {
                        await PushAgentStatusChangedAsync(agent, previousStatus.ToString());
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && stoppingToken.IsCancellationRequested))
                    {
                        _log.LogError(
                            ex,
                            "[AgentMonitor] Failed to push status change for agent '{Name}' ({Id}).",
                            agent.DisplayName,
                            agent.AgentId);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
    }

    /// <summary>
    /// The current status comes from RuntimeAgentStatusHelper rather than being assumed Offline.
    /// The job id and start time are filled in only when that status is Busy and are null
    /// otherwise.
    /// </summary>
    private Task PushAgentStatusChangedAsync(RuntimeAgentInfo agent, string previousStatus)
    {
        var effective = RuntimeAgentStatusHelper.GetEffectiveStatus(agent);
        var evt = new WorkflowEvent
        {
            EventType = WorkflowEventType.AgentStatusChanged,
            WorkflowId = agent.WorkflowId.ToString(),
            WorkflowName = agent.WorkflowName,
            AgentId = agent.AgentId,
            AgentDisplayName = agent.DisplayName,
            AgentPreviousStatus = previousStatus,
            AgentCurrentStatus = effective.ToString(),
            AgentActiveJobId = effective == AgentStatus.Busy ? agent.ActiveJobId : null,
            AgentJobStartedAt = effective == AgentStatus.Busy ? agent.ActiveJobStartedAt : null,
            Severity = "warning",
            Message = $"Agent \"{agent.DisplayName}\" is now {effective}",
        };
        // Sent to all connected clients under the method name "WorkflowEvent"; the sweep loop
        // awaits and guards the returned task.
        return _hub.Clients.All.SendAsync("WorkflowEvent", evt);
    }
}
