/*
 * Holds UI helpers of the main page that turn connection and routing state into text, colors and
 * animations. The routes panel checks the VPN state and writes to a journal without letting either
 * failure escape, and builds a status line from the draft, any local error and the engine's
 * applied or rejected policy fingerprints. The connection card context maps the view model's
 * visual state onto its labels, dot, rings and button, and redraws on the UI thread when one of
 * five properties changes. The route selector context keeps per-route ping results and a pinging
 * flag, which its formatting, selected-route and dropdown code all read.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using Microsoft.Maui.Controls.Shapes;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.UI.ViewModels;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

public sealed partial class MainPage : ContentPage
{
    private sealed partial class WindowsRoutesPanel : ContentView
    {
        /// <summary>
        /// Accent colors keyed by route or game id, matched without regard to case.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> GameAccents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["kcdmp"] = "#D9A441",
            ["valorant"] = "#FF4655",
            ["chesscom"] = "#81B64C",
            ["repo"] = "#E8A33D",
            ["peak"] = "#7FC4F5",
            ["roblox"] = "#E2231A",
            ["vrchat"] = "#3FC1F0",
            ["blizzard"] = "#2FA8FF",
            ["marvelrivals"] = "#FFD23F",
            ["nte"] = "#C59BFF",
            ["battlefield"] = "#F08A24",
            ["callofduty"] = "#9BE15D",
            ["brawlstars"] = "#FFC21A",
            ["clashofclans"] = "#E8C35A",
            ["clashroyale"] = "#4F8CFF",
            ["apexlegends"] = "#E5322D",
            ["rainbowsix"] = "#C9D1DB",
            ["civilization"] = "#E7C873",
            ["gtaonline"] = "#5BD16B",
            ["robrun"] = "#F2C230"
        };

        /// <summary>
        /// Any failure to read the engine status counts as not connected, so a save can continue;
        /// the failure is only logged as a warning.
        /// </summary>
        private async Task<bool> IsConnectedAsync()
        {
            if (_engine is null)
            {
                return false;
            }

            try
            {
                return (await _engine.GetStatusAsync()).State == ConnectionState.Connected;
            }
            catch (Exception exception)
            {
                await WriteJournalAsync(
                    JournalLevel.Warning,
                    "ServiceRoutingConnectionStateUnavailable",
                    "Could not determine whether VPN was connected while saving the routing configuration.",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Every entry goes under the "Settings" category. A missing journal or a failing write is
        /// ignored, so callers never see an exception from logging.
        /// </summary>
        private async Task WriteJournalAsync(
            JournalLevel level,
            string code,
            string message,
            Exception? exception = null)
        {
            if (_journal is null)
            {
                return;
            }

            try
            {
                await _journal.WriteAsync(level, "Settings", code, message, exception);
            }
            catch
            {
                // Saving must succeed even when the local journal is unavailable.
            }
        }

        /// <summary>
        /// Picks one status message by precedence: local error, then no draft yet, then an
        /// incomplete UDP route, then saved while connected, then rejected by the engine, then
        /// applied, then the default. The first match returns, so later checks only run when
        /// earlier ones fail.
        /// </summary>
        private void RefreshStatus()
        {
            if (_lastError is not null)
            {
                _status.Text = _lastError;
                _status.TextColor = WindowsRed;
                return;
            }

            _status.TextColor = WindowsMuted;
            if (_draft is null)
            {
                _status.Text = _routes.Length == 0
                    ? "В приложении пока нет доступных VPN-маршрутов."
                    : "Загружаю сохранённые маршруты…";
                return;
            }

            // A route is incomplete when it is editable and enabled, its catalog entry is a UDP
            // endpoint kind, the public directory is not switched on, and neither custom endpoints
            // nor an endpoint address is filled in. Only the first such route is reported.
            var incomplete = _draft.Services.FirstOrDefault(setting =>
                _editable.Contains(setting.ServiceId) && setting.Enabled &&
                VpnServiceCatalog.Find(setting.ServiceId) is { RoutingKind: VpnServiceRoutingKind.UdpEndpoint } &&
                setting.IncludePublicEndpointDirectory != true &&
                string.IsNullOrWhiteSpace(setting.CustomEndpoints) &&
                string.IsNullOrWhiteSpace(setting.EndpointAddress));
            if (incomplete is not null)
            {
                var name = VpnServiceCatalog.Find(incomplete.ServiceId)?.Name ?? incomplete.ServiceId;
                _status.Text = $"Для маршрута {name} включите публичный список или добавьте адрес хотя бы одного сервера.";
                return;
            }

            // When the engine reports that it has applied the saved fingerprint, the
            // saved-while-connected notice is cleared for good, so the status can move on to the
            // applied message.
            var state = _engineState?.Current;
            if (_savedWhileConnected && state?.AppliedPolicyFingerprint == _savedFingerprint)
            {
                _savedWhileConnected = false;
            }

            if (_savedWhileConnected)
            {
                _status.Text = "Сохранено. Текущий сеанс работает по прежним правилам: отключите и снова подключите VPN, чтобы применить изменения.";
                return;
            }

            // A rejection is shown only if it matches the current saved fingerprint and carries
            // error text; a rejection of an older policy is ignored.
            if (state?.RejectedPolicyFingerprint == _savedFingerprint && !string.IsNullOrWhiteSpace(state.Error))
            {
                _status.Text = $"VPN-движок не принял сохранённые маршруты: {state.Error}";
                return;
            }

            if (state?.AppliedPolicyFingerprint == _savedFingerprint &&
                state.AppliedAt is { } appliedAt)
            {
                _status.Text = $"VPN-движок применил эти маршруты {appliedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss}.";
                return;
            }

            _status.Text = "Изменения сохраняются сразу и начнут действовать при следующем подключении VPN.";
        }
    }

    /// <summary>
    /// Every field starts unset and must be filled in before the property-changed handler is
    /// subscribed or the card is updated.
    /// </summary>
    private sealed class ConnectionCardContext
    {
        public MiroTia.UI.ViewModels.MainViewModel viewModel;

        public Border stateDot;

        public Label stateLabel;

        public Label connectionTitle;

        public Label connectionCopy;

        public Label duration;

        public Border ringTrack;

        public Border innerRing;

        public Button connect;

        public MainPage page;

        public ConnectionCardContext()
        {
        }

        /// <summary>
        /// Redraws the whole card from ConnectionVisualState. Connecting and Disconnecting both
        /// count as busy, and Error gets red accents. For example, Connecting gives a cyan dot,
        /// muted label text, the "Connecting VPN" title and the view model's StatusText as body
        /// copy.
        /// </summary>
        internal void UpdateConnectionCard()
        {
            var state = viewModel.ConnectionVisualState;
            bool connected = state == Core.Connection.ConnectionState.Connected;
            bool busy = state == Core.Connection.ConnectionState.Connecting || state == Core.Connection.ConnectionState.Disconnecting;
            stateDot.BackgroundColor = connected ? WindowsGreen : (busy ? WindowsCyan : ((state == Core.Connection.ConnectionState.Error) ? WindowsRed : WindowsDim));
            stateLabel.Text = connected ? "ЗАЩИЩЕНО" : (busy ? "ПОДКЛЮЧЕНИЕ" : ((state == Core.Connection.ConnectionState.Error) ? "ТРЕБУЕТ ВНИМАНИЯ" : "НЕ ПОДКЛЮЧЕНО"));
            stateLabel.TextColor = ((state == Core.Connection.ConnectionState.Error) ? WindowsRed : (connected ? WindowsGreen : WindowsMuted));
            connectionTitle.Text = ((!connected) ? (state switch
            {
                Core.Connection.ConnectionState.Connecting => "Подключаем VPN",
                Core.Connection.ConnectionState.Disconnecting => "Отключаем VPN",
                Core.Connection.ConnectionState.Error => "Не удалось подключиться",
                _ => "Защита выключена",
            }) : "VPN подключён");
            // In the error state the body shows Status.Error and falls back to StatusText when
            // that is null. When idle, the prompt depends on whether full tunnel is forced.
            connectionCopy.Text = ((state == Core.Connection.ConnectionState.Error) ? (viewModel.Status.Error ?? viewModel.StatusText) : (connected ? (viewModel.IsFullTunnelForced ? "Весь трафик идёт через VPN" : "Трафик идёт через выбранный маршрут") : (busy ? viewModel.StatusText : (viewModel.IsFullTunnelForced ? "Нажмите, чтобы пустить весь трафик через VPN" : "Нажмите, чтобы подключиться к выбранному маршруту"))));
            // Outside the connected state, or when the duration text is blank, the timer shows
            // zeros.
            duration.Text = (connected && !string.IsNullOrWhiteSpace(viewModel.ConnectionDurationText)) ? viewModel.ConnectionDurationText : "00:00:00";
            ringTrack.Stroke = ((state == Core.Connection.ConnectionState.Error) ? WindowsRed.WithAlpha(0.78f) : WindowsGreen.WithAlpha(0.78f));
            innerRing.Stroke = ((state == Core.Connection.ConnectionState.Error) ? WindowsRed.WithAlpha(0.3f) : Color.FromArgb("#315B64"));
            connect.BackgroundColor = connected ? WindowsGreen : ((state == Core.Connection.ConnectionState.Error) ? Color.FromArgb("#35212B") : Color.FromArgb("#10323B"));
            connect.TextColor = (connected ? Color.FromArgb("#04271E") : WindowsInk);
        }

        /// <summary>
        /// Reacts to only five property names. The redraw is queued through the page dispatcher, so
        /// the card is updated on the UI thread whatever thread raised the event.
        /// </summary>
        internal void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            string? propertyName = args.PropertyName;
            if (propertyName == "Status" || propertyName == "ConnectionVisualState" || propertyName == "StatusText" || propertyName == "ConnectionDurationText" || propertyName == "IsFullTunnelForced")
            {
                page.Dispatcher.Dispatch(UpdateConnectionCard);
            }
        }
    }

    private sealed partial class RouteSelectorContext
    {
        /// <summary>
        /// Last ping per route id in milliseconds. A null value means the server did not answer.
        /// </summary>
        public Dictionary<string, long?> pings;

        public bool pinging;

        public string preferredId;

        public ContentView flagContainer;

        public Label routeName;

        public Label routeDetails;

        public string lastRouteName;

        public bool animating;

        public bool expanded;

        public Border optionsHost;

        public Border routeSurface;

        public BoxView optionsDismiss;

        public Label routeChevron;

        public VerticalStackLayout optionsList;

        public IAppSettingsStore settingsStore;

        public MainPage page;

        public IServiceProvider? services;

        public RouteSelectorContext()
        {
        }

        /// <summary>
        /// A route with an empty id stands for automatic selection and reports the fastest known
        /// ping. For example, pings {a: 40, b: null, c: 25} gives 25. When no route has a value,
        /// the -1 default turns into null.
        /// </summary>
        internal long? GetRoutePing(WindowsRouteOption option)
        {
            if (option.Id.Length <= 0)
            {
                var values = pings.Values.Where(value => value.HasValue).Select(value => value!.Value);
                var fastest = values.DefaultIfEmpty(-1L).Min();
                if (fastest >= 0)
                {
                    return fastest;
                }

                return null;
            }

            return pings.GetValueOrDefault(option.Id);
        }

        /// <summary>
        /// Unavailable routes show nothing. An available route shows its delay, an ellipsis while
        /// pinging is under way, "no response" once any ping results exist, and otherwise nothing.
        /// </summary>
        internal string FormatRoutePing(WindowsRouteOption option)
        {
            if (option.Available)
            {
                var ms = GetRoutePing(option);
                if (ms is long delay)
                {
                    return $"{delay} мс";
                }
                if (pinging)
                {
                    return "…";
                }
                if (pings.Count > 0)
                {
                    return "нет ответа";
                }
            }
            return "";
        }

        /// <summary>
        /// The pinging flag blocks overlapping runs. The list is rendered first so the ellipsis
        /// appears, and the finally block clears the flag and redraws even if a ping throws.
        /// </summary>
        internal async Task PingRoutesAsync()
        {
            if (pinging)
            {
                return;
            }
            pinging = true;
            try
            {
                RenderRouteOptions();
                foreach (var item in WindowsRouteOptions.Where((WindowsRouteOption item) => item.Available && item.Host != null))
                {
                    // Routes whose server address cannot be resolved are skipped, so they keep any
                    // earlier result.
                    if (await GetRouteServerAddressAsync(services, item) is { } address)
                        pings[item.Id] = await PingWindowsServerAsync(address);
                }
            }
            finally
            {
                pinging = false;
                UpdateSelectedRoute();
                RenderRouteOptions();
            }
        }

        internal void UpdateSelectedRoute()
        {
            // Falls back to the first option when the preferred route is missing or unavailable,
            // so the option list must not be empty.
            var route = WindowsRouteOptions.FirstOrDefault((WindowsRouteOption item) => item.Id == preferredId && item.Available) ?? WindowsRouteOptions[0];
            flagContainer.Content = MainPage.BuildWindowsFlag(route.Country);
            routeName.Text = route.Name;
            // A manually chosen route shows its details. The automatic option shows the last route
            // used, or a hint that a server is chosen at connect time.
            routeDetails.Text = ((route.Id.Length > 0) ? (route.Details + " · выбран вручную") : (string.IsNullOrWhiteSpace(lastRouteName) ? "Сервер подбирается при подключении" : ("Последний маршрут · " + lastRouteName)));
            var ping = GetRoutePing(route);
            if (ping is long delay)
            {
                routeDetails.Text += $" · пинг {delay} мс";
            }
        }

        /// <summary>
        /// Requests made during an animation, or for the state already shown, are dropped. Expanded
        /// is set before any awaits so it reflects the target state at once.
        /// </summary>
        internal async Task SetOptionsExpandedAsync(bool value)
        {
            if (animating || value == expanded)
            {
                return;
            }
            animating = true;
            expanded = value;
            try
            {
                optionsHost.AbortAnimation("ScaleTo");
                if (value)
                {
                    VisualElement? container = optionsHost.Parent as VisualElement;
                    // Places the dropdown just under the route surface, inside the dropdown's
                    // parent, 8 units below its bottom edge. It uses a 320 width if the surface
                    // has not been measured yet.
                    var (left, top) = WindowsPositionIn(routeSurface, container);
                    optionsHost.WidthRequest = ((routeSurface.Width > 0.0) ? routeSurface.Width : 320.0);
                    optionsHost.Margin = new Thickness(left, top + routeSurface.Height + 8.0, 0.0, 0.0);
                    // Starts slightly shrunk and raised so the fade, spring scale and slide read
                    // as the list opening out of the selector.
                    optionsHost.Scale = 0.92;
                    optionsHost.TranslationY = -6.0;
                    optionsDismiss.IsVisible = true;
                    optionsHost.IsVisible = true;
                    await Task.WhenAll(optionsHost.FadeTo(1.0, 160u, Easing.CubicOut), optionsHost.ScaleTo(1.0, 320u, Easing.SpringOut), optionsHost.TranslateTo(0.0, 0.0, 260u, Easing.CubicOut), routeChevron.RotateTo(180.0, 220u, Easing.CubicOut));
                }
                else
                {
                    // The dismiss layer is hidden at once so taps pass through while the list
                    // animates away.
                    optionsDismiss.IsVisible = false;
                    await Task.WhenAll(optionsHost.FadeTo(0.0, 130u, Easing.CubicIn), optionsHost.ScaleTo(0.95, 130u, Easing.CubicIn), optionsHost.TranslateTo(0.0, -4.0, 130u, Easing.CubicIn), routeChevron.RotateTo(0.0, 200u, Easing.CubicOut));
                    // The host is hidden only if the selector is still collapsed after the closing
                    // animation ends.
                    if (!expanded)
                    {
                        optionsHost.IsVisible = false;
                    }
                }
            }
            finally
            {
                // Cleared in finally so a failed animation cannot leave the selector ignoring
                // every later toggle.
                animating = false;
            }
        }
    }
}
