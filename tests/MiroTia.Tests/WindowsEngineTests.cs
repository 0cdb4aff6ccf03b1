/*
 * Exercises the Windows VPN engine on any host by swapping process start, name resolution and the
 * data folder for test versions. Each started process is a bash script that prints the
 * supervisor's JSON progress lines, and each start is recorded with the requested ProcessStartInfo
 * and the real process id. The tests check the full-tunnel configuration file and tunnel service
 * commands, and the sing-box JSON built for selected services. They also check the supervisor's
 * ready, failing and self-stopping paths, with their status events, routing state and journal
 * lines, and the connectivity probe's stages. A one-shot loopback TCP listener serves the endpoint
 * directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.Platform.Windows;
using MiroTia.Storage;
using MiroTia.UseCases;
using MiroTia.UseCases.Presentation;
using MiroTia.UseCases.Routing;

namespace MiroTia.Tests;

// The tunnel tool and the supervisor are replaced by bash programs; no address but 127.0.0.1 is contacted.
public sealed class WindowsEngineTests : IDisposable
{
    private static readonly string Key = Convert.ToBase64String(new byte[32]);
    /// <summary>
    /// Connection target for the supervisor tests; its URI points at loopback.
    /// </summary>
    private static readonly VpnConfiguration Nl02 = new("vpn-nl-02", "Torterel VPN NL-02", new Uri("https://127.0.0.1"), "WireGuard", "vpn-nl-02");
    private readonly string _directory = Directory.CreateTempSubdirectory("mirotia-tests-").FullName;
    private readonly SerilogSystemJournal _journal;
    private readonly SqliteSettingsStore _settings;
    /// <summary>
    /// A separate container that supplies only the routing engine state, shared by the engines
    /// under test and the assertions.
    /// </summary>
    private readonly ServiceProvider _application = new ServiceCollection().AddMiroTiaApplication().BuildServiceProvider();
    /// <summary>
    /// Each process the engine started: the start info it asked for, paired with the id of the bash
    /// process actually run in its place.
    /// </summary>
    private readonly List<(ProcessStartInfo Info, int ProcessId)> _started = [];

    public WindowsEngineTests()
    {
        _journal = new SerilogSystemJournal(Path.Combine(_directory, "journal"));
        _settings = new SqliteSettingsStore(Path.Combine(_directory, "settings.db"));
    }

    public void Dispose()
    {
        _application.Dispose();
        _journal.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private IVpnServiceRoutingEngineState RoutingState => _application.GetRequiredService<IVpnServiceRoutingEngineState>();

    /// <summary>
    /// Path of a file inside the engine's data folder, where it writes its configuration and
    /// supervisor files.
    /// </summary>
    private string Data(string name) => Path.Combine(_directory, "data", name);

    private static WireGuardProfile Profile(string address) => new(address, 51820, "10.8.0.2/32", Key, Key, "NL-02");

    /// <summary>
    /// Policies are normalised the same way the store does, so tests build them in their saved
    /// form.
    /// </summary>
    private static VpnServiceRoutingPolicy Policy(params VpnServiceRouteSetting[] services) => VpnServiceRoutingPolicyStore.Normalize(new(services));

    // "stage result[ ,extra JSON members]" -> one progress line each, as the supervisor's Write-SafeProgress prints them.
    private static string Progress(params string[] stages) => "printf '%s\\n' " + string.Join(' ', stages.Select((stage, index) =>
    {
        // Split into at most three parts, so everything after the second space stays in one piece
        // as extra JSON.
        var parts = stage.Split(' ', 3);
        // Example: Progress("ready ready") yields printf '%s\n'
        // '{"Sequence":1,"Stage":"ready","Result":"ready","DurationMs":0}'; so Sequence counts
        // from 1 and DurationMs is the zero-based index. Any extra part is pasted in verbatim, so
        // it must begin with a comma.
        return $"'{{\"Sequence\":{index + 1},\"Stage\":\"{parts[0]}\",\"Result\":\"{parts[1]}\",\"DurationMs\":{index}{(parts.Length > 2 ? parts[2] : "")}}}'";
    })) + "; ";

    /// <summary>
    /// The engine's profile points at the known server address. Its policy store and settings share
    /// the fixture's SQLite file, and it uses the shared routing state. The optional URI is where
    /// the supervisor test serves the public endpoint list. A literal IP resolves to itself and any
    /// other name to loopback.
    /// </summary>
    private WindowsVpnEngine Engine(string program, Uri? directory = null) =>
        new(_journal, new ProfileStore(JsonSerializer.Serialize(Profile(VpnServerObfuscation.Nl02Address))), new VpnServiceRoutingPolicyStore(_settings), RoutingState, _settings, directory)
        {
            DataDirectory = Path.Combine(_directory, "data"),
            Resolve = (host, _) => Task.FromResult(new[] { IPAddress.TryParse(host, out var address) ? address : IPAddress.Loopback }),
            StartProcess = info =>
            {
                // Whatever program the engine asks for, bash runs the test script instead, keeping
                // only the engine's choice of redirected input and output.
                var process = Process.Start(new ProcessStartInfo("bash", ["-c", program]) { RedirectStandardInput = info.RedirectStandardInput, RedirectStandardOutput = info.RedirectStandardOutput })!;
                _started.Add((info, process.Id));
                return process;
            }
        };

    /// <summary>
    /// Flattens every journal entry to its full text so tests can search for key=value fragments.
    /// </summary>
    private async Task<string> JournalTextAsync() => string.Join('\n', (await _journal.SearchAsync()).Select(entry => entry.ToFullText()));

    [Fact]
    public async Task WindowsEngine_full_tunnel_writes_AmneziaWG_configuration_and_installs_then_removes_the_tunnel_service()
    {
        // exit 0 makes every tunnel tool call succeed at once.
        var engine = Engine("exit 0");
        // With this setting true, the selector below connects in full-tunnel scope.
        await _settings.SetAsync(AutomaticVpnRouteSelector.FullTunnelSettingKey, "true");

        // The route selector accepts the full tunnel the user chose.
        await new AutomaticVpnRouteSelector(engine, new ProfileStore(""), null!, null!, _settings, _journal, new VpnServiceRoutingPolicyStore(_settings)).ConnectBestAsync();
        // Read before disconnecting, because the file no longer exists once disconnect has run.
        var configuration = await File.ReadAllTextAsync(Data("TorterelVPN.conf"));
        var scope = await engine.GetRoutingScopeAsync();
        await engine.DisconnectAsync();

        Assert.Equal(VpnRoutingScope.FullTunnel, scope);
        // The interface block uses CRLF line ends and puts the private key before the address.
        Assert.Contains($"[Interface]\r\nPrivateKey = {Key}\r\nAddress = 10.8.0.2/32\r\n", configuration);
        Assert.Contains(VpnServerObfuscation.Nl02.ToInterfaceLines(), configuration);
        // AllowedIPs covering all of IPv4 and IPv6 is what makes this a full tunnel.
        Assert.Contains($"Endpoint = {VpnServerObfuscation.Nl02Address}:51820\r\nAllowedIPs = 0.0.0.0/0, ::/0", configuration);
        Assert.DoesNotContain("Jc =", WindowsTunnelConfiguration.BuildAmneziaWg(Profile("192.0.2.7")));
        // Exactly three tool calls: a removal before installing, the install from the written
        // file, and a removal on disconnect.
        Assert.Equal(["/uninstalltunnelservice TorterelVPN", $"/installtunnelservice {Data("TorterelVPN.conf")}", "/uninstalltunnelservice TorterelVPN"],
            _started.Select(item => string.Join(' ', item.Info.ArgumentList)));
        Assert.False(File.Exists(Data("TorterelVPN.conf")));
    }

    [Fact]
    public void WindowsEngine_sing_box_configuration_routes_enabled_services_and_kcdmp_endpoints_only()
    {
        // youtube is present but disabled, so it must not appear in the output.
        var policy = Policy(new("telegram", true, "vpn-nl-02"), new("kcdmp", true, "vpn-nl-02"), new("youtube", false, "vpn-nl-02"));

        // kcdmp's endpoints are not resolved here but taken from the dictionary passed in.
        var json = WindowsTunnelConfiguration.BuildSingBox("vpn-nl-02", Profile("192.0.2.7"), policy,
            new Dictionary<string, IPEndPoint[]> { ["kcdmp"] = [IPEndPoint.Parse("192.0.2.50:7777")] });

        // Expected fragments: the tun interface name and address ranges, an outbound tag built
        // from the server id, telegram's domain suffixes and one of its address ranges, and a UDP
        // rule for the kcdmp endpoint with its port.
        foreach (var expected in new[] { "\"interface_name\":\"CymetorServices\"", "\"inet4_range\":\"198.19.0.0/16\"", "\"198.18.0.0/15\"", "\"tag\":\"wireguard-vpn-nl-02\"",
            "\"domain_suffix\":[\"telegram.org\",\"web.telegram.org\",\"t.me\",\"telegram.me\"]", "\"91.108.56.0/22\"", "\"network\":\"udp\",\"ip_cidr\":[\"192.0.2.50/32\"],\"port\":[7777]" })
        {
            Assert.Contains(expected, json);
        }
        Assert.DoesNotContain("youtube", json);
    }

    [Fact]
    public async Task WindowsEngine_supervisor_ready_connects_marks_accepted_and_journals_its_stages()
    {
        // kcdmp combines one custom endpoint with the public endpoint directory.
        var policy = Policy(new("youtube", true, "vpn-nl-02"), new("kcdmp", true, "vpn-nl-02", CustomEndpoints: "192.0.2.60:7778", IncludePublicEndpointDirectory: true));
        await new VpnServiceRoutingPolicyStore(_settings).SaveAsync(policy);
        // Listens on a free loopback port as the endpoint directory and answers a single request
        // with one endpoint.
        using var directory = new TcpListener(IPAddress.Loopback, 0);
        directory.Start();
        // Not awaited, so it serves while the engine connects.
        _ = ServeOnceAsync(directory, "[\"192.0.2.50:7777\"]");
        // The script prints three stages, then a ready line. Between them is a worker bind failure
        // with extra fields. It then blocks in cat until its standard input ends, and finally
        // prints a stop stage.
        var engine = Engine(Progress("restore-owned succeeded", "worker-output capture-started",
            "worker-output bind-failed ,\"Count\":1,\"Source\":\"wireguard\",\"Reason\":\"bind-failed\",\"Operation\":\"bind-update\",\"UdpFamily\":\"udp4\",\"SocketError\":\"address-in-use\"",
            "ready ready") + "cat >/dev/null; " + Progress("stop succeeded"), new Uri($"http://127.0.0.1:{((IPEndPoint)directory.LocalEndpoint).Port}/kcdmp"));
        var states = new List<ConnectionState>();
        engine.StatusChanged += (_, status) => states.Add(status.State);

        await engine.ConnectAsync(Nl02);
        var scope = await engine.GetRoutingScopeAsync();
        // The generated files are read while connected, before disconnecting.
        var singBox = await File.ReadAllTextAsync(Data("service-routing/sing-box.json"));
        var supervisor = await File.ReadAllTextAsync(Data("service-routing/supervisor.ps1"));
        await engine.DisconnectAsync();

        // Connect and disconnect each raise a transitional state followed by a final one, with
        // nothing in between.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected], states);
        Assert.Equal(VpnRoutingScope.SelectedServices, scope);
        // Reaching ready marks the saved policy's fingerprint as applied.
        Assert.Equal(VpnServiceRoutingPolicyFingerprint.Compute(policy), RoutingState.Current.AppliedPolicyFingerprint);
        // The endpoint from the directory and the custom endpoint both become /32 rules, the
        // custom one with its own port.
        Assert.Contains("\"192.0.2.50/32\"", singBox);
        Assert.Contains("\"192.0.2.60/32\"],\"port\":[7778]", singBox);
        Assert.Contains("function Write-SafeProgress", supervisor);
        Assert.Contains("Add-DnsClientNrptRule -Namespace $namespaces -NameServers '198.18.0.2' -Comment 'TorterelVPN'", supervisor);
        Assert.Contains("'.youtube.com', 'youtube.com'", supervisor);
        // Exactly one process was started, and it has exited by the time disconnect returns, so
        // looking it up by id throws.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(Assert.Single(_started).ProcessId));
        var journal = await JournalTextAsync();
        // Stages are journaled as stage and result fields, and extra JSON fields appear in snake
        // case. duration_ms=2 is the bind-failure line's zero-based index. The directory line
        // counts one public and one custom server, two resolved endpoints in all.
        foreach (var expected in new[] { "stage=restore-owned; result=succeeded", "stage=ready; result=ready", "stage=stop; result=succeeded",
            "result=bind-failed; duration_ms=2; count=1; source=wireguard; reason=bind-failed; operation=bind-update; udp_family=udp4; socket_error=address-in-use",
            "stage=kcdmp-endpoint-directory; result=accepted; source=official-public-list-plus-custom; public_servers=1; custom_servers=1; resolved_ipv4_udp_endpoints=2" })
        {
            Assert.Contains(expected, journal);
        }
    }

    [Fact]
    public async Task WindowsEngine_supervisor_failure_ends_in_Error_marks_rejected_and_leaves_nothing_running()
    {
        var policy = Policy(new VpnServiceRouteSetting("youtube", true, "vpn-nl-02"));
        await new VpnServiceRoutingPolicyStore(_settings).SaveAsync(policy);
        // The worker-start stage reports failure, after which the script waits on its input.
        var engine = Engine(Progress("restore-owned succeeded", "worker-start failed") + "cat >/dev/null");

        // A failed stage makes ConnectAsync throw rather than return.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConnectAsync(Nl02));

        var status = await engine.GetStatusAsync();
        // The stored status error is the translated text of the thrown exception, and it names the
        // failed stage.
        Assert.Equal((ConnectionState.Error, VpnConnectionFailureTranslator.Translate(error).Message), (status.State, status.Error));
        Assert.Contains("worker-start", status.Error);
        // The policy is recorded as rejected with the same error text.
        Assert.Equal((VpnServiceRoutingPolicyFingerprint.Compute(policy), status.Error), (RoutingState.Current.RejectedPolicyFingerprint, RoutingState.Current.Error));
        // The supervisor process has exited, and the routing configuration file has been removed.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(Assert.Single(_started).ProcessId));
        Assert.False(File.Exists(Data("service-routing/sing-box.json")));
        Assert.Contains("stage=worker-start; result=failed", await JournalTextAsync());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WindowsEngine_supervisor_stopping_by_itself_after_ready_ends_in_Error_and_a_user_disconnect_in_Disconnected(bool failedLine)
    {
        await new VpnServiceRoutingPolicyStore(_settings).SaveAsync(Policy(new VpnServiceRouteSetting("youtube", true, "vpn-nl-02")));
        // Creating this file lets the script leave its wait loop.
        var trigger = Path.Combine(_directory, "stop-now");
        // After ready, the script checks every 50 ms for the trigger. It then prints either a
        // failed worker-monitor stage and stop, or stop alone.
        var engine = Engine(Progress("ready ready") + $"while [ ! -e '{trigger}' ]; do sleep 0.05; done; " + Progress(failedLine ? ["worker-monitor failed", "stop succeeded"] : ["stop succeeded"]));
        var states = new List<ConnectionState>();
        // Completed from the StatusChanged handler on Error. Continuations run asynchronously, so
        // the test does not resume inside the engine's event call.
        var error = new TaskCompletionSource<VpnStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.StatusChanged += (_, status) => { states.Add(status.State); if (status.State == ConnectionState.Error) error.TrySetResult(status); };

        await engine.ConnectAsync(Nl02);
        await File.WriteAllTextAsync(trigger, "");
        // Allows up to 20 seconds for the engine to notice that the script stopped.
        var status = await error.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The session is already taken down when Error is raised; the user's disconnect then ends plainly.
        Assert.Contains(failedLine ? "этап worker-monitor завершился ошибкой" : "неожиданно остановилась", status.Error);
        // ConnectedFor is cleared once the session is down.
        Assert.Null((await engine.GetStatusAsync()).ConnectedFor);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(Assert.Single(_started).ProcessId));
        Assert.False(File.Exists(Data("service-routing/sing-box.json")));
        await engine.DisconnectAsync();
        // A disconnect after Error still raises Disconnecting, then Disconnected.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Error, ConnectionState.Disconnecting, ConnectionState.Disconnected], states);
    }

    [Fact]
    public async Task WindowsEngine_connectivity_probe_stages_reach_the_journal()
    {
        var policy = Policy(new VpnServiceRouteSetting("youtube", true, "vpn-nl-02"));
        // Telemetry writes probe stages to the journal under a freshly generated id, for the given
        // policy.
        var telemetry = new WindowsServiceRoutingTelemetry(_journal, Guid.NewGuid().ToString("N"), policy, DateTimeOffset.UtcNow);
        // The resolver lists an ordinary address before the synthetic one; only a synthetic address is connectable.
        var probe = new WindowsServiceRoutingConnectivityProbe((_, _) => Task.FromResult(new[] { IPAddress.Parse("192.0.2.7"), IPAddress.Parse("198.19.0.7") }),
            (address, _) => WindowsServiceRoutingConnectivityProbe.IsSyntheticIpv4(address) ? Task.FromResult<Stream>(new MemoryStream()) : throw new InvalidOperationException(),
            (stream, _, _) => Task.FromResult(stream), (_, _, _) => Task.FromResult(204))
        { RouteInspector = (_, _) => Task.FromResult("expected-tun") };
        var youtube = policy.Services.Single(item => item.ServiceId == "youtube");

        // Each stage goes through the callback and is recorded against the youtube setting; with
        // these delegates the probe succeeds.
        Assert.True(await probe.RunAsync("youtube.com", (stage, result, duration, status) => telemetry.RecordConnectivityAsync(youtube, stage, result, duration, status), default));

        var journal = await JournalTextAsync();
        // Resolution, TCP, the HEAD request with its 204 status, and the route check each reach
        // the journal as a stage.
        foreach (var expected in new[] { "stage=os-resolver; result=completed", "stage=tcp; result=completed", "stage=http-head; result=response", "status=204", "stage=fakeip-route; result=expected-tun" })
        {
            Assert.Contains(expected, journal);
        }
    }

    /// <summary>
    /// Accepts one connection and reads up to 4096 bytes of the request without parsing them. It
    /// then writes a fixed JSON response and closes. Content-Length uses the string length, which
    /// matches the byte count only because the body is ASCII.
    /// </summary>
    private static async Task ServeOnceAsync(TcpListener listener, string body)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        _ = await stream.ReadAsync(new byte[4096]);
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
    }

    /// <summary>
    /// Returns the given profile text and ignores saves and clears.
    /// </summary>
    private sealed class ProfileStore(string profile) : IVpnProfileStore
    {
        public Task<string?> GetProfileAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(profile);
        public Task SaveProfileAsync(string profile, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ClearProfileAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
