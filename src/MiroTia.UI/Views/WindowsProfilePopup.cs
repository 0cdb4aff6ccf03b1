/*
 * Builds and animates a small profile panel, aligned to the end and top of its container, that
 * shows the signed-in account's identity, subscription, balance, trial and referral state, with
 * buttons that hand off to the host's account and admin pages. ShowAsync shows a loading line,
 * starts the entrance animation, restores the session, then renders the synchronous part before
 * filling the trial and referral slots from two further session calls in turn. Render rebuilds the
 * whole body and replaces both slot containers, and the async fillers compare against them so a
 * result arriving after a re-render is dropped. All visuals come from the static builders at the
 * end.
 */
using System.Globalization;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

/// <summary>
/// Native in-window profile panel.
///
/// The floating VPN status window is intentionally small, so a separate modal
/// page would feel disconnected. This panel slides directly beneath the mini
/// mode's profile affordance, stays part of the same Windows app window, and
/// still opens the full account page for login/profile details.
/// </summary>
public sealed class WindowsProfilePopup : Border
{
    /// <summary>
    /// Shared palette for labels and tiles; Ru is the culture used to uppercase the avatar letter
    /// and to format dates and the balance.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb("#F2F7FA");
    private static readonly Color Muted = Color.FromArgb("#7D93A6");
    private static readonly Color Green = Color.FromArgb("#16E49A");
    private static readonly Color Tile = Color.FromArgb("#0A1C2B");
    private static readonly CultureInfo Ru = new CultureInfo("ru-RU");

    /// <summary>
    /// The session is queried on every show for profile, trial and referral data, and is also used
    /// for logout, trial claims, referrer entry and the Telegram link.
    /// </summary>
    private readonly IAccountSession _session;
    /// <summary>
    /// Navigation callbacks supplied by the host; the popup hides itself before invoking either,
    /// and the admin one is optional, so the admin button is only built when it is given.
    /// </summary>
    private readonly Func<Task> _openAccount;
    /// <summary>
    /// Root content; every render clears and refills it rather than updating existing controls in
    /// place.
    /// </summary>
    private readonly VerticalStackLayout _body = new() { Spacing = 12 };
    private readonly Func<Task>? _openAdmin;
    /// <summary>
    /// Placeholder containers created by Render for the signed-in layout and null otherwise; the
    /// async fillers populate them later and treat a changed reference as a sign the panel was
    /// re-rendered meanwhile.
    /// </summary>
    private VerticalStackLayout? _trialSlot;
    private VerticalStackLayout? _referralSlot;

