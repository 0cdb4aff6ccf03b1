/*
 * Contracts for per-module health checks that return a ModuleHealth level with a message, and for
 * a monitor that returns a list of ModuleHealthReport.
 */
namespace MiroTia.Diagnostics;
public enum ModuleHealth { Healthy, Degraded, Unavailable }
public interface IModuleHealthCheck { string Module { get; } Task<(ModuleHealth Health, string Message)> CheckAsync(CancellationToken cancellationToken = default); }
public interface IModuleMonitor { Task<IReadOnlyList<ModuleHealthReport>> CheckAllAsync(CancellationToken cancellationToken = default); }
