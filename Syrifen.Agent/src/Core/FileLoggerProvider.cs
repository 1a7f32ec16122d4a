using System.Text;
using Microsoft.Extensions.Logging;

namespace Syrifen.Agent.Core;

/// <summary>
/// Writes log entries to <c>&lt;name&gt;-yyyyMMdd.log</c> in one folder, one line per entry (local time,
/// level, category, message) with the exception below it. Files older than 14 days are removed when a
/// new day's file starts. A failing write is dropped: logging never throws into the agent.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    const int KeepDays = 14;

    readonly string _directory;
    readonly string _name;
    readonly object _gate = new();
    DateTime _day;
    StreamWriter? _writer;

    public FileLoggerProvider(string directory, string name)
    {
        _directory = directory; _name = name;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        lock (_gate) { _writer?.Dispose(); _writer = null; }
    }

    void Write(LogLevel level, string category, string message, Exception? exception)
    {
        var now = DateTime.Now;
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
            .Append(Short(level)).Append(' ')
            .Append(category).Append(": ").Append(message);
        if (exception is not null) line.AppendLine().Append(exception);

        lock (_gate)
        {
            try
            {
                if (_writer is null || now.Date != _day) Open(now.Date);
                _writer!.WriteLine(line.ToString());
            }
            catch { _writer?.Dispose(); _writer = null; }   // retried by the next entry
        }
    }

    // Called under the lock. The old day's file closes; the clean-up runs once per day opened.
    void Open(DateTime day)
    {
        _writer?.Dispose(); _writer = null;
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"{_name}-{day:yyyyMMdd}.log");
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        if (day == _day) return;
        _day = day;
        try { Prune(day); } catch { }
    }

    void Prune(DateTime today)
    {
        foreach (var file in Directory.EnumerateFiles(_directory, _name + "-*.log"))
        {
            var stamp = Path.GetFileNameWithoutExtension(file)[(_name.Length + 1)..];
            if (DateTime.TryParseExact(stamp, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var d)
                && today - d > TimeSpan.FromDays(KeepDays))
            {
                try { File.Delete(file); } catch { }
            }
        }
    }

    static string Short(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRCE",
        LogLevel.Debug => "DBUG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "FAIL",
        LogLevel.Critical => "CRIT",
        _ => level.ToString()
    };

    sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
