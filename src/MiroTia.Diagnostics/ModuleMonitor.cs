/*
 * Runs every registered module health check in turn and gathers their reports into one list. A
 * check that returns a non-healthy state adds a Warning journal entry. A check that throws is
 * reported as Unavailable and adds an Error entry carrying the exception.
 */
namespace MiroTia.Diagnostics;

public sealed class ModuleMonitor(
    IEnumerable<IModuleHealthCheck> checks,
    ISystemJournal journal) : IModuleMonitor
{
    public async Task<IReadOnlyList<ModuleHealthReport>> CheckAllAsync(CancellationToken cancellationToken = default)
    {
        List<ModuleHealthReport> reports = [];
        foreach (IModuleHealthCheck check in checks)
        {
            // Cancellation is checked only between checks. An OperationCanceledException raised
            // inside a check is caught below like any other failure.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                (ModuleHealth health, string description) = await check.CheckAsync(cancellationToken);
                reports.Add(new(check.Module, health, description, DateTimeOffset.UtcNow));
                if (health != ModuleHealth.Healthy)
                {
                    await journal.WriteAsync(JournalLevel.Warning, check.Module, "HealthCheck", description, null, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                reports.Add(new(check.Module, ModuleHealth.Unavailable, "Health check threw an exception.", DateTimeOffset.UtcNow));
                await journal.WriteAsync(
                    JournalLevel.Error,
                    check.Module,
                    "HealthCheckFailed",
                    "Module health check failed.",
                    ex,
                    cancellationToken);
            }
        }
        return reports;
    }
}
