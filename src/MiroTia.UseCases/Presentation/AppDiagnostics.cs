/*
 * Adapts the system journal and module monitor to the app-facing diagnostics contract, converting
 * levels and health states by enum casts and copying entries into app records. Writing and report
 * export pass straight through to the journal. Search and module checks await the underlying call
 * and then build mapped arrays.
 */
using System.Linq;
using MiroTia.Diagnostics;

namespace MiroTia.UseCases.Presentation;

internal sealed class AppDiagnostics(ISystemJournal journal, IModuleMonitor monitor) : IAppDiagnostics
{
    public Task WriteAsync(AppLogLevel level, string module, string eventName, string description, Exception? exception = null, CancellationToken cancellationToken = default) =>
        journal.WriteAsync((JournalLevel)level, module, eventName, description, exception, cancellationToken);

    public async Task<IReadOnlyList<AppLogEntry>> SearchAsync(string? query = null, AppLogLevel? level = null, int limit = 500, CancellationToken cancellationToken = default)
    {
        // Enum casts convert by underlying numeric value, not by name, so AppLogLevel and
        // JournalLevel must keep matching numbers. A null level stays null.
        var entries = await journal.SearchAsync(query, level.HasValue ? (JournalLevel)level.Value : null, limit, cancellationToken);
        return entries.Select(entry => new AppLogEntry(entry.Timestamp, (AppLogLevel)entry.Level, entry.Module, entry.Event, entry.Description, entry.Exception)).ToArray();
    }

    public Task<string> ExportReportAsync(CancellationToken cancellationToken = default) =>
        journal.ExportReportAsync(cancellationToken);

    public async Task<IReadOnlyList<AppModuleHealthReport>> CheckModulesAsync(CancellationToken cancellationToken = default)
    {
        var reports = await monitor.CheckAllAsync(cancellationToken);
        // ToArray fixes the mapped reports once, so the returned list does not re-run the
        // projection each time it is enumerated.
        return reports.Select(report => new AppModuleHealthReport(report.Module, (AppModuleHealth)report.Health, report.Description, report.CheckedAt)).ToArray();
    }
}
