using System.Net;
using System.Text.Json.Nodes;
using MiroTia.Core.Connection;
using MiroTia.UseCases.Presentation;

namespace MiroTia.Platform.Windows;

/// <summary>
/// Builds the AmneziaWG tunnel configuration, the sing-box service-routing configuration and its supervisor script.
/// </summary>
internal static class WindowsTunnelConfiguration
{
    internal const string TunnelName = "TorterelVPN";
    internal const string TunAdapterName = "CymetorServices";
    internal const string RuleComment = "TorterelVPN";
    // The TUN owns 198.18.0.0/15: its own /30 (with the DNS address NRPT points at) and the fake-IP pool the probes expect.
    internal const string SyntheticRange = "198.18.0.0/15";
    internal const string TunAddress = "198.18.0.1/30";
    internal const string FakeIpDnsServer = "198.18.0.2";
    internal const string FakeIpPool = "198.19.0.0/16";
    internal const string TunnelDnsServer = "1.1.1.1";

    internal static string BuildAmneziaWg(WireGuardProfile profile) =>
        $"[Interface]\r\nPrivateKey = {profile.ClientPrivateKey}\r\nAddress = {profile.ClientAddress}\r\nDNS = {TunnelDnsServer}\r\n" +
        (profile.Obfuscation?.ToInterfaceLines() ?? string.Empty) +
        $"\r\n[Peer]\r\nPublicKey = {profile.ServerPublicKey}\r\nEndpoint = {profile.ServerAddress}:{profile.ServerPort}\r\n" +
        "AllowedIPs = 0.0.0.0/0, ::/0\r\nPersistentKeepalive = 25\r\n";

