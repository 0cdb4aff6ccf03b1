/*
 * A MAUI admin dashboard that loads a business summary and a dashboard summary from the account
 * session and shows them as metric tiles, a 30-day revenue list and a server-load list. The
 * constructor builds the layout once. Each load only clears and refills three containers (_tiles,
 * _revenue, _nodes) and updates the status label. LoadAsync runs when the page appears, when
 * Обновить is pressed, and on every tick of a one-minute dispatcher timer that OnAppearing starts
 * and OnDisappearing stops. LoadAsync catches exceptions and null results and writes them into the
 * status line instead of throwing.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using MiroTia.Accounts;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

public sealed class WindowsAdminPage : ContentPage
{
    /// <summary>
    /// Colour palette shared by the header, tiles, panels and helper labels, so one change restyles
    /// the whole page.
    /// </summary>
    private static readonly Color Back = Color.FromArgb("#04101C");
    private static readonly Color Tile = Color.FromArgb("#0A1C2B");
    private static readonly Color Line = Color.FromArgb("#16303F");
    private static readonly Color Ink = Color.FromArgb("#F2F7FA");
    private static readonly Color Muted = Color.FromArgb("#7D93A6");
    private static readonly Color Green = Color.FromArgb("#16E49A");
    /// <summary>
    /// Culture for number formatting, so group and decimal separators follow ru-RU conventions:
    /// 12345.5 with "#,0.##" becomes "12 345,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

    private readonly IAccountSession _session;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Tiles are fixed at 210 wide, so wrapping moves them to new rows as the window narrows
    /// instead of squeezing them.
    /// </summary>
    private readonly FlexLayout _tiles = new() { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start };
    private readonly VerticalStackLayout _revenue = new() { Spacing = 6 };
    private readonly VerticalStackLayout _nodes = new() { Spacing = 8 };
    private readonly Label _status = new() { FontSize = 11, TextColor = Muted };
    /// <summary>
    /// Optional callback for opening support; when it is null, the inbox button pushes its own
    /// SupportInboxPage.
    /// </summary>
    private readonly Func<Task>? _openSupport;
    /// <summary>
    /// Stays null until the first appearance, then the same timer is reused on every later
    /// appearance.
    /// </summary>
    private IDispatcherTimer? _timer;

    public WindowsAdminPage(IAccountSession session, IServiceProvider services, Func<Task>? openSupport = null)
    {
        _session = session;
        _openSupport = openSupport;
        _services = services;
        Title = "Админ-панель";
        BackgroundColor = Back;

        var back = new Label
        {
            Text = "\uE72B", FontFamily = "Segoe MDL2 Assets", FontSize = 14, TextColor = Muted,
            VerticalOptions = LayoutOptions.Center, Padding = new Thickness(0, 4, 10, 4),
        };
        AutomationProperties.SetName(back, "Назад");
        var backTap = new TapGestureRecognizer();
        backTap.Tapped += async (_, _) => await Navigation.PopAsync();
        back.GestureRecognizers.Add(backTap);

        var refresh = new Button { Text = "Обновить", BackgroundColor = Tile, TextColor = Ink, BorderColor = Line, BorderWidth = 1, CornerRadius = 10, FontSize = 12, Padding = new Thickness(14, 6) };
        refresh.Clicked += async (_, _) => await LoadAsync();
        var inbox = new Button { Text = "Обращения", BackgroundColor = Green, TextColor = Color.FromArgb("#03140E"), CornerRadius = 10, FontSize = 12, Padding = new Thickness(14, 6) };
        // With a callback, this page pops itself before running it, so the callback runs after the
        // admin page has left the navigation stack.
        inbox.Clicked += async (_, _) =>
        {
            if (_openSupport is null)
            {
                await Navigation.PushAsync(new SupportInboxPage(_session));
                return;
            }
            await Navigation.PopAsync();
            await _openSupport();
        };

        // Header columns are back icon, title with status (takes the spare width), inbox button
        // and refresh button.
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(back, 0, 0);
        header.Add(new VerticalStackLayout { Spacing = 2, Children =
        {
            new Label { Text = "Админ-панель", FontSize = 21, FontAttributes = FontAttributes.Bold, TextColor = Ink },
            _status,
        } }, 1, 0);
        header.Add(inbox, 2, 0);
        header.Add(refresh, 3, 0);

        // Two equal Star columns give the revenue and server panels half the width each.
        var panels = new Grid { ColumnSpacing = 14 };
        panels.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        panels.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        panels.Add(Panel("Оплаты за 30 дней", _revenue), 0, 0);
        panels.Add(Panel("Нагрузка серверов", _nodes), 1, 0);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(28, 22),
                Spacing = 16,
                Children = { header, _tiles, panels },
            },
        };
    }

    /// <summary>
    /// An override has to be async void here; LoadAsync catches its own exceptions, so nothing
    /// escapes from this await.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The timer is started before the first load, so minute refreshes are scheduled even while
        // that load is still running.
        _timer ??= CreateTimer();
        _timer.Start();
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops background refreshes while the page is hidden; OnAppearing starts the same timer
        // again.
        _timer?.Stop();
    }

    private IDispatcherTimer CreateTimer()
    {
        // A dispatcher timer ticks on the UI thread, so LoadAsync can update labels and layouts
        // directly.
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMinutes(1);
        timer.Tick += async (_, _) => await LoadAsync();
        return timer;
    }

    private async Task LoadAsync()
    {
        try
        {
            _status.Text = "Обновляем…";
            // Both requests start before either is awaited, so they run at the same time and the
            // wait is about the slower of the two.
            var businessTask = _session.GetAdminBusinessAsync();
            var dashboardTask = _session.GetAdminDashboardAsync();
            var business = await businessTask;
            var dashboard = await dashboardTask;
            // A null from either call means the admin data is unavailable; the old tiles stay on
            // screen and only the status changes.
            if (business is null || dashboard is null)
            {
                _status.Text = "Админ-панель недоступна в этой сборке.";
                return;
            }
            Render(business, dashboard);
            _status.Text = $"Обновлено {DateTime.Now:HH:mm:ss} · обновляется каждую минуту";
        }
        catch (Exception error)
        {
            _status.Text = "Не удалось загрузить данные: " + error.Message;
        }
    }

    private void Render(AdminBusinessSummary business, AdminDashboard dashboard)
    {
        // Each container is cleared before refilling, so repeated loads replace rows instead of
        // adding duplicates.
        _tiles.Children.Clear();
        AddTile("Сейчас в VPN", business.VpnOnline.ToString(Ru), "устройства онлайн");
        AddTile("Активные подписки", business.ActiveSubscriptions.ToString(Ru), $"{business.ExpiringIn3Days} истекают за 3 дня");
        AddTile("Аккаунты", dashboard.TotalAccounts.ToString(Ru), $"+{business.NewAccounts7d} за 7 дней");
        AddTile("В приложении", business.SignedInAccounts.ToString(Ru), "аккаунтов с активным входом");
        AddTile("Обращения", dashboard.OpenConversations.ToString(Ru), "открыты в поддержке");
        AddTile("Заявки на тариф", dashboard.PendingSubscriptionRequests.ToString(Ru), "ждут решения");
        // Pair values are shown as "current / total", for example "3 / 10" for three running
        // trials out of ten.
        AddTile("Пробные периоды", $"{business.TrialsActive} / {business.TrialsTotal}", "идут сейчас / всего");
        AddTile("Приглашения", $"{business.ReferralsRewarded} / {business.ReferralsInvited}", "оплатили / приглашено");

        _revenue.Children.Clear();
        // An empty list shows only this placeholder, because the foreach below then adds nothing.
        if (business.Revenue30d.Count == 0)
            _revenue.Add(Text("Оплат за 30 дней нет.", 12, Muted));
        foreach (var currency in business.Revenue30d)
        {
            // The XTR currency code is shown as Telegram Stars; every other code is shown as it
            // is.
            var label = currency.Currency == "XTR" ? "Telegram Stars" : currency.Currency;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(new VerticalStackLayout { Spacing = 1, Children = { Text(label, 12, Ink, true), Text($"{currency.Payments} оплат · за сутки {currency.PaymentsLast24h}", 10, Muted) } }, 0, 0);
            row.Add(Text(currency.Amount.ToString("#,0.##", Ru), 16, Green, true), 1, 0);
            _revenue.Add(row);
        }

        _nodes.Children.Clear();
        if (business.Nodes.Count == 0)
            _nodes.Add(Text("Серверы не зарегистрированы.", 12, Muted));
        foreach (var node in business.Nodes)
        {
            // A node counts as online only if it has a heartbeat less than 10 minutes old; one
            // from 12 minutes ago marks it offline and turns its count and status text red.
            var online = node.LastHeartbeatUtc is { } heartbeat && DateTimeOffset.UtcNow - heartbeat < TimeSpan.FromMinutes(10);
            // Peer load as a fraction; MaxPeers of zero or less gives 0 instead of dividing. For
            // example, 90/100 = 0.9 is above 0.85, so the bar turns red.
            var load = node.MaxPeers > 0 ? (double)node.OnlinePeers / node.MaxPeers : 0;
            var seen = node.LastHeartbeatUtc is { } seenAt ? $"сигнал {seenAt.ToLocalTime():HH:mm}" : "нет сигнала";
            // Bandwidth text is left out unless CapacityMbps is positive; egress is rounded, so
            // 412.6 of 1000 shows as "413 из 1000 Мбит/с".
            var capacity = node.CapacityMbps > 0 ? $" · {Math.Round(node.EgressMbps)} из {node.CapacityMbps} Мбит/с" : "";
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            top.Add(Text(node.Id + " · " + node.Country, 12, Ink, true), 0, 0);
            top.Add(Text($"{node.OnlinePeers}/{node.MaxPeers}", 12, online ? Green : Color.FromArgb("#FF6B6B"), true), 1, 0);
            _nodes.Add(new VerticalStackLayout { Spacing = 4, Children =
            {
                top,
                new ProgressBar { Progress = Math.Clamp(load, 0, 1), ProgressColor = load > 0.85 ? Color.FromArgb("#FF6B6B") : Green, HeightRequest = 6 },
                Text(node.State + " · " + seen + capacity, 10, online ? Muted : Color.FromArgb("#FF6B6B")),
            } });
        }
    }

    /// <summary>
    /// Adds one fixed-width metric card to the wrapping tile area; Render calls it once per metric
    /// after clearing the tiles.
    /// </summary>
    private void AddTile(string caption, string value, string note)
    {
        _tiles.Children.Add(new Border
        {
            WidthRequest = 210,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(14, 12),
            BackgroundColor = Tile,
            StrokeThickness = 1,
            Stroke = Line,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = new VerticalStackLayout { Spacing = 3, Children =
            {
                Text(caption, 10, Muted),
                Text(value, 22, Ink, true),
                Text(note, 10, Muted),
            } },
        });
    }

    /// <summary>
    /// Wraps content in a titled rounded card; used once each for the revenue and server panels.
    /// </summary>
    private static View Panel(string title, View content) =>
        new Border
        {
            BackgroundColor = Tile, Padding = new Thickness(16, 14), StrokeThickness = 1, Stroke = Line,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = new VerticalStackLayout { Spacing = 12, Children = { Text(title, 14, Ink, true), content } },
        };

    /// <summary>
    /// Label factory used for all text on the page; word wrap lets long node ids or status lines
    /// break instead of being cut off.
    /// </summary>
    private static Label Text(string text, double size, Color color, bool bold = false) =>
        new() { Text = text, FontSize = size, TextColor = color, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, LineBreakMode = LineBreakMode.WordWrap };
}
