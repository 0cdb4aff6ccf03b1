/*
 * Simulates a VPN connection lifecycle without creating any tunnel. Connect and disconnect move
 * one shared status record through Connecting/Connected or Disconnecting/Disconnected after short
 * fixed delays, raising StatusChanged at each step and writing journal entries. The status and the
 * connection start time are the state that all methods share. ReconnectAsync chains a disconnect
 * and a connect.
 */
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;

namespace MiroTia.Platform.Demo.Connection;

/// <summary>
/// Deterministic development engine. It never claims real VPN connectivity.
/// </summary>
public sealed class DemoVpnEngine : IVpnEngine
{
    private readonly ISystemJournal _journal;
    private VpnStatus _status;
    /// <summary>
    /// Null whenever no session is up; it is set only after the connect delay succeeds and is
    /// cleared on disconnect.
    /// </summary>
    private DateTimeOffset? _connectedAt;

    /// <summary>
    /// Creates the demo engine.
    /// </summary>
    /// <param name="journal">System journal sink.</param>
    public DemoVpnEngine(ISystemJournal journal)
    {
        _journal = journal;
        _status = new VpnStatus(ConnectionState.Disconnected, null, null, "DEMO", null);
    }

    /// <inheritdoc />
    public event EventHandler<VpnStatus>? StatusChanged;

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _journal.WriteAsync(JournalLevel.Information, "VpnEngine", "ModuleInitialized", "VPN engine initialized in DEMO mode.", null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task ConnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Repeated connect calls while a session is up or pending return without changing the
        // status or writing to the journal.
        if (_status.State is ConnectionState.Connected or ConnectionState.Connecting)
        {
            return;
        }

        SetStatus(new VpnStatus(ConnectionState.Connecting, configuration.DisplayName, null, "DEMO", null));
        try
        {
            await Task.Delay(400, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            _connectedAt = DateTimeOffset.UtcNow;
            SetStatus(new VpnStatus(ConnectionState.Connected, configuration.DisplayName, TimeSpan.Zero, "DEMO", null));
            await _journal.WriteAsync(JournalLevel.Warning, "VpnEngine", "DemoSessionStarted", "DEMO session started; no VPN tunnel was created.", null, cancellationToken);
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation during the delay, leaves the state at Error with
            // the exception message. The journal write uses CancellationToken.None so that it
            // still runs after cancellation, and the exception is then rethrown.
            SetStatus(new VpnStatus(ConnectionState.Error, configuration.DisplayName, null, "DEMO", exception.Message));
            await _journal.WriteAsync(JournalLevel.Error, "VpnEngine", "ConnectionFailed", "Demo connection lifecycle failed.", exception, CancellationToken.None);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Error is not Disconnected, so a disconnect also runs from the Error state.
        if (_status.State == ConnectionState.Disconnected)
        {
            return;
        }

        // The with expression keeps the server name, which the final Disconnected status reuses.
        SetStatus(_status with { State = ConnectionState.Disconnecting });
        await Task.Delay(100, cancellationToken);
        _connectedAt = null;
        SetStatus(new VpnStatus(ConnectionState.Disconnected, _status.ServerName, null, "DEMO", null));
        await _journal.WriteAsync(JournalLevel.Information, "VpnEngine", "Disconnected", "Demo session stopped.", null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
        // Read before disconnecting; it falls back to "Demo server" when no server has been named,
        // as in the initial status.
        var serverName = _status.ServerName ?? "Demo server";
        await DisconnectAsync(cancellationToken);
        await ConnectAsync(new VpnConfiguration("demo-1", serverName, new Uri("https://127.0.0.1"), "DEMO", string.Empty), cancellationToken);
    }

    /// <inheritdoc />
    public Task<VpnStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Elapsed time is computed on each query. For example, a session started at 10:00:00 and
        // queried at 10:00:05 reports 5 seconds, while the stored status keeps TimeSpan.Zero.
        var status = _status with { ConnectedFor = _connectedAt is { } connectedAt ? DateTimeOffset.UtcNow - connectedAt : null };
        return Task.FromResult(status);
    }

    /// <inheritdoc />
    public Task<VpnStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new VpnStatistics(0, 0, _connectedAt));
    }

    /// <summary>
    /// The field is updated before handlers run, so a handler that calls GetStatusAsync sees the
    /// new state.
    /// </summary>
    private void SetStatus(VpnStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }
}
