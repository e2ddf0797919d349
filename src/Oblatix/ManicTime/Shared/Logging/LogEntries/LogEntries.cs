namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public abstract class LogEntry
{
    /// <summary>
    /// Subclasses supply the text that ApplicationLog.WriteInfo(LogEntry) writes.
    /// </summary>
    public abstract string Message { get; }
}

public class ApplicationStopLogEntry : LogEntry
{
    public override string Message => "Application stopped.";
}
