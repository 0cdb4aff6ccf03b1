/*
 * Records one staff action against a target, with its actor and outcome.
 */
namespace MiroTia.Diagnostics;

public sealed record StaffAuditEntry(
    DateTimeOffset Timestamp,
    StaffAuditArea Area,
    Guid ActorAccountId,
    string ActorRole,
    string Action,
    string TargetType,
    string TargetId,
    string Outcome);
