using MiroTia.Core.Connection;

namespace MiroTia.Platform.Demo.Connection;

/// <summary>
/// Adapter placeholder for real protocols that are not yet implemented.
/// </summary>
public sealed class NotImplementedProtocolAdapter : IVpnProtocolAdapter
{
    private readonly string _protocolId;

    /// <summary>
    /// Creates an adapter placeholder.
    /// </summary>
    /// <param name="protocolId">Protocol identifier.</param>
    public NotImplementedProtocolAdapter(string protocolId)
    {
        _protocolId = protocolId;
    }

    /// <inheritdoc />
    public string ProtocolId => _protocolId;

    /// <inheritdoc />
    public bool IsImplemented => false;

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <inheritdoc />
    public Task ConnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Returns a faulted task rather than throwing, so the NotSupportedException surfaces only
        // when the caller awaits the connect.
        return Task.FromException(new NotSupportedException(ProtocolId + " VPN integration is NOT_IMPLEMENTED."));
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <inheritdoc />
    public Task<VpnStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // Always reports zero counters, so statistics polling still completes even though no
        // connection can ever be made.
        return Task.FromResult(new VpnStatistics(0, 0, null));
    }
}
