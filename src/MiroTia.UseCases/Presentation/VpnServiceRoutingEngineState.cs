/*
 * Records whether the VPN engine accepted or rejected a service-routing policy, and computes
 * SHA-256 fingerprints that identify policies. The store keeps one immutable state record behind a
 * lock. Acceptance replaces the record and rejection amends it, and each raises Changed with the
 * new snapshot after the lock is released. A fingerprint is taken either from the store-normalized
 * policy or from a draft rebuilt against the service catalog. The result is then serialized to
 * JSON and hashed.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MiroTia.UseCases.Presentation;

public sealed record VpnServiceRoutingPolicy(IReadOnlyList<VpnServiceRouteSetting> Services);

internal sealed class VpnServiceRoutingEngineStateStore : IVpnServiceRoutingEngineState
{
    private readonly object _gate = new();
    /// <summary>
    /// Every field starts null, meaning no policy has been applied and nothing has been rejected.
    /// </summary>
    private VpnServiceRoutingEngineState _current = new(null, null, null);

    public VpnServiceRoutingEngineState Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public event EventHandler<VpnServiceRoutingEngineState>? Changed;

    /// <summary>
    /// This builds a whole new record, so a previous Error and RejectedPolicyFingerprint are
    /// cleared.
    /// </summary>
    public void MarkAccepted(string policyFingerprint)
    {
        SetState(new VpnServiceRoutingEngineState(policyFingerprint, DateTimeOffset.UtcNow, null));
    }

    public void MarkRejected(string policyFingerprint, string error)
    {
        // A blank error is replaced with a fixed message, so Error is never blank after a
        // rejection.
        if (string.IsNullOrWhiteSpace(error))
        {
            error = "VPN-движок не принял конфигурацию маршрутизации.";
        }

        VpnServiceRoutingEngineState next;
        lock (_gate)
        {
            // The applied fingerprint and time are kept. For example, after accepting A and then
            // rejecting B, the state is (A, time of A, error, B).
            _current = _current with { Error = error, RejectedPolicyFingerprint = policyFingerprint };
            next = _current;
        }

        // Handlers get the snapshot captured inside the lock, not a later re-read of Current.
        Changed?.Invoke(this, next);
    }

    private void SetState(VpnServiceRoutingEngineState state)
    {
        lock (_gate)
        {
            _current = state;
        }

        Changed?.Invoke(this, state);
    }
}

public sealed record VpnServiceRoutingEngineState(
    string? AppliedPolicyFingerprint,
    DateTimeOffset? AppliedAt,
    string? Error,
    string? RejectedPolicyFingerprint = null);

public static class VpnServiceRoutingPolicyFingerprint
{
    public static string Compute(VpnServiceRoutingPolicy policy) =>
        ComputeNormalized(VpnServiceRoutingPolicyStore.Normalize(policy));

    /// <summary>
    /// Output follows the order of VpnServiceCatalog.Services. Input settings for services not in
    /// the catalog are dropped, and for duplicate ServiceIds the first match wins, compared
    /// case-insensitively.
    /// </summary>
    public static string ComputeDraft(VpnServiceRoutingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var services = policy.Services ?? Array.Empty<VpnServiceRouteSetting>();
        // The default route is the first available profile's Id, or empty when no profiles exist.
        var defaultRouteId = VpnServiceRoutingProfileCatalog.Available.FirstOrDefault()?.Id ?? string.Empty;
        return ComputeNormalized(new VpnServiceRoutingPolicy(VpnServiceCatalog.Services.Select(service =>
        {
            var item = services.FirstOrDefault(setting =>
                setting is not null && string.Equals(setting.ServiceId, service.Id, StringComparison.OrdinalIgnoreCase));
            // A service with no setting gets a disabled default entry. UdpEndpoint services get
            // port 7777, and the last flag is true only for "kcdmp".
            if (item is null)
            {
                return new VpnServiceRouteSetting(
                    service.Id,
                    false,
                    defaultRouteId,
                    null,
                    service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint ? 7777 : null,
                    null,
                    service.Id == "kcdmp");
            }

            // A case-insensitive match takes the catalog's spelling, so "auto" becomes "Auto" if
            // the catalog lists "Auto". Without a match, the trimmed input is used, or empty.
            var routeId = VpnServiceRoutingProfileCatalog.Available.FirstOrDefault(route =>
                string.Equals(route.Id, item.RouteId, StringComparison.OrdinalIgnoreCase))?.Id
                ?? item.RouteId?.Trim() ?? string.Empty;
            // For services that are not UdpEndpoint, the endpoint port, custom endpoints and
            // public-directory flag are forced to null.
            return item with
            {
                ServiceId = service.Id,
                RouteId = routeId,
                EndpointAddress = string.IsNullOrWhiteSpace(item.EndpointAddress) ? null : item.EndpointAddress.Trim(),
                EndpointPort = service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint
                    ? item.EndpointPort ?? 7777
                    : null,
                CustomEndpoints = service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint
                    ? NormalizeEndpointDraft(item.CustomEndpoints)
                    : null,
                IncludePublicEndpointDirectory = service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint
                    ? item.IncludePublicEndpointDirectory ?? service.Id == "kcdmp"
                    : null
            };
        }).ToArray()));
    }

    private static string ComputeNormalized(VpnServiceRoutingPolicy policy)
    {
        // The hash covers the serialized JSON, so both the property order and the values affect
        // it. The output is 64 uppercase hex characters.
        var json = JsonSerializer.Serialize(policy);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        return Convert.ToHexString(hash);
    }

    private static string? NormalizeEndpointDraft(string? endpoints)
    {
        if (string.IsNullOrWhiteSpace(endpoints))
        {
            return null;
        }

        // The text is split on both CR and LF, and entries are trimmed with blank ones removed.
        // For example, " a \r\n\r\nb" becomes "a" and "b", which are then joined with
        // Environment.NewLine.
        var lines = endpoints
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? null : string.Join(Environment.NewLine, lines);
    }
}
