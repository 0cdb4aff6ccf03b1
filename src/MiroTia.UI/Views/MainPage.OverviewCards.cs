/*
 * Builds three cards of the Windows main page in code: the connection card, the route card and the
 * shortcuts card. The connection card binds its button and speed labels to MainViewModel by
 * property name, and hands the controls it must restyle to a ConnectionCardContext that listens to
 * the view model's PropertyChanged. The route card creates a RouteSelectorContext, which draws the
 * selected route and a floating options list and later loads the saved preferred server. The two
 * cards share state through _windowsLatency, assigned by the connection card, and
 * _windowsRouteSelector, assigned by the route card; RefreshWindowsPingIndicator reads both to
 * ping the chosen route's server.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using MiroTia.Core.Connection;
using MiroTia.UI.ViewModels;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

public sealed partial class MainPage : ContentPage
{
    private Border BuildWindowsConnectionCard(MainViewModel viewModel)
    {
        // Built imperatively because controls change together during connection
        // and speed updates; XAML bindings alone are awkward here.
        Border stateDot = new()
        {
            WidthRequest = 7,
            HeightRequest = 7,
            Padding = 0,
            StrokeThickness = 0,
            StrokeShape = new Ellipse(),
            BackgroundColor = WindowsDim,
            VerticalOptions = LayoutOptions.Center
        };
        // This label and stateDot start in the disconnected look; the card context restyles them
        // once it runs.
        Label stateLabel = WindowsLabel("НЕ ПОДКЛЮЧЕНО", 9, WindowsMuted, true, letterSpacing: 0.45);
        HorizontalStackLayout status = new()
        {
            Spacing = 7,
            Children = { stateDot, stateLabel },
            HorizontalOptions = LayoutOptions.End
        };

        // A corner radius of 13 is half of the 26 height, so the button draws as a pill.
        Button fullTunnel = new()
        {
            Padding = new Thickness(10, 0),
            HeightRequest = 26,
            MinimumHeightRequest = 26,
            MinimumWidthRequest = 0,
            CornerRadius = 13,
            BorderWidth = 1,
            BorderColor = WindowsGreen.WithAlpha(0.55f),
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            TextColor = WindowsGreen,
            BackgroundColor = WindowsGreen.WithAlpha(0.08f),
            HorizontalOptions = LayoutOptions.End,
            AutomationId = "FullTunnelToggleButton"
        };
        // These string-path bindings resolve against the inherited BindingContext, not the
        // viewModel parameter, so they only update when that context is the MainViewModel.
        fullTunnel.SetBinding(Button.TextProperty, nameof(MainViewModel.FullTunnelToggleText));
        fullTunnel.SetBinding(Button.CommandProperty, nameof(MainViewModel.ToggleFullTunnelCommand));
        fullTunnel.SetBinding(IsVisibleProperty, nameof(MainViewModel.IsFullTunnelToggleVisible));
        AutomationProperties.SetName(
            fullTunnel,
            "Переключить полный VPN или вернуть маршрутизацию сервисов");

        VerticalStackLayout serviceAction = new()
        {
            Spacing = 8,
            Children = { status, fullTunnel },
            HorizontalOptions = LayoutOptions.End
        };

        Grid header = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children =
            {
                WindowsLabel("ВАШЕ СОЕДИНЕНИЕ", 10, WindowsMuted, true, letterSpacing: 1.25),
                serviceAction
            }
        };
        // The status and toggle stack goes in the Auto column, so the title label in column 0
        // takes the remaining width.
        Grid.SetColumn(serviceAction, 1);

        // Both rings have visibility and opacity set explicitly after creation, whatever
        // CreateConnectionRing returned.
        Border track = CreateConnectionRing(216, 2, WindowsGreen.WithAlpha(0.78f));
        track.IsVisible = true;
        track.Opacity = 1;
        Border innerRing = CreateConnectionRing(190, 1.3, Color.FromArgb("#315B64"));
        innerRing.IsVisible = true;
        innerRing.Opacity = 1;

        // A corner radius of 88 is half of the 176 size, which makes the button a circle.
        Button connect = new()
        {
            WidthRequest = 176,
            HeightRequest = 176,
            MinimumWidthRequest = 176,
            MinimumHeightRequest = 176,
            Padding = 0,
            CornerRadius = 88,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = WindowsInk,
            BackgroundColor = Color.FromArgb("#10323B"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            AutomationId = "ConnectVpnButton"
        };
        connect.SetBinding(Button.TextProperty, nameof(MainViewModel.ButtonText));
        connect.SetBinding(Button.CommandProperty, nameof(MainViewModel.ToggleConnectionCommand));
        AutomationProperties.SetName(connect, "Подключить или отключить VPN");

        // The 216 and 190 rings and the 176 button share one cell of a 232 grid; they stack in the
        // order added, so the button sits on top and takes taps.
        Grid shell = new() { WidthRequest = 232, HeightRequest = 232, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        shell.Add(track);
        shell.Add(innerRing);
        shell.Add(connect);

        Label connectionTitle = WindowsLabel("Защита выключена", 16, WindowsInk, true);
        connectionTitle.HorizontalTextAlignment = TextAlignment.Center;
        Label connectionCopy = WindowsLabel("Нажмите, чтобы подключиться к выбранному маршруту", 11, WindowsMuted);
        connectionCopy.HorizontalTextAlignment = TextAlignment.Center;
        connectionCopy.LineBreakMode = LineBreakMode.WordWrap;

        VerticalStackLayout copy = new()
        {
            Spacing = 5,
            Children = { connectionTitle, connectionCopy },
            HorizontalOptions = LayoutOptions.Center
        };

        // The text is seeded from the view model, and the binding replaces it once a
        // BindingContext is present.
        Label speed = WindowsLabel(viewModel.DownloadSpeedText, 13, WindowsInk, true);
        speed.HorizontalTextAlignment = TextAlignment.Center;
        speed.SetBinding(Label.TextProperty, nameof(MainViewModel.DownloadSpeedText));

        // The session timer has no binding; its text is left to the card context, which receives
        // this label.
        Label duration = WindowsLabel("00:00:00", 13, WindowsInk, true);
        duration.HorizontalTextAlignment = TextAlignment.Center;

        Label uploadSpeed = WindowsLabel(viewModel.UploadSpeedText, 13, WindowsInk, true);
        uploadSpeed.HorizontalTextAlignment = TextAlignment.Center;
        uploadSpeed.SetBinding(Label.TextProperty, nameof(MainViewModel.UploadSpeedText));

        Grid metrics = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 5, 0, 0)
        };
        // The assignment inside the argument stores the latency label in _windowsLatency, which
        // RefreshWindowsPingIndicator writes to later.
        metrics.Add(CreateWindowsMetric("ЗАДЕРЖКА", _windowsLatency = WindowsLabel("—", 13, WindowsInk, true)), 0, 0);
        metrics.Add(CreateWindowsMetric("ЗАГРУЗКА", speed), 1, 0);
        metrics.Add(CreateWindowsMetric("СЕАНС", duration), 2, 0);

        Grid body = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 8
        };
        // With only a column given, the header goes in row 0.
        body.Add(header, 0);
        body.Add(shell, 0, 1);
        body.Add(copy, 0, 2);
        BoxView statsDivider = new() { HeightRequest = 1, BackgroundColor = WindowsLine, Margin = new Thickness(0, 8, 0, 0) };
        VerticalStackLayout statsBlock = new() { Spacing = 0, Children = { statsDivider, metrics } };
        body.Add(statsBlock, 0, 3);

        Border card = CreateWindowsCard(body, new Thickness(20, 18));
        card.AutomationId = "ConnectionCard";
        // The context holds every control whose look depends on connection state, plus the page,
        // so updates can reach them from outside this method.
        ConnectionCardContext cardContext = new()
        {
            viewModel = viewModel, stateDot = stateDot, stateLabel = stateLabel, connectionTitle = connectionTitle,
            connectionCopy = connectionCopy, duration = duration, ringTrack = track, innerRing = innerRing, connect = connect, page = this
        };
        // Each call creates a new context and subscribes it, and the view model keeps a reference
        // to it through this handler.
        viewModel.PropertyChanged += cardContext.OnViewModelPropertyChanged;
        // Runs the update once now so the card matches the current state before any property
        // changes.
        cardContext.UpdateConnectionCard();
        // Measures latency at build time; when the route card is not built yet, the selector is
        // null and this falls back to the first available route.
        RefreshWindowsPingIndicator();
        return card;
    }

    /// <summary>
    /// Sends up to three ICMP echoes and keeps the shortest successful round trip, or returns null
    /// when none succeed.
    /// </summary>
    private static async Task<long?> PingWindowsServerAsync(string host)
    {
        // PingReply exposes rounded millisecond round-trip time. The fastest of
        // a short burst is the most stable diagnostic for the display.
        long? best = null;
        using var ping = new System.Net.NetworkInformation.Ping();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Each attempt waits up to 1500 ms, so a host that never answers takes about 4.5
                // seconds in all.
                var result = await ping.SendPingAsync(host, 1500);
                if (result.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    // With replies of 42 ms, a failure, then 37 ms, best goes from null to 42 and
                    // then to 37.
                    best = best is null ? result.RoundtripTime : Math.Min(best.Value, result.RoundtripTime);
                }
            }
            catch (System.Net.NetworkInformation.PingException)
            {
                // ICMP can be unavailable independently of TCP/TLS reachability.
            }
        }

        return best;
    }

    /// <summary>
    /// Thresholds are exclusive: 79 ms is green, 80 to 149 ms gets the second color, and 150 ms or
    /// more gets the third.
    /// </summary>
    private static Color WindowsPingColor(long ms) => ms switch
    {
        < 80 => WindowsGreen,
        < 150 => Color.FromArgb("#F2C14E"),
        _ => Color.FromArgb("#FF6B6B")
    };

    private Label? _windowsLatency;
    private RouteSelectorContext? _windowsRouteSelector;

    /// <summary>
    /// Expects _windowsLatency to be assigned already, because the final lines dereference it with
    /// the null-forgiving operator.
    /// </summary>
    private async void RefreshWindowsPingIndicator()
    {
        // The selected route; the automatic one is measured on the first server it can pick.
        string preferredId = _windowsRouteSelector?.preferredId ?? "";
        // Takes the preferred route only when it is available and has a host; otherwise it takes
        // the first route that meets both conditions.
        WindowsRouteOption? route = WindowsRouteOptions.FirstOrDefault(option => option.Id == preferredId && option.Available && option.Host != null)
            ?? WindowsRouteOptions.FirstOrDefault(option => option.Available && option.Host != null);
        // Without a selector, services is null, so no address is found and the label shows a dash.
        string? address = route is null ? null : await GetRouteServerAddressAsync(_windowsRouteSelector?.services, route);
        long? ms = address is not null ? await PingWindowsServerAsync(address) : null;
        // For example, a 42 ms result shows "42 мс" in green; a missing result shows a dash in the
        // default ink color.
        _windowsLatency!.Text = ms is long delay ? $"{delay} мс" : "—";
        _windowsLatency.TextColor = ms is long value ? WindowsPingColor(value) : WindowsInk;
    }

    // A route is pinged at the server of the account's profile stored for it; before a profile is fetched there is none.
    private static async Task<string?> GetRouteServerAddressAsync(IServiceProvider? services, WindowsRouteOption route)
    {
        try
        {
            // Needs the store registered as IVpnProfileStore to also implement
            // IVpnServerProfileStore and hold a non-empty profile for the route's Id; any other
            // case yields null.
            return services?.GetService<IVpnProfileStore>() is IVpnServerProfileStore store
                && await store.GetProfileAsync(route.Id) is { Length: > 0 } profile ? WireGuardProfile.Parse(profile).ServerAddress : null;
        }
        catch
        {
            // Store failures and profile parse errors both end here, which leaves the latency
            // indicator at its dash.
            return null;
        }
    }

    private Task WindowsMessageAsync(string title, string message, IServiceProvider services) =>
        DisplayAlertAsync(title, message, "ОК");

    /// <summary>
    /// The settings store is optional: without it the card shows the automatic route and never
    /// loads a saved preference.
    /// </summary>
    private Border BuildWindowsRouteCard(IServiceProvider services)
    {
        var settingsStore = services.GetService<IAppSettingsStore>();

        Label title = WindowsLabel("Маршрут", 16, WindowsInk, true);
        Label summary = WindowsLabel("Выберите сервер для всего VPN-трафика", 10, WindowsMuted);
        Label routeName = WindowsLabel("Автоматический", 13, WindowsInk, true);
        Label routeDetails = WindowsLabel("Сервер подбирается при подключении", 9, WindowsMuted);
        // A ContentView wraps the flag so the selector can replace it when the selected route
        // changes.
        ContentView flagContainer = new ContentView { Content = BuildWindowsFlag("AUTO"), VerticalOptions = LayoutOptions.Center };
        VerticalStackLayout routeText = new() { Spacing = 3, VerticalOptions = LayoutOptions.Center, Children = { routeName, routeDetails } };
        Label routeChevron = WindowsLabel("⌄", 17, WindowsMuted);
        // A centered anchor makes any rotation or scaling of the chevron pivot on the glyph's
        // middle.
        routeChevron.AnchorX = 0.5;
        routeChevron.AnchorY = 0.5;

        Grid currentRoute = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(31)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 11
        };
        currentRoute.Add(flagContainer, 0, 0);
        currentRoute.Add(routeText, 1, 0);
        currentRoute.Add(routeChevron, 2);

        Border routeSurface = new Border
        {
            Padding = new Thickness(11, 10),
            Stroke = Color.FromArgb("#1B384A"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 11 },
            BackgroundColor = Color.FromArgb("#081A2B"),
            Content = currentRoute,
            AutomationId = "RouteSummaryButton"
        };
        AutomationProperties.SetName(routeSurface, "Выбрать сервер маршрута");

        VerticalStackLayout optionsList = new VerticalStackLayout { Spacing = 4 };

        // The list floats above the service screens as an overlay. The card keeps
        // a fixed height, so scrolling or clipping inside the Border repeats the
        // exact failure mode this popover replaces.
        Border optionsHost = new Border
        {
            Content = optionsList,
            Padding = new Thickness(6),
            Stroke = Color.FromArgb("#1E3A4C"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 13 },
            BackgroundColor = Color.FromArgb("#0B2133"),
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Colors.Black),
                Opacity = 0.5f,
                Radius = 26,
                Offset = new Point(0, 12)
            },
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            AnchorX = 0.5,
            AnchorY = 0,
            Opacity = 0,
            IsVisible = false,
            AutomationId = "RouteOptionsPopover"
        };
        // A transparent, initially hidden layer whose tap closes the list, acting as a
        // click-outside target.
        BoxView optionsDismiss = new BoxView { Color = Colors.Transparent, IsVisible = false };
        _windowsRoutePopover = (optionsDismiss, optionsHost);
        // The selector is stored in both a local and a field, so ping refreshes can read its
        // preferredId and services.
        RouteSelectorContext selector = _windowsRouteSelector = new()
        {
            pings = new Dictionary<string, long?>(), pinging = false, preferredId = "", flagContainer = flagContainer, routeName = routeName,
            routeDetails = routeDetails, lastRouteName = "", animating = false, expanded = false,
            optionsHost = optionsHost, routeSurface = routeSurface, optionsDismiss = optionsDismiss, routeChevron = routeChevron,
            optionsList = optionsList, settingsStore = settingsStore!, page = this, services = services
        };
        // The first render uses an empty preferredId, which means the automatic route.
        selector.UpdateSelectedRoute();
        selector.RenderRouteOptions();

        var routeTap = new TapGestureRecognizer();
        routeTap.Tapped += selector.Toggle;
        routeSurface.GestureRecognizers.Add(routeTap);
        var dismissTap = new TapGestureRecognizer();
        dismissTap.Tapped += selector.Close;
        optionsDismiss.GestureRecognizers.Add(dismissTap);
        // Show is attached to Appearing, so it runs each time the page appears.
        Appearing += selector.Show;

        // This link only opens an explanatory dialog; it changes no setting.
        Button automaticSelectionLink = WindowsActionButton("Автоматический подбор · Подробнее →", async () =>
            await WindowsMessageAsync("Автоматический подбор", "Интерфейс меняет только эту настройку. Взвешивание задержки, доступности и результатов будет добавлено в движок маршрутизации.", services));
        Label info = WindowsLabel("\uE72E", 13, WindowsMuted, fontFamily: "Segoe MDL2 Assets");
        Label infoText = WindowsLabel("Сервисы и игры настраиваются отдельно от основного маршрута.", 10, WindowsMuted);
        infoText.LineBreakMode = LineBreakMode.WordWrap;
        Grid routesNote = new()
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 7
        };
        routesNote.Add(info, 0, 0);
        routesNote.Add(infoText, 1, 0);

        VerticalStackLayout body = new()
        {
            Spacing = 11,
            Children = { title, summary, routeSurface, automaticSelectionLink, routesNote }
        };
        Border card = CreateWindowsCard(body, new Thickness(17, 16));
        if (settingsStore is not null)
        {
            // The core VPN state and connect button must not wait for a preference
            // read. A failure keeps the built-in default already shown above.
            Loaded += async (_, _) =>
            {
                try
                {
                    // A blank or whitespace value falls back to an empty id, which means automatic
                    // selection.
                    var saved = await settingsStore.GetAsync(PreferredServerSettingKey);
                    selector.preferredId = string.IsNullOrWhiteSpace(saved) ? "" : saved;
                    // Redraws the summary and options for the loaded id, then pings again so
                    // latency matches the saved route.
                    selector.UpdateSelectedRoute();
                    selector.RenderRouteOptions();
                    RefreshWindowsPingIndicator();
                }
                catch
                {
                    // Do not expose persistence exceptions in the main window.
                }
            };
        }

        return card;
    }

    /// <summary>
    /// Builds the shortcuts card: two rows that switch the main page to its services or games
    /// section, and links to the subscription and journal pages.
    /// </summary>
    private Border BuildWindowsShortcutsCard(IServiceProvider services)
    {
        // Section switching is synchronous, so the handler returns an already-completed task to
        // fit the button's async signature.
        Button servicesButton = WindowsActionButton("Открыть  →", () =>
        {
            ShowWindowsSection(WindowsSection.Services, services);
            return Task.CompletedTask;
        });
        Button gamesButton = WindowsActionButton("GameBooster  →", () =>
        {
            ShowWindowsSection(WindowsSection.Games, services);
            return Task.CompletedTask;
        });

        Grid serviceRow = BuildWindowsShortcutRow("Маршруты сервисов", "YouTube, OpenAI и другие приложения", servicesButton);
        Grid gameRow = BuildWindowsShortcutRow("Игровые серверы", "KCD:MP и VALORANT", gamesButton);
        BoxView divider = new() { HeightRequest = 1, BackgroundColor = WindowsLine, Margin = new Thickness(0, 1) };
        HorizontalStackLayout pages = new() { Spacing = 8 };
        // Factories are passed instead of pages, so each page is resolved from the container only
        // when AddNavigation invokes the factory, and GetRequiredService throws if it is not
        // registered.
        AddNavigation(pages, "Подписка", () => services.GetRequiredService<SubscriptionPage>());
        AddNavigation(pages, "Системный журнал", () => services.GetRequiredService<SystemJournalPage>());
        VerticalStackLayout stack = new() { Spacing = 9, Children = { serviceRow, divider, gameRow, pages } };
        return CreateWindowsCard(stack, new Thickness(17, 14));
    }
}
