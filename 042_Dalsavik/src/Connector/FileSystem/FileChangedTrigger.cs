/*
 * Turns file-system notifications for one folder into an async stream of trigger events.
 * ListenAsync reads its settings from the config dictionary, waits for the folder to exist, then
 * attaches watcher handlers that push events into an unbounded channel, which the caller drains by
 * enumerating. The watcher callbacks and the consumer share only that channel, so events queue
 * while the consumer is busy. Ending the enumeration early or cancelling the token runs the
 * finally block, which completes the channel and disposes the watcher.
 */
using System.Text.Json;
using System.Threading.Channels;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.FileSystem;

// Trigger: fires when a file is created or changed in a watched folder.
// Wraps a FileSystemWatcher and feeds the engine through a Channel<TriggerEvent>.
// Event.Payload carries { path, filePath, fileName, changeType, timestamp, folder, filter }.
public sealed class FileChangedTrigger : ITrigger
{
    public string TypeId      => "FileChangedTrigger";
    public string Title       => "File Changed";
    public string Icon        => "📁";
    public string Color       => "#059669";
    public string Description => "Fires when a file is created or changed in a watched folder.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new() { Name = "path",                 Label = "Folder Path",         Type = "text",   Required = true, Placeholder = @"C:\data\inbox" },
        new() { Name = "filter",               Label = "File Filter",         Type = "text",   DefaultValue = "*.*", Placeholder = "*.csv" },
        new() { Name = "changeType",           Label = "Change Type",         Type = "select", DefaultValue = "Both",
                Options = [new() { Value = "Created", Label = "Created" }, new() { Value = "Changed", Label = "Changed" }, new() { Value = "Both", Label = "Both" }] },
        new() { Name = "includeSubdirectories", Label = "Include Subfolders", Type = "toggle", DefaultValue = "false" },
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(Dictionary<string, object?> config,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var path   = config.GetValueOrDefault("path")?.ToString() ?? string.Empty;
        // A missing or blank path yields an empty stream rather than throwing, so the caller's
        // enumeration ends at once.
        if (string.IsNullOrWhiteSpace(path)) yield break;

        var filter = config.GetValueOrDefault("filter")?.ToString() ?? "*.*";
        var type   = config.GetValueOrDefault("changeType")?.ToString() ?? "Both";
        // A value that is not a parseable boolean, including null, leaves subdirs false, because
        // the discarded parse result is never checked.
        _ = bool.TryParse(config.GetValueOrDefault("includeSubdirectories")?.ToString(), out var subdirs);

        // Poll for the folder rather than failing if it doesn't exist yet
        while (!cancellationToken.IsCancellationRequested && !Directory.Exists(path))
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        // This is reached when the loop condition saw the cancellation. A cancel that arrives
        // during the delay instead surfaces as the exception thrown by Task.Delay.
        if (cancellationToken.IsCancellationRequested) yield break;

        // Because the channel is unbounded, TryWrite in Emit never fails for lack of capacity
        // while the writer is open. Events accumulate in memory if the consumer lags.
        var channel = Channel.CreateUnbounded<TriggerEvent>();

        void Emit(string fullPath, string changeType)
        {
            channel.Writer.TryWrite(new TriggerEvent
            {
                Payload         = new { path = fullPath, filePath = fullPath, fileName = Path.GetFileName(fullPath), changeType, timestamp = DateTimeOffset.UtcNow.ToString("O"),
                                        folder = path, filter },
                TriggerTypeId   = TypeId
            });
        }

        var watcher = new FileSystemWatcher(path, filter) { IncludeSubdirectories = subdirs, EnableRaisingEvents = true };
        // The changeType setting is matched case-sensitively. A value other than Created, Changed
        // or Both attaches no handler, so the stream stays open but never yields.
        if (type is "Created" or "Both") watcher.Created += (_, e) => Emit(e.FullPath, "Created");
        if (type is "Changed" or "Both") watcher.Changed += (_, e) => Emit(e.FullPath, "Changed");

        try
        {
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
                yield return evt;
        }
        finally
        {
            // Once the writer is completed, TryWrite calls from watcher callbacks still in flight
            // return false instead of queuing events.
            channel.Writer.TryComplete();
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
}