    public WindowsProfilePopup(IAccountSession session, Func<Task> openAccount, Func<Task>? openAdmin = null)
    {
        _session = session;
        _openAccount = openAccount;
        _openAdmin = openAdmin;
        WidthRequest = 300;
        Padding = new Thickness(16, 16, 16, 14);
        StrokeThickness = 1;
        Stroke = Color.FromArgb("#1D3A4C");
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 };
        BackgroundColor = Color.FromArgb("#071624");
        HorizontalOptions = LayoutOptions.End;
        // The menu is measured from the *window* root. Keep it lower than the
        // mini brand/settings controls; otherwise it would cover that chrome.
        VerticalOptions = LayoutOptions.Start;
        Margin = new Thickness(0, 66, 24, 0);
        // Starts hidden and fully transparent; only ShowAsync makes it visible and fades it in.
        IsVisible = false;
        Opacity = 0;
        // The scale pivot sits at the top edge, 90% across the width, so the open and close scale
        // animation grows from the side the panel is aligned to.
        AnchorX = 0.9;
        AnchorY = 0;
        Shadow = new Shadow
        {
            Brush = new SolidColorBrush(Microsoft.Maui.Graphics.Colors.Black),
            Opacity = 0.45f,
            Radius = 22,
            Offset = new Point(0, 8)
        };
        AutomationId = "MiniProfilePopup";
        Content = _body;
    }

    /// <summary>
    /// Set synchronously at the start of ShowAsync and HideAsync, before any await, so a second
    /// call during an animation sees the new state; OpenChanged fires at that moment with the new
    /// value, not when the animation ends.
    /// </summary>
    public bool IsOpen { get; private set; }
    public event EventHandler<bool>? OpenChanged;

    public Task ToggleAsync() => IsOpen ? HideAsync() : ShowAsync();

    public async Task ShowAsync()
    {
        if (IsOpen) return;
        IsOpen = true;
        OpenChanged?.Invoke(this, true);
        RenderLoading();
        Scale = 0.94;
        TranslationY = -8;
        IsVisible = true;
        // The animation is started but not awaited yet, so the 180–220 ms entrance runs while the
        // session restores, and the content can swap from the loading line mid-animation.
        var appearance = Task.WhenAll(this.FadeTo(1, 180, Easing.CubicOut), this.ScaleTo(1, 220, Easing.CubicOut), this.TranslateTo(0, 0, 220, Easing.CubicOut));
        // If restore fails, Render still runs and falls back to the signed-out layout whenever the
        // session does not report being authenticated.
        try { await _session.RestoreAsync(); } catch { /* a VPN user remains usable as an anonymous customer */ }
        Render();
        await appearance;
        // Trial and referral load one after the other, after the entrance finishes, each into the
        // slot Render just created; when signed out both slots are null and both calls return at
        // once.
        await RenderTrialAsync();
        await RenderReferralAsync();
    }

    public async Task HideAsync()
    {
        if (!IsOpen) return;
        IsOpen = false;
        OpenChanged?.Invoke(this, false);
        await Task.WhenAll(this.FadeTo(0, 140, Easing.CubicIn), this.ScaleTo(0.95, 140, Easing.CubicIn), this.TranslateTo(0, -6, 140, Easing.CubicIn));
        // Re-checked after the 140 ms exit animation: if ShowAsync ran during it, IsOpen is true
        // again and the panel must stay visible.
        if (!IsOpen)
        {
            IsVisible = false;
        }
    }

    private void RenderLoading()
    {
        _body.Children.Clear();
        _body.Add(Text("Загружаем профиль…", 12, Muted));
    }

    private void Render()
    {
        // Slots are nulled first so fillers still pending from an earlier render no longer match
        // and discard their results; the signed-out branch leaves them null.
        _trialSlot = null;
        _referralSlot = null;
        _body.Children.Clear();
        var account = _session.IsAuthenticated ? _session.Profile : null;
        if (account is null)
        {
            _body.Add(Header("?", "Вы не вошли", "Войдите, чтобы видеть подписку и баланс"));
            _body.Add(ActionButton("Войти или зарегистрироваться", primary: true, OpenAccountAsync));
            return;
        }

        // The avatar letter is the first character before '@', uppercased with the Russian
        // culture, so an email starting "anna@" gives "A"; an email with no '@' uses its first
        // character, and an empty local part falls back to "P".
        var localName = account.Email.Split('@')[0];
        var avatar = localName.Length == 0 ? "P" : char.ToUpper(localName[0], Ru).ToString();
        _body.Add(Header(
            avatar,
            account.Email,
            $"ID {account.PublicId}{(account.Role is "Support" or "Admin" ? " · " + RoleName(account.Role) : "")}"));

        // A subscription counts only when the level is non-blank and not "Free", and is active
        // only while its expiry lies in the future; a paid level with a past or missing expiry
        // shows the free title with the expired note.
        var haveSub = !string.IsNullOrWhiteSpace(account.SubscriptionLevel) && account.SubscriptionLevel != "Free";
        var subActive = haveSub && account.SubscriptionExpiresAtUtc is { } expiresAt && expiresAt > DateTimeOffset.UtcNow;
        var title = subActive ? account.SubscriptionLevel! : "Бесплатный";
        // The expiry is converted to local time and printed as day, full month name and year under
        // the Russian culture.
        var subscriptionDetails = subActive ? "до " + account.SubscriptionExpiresAtUtc!.Value.ToLocalTime().ToString("d MMMM yyyy", Ru) : haveSub ? "подписка истекла" : "базовый доступ";
        var info = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        info.Add(InfoTile("Подписка", title, subscriptionDetails, subActive ? Green : Muted), 0, 0);
        // Balance drops trailing zero decimals and uses the Russian comma separator, so 150.50
        // becomes "150,5" and 200.00 becomes "200".
        info.Add(InfoTile("Баланс", account.Balance.ToString("0.##", Ru) + " ₽", "на счёте", Ink), 1, 0);
        _body.Add(info);

        // Both slots are added empty here and filled only after ShowAsync's animation, through
        // RenderTrialAsync and RenderReferralAsync.
        _trialSlot = new VerticalStackLayout { Spacing = 8 };
        _body.Add(_trialSlot);

        _referralSlot = new VerticalStackLayout { Spacing = 6 };
        _body.Add(_referralSlot);

        if (!account.EmailVerified)
        {
            _body.Add(Text("Почта не подтверждена — это можно сделать в профиле.", 10, Color.FromArgb("#F2C14E")));
        }
        // Shown only when the role is exactly "Admin" and the host supplied an admin callback.
        if (account.Role == "Admin" && _openAdmin is not null)
        {
            _body.Add(ActionButton("Админ-панель", false, async () => { await HideAsync(); await _openAdmin(); }));
        }
        _body.Add(ActionButton("Открыть профиль", primary: true, OpenAccountAsync));
        // Logout errors are ignored and the panel is re-rendered from whatever state the session
        // now reports; the new trial and referral slots are not filled here.
        _body.Add(ActionButton("Выйти из аккаунта", false, async () =>
        {
            try { await _session.LogoutAsync(); } catch { /* already logged out */ }
            Render();
        }));
    }

    private async Task RenderReferralAsync()
    {
        // Returns when signed out or when no referral slot exists; the slot is captured so the
        // check after the await can tell whether Render replaced it.
        if (_referralSlot is not { } slot || !_session.IsAuthenticated) return;
        MiroTia.Accounts.ReferralStatus? referral;
        // Any failure or a null result leaves the slot empty, so the panel simply shows no
        // referral section.
        try { referral = await _session.GetReferralAsync(); } catch { return; }
        if (referral is null || !ReferenceEquals(slot, _referralSlot)) return;
        // Cleared before refilling because this method runs again after a referrer is set.
        slot.Children.Clear();
        var headline = Text($"Пригласите друга — {referral.BonusDays} дня VPN вам после его первой оплаты", 10, Muted);
        var code = Text($"Ваш код: {referral.Code}", 12, Ink, true);
        var copy = new Label { Text = "\uE8C8", FontFamily = "Segoe MDL2 Assets", FontSize = 13, TextColor = Green, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(6, 0) };
        AutomationProperties.SetName(copy, "Скопировать код");
        var copyTap = new TapGestureRecognizer();
        copyTap.Tapped += async (_, _) =>
        {
            try
            {
                // The code is copied in invariant form so no culture-specific formatting reaches
                // the clipboard; the confirmation text reverts after 1.4 seconds.
                await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(referral.Code.ToString(CultureInfo.InvariantCulture));
                code.Text = "Код скопирован";
                await Task.Delay(1400);
                code.Text = $"Ваш код: {referral.Code}";
            }
            catch { /* copy is a convenience, the number remains readable */ }
        };
        copy.GestureRecognizers.Add(copyTap);
        var codeRow = new HorizontalStackLayout { Spacing = 2, Children = { code, copy } };
        // With zero invitations a single placeholder line replaces the invited and rewarded
        // counts.
        var stats = Text(referral.Invited == 0 ? "Пока никого не пригласили" : $"Приглашено: {referral.Invited} · бонусов получено: {referral.Rewarded}", 10, Muted);
        var stack = new VerticalStackLayout { Spacing = 3, Children = { headline, codeRow, stats } };
        // An existing referrer takes priority: its ID is shown and no entry field is offered, even
        // if CanEnterCode is set.
        if (referral.ReferrerCode is { } referrerCode)
        {
            stack.Add(Text($"Вас пригласил ID {referrerCode}", 10, Muted));
        }
        else if (referral.CanEnterCode)
        {
            var entry = new Entry { Placeholder = "ID друга, который вас пригласил", Keyboard = Microsoft.Maui.Keyboard.Numeric, FontSize = 12, TextColor = Ink, PlaceholderColor = Muted, BackgroundColor = Colors.Transparent };
            var result = Text("", 10, Muted);
            var apply = ActionButton("Указать", false, async () =>
            {
                // Only a whole number after trimming is accepted; empty, null or non-numeric input
                // shows a prompt without calling the session.
                if (!int.TryParse(entry.Text?.Trim(), out var invitingId)) { result.Text = "Введите ID цифрами."; return; }
                // On success the referral section is rebuilt from fresh data; any error's message
                // is shown beneath the field instead.
                try { await _session.SetReferrerAsync(invitingId); await RenderReferralAsync(); }
                catch (Exception ex) { result.Text = ex.Message; }
            });
            var row = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
            row.Add(entry, 0, 0);
            row.Add(apply, 1, 0);
            stack.Add(row);
            stack.Add(result);
        }
        slot.Add(new Border
        {
            Padding = new Thickness(11, 9),
            StrokeThickness = 1,
            Stroke = Color.FromArgb("#16303F"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Tile,
            Content = stack
        });
    }

    private async Task RenderTrialAsync()
    {
        // Same guard as the referral filler: skips when signed out or when no trial slot exists,
        // and captures the slot for the later staleness check.
        if (_trialSlot is not { } slot || !_session.IsAuthenticated) return;
        MiroTia.Accounts.TrialStatus? trial;
        try { trial = await _session.GetTrialAsync(); } catch { return; }
        if (trial is null || !ReferenceEquals(slot, _trialSlot)) return;
        slot.Children.Clear();
        var now = DateTimeOffset.UtcNow;
        // Branches are checked in order, so eligibility wins over the Telegram reason and an
        // active trial over a discount; when none applies the slot stays empty.
        if (trial.Eligible)
        {
            slot.Add(ActionButton("Попробовать 3 дня бесплатно", primary: true, async () =>
            {
                try
                {
                    // After a successful claim the whole panel is rebuilt from the session's
                    // current profile and the new trial slot is filled; on failure the slot
                    // contents are replaced by the error.
                    await _session.ClaimTrialAsync();
                    Render();
                    await RenderTrialAsync();
                }
                catch (Exception ex)
                {
                    slot.Children.Clear();
                    slot.Add(Text(ex.Message, 10, Color.FromArgb("#F2C14E")));
                }
            }));
        }
        else if (trial.Reason == "telegram")
        {
            slot.Add(Text("Привяжите Telegram — и получите 3 дня VPN бесплатно.", 10, Muted));
            slot.Add(ActionButton("Привязать Telegram", false, async () =>
            {
                try
                {
                    // The link is handed to the system launcher, and the slot then asks the user
                    // to reopen the profile, since this panel does not refresh itself afterwards.
                    var link = await _session.CreateTelegramPaymentLinkAsync();
                    await Microsoft.Maui.ApplicationModel.Launcher.Default.TryOpenAsync(new Uri(link));
                    slot.Children.Clear();
                    slot.Add(Text("Подтвердите вход в Telegram и откройте профиль снова.", 10, Muted));
                }
                catch (Exception ex)
                {
                    slot.Add(Text(ex.Message, 10, Color.FromArgb("#F2C14E")));
                }
            }));
        }
        else if (trial is not null && trial.StartedAtUtc.HasValue && trial.EndsAtUtc is { } endsAt && endsAt > now)
        {
            // Reached only when a start time is recorded and the end time is still in the future;
            // the end is shown in local time with day, month and hour.
            slot.Add(Text("Пробный период до " + endsAt.ToLocalTime().ToString("d MMMM, HH:mm", Ru), 11, Green, true));
        }
        else if (trial.DiscountActive)
        {
            slot.Add(Text($"Скидка {trial.DiscountPercent}% на первый месяц ещё действует.", 11, Green, true));
        }
    }

    private async Task OpenAccountAsync()
    {
        // Hides first, so the panel's exit animation finishes before the host navigates.
        await HideAsync();
        await _openAccount();
    }

    /// <summary>
    /// Only called for "Support" or "Admin"; anything other than "Admin" maps to the support label.
    /// </summary>
    private static string RoleName(string role) => role == "Admin" ? "администратор" : "поддержка";

    private static View Header(string letter, string title, string subtitle)
    {
        var avatar = new Border
        {
            WidthRequest = 44,
            HeightRequest = 44,
            StrokeThickness = 1,
            Stroke = Green.WithAlpha(0.50f),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
            BackgroundColor = Color.FromArgb("#0B2B31"),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = letter, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Green, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center }
        };
        var identity = Text(title, 13, Ink, true);
        // Middle truncation overrides the tail truncation set by Text, so a long email keeps both
        // its start and its domain visible.
        identity.LineBreakMode = LineBreakMode.MiddleTruncation;
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
        grid.Add(avatar, 0, 0);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { identity, Text(subtitle, 10, Muted) }
        }, 1, 0);
        return grid;
    }

    private static View InfoTile(string caption, string value, string details, Color valueColor) => new Border
    {
        Padding = new Thickness(11, 9),
        StrokeThickness = 1,
        Stroke = Color.FromArgb("#16303F"),
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        BackgroundColor = Tile,
        Content = new VerticalStackLayout { Spacing = 2, Children = { Text(caption, 9, Muted), Text(value, 13, valueColor, true), Text(details, 9, Muted) } }
    };

    /// <summary>
    /// Builds a tappable bordered label rather than a Button; primary ones are filled green with
    /// dark bold text, secondary ones are outlined and transparent.
    /// </summary>
    private static View ActionButton(string title, bool primary, Func<Task> action)
    {
        var label = Text(title, 12, primary ? Color.FromArgb("#03140E") : Ink, primary);
        label.HorizontalOptions = LayoutOptions.Center;
        var button = new Border
        {
            Padding = new Thickness(12, 9),
            StrokeThickness = primary ? 0 : 1,
            Stroke = Color.FromArgb("#1D3A4C"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = primary ? Green : Colors.Transparent,
            Content = label
        };
        AutomationProperties.SetName(button, title);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // The press animation, about 230 ms in total, completes before the action starts, and
            // the action is awaited without a catch here, so each action handles its own errors
            // where needed.
            await button.ScaleTo(0.96, 70, Easing.CubicOut);
            await button.ScaleTo(1, 160, Easing.SpringOut);
            await action();
        };
        button.GestureRecognizers.Add(tap);
        return button;
    }

    /// <summary>
    /// Every label defaults to tail truncation, so long text is cut at the end rather than wrapped.
    /// </summary>
    private static Label Text(string text, double size, Color color, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        TextColor = color,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        LineBreakMode = LineBreakMode.TailTruncation
    };
}
