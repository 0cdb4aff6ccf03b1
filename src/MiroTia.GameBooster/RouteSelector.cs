/*
 * Picks the candidate whose probe host shows the lowest average latency. It probes each candidate
 * one after another through the injected diagnostics service and ranks only measurements that
 * produced an average.
 */
using MiroTia.NetworkDiagnostics;

namespace MiroTia.GameBooster;

/// <summary>
/// Selects the best VPN server candidate using live latency measurements.
/// </summary>
public sealed class RouteSelector : IRouteSelector
{
    private const int DefaultProbeCount = 5;

    private readonly INetworkDiagnostics _diagnostics;

    public RouteSelector(INetworkDiagnostics diagnostics)
    {
        _diagnostics = diagnostics;
    }

    public async Task<(ServerCandidate Server, NetworkMeasurement Measurement)?>
        SelectBestAsync(IEnumerable<ServerCandidate> candidates, CancellationToken cancellationToken = default)
    {
        List<(ServerCandidate Server, NetworkMeasurement Measurement)> results = [];

        foreach (ServerCandidate candidate in candidates)
        {
            // Probes run sequentially, each passed the same cancellation token, so total time
            // grows with the number of candidates.
            NetworkMeasurement measurement = await _diagnostics.MeasureAsync(
                candidate.ProbeHost, DefaultProbeCount, cancellationToken);

            // Candidates without an average latency are dropped rather than ranked.
            if (measurement.AverageLatencyMs.HasValue)
            {
                results.Add((candidate, measurement));
            }
        }

        // Returns null when the input is empty or no probe produced an average.
        if (results.Count == 0) return null;

        // Select candidate with lowest average latency.
        var best = results.OrderBy(r => r.Measurement.AverageLatencyMs).First();
        // Because OrderBy is stable, when averages are equal the earliest candidate in input order
        // is returned.
        return (best.Server, best.Measurement);
    }
}
