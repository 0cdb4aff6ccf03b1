/*
 * Shows the signed-in account's subscription state, starts a Telegram payment, and lists recent
 * subscription requests. The constructor builds the layout once around the fields, and ReloadAsync
 * and PayAsync later change their text, visibility and enabled state. ReloadAsync runs on every
 * Appearing event and on the refresh button. PayAsync asks the session for a payment link, opens
 * it with the platform launcher, and then shows the refresh button so the user can reload the
 * status after paying. CreateRequestCard and CreateCard build the themed, bordered cards used for
 * the history and the page sections.
 */
using Microsoft.Extensions.DependencyInjection;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

public sealed class SubscriptionPage : ContentPage
{
    private readonly IAccountSession _session;
    /// <summary>
    /// Kept so AccountPage is resolved only when the login button is clicked, not when this page is
    /// built.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Hidden until ReloadAsync finds no authenticated profile; ReloadAsync hides it again once a
    /// profile is present.
    /// </summary>
    private readonly Button _login = new()
    {
        Text = "Войти или создать аккаунт",
        HeightRequest = 50,
        IsVisible = false
    };
    private readonly Label _currentPlan = new() { FontSize = 18 };
    private readonly Label _currentExpiry = new() { FontSize = 13 };
    private readonly Label _status = new() { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
    private readonly VerticalStackLayout _requestHistory = new() { Spacing = 10 };
    private readonly Button _pay = new()
    {
        Text = "Оплатить",
        HeightRequest = 52
    };
    /// <summary>
    /// Hidden until PayAsync opens a link. The signed-out branch of ReloadAsync hides it again.
    /// </summary>
    private readonly Button _refresh = new()
    {
        Text = "Проверить оплату",
        HeightRequest = 44,
        IsVisible = false
    };
    private readonly Label _historyHeading = new()
    {
        Text = "История заявок",
        FontSize = 19,
        FontAttributes = FontAttributes.Bold
    };

    public SubscriptionPage(IAccountSession session, IServiceProvider services)
    {
        _session = session;
        _services = services;
        Title = "Подписка";
        Services.AppThemePreferences.ApplyPageBackground(this);
        Services.AppThemePreferences.ApplyPrimaryText(_currentPlan);
        Services.AppThemePreferences.ApplySecondaryText(_currentExpiry);
        Services.AppThemePreferences.ApplySecondaryText(_status);
        var title = new Label
        {
            Text = "Torterel Premium",
            FontSize = 28,
            FontAttributes = FontAttributes.Bold
        };
        var intro = new Label
        {
            Text = "Оплата проходит в нашем Telegram-боте звёздами Telegram или USDT. Подписка продлевается сразу после оплаты.",
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Services.AppThemePreferences.ApplyPrimaryText(title);
        Services.AppThemePreferences.ApplySecondaryText(intro);
        var currentCard = new VerticalStackLayout { Spacing = 7 };
        currentCard.Children.Add(_currentPlan);
        currentCard.Children.Add(_currentExpiry);
        var current = CreateCard(currentCard);

        // A fresh resolve on each click leaves the instance's lifetime to however AccountPage is
        // registered in the container.
        _login.Clicked += async (_, _) =>
            await Navigation.PushAsync(_services.GetRequiredService<AccountPage>());
        _pay.Clicked += async (_, _) => await PayAsync();
        _refresh.Clicked += async (_, _) => await ReloadAsync();

        var plansContent = new VerticalStackLayout { Spacing = 12 };
        plansContent.Children.Add(new Label
        {
            Text = "Тарифы",
            FontSize = 19,
            FontAttributes = FontAttributes.Bold
        });
        plansContent.Children.Add(new Label
        {
            Text = "1, 6 или 12 месяцев. «Оплатить» откроет бота Torterel VPN в Telegram: он сам привяжется к этому аккаунту и покажет тарифы и цены.",
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        });
        plansContent.Children.Add(_pay);
        plansContent.Children.Add(_refresh);
        var plans = CreateCard(plansContent);
        // Labels larger than 15 get the primary colour and the rest the secondary one, so the 19pt
        // heading is primary and the 12pt description is secondary; buttons are skipped by OfType.
        foreach (var label in plansContent.Children.OfType<Label>())
        {
            if (label.FontSize > 15)
                Services.AppThemePreferences.ApplyPrimaryText(label);
            else
                Services.AppThemePreferences.ApplySecondaryText(label);
        }
        Services.AppThemePreferences.ApplyPrimaryText(_historyHeading);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 18),
                Spacing = 16,
                Children =
                {
                    title,
                    intro,
                    current,
                    _login,
                    _status,
                    plans,
                    _historyHeading,
                    _requestHistory
                }
            }
        };
        // Appearing fires each time the page is shown, including on return from AccountPage, so a
        // login made there is picked up here.
        Appearing += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            // The session is restored before Profile and IsAuthenticated are read, so they reflect
            // the stored state.
            await _session.RestoreAsync();
            var profile = _session.Profile;
            if (profile is null || !_session.IsAuthenticated)
            {
                _login.IsVisible = true;
                _currentPlan.Text = "Войдите, чтобы управлять подпиской";
                _currentExpiry.Text = "Ваши заявки и статус появятся здесь.";
                _status.Text = "Для оплаты нужен аккаунт Torterel VPN.";
                _pay.IsEnabled = false;
                _refresh.IsVisible = false;
                _historyHeading.IsVisible = false;
                // Clearing the history keeps requests from an earlier signed-in state from staying
                // visible after sign-out.
                _requestHistory.Children.Clear();
                return;
            }

