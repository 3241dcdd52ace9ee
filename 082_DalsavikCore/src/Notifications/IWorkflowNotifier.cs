/*
 * Extends the execution notifier with free-form run messages whose severity defaults to info.
 */
using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Notifications;

public interface IWorkflowNotifier : IExecutionNotifier
{
    Task CustomMessageAsync(string runId, string message, string severity = "info");
}
