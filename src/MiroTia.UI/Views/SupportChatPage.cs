/*
 * Shows one support conversation and keeps it current by polling the session every four seconds
 * while the page is visible. Appearing starts a repeating dispatcher timer and loads once, and
 * disappearing stops the timer. Refreshes share a busy flag, so timer ticks and sends don't
 * overlap. The list is rebuilt only when the last message id or the message count has changed.
 * Staff, identified by the profile role, also see the user's public id and a button that closes
 * the conversation and leaves the page.
 */
using MiroTia.UI.Services;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

/// <summary>One support conversation: its messages, refreshed while shown, a composer, and closing for staff.</summary>
public sealed class SupportChatPage : ContentPage
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);
    private readonly IAccountSession _session;
    private readonly SupportConversationView _conversation;
    private readonly VerticalStackLayout _messages = new() { Spacing = 8 };
    private readonly ScrollView _scroll;
    private readonly Entry _input = new() { Placeholder = "Сообщение", MaxLength = 2000 };
    private readonly Button _send = new() { Text = "Отправить" };
    private readonly Button _close = new() { Text = "Закрыть обращение", IsVisible = false };
    private readonly Label _status = new() { TextColor = Colors.LightGray };
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Both start at -1 so the first refresh always renders, even an empty list, whose last id is
    /// taken as 0.
    /// </summary>
    private long _lastRenderedId = -1;
    private int _lastRenderedCount = -1;
    /// <summary>
    /// Set while a refresh is in flight; a refresh that finds it set returns at once instead of
    /// waiting.
    /// </summary>
    private bool _busy;

    public SupportChatPage(IAccountSession session, SupportConversationView conversation)
    {
        _session = session;
        _conversation = conversation;
        Title = "Чат поддержки";
        AppThemePreferences.ApplyPageBackground(this);
        AppThemePreferences.ApplySecondaryText(_status);
        AppThemePreferences.ApplyPrimaryText(_input);

        _input.Completed += async (_, _) => await SendAsync();
        _send.Clicked += async (_, _) => await SendAsync();
        _close.Clicked += async (_, _) => await CloseConversationAsync();
        _scroll = new ScrollView { Content = _messages };

        var composer = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        composer.Add(_input, 0, 0);
        composer.Add(_send, 1, 0);
        var grid = new Grid
        {
            Padding = 16,
            RowSpacing = 10,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        grid.Add(_status, 0, 0);
        grid.Add(_close, 0, 1);
        grid.Add(_scroll, 0, 2);
        grid.Add(composer, 0, 3);
        Content = grid;
    }

    private bool IsStaff => _session.Profile?.Role is "Support" or "Admin";

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _close.IsVisible = IsStaff;
        _status.Text = IsStaff ? $"Пользователь {_conversation.PublicUserId}" : "Обычно отвечаем в течение часа.";
        // The timer is created once and reused when the page appears again after being hidden.
        _timer ??= CreateTimer();
        _timer.Start();
        await RefreshMessagesAsync();
    }

    protected override void OnDisappearing()
    {
        _timer?.Stop();
        base.OnDisappearing();
    }

    private IDispatcherTimer CreateTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = PollInterval;
        timer.IsRepeating = true;
        timer.Tick += async (_, _) => await RefreshMessagesAsync();
        return timer;
    }

    private async Task RefreshMessagesAsync()
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            // Any failure here is shown on the status line rather than thrown, and the busy flag
            // is released in finally, so the next tick simply tries again.
            var items = await _session.ListSupportMessagesAsync(_conversation.Id);
            var last = items.Count > 0 ? items[^1].Id : 0;
            // Detects changes by last id and count. After 3 messages ending at id 42, a poll that
            // again returns 3 messages ending at 42 leaves the list untouched.
            if (last == _lastRenderedId && items.Count == _lastRenderedCount)
                return;
            _lastRenderedId = last;
            _lastRenderedCount = items.Count;
            Render(items);
        }
        catch (Exception ex) { _status.Text = "Не удалось обновить чат: " + ex.Message; }
        finally { _busy = false; }
    }

    private void Render(IReadOnlyList<SupportMessageView> items)
    {
        _messages.Children.Clear();
        var staff = IsStaff;
        var own = _session.Profile?.Id;
        foreach (var message in items)
        {
            // For staff, any message whose sender is not the conversation's user counts as their
            // own, so a reply by another staff member also shows as "Вы". For a user, only
            // messages whose sender matches the profile id count, and none do when no profile is
            // loaded.
            var mine = staff ? message.SenderId != message.UserId : own.HasValue && message.SenderId == own.Value;
            var author = mine ? "Вы" : staff ? $"Пользователь {message.PublicUserId}" : "Поддержка";
            var header = new Label { Text = $"{author} · {message.CreatedAtUtc.ToLocalTime():dd.MM HH:mm}", FontSize = 11 };
            var text = new Label { Text = message.Text, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
            AppThemePreferences.ApplySecondaryText(header);
            AppThemePreferences.ApplyPrimaryText(text);
            var bubble = new Border
            {
                Padding = new Thickness(12, 8),
                MaximumWidthRequest = 520,
                HorizontalOptions = mine ? LayoutOptions.End : LayoutOptions.Start,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                Content = new VerticalStackLayout { Spacing = 2, Children = { header, text } }
            };
            AppThemePreferences.ApplyCardBackground(bubble);
            _messages.Children.Add(bubble);
        }

        // The scroll is posted through the dispatcher after a 30 ms delay, so it runs after the
        // rebuilt bubbles have been added. double.MaxValue asks for the far end of the list.
        Dispatcher.Dispatch(async () =>
        {
            await Task.Delay(30);
            await _scroll.ScrollToAsync(0, double.MaxValue, false);
        });
    }

    private async Task SendAsync()
    {
        var text = _input.Text?.Trim();
        // A disabled send button marks a send in progress, so pressing Enter and clicking together
        // sends only once. Blank or whitespace-only input sends nothing.
        if (string.IsNullOrEmpty(text) || !_send.IsEnabled)
            return;
        _send.IsEnabled = false;
        try
        {
            await _session.SendSupportMessageAsync(_conversation.Id, text);
            _input.Text = string.Empty;
            // Waits for an in-flight poll to finish, because a refresh started while busy would
            // return without fetching the new message.
            while (_busy)
                await Task.Delay(50);
            // Resetting the marker forces the following refresh to rebuild the list.
            _lastRenderedId = -1;
            await RefreshMessagesAsync();
        }
        catch (Exception ex) { _status.Text = "Сообщение не отправлено: " + ex.Message; }
        finally { _send.IsEnabled = true; }
    }

    private async Task CloseConversationAsync()
    {
        try
        {
            await _session.CloseSupportConversationAsync(_conversation.Id);
            await Navigation.PopAsync();
        }
        catch (Exception ex) { _status.Text = "Обращение не закрыто: " + ex.Message; }
    }
}
