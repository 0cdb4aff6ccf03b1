/*
 * System journal contract: entries carry a level from Debug to Critical, a module, an event name
 * and an optional exception, and can be searched by text and level or exported as one string.
 */
namespace MiroTia.Diagnostics;
public enum JournalLevel { Debug, Information, Warning, Error, Critical }
public interface ISystemJournal
{
    Task WriteAsync(JournalLevel level, string module, string eventName, string description, Exception? exception = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<JournalEntry>> SearchAsync(string? query = null, JournalLevel? level = null, int limit = 500, CancellationToken cancellationToken = default);
    Task<string> ExportReportAsync(CancellationToken cancellationToken = default);
}
