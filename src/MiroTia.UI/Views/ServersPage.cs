/*
 * Builds a scrolling page with a heading, an explanation and two bordered cards, then fills three
 * labels from stored state each time the page appears. RefreshAsync reads the last route name,
 * latency and speed from the settings store, and checks whether one server profile is saved when
 * the profile store supports it. An exception while loading replaces the route text with an error
 * message. ServicesPage only forwards its dependencies to SettingsPage with servicesOnly set to
 * true.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using MiroTia.Core.Connection;
using MiroTia.UI.Services;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

public sealed class ServersPage : ContentPage
{
    /// <summary>
    /// The constructor places these labels in the layout, and RefreshAsync sets their text later.
    /// </summary>
    private readonly Label _selectedRoute = new() { FontSize = 16, FontAttributes = FontAttributes.Bold };
    private readonly Label _routeMetrics = new() { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
    private readonly Label _profileOne = new() { FontSize = 13 };
    public ServersPage(IAppSettingsStore store, IVpnProfileStore? profileStore = null)
    {
        Title = "Автомаршрут";
        AppThemePreferences.ApplyPageBackground(this);
        foreach (var label in new[] { _selectedRoute })
        {
            AppThemePreferences.ApplyPrimaryText(label);
        }
        foreach (var label in new[] { _routeMetrics, _profileOne })
        {
            AppThemePreferences.ApplySecondaryText(label);
        }
        var intro = new Label
        {
            Text = "Автоматический маршрут",
            FontSize = 25,
            FontAttributes = FontAttributes.Bold
        };
        var explanation = new Label
        {
            Text = "При подключении Torterel VPN проверяет доступность сохранённых VPN-профилей и выбирает маршрут с лучшим сочетанием задержки и реальной скорости через туннель.",
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap
        };
        AppThemePreferences.ApplyPrimaryText(intro);
        AppThemePreferences.ApplySecondaryText(explanation);
        var route = new VerticalStackLayout { Spacing = 8 };
        route.Children.Add(_selectedRoute);
        route.Children.Add(_routeMetrics);
        var selectedCard = CreateCard(route);
        var single = new VerticalStackLayout { Spacing = 11 };
        single.Children.Add(new Label { Text = "Защищённый маршрут", FontSize = 16, FontAttributes = FontAttributes.Bold });
        single.Children.Add(_profileOne);
        single.Children.Add(new Label
        {
            Text = "Сейчас подключается отдельный WireGuard peer этого устройства. Отдельный peer для каждого аккаунта будет выдаваться через серверный API устройств; регистрация аккаунта от этого не меняется.",
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        });
        // The casts depend on the add order above: index 0 is the bold title and ^1 is the wrapped
        // note added last.
        AppThemePreferences.ApplyPrimaryText((Label)single.Children[0]);
        AppThemePreferences.ApplySecondaryText((Label)single.Children[^1]);
        var singleCard = CreateCard(single);
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 20, 20, 30),
                Spacing = 16,
                Children = { intro, explanation, selectedCard, singleCard }
            }
        };
        // The refresh runs on every appearance, not just once, so values saved while the page was
        // hidden are shown on return. The captured stores are reused on each run.
        Appearing += async (_, __) => await RefreshAsync(store, profileStore);
    }
    private async Task RefreshAsync(IAppSettingsStore store, IVpnProfileStore? profileStore)
    {
        try
        {
            var name = await store.GetAsync("vpn.serverName");
            // A null, empty or whitespace name means no route has been saved yet.
            _selectedRoute.Text = string.IsNullOrWhiteSpace(name)
                ? "Маршрут ещё не проверялся"
                : $"Последний маршрут · {name}";
            var latency = await store.GetAsync("network.lastLatency");
            var speed = await store.GetAsync("network.lastSpeed");
            // With a name present, blank metrics are dropped before joining. For example, latency
            // "40 ms" and a blank speed give "40 ms". If both are blank the join is "", which
            // fails the Length > 0 pattern, so the fallback sentence is used. Without a name, the
            // metrics are read but ignored.
            _routeMetrics.Text = string.IsNullOrWhiteSpace(name)
                ? "Подбор начнётся после нажатия «Подключить»."
                : string.Join(" · ", new[] { latency, speed }
                    .Where(value => !string.IsNullOrWhiteSpace(value))) is { Length: > 0 } metrics
                    ? metrics
                    : "Маршрут выбран автоматически при последнем подключении.";
            // A null profileStore also fails this pattern, so it gets the unsupported message. The
            // route labels are already filled before the early return.
            if (profileStore is not IVpnServerProfileStore serverProfileStore)
            {
                _profileOne.Text = "Профили VPN не поддерживаются на этой платформе.";
                return;
            }
            // Only whether the returned text is blank matters here; the profile content is never
            // displayed.
            var profile = await serverProfileStore.GetProfileAsync("vpn-nl-02");
            _profileOne.Text = "NL-02 · WireGuard · UDP/51820 · " +
                (string.IsNullOrWhiteSpace(profile)
                    ? "профиль устройства не установлен"
                    : "профиль защищённо сохранён на этом устройстве");
        }
        catch (Exception exception)
        {
            // A failure in any store call lands here. The route labels show the error, while
            // _profileOne keeps whatever text it had before.
            _selectedRoute.Text = "Не удалось загрузить состояние маршрута";
            _routeMetrics.Text = exception.Message;
        }
    }
    /// <summary>
    /// Every card shares the same padding, stroke and corner radius, and the theme helper supplies
    /// the background.
    /// </summary>
    private static Border CreateCard(View content)
    {
        var card = new Border
        {
            Padding = 17,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new RoundRectangle { CornerRadius = 19 },
            Content = content
        };
        AppThemePreferences.ApplyCardBackground(card);
        return card;
    }
}
public sealed class ServicesPage : SettingsPage
{
    /// <summary>
    /// All optional dependencies go to the base unchanged, so null stays null.
    /// </summary>
    public ServicesPage(IAppSettingsStore store, IVpnProfileStore? profileStore = null, IVpnServiceRoutingPolicyStore? serviceRoutingStore = null, IVpnServiceRoutingEngineState? routingEngineState = null, MiroTia.Diagnostics.ISystemJournal? journal = null, IVpnEngine? vpnEngine = null)
        : base(servicesOnly: true, store, profileStore, serviceRoutingStore, routingEngineState, journal, vpnEngine) { }
}
