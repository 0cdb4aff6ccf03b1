/*
 * Fills the account page's profile area: it picks the account to show, switches between the
 * signed-in and signed-out controls, writes a multi-line profile text and shows the admin and
 * support entries by role.
 */
using System.Globalization;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

public sealed partial class AccountPage
{
    /// <summary>
    /// A fixed culture for the balance, so with the "0.##" format 150.5 shows as "150,5" and 100 as
    /// "100", whatever the device culture.
    /// </summary>
    private static readonly CultureInfo Ru = new("ru-RU");

    /// <summary>Shows the given account, or with null the session's profile when signed in.</summary>
    private void RenderProfile(AccountView? account)
    {
        account ??= _session.IsAuthenticated ? _session.Profile : null;
        _signedOutControls.IsVisible = account is null;
        _signedInControls.IsVisible = account is not null;
        if (account is null)
        {
            _profile.Text = string.Empty;
            _verificationState.Text = string.Empty;
            _roleDetails.Text = "Войдите, чтобы увидеть роль и доступ аккаунта.";
            _admin.IsVisible = false;
            _support.IsVisible = false;
            return;
        }

        // An empty level or "Free" gets the free label. A paid level with an expiry adds the local
        // date as dd.MM.yyyy. A paid level without an expiry is shown alone.
        var plan = string.IsNullOrWhiteSpace(account.SubscriptionLevel) || account.SubscriptionLevel == "Free"
            ? "Бесплатный"
            : account.SubscriptionExpiresAtUtc is { } expires
                ? $"{account.SubscriptionLevel} до {expires.ToLocalTime():dd.MM.yyyy}"
                : account.SubscriptionLevel;
        _profile.Text = $"Email: {account.Email}\nID: {account.PublicId}\nБаланс: {account.Balance.ToString("0.##", Ru)} ₽\nТариф: {plan}\nРоль: {RoleName(account.Role)}";
        _verificationState.Text = account.EmailVerified ? "Email подтверждён." : "Email не подтверждён.";
        _verifyEmail.IsVisible = !account.EmailVerified;
        _admin.IsVisible = account.Role == "Admin";
        _support.IsVisible = account.Role is "Support" or "Admin";
        _roleDetails.Text = FormatRole(AccountRoleCatalog.Describe(account.Role));
    }
}
