/*
 * Holds one immutable log record: when it happened, its severity, its source, a message and
 * optional detail.
 */
namespace Gates.Core;

public sealed record LogEntry(
    DateTimeOffset At,
    LogSeverity Severity,
    string Source,
    string Message,
    string? Detail = null)
{
    /// <summary>
    /// True for Error and for any severity whose enum value is higher.
    /// </summary>
    public bool IsError => Severity >= LogSeverity.Error;
}
