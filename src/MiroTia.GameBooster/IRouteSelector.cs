using MiroTia.NetworkDiagnostics;

namespace MiroTia.GameBooster;

/// <summary>
/// Selects the best VPN server candidate for a game session.
/// Uses NetworkDiagnostics for live latency measurements.
/// </summary>
public interface IRouteSelector
{
    /// <summary>
    /// Evaluates candidates and returns the one with lowest latency,
    /// or null if no candidate produced a latency measurement.
    /// </summary>
    Task<(ServerCandidate Server, NetworkMeasurement Measurement)?>
        SelectBestAsync(IEnumerable<ServerCandidate> candidates, CancellationToken cancellationToken = default);
}
