/*
 * Implements the main page's route selector: it loads the last route name and the preferred route
 * id from the settings store, then rebuilds one tappable row per Windows route option. Toggle
 * opens or closes the list and pings the routes only when opening, and Show reloads everything
 * before pinging. Tapping an available row updates preferredId in memory, re-renders the rows,
 * refreshes the page's ping indicator and collapses the list before it saves the id. preferredId
 * is the state that load, render and tap handlers all read and write.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace MiroTia.UI.Views;

public sealed partial class MainPage
{
    private enum WindowsSection
    {
        Overview,
        Services,
        Games
    }

    private sealed partial class RouteSelectorContext
    {
        public async Task OpenServersAsync()
        {
            await page.Navigation.PushAsync(services.GetRequiredService<ServersPage>());
        }

        public async Task LoadAsync()
        {
            try
            {
                lastRouteName = (await settingsStore.GetAsync("vpn.serverName"))?.Trim() ?? "";
                // A stored id is kept only if it matches an option that is currently available.
                // For example, an id whose option is now marked unavailable becomes "", so no row
                // shows a check mark.
                preferredId = (await settingsStore.GetAsync(PreferredServerSettingKey))?.Trim() ?? ""; if (!WindowsRouteOptions.Any(option => option.Id == preferredId && option.Available)) preferredId = "";
                UpdateSelectedRoute();
                RenderRouteOptions();
            }
            catch { }
        }

        public async void Toggle(object? _, TappedEventArgs __)
        {
            // The target state is captured before the await, so the decision to ping depends on
            // whether the list was closed when it was tapped.
            bool opening = !expanded;
            await SetOptionsExpandedAsync(opening);
            if (opening) await PingRoutesAsync();
        }

        public async void Close(object? _, TappedEventArgs __) => await SetOptionsExpandedAsync(false);

        internal void RenderRouteOptions()
        {
            // Every existing row is removed first, so calling this again after a selection or a
            // ping rebuilds the list without duplicates.
            optionsList.Children.Clear();
            foreach (var option in WindowsRouteOptions)
            {
                bool selected = option.Id == preferredId;
                var name = WindowsLabel(option.Name, 12, WindowsInk, true);
                var country = WindowsLabel(option.Details, 9, WindowsMuted);
                var check = WindowsLabel(selected ? "✓" : "", 14, WindowsGreen, true);
                string ping = FormatRoutePing(option);
                long? pingValue = GetRoutePing(option);
                // The ping colour scale applies only when a numeric ping exists. Otherwise the
                // text uses the muted colour.
                var pingLabel = WindowsLabel(ping, 10, pingValue.HasValue ? WindowsPingColor(pingValue.Value) : WindowsMuted, true);
                pingLabel.VerticalOptions = LayoutOptions.Center;
                // With empty ping text the accessible name is cleared, so screen readers do not
                // announce an empty "Пинг".
                AutomationProperties.SetName(pingLabel, ping.Length == 0 ? null : "Пинг " + ping);
                // The row has three columns: a 31-wide flag, a name and details column that takes
                // the remaining width, and an auto-sized column holding the ping and the check
                // mark.
                var row = new Grid { ColumnDefinitions = { new ColumnDefinition(31), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 11 };
                row.Add(new ContentView { Content = BuildWindowsFlag(option.Country), VerticalOptions = LayoutOptions.Center }, 0);
                row.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { name, country } }, 1);
                check.VerticalOptions = LayoutOptions.Center;
                row.Add(new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center, Children = { pingLabel, check } }, 2);
                // Selected rows get a green-tinted stroke and background. Unavailable rows are
                // dimmed to 45% opacity but are still listed.
                var border = new Border
                {
                    Padding = new Thickness(11, 8),
                    Stroke = selected ? WindowsGreen.WithAlpha(.35f) : Color.FromArgb("#16303F"),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 10 },
                    BackgroundColor = selected ? WindowsGreen.WithAlpha(.08f) : Color.FromArgb("#06131F"),
                    Opacity = option.Available ? 1 : .45,
                    Content = row
                };
                AutomationProperties.SetName(border, option.Available ? "Маршрут: " + option.Name : option.Name + " — недоступно");
                // Only available options get a tap recognizer, so an unavailable row can never
                // become preferredId.
                if (option.Available)
                {
                    var tap = new TapGestureRecognizer();
                    tap.Tapped += async (_, _) =>
                    {
                        // The choice is applied and shown before it is persisted, so the UI
                        // reflects it even if the later save throws. In that case only
                        // routeDetails reports the failure.
                        preferredId = option.Id;
                        UpdateSelectedRoute();
                        RenderRouteOptions();
                        page.RefreshWindowsPingIndicator();
                        await SetOptionsExpandedAsync(false);
                        if (settingsStore is null)
                        {
                            return;
                        }

                        try
                        {
                            await settingsStore.SetAsync(PreferredServerSettingKey, option.Id);
                        }
                        catch
                        {
                            routeDetails.Text = "Не удалось сохранить выбор маршрута";
                        }
                    };
                    border.GestureRecognizers.Add(tap);
                }
                optionsList.Children.Add(border);
            }
        }

        /// <summary>
        /// Loading runs before pinging, so pings are shown against the freshly validated preferred
        /// route.
        /// </summary>
        public async void Show(object? _, EventArgs __)
        {
            await LoadAsync();
            await PingRoutesAsync();
        }
    }
}
