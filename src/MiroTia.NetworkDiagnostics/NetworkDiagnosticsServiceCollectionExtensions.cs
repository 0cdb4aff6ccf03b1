using Microsoft.Extensions.DependencyInjection;

namespace MiroTia.NetworkDiagnostics;

/// <summary>
/// Registers latency and speed measurement.
/// </summary>
public static class NetworkDiagnosticsServiceCollectionExtensions
{
    /// <summary>
    /// Adds ICMP latency measurement, the download speed probe and the speed test joining them.
    /// </summary>
    /// <param name="services">The application service collection.</param>
    /// <param name="speedTestUri">The download the speed probe measures.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddMiroTiaNetworkDiagnostics(this IServiceCollection services, Uri speedTestUri)
    {
        services.AddSingleton<INetworkDiagnostics, PingNetworkDiagnostics>();
        // The probe gets its own HttpClient, not the one bound to the account server, so
        // speedTestUri must be absolute. That client is created once with the singleton.
        services.AddSingleton<IInternetSpeedProbe>(_ => new HttpInternetSpeedProbe(new HttpClient(), speedTestUri));
        services.AddSingleton<INetworkSpeedTest, NetworkSpeedTest>();
        return services;
    }
}