            _login.IsVisible = false;
            // Both conditions must hold. A null expiry makes the lifted comparison false, so a
            // paid level without a date counts as inactive; for example, level "Premium" with
            // yesterday's expiry shows "Бесплатный тариф". Because active implies a value, the
            // null-forgiving access below cannot hit a null.
            var active = profile.SubscriptionLevel != "Free" &&
                         profile.SubscriptionExpiresAtUtc > DateTimeOffset.UtcNow;
            _currentPlan.Text = active
                ? $"Активный тариф · {profile.SubscriptionLevel}"
                : "Бесплатный тариф";
            _currentExpiry.Text = active
                ? $"Действует до {profile.SubscriptionExpiresAtUtc!.Value.ToLocalTime():dd.MM.yyyy HH:mm}"
                : "Оплатите подписку, чтобы включить Premium.";
            _pay.IsEnabled = true;
            _pay.Text = active ? "Продлить" : "Оплатить";
            _status.Text = active
                ? "Подписка активна. Продлить можно заранее: срок добавится к текущему."
                : "";
            // The profile texts are already set by this point. If this call throws, the catch only
            // replaces _status, and the old history cards stay.
            var requests = await _session.ListMySubscriptionRequestsAsync();
            _requestHistory.Children.Clear();
            // The heading is shown only for a non-empty list, and at most the first 10 requests
            // are rendered, in the order returned.
            _historyHeading.IsVisible = requests.Count > 0;
            foreach (var request in requests.Take(10))
                _requestHistory.Children.Add(CreateRequestCard(request));
        }
        catch (Exception ex)
        {
            // Only the status label changes here; other controls keep whatever state they had
            // reached before the exception.
            _status.Text = "Не удалось получить состояние подписки: " + ex.Message;
        }
    }

    private async Task PayAsync()
    {
        // Disabled while the link is created and opened so repeated taps do not request several
        // links; the finally block re-enables it on success and on failure.
        _pay.IsEnabled = false;
        try
        {
            var url = await _session.CreateTelegramPaymentLinkAsync();
            // A malformed URL makes the Uri constructor throw, and a false launch result is turned
            // into an exception. Both end in the same catch, which shows the message.
            if (!await Microsoft.Maui.ApplicationModel.Launcher.Default.TryOpenAsync(new Uri(url)))
                throw new InvalidOperationException("Не удалось открыть Telegram. Установите Telegram и попробуйте ещё раз.");
            _status.Text = "Откройте Telegram и выберите тариф в боте. Ссылка действует 3 минуты. После оплаты нажмите «Проверить оплату».";
            // Shown only after the launcher reports success, because before that there is no
            // payment to check.
            _refresh.IsVisible = true;
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
        finally { _pay.IsEnabled = true; }
    }

    private static View CreateRequestCard(SubscriptionRequestView request)
    {
        // Known status codes map to Russian text, and any other value is shown as received.
        var statusText = request.Status switch
        {
            "Pending" => "Ожидает одобрения",
            "Approved" => "Одобрена",
            "Rejected" => "Отклонена",
            _ => request.Status
        };

        var content = new VerticalStackLayout { Spacing = 4 };
        content.Children.Add(new Label
        {
            Text = request.PlanName,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold
        });
        // N0 prints the price with no decimals and with culture-specific group separators, so 1500
        // appears as "1,500" or "1 500" depending on the current culture.
        content.Children.Add(new Label
        {
            Text = $"{request.Price:N0} {request.Currency} · {request.DurationDays} дней · {statusText}",
            FontSize = 12
        });
        content.Children.Add(new Label
        {
            Text = $"Создана {request.RequestedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
            FontSize = 12
        });
        // A note that is empty or only whitespace adds no line.
        if (!string.IsNullOrWhiteSpace(request.ReviewNote))
            content.Children.Add(new Label
            {
                Text = "Комментарий: " + request.ReviewNote,
                FontSize = 12
            });
        // The threshold here is 15 or more, so the 15pt plan name is primary and the 12pt detail
        // lines are secondary.
        foreach (var label in content.Children.OfType<Label>())
        {
            if (label.FontSize >= 15)
                Services.AppThemePreferences.ApplyPrimaryText(label);
            else
                Services.AppThemePreferences.ApplySecondaryText(label);
        }
        return CreateCard(content);
    }

    private static Border CreateCard(View content)
    {
        // The stroke colour is fixed while the background comes from the theme helper, so only the
        // fill follows the app theme.
        var card = new Border
        {
            Padding = 16,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Content = content
        };
        Services.AppThemePreferences.ApplyCardBackground(card);
        return card;
    }
}
