using Microsoft.Extensions.DependencyInjection;
using MiroTia.Diagnostics;
using MiroTia.UseCases.Accounts;
using MiroTia.UseCases.Modules;
using MiroTia.UseCases.Presentation;
using MiroTia.UseCases.Routing;

namespace MiroTia.UseCases;

/// <summary>
/// Creates application-service registrations for runtime, setup, and repair composition roots.
/// </summary>
public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers shared desktop application services without adding infrastructure dependencies.
    /// </summary>
    public static IServiceCollection AddMiroTiaApplication(this IServiceCollection services)
    {
        services.AddSingleton<IAutomaticVpnRouteSelector, AutomaticVpnRouteSelector>();
        services.AddSingleton<IAccountSession, AccountSession>();
        services.AddSingleton<IAppNetworkDiagnostics, AppNetworkDiagnostics>();
        services.AddSingleton<IAppSpeedTest, AppSpeedTest>();
        services.AddSingleton<IAppSettingsStore, AppSettingsStore>();
        services.AddSingleton<IVpnServiceRoutingPolicyStore, VpnServiceRoutingPolicyStore>();
        services.AddSingleton<IVpnServiceRoutingEngineState, VpnServiceRoutingEngineStateStore>();
        services.AddSingleton<IAppDiagnostics, AppDiagnostics>();
        services.AddSingleton<IAppUpdateWorkflow, AppUpdateWorkflow>();
        // The module checks ModuleMonitor runs for «Проверить модули» in the system journal.
        services.AddSingleton<IModuleHealthCheck, StorageHealthCheck>();
        services.AddSingleton<IModuleHealthCheck, BackendClientHealthCheck>();
        services.AddSingleton<IModuleHealthCheck, VpnEngineHealthCheck>();
        return services;
    }
}
