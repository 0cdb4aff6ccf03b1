using System.Text.Json;
using MiroTia.Storage;

namespace MiroTia.UseCases.Presentation;

/// <summary>
/// How a routable service is sent through the VPN: by its domain suffixes or by its UDP game endpoints.
/// </summary>
public enum VpnServiceRoutingKind { Domain, UdpEndpoint }

public interface IVpnServiceRoutingEngineState
{
    VpnServiceRoutingEngineState Current { get; }
    event EventHandler<VpnServiceRoutingEngineState>? Changed;
    void MarkAccepted(string policyFingerprint);
    void MarkRejected(string policyFingerprint, string error);
}

public interface IVpnServiceRoutingPolicyStore
{
    Task<VpnServiceRoutingPolicy> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(VpnServiceRoutingPolicy policy, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps the per-service routing policy in the settings store, normalised to the service catalogue.
/// </summary>
public sealed class VpnServiceRoutingPolicyStore(ISettingsStore settings) : IVpnServiceRoutingPolicyStore
{
    public const string SettingKey = "vpn.serviceRoutingPolicy";

    public async Task<VpnServiceRoutingPolicy> GetAsync(CancellationToken cancellationToken = default)
    {
        var json = await settings.GetAsync(SettingKey, cancellationToken);
        var policy = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<VpnServiceRoutingPolicy>(json);
        return Normalize(policy ?? new VpnServiceRoutingPolicy([]));
    }

    public Task SaveAsync(VpnServiceRoutingPolicy policy, CancellationToken cancellationToken = default) =>
        settings.SetAsync(SettingKey, JsonSerializer.Serialize(Normalize(policy)), cancellationToken);

    /// <summary>
    /// One setting per catalogue service in catalogue order, shaped as VpnServiceRoutingPolicyFingerprint.ComputeDraft shapes a draft.
    /// </summary>
    public static VpnServiceRoutingPolicy Normalize(VpnServiceRoutingPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var services = policy.Services ?? Array.Empty<VpnServiceRouteSetting>();
        var defaultRouteId = VpnServiceRoutingProfileCatalog.Available.FirstOrDefault()?.Id ?? string.Empty;
        return new VpnServiceRoutingPolicy(VpnServiceCatalog.Services.Select(service =>
        {
            var udp = service.RoutingKind == VpnServiceRoutingKind.UdpEndpoint;
            var item = services.FirstOrDefault(setting =>
                    setting is not null && string.Equals(setting.ServiceId, service.Id, StringComparison.OrdinalIgnoreCase))
                ?? new VpnServiceRouteSetting(service.Id, false, defaultRouteId, null, udp ? 7777 : null, null, service.Id == "kcdmp");
            var routeId = VpnServiceRoutingProfileCatalog.Available.FirstOrDefault(route =>
                string.Equals(route.Id, item.RouteId, StringComparison.OrdinalIgnoreCase))?.Id
                ?? item.RouteId?.Trim() ?? string.Empty;
            var endpoints = item.CustomEndpoints?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return item with
            {
                ServiceId = service.Id,
                RouteId = routeId,
                EndpointAddress = string.IsNullOrWhiteSpace(item.EndpointAddress) ? null : item.EndpointAddress.Trim(),
                EndpointPort = udp ? item.EndpointPort ?? 7777 : null,
                CustomEndpoints = udp && endpoints is { Length: > 0 } ? string.Join(Environment.NewLine, endpoints) : null,
                IncludePublicEndpointDirectory = udp ? item.IncludePublicEndpointDirectory ?? service.Id == "kcdmp" : null
            };
        }).ToArray());
    }
}
