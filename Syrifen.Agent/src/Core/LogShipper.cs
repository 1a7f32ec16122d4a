using Microsoft.Extensions.Logging;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Core;

/// <summary>
/// Keeps the agent's warnings and errors in memory until AgentHost drains them into a <c>log</c>
/// upload. The buffer is bounded: when full, the oldest entry goes and is counted as dropped.
/// </summary>
public sealed class LogShipper : ILoggerProvider
{
    const int Capacity = 500;
    const int MaxExceptionChars = 8000;

    readonly object _gate = new();
    readonly Queue<LogEntry> _entries = new();
    int _dropped;

    public ILogger CreateLogger(string categoryName) => new ShipLogger(this, categoryName);

    public void Dispose() { }

    /// <summary>Everything held since the last drain, or null when nothing was.</summary>
    public LogBatch? Drain()
    {
        lock (_gate)
        {
            if (_entries.Count == 0) return null;
            var batch = new LogBatch { Entries = _entries.ToList(), Dropped = _dropped };
            _entries.Clear(); _dropped = 0;
            return batch;
        }
    }

    void Add(LogEntry entry)
    {
        lock (_gate)
        {
            if (_entries.Count >= Capacity) { _entries.Dequeue(); _dropped++; }
            _entries.Enqueue(entry);
        }
    }

    sealed class ShipLogger(LogShipper owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel is >= LogLevel.Warning and < LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var text = exception?.ToString();
            owner.Add(new LogEntry
            {
                TimeUtc = DateTime.UtcNow,
                Level = logLevel.ToString(),
                Category = category,
                Message = formatter(state, exception),
                Exception = text is { Length: > MaxExceptionChars } ? text[..MaxExceptionChars] : text
            });
        }
    }
}
