/*
 * Runs a connection measurement against a host and a fixed-length internet download probe at the
 * same time, then merges both into one result. The probe's progress updates are repackaged into
 * the combined progress type, with Connection always null because the connection figures are only
 * merged in at the end. The final connection record carries the probe's download speed in place of
 * its own.
 */
namespace MiroTia.NetworkDiagnostics;

public sealed record InternetSpeedResult(bool Reachable, double? DownloadMbps, double? MaximumDownloadMbps = null);

public sealed record InternetSpeedProgress(
    bool InternetReachable,
    TimeSpan Elapsed,
    TimeSpan Duration,
    long DownloadedBytes,
    double? DownloadMbps,
    double? MaximumDownloadMbps = null);

public sealed record NetworkSpeedTestProgress(
    bool InternetReachable,
    TimeSpan Elapsed,
    TimeSpan Duration,
    long DownloadedBytes,
    double? DownloadMbps,
    NetworkMeasurement? Connection = null,
    double? MaximumDownloadMbps = null);

public sealed record NetworkSpeedTestResult(
    bool InternetReachable,
    NetworkMeasurement? Connection,
    double? DownloadMbps,
    double? MaximumDownloadMbps = null);

internal sealed class NetworkSpeedTest : INetworkSpeedTest
{
    /// <summary>
    /// Every run passes this fixed length to the speed probe; callers cannot change it.
    /// </summary>
    private static readonly TimeSpan TestDuration = TimeSpan.FromSeconds(30);
    private readonly INetworkDiagnostics diagnostics;
    private readonly IInternetSpeedProbe speedProbe;

    public NetworkSpeedTest(INetworkDiagnostics diagnostics, IInternetSpeedProbe speedProbe)
    {
        this.diagnostics = diagnostics;
        this.speedProbe = speedProbe;
    }

    public async Task<NetworkSpeedTestResult> MeasureAsync(
        string host = "1.1.1.1",
        int samples = 5,
        IProgress<NetworkSpeedTestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This task is started but not awaited, so the connection measurement and the download
        // probe run at the same time.
        var measurementTask = diagnostics.MeasureAsync(host, samples, cancellationToken);

        // Without a progress sink, the probe receives null rather than a wrapper that would
        // forward to nothing.
        var speedTask = speedProbe.MeasureAsync(
            TestDuration,
            progress is null
                ? null
                : new ForwardingProgress<InternetSpeedProgress>(update =>
                    progress.Report(new NetworkSpeedTestProgress(
                        update.InternetReachable,
                        update.Elapsed,
                        update.Duration,
                        update.DownloadedBytes,
                        update.DownloadMbps,
                        Connection: null,
                        update.MaximumDownloadMbps))),
            cancellationToken);

        // If either task fails or is cancelled, WhenAll throws and no result is built; the awaits
        // below only unwrap tasks that have already finished.
        await Task.WhenAll(measurementTask, speedTask);

        var measurement = await measurementTask;
        var speed = await speedTask;

        // The record copy keeps every measured connection field but replaces its download speed
        // with the probe's value, which may be null.
        var connection = measurement with
        {
            DownloadMbps = speed.DownloadMbps
        };

        return new NetworkSpeedTestResult(
            speed.Reachable,
            connection,
            speed.DownloadMbps,
            speed.MaximumDownloadMbps);
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to the captured synchronization context.
    /// </summary>
    private sealed class ForwardingProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        public ForwardingProgress(Action<T> report)
        {
            this.report = report;
        }

        public void Report(T value) => report(value);
    }
}
