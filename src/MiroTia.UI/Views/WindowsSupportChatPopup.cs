/*
 * Builds a floating support chat panel that either lets a signed-in user talk in their own support
 * conversation or lets staff browse open conversations and answer them. Opening the panel animates
 * it in, loads the session through the account service, and starts a repeating timer that
 * refreshes either the queue or the current thread. A shared _busy flag keeps loads and refreshes
 * from overlapping: refreshes return early while it is set, and sending or opening a thread waits
 * for it to clear. _lastRenderedId and _lastRenderedCount skip redrawing when a poll returns
 * nothing new, and setting them to -1 forces the next redraw.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

public sealed class WindowsSupportChatPopup : Microsoft.Maui.Controls.Border
{
    private readonly IAccountSession _session;
    private readonly Func<Task> _openAccount;
    private readonly Microsoft.Maui.Controls.VerticalStackLayout _messages = new() { Spacing = 6, Padding = new Microsoft.Maui.Thickness(10, 12) };
    private readonly Microsoft.Maui.Controls.ScrollView _scroll;
    private readonly Microsoft.Maui.Controls.Entry _input;
    private readonly Microsoft.Maui.Controls.Border _send;
    private readonly Microsoft.Maui.Controls.Label _status;
    private readonly Microsoft.Maui.Controls.Label _title;
    private readonly Microsoft.Maui.Controls.Label _back;
    private readonly Microsoft.Maui.Controls.Label _resolve;
    private readonly Microsoft.Maui.Controls.Grid _inputBar;
    private readonly Microsoft.Maui.Controls.VerticalStackLayout _list = new() { Spacing = 0 };
    /// <summary>
    /// Maps a conversation id to the moment staff last viewed it. It is kept only in memory and is
    /// read by QueueRow to decide which queue rows are marked unread.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _seen = [];
    /// <summary>
    /// True when the profile role is Support or Admin. Staff see a queue of conversations instead
    /// of a single conversation of their own.
    /// </summary>
    private bool _staff;
    /// <summary>
    /// The conversation currently shown. Null means no thread is open: for staff that means the
    /// queue is showing, and for users it means loading has not yet succeeded.
    /// </summary>
    private SupportConversationView? _conversation;
    /// <summary>
    /// Set to -1 as a marker that matches no real list, so the next refresh always redraws.
    /// </summary>
    private long _lastRenderedId = -1;
    private int _lastRenderedCount = -1;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _timer;
    /// <summary>
    /// Set while a load or refresh is awaiting the service. It is checked by the refresh methods
    /// and waited on by SendAsync and OpenThreadAsync.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Blocks a second send while one is in flight, because both the Enter key and the send button
    /// call SendAsync.
    /// </summary>
    private bool _sending;

    public WindowsSupportChatPopup(IAccountSession session, Func<Task> openAccount)
    {
        _session = session;
        _openAccount = openAccount;
        // The panel starts hidden and fully transparent, and its anchor sits at the bottom-right
        // corner, so ShowAsync and HideAsync scale it from that corner.
        WidthRequest = 360;
        HeightRequest = 520;
        Padding = 0;
        StrokeThickness = 1;
        Stroke = Color.FromArgb("#24384A");
        StrokeShape = new RoundRectangle { CornerRadius = 16 };
        BackgroundColor = Panel;
        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End;
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End;
        Margin = new Microsoft.Maui.Thickness(0, 0, 24, 72);
        IsVisible = false;
        Opacity = 0;
        AnchorX = 1; AnchorY = 1;
        Shadow = new Microsoft.Maui.Controls.Shadow { Brush = new Microsoft.Maui.Controls.SolidColorBrush(Colors.Black), Opacity = 0.45f, Radius = 24, Offset = new Point(0, 8) };
        AutomationId = "SupportChatPopup";
        var art = new Microsoft.Maui.Controls.Border
        {
            WidthRequest = 38,
            HeightRequest = 38,
            StrokeThickness = 0,
            StrokeShape = new Ellipse(),
            BackgroundColor = Color.FromArgb("#0F3B30"),
            Content = new Microsoft.Maui.Controls.Label
            {
                Text = "P", FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = Accent,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center
            }
        };
        _status = new Microsoft.Maui.Controls.Label { Text = "поддержка Torterel VPN", FontSize = 11, TextColor = Muted };
        _title = new Microsoft.Maui.Controls.Label { Text = "Поддержка Torterel", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Ink };
        var titles = new Microsoft.Maui.Controls.VerticalStackLayout
        {
            Spacing = 1, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Children = { _title, _status }
        };
        // The back and resolve buttons stay hidden until staff open a thread.
        _back = IconButton("\uE72B", "К списку обращений", () => ShowQueueAsync());
        _back.IsVisible = false;
        _resolve = IconButton("\uE73E", "Закрыть обращение", () => ResolveAsync());
        _resolve.IsVisible = false;
        var close = IconButton("\uE711", "Закрыть чат поддержки", async () => await HideAsync());
        // The header columns, from left to right, hold the back button, avatar, titles, resolve
        // button and close button. Only the titles column stretches.
        var header = new Microsoft.Maui.Controls.Grid
        {
            Padding = new Microsoft.Maui.Thickness(14, 10, 8, 10), ColumnSpacing = 11, BackgroundColor = HeaderBack,
            ColumnDefinitions = [new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)]
        };
        header.Add(_back, 0, 0);
        header.Add(art, 1, 0);
        header.Add(titles, 2, 0);
        header.Add(_resolve, 3, 0);
        header.Add(close, 4, 0);
        // The scroll view's content is swapped between _messages for a thread and _list for the
        // staff queue.
        _scroll = new Microsoft.Maui.Controls.ScrollView
        {
            BackgroundColor = Panel,
            Content = _messages
        };
        // MaxLength limits a message to 2000 characters before it reaches the service.
        _input = new Microsoft.Maui.Controls.Entry
        {
            Placeholder = "Сообщение",
            PlaceholderColor = Muted,
            TextColor = Ink,
            FontSize = 13,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            MaxLength = 2000
        };
        // Pressing Enter and tapping the send circle both go to SendAsync, and the _sending flag
        // stops them from sending twice.
        _input.Completed += async (_, _) => await SendAsync();
        _send = new Microsoft.Maui.Controls.Border
        {
            WidthRequest = 36, HeightRequest = 36, StrokeThickness = 0, StrokeShape = new Ellipse(),
            BackgroundColor = Accent, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Content = new Microsoft.Maui.Controls.Label
            {
                Text = "\uE724",
                FontFamily = "Segoe MDL2 Assets", FontSize = 15, TextColor = Color.FromArgb("#03140E"),
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center
            }
        };
        Microsoft.Maui.Controls.AutomationProperties.SetName(_send, "Отправить сообщение");
        var send = new Microsoft.Maui.Controls.TapGestureRecognizer();
        send.Tapped += async (_, _) => await SendAsync();
        _send.GestureRecognizers.Add(send);
        var inputBar = new Microsoft.Maui.Controls.Grid
        {
            Padding = new Microsoft.Maui.Thickness(14, 8, 8, 8),
            ColumnSpacing = 8, BackgroundColor = HeaderBack,
            ColumnDefinitions = [new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)]
        };
        // Kept in a field so the queue view can hide the composer and the thread view can show it
        // again.
        _inputBar = inputBar;
        inputBar.Add(_input, 0, 0);
        inputBar.Add(_send, 1, 0);
        var body = new Microsoft.Maui.Controls.Grid
        {
            RowDefinitions = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto)]
        };
        body.Add(header, 0, 0);
        body.Add(_scroll, 0, 1);
        body.Add(inputBar, 0, 2);
        Content = body;
    }
    public bool IsOpen { get; private set; }

    public Task ToggleAsync() => IsOpen ? HideAsync() : ShowAsync();

    public async Task ShowAsync()
    {
        if (IsOpen)
        {
            return;
        }

        // IsOpen is set before the animation runs, so a toggle during the animation goes to
        // HideAsync and not to a second show.
        IsOpen = true;
        // Stops any scale animation still running from HideAsync before resetting the start pose.
        this.AbortAnimation("ScaleTo");
        Scale = 0.86;
        TranslationY = 14;
        IsVisible = true;
        await Task.WhenAll(
            this.FadeTo(1, 200, Easing.CubicOut),
            this.ScaleTo(1, 240, Easing.CubicOut),
            this.TranslateTo(0, 0, 240, Easing.CubicOut));
        await LoadAsync();
        // HideAsync may have run while LoadAsync was awaiting. In that case the timer is not
        // started.
        if (!IsOpen)
        {
            return;
        }
        // The timer is created once and then reused, stopped and restarted across opens.
        _timer ??= CreateTimer();
        _timer.Start();
    }

    public async Task HideAsync()
    {
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        _timer?.Stop();
        await Task.WhenAll(
            this.FadeTo(0, 160, Easing.CubicIn),
            this.ScaleTo(0.9, 160, Easing.CubicIn),
            this.TranslateTo(0, 10, 160, Easing.CubicIn));
        // ShowAsync may have reopened the panel during the fade-out. The panel is hidden only if
        // it is still closed afterward.
        if (!IsOpen)
        {
            IsVisible = false;
        }
    }
    /// <summary>
    /// Builds a tappable icon label with an accessibility name. The tap awaits the given action.
    /// </summary>
    private static Microsoft.Maui.Controls.Label IconButton(string glyph, string name, Func<Task> action)
    {
        var label = new Microsoft.Maui.Controls.Label
        {
            Text = glyph,
            FontFamily = "Segoe MDL2 Assets", FontSize = 13, TextColor = Muted, Padding = new Microsoft.Maui.Thickness(8),
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
        };
        Microsoft.Maui.Controls.AutomationProperties.SetName(label, name);
        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        tap.Tapped += async (_, _) => await action();
        label.GestureRecognizers.Add(tap);
        return label;
    }

    private Microsoft.Maui.Dispatching.IDispatcherTimer CreateTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = PollInterval;
        timer.IsRepeating = true;
        // On each tick, staff with no open thread reload the queue, and everyone else reloads the
        // current thread. Both refreshes return immediately if _busy is set or the panel is
        // closed.
        timer.Tick += async (_, _) =>
        {
            if (_staff && _conversation == null)
            {
                await RefreshQueueAsync();
                return;
            }

            await RefreshMessagesAsync();
        };
        return timer;
    }

    private async Task LoadAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            // The session is restored before the auth check, so a signed-in user is recognized
            // when the panel opens.
            await _session.RestoreAsync();

            if (!_session.IsAuthenticated || _session.Profile == null)
            {
                _conversation = null;
                ShowSignIn();
                return;
            }

            // The role check is repeated on every load, so staff status follows the current
            // profile.
            _staff = _session.Profile.Role is "Support" or "Admin";
            if (_staff)
            {
                // Cleared early because ShowQueueAsync and RefreshMessagesAsync both return
                // without doing anything while _busy is set. The finally block clears it again
                // afterward.
                _busy = false;
                if (_conversation == null)
                {
                    await ShowQueueAsync();
                    return;
                }

                // Reopening the panel keeps the thread staff had open and only refreshes its
                // messages.
                await RefreshMessagesAsync();
                return;
            }
            else
            {
                SetComposerEnabled(true);
                // Users get their single support conversation from the service. The render markers
                // are reset so the first refresh draws it even when empty.
                _conversation = await _session.OpenSupportConversationAsync();
                _status.Text = "обычно отвечаем в течение часа";
                _lastRenderedId = -1;
                _lastRenderedCount = -1;
            }
        }
        catch (Exception ex)
        {
            // Load errors replace the message area with a notice bubble and skip the refresh
            // below.
            ShowNotice($"Не удалось открыть чат: {ex.Message}");
            return;
        }
        finally
        {
            _busy = false;
        }

        // This runs outside the try block, after finally has cleared _busy, because otherwise the
        // refresh would see _busy still set and return.
        await RefreshMessagesAsync();
    }
    private async Task RefreshMessagesAsync()
    {
        if (_busy || _conversation == null || !IsOpen)
        {
            return;
        }

        _busy = true;
        try
        {
            var items = await _session.ListSupportMessagesAsync(_conversation.Id);
            // Change detection uses the last message id plus the count. For example, a poll
            // returning 5 messages ending in id 42, after a render of 5 ending in 42, returns
            // without redrawing. An empty list gives id 0 with count 0.
            var last = items.Count > 0 ? items[^1].Id : 0;
            if (last == _lastRenderedId && items.Count == _lastRenderedCount)
            {
                return;
            }

            _lastRenderedId = last;
            _lastRenderedCount = items.Count;
            Render(items);
        }
        catch
        {
        }
        finally
        {
            _busy = false;
        }
    }

    private void Render(IReadOnlyList<SupportMessageView> items)
    {
        _messages.Children.Clear();
        // Only users see the fixed greeting bubble above the history, and it is rebuilt on every
        // render.
        if (!_staff)
        {
            _messages.Children.Add(Bubble("Здравствуйте! Опишите, что случилось, — ответим здесь. Сообщения также видит команда поддержки в Telegram.",
                DateTimeOffset.Now, false, "Поддержка Torterel"));
        }

        DateOnly? day = null;
        var own = _session.Profile?.Id;
        foreach (var message in items)
        {
            var local = message.CreatedAtUtc.ToLocalTime();
            var theDay = DateOnly.FromDateTime(local.DateTime);
            // A day chip is inserted whenever a message's local date differs from the previous
            // one. Messages from two days therefore get two chips, assuming the list is in date
            // order.
            if (day != theDay)
            {
                day = theDay;
                _messages.Children.Add(DayChip(theDay));
            }

            // For users, a message is their own when its sender is their profile id. For staff,
            // any message not sent by the conversation's user counts as their own, including
            // replies from other staff.
            var mine = !_staff ? own.HasValue && message.SenderId == own.Value : message.SenderId != message.UserId;
            var author = mine ? null : _staff ? $"Пользователь {message.PublicUserId}" : "Поддержка";
            _messages.Children.Add(Bubble(message.Text, local, mine, author));
        }

        // Scrolling to the bottom is queued on the dispatcher after a short delay, so it runs
        // after the new children have been added rather than inside the render.
        Dispatcher.Dispatch(async () =>
        {
            await Task.Delay(30);
            await _scroll.ScrollToAsync(0, double.MaxValue, false);
        });
    }

    private static Microsoft.Maui.Controls.View DayChip(DateOnly day)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Shows Сегодня for today and Вчера for yesterday. Older dates use the Russian
        // day-and-month format, for example 5 марта.
        var text = day == today ? "Сегодня" : day == today.AddDays(-1) ? "Вчера" : day.ToString("d MMMM", new CultureInfo("ru-RU"));
        return new Microsoft.Maui.Controls.Border
        {
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Padding = new Microsoft.Maui.Thickness(10, 3),
            Margin = new Microsoft.Maui.Thickness(0, 6),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Color.FromArgb("#1E2C3A"),
            Content = new Microsoft.Maui.Controls.Label { Text = text, FontSize = 11, TextColor = Ink }
        };
    }

    private static Microsoft.Maui.Controls.View Bubble(string text, DateTimeOffset time, bool mine, string? author)
    {
        var content = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2 };
        // A null author means the bubble is the viewer's own, so no author line is drawn.
        if (author != null)
        {
            content.Add(new Microsoft.Maui.Controls.Label
            {
                Text = author, FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#64B5EF")
            });
        }

        content.Add(new Microsoft.Maui.Controls.Label { Text = text, FontSize = 13, TextColor = Ink, LineBreakMode = LineBreakMode.WordWrap });
        content.Add(new Microsoft.Maui.Controls.Label
        {
            Text = time.ToString("HH:mm"), FontSize = 10,
            TextColor = mine ? Color.FromArgb("#7DA8D3") : Muted,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End
        });
        return new Microsoft.Maui.Controls.Border
        {
            Padding = new Microsoft.Maui.Thickness(10, 6, 10, 5),
            MaximumWidthRequest = 270,
            HorizontalOptions = mine ? Microsoft.Maui.Controls.LayoutOptions.End : Microsoft.Maui.Controls.LayoutOptions.Start,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = mine ? new Microsoft.Maui.CornerRadius(14, 14, 14, 4) : new Microsoft.Maui.CornerRadius(14, 14, 4, 14)
            },
            BackgroundColor = mine ? Outgoing : Incoming,
            Content = content
        };
    }

    private async Task SendAsync()
    {
        var text = _input.Text?.Trim();
        // A null, empty or whitespace-only entry is ignored, because Trim turns whitespace into an
        // empty string.
        if (string.IsNullOrEmpty(text) || _sending)
        {
            return;
        }

        // With no thread open, a load is attempted first. For users this opens their conversation.
        // For staff it shows the queue, _conversation stays null, and the send is dropped.
        if (_conversation == null)
        {
            await LoadAsync();
            if (_conversation == null)
            {
                return;
            }
        }

        _sending = true;
        _send.Opacity = 0.5;
        try
        {
            // The press animation finishes before the network call, so the button bounces even
            // when the send fails.
            await _send.ScaleTo(0.88, 70, Easing.CubicOut);
            await _send.ScaleTo(1, 160, Easing.SpringOut);
            await _session.RestoreAsync();
            await _session.SendSupportMessageAsync(_conversation.Id, text);
            // The input is cleared only after the service accepts the message. A failure keeps the
            // text so it can be retried.
            _input.Text = string.Empty;
            if (_staff)
            {
                // Staff replies stamp the conversation as seen now, so the queue compares the
                // conversation's later update time against this moment.
                _seen[_conversation.Id] = DateTimeOffset.UtcNow;
            }

            // Waits out any poll in progress, because RefreshMessagesAsync would otherwise see
            // _busy and return without showing the new message.
            while (_busy)
            {
                await Task.Delay(50);
            }

            // Forces a redraw even if the id and count would match.
            _lastRenderedId = -1;
            await RefreshMessagesAsync();
        }
        catch (Exception ex)
        {
            // The error is shown in the status line, and the draft stays in the input.
            _status.Text = "не отправлено: " + ex.Message;
        }
        finally
        {
            _sending = false;
            _send.Opacity = 1;
        }
    }

    private async Task ShowQueueAsync()
    {
        // Clearing _conversation switches the timer to queue refreshes and lets RefreshQueueAsync
        // pass its guard.
        _conversation = null;
        _back.IsVisible = false;
        _resolve.IsVisible = false;
        _inputBar.IsVisible = false;
        _title.Text = "Обращения";
        _status.Text = "загружаем…";
        _scroll.Content = _list;
        await RefreshQueueAsync();
    }

    private async Task RefreshQueueAsync()
    {
        // This returns when a thread is open, so a late tick cannot replace a conversation with
        // the list.
        if (_busy || !IsOpen || _conversation != null)
        {
            return;
        }

        _busy = true;
        try
        {
            var items = await _session.ListSupportConversationsAsync();
            // Checked again after the await so that a thread set in the meantime is not covered by
            // the queue.
            if (_conversation != null)
            {
                return;
            }

            _list.Children.Clear();
            // Newest activity comes first. The empty-queue label is added only when the service
            // returned nothing.
            foreach (var conversation in items.OrderByDescending(c => c.UpdatedAtUtc))
            {
                _list.Add(QueueRow(conversation));
            }

            if (items.Count == 0)
            {
                _list.Add(new Microsoft.Maui.Controls.Label
                {
                    Text = "Открытых обращений нет.", FontSize = 12, TextColor = Muted,
                    HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                    Margin = new Microsoft.Maui.Thickness(0, 40)
                });
            }

            _status.Text = items.Count == 0 ? "очередь пуста" : $"открыто: {items.Count}";
        }
        catch (Exception ex)
        {
            _status.Text = "не удалось обновить: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private Microsoft.Maui.Controls.View QueueRow(SupportConversationView item)
    {
        // A row is unread when staff never opened it in this session, or when it changed after the
        // stored time. For example, seen at 10:00 and updated at 10:05 means unread.
        var unread = !_seen.TryGetValue(item.Id, out var seenAt) || item.UpdatedAtUtc > seenAt;
        var local = item.UpdatedAtUtc.ToLocalTime();
        // Shows the time of day for updates made today and day.month for older ones, both in local
        // time.
        var time = local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd.MM");
        var avatar = new Microsoft.Maui.Controls.Border
        {
            WidthRequest = 40,
            HeightRequest = 40,
            StrokeThickness = 0,
            StrokeShape = new Ellipse(),
            BackgroundColor = Outgoing,
            Content = new Microsoft.Maui.Controls.Label
            {
                Text = (item.PublicUserId % 100).ToString("00"), FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Ink,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center
            }
        };
        var top = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions = [new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)]
        };
        top.Add(new Microsoft.Maui.Controls.Label
        {
            Text = $"Пользователь {item.PublicUserId}", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Ink,
            LineBreakMode = LineBreakMode.TailTruncation
        }, 0, 0);
        top.Add(new Microsoft.Maui.Controls.Label { Text = time, FontSize = 11, TextColor = unread ? Accent : Muted }, 1, 0);
        var bottom = new Microsoft.Maui.Controls.Grid
        {
            ColumnSpacing = 6,
            ColumnDefinitions = [new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)]
        };
        bottom.Add(new Microsoft.Maui.Controls.Label
        {
            Text = item.LastMessage ?? "Обращение создано", FontSize = 12, TextColor = Muted, MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation
        }, 0, 0);
        if (unread)
        {
            bottom.Add(new Microsoft.Maui.Controls.Border
            {
                WidthRequest = 9, HeightRequest = 9, StrokeThickness = 0, StrokeShape = new Ellipse(),
                BackgroundColor = Accent, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
            }, 1, 0);
        }

        var row = new Microsoft.Maui.Controls.Grid
        {
            Padding = new Microsoft.Maui.Thickness(12, 9),
            ColumnSpacing = 11, BackgroundColor = Colors.Transparent,
            ColumnDefinitions = [new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)]
        };
        row.Add(avatar, 0, 0);
        row.Add(new Microsoft.Maui.Controls.VerticalStackLayout
        {
            Spacing = 3, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Children = { top, bottom }
        }, 1, 0);
        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        // Tapping a row opens that conversation. Pointer enter and exit highlight the row on
        // hover.
        tap.Tapped += async (_, _) => await OpenThreadAsync(item);
        row.GestureRecognizers.Add(tap);
        var pointer = new Microsoft.Maui.Controls.PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) => row.BackgroundColor = HeaderBack;
        pointer.PointerExited += (_, _) => row.BackgroundColor = Colors.Transparent;
        row.GestureRecognizers.Add(pointer);
        return row;
    }

    private async Task OpenThreadAsync(SupportConversationView item)
    {
        // Waits for any queue refresh to finish, so it cannot redraw the list after the thread is
        // shown.
        while (_busy)
        {
            await Task.Delay(30);
        }

        // Records the conversation's own update time as seen, so the row shows as read until a
        // newer update arrives.
        _seen[item.Id] = item.UpdatedAtUtc;
        _conversation = item;
        _title.Text = $"Пользователь {item.PublicUserId}";
        _status.Text = "обращение открыто";
        _back.IsVisible = true;
        _resolve.IsVisible = true;
        _inputBar.IsVisible = true;
        SetComposerEnabled(true);
        _messages.Children.Clear();
        _scroll.Content = _messages;
        // The markers are reset so the first refresh draws this thread even if the previous thread
        // had the same last id and count.
        _lastRenderedId = -1;
        _lastRenderedCount = -1;
        await RefreshMessagesAsync();
        _input.Focus();
    }

    private async Task ResolveAsync()
    {
        // Captured into a local so the id used stays fixed even if _conversation changes during
        // the await.
        var conversation = _conversation;
        if (conversation == null)
        {
            return;
        }

        try
        {
            await _session.CloseSupportConversationAsync(conversation.Id);
            // Returns to the queue only after the service confirms the close. On failure the
            // thread stays open and the status line shows the error.
            await ShowQueueAsync();
        }
        catch (Exception ex)
        {
            _status.Text = "не закрыто: " + ex.Message;
        }
    }

    private void ShowSignIn()
    {
        // The composer stays visible but disabled, and _staff is cleared so rendering and timer
        // ticks take the user path.
        SetComposerEnabled(false);
        _staff = false;
        _back.IsVisible = _resolve.IsVisible = false;
        _inputBar.IsVisible = true;
        _title.Text = "Поддержка Torterel";
        _scroll.Content = _messages;
        _status.Text = "нужен вход в аккаунт";
        _messages.Children.Clear();
        _messages.Children.Add(Bubble("Чтобы написать в поддержку, войдите в аккаунт Torterel.", DateTimeOffset.Now, false, "Поддержка Torterel"));
        var signIn = new Microsoft.Maui.Controls.Button
        {
            Text = "Войти",
            BackgroundColor = Accent,
            TextColor = Color.FromArgb("#03140E"),
            CornerRadius = 10,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
            Margin = new Microsoft.Maui.Thickness(0, 6, 0, 0)
        };
        signIn.Clicked += async (_, _) =>
        {
            // The panel closes before the account flow opens.
            await HideAsync();
            await _openAccount();
        };
        _messages.Children.Add(signIn);
    }

    /// <summary>
    /// Replaces the message area with a single bubble, leaving the header and composer unchanged.
    /// </summary>
    private void ShowNotice(string text)
    {
        _messages.Children.Clear();
        _messages.Children.Add(Bubble(text, DateTimeOffset.Now, false, "Поддержка Torterel"));
    }

    private void SetComposerEnabled(bool enabled)
    {
        _input.IsEnabled = enabled;
        _send.IsEnabled = enabled;
        // A disabled composer dims the send circle to half opacity. SendAsync also uses half
        // opacity while a send is in flight.
        _send.Opacity = enabled ? 1 : 0.5;
    }

    private static readonly Color Panel = Color.FromArgb("#0E1621");
    private static readonly Color HeaderBack = Color.FromArgb("#17212B");
    private static readonly Color Incoming = Color.FromArgb("#182533");
    private static readonly Color Outgoing = Color.FromArgb("#2B5278");
    private static readonly Color Ink = Color.FromArgb("#F5F5F5");
    private static readonly Color Muted = Color.FromArgb("#7F91A4");
    private static readonly Color Accent = Color.FromArgb("#16E49A");
    /// <summary>
    /// The interval for the refresh timer. Each tick reloads the queue or the thread.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);
}
