/*
 * Hosted service that watches configured file paths and turns file creations, changes and renames
 * into file ingress events for the event router. Each route gets a FileSystemWatcher on the
 * route's directory, or on the parent directory when the route names a file. Its handlers filter
 * by path and feed a debounce keyed per workflow and path, so a burst of events for one file
 * produces a single routing call 400 ms after the last event. ExecuteAsync stores the shutdown
 * token used by every debounce delay, then waits until host shutdown and disposes watchers and
 * pending debounce token sources.
 */
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime.Events;

public sealed class RuntimeFileWatchIngressService : BackgroundService
{
    /// <summary>
    /// This is a quiet period: each new event for the same key restarts it.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(400);

    private readonly FileWatchIngressConfig _config;
    private readonly IEventRouter _router;
    private readonly ILogger<RuntimeFileWatchIngressService> _log;
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Keys have the form "workflowId:fullPath" and are compared ignoring case. Each value is the
    /// token source of the pending debounce task for that key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> _debounceTokens =
        new(StringComparer.OrdinalIgnoreCase);
    private CancellationToken _shutdownToken;

    public RuntimeFileWatchIngressService(
        FileWatchIngressConfig config,
        IEventRouter router,
        ILogger<RuntimeFileWatchIngressService> log)
    {
        _config = config;
        _router = router;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _shutdownToken = stoppingToken;

        // A disabled config ends ExecuteAsync at once without creating any watcher.
        if (!_config.Enabled)
        {
            _log.LogInformation("[FileWatchIngress] Disabled (no routes or Runtime:FileWatchIngressEnabled=false).");
            return;
        }

        foreach (var route in _config.Routes)
        {
            // A route that fails to start is logged and skipped, so the remaining routes still get
            // watchers.
            try
            {
                StartWatcher(route);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[FileWatchIngress] Could not watch path '{Path}'.", route.Path);
            }
        }

        if (_watchers.Count == 0)
        {
            _log.LogWarning("[FileWatchIngress] No valid watch paths started.");
            return;
        }

        _log.LogInformation("[FileWatchIngress] Watching {Count} path(s).", _watchers.Count);

        try
        {
            // Holds the service open, keeping the watchers alive until the host stops.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // graceful shutdown
        }
        finally
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            _watchers.Clear();

            // Pending debounce delays are cancelled so no event is routed after shutdown.
            foreach (var cts in _debounceTokens.Values)
            {
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // the debounced task already completed and released its token source
                }

                cts.Dispose();
            }

            _debounceTokens.Clear();
        }
    }

    private void StartWatcher(FileWatchRoute route)
    {
        // Environment variables are expanded and the path is made absolute. For example, a route
        // "C:\drop\a.csv" that is not a directory watches "C:\drop", and MatchesRoutePath then
        // keeps only events for a.csv.
        var path = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(route.Path.Trim()));
        // A blank filter watches every file name.
        var filter = string.IsNullOrWhiteSpace(route.Filter) ? "*.*" : route.Filter.Trim();
        var directory = Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException($"Watch directory not found: {path}");
        }

        var watcher = new FileSystemWatcher(directory, filter)
        {
            IncludeSubdirectories = route.IncludeSubdirectories,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        FileSystemEventHandler onChange = (_, e) =>
        {
            if (!MatchesRoutePath(route, path, e.FullPath))
            {
                return;
            }

            // ChangeType.ToString() supplies "Created" or "Changed" here.
            ScheduleDebouncedRoute(route, e.FullPath, e.ChangeType.ToString());
        };

        watcher.Created += onChange;
        watcher.Changed += onChange;
        watcher.Renamed += (_, e) =>
        {
            if (!MatchesRoutePath(route, path, e.FullPath))
            {
                return;
            }

            // For renames, the new path is the one matched and debounced, and the old path travels
            // only in the payload.
            ScheduleDebouncedRoute(route, e.FullPath, "Renamed", e.OldFullPath);
        };

        _watchers.Add(watcher);
        _log.LogInformation("[FileWatchIngress] Watching '{Dir}' filter='{Filter}' → workflowId={WorkflowId}",
            directory, filter, route.WorkflowId);
    }

    private void ScheduleDebouncedRoute(FileWatchRoute route, string fullPath, string changeType, string? oldPath = null)
    {
        // WorkflowId is part of the key, so two routes for different workflows watching the same
        // file debounce separately.
        var debounceKey = $"{route.WorkflowId}:{fullPath}";
        // Any pending task for this key is cancelled and replaced, which restarts the 400 ms wait.
        if (_debounceTokens.TryRemove(debounceKey, out var previous))
        {
            try
            {
                previous.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // the earlier debounced task already completed and released its token source
            }

            previous.Dispose();
        }

        var cts = new CancellationTokenSource();
        _debounceTokens[debounceKey] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay ends early if a newer event cancels cts or the service shuts down.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, _shutdownToken);
                await Task.Delay(DebounceDelay, linked.Token);
                await RouteFileEventAsync(route, fullPath, changeType, oldPath);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // superseded by a newer change event
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[FileWatchIngress] Failed to route file event for {Path}.", fullPath);
            }
            finally
            {
                // The entry is removed only if it still holds this task's token source, so a newer
                // event's pending entry is not dropped.
                if (_debounceTokens.TryGetValue(debounceKey, out var current) && ReferenceEquals(current, cts))
                {
                    _debounceTokens.TryRemove(debounceKey, out _);
                }

                cts.Dispose();
            }
        });
    }

    private async Task RouteFileEventAsync(FileWatchRoute route, string fullPath, string changeType, string? oldPath = null)
    {
        // A vanished file is skipped unless the change was Deleted or Renamed. For example, a
        // Changed event for a temp file removed during the debounce wait is dropped.
        if (!File.Exists(fullPath) && changeType is not ("Deleted" or "Renamed"))
        {
            return;
        }

        var fileName = Path.GetFileName(fullPath);
        var ingress = new AgentIngressEvent
        {
            Source = IngressSource.File,
            Type = string.IsNullOrWhiteSpace(route.Type)
                ? $"file.{changeType.ToLowerInvariant()}"
                : route.Type,
            WorkflowId = route.WorkflowId,
            WorkflowName = route.WorkflowName,
            FilePath = fullPath,
            Payload = new
            {
                fullPath,
                oldPath,
                changeType,
                name = fileName,
                lastWriteUtc = File.Exists(fullPath)
                    ? (DateTime?)File.GetLastWriteTimeUtc(fullPath)
                    : null
            },
            CorrelationId = $"{fullPath}:{File.GetLastWriteTimeUtc(fullPath):O}"
        };

        // No cancellation token is passed, and only accepted results are logged.
        var result = await _router.RouteAsync(ingress);
        if (result.Status == EventRouterStatus.Accepted)
        {
            _log.LogInformation(
                "[FileWatchIngress] {ChangeType} '{Path}' → {Action} RunId={RunId}",
                changeType, fullPath, result.Action, result.RunId);
        }
    }

    /// <summary>
    /// A directory route accepts any path starting with it, ignoring case. A file route needs exact
    /// full-path equality.
    /// </summary>
    private static bool MatchesRoutePath(FileWatchRoute route, string configuredPath, string fullPath)
    {
        if (Directory.Exists(configuredPath))
        {
            return fullPath.StartsWith(configuredPath, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(Path.GetFullPath(fullPath), Path.GetFullPath(configuredPath), StringComparison.OrdinalIgnoreCase);
    }
}
