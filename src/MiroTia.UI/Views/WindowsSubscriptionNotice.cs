/*
 * Shows a centered subscription reminder pill, refreshed by callers through RefreshAsync.
 * RefreshAsync restores the account session, picks a trial-ending or a paid-expiry message, fills
 * the three labels and fades the pill in or out. The chosen kind is kept in _kind. The close
 * button stamps that kind into Preferences with today's local date, and PayAsync reads it to word
 * its follow-up hint. Tapping the action button asks the session for a Telegram payment link and
 * opens it.
 */
using MiroTia.Accounts;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

/// <summary>
/// Напоминание о подписке под шапкой: триал заканчивается / подписка истечёт.
/// Пилюля по центру, появляется и скрывается с фейдом.
/// Скрывается на день, если закрыть (храним дату в Preferences).
/// </summary>
public sealed class WindowsSubscriptionNotice : Border
{
    private static readonly Color Ink = Color.FromArgb("#F2F7FA");
    private static readonly Color Muted = Color.FromArgb("#9FB3C4");
    private static readonly Color Green = Color.FromArgb("#16E49A");

    /// <summary>
    /// Holds the last dismissal as "yyyy-MM-dd|kind", and RefreshAsync compares it verbatim with
    /// Stamp(kind).
    /// </summary>
    private const string DismissKey = "notice.subscription.dismissed";
    private readonly IAccountSession _session;
    private readonly Label _title;
    private readonly Label _details;
    private readonly Label _actionText;
    /// <summary>
    /// Holds "trial" or "expiry". It is set only when the notice is shown, and both the close
    /// handler and PayAsync read it.
    /// </summary>
    private string _kind = string.Empty;

    public WindowsSubscriptionNotice(IAccountSession session)
    {
        _session = session;
        MaximumWidthRequest = 640;
        Padding = new Thickness(16, 12, 10, 12);
        StrokeThickness = 1;
        Stroke = Green.WithAlpha(0.45f);
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 };
        BackgroundColor = Color.FromArgb("#08241F");
        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center;
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start;
        Margin = new Thickness(24, 14, 24, 0);
        // Starts hidden and transparent, so the first ShowAsync fades it in from zero. ShowAsync's
        // early return depends on Opacity reaching 1.
        IsVisible = false;
        Opacity = 0;
        Shadow = new Microsoft.Maui.Controls.Shadow
        {
            Brush = new SolidColorBrush(Colors.Black),
            Opacity = 0.4f,
            Radius = 18,
            Offset = new Point(0, 6),
        };
        AutomationId = "SubscriptionNotice";

        var mark = new Label
        {
            Text = "\uE823",
            FontFamily = "Segoe MDL2 Assets",
            FontSize = 20,
            TextColor = Green,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };

