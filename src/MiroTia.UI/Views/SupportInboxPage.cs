/*
 * Lists open support conversations for staff with the most recently updated first, reloading every
 * five seconds while shown and on the refresh button. Each reload first restores the session, so a
 * signed-out or non-staff account sees an access message and an empty list instead of a request
 * for conversations. A busy flag keeps timer ticks and button presses from running reloads side by
 * side. Tapping a card pushes the chat page for that conversation with the same session.
 */
using MiroTia.UI.Services;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

/// <summary>The staff queue of support conversations, refreshed while shown; a tap opens the chat.</summary>
public sealed class SupportInboxPage : ContentPage
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private readonly IAccountSession _session;
    private readonly VerticalStackLayout _rows = new() { Spacing = 10 };
    private readonly Label _status = new() { TextColor = Colors.LightGray };
    private IDispatcherTimer? _timer;
    private bool _busy;

    public SupportInboxPage(IAccountSession session)
    {
        _session = session;
        Title = "Очередь поддержки";
        AppThemePreferences.ApplyPageBackground(this);
        AppThemePreferences.ApplySecondaryText(_status);

        var refresh = new Button { Text = "Обновить", HorizontalOptions = LayoutOptions.Start };
        refresh.Clicked += async (_, _) => await ReloadAsync();
        var grid = new Grid
        {
            Padding = 16,
            RowSpacing = 10,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        grid.Add(_status, 0, 0);
        grid.Add(refresh, 0, 1);
        grid.Add(new ScrollView { Content = _rows }, 0, 2);
        Content = grid;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The timer is built once and then only started and stopped as the page appears and
        // disappears.
        _timer ??= CreateTimer();
        _timer.Start();
        await ReloadAsync();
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
        timer.Tick += async (_, _) => await ReloadAsync();
        return timer;
    }

    private async Task ReloadAsync()
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            // Re-reading the session keeps the role check current: a token that has expired or was
            // refused is forgotten and the profile becomes null, which fails the role test.
            await _session.RestoreAsync();
            if (_session.Profile?.Role is not ("Support" or "Admin"))
            {
                _status.Text = "Доступ только для поддержки и администратора.";
                _rows.Children.Clear();
                return;
            }

            var conversations = await _session.ListSupportConversationsAsync();
            _rows.Children.Clear();
            // Sorted newest first by UpdatedAtUtc, so a conversation with a fresh message rises to
            // the top on the next poll.
            foreach (var conversation in conversations.OrderByDescending(item => item.UpdatedAtUtc))
                _rows.Children.Add(CreateRow(conversation));
            // The count comes from the list just rendered, so the status matches the cards shown.
            _status.Text = conversations.Count == 0 ? "Открытых обращений нет." : $"Открытых обращений: {conversations.Count}.";
        }
        catch (Exception ex) { _status.Text = "Не удалось загрузить обращения: " + ex.Message; }
        finally { _busy = false; }
    }

    private View CreateRow(SupportConversationView conversation)
    {
        var title = new Label
        {
            Text = $"Пользователь {conversation.PublicUserId} · {conversation.UpdatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
            FontSize = 15
        };
        // A conversation without a last message shows a placeholder, and long text is cut after
        // two lines.
        var lastMessage = new Label
        {
            Text = conversation.LastMessage ?? "Обращение создано",
            FontSize = 12,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        AppThemePreferences.ApplyPrimaryText(title);
        AppThemePreferences.ApplySecondaryText(lastMessage);
        var card = new Border
        {
            Padding = 14,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = new VerticalStackLayout { Spacing = 4, Children = { title, lastMessage } }
        };
        AppThemePreferences.ApplyCardBackground(card);
        var tap = new TapGestureRecognizer();
        // Each card captures its own conversation. The chat page it opens polls on its own timer,
        // and this page's timer stops when the page disappears.
        tap.Tapped += async (_, _) => await Navigation.PushAsync(new SupportChatPage(_session, conversation));
        card.GestureRecognizers.Add(tap);
        return card;
    }
}
