using System.Diagnostics;

namespace MiroTia.NetworkDiagnostics;

internal sealed class HttpInternetSpeedProbe : IInternetSpeedProbe
{
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan MaximumWindow = TimeSpan.FromSeconds(1);
    private readonly HttpClient httpClient;
    private readonly Uri speedTestUri;

    public HttpInternetSpeedProbe(HttpClient httpClient, Uri speedTestUri)
    {
        this.httpClient = httpClient;
        this.speedTestUri = speedTestUri;
    }

    /// <summary>
    /// Downloads the test file repeatedly until duration ends. Reports the average over the whole
    /// run and the best rate over any window of at least one second.
    /// </summary>
    public async Task<InternetSpeedResult> MeasureAsync(
        TimeSpan duration,
        IProgress<InternetSpeedProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // When duration expires, only this linked source is cancelled and the catch filter ends
        // the loop. Cancellation by the caller still throws.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        run.CancelAfter(duration);
        var clock = Stopwatch.StartNew();
        var buffer = new byte[81920];
        var reachable = false;
        long downloadedBytes = 0;
        long windowStartBytes = 0;
        var windowStart = TimeSpan.Zero;
        var lastReport = TimeSpan.Zero;
        double? maximumMbps = null;

        // The download is repeated until the duration is over.
        while (!run.IsCancellationRequested)
        {
            try
            {
                // ResponseHeadersRead streams the body, so bytes are counted as they arrive rather
                // than after buffering.
                using var response = await httpClient.GetAsync(speedTestUri, HttpCompletionOption.ResponseHeadersRead, run.Token);
                response.EnsureSuccessStatusCode();
                // Set on the first success status. If the first request fails, the result is
                // unreachable.
                reachable = true;
                await using var stream = await response.Content.ReadAsStreamAsync(run.Token);
                int read;
                while ((read = await stream.ReadAsync(buffer, run.Token)) > 0)
                {
                    downloadedBytes += read;
                    var elapsed = clock.Elapsed;
                    // Each window lasts at least one second. For example, 15,000,000 bytes over
                    // 1.2 s is 120 megabits / 1.2 s = 100 Mbps.
                    if (elapsed - windowStart >= MaximumWindow)
                    {
                        maximumMbps = Math.Max(maximumMbps ?? 0, Mbps(downloadedBytes - windowStartBytes, elapsed - windowStart));
                        windowStart = elapsed;
                        windowStartBytes = downloadedBytes;
                    }
                    // Progress is reported at most once per 250 ms of reading.
                    if (progress is not null && elapsed - lastReport >= ProgressInterval)
                    {
                        lastReport = elapsed;
                        progress.Report(new InternetSpeedProgress(true, elapsed, duration, downloadedBytes, Mbps(downloadedBytes, elapsed), maximumMbps));
                    }
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException ||
                                              exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // A failed request or the end of the duration ends the run with what was measured.
                break;
            }
        }

        if (!reachable)
        {
            progress?.Report(new InternetSpeedProgress(false, clock.Elapsed, duration, 0, null));
            return new InternetSpeedResult(false, null);
        }

        var downloadMbps = Mbps(downloadedBytes, clock.Elapsed);
        // The run's average is the floor of its best window (the last, partial window is not measured on its own).
        maximumMbps = Math.Max(maximumMbps ?? 0, downloadMbps);
        progress?.Report(new InternetSpeedProgress(true, clock.Elapsed, duration, downloadedBytes, downloadMbps, maximumMbps));
        return new InternetSpeedResult(true, downloadMbps, maximumMbps);
    }

    /// <summary>
    /// Decimal megabits per second; zero elapsed time yields 0.
    /// </summary>
    private static double Mbps(long bytes, TimeSpan elapsed) =>
        elapsed <= TimeSpan.Zero ? 0 : bytes * 8 / 1_000_000.0 / elapsed.TotalSeconds;
}
