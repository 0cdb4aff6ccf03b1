/*
 * Declares the contracts for running a VPN: an engine that connects, disconnects, reconnects and
 * reports status and statistics; stores that hold profile text, either as one profile or keyed by
 * server id; and per-protocol adapters with their own lifecycle calls.
 */
namespace MiroTia.Core.Connection;

public interface IVpnEngine
{
    /// <summary>
    /// Pushes status updates to subscribers, while GetStatusAsync returns the same VpnStatus type
    /// on request.
    /// </summary>
    event EventHandler<VpnStatus>? StatusChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task ConnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task ReconnectAsync(CancellationToken cancellationToken = default);
    Task<VpnStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<VpnStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);
}

public interface IVpnProfileStore
{
    /// <summary>
    /// The nullable result leaves room for there being no stored profile.
    /// </summary>
    Task<string?> GetProfileAsync(CancellationToken cancellationToken = default);
    Task SaveProfileAsync(string profile, CancellationToken cancellationToken = default);
    Task ClearProfileAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Adds server-keyed overloads beside the inherited unkeyed ones, so one implementation serves both
/// a single profile and per-server profiles.
/// </summary>
public interface IVpnServerProfileStore : IVpnProfileStore
{
    Task<string?> GetProfileAsync(string serverId, CancellationToken cancellationToken = default);
    Task SaveProfileAsync(string serverId, string profile, CancellationToken cancellationToken = default);
    Task ClearProfileAsync(string serverId, CancellationToken cancellationToken = default);
}

public interface IVpnProtocolAdapter
{
    /// <summary>
    /// A string identifier that tells one adapter's protocol from another's.
    /// </summary>
    string ProtocolId { get; }
    bool IsImplemented { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task ConnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<VpnStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);
}
