/*
 * Tests the application's use cases over a real SQLite settings file and a Serilog journal in a
 * per-test temporary folder, with the demo platform registered for the VPN parts. Services builds
 * a new container over the same files each time it is called, so one container can read what
 * another saved. Every container is kept and disposed with the fixture. The tests cover settings
 * persistence, normalising and fingerprinting the per-service routing policy, and automatic route
 * selection with its failure path. They also cover Russian failure messages, journal-backed
 * diagnostics, module health, and routing engine state events.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.NetworkDiagnostics;
using MiroTia.Platform.Demo;
using MiroTia.Storage;
using MiroTia.UseCases;
using MiroTia.UseCases.Presentation;
using MiroTia.UseCases.Routing;

namespace MiroTia.Tests;

public sealed class UseCasesTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("mirotia-tests-").FullName;
    /// <summary>
    /// Every provider built by Services, kept so that Dispose can release them all before the
    /// folder is deleted.
    /// </summary>
    private readonly List<ServiceProvider> _providers = [];

    public void Dispose()
    {
        _providers.ForEach(provider => provider.Dispose());
        Directory.Delete(_directory, recursive: true);
    }

    private string DatabasePath => Path.Combine(_directory, "settings.db");

    /// <summary>
    /// The optional callback runs after the standard registrations. A test can therefore add
    /// another registration of an interface, such as a failing engine or an extra health check.
    /// With Microsoft's container, GetRequiredService then returns the last registration.
    /// </summary>
    private ServiceProvider Services(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection()
            .AddSingleton<ISystemJournal>(new SerilogSystemJournal(Path.Combine(_directory, "journal")))
            .AddSingleton<ISettingsStore>(new SqliteSettingsStore(DatabasePath))
            .AddSingleton<IVpnProfileStore, NoProfileStore>()
            .AddSingleton<IModuleMonitor, ModuleMonitor>()
            .AddSingleton(_ => new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") })
            .AddMiroTiaNetworkDiagnostics(new Uri("http://127.0.0.1:9/speedtest"))
            .AddMiroTiaDemo()
            .AddMiroTiaApplication();
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        _providers.Add(provider);
        return provider;
    }

    [Fact]
    public async Task SqliteSettingsStore_keeps_values_across_instances_over_one_file()
    {
        // Two separate store instances write the same key to one file; the second write must
        // replace the first.
        await new SqliteSettingsStore(DatabasePath).SetAsync("vpn.serverId", "first");
        await new SqliteSettingsStore(DatabasePath).SetAsync("vpn.serverId", "vpn-nl-02");

        var reopened = new SqliteSettingsStore(DatabasePath);
        // A third instance reads the latest value, and an unknown key yields null rather than an
        // error.
        Assert.Equal(("vpn-nl-02", null), (await reopened.GetAsync("vpn.serverId"), await reopened.GetAsync("missing")));
    }

    [Fact]
    public async Task VpnServiceRoutingPolicyStore_saves_normalised_policy_that_matches_its_draft_fingerprint()
    {
        var services = Services();
        var store = services.GetRequiredService<IVpnServiceRoutingPolicyStore>();
        // The catalogue's order is the order expected of the services in any loaded or saved
        // policy.
        var catalogue = VpnServiceCatalog.Services.Select(service => service.Id).ToArray();
        // With nothing saved yet, the store returns one setting per catalogue service, in
        // catalogue order.
        var loaded = await store.GetAsync();
        Assert.Equal(catalogue, loaded.Services.Select(setting => setting.ServiceId));

        // The draft mixes in an unknown service id and an upper-case id and server. It also has an
        // endpoint list padded with spaces and holding a blank line, plus a padded custom route
        // with a whitespace-only address.
        var draft = new VpnServiceRoutingPolicy([new("unknown", true, "vpn-nl-02"), .. loaded.Services.Select(setting => setting.ServiceId switch
        {
            "kcdmp" => new("KCDMP", true, "VPN-NL-02", CustomEndpoints: " 198.51.100.7:7777 \r\n\r\n198.51.100.8:7778"),
            "youtube" => new VpnServiceRouteSetting("youtube", true, " custom-route ", EndpointAddress: "  ", EndpointPort: 443),
            _ => setting
        })]);
        await store.SaveAsync(draft);
        // Read back through a new container over the same database file, so the result comes from
        // storage rather than from the first store's memory.
        var saved = await Services().GetRequiredService<IVpnServiceRoutingPolicyStore>().GetAsync();
        // The raw value stored under the store's key must not contain the unknown id, so unknown
        // services are dropped before writing.
        Assert.DoesNotContain("unknown", await services.GetRequiredService<ISettingsStore>().GetAsync(VpnServiceRoutingPolicyStore.SettingKey));

        // Despite the extra entry in the draft, the saved policy lists exactly the catalogue
        // services in catalogue order.
        Assert.Equal(catalogue, saved.Services.Select(setting => setting.ServiceId));
        var kcdmp = saved.Services.Single(setting => setting.ServiceId == "kcdmp");
        // The id and server are lower-cased and each endpoint is trimmed. The blank line is
        // dropped, and the rest are joined with the platform newline. The expected record also
        // holds 7777 and true in fields the draft never set.
        Assert.Equal(new VpnServiceRouteSetting("kcdmp", true, "vpn-nl-02", null, 7777, $"198.51.100.7:7777{Environment.NewLine}198.51.100.8:7778", true), kcdmp);
        // The custom route is trimmed, and the whitespace-only address and port 443 do not
        // survive, leaving the other fields at their defaults.
        Assert.Equal(new VpnServiceRouteSetting("youtube", true, "custom-route"), saved.Services.Single(setting => setting.ServiceId == "youtube"));
        // netflix was carried over unchanged from the loaded defaults and stays disabled.
        Assert.False(saved.Services.Single(setting => setting.ServiceId == "netflix").Enabled);
        // The draft fingerprint of the unnormalised draft equals the fingerprint of the saved
        // policy, so pending edits can be compared with what is stored without saving them first.
        Assert.Equal(VpnServiceRoutingPolicyFingerprint.ComputeDraft(draft), VpnServiceRoutingPolicyFingerprint.Compute(saved));
        Assert.Equal(VpnServiceRoutingPolicyFingerprint.ComputeDraft(saved), VpnServiceRoutingPolicyFingerprint.Compute(saved));
        // Normalising an already normalised policy changes nothing.
        Assert.Equal(saved.Services, VpnServiceRoutingPolicyStore.Normalize(saved).Services);
    }

    [Fact]
    public async Task AutomaticVpnRouteSelector_connects_through_the_engine_and_saves_the_server()
    {
        var services = Services();
        // With the demo engine and no stored profile, the selector picks vpn-nl-02 and saves its
        // id and display name under vpn.serverId and vpn.serverName.
        var result = await services.GetRequiredService<IAutomaticVpnRouteSelector>().ConnectBestAsync();

        var settings = services.GetRequiredService<ISettingsStore>();
        Assert.Equal(("vpn-nl-02", "Torterel VPN NL-02"), (result.ServerId, result.ServerName));
        Assert.Equal(("vpn-nl-02", "Torterel VPN NL-02"), (await settings.GetAsync("vpn.serverId"), await settings.GetAsync("vpn.serverName")));
        // The engine itself must report Connected, not just the saved settings.
        Assert.Equal(ConnectionState.Connected, (await services.GetRequiredService<IVpnEngine>().GetStatusAsync()).State);
    }

    [Fact]
    public async Task AutomaticVpnRouteSelector_disconnects_and_throws_the_translated_reason_when_the_engine_fails()
    {
        var engine = new TimingOutEngine();
        // The failing engine is registered after the demo one, so it is the engine the selector
        // receives.
        var services = Services(collection => collection.AddSingleton<IVpnEngine>(engine));

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => services.GetRequiredService<IAutomaticVpnRouteSelector>().ConnectBestAsync());

        // The message joins a Russian prefix, the server name and the translated text of the
        // engine's TimeoutException.
        Assert.Equal("Автомаршрут не подключён: Torterel VPN NL-02: Сервер VPN не ответил вовремя.", failure.Message);
        // The selector calls disconnect on the engine after the connect attempt fails.
        Assert.True(engine.Disconnects > 0);
        // A failed connection leaves no server saved.
        Assert.Null(await services.GetRequiredService<ISettingsStore>().GetAsync("vpn.serverId"));
    }

    /// <summary>
    /// Each known exception type maps to a fixed Russian message. An InvalidOperationException
    /// keeps its own message unchanged.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new FormatException("x"), "Профиль VPN повреждён или заполнен неверно." },
        { new UnauthorizedAccessException("x"), "Недостаточно прав для запуска VPN. Запусти приложение от имени администратора." },
        { new DllNotFoundException("wintun.dll"), "Не найдены компоненты VPN-туннеля. Переустанови приложение." },
        { new SocketException((int)SocketError.ConnectionRefused), "Сервер VPN отклонил подключение." },
        { new InvalidOperationException("Своя причина."), "Своя причина." },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void VpnConnectionFailureTranslator_names_the_failure_in_russian(Exception exception, string message) =>
        Assert.Equal(message, VpnConnectionFailureTranslator.Translate(exception).Message);

    [Fact]
    public async Task AppDiagnostics_maps_levels_and_health_both_ways_through_the_journal()
    {
        // The extra check reports Degraded for the Storage module, with its own description.
        var services = Services(collection => collection.AddSingleton<IModuleHealthCheck, DegradedCheck>());
        var diagnostics = services.GetRequiredService<IAppDiagnostics>();
        await diagnostics.WriteAsync(AppLogLevel.Info, "App", "Started", "Приложение запущено.");
        await diagnostics.WriteAsync(AppLogLevel.Critical, "App", "Crashed", "Сбой.");

        // Info written through diagnostics is read back from the journal as Information, and
        // Critical comes back as Critical, so the level mapping works in both directions.
        var info = Assert.Single(await services.GetRequiredService<ISystemJournal>().SearchAsync(level: JournalLevel.Information));
        Assert.Equal("Started", info.Event);
        var critical = Assert.Single(await diagnostics.SearchAsync(level: AppLogLevel.Critical));
        Assert.Equal(("Crashed", AppLogLevel.Critical), (critical.Event, critical.Level));
        // Selecting by description picks out the added check's report from whatever else
        // CheckModulesAsync returns.
        var degraded = Assert.Single(await diagnostics.CheckModulesAsync(), report => report.Description == "Медленный диск.");
        Assert.Equal(AppModuleHealth.Degraded, degraded.Health);
    }

    [Fact]
    public async Task Module_check_reports_storage_account_server_and_engine_and_an_unreachable_server()
    {
        // Builds a new container whose HttpClient points at the given server, then runs the module
        // checks through it.
        Task<IReadOnlyList<AppModuleHealthReport>> CheckAgainst(Uri server) => Services(collection => collection.AddSingleton(_ => new HttpClient { BaseAddress = server }))
            .GetRequiredService<IAppDiagnostics>().CheckModulesAsync();

        await using (var standIn = await StandInServer.StartAsync())
        {
            // Against a running server, storage, the account server client and the engine all
            // report Healthy, in exactly this order and with no other reports.
            var reports = await CheckAgainst(standIn.BaseAddress);
            Assert.Equal([("Storage", AppModuleHealth.Healthy), ("BackendClient", AppModuleHealth.Healthy), ("VpnEngine", AppModuleHealth.Healthy)],
                reports.Select(report => (report.Module, report.Health)));
        }

        // The bound but non-listening socket gives a port on which connections are refused while
        // it is held open.
        using var closed = StandInServer.BindClosedSocket();
        var backend = Assert.Single(await CheckAgainst(new Uri($"http://127.0.0.1:{((IPEndPoint)closed.LocalEndPoint!).Port}/")), report => report.Module == "BackendClient");
        Assert.Equal(AppModuleHealth.Unavailable, backend.Health);
        // The Unavailable report's description starts with a fixed Russian prefix saying the
        // account server is unreachable.
        Assert.StartsWith("Сервер аккаунтов недоступен:", backend.Description);
    }

    [Fact]
    public void VpnServiceRoutingEngineState_raises_accepted_and_rejected_states()
    {
        // The list is read right after the two calls, so the test relies on Changed being raised
        // before each call returns.
        var state = Services().GetRequiredService<IVpnServiceRoutingEngineState>();
        var seen = new List<VpnServiceRoutingEngineState>();
        state.Changed += (_, current) => seen.Add(current);

        state.MarkAccepted("A");
        // A whitespace-only error is replaced with a default Russian message. The earlier applied
        // fingerprint "A" is kept beside the rejected "B".
        state.MarkRejected("B", " ");

        Assert.Equal(("A", null, null), (seen[0].AppliedPolicyFingerprint, seen[0].Error, seen[0].RejectedPolicyFingerprint));
        Assert.NotNull(seen[0].AppliedAt);
        Assert.Equal(("A", "VPN-движок не принял конфигурацию маршрутизации.", "B"), (seen[1].AppliedPolicyFingerprint, seen[1].Error, seen[1].RejectedPolicyFingerprint));
        // Current equals the last state raised.
        Assert.Equal(seen[1], state.Current);
    }

    /// <summary>
    /// Returns no profile and ignores saves and clears.
    /// </summary>
    private sealed class NoProfileStore : IVpnProfileStore
    {
        public Task<string?> GetProfileAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
        public Task SaveProfileAsync(string profile, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ClearProfileAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class DegradedCheck : IModuleHealthCheck
    {
        public string Module => "Storage";
        public Task<(ModuleHealth Health, string Message)> CheckAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult((ModuleHealth.Degraded, "Медленный диск."));
    }

    /// <summary>
    /// Fails every connect with a TimeoutException and counts disconnect calls; StatusChanged drops
    /// its subscribers, and status and statistics throw.
    /// </summary>
    private sealed class TimingOutEngine : IVpnEngine
    {
        public int Disconnects { get; private set; }
        public event EventHandler<VpnStatus>? StatusChanged { add { } remove { } }
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ConnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken = default) => throw new TimeoutException("handshake");
        public Task DisconnectAsync(CancellationToken cancellationToken = default) { Disconnects++; return Task.CompletedTask; }
        public Task ReconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<VpnStatus> GetStatusAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<VpnStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
