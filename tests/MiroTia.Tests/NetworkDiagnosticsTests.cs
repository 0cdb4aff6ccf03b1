using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using MiroTia.NetworkDiagnostics;

namespace MiroTia.Tests;

public sealed class NetworkDiagnosticsTests
{
    private static ServiceProvider Services(Uri speedTestUri) =>
        new ServiceCollection().AddMiroTiaNetworkDiagnostics(speedTestUri).BuildServiceProvider();

    // Bound but never listening: connections are refused, and no other test can be given its port.
    private static readonly Socket ClosedSocket = StandInServer.BindClosedSocket();
    /// <summary>
    /// Static, so one socket is held for every test in the class. Tests that need no download point
    /// the probe at this closed port.
    /// </summary>
    private static readonly Uri ClosedPortUri = new($"http://127.0.0.1:{((IPEndPoint)ClosedSocket.LocalEndPoint!).Port}/speedtest/download?bytes=1000");

    [Fact]
    public async Task Ping_of_loopback_gives_a_latency_without_loss()
    {
        using var services = Services(ClosedPortUri);

        var measurement = await services.GetRequiredService<INetworkDiagnostics>().MeasureAsync("127.0.0.1", 3);

        // A third figure, packet loss, must be zero. Latency and jitter must both be present.
        Assert.Equal(("127.0.0.1", 3, 0.0), (measurement.Target, measurement.Samples, measurement.PacketLossPercent));
        Assert.NotNull(measurement.AverageLatencyMs);
        Assert.NotNull(measurement.JitterMs);
    }

    [Fact]
    public async Task Ping_of_an_unresolvable_host_gives_nulls_and_full_loss()
    {
        using var services = Services(ClosedPortUri);

        // Names under ".invalid" never resolve, so both samples are lost: 100% loss with null
        // latency and jitter, while `Samples` still reports 2.
        var measurement = await services.GetRequiredService<INetworkDiagnostics>().MeasureAsync(new string('x', 64) + ".invalid", 2);

        Assert.Equal((null, null, 100.0, 2), (measurement.AverageLatencyMs, measurement.JitterMs, measurement.PacketLossPercent, measurement.Samples));
    }

    [Fact]
    public async Task Speed_probe_downloads_from_the_stand_in_reporting_progress()
    {
        await using var server = await StandInServer.StartAsync();
        using var services = Services(new Uri(server.BaseAddress, "speedtest/download?bytes=1000000"));
        var progress = new RecordingProgress<InternetSpeedProgress>();

        // Downloads for up to two seconds, reporting progress along the way.
        var result = await services.GetRequiredService<IInternetSpeedProbe>().MeasureAsync(TimeSpan.FromSeconds(2), progress);

        Assert.True(result.Reachable);
        Assert.True(result.DownloadMbps > 0);
        Assert.True(progress.Reports.Count > 1);
        Assert.All(progress.Reports, report => Assert.True(report.InternetReachable));
        // Progress is cumulative: the last report has more bytes downloaded than the first.
        Assert.True(progress.Reports[^1].DownloadedBytes > progress.Reports[0].DownloadedBytes);
    }

    [Fact]
    public async Task Speed_probe_against_a_closed_port_is_not_reachable()
    {
        using var services = Services(ClosedPortUri);

        var result = await services.GetRequiredService<IInternetSpeedProbe>().MeasureAsync(TimeSpan.FromSeconds(1), null);

        // Record equality: reachable is false and the speed is null.
        Assert.Equal(new InternetSpeedResult(false, null), result);
    }

    [Fact]
    public async Task Speed_test_joins_the_latency_and_the_speed()
    {
        var services = new ServiceCollection().AddMiroTiaNetworkDiagnostics(ClosedPortUri);
        // Registered after `AddMiroTiaNetworkDiagnostics`, so resolving `IInternetSpeedProbe`
        // returns this fixed probe, as the last registration wins.
        services.AddSingleton<IInternetSpeedProbe>(new FixedSpeedProbe());
        using var provider = services.BuildServiceProvider();
        var progress = new RecordingProgress<NetworkSpeedTestProgress>();

        var result = await provider.GetRequiredService<INetworkSpeedTest>().MeasureAsync("127.0.0.1", 2, progress);

        // 42 and 50 come straight from `FixedSpeedProbe`. The latency comes from a real two-sample
        // ping to loopback.
        Assert.Equal((true, 42.0, 50.0), (result.InternetReachable, result.DownloadMbps, result.MaximumDownloadMbps));
        Assert.Equal(("127.0.0.1", 0.0, 42.0), (result.Connection!.Target, result.Connection.PacketLossPercent, result.Connection.DownloadMbps));
        Assert.NotNull(result.Connection.AverageLatencyMs);
        // The probe's single report reaches the speed test's progress as exactly one report of
        // 1,000,000 bytes.
        Assert.Equal(1_000_000, Assert.Single(progress.Reports).DownloadedBytes);
    }

    private sealed class RecordingProgress<T> : IProgress<T>
    {
        public List<T> Reports { get; } = [];

        public void Report(T value) => Reports.Add(value);
    }

    private sealed class FixedSpeedProbe : IInternetSpeedProbe
    {
        public Task<InternetSpeedResult> MeasureAsync(TimeSpan duration, IProgress<InternetSpeedProgress>? progress, CancellationToken cancellationToken = default)
        {
            // Reports reachable, the full duration as both elapsed and total, 1,000,000 bytes and
            // 42 Mbps, all in one report.
            progress?.Report(new InternetSpeedProgress(true, duration, duration, 1_000_000, 42));
            return Task.FromResult(new InternetSpeedResult(true, 42, 50));
        }
    }
}