    internal static string BuildSingBox(string serverId, WireGuardProfile profile, VpnServiceRoutingPolicy policy, IReadOnlyDictionary<string, IPEndPoint[]> udpEndpoints)
    {
        var outbound = $"wireguard-{serverId.ToLowerInvariant()}";
        var ruleSets = new JsonArray();
        var routeAddresses = new List<string> { SyntheticRange };
        var domainTags = new List<string>();
        foreach (var service in EnabledServices(policy))
        {
            var rules = new JsonArray();
            if (service.DomainSuffixes.Count > 0) rules.Add(new JsonObject { ["domain_suffix"] = Strings(service.DomainSuffixes) });
            if (service.AddressCidrs.Count > 0) rules.Add(new JsonObject { ["ip_cidr"] = Strings(service.AddressCidrs) });
            routeAddresses.AddRange(service.AddressCidrs);
            foreach (var endpoint in udpEndpoints.GetValueOrDefault(service.Id) ?? [])
            {
                rules.Add(new JsonObject { ["network"] = "udp", ["ip_cidr"] = Strings([$"{endpoint.Address}/32"]), ["port"] = new JsonArray(endpoint.Port) });
                routeAddresses.Add($"{endpoint.Address}/32");
            }
            if (rules.Count == 0) continue;
            var tag = $"service-{service.Id}";
            if (service.DomainSuffixes.Count > 0) domainTags.Add(tag);
            ruleSets.Add(new JsonObject { ["type"] = "inline", ["tag"] = tag, ["rules"] = rules });
        }
        var allTags = Strings(ruleSets.Select(item => item!["tag"]!.GetValue<string>()));
        var dnsRules = new JsonArray();
        if (domainTags.Count > 0) dnsRules.Add(new JsonObject { ["rule_set"] = Strings(domainTags), ["server"] = "fakeip" });
        var routeRules = new JsonArray(new JsonObject { ["action"] = "sniff" }, new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
        if (allTags.Count > 0) routeRules.Add(new JsonObject { ["rule_set"] = allTags, ["outbound"] = outbound });
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "fakeip", ["tag"] = "fakeip", ["inet4_range"] = FakeIpPool },
                    new JsonObject { ["type"] = "udp", ["tag"] = "remote", ["server"] = TunnelDnsServer, ["detour"] = outbound }),
                ["rules"] = dnsRules,
                ["final"] = "remote",
                ["strategy"] = "ipv4_only"
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "service-in", ["interface_name"] = TunAdapterName, ["address"] = Strings([TunAddress]),
                ["auto_route"] = true, ["strict_route"] = false, ["route_address"] = Strings(routeAddresses.Distinct())
            }),
            ["endpoints"] = new JsonArray(new JsonObject
            {
                ["type"] = "wireguard", ["tag"] = outbound, ["address"] = Strings([profile.ClientAddress]), ["private_key"] = profile.ClientPrivateKey,
                ["peers"] = new JsonArray(new JsonObject
                {
                    ["address"] = profile.ServerAddress, ["port"] = profile.ServerPort, ["public_key"] = profile.ServerPublicKey,
                    ["allowed_ips"] = Strings(["0.0.0.0/0"]), ["persistent_keepalive_interval"] = 25
                })
            }),
            ["route"] = new JsonObject { ["auto_detect_interface"] = true, ["default_domain_resolver"] = "remote", ["rule_set"] = ruleSets, ["rules"] = routeRules }
        }.ToJsonString();
    }

    /// <summary>
    /// The supervisor defines Write-SafeProgress (one JSON line per call, read by WindowsServiceRoutingTelemetry), starts the worker,
    /// points the chosen domains' DNS at the fake-IP resolver, pumps the worker's output until its standard input closes, then takes it all back.
    /// </summary>
    internal static string BuildSupervisor(string singBoxPath, string configurationPath, VpnServiceRoutingPolicy policy)
    {
        var namespaces = EnabledServices(policy).SelectMany(service => service.DomainSuffixes).Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(suffix => new[] { "." + suffix, suffix }).Select(Quote);
        return $$"""
$ErrorActionPreference = 'Stop'
$script:ProgressSequence = 0
$script:ProgressClock = [Diagnostics.Stopwatch]::StartNew()
function Write-SafeProgress([string]$stage, [string]$result, $count = $null, [string]$source = '', [string]$reason = '', [string]$operation = '', [string]$udpFamily = '', [string]$socketError = '', $observedSequence = $null, $observedMs = $null) {
  try {
    $script:ProgressSequence++
    $line = [ordered]@{ Sequence=$script:ProgressSequence; Stage=$stage; Result=$result; DurationMs=$script:ProgressClock.ElapsedMilliseconds }
    if ($null -ne $count) { $line.Count = [int]$count }
    if ($source) { $line.Source=$source; $line.Reason=$reason; $line.Operation=$operation; $line.UdpFamily=$udpFamily; $line.SocketError=$socketError }
    if ($null -ne $observedSequence) { $line.ObservationSequence=[long]$observedSequence; $line.ObservationElapsedMs=[long]$observedMs }
    [Console]::Out.WriteLine(($line | ConvertTo-Json -Compress))
    [Console]::Out.Flush()
  } catch { }
}
function Remove-OwnedNrpt {
  Get-DnsClientNrptRule | Where-Object { $_.Comment -eq '{{RuleComment}}' } | ForEach-Object { Remove-DnsClientNrptRule -Name $_.Name -Force }
}
{{WindowsServiceRoutingWorkerDiagnostics.Script}}
$namespaces = @({{string.Join(", ", namespaces)}})
$worker = $null; $capture = $null; $stage = 'restore-owned'
try {
  Remove-OwnedNrpt
  Write-SafeProgress 'restore-owned' 'succeeded'
  $stage = 'worker-start'
  $worker = Start-ServiceRoutingWorker {{Quote(singBoxPath)}} {{Quote(configurationPath)}}
  $capture = Initialize-WorkerOutput $worker
  $clock = [Diagnostics.Stopwatch]::StartNew()
  while (-not (Get-NetAdapter -Name '{{TunAdapterName}}' -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' })) {
    Pump-WorkerOutput $capture
    if ($worker.HasExited -or $clock.ElapsedMilliseconds -ge 20000) { throw 'The worker did not bring its adapter up.' }
    Start-Sleep -Milliseconds 200
  }
  Write-SafeProgress 'worker-start' 'succeeded'
  $stage = 'add-nrpt'
  if ($namespaces.Count -gt 0) {
    Add-DnsClientNrptRule -Namespace $namespaces -NameServers '{{FakeIpDnsServer}}' -Comment '{{RuleComment}}'
    Write-SafeProgress 'add-nrpt' 'succeeded' $namespaces.Count
    $stage = 'flush-cache'
    Clear-DnsClientCache
    Write-SafeProgress 'flush-cache' 'succeeded'
  } else { Write-SafeProgress 'add-nrpt' 'not-required' }
  Write-SafeProgress 'ready' 'ready'
  $stage = 'worker-monitor'
  # The engine closes standard input to stop the session.
  $stop = [Console]::OpenStandardInput().ReadAsync((New-Object byte[] 1), 0, 1)
  while (-not $stop.IsCompleted) {
    Pump-WorkerOutput $capture
    if ($worker.HasExited) { throw 'The worker exited.' }
    Start-Sleep -Milliseconds 200
  }
} catch {
  Write-SafeProgress $stage 'failed'
} finally {
  try { Remove-OwnedNrpt; Clear-DnsClientCache } catch { }
  if ($worker -and -not $worker.HasExited) { try { $worker.Kill(); $null = $worker.WaitForExit(5000) } catch { } }
  Write-SafeProgress 'worker-stop' 'succeeded'
  Close-WorkerOutput $capture
  Write-SafeProgress 'stop' 'succeeded'
}
""";
    }

    private static IEnumerable<VpnRoutableService> EnabledServices(VpnServiceRoutingPolicy policy) =>
        policy.Services.Where(item => item.Enabled).Select(item => VpnServiceCatalog.Find(item.ServiceId)).OfType<VpnRoutableService>();

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode)value).ToArray());

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
