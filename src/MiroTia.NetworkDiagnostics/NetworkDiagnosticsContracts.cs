namespace MiroTia.NetworkDiagnostics;

public sealed record NetworkMeasurement(
    string Target,
    double? AverageLatencyMs,
    double? JitterMs,
    double? PacketLossPercent,
    int Samples,
    double? DownloadMbps = null);

public interface INetworkDiagnostics
{
    Task<NetworkMeasurement> MeasureAsync(string host, int samples, CancellationToken cancellationToken = default);
}

public interface IInternetSpeedProbe
{
    /// <summary>
    /// duration bounds the run; progress may be null.
    /// </summary>
    Task<InternetSpeedResult> MeasureAsync(
        TimeSpan duration,
        IProgress<InternetSpeedProgress>? progress,
        CancellationToken cancellationToken = default);
}

public interface INetworkSpeedTest
{
    Task<NetworkSpeedTestResult> MeasureAsync(
        string host = "1.1.1.1",
        int samples = 5,
        IProgress<NetworkSpeedTestProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
