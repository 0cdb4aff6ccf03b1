/*
 * Adapts the network diagnostics, speed test and settings store services to the app-facing
 * interfaces. Diagnostic and speed-test results are copied field by field into view records.
 * Settings calls pass straight through.
 */
using MiroTia.NetworkDiagnostics;
using MiroTia.Storage;

namespace MiroTia.UseCases.Presentation;

internal sealed class AppNetworkDiagnostics(INetworkDiagnostics diagnostics) : IAppNetworkDiagnostics
{
    public async Task<NetworkMeasurementView> MeasureAsync(string host, int samples = 10, CancellationToken cancellationToken = default)
    {
        var measurement = await diagnostics.MeasureAsync(host, samples, cancellationToken);
        return new NetworkMeasurementView(measurement.Target, measurement.AverageLatencyMs, measurement.JitterMs, measurement.PacketLossPercent, measurement.Samples);
    }
}

internal sealed class AppSpeedTest(INetworkSpeedTest speedTest) : IAppSpeedTest
{
    public async Task<SpeedTestResultView> MeasureAsync(IProgress<SpeedTestProgressView>? progress = null, CancellationToken cancellationToken = default)
    {
        // When the caller gave no progress sink, the domain test gets null and no conversion runs.
        // Otherwise each domain update is converted to a view and forwarded. Progress<T> posts its
        // callback to the synchronization context that is current when this method runs.
        var domainProgress = progress is null ? null : new Progress<NetworkSpeedTestProgress>(update =>
            progress.Report(new SpeedTestProgressView(
                update.InternetReachable,
                update.Elapsed,
                update.Duration,
                update.DownloadedBytes,
                update.DownloadMbps,
                update.Connection is null ? null : ToView(update.Connection),
                update.MaximumDownloadMbps)));
        // The target and the count of 5 are fixed here, so callers of this adapter cannot choose
        // them.
        var result = await speedTest.MeasureAsync("1.1.1.1", 5, domainProgress, cancellationToken);
        return new SpeedTestResultView(result.InternetReachable, result.DownloadMbps, ToView(result.Connection), result.MaximumDownloadMbps);
    }

    /// <summary>
    /// Both the per-update progress and the final result use this conversion, so they report
    /// connection data in the same shape.
    /// </summary>
    private static NetworkMeasurementView ToView(NetworkMeasurement connection) =>
        new(connection.Target, connection.AverageLatencyMs, connection.JitterMs, connection.PacketLossPercent, connection.Samples);
}

internal sealed class AppSettingsStore(ISettingsStore store) : IAppSettingsStore
{
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
        store.GetAsync(key, cancellationToken);

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default) =>
        store.SetAsync(key, value, cancellationToken);
}
