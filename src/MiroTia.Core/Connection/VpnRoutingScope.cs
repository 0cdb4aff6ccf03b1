namespace MiroTia.Core.Connection;

/// <summary>
/// What the connected tunnel carries: only the selected services, or all traffic.
/// </summary>
public enum VpnRoutingScope { SelectedServices, FullTunnel }

/// <summary>
/// Implemented by engines that can report the routing scope of the current session.
/// </summary>
public interface IVpnRoutingScopeProvider
{
    /// <summary>
    /// Not every engine implements this interface, so callers must handle its absence.
    /// </summary>
    Task<VpnRoutingScope> GetRoutingScopeAsync(CancellationToken cancellationToken = default);
}