        _title = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Ink };
        _details = new Label { FontSize = 11, TextColor = Muted, LineBreakMode = LineBreakMode.TailTruncation };
        _actionText = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#03140E"),
        };

        var action = new Border
        {
            Padding = new Thickness(14, 8),
            StrokeThickness = 0,
            BackgroundColor = Green,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = _actionText,
        };
        var actionTap = new TapGestureRecognizer();
        actionTap.Tapped += async (_, _) => await PayAsync();
        action.GestureRecognizers.Add(actionTap);

        var close = new Label
        {
            Text = "\uE711",
            FontFamily = "Segoe MDL2 Assets",
            FontSize = 11,
            TextColor = Muted,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Padding = new Thickness(8),
        };
        AutomationProperties.SetName(close, "Скрыть напоминание");
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += async (_, _) =>
        {
            // Stores the dismissal before hiding. If the write fails, the error is ignored and the
            // notice comes back on the next refresh.
            try { Preferences.Default.Set(DismissKey, Stamp(_kind)); } catch { }
            await HideAsync();
        };
        close.GestureRecognizers.Add(closeTap);

        var text = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Children = { _title, _details },
        };
        var grid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        grid.Add(mark, 0, 0);
        grid.Add(text, 1, 0);
        grid.Add(action, 2, 0);
        grid.Add(close, 3, 0);
        Content = grid;
    }

    /// <summary>
    /// Uses the local calendar date, so a dismissal lasts until local midnight. A different kind
    /// gives a different stamp, so that message is shown again the same day.
    /// </summary>
    private static string Stamp(string kind) => $"{DateTime.Now:yyyy-MM-dd}|{kind}";

    public async Task RefreshAsync()
    {
        try
        {
            await _session.RestoreAsync();
            var profile = _session.IsAuthenticated ? _session.Profile : null;
            // Without a restored, authenticated profile there is nothing to remind about, so the
            // pill is hidden.
            if (profile == null) { await HideAsync(); return; }

            var now = DateTimeOffset.UtcNow;
            TrialStatus? trial = null;
            // A failed trial lookup leaves trial null. That skips the trial branch but still lets
            // the expiry check run.
            try { trial = await _session.GetTrialAsync(); } catch { }

            string? kind = null;

            // 1) Триал заканчивается (или закончился) и скидка ещё действует.
            if (trial is { DiscountActive: true, EndsAtUtc: { } trialEnds }
                && trialEnds - now < TimeSpan.FromDays(1))
            {
                // The trial branch takes priority over expiry. It fires while the discount is
                // active and the trial end is less than a day away, including an end already past,
                // where the title uses the ended wording.
                kind = "trial";
                _title.Text = trialEnds > now ? $"Пробный период заканчивается {Remaining(trialEnds - now)}" : "Пробный период закончился";
                _details.Text = $"Оплатите первый месяц сейчас — скидка {trial.DiscountPercent}% действует ещё {Remaining(trial.DiscountEndsAtUtc!.Value - now, bare: true)}.";
                _actionText.Text = $"Оплатить −{trial.DiscountPercent}%";
            }
            // 2) Платная подписка сейчас истечёт — напомнить продлить вовремя.
            else if (profile.SubscriptionLevel != "Free"
                     && profile.SubscriptionExpiresAtUtc is { } expires
                     && expires > now
                     && expires - now < TimeSpan.FromDays(3)
                     // Только для платных: триальный период VPN — это не напоминание «продлить подписку».
                     && !(trial is { StartedAtUtc: not null } && trial.DiscountActive))
            {
                // Fires only for levels other than "Free", when expiry is between now and three
                // days ahead and no active trial discount has started. For example, 50 hours left
                // gives "через 3 дн." after rounding up.
                kind = "expiry";
                _title.Text = $"Подписка заканчивается {Remaining(expires - now)}";
                _details.Text = $"Действует до {expires.ToLocalTime():dd.MM HH:mm}. Продлите, чтобы VPN не отключился.";
                _actionText.Text = "Продлить";
            }

            // Закрыто сегодня — не беспокоим до следующего дня.
            string dismissed = "";
            try { dismissed = Preferences.Default.Get(DismissKey, string.Empty); } catch { }
            // A stored stamp suppresses only the same kind on the same day. When no kind was
            // chosen, the notice is hidden either way.
            if (kind == null || dismissed == Stamp(kind)) { await HideAsync(); return; }

            _kind = kind;
            await ShowAsync();
        }
        catch { }
    }

    /// <summary>
    /// Rounds up, so 2.5 h gives "3 ч" and 30 h (1.25 days) gives "2 дн.". Under an hour, including
    /// negative spans, it returns "меньше часа" without the "через" prefix even when bare is false.
    /// Otherwise bare drops the prefix so the text fits inside a sentence.
    /// </summary>
    private static string Remaining(TimeSpan left, bool bare = false)
    {
        var text = left.TotalHours < 1
            ? "меньше часа"
            : left.TotalHours < 24 ? $"{(int)Math.Ceiling(left.TotalHours)} ч" : $"{(int)Math.Ceiling(left.TotalDays)} дн.";
        bool inForm = !(left.TotalHours < 1);
        return bare || !inForm ? text : "через " + text;
    }

    private async Task PayAsync()
    {
        try
        {
            // Any failure while creating or opening the link puts the exception message into the
            // details label.
            var url = await _session.CreateTelegramPaymentLinkAsync();
            // When the link cannot be opened, a hint replaces the details text and nothing is
            // retried.
            if (!await Launcher.Default.TryOpenAsync(new Uri(url)))
            {
                _details.Text = "Не удалось открыть Telegram. Установите Telegram и попробуйте ещё раз.";
                return;
            }
            _details.Text = _kind == "trial"
                ? "Выберите тариф «1 месяц» в боте — скидка применится при оплате."
                : "Выберите тариф в боте и оплатите — подписка продлится автоматически.";
        }
        catch (Exception ex) { _details.Text = ex.Message; }
    }

    private async Task ShowAsync()
    {
        // Returns early when the pill is already fully shown, so repeated refreshes do not restart
        // the slide.
        if (IsVisible && Opacity > 0.99) return;
        // Starts 10 units above its resting place before becoming visible, so it slides down while
        // fading in over 220 ms.
        TranslationY = -10;
        IsVisible = true;
        await Task.WhenAll(this.FadeTo(1, 220, Easing.CubicOut), this.TranslateTo(0, 0, 220, Easing.CubicOut));
    }

    private async Task HideAsync()
    {
        if (!IsVisible) return;
        await Task.WhenAll(this.FadeTo(0, 160, Easing.CubicIn), this.TranslateTo(0, -8, 160, Easing.CubicIn));
        // Clears visibility only after the 160 ms fade and upward slide finish, so the pill leaves
        // the layout once it is invisible.
        IsVisible = false;
    }
}
