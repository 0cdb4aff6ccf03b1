using Microsoft.Extensions.DependencyInjection;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.Storage;
using MiroTia.UseCases.Presentation;

namespace MiroTia.Platform.Windows;

/// <summary>
/// Registers the Windows VPN engine.
/// </summary>
public static class WindowsVpnServiceCollectionExtensions
{
    /// <summary>
    /// Adds one WindowsVpnEngine as IVpnEngine and IVpnRoutingScopeProvider.
    /// </summary>
    /// <param name="services">The application service collection.</param>
    /// <param name="kcdmpEndpointDirectory">Address of the public KCD:MP server list (a JSON array of "host:port"); without it only custom servers are routed.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddMiroTiaWindows(this IServiceCollection services, Uri? kcdmpEndpointDirectory = null)
    {
        // Registered as the concrete type first so both interface registrations below resolve this
        // one singleton. The directory address is captured once, at registration.
        services.AddSingleton(provider => new WindowsVpnEngine(
            provider.GetRequiredService<ISystemJournal>(),
            provider.GetRequiredService<IVpnProfileStore>(),
            provider.GetRequiredService<IVpnServiceRoutingPolicyStore>(),
            provider.GetRequiredService<IVpnServiceRoutingEngineState>(),
            provider.GetRequiredService<ISettingsStore>(),
            kcdmpEndpointDirectory));
        // Forwarding keeps a single engine. A separate AddSingleton<IVpnEngine, WindowsVpnEngine>
        // would build a second engine with its own state.
        services.AddSingleton<IVpnEngine>(provider => provider.GetRequiredService<WindowsVpnEngine>());
        services.AddSingleton<IVpnRoutingScopeProvider>(provider => provider.GetRequiredService<WindowsVpnEngine>());
        return services;
    }
}
