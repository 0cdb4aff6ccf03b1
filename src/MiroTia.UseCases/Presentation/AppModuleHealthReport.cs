/*
 * Immutable record of one module's health state, description and check time.
 */
namespace MiroTia.UseCases.Presentation;

public sealed record AppModuleHealthReport(string Module, AppModuleHealth Health, string Description, DateTimeOffset CheckedAt);
