/*
 * Resolves the demo VPN engine registered by `AddMiroTiaDemo`, with a file journal in a temp
 * directory. The engine is connected and disconnected, and its status, `StatusChanged` events and
 * journal entries are checked. xUnit builds the class anew for each test, so each test gets its
 * own directory and provider. `Dispose` releases the provider before deleting the directory.
 */
using Microsoft.Extensions.DependencyInjection;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.Platform.Demo;

namespace MiroTia.Tests;

public sealed class DemoEngineTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("mirotia-tests-").FullName;
    private readonly ServiceProvider _services;

    public DemoEngineTests()
    {
        _services = new ServiceCollection()
            .AddSingleton<ISystemJournal>(new SerilogSystemJournal(_directory))
            .AddMiroTiaDemo()
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// The mode "DEMO" given here comes back as the status `Mode`.
    /// </summary>
    private static VpnConfiguration Nl02 => new("vpn-nl-02", "Torterel VPN NL-02", new Uri("https://127.0.0.1"), "DEMO", "vpn-nl-02");

    [Fact]
    public async Task DemoVpnEngine_connects_reports_status_disconnects_and_journals()
    {
        var engine = _services.GetRequiredService<IVpnEngine>();
        var journal = _services.GetRequiredService<ISystemJournal>();
        var states = new List<ConnectionState>();
        // The handler is attached before connecting, so all four transitions, from Connecting to
        // Disconnected, are recorded.
        engine.StatusChanged += (_, status) => states.Add(status.State);

        await engine.ConnectAsync(Nl02);
        var connected = await engine.GetStatusAsync();
        await engine.DisconnectAsync();

        Assert.Equal((ConnectionState.Connected, "Torterel VPN NL-02", "DEMO"), (connected.State, connected.ServerName, connected.Mode));
        Assert.NotNull(connected.ConnectedFor);
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected], states);
        Assert.Equal(ConnectionState.Disconnected, (await engine.GetStatusAsync()).State);
        // A demo session is journalled as a Warning, once.
        Assert.Equal(JournalLevel.Warning, Assert.Single(await journal.SearchAsync("DemoSessionStarted")).Level);
        Assert.Single(await journal.SearchAsync("[Disconnected]"));
    }

    [Fact]
    public async Task DemoVpnEngine_cancelled_connect_ends_in_Error_and_is_journalled()
    {
        var engine = _services.GetRequiredService<IVpnEngine>();

        // The token is already cancelled, so connect throws. The engine is left in Error, and
        // "ConnectionFailed" is the only error entry journalled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.ConnectAsync(Nl02, new CancellationToken(canceled: true)));

        Assert.Equal(ConnectionState.Error, (await engine.GetStatusAsync()).State);
        var failed = Assert.Single(await _services.GetRequiredService<ISystemJournal>().SearchAsync(level: JournalLevel.Error));
        Assert.Equal("ConnectionFailed", failed.Event);
    }
}
