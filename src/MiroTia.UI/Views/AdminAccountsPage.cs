/*
 * Builds an admin page that reloads itself each time it appears. It restores the session, checks
 * that the profile role is "Admin", and then rebuilds one scrolling list: a card for each catalog
 * role, the pending subscription requests with approve and reject buttons, and every account with
 * a role picker. Approving or rejecting calls the server and then rebuilds the whole list. A role
 * change updates its own row in place without a reload. All handlers report through the one status
 * label, so the last message written is the one shown.
 */
using MiroTia.UI.Services;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

public sealed class AdminAccountsPage : ContentPage
{
    private readonly IAccountSession _session;
    /// <summary>
    /// Holds every generated card and row; ReloadAsync clears and refills it.
    /// </summary>
    private readonly VerticalStackLayout _rows = new() { Spacing = 10 };
    /// <summary>
    /// Shared status line written by loading, reviewing and role changes alike.
    /// </summary>
    private readonly Label _status = new() { TextColor = Colors.LightGray };

    public AdminAccountsPage(IAccountSession session)
    {
        _session = session;
        Title = "Управление аккаунтами";
        AppThemePreferences.ApplyPageBackground(this);
        AppThemePreferences.ApplySecondaryText(_status);

        var grid = new Grid
        {
            Padding = 16,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        grid.Add(_status, 0, 0);
        grid.Add(new ScrollView { Content = _rows }, 0, 1);
        Content = grid;
        // Runs on every appearance, so returning to the page fetches fresh data from the session.
        Appearing += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            // The session is restored before Profile is read. A null profile or any role other
            // than "Admin" stops here with a message.
            await _session.RestoreAsync();
            if (_session.Profile?.Role != "Admin")
            {
                _status.Text = "Доступ только для администратора.";
                return;
            }
            // Accounts are fetched before the clear, so a failure here leaves the previous rows on
            // screen. Requests are fetched after the clear, so a failure there leaves only the
            // role cards and the heading.
            var accounts = await _session.ListAccountsAsync();
            _rows.Children.Clear();
            // Role descriptions come first, each with its permissions as bullet lines.
            foreach (var role in AccountRoleCatalog.All)
            {
                var description = new Label
                {
                    Text = $"{role.Name} ({role.Id})\n{role.Description}\n" +
                           string.Join("\n", role.Permissions.Select(permission => "• " + permission)),
                    FontSize = 12,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                AppThemePreferences.ApplySecondaryText(description);
                var card = new Border { Padding = 10, Content = description, StrokeThickness = 0 };
                AppThemePreferences.ApplyCardBackground(card);
                _rows.Children.Add(card);
            }
            var subscriptionTitle = new Label { Text = "Заявки на подписку", FontSize = 21, Margin = new Thickness(0, 10, 0, 0) };
            AppThemePreferences.ApplyPrimaryText(subscriptionTitle);
            _rows.Children.Add(subscriptionTitle);
            _rows.Children.Add(new Label
            {
                Text = "Подписка включается только после подтверждения администратора. Одобрение активирует тариф на сервере.",
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap
            });
            var requests = await _session.ListPendingSubscriptionRequestsAsync();
            if (requests.Count == 0)
            {
                var empty = new Label { Text = "Нет заявок, ожидающих решения.", Margin = new Thickness(0, 0, 0, 8) };
                AppThemePreferences.ApplySecondaryText(empty);
                _rows.Children.Add(empty);
            }
            foreach (var request in requests)
                AddSubscriptionRequest(request);

            var accountsTitle = new Label { Text = "Аккаунты и роли", FontSize = 21, Margin = new Thickness(0, 10, 0, 0) };
            AppThemePreferences.ApplyPrimaryText(accountsTitle);
            _rows.Children.Add(accountsTitle);
            foreach (var account in accounts)
                AddAccountRow(account);
            // Example: 2 pending requests and 5 accounts give "Заявок на рассмотрение: 2 ·
            // аккаунтов: 5.".
            _status.Text = $"Заявок на рассмотрение: {requests.Count} · аккаунтов: {accounts.Count}.";
        }
        catch (Exception ex) { _status.Text = "Не удалось загрузить аккаунты: " + ex.Message; }
    }

    /// <summary>
    /// Each button passes itself as source and the other as sibling, so a review disables both at
    /// once.
    /// </summary>
    private void AddSubscriptionRequest(SubscriptionRequestView request)
    {
        var details = new VerticalStackLayout { Spacing = 5 };
        var title = new Label
        {
            Text = $"{request.PlanName} · {request.Price:N0} {request.Currency}",
            FontSize = 15
        };
        var meta = new Label
        {
            Text = $"{request.UserEmail}\nID: {request.PublicUserId}\nПодана: {request.RequestedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        };
        AppThemePreferences.ApplyPrimaryText(title);
        AppThemePreferences.ApplySecondaryText(meta);
        details.Children.Add(title);
        details.Children.Add(meta);

        var actions = new HorizontalStackLayout { Spacing = 8 };
        var approve = new Button { Text = "Одобрить", HeightRequest = 44, FontSize = 13 };
        var reject = new Button { Text = "Отклонить", HeightRequest = 44, FontSize = 13 };
        approve.Clicked += async (_, _) => await ReviewAsync(request, "approve", approve, reject);
        reject.Clicked += async (_, _) => await ReviewAsync(request, "reject", reject, approve);
        actions.Children.Add(approve);
        actions.Children.Add(reject);
        details.Children.Add(actions);

        var card = new Border
        {
            Padding = 14,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = details
        };
        AppThemePreferences.ApplyCardBackground(card);
        _rows.Children.Add(card);
    }

    /// <summary>
    /// Only approval asks for confirmation; rejection goes straight to the server. Declining the
    /// dialog leaves both buttons untouched.
    /// </summary>
    private async Task ReviewAsync(SubscriptionRequestView request, string decision, Button source, Button sibling)
    {
        if (decision == "approve")
        {
            var confirmed = await DisplayAlertAsync(
                "Активировать подписку?",
                $"Подписка «{request.PlanName}» будет включена для {request.UserEmail} на {request.DurationDays} дней.",
                "Одобрить",
                "Назад");
            if (!confirmed)
                return;
        }
        // Both buttons are disabled so a second decision can't be sent while the first is pending.
        source.IsEnabled = sibling.IsEnabled = false;
        try
        {
            var result = await _session.ReviewSubscriptionRequestAsync(request.Id, decision);
            // The reload replaces this card and its buttons. The status text set afterwards
            // therefore overwrites the reload's summary line.
            await ReloadAsync();
            // Any result status other than "Approved" is reported as a rejection.
            _status.Text = result.Status == "Approved"
                ? $"Тариф {request.PlanName} активирован для {request.UserEmail}."
                : $"Заявка {request.UserEmail} отклонена.";
        }
        catch (Exception ex)
        {
            // ReloadAsync handles its own errors, so failures caught here come from the review
            // call. Re-enabling the buttons lets the admin retry.
            _status.Text = ex.Message;
            source.IsEnabled = sibling.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each row's picker handler captures its own account record, its labels and an updating flag.
    /// </summary>
    private void AddAccountRow(AccountView account)
    {
        var details = new VerticalStackLayout { Spacing = 4 };
        var label = new Label
        {
            Text = $"{account.Email}\nID: {account.PublicId}\nТекущая роль: {AccountRoleCatalog.Describe(account.Role).Name}",
            FontSize = 12,
            VerticalTextAlignment = TextAlignment.Center
        };
        var roleDetails = new Label
        {
            Text = AccountRoleCatalog.Describe(account.Role).Description,
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        };
        AppThemePreferences.ApplyPrimaryText(label);
        AppThemePreferences.ApplySecondaryText(roleDetails);
        details.Children.Add(label);
        details.Children.Add(roleDetails);
        var picker = new Picker
        {
            ItemsSource = new[] { "User", "Support", "Admin" },
            SelectedItem = account.Role,
            WidthRequest = 130
        };
        picker.SetAppThemeColor(Picker.TextColorProperty, Color.FromArgb("#17191D"), Colors.White);
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = 8,
            BackgroundColor = Color.FromArgb("#1A1D24")
        };
        row.Add(details, 0, 0);
        row.Add(picker, 1, 0);
        AppThemePreferences.ApplyCardBackground(row);
        _rows.Children.Add(row);
        // Set while the picker is reverted in code, so the handler ignores the change it triggers
        // itself.
        var updating = false;
        picker.SelectedIndexChanged += async (_, _) =>
        {
            // Skips the revert, a cleared selection, and picking the role the account already has.
            if (updating || picker.SelectedItem is not string role || role == account.Role)
                return;
            try
            {
                await _session.SetRoleAsync(account.Id, role);
                // Replaces the captured record, so later comparisons and reverts use the role the
                // server accepted.
                account = account with { Role = role };
                label.Text = $"{account.Email}\nID: {account.PublicId}\nТекущая роль: {AccountRoleCatalog.Describe(role).Name}";
                roleDetails.Text = AccountRoleCatalog.Describe(role).Description;
                _status.Text = $"Роль аккаунта {account.Email} изменена: {AccountRoleCatalog.Describe(role).Name}.";
            }
            catch (Exception ex) { updating = true; picker.SelectedItem = account.Role; updating = false; _status.Text = ex.Message; }
        };
    }
}
