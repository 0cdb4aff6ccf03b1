/*
 * Writes service-routing diagnostics to the system journal as single-line key=value records tied
 * to one 32-hex-digit session id. Every free-form input (stage, result, worker fields, JSON
 * progress lines) is checked against fixed allow-lists and numeric ranges. Anything unrecognised
 * is dropped or replaced with "unknown" or "other". The class also runs DNS and connectivity
 * probes for domain-routed services and turns raw counters from the tun adapter into per-session
 * byte totals that survive adapter counter resets. Counter state is shared under one lock, and
 * SetConnectedAt restarts it. Every journal write goes through WriteSafeAsync, so journal failures
 * never reach callers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.UseCases.Presentation;

namespace MiroTia.Platform.Windows;

/// <summary>
/// Holds one session's routing telemetry state; the counter fields are guarded by _countersGate,
/// while the journal and probe members are read-only after construction.
/// </summary>
internal sealed class WindowsServiceRoutingTelemetry
{
    /// <summary>
    /// Allow-list of stage codes accepted by WriteAsync and TryReadProgress; comparison is ordinal,
    /// so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> Stages = new(StringComparer.Ordinal) { "session", "policy-fingerprint", "status-update", "wireguard-conflict-check", "route-profile-load", "endpoint-directory-fetch", "endpoint-dns", "configuration-prepared", "supervisor-start", "lease", "restore-owned", "inspect-existing-nrpt", "scan-reserved-routes", "config-crypto-init", "config-decrypt", "config-check", "manifest-write", "worker-start", "default-route-guard", "add-nrpt", "verify-nrpt", "flush-cache", "ready", "worker-monitor", "worker-stop", "stop", "monitor", "worker-output" };
    private static readonly HashSet<string> Results = new(StringComparer.Ordinal) { "started", "accepted", "ready", "failed", "succeeded", "not-required", "cancelled", "unavailable" };
    /// <summary>
    /// Result codes that only worker output may carry; a record whose result is not listed is
    /// dropped rather than rewritten.
    /// </summary>
    private static readonly HashSet<string> WorkerResults = new(StringComparer.Ordinal) { "capture-started", "upstream-resolve-failed", "dns-lookup-failed", "dns-exchange-failed", "endpoint-network-error", "tun-network-error", "router-network-error", "worker-error", "bind-failed", "flow-forwarded", "capture-time-limit", "capture-volume-limit", "capture-event-limit", "capture-ended", "unavailable" };
    private static readonly HashSet<string> WorkerSources = new(StringComparer.Ordinal) { "dns", "wireguard", "tun", "router", "unknown" };
    private static readonly HashSet<string> WorkerReasons = new(StringComparer.Ordinal) { "timeout", "network-unreachable", "permission-denied", "connection-refused", "bind-failed", "certificate-failed", "handshake-initiation-send-failed", "other" };
    private static readonly HashSet<string> WorkerOperations = new(StringComparer.Ordinal) { "bind-update", "bind-reopen", "bind-close", "handshake-send", "unknown" };
    private static readonly HashSet<string> WorkerFamilies = new(StringComparer.Ordinal) { "udp4", "udp6", "unknown" };
    private static readonly HashSet<string> SocketErrors = new(StringComparer.Ordinal) { "invalid-argument", "address-in-use", "address-not-available", "permission-denied", "network-unreachable", "timeout", "connection-reset", "connection-refused", "message-too-large", "unknown" };
    /// <summary>
    /// Guards baseline, latest, last and completed counters plus the epoch, which GetStatistics,
    /// CaptureCountersAsync and SetConnectedAt all read and replace together.
    /// </summary>
    private readonly object _countersGate = new();
    private readonly ISystemJournal _journal;
    private readonly VpnServiceRouteSetting[] _services;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;
    private readonly Func<ServiceTunCounters?> _readCounters;
    private ServiceTunCounters? _baseline;
    private VpnStatistics? _latest;
    private ServiceTunCounters? _lastCounters;
    /// <summary>
    /// Running total of deltas from earlier counter epochs; the empty interface id is never
    /// compared.
    /// </summary>
    private ServiceTunCounters _completed = new(string.Empty, 0, 0, 0, 0, 0, 0);
    private int _counterEpoch;
    private DateTimeOffset _connectedAt;
    private readonly TimeSpan _dnsTimeout;
    /// <summary>
    /// Volatile because WriteWorkerAsync sets it outside the lock and CaptureCountersAsync reads
    /// it; once true it stays true, even across SetConnectedAt.
    /// </summary>
    private volatile bool _workerOutputAvailable;

    internal WindowsServiceRoutingTelemetry(ISystemJournal journal, string sessionId, VpnServiceRoutingPolicy policy, DateTimeOffset connectedAt, Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null, Func<ServiceTunCounters?>? readCounters = null, TimeSpan? dnsTimeout = null)
    {
        // The session id must be a GUID in "N" format (32 hex digits, no dashes), or construction
        // fails with ArgumentException.
        if (!Guid.TryParseExact(sessionId, "N", out _)) throw new ArgumentException("Invalid diagnostic session.", nameof(sessionId));
        SessionId = sessionId;
        _journal = journal;
        _connectedAt = connectedAt;
        // Keeps only enabled services whose service and route ids were both found in the catalogs
        // at construction, so later Find calls on these items are expected to succeed.
        _services = policy.Services.Where(item => item.Enabled && VpnServiceCatalog.Find(item.ServiceId) is not null && VpnServiceRoutingProfileCatalog.Find(item.RouteId) is not null).ToArray();
        // The default resolver asks only for IPv4 addresses.
        _resolve = resolve ?? ((host, token) => Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, token));
        _readCounters = readCounters ?? ReadServiceTunCounters;
        _dnsTimeout = dnsTimeout ?? TimeSpan.FromSeconds(3);
    }

    internal string SessionId { get; }

    /// <summary>
    /// Starts a new counting session: clearing the baseline makes the next GetStatistics treat its
    /// reading as zero traffic and set the epoch back to 1.
    /// </summary>
    internal void SetConnectedAt(DateTimeOffset connectedAt)
    {
        lock (_countersGate)
        {
            _connectedAt = connectedAt;
            _baseline = null;
            _lastCounters = null;
            _latest = null;
            _completed = new(string.Empty, 0, 0, 0, 0, 0, 0);
            _counterEpoch = 0;
        }
    }

    internal async Task WriteAsync(string stage, string result, long durationMs = 0, int? count = null)
    {
        // Worker output is routed through WriteWorkerAsync with source "unknown", which forces
        // reason "other" and all observation fields to "unknown".
        if (stage == "worker-output")
        {
            await WriteWorkerAsync(result, "unknown", "other", durationMs, count);
            return;
        }
        // Unknown stage or result codes are silently skipped, not logged with a placeholder.
        if (!Stages.Contains(stage) || !Results.Contains(result)) return;
        // Duration is clamped to 0 through 86,400,000 ms (one day); for example, -5 is written as
        // 0.
        var text = $"session={SessionId}; stage={stage}; result={result}; duration_ms={Math.Clamp(durationMs, 0L, 86_400_000L)}";
        // A null count, or one outside 0 through 10,000, leaves the count key out entirely.
        if (count is >= 0 and <= 10_000) text += $"; count={count}";
        await WriteSafeAsync(result is "failed" or "unavailable" ? JournalLevel.Warning : JournalLevel.Information, "ServiceRoutingStage", text + ".");
    }

    internal async Task WriteEndpointDirectoryAsync(string result, int publicServerCount, int customServerCount, int resolvedEndpointCount, int dnsLookupFailures, long durationMs, string? snapshotFingerprint)
    {
        // Only these three results are written; any other value produces no record.
        if (result is not "accepted" and not "failed" and not "unavailable") return;
        publicServerCount = Math.Clamp(publicServerCount, 0, 10_000);
        customServerCount = Math.Clamp(customServerCount, 0, 10_000);
        resolvedEndpointCount = Math.Clamp(resolvedEndpointCount, 0, 10_000);
        dnsLookupFailures = Math.Clamp(dnsLookupFailures, 0, 10_000);
        durationMs = Math.Clamp(durationMs, 0L, 86_400_000L);
        // A fingerprint is kept only when it is exactly 64 hex characters, and it is then
        // uppercased; anything else is written as "unavailable".
        var fingerprint = snapshotFingerprint is { Length: 64 } value && value.All(Uri.IsHexDigit) ? value.ToUpperInvariant() : "unavailable";
        // Derives the source label from the two counts; for example, public 5 and custom 0 gives
        // "official-public-list", and both 0 gives "none".
        var source = publicServerCount > 0 ? customServerCount > 0 ? "official-public-list-plus-custom" : "official-public-list" : customServerCount > 0 ? "custom-only" : "none";
        var text = $"session={SessionId}; stage=kcdmp-endpoint-directory; result={result}; source={source}; " +
            $"public_servers={publicServerCount}; custom_servers={customServerCount}; resolved_ipv4_udp_endpoints={resolvedEndpointCount}; " +
            $"dns_lookup_failures={dnsLookupFailures}; duration_ms={durationMs}; snapshot_sha256={fingerprint}.";
        await WriteSafeAsync(result is "failed" or "unavailable" ? JournalLevel.Warning : JournalLevel.Information, "ServiceRoutingStage", text);
    }

    /// <summary>
    /// Applies normalisation in order: unknown result drops the record, unknown source or reason
    /// becomes "unknown" or "other", and cross-field rules then override the reason.
    /// </summary>
    internal async Task WriteWorkerAsync(string? result, string? source, string? reason, long durationMs, int? count, ServiceWorkerObservation? observation = null)
    {
        if (!WorkerResults.Contains(result ?? string.Empty)) return;
        source = WorkerSources.Contains(source ?? string.Empty) ? source! : "unknown";
        reason = WorkerReasons.Contains(reason ?? string.Empty) ? reason! : "other";
        // A reason is meaningful only with a known source, so an unknown source always reports
        // reason "other".
        if (source == "unknown") reason = "other";
        // Handshake send failure is accepted only from the wireguard source; for example, source
        // "tun" with this reason is written as "other".
        if (reason == "handshake-initiation-send-failed" && source != "wireguard") reason = "other";
        // Informational and limit results carry no failure reason, so their reason is forced to
        // "other".
        if (result is "flow-forwarded" or "capture-started" or "capture-time-limit" or "capture-volume-limit" or "capture-event-limit" or "capture-ended" or "unavailable") reason = "other";
        // Marks that the worker produced output, which later traffic samples report as
        // "bounded-events".
        if (result == "capture-started") _workerOutputAvailable = true;
        observation = NormalizeWorkerObservation(observation);
        // With an unknown source, observation details are also blanked, even if the JSON supplied
        // valid codes.
        if (source == "unknown") observation = observation with { Operation = "unknown", UdpFamily = "unknown", SocketError = "unknown" };
        var text = $"session={SessionId}; stage=worker-output; result={result}; duration_ms={Math.Clamp(durationMs, 0L, 86_400_000L)}";
        if (count is >= 0 and <= 10_000) text += $"; count={count}";
        text += $"; source={source}; reason={reason}; operation={observation.Operation}; udp_family={observation.UdpFamily}; socket_error={observation.SocketError}";
        // Sequence and elapsed time are written only as a pair, which NormalizeWorkerObservation
        // guarantees by nulling both together.
        text += observation.Sequence is { } sequence && observation.ElapsedMs is { } elapsed
            ? $"; observation_sequence={sequence}; observation_elapsed_ms={elapsed}; observation_order=pipe-read"
            : "; observation_order=unavailable";
        text += "; scope=worker-session; handshake=unavailable.";
        await WriteSafeAsync(result is "upstream-resolve-failed" or "dns-lookup-failed" or "tun-network-error" or "dns-exchange-failed" or "endpoint-network-error" or "router-network-error" or "worker-error" or "bind-failed" or "unavailable"
            ? JournalLevel.Warning
            : JournalLevel.Information, "ServiceRoutingStage", text);
    }

    /// <summary>
    /// Maps a possibly null observation onto allow-listed codes; unrecognised operation, family or
    /// socket error codes become "unknown".
    /// </summary>
    private static ServiceWorkerObservation NormalizeWorkerObservation(ServiceWorkerObservation? value)
    {
        if (value is null) return new("unknown", "unknown", "unknown", null, null);
        // The sequence survives only if it is 1 through 1,000,000 and elapsed is 0 through
        // 86,400,000; for example, sequence 5 with elapsed -1 yields null for both.
        var sequence = value.Sequence is > 0 and <= 1_000_000 && value.ElapsedMs is >= 0 and <= 86_400_000 ? value.Sequence : null;
        var operation = WorkerOperations.Contains(value.Operation) ? value.Operation : "unknown";
        var family = WorkerFamilies.Contains(value.UdpFamily) ? value.UdpFamily : "unknown";
        var socket = SocketErrors.Contains(value.SocketError) ? value.SocketError : "unknown";
        return new(operation, family, socket, sequence, sequence is null ? null : value.ElapsedMs);
    }

    internal static ServiceWorkerObservation ReadWorkerObservation(string line)
    {
        // Lines over 2,048 characters or empty lines are not parsed and yield an all-unknown
        // observation.
        if (line.Length is <= 0 or > 2_048) return NormalizeWorkerObservation(null);
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // Property names are matched case-sensitively; a missing or non-string property
            // becomes "unknown".
            string Code(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "unknown";
            // TryGetInt64 throws InvalidOperationException on non-number values, which the catch
            // below turns into an all-unknown observation.
            long? Number(string name) => root.TryGetProperty(name, out var value) && value.TryGetInt64(out var result) ? result : null;
            return NormalizeWorkerObservation(new(Code("Operation"), Code("UdpFamily"), Code("SocketError"), Number("ObservationSequence"), Number("ObservationElapsedMs")));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return NormalizeWorkerObservation(null);
        }
    }

    internal static (string Source, string Reason) ReadWorkerFields(string line)
    {
        if (line.Length is <= 0 or > 2_048) return ("unknown", "other");
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            var source = root.TryGetProperty("Source", out var rawSource) && rawSource.ValueKind == JsonValueKind.String ? rawSource.GetString() : null;
            var reason = root.TryGetProperty("Reason", out var rawReason) && rawReason.ValueKind == JsonValueKind.String ? rawReason.GetString() : null;
            // Values outside the allow-lists fall back to "unknown" and "other", matching
            // WriteWorkerAsync's defaults.
            return (source is not null && WorkerSources.Contains(source) ? source : "unknown", reason is not null && WorkerReasons.Contains(reason) ? reason : "other");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return ("unknown", "other");
        }
    }

    internal async Task WriteSelectionAsync()
    {
        // Writes one entry per filtered service, recording only what was configured; no flow has
        // been observed at this point.
        foreach (var item in _services)
        {
            var service = VpnServiceCatalog.Find(item.ServiceId);
            var profile = VpnServiceRoutingProfileCatalog.Find(item.RouteId);
            await WriteSafeAsync(JournalLevel.Information, "ServiceRoutingSelection",
                $"session={SessionId}; service={service.Id}; route={profile.Id}; selection=configured; observed_flow=unavailable.");
        }
    }

    /// <summary>
    /// Parses one progress JSON line; outputs may already be partly written when it returns false,
    /// so callers should use them only on true.
    /// </summary>
    internal static bool TryReadProgress(string line, out long sequence, out string stage, out string result, out long durationMs, out int? count)
    {
        sequence = 0; stage = string.Empty; result = string.Empty; durationMs = 0; count = null;
        if (line.Length is <= 0 or > 2_048) return false;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // Requires Sequence 1 through 1,000, a known Stage, a Result valid for that stage and
            // DurationMs 0 through one day; any failure returns false.
            if (!root.TryGetProperty("Sequence", out var sequenceElement) || !sequenceElement.TryGetInt64(out sequence) || sequence is <= 0 or > 1_000 ||
                !root.TryGetProperty("Stage", out var stageElement) || stageElement.ValueKind != JsonValueKind.String || !Stages.Contains(stageElement.GetString() ?? string.Empty) ||
                !root.TryGetProperty("Result", out var resultElement) || resultElement.ValueKind != JsonValueKind.String || !ValidProgressResult(stageElement.GetString(), resultElement.GetString() ?? string.Empty) ||
                !root.TryGetProperty("DurationMs", out var durationElement) || !durationElement.TryGetInt64(out durationMs) || durationMs is < 0 or > 86_400_000)
                return false;
            stage = stageElement.GetString()!; result = resultElement.GetString()!;
            // Count is optional; the Number kind check comes first because TryGetInt32 throws on
            // other kinds, and values outside 0 through 10,000 leave count null.
            if (root.TryGetProperty("Count", out var countElement) && countElement.ValueKind == JsonValueKind.Number && countElement.TryGetInt32(out var number) && number is >= 0 and <= 10_000) count = number;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Worker-output progress lines use the worker result list; every other stage uses the general
    /// result list.
    /// </summary>
    private static bool ValidProgressResult(string? stage, string result) =>
        stage == "worker-output" ? WorkerResults.Contains(result) : Results.Contains(result);

    internal async Task ProbeDnsAsync(CancellationToken cancellationToken)
    {
        // Runs one DNS probe per domain-routed service that has a probe host, all concurrently.
        await Task.WhenAll(_services.Where(HasDomainProbe).Select(item => ProbeServiceAsync(item, cancellationToken)));
    }

    internal async Task ProbeConnectivityAsync(CancellationToken cancellationToken)
    {
        var probe = new WindowsServiceRoutingConnectivityProbe(_resolve);
        // Each attempt reported by the probe, including warm-up retries, is recorded through the
        // same filtered writer.
        await Task.WhenAll(_services.Where(HasDomainProbe).Select(async item => await probe.RunWithWarmupRetryAsync(
            VpnServiceCatalog.Find(item.ServiceId).ProbeHost,
            (attempt, stage, result, duration, status, deadline) => RecordConnectivityAttemptAsync(item, attempt, deadline, stage, result, duration, status),
            cancellationToken)));
    }

    /// <summary>
    /// Records a single first attempt with a fixed 3,000 ms deadline.
    /// </summary>
    internal Task RecordConnectivityAsync(VpnServiceRouteSetting item, string stage, string result, long durationMs, int? status) =>
        RecordConnectivityAttemptAsync(item, "initial", 3_000, stage, result, durationMs, status);

    internal async Task RecordConnectivityAttemptAsync(
        VpnServiceRouteSetting item,
        string attempt,
        int deadlineMs,
        string stage,
        string result,
        long durationMs,
        int? status)
    {
        // Drops the record if the service is not domain-probed, either catalog lookup fails, or
        // attempt, stage or result is not a recognised code.
        if (!HasDomainProbe(item) ||
            VpnServiceCatalog.Find(item.ServiceId) is not { } service ||
            VpnServiceRoutingProfileCatalog.Find(item.RouteId) is not { } profile ||
            attempt is not ("initial" or "warm-retry") ||
            stage is not ("summary" or "os-resolver" or "fakeip-route" or "tcp" or "tls" or "http-head" or "warmup") ||
            result is not ("pending" or "timeout" or "available" or "completed" or "connected" or "cancelled" or "synthetic-a" or "unavailable" or "expected-tun" or "unexpected" or "tls-failed" or "authenticated" or "response" or "invalid-response" or "failed"))
            return;
        // Connectivity durations are clamped to 0 through 60,000 ms, a narrower range than the
        // stage records use.
        var text = $"session={SessionId}; service={service.Id}; route={profile.Id}; stage={stage}; result={result}; duration_ms={Math.Clamp(durationMs, 0L, 60_000L)}";
        // HTTP status is written only for http-head and only when it is 200 through 599.
        if (stage == "http-head" && status is >= 200 and <= 599) text += $"; status={status.Value}";
        // Listed results such as "connected" or "synthetic-a" are informational; anything else,
        // for example "timeout" or "tls-failed", is a warning.
        await WriteSafeAsync(result is "pending" or "available" or "completed" or "connected" or "cancelled" or "synthetic-a" or "expected-tun" or "authenticated" or "response" ? JournalLevel.Information : JournalLevel.Warning,
            "ServiceRoutingConnectivity", $"{text}; scope=service-route; attempt={attempt}; deadline_ms={Math.Clamp(deadlineMs, 0, 60_000)}.");
    }

    /// <summary>
    /// A service qualifies only if its catalog entry is domain-routed and has a non-blank probe
    /// host.
    /// </summary>
    private static bool HasDomainProbe(VpnServiceRouteSetting item) =>
        VpnServiceCatalog.Find(item.ServiceId) is { RoutingKind: VpnServiceRoutingKind.Domain } service &&
        !string.IsNullOrWhiteSpace(service.ProbeHost);

    private async Task ProbeServiceAsync(VpnServiceRouteSetting item, CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        string result = "failed";
        // Linked so that either the caller's token or the DNS timeout cancels the resolve; it is
        // disposed when the method ends.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            timeout.CancelAfter(_dnsTimeout);
            var service = VpnServiceCatalog.Find(item.ServiceId);
            // WaitAsync bounds the wait even if the resolver ignores its token, throwing
            // TimeoutException after _dnsTimeout.
            var addresses = await _resolve(service.ProbeHost, timeout.Token).WaitAsync(_dnsTimeout, cancellationToken);
            // Reported as "synthetic-a" only if there is at least one address and every address
            // passes IsSynthetic; an empty result counts as "unexpected".
            result = addresses.Length > 0 && addresses.All(IsSynthetic) ? "synthetic-a" : "unexpected";
        }
        catch (Exception exception) when (exception is TimeoutException || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested) { result = "timeout"; }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch { result = "failed"; }
        finally { timeout.Cancel(); }
        await WriteSafeAsync(result == "synthetic-a" ? JournalLevel.Information : JournalLevel.Warning, "ServiceRoutingDnsSmoke",
            $"session={SessionId}; service={VpnServiceCatalog.Find(item.ServiceId).Id}; route={VpnServiceRoutingProfileCatalog.Find(item.RouteId).Id}; result={result}; duration_ms={timer.ElapsedMilliseconds}; source=os-resolver; scope=dns-only.");
    }

    private static bool IsSynthetic(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        // True only for IPv4 addresses whose first two octets are 198 and 19.
        return address.AddressFamily == AddressFamily.InterNetwork && bytes[0] == 198 && bytes[1] == 19;
    }

    /// <summary>
    /// Turns cumulative adapter counters into totals since the session baseline, adding earlier
    /// epochs when counters restart or the interface changes.
    /// </summary>
    internal VpnStatistics? GetStatistics()
    {
        lock (_countersGate)
        {
            ServiceTunCounters? raw;
            // A failed or negative reading returns null and leaves the previous baseline, last
            // reading and _latest unchanged.
            try { raw = _readCounters(); } catch (Exception) { return null; }
            if (raw is null || new[] { raw.BytesIn, raw.BytesOut, raw.PacketsIn, raw.PacketsOut, raw.ErrorsIn, raw.ErrorsOut }.Any(value => value < 0)) return null;
            if (_baseline is null)
            {
                _baseline = raw; _counterEpoch = 1;
            }
            else if (_lastCounters is not null && (_lastCounters.InterfaceId != raw.InterfaceId || raw.BytesIn < _lastCounters.BytesIn || raw.BytesOut < _lastCounters.BytesOut ||
                raw.PacketsIn < _lastCounters.PacketsIn || raw.PacketsOut < _lastCounters.PacketsOut || raw.ErrorsIn < _lastCounters.ErrorsIn || raw.ErrorsOut < _lastCounters.ErrorsOut))
            {
                _completed = Sum(_completed, Difference(_lastCounters, _baseline));
                _baseline = raw; _counterEpoch++;
            }
            // Stored for reset detection on the next call; a reading of 700 after the example
            // above reports 4,000 + 500 = 4,500.
            _lastCounters = raw;
            var observed = Sum(_completed, Difference(raw, _baseline));
            // Only the byte totals are exposed; packet and error totals appear in journal samples
            // only.
            _latest = new VpnStatistics(observed.BytesIn, observed.BytesOut, _connectedAt);
            return _latest;
        }
    }

    /// <summary>
    /// Returns the last successful computation without reading the adapter.
    /// </summary>
    internal VpnStatistics? LatestStatistics { get { lock (_countersGate) return _latest; } }

    internal async Task CaptureCountersAsync(string sample)
    {
        // Only the "ready", "periodic" and "stop" sample labels are accepted.
        if (sample is not "ready" and not "periodic" and not "stop") return;
        string counters; VpnStatistics? statistics;
        lock (_countersGate)
        {
            // GetStatistics takes the same lock again, which is allowed because C# locks are
            // re-entrant on the same thread.
            statistics = GetStatistics();
            counters = statistics is null ? "counters=unavailable" : $"counters=available; bytes_in={statistics.BytesIn}; bytes_out={statistics.BytesOut}; counter_scope=observed-service-tun-session-delta";
            if (statistics is not null && _lastCounters is not null && _baseline is not null)
            {
                // Uses _lastCounters, which GetStatistics just set to the current reading, so the
                // packet figures match the byte totals above.
                var detailed = Sum(_completed, Difference(_lastCounters, _baseline));
                // An epoch above 1 means counters restarted during the session, so the sample is
                // marked as a reset with partial coverage.
                counters += $"; packets_in={detailed.PacketsIn}; packets_out={detailed.PacketsOut}; errors_in={detailed.ErrorsIn}; errors_out={detailed.ErrorsOut}; counter_epoch={_counterEpoch}; counter_reset={(_counterEpoch > 1 ? "true" : "false")}; coverage={(_counterEpoch > 1 ? "partial" : "since-first-sample")}";
            }
            // Elapsed time since the connection time, floored at 0 if that time lies in the
            // future.
            counters += $"; duration_ms={Math.Max(0L, (long)(DateTimeOffset.UtcNow - _connectedAt).TotalMilliseconds)}";
        }
        // The journal write happens after the lock is released, because await is not allowed
        // inside a lock.
        await WriteSafeAsync(statistics is null ? JournalLevel.Warning : JournalLevel.Information, "ServiceRoutingTraffic",
            $"session={SessionId}; sample={sample}; {counters}; handshake=unavailable; active_connections=unavailable; per_route_bytes=unavailable; worker_logs={(_workerOutputAvailable ? "bounded-events" : "unavailable")}.");
    }

    /// <summary>
    /// Subtracts every counter field; the interface id is not kept.
    /// </summary>
    private static ServiceTunCounters Difference(ServiceTunCounters a, ServiceTunCounters b) =>
        new(string.Empty, a.BytesIn - b.BytesIn, a.BytesOut - b.BytesOut, a.PacketsIn - b.PacketsIn, a.PacketsOut - b.PacketsOut, a.ErrorsIn - b.ErrorsIn, a.ErrorsOut - b.ErrorsOut);

    private static ServiceTunCounters Sum(ServiceTunCounters a, ServiceTunCounters b) =>
        new(string.Empty, a.BytesIn + b.BytesIn, a.BytesOut + b.BytesOut, a.PacketsIn + b.PacketsIn, a.PacketsOut + b.PacketsOut, a.ErrorsIn + b.ErrorsIn, a.ErrorsOut + b.ErrorsOut);

    /// <summary>
    /// Journal failures are swallowed so that telemetry never interrupts connection or probe flows.
    /// </summary>
    private async Task WriteSafeAsync(JournalLevel level, string name, string text)
    {
        try { await _journal.WriteAsync(level, "VpnEngine", name, text); }
        catch (Exception) { }
    }

    private static ServiceTunCounters? ReadServiceTunCounters()
    {
        // Uses the first adapter whose name matches the tun adapter name, ignoring case; if no
        // adapter matches, the method returns null.
        foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!string.Equals(item.Name, WindowsTunnelConfiguration.TunAdapterName, StringComparison.OrdinalIgnoreCase)) continue;
            // An adapter that is present but not up yields no reading rather than stale counters.
            if (item.OperationalStatus != OperationalStatus.Up) return null;
            var stats = item.GetIPv4Statistics();
            // Reads IPv4 statistics only; the packet counts add unicast and non-unicast packets.
            return new ServiceTunCounters(item.Id, stats.BytesReceived, stats.BytesSent,
                stats.UnicastPacketsReceived + stats.NonUnicastPacketsReceived,
                stats.UnicastPacketsSent + stats.NonUnicastPacketsSent,
                stats.IncomingPacketsWithErrors, stats.OutgoingPacketsWithErrors);
        }
        return null;
    }
}
