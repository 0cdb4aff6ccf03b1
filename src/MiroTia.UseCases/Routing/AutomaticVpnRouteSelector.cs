/*
 * Connects the VPN engine to a server from a built-in candidate list, moving the user's preferred
 * server to the front and returning on the first candidate whose connect and routing-scope check
 * both succeed. Each attempt works out the expected routing scope from the full-tunnel setting and
 * the enabled services in the routing policy, and disconnects the engine if anything fails. A
 * successful connect saves the server's details to settings, with latency and speed marked as not
 * measured, before returning. If no candidate connects, it throws InvalidOperationException
 * listing each translated failure reason. Cancellation goes to the caller instead of counting as a
 * candidate failure.
 */
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.NetworkDiagnostics;
using MiroTia.Storage;
using MiroTia.UseCases.Presentation;
using System.Globalization;

namespace MiroTia.UseCases.Routing;

public sealed class AutomaticVpnRouteSelector : IAutomaticVpnRouteSelector
{
    /// <summary>
    /// Servers are tried in this order unless the preferred id reorders them; the table holds one
    /// entry, so that server is the only one attempted.
    /// </summary>
    private static readonly Candidate[] Candidates =
    [
        new("vpn-nl-02", "Torterel VPN NL-02", "203.0.113.10", 51820, "WireGuard · UDP/51820")
    ];
    /// <summary>
    /// Setting that holds a candidate id; ConnectBestAsync moves the matching candidate to the
    /// front, and an id that matches none leaves the order unchanged.
    /// </summary>
    public const string PreferredServerSettingKey = "vpn.preferredServerId";
    // The user's choice to send all traffic through the VPN ("true"/"false"), read by the engine that connects.
    public const string FullTunnelSettingKey = "vpn.fullTunnel";

    private readonly IVpnEngine engine;
    private readonly IVpnProfileStore profileStore;
    private readonly INetworkDiagnostics diagnostics;
    private readonly IInternetSpeedProbe speedProbe;
    private readonly ISettingsStore settings;
    private readonly ISystemJournal journal;
    private readonly IVpnServiceRoutingPolicyStore routingPolicyStore;

    public AutomaticVpnRouteSelector(IVpnEngine engine, IVpnProfileStore profileStore, INetworkDiagnostics diagnostics, IInternetSpeedProbe speedProbe, ISettingsStore settings, ISystemJournal journal, IVpnServiceRoutingPolicyStore routingPolicyStore)
    {
        this.routingPolicyStore = routingPolicyStore;
        this.engine = engine;
        this.profileStore = profileStore;
        this.diagnostics = diagnostics;
        this.speedProbe = speedProbe;
        this.settings = settings;
        this.journal = journal;
    }

