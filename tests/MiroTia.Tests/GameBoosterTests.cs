/*
 * Checks that `RouteSelector` measures each candidate through `INetworkDiagnostics` and picks the
 * lowest average latency. Candidates with no measurement are skipped, and the result is null when
 * none answers.
 */
using MiroTia.GameBooster;
using MiroTia.NetworkDiagnostics;

namespace MiroTia.Tests;

public sealed class GameBoosterTests
{
    [Fact]
    public async Task RouteSelector_picks_the_lowest_latency_and_skips_unmeasured_candidates()
    {
        // "fi" has no latency, so it is skipped. Of nl at 48 and de at 31, "de" wins, though it is
        // listed last.
        var selector = new RouteSelector(new FakeDiagnostics(new() { ["nl"] = 48, ["de"] = 31, ["fi"] = null }));

        var best = await selector.SelectBestAsync([new("fi", "Финляндия", "fi"), new("nl", "Нидерланды", "nl"), new("de", "Германия", "de")]);

        Assert.NotNull(best);
        Assert.Equal(("de", 31.0), (best.Value.Server.Id, best.Value.Measurement.AverageLatencyMs));
    }

    [Fact]
    public async Task RouteSelector_gives_null_when_no_candidate_answers()
    {
        var selector = new RouteSelector(new FakeDiagnostics(new() { ["nl"] = null }));

        Assert.Null(await selector.SelectBestAsync([new("nl", "Нидерланды", "nl")]));
    }

    /// <summary>
    /// Looks up each host in the dictionary, so an unlisted host throws `KeyNotFoundException`. A
    /// null latency is reported with 100% loss.
    /// </summary>
    private sealed class FakeDiagnostics(Dictionary<string, double?> latencies) : INetworkDiagnostics
    {
        public Task<NetworkMeasurement> MeasureAsync(string host, int samples, CancellationToken cancellationToken = default) =>
            Task.FromResult(new NetworkMeasurement(host, latencies[host], null, latencies[host] is null ? 100 : 0, samples));
    }
}
