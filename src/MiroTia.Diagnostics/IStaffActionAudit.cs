/*
 * WriteAsync records one staff action for an area, with the outcome defaulting to Succeeded.
 * ReadAsync returns entries of an area and asks for 200 by default.
 */
namespace MiroTia.Diagnostics;

/// <summary>Audit contract shared by administration and support.</summary>
public enum StaffAuditArea { Administration, Support }
public interface IStaffActionAudit
{
    Task WriteAsync(StaffAuditArea area, Guid actorAccountId, string actorRole, string action, string targetType, string targetId, string outcome = "Succeeded", CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StaffAuditEntry>> ReadAsync(StaffAuditArea area, int limit = 200, CancellationToken cancellationToken = default);
}
