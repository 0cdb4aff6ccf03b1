using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MiroTia.Core.Connection;
using MiroTia.UseCases.Accounts;
using MiroTia.UseCases.Presentation;
using MiroTia.UseCases.Routing;

namespace MiroTia.UI.ViewModels;

/// <summary>
/// State of the main connection card: status, speeds, duration and the full-tunnel toggle. It is
/// fed by engine events and a one-second poll.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly IVpnEngine _engine;
    private readonly IAutomaticVpnRouteSelector _routeSelector;
    private readonly IAppSettingsStore _settings;
    private readonly IVpnServiceRoutingPolicyStore _routingPolicyStore;
    private readonly IAccountSession _session;
    /// <summary>
    /// Stays Disconnected until InitializeAsync reads the engine's status.
    /// </summary>
    private VpnStatus _status = new(ConnectionState.Disconnected, null, null, string.Empty);
    private string _downloadSpeedText = "—";
    private string _uploadSpeedText = "—";
    private string _connectionDurationText = string.Empty;
    private bool _isFullTunnelToggleVisible;
    /// <summary>
    /// Starts true because, until service routing is known, all traffic counts as going through the
    /// VPN.
    /// </summary>
    private bool _isFullTunnelForced = true;
    private bool _fullTunnelChosen;
    private bool _serviceRoutingEnabled;
    private bool _initialized;
    private bool _busy;
    /// <summary>
    /// Set when a connect attempt threw. It makes ApplyStatus ignore the Disconnected report that
    /// follows.
    /// </summary>
    private bool _connectFailed;
    private VpnStatistics? _lastStatistics;
    private DateTimeOffset _lastStatisticsAt;

    public MainViewModel(
        IVpnEngine engine,
        IAutomaticVpnRouteSelector routeSelector,
        IAppSettingsStore settings,
        IVpnServiceRoutingPolicyStore routingPolicyStore,
        IAccountSession session)
    {
        _engine = engine;
        _routeSelector = routeSelector;
        _settings = settings;
        _routingPolicyStore = routingPolicyStore;
        _session = session;
        ToggleConnectionCommand = new Command(async () => await ToggleConnectionAsync());
        ToggleFullTunnelCommand = new Command(async () => await ToggleFullTunnelAsync());
        // Engine events may arrive on any thread, so status and bound properties are changed only
        // on the main thread.
        _engine.StatusChanged += (_, status) => MainThread.BeginInvokeOnMainThread(() => ApplyStatus(status));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand ToggleConnectionCommand { get; }

    public ICommand ToggleFullTunnelCommand { get; }

    public VpnStatus Status => _status;

    public ConnectionState ConnectionVisualState => _status.State;

    public string ButtonText => _status.State switch
    {
        ConnectionState.Connected => "Отключить",
        ConnectionState.Connecting => "Подключение…",
        ConnectionState.Disconnecting => "Отключение…",
        _ => "Подключить"
    };

    public string StatusText => _status.State switch
    {
        ConnectionState.Connected => string.IsNullOrWhiteSpace(_status.ServerName) ? "Подключено" : $"Подключено · {_status.ServerName}",
        ConnectionState.Connecting => "Подбираем маршрут и подключаемся…",
        ConnectionState.Disconnecting => "Отключаемся…",
        ConnectionState.Error => _status.Error ?? "Не удалось подключиться",
        _ => "Не подключено"
    };

    public string DownloadSpeedText
    {
        get => _downloadSpeedText;
        private set => Set(ref _downloadSpeedText, value);
    }

    public string UploadSpeedText
    {
        get => _uploadSpeedText;
        private set => Set(ref _uploadSpeedText, value);
    }

    public string ConnectionDurationText
    {
        get => _connectionDurationText;
        private set => Set(ref _connectionDurationText, value);
    }

    public string FullTunnelToggleText => _fullTunnelChosen ? "Вернуть маршруты сервисов" : "Полный VPN";

    public bool IsFullTunnelToggleVisible
    {
        get => _isFullTunnelToggleVisible;
        private set => Set(ref _isFullTunnelToggleVisible, value);
    }

    /// <summary>All traffic goes (or will go) through the VPN.</summary>
    public bool IsFullTunnelForced
    {
        get => _isFullTunnelForced;
        private set => Set(ref _isFullTunnelForced, value);
    }

    public async Task InitializeAsync()
    {
        // The flag is set before the first await, so a repeated or overlapping call returns at
        // once.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        try
        {
            // A missing or unparsable value reads as false, which keeps the service routes.
            _fullTunnelChosen = bool.TryParse(await _settings.GetAsync(AutomaticVpnRouteSelector.FullTunnelSettingKey), out var chosen) && chosen;
            OnPropertyChanged(nameof(FullTunnelToggleText));
            await _engine.InitializeAsync();
            ApplyStatus(await _engine.GetStatusAsync());
        }
        catch (Exception exception)
        {
            ApplyStatus(_status with { State = ConnectionState.Error, Error = exception.Message });
        }

        // Not awaited: the loop has no exit of its own. It starts even when initialization failed.
        _ = PollStatisticsAsync();
    }

    public async Task RefreshFullTunnelAvailabilityAsync()
    {
        try
        {
            // Any enabled service means part of the traffic may bypass the VPN; only then is the
            // toggle offered.
            _serviceRoutingEnabled = (await _routingPolicyStore.GetAsync()).Services.Any(setting => setting.Enabled);
        }
        catch
        {
            // Without the saved routing the tunnel is full anyway.
            _serviceRoutingEnabled = false;
        }

        IsFullTunnelToggleVisible = _serviceRoutingEnabled;
        await RefreshRoutingScopeAsync();
    }

    private async Task ToggleConnectionAsync()
    {
        // A second tap while a connect or disconnect is still running is ignored.
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            // A tap while Connecting disconnects as well.
            if (_status.State is ConnectionState.Connected or ConnectionState.Connecting)
            {
                await _engine.DisconnectAsync();
                return;
            }

            // Cleared first, so later Disconnected reports from the engine are shown again.
            _connectFailed = false;
            ApplyStatus(_status with { State = ConnectionState.Connecting, Error = null });
            // Updates the toggle's visibility from the saved service routing before the connect.
            await RefreshFullTunnelAvailabilityAsync();
            // The account's current profiles: a trial or subscription approved during the session counts at once.
            await _session.RefreshVpnProfilesAsync();
            await _routeSelector.ConnectBestAsync();
            // The engine's status is read back rather than assumed to be Connected.
            ApplyStatus(await _engine.GetStatusAsync());
        }
        catch (Exception exception)
        {
            ApplyStatus(_status with { State = ConnectionState.Error, Error = exception.Message });
            // From here on, a Disconnected report leaves the error on the card until the next
            // attempt.
            _connectFailed = true;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ToggleFullTunnelAsync()
    {
        // Flipped before saving so the button text changes at once. It is flipped back if the save
        // fails.
        _fullTunnelChosen = !_fullTunnelChosen;
        OnPropertyChanged(nameof(FullTunnelToggleText));
        try
        {
            await _settings.SetAsync(AutomaticVpnRouteSelector.FullTunnelSettingKey, _fullTunnelChosen ? "true" : "false");
        }
        catch
        {
            // Not saved: the engine would not see the choice, so the toggle keeps the saved one.
            _fullTunnelChosen = !_fullTunnelChosen;
            OnPropertyChanged(nameof(FullTunnelToggleText));
            return;
        }

        await RefreshRoutingScopeAsync();
    }

    private void ApplyStatus(VpnStatus status)
    {
        // A failed connect stays on the card until the next attempt, although
        // the engine reports Disconnected once the trial tunnel is stopped.
        if (_connectFailed && status.State == ConnectionState.Disconnected)
        {
            return;
        }

        var wasConnected = _status.State == ConnectionState.Connected;
        _status = status;
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(ConnectionVisualState));
        OnPropertyChanged(nameof(ButtonText));
        OnPropertyChanged(nameof(StatusText));
        // Runs only on entering or leaving Connected. Old counters belong to another session, so
        // speeds reset and the scope is read again.
        if (wasConnected != (status.State == ConnectionState.Connected))
        {
            _lastStatistics = null;
            DownloadSpeedText = "—";
            UploadSpeedText = "—";
            ConnectionDurationText = string.Empty;
            // Not awaited, because ApplyStatus is synchronous and runs from event callbacks.
            _ = RefreshRoutingScopeAsync();
        }
    }

    private async Task RefreshRoutingScopeAsync()
    {
        // While connected, the engine's actual scope wins over the saved choice.
        if (_status.State == ConnectionState.Connected && _engine is IVpnRoutingScopeProvider scopeProvider)
        {
            try
            {
                // Any scope other than SelectedServices counts as full tunnel.
                IsFullTunnelForced = await scopeProvider.GetRoutingScopeAsync() != VpnRoutingScope.SelectedServices;
                return;
            }
            catch
            {
                // Fall back to the user's choice below.
            }
        }

        // When not connected, or when the engine could not tell, the tunnel is full if the user
        // chose it or no service is routed.
        IsFullTunnelForced = _fullTunnelChosen || !_serviceRoutingEnabled;
    }

    private async Task PollStatisticsAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync())
        {
            // Ticks keep coming while disconnected, but the engine is not queried.
            if (_status.State != ConnectionState.Connected)
            {
                continue;
            }

            try
            {
                var statistics = await _engine.GetStatisticsAsync();
                var now = DateTimeOffset.UtcNow;
                // The first sample after connecting only sets the baseline. The clock check rules
                // out a zero or negative interval.
                if (_lastStatistics is { } last && now > _lastStatisticsAt)
                {
                    var seconds = (now - _lastStatisticsAt).TotalSeconds;
                    DownloadSpeedText = FormatSpeed(statistics.BytesIn - last.BytesIn, seconds);
                    UploadSpeedText = FormatSpeed(statistics.BytesOut - last.BytesOut, seconds);
                }

                _lastStatistics = statistics;
                _lastStatisticsAt = now;
                // Hours are written separately so long sessions keep counting: 26 h 5 min 9 s
                // shows as 26:05:09, not a day rollover.
                ConnectionDurationText = statistics.ConnectedAt is { } connectedAt
                    ? $"{(int)(now - connectedAt).TotalHours:00}:{now - connectedAt:mm\\:ss}"
                    : string.Empty;
            }
            catch
            {
                // Statistics are informational; the connection state comes from StatusChanged.
            }
        }
    }

    private static string FormatSpeed(long bytes, double seconds)
    {
        // A smaller new count gives a negative delta, which shows as 0. Example: 2,500,000 bytes
        // in 1 s gives 20.0 Мбит/с, and 50,000 bytes gives 400 Кбит/с.
        var megabits = Math.Max(0, bytes) * 8 / seconds / 1_000_000;
        return megabits >= 1 ? $"{megabits:0.0} Мбит/с" : $"{megabits * 1000:0} Кбит/с";
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no PropertyChanged, so the one-second poll does not redraw unchanged
        // text.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
