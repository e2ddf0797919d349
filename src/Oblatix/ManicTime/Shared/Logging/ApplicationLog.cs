using System.Globalization;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log lines; they go to the log file that the start sets.
/// </summary>
public static class ApplicationLog
{
    /// <summary>
    /// Until Writer is set, every line is dropped.
    /// </summary>
    public static FileLoggerWriter? Writer { get; set; }

    public static void WriteInfo(string message) => Write(LogLevel.Information, message);

    /// <summary>
    /// Invariant culture keeps numbers formatted the same whatever the machine's culture is.
    /// </summary>
    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(CultureInfo.InvariantCulture, format, args));

    public static void WriteInfo(LogEntry entry) => WriteInfo(entry.Message);

    /// <summary>
    /// The full ToString is written, which includes the stack trace and any inner exceptions.
    /// </summary>
    public static void WriteError(Exception exception) => Write(LogLevel.Error, exception.ToString());

    private static void Write(LogLevel level, string message) => Writer?.Write(level, "Application", message);
}

/// <summary>
/// Appends log lines to a daily file in the logs folder; the folder is made on the first write.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly string _logsDir;
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        _logsDir = logsDir;
    }

    /// <summary>
    /// Uses the local date, so there is one file per local calendar day.
    /// </summary>
    public string FilePath => Path.Combine(_logsDir, $"Server-{DateTime.Now:yyyy-MM-dd}.log");

    public void Write(LogLevel level, string category, string message)
    {
        // Padding the level to 11 characters, the length of "Information", keeps the categories
        // lined up.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-11} {category}: {message}{Environment.NewLine}";
        // The lock keeps lines written through this writer from interleaving.
        lock (_syncRoot)
        {
            Directory.CreateDirectory(_logsDir);
            File.AppendAllText(FilePath, line);
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerWriter _writer;
        private readonly string _category;

        public FileLogger(FileLoggerWriter writer, string category)
        {
            _writer = writer;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace entries are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                _writer.Write(logLevel, _category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}
