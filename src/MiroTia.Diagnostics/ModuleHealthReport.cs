/*
 * The result of one module health check, stamped with when it was taken.
 */
namespace MiroTia.Diagnostics;

public sealed record ModuleHealthReport(
    string Module,
    ModuleHealth Health,
    string Description,
    DateTimeOffset CheckedAt);
