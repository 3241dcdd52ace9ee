using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services.Activity;

public sealed class ActivityLogLoggerProvider : ILoggerProvider
{
    private readonly ActivityLogStore _store;
    private readonly IHttpContextAccessor _accessor;

    public ActivityLogLoggerProvider(ActivityLogStore store, IHttpContextAccessor accessor)
    {
        _store    = store;
        _accessor = accessor;
    }

    public ILogger CreateLogger(string categoryName) =>
        new ActivityLogger(categoryName, _store, _accessor);

    public void Dispose() { }

    /// <summary>
    /// Routes log entries to the current request's activity context, found through the action id in
    /// HttpContext.Items.
    /// </summary>
    private sealed class ActivityLogger : ILogger
    {
        private readonly string _category;
        private readonly ActivityLogStore _store;
        private readonly IHttpContextAccessor _accessor;

        public ActivityLogger(string category, ActivityLogStore store, IHttpContextAccessor accessor)
        {
            _category = category;
            _store    = store;
            _accessor = accessor;
        }

        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        /// <summary>
        /// Debug and Trace entries are never collected.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            // Framework categories are skipped so the activity log holds only application
            // messages.
            if (_category.StartsWith("Microsoft.", StringComparison.Ordinal) ||
                _category.StartsWith("System.", StringComparison.Ordinal))
                return;

            var actionId = _accessor.HttpContext?.Items[ActionIdMiddleware.ItemsKey] as string;
            if (string.IsNullOrEmpty(actionId))
                return;

            var context = _store.TryGet(actionId);
            // The action may already have been evicted from the store, in which case the entry is
            // dropped.
            if (context is null)
                return;

            var level = logLevel switch
            {
                LogLevel.Warning                   => "warn",
                LogLevel.Error or LogLevel.Critical => "error",
                _                                  => "info"
            };

            // Keeps only the last segment of the category: "A.B.Foo" becomes "Foo".
            var shortCategory = _category.LastIndexOf('.') is var dot && dot >= 0
                ? _category[(dot + 1)..]
                : _category;

            var message = formatter(state, exception);

            // The exception message is appended only when the formatted text does not already
            // contain it, which avoids duplicating it.
            if (exception is not null && !message.Contains(exception.Message))
                message += $" — {exception.Message}";

            context.AddEntry(new ActivityLogEntry(
                Source: shortCategory,
                Level: level,
                Message: message,
                Timestamp: DateTimeOffset.UtcNow));
        }
    }

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
