using System.Net.NetworkInformation;

namespace MiroTia.NetworkDiagnostics;

internal sealed class PingNetworkDiagnostics : INetworkDiagnostics
{
    // The UI pings servers with the same timeout.
    private static readonly TimeSpan EchoTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Sends the echoes one after another. Failed statuses and PingException both count as lost, so
    /// 5 samples with 3 replies gives 40 percent loss.
    /// </summary>
    public async Task<NetworkMeasurement> MeasureAsync(string host, int samples, CancellationToken cancellationToken = default)
    {
        var roundTrips = new List<double>();
        using var ping = new Ping();
        for (var attempt = 0; attempt < samples; attempt++)
        {
            try
            {
                var reply = await ping.SendPingAsync(host, EchoTimeout, cancellationToken: cancellationToken);
                if (reply.Status == IPStatus.Success)
                {
                    roundTrips.Add(reply.RoundtripTime);
                }
            }
            catch (PingException)
            {
                // An unresolvable or unreachable host counts as a lost echo.
            }
        }

        double? average = roundTrips.Count == 0 ? null : roundTrips.Average();
        // Jitter is the mean absolute difference between consecutive round trips. For example, 10,
        // 14 and 12 ms gives (4 + 2) / 2 = 3 ms.
        double? jitter = roundTrips.Count < 2
            ? null
            : roundTrips.Zip(roundTrips.Skip(1), (previous, next) => Math.Abs(next - previous)).Average();
        double lossPercent = 100.0 * (samples - roundTrips.Count) / samples;

        return new NetworkMeasurement(host, average, jitter, lossPercent, samples);
    }
}
