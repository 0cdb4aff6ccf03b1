/*
 * Immutable log record; ToFullText renders one bracketed line, with any non-blank exception text
 * on the next line.
 */
namespace MiroTia.UseCases.Presentation;

public sealed record AppLogEntry(DateTimeOffset Timestamp, AppLogLevel Level, string Module, string Event, string Description, string? Exception = null)
{
    public string ToFullText() => $"[{Timestamp:yyyy-MM-dd}] [{Timestamp:HH:mm:ss}] [{Level.ToString().ToUpperInvariant()}] [{Module}] [{Event}] {Description}" + (string.IsNullOrWhiteSpace(Exception) ? string.Empty : Environment.NewLine + Exception);
}
