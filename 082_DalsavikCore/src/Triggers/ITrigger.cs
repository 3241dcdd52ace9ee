using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Triggers;

/// <summary>Defines a trigger type that can be activated on a workflow.</summary>
public interface ITrigger
{
    /// <summary>
    /// Identifies the trigger type when it is activated on a workflow.
    /// </summary>
    string TypeId { get; }
    string Title { get; }
    string Icon { get; }
    string Color { get; }
    string Description { get; }

    /// <summary>Configurable properties shown in the trigger editor.</summary>
    IEnumerable<SettingDefinition> Properties { get; }

    /// <summary>
    /// Start listening for events. Yields a <see cref="TriggerEvent"/> each time
    /// the trigger fires. The enumeration should run until the cancellation token
    /// is signalled or the trigger is permanently deactivated.
    /// </summary>
    IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        CancellationToken           cancellationToken = default);
}

/// <summary>
/// Hands payloads to webhook listeners by token. Dispatch reports its result as a bool.
/// </summary>
public interface IWebhookDispatcher
{
    bool Dispatch(string token, object payload);
    IReadOnlyList<string> ActiveTokens();
}
