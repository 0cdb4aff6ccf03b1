using Microsoft.Extensions.DependencyInjection;
using MiroTia.Core.Connection;
using MiroTia.Platform.Demo.Connection;

namespace MiroTia.Platform.Demo;

/// <summary>
/// Registers explicit DEMO VPN services.
/// </summary>
public static class DemoVpnServiceCollectionExtensions
{
    /// <summary>
    /// Adds the DEMO VPN engine.
    /// </summary>
    /// <param name="services">The application service collection.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddMiroTiaDemo(this IServiceCollection services)
    {
        // One shared engine for the app's lifetime. Calling this twice adds a second registration,
        // and resolving IVpnEngine then yields the last one.
        services.AddSingleton<IVpnEngine, DemoVpnEngine>();
        return services;
    }
}
