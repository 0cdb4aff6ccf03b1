using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using MiroTia.Accounts;
using MiroTia.Diagnostics;
using MiroTia.NetworkDiagnostics;
using MiroTia.Payments;
using MiroTia.Storage;
using MiroTia.UI;
using MiroTia.UI.Services;
using MiroTia.UseCases;
using MiroTia.UseCases.Presentation;

namespace MiroTia.App;

/// <summary>The composition root shared by the app heads.</summary>
public static class TorterelMauiProgram
{
    /// <summary>
    /// Shared registrations go first and the head's configurePlatform last. With Microsoft DI the
    /// last registration of a service type wins when one instance is resolved, so a head can
    /// replace any shared service.
    /// </summary>
    public static MauiApp Create(TorterelPlatformInfo platformInfo, Action<IServiceCollection> configurePlatform)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        var services = builder.Services;
        // Reading ServerUri runs the static initialisers. A build without TorterelServerUrl fails
        // here because the Uri constructor rejects null. A key present twice also fails, because
        // SingleOrDefault throws.
        var server = ServerUri;
        services.AddSingleton(platformInfo);
        services.AddSingleton<ISystemJournal>(_ => new SerilogSystemJournal(Path.Combine(FileSystem.AppDataDirectory, "journal")));
        services.AddSingleton<IModuleMonitor, ModuleMonitor>();
        services.AddSingleton<ISettingsStore>(_ => new SqliteSettingsStore(Path.Combine(FileSystem.AppDataDirectory, "settings.db")));
        // The account API and the update feed share the account server.
        services.AddSingleton(_ => new HttpClient { BaseAddress = server });
        services.AddSingleton<IAccountApiClient, AccountApiClient>();
        services.AddMiroTiaNetworkDiagnostics(new Uri(server, "speedtest/download?bytes=25000000"));
        services.AddMiroTiaApplication();
        services.AddMiroTiaUI();
        services.AddSingleton<IAppNavigationService, AppNavigationService>();
        services.AddSingleton<IPaymentProvider, DemoPaymentProvider>();
        services.AddSingleton(new AppUpdateCacheDirectory(FileSystem.CacheDirectory));
        configurePlatform(services);
        return builder.Build();
    }

    /// <summary>
    /// The public KCD:MP endpoint directory handed to the engine: the TorterelEndpointDirectoryUrl build property,
    /// or null when the build names none (then only custom servers are routed).
    /// </summary>
    public static Uri? EndpointDirectoryUri { get; } =
        string.IsNullOrWhiteSpace(BuildMetadata("TorterelEndpointDirectoryUrl")) ? null : new Uri(BuildMetadata("TorterelEndpointDirectoryUrl")!);

    // The account server selected for the build configuration (Debug defaults to the stand-in on 127.0.0.1).
    private static Uri ServerUri { get; } = new(BuildMetadata("TorterelServerUrl")!);

    // Server addresses are build properties written into this assembly (see MiroTia.App.Shared.csproj).
    private static string? BuildMetadata(string key) =>
        typeof(TorterelMauiProgram).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => attribute.Key == key)?.Value;
}