    /// <summary>
    /// Returns the result of the first candidate that connects; a failed candidate is recorded as
    /// "name: reason", disconnected and journalled before the next one is tried.
    /// </summary>
    public async Task<AutomaticRouteResult> ConnectBestAsync(CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        var measurements = new List<RouteMeasurement>();
        var preferredId = await settings.GetAsync(PreferredServerSettingKey, cancellationToken);
        var candidatesToTry = new List<(Candidate Candidate, string? Error)>();

        foreach (var candidate in Candidates)
        {
            candidatesToTry.Add((candidate, null));
        }

        if (preferredId is not null)
        {
            // false sorts before true, so descending order puts the preferred id first;
            // OrderByDescending is stable, so the other candidates keep their table order.
            candidatesToTry = candidatesToTry.OrderByDescending(item => item.Candidate.Id == preferredId).ToList();
        }

        foreach (var plannedCandidate in candidatesToTry)
        {
            if (plannedCandidate.Error is not null)
            {
                continue;
            }

            var candidate = plannedCandidate.Candidate;
            await journal.WriteAsync(JournalLevel.Information, "RouteSelector", "CandidateConnectStarted", $"candidate={candidate.Id}; profile=validated; scope=selected-services");

            try
            {
                return await ConnectSelectedServicesAsync(candidate, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates at once instead of being recorded as a candidate
                // failure.
                throw;
            }
            catch (Exception exception)
            {
                // StopCandidateAsync below only journals disconnect failures that are not
                // cancellation, so the loop goes on to the next candidate.
                var reason = VpnConnectionFailureTranslator.Translate(exception).Message;
                errors.Add($"{candidate.Name}: {reason}");
                await StopCandidateAsync(candidate, cancellationToken);
                await journal.WriteAsync(JournalLevel.Warning, "RouteSelector", "CandidateConnectFailed", $"candidate={candidate.Id}; reason={reason}; mutatedConfig=false", exception, cancellationToken);
            }
        }

        if (measurements.Count == 0)
        {
            // With recorded errors, each "name: reason" is joined by "; ", e.g. "A: timeout; B:
            // refused"; with none, a generic message is used.
            var message = errors.Count == 0
                ? "Автоматическое подключение не смогло сохранить маршрут. Обычный интернет сохранён."
                : $"Автомаршрут не подключён: {string.Join("; ", errors)}";
            throw new InvalidOperationException(message);
        }

        var best = measurements
            .OrderBy(item => item.Latency.AverageLatencyMs ?? double.MaxValue)
            .ThenByDescending(Score)
            .First();

        return await ConnectSelectedServicesAsync(best.Candidate, cancellationToken);
    }

    private static double Score(RouteMeasurement measurement)
    {
        var speed = measurement.DownloadMbps ?? 0.05;
        var latency = measurement.Latency.AverageLatencyMs ?? 150;
        var loss = measurement.Latency.AverageLatencyMs is null ? 1 : Math.Clamp(1 - (measurement.Latency.PacketLossPercent ?? 0) / 100, 0.25, 1);
        return (speed * loss) / (1 + latency / 200);
    }

    private async Task<AutomaticRouteResult> ConnectSelectedServicesAsync(Candidate candidate, CancellationToken cancellationToken)
    {
        var configuration = new VpnConfiguration(candidate.Id, candidate.Name, new UriBuilder(Uri.UriSchemeHttps, candidate.Host, candidate.Port).Uri, candidate.Protocol, candidate.Id);
        // The engine runs the full tunnel when the user chose it or no service is routed; any other scope means the choice changed mid-connect.
        var fullTunnelChosen = bool.TryParse(await settings.GetAsync(FullTunnelSettingKey, cancellationToken), out var chosen) && chosen;
        // Example: full tunnel not chosen and every service disabled gives FullTunnel; not chosen
        // with one enabled service gives SelectedServices.
        var expectedScope = fullTunnelChosen || !(await routingPolicyStore.GetAsync(cancellationToken)).Services.Any(item => item.Enabled)
            ? VpnRoutingScope.FullTunnel
            : VpnRoutingScope.SelectedServices;
        try
        {
            await engine.ConnectAsync(configuration, cancellationToken);
            // Engines that do not implement IVpnRoutingScopeProvider skip the scope check and are
            // accepted once ConnectAsync returns.
            if (engine is IVpnRoutingScopeProvider routingScopeProvider &&
                await routingScopeProvider.GetRoutingScopeAsync(cancellationToken) != expectedScope)
            {
                throw new InvalidOperationException("Режим маршрутизации изменился во время подключения. Повтори подключение.");
            }
        }
        catch
        {
            // A tunnel must never remain alive after a failed connect or routing scope check.
            await StopCandidateAsync(candidate, CancellationToken.None);
            throw;
        }
        // Settings are written only after the connect and the scope check have both succeeded.
        return await SaveSelectedServicesResultAsync(candidate, cancellationToken);
    }

    private async Task<AutomaticRouteResult> SaveSelectedServicesResultAsync(Candidate candidate, CancellationToken cancellationToken)
    {
        // The port is written with invariant culture, so it is stored as plain digits whatever the
        // current culture is.
        await settings.SetAsync("vpn.serverId", candidate.Id, cancellationToken);
        await settings.SetAsync("vpn.serverName", candidate.Name, cancellationToken);
        await settings.SetAsync("vpn.serverHost", candidate.Host, cancellationToken);
        await settings.SetAsync("vpn.serverPort", candidate.Port.ToString(CultureInfo.InvariantCulture), cancellationToken);
        await settings.SetAsync("vpn.protocol", candidate.Protocol, cancellationToken);
        // No latency or speed is measured here, so both are stored with a not-measured marker and
        // journalled as unavailable.
        await settings.SetAsync("network.lastLatency", "не измерено", cancellationToken);
        await settings.SetAsync("network.lastSpeed", "не измерено", cancellationToken);
        await journal.WriteAsync(JournalLevel.Information, "RouteSelector", "ServiceRouteConfigured", $"route={candidate.Id}; scope=selected-services; result=pending; evidence=ServiceRoutingConnectivity; latency=unavailable; download=unavailable. Configuration accepted; service-route probes report payload reachability separately.", cancellationToken: cancellationToken);
        // The two null arguments match the unmeasured latency and speed stored above.
        return new AutomaticRouteResult(candidate.Id, candidate.Name, null, null);
    }

    private async Task StopCandidateAsync(Candidate candidate, CancellationToken cancellationToken)
    {
        // Disconnect failures other than cancellation are journalled as a warning and swallowed;
        // cancellation reaches the caller.
        try { await engine.DisconnectAsync(cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await journal.WriteAsync(JournalLevel.Warning, "RouteSelector", "CandidateStopFailed", $"Could not cleanly stop the trial tunnel for {candidate.Id}.", exception, cancellationToken);
        }
    }

    /// <summary>
    /// Fixed server description that ConnectSelectedServicesAsync turns into a VpnConfiguration and
    /// SaveSelectedServicesResultAsync writes to settings.
    /// </summary>
    private sealed record Candidate(string Id, string Name, string Host, int Port, string Protocol);
    private sealed record RouteMeasurement(Candidate Candidate, VpnConfiguration Configuration, NetworkMeasurement Latency, double? DownloadMbps);
}
