namespace MiroTia.UseCases.Presentation;

/// <summary>
/// Journal level seen by the UI; the values match MiroTia.Diagnostics.JournalLevel.
/// </summary>
public enum AppLogLevel { Debug, Info, Warning, Error, Critical }

/// <summary>
/// Module health seen by the UI; the values match MiroTia.Diagnostics.ModuleHealth.
/// </summary>
public enum AppModuleHealth { Healthy, Degraded, Unavailable }

public interface IAppDiagnostics
{
    Task WriteAsync(AppLogLevel level, string module, string eventName, string description, Exception? exception = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppLogEntry>> SearchAsync(string? query = null, AppLogLevel? level = null, int limit = 500, CancellationToken cancellationToken = default);
    Task<string> ExportReportAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppModuleHealthReport>> CheckModulesAsync(CancellationToken cancellationToken = default);
}
