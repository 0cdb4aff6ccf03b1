/*
 * Builds an account screen in code that switches between sign-in or registration and a signed-in
 * profile view. The constructor creates the controls, wires the button handlers and lays
 * everything out in three themed cards. Each time the page appears, it restores the session
 * through IAccountSession and renders the profile. Login and registration share AuthenticateAsync,
 * which renders the returned account and then navigates to the main view, while logout ends the
 * session and returns to authentication.
 */
using Microsoft.Extensions.DependencyInjection;
using MiroTia.UseCases.Accounts;
using MiroTia.UI.Services;

namespace MiroTia.UI.Views;

public sealed partial class AccountPage : ContentPage
{
    private readonly IAccountSession _session;
    private readonly IAppNavigationService _navigation;
    /// <summary>
    /// Kept so the admin and support pages are resolved only when their buttons are clicked, each
    /// click getting whatever instance the container supplies.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly Entry _email = new() { Placeholder = "Email", Keyboard = Keyboard.Email };
    private readonly Entry _password = new() { Placeholder = "Пароль (не менее 12 символов)", IsPassword = true };
    private readonly Entry _phone = new() { Placeholder = "+7 999 123-45-67 (при регистрации)", Keyboard = Keyboard.Telephone, MaxLength = 24 };
    private readonly Label _status = new() { TextColor = Colors.LightGray };
    private readonly VerticalStackLayout _signedOutControls = new() { Spacing = 10 };
    private readonly VerticalStackLayout _signedInControls = new() { Spacing = 10, IsVisible = false };
    private readonly Label _profile = new() { TextColor = Colors.White };
    private readonly Label _verificationState = new() { LineBreakMode = LineBreakMode.WordWrap };
    private readonly Label _roleDetails = new() { LineBreakMode = LineBreakMode.WordWrap };
    private readonly Button _verifyEmail;
    private readonly Button _admin;
    private readonly Button _support;

    /// <summary>
    /// Always false, so the phone entry is never added to the form and registration passes null as
    /// the phone.
    /// </summary>
    private static bool RegistrationPhoneEnabled => false;

    public AccountPage(IAccountSession session, IAppNavigationService navigation, IServiceProvider services)
    {
        _session = session;
        _navigation = navigation;
        _services = services;
        Title = "Аккаунт";
		AppThemePreferences.ApplyPageBackground(this);
		AppThemePreferences.ApplySecondaryText(_status);
		AppThemePreferences.ApplyPrimaryText(_profile);
		AppThemePreferences.ApplySecondaryText(_roleDetails);
		AppThemePreferences.ApplySecondaryText(_verificationState);

        var login = new Button { Text = "Войти" };
        // Both buttons go through AuthenticateAsync, and the flag picks registration or login.
        login.Clicked += async (_, _) => await AuthenticateAsync(false);
        var register = new Button { Text = "Создать аккаунт" };
        register.Clicked += async (_, _) => await AuthenticateAsync(true);
        _signedOutControls.Children.Add(_email);
        if (RegistrationPhoneEnabled)
            _signedOutControls.Children.Add(_phone);
        _signedOutControls.Children.Add(_password);
        _signedOutControls.Children.Add(login);
        _signedOutControls.Children.Add(register);
        var admin = new Button { Text = "Управление аккаунтами" };
        admin.Clicked += async (_, _) => await Navigation.PushAsync(_services.GetRequiredService<AdminAccountsPage>());
        var support = new Button { Text = "Очередь поддержки" };
        support.Clicked += async (_, _) => await Navigation.PushAsync(_services.GetRequiredService<SupportInboxPage>());
		var logout = new Button { Text = "Выйти" };
		logout.Clicked += async (_, _) =>
		{
			// Logout is awaited before navigating, so the authentication page is shown only after
			// the session call finishes; if the call throws, no navigation happens.
			await _session.LogoutAsync();
			await _navigation.ShowAuthenticationAsync();
		};
        var verifyEmail = new Button { Text = "Отправить письмо подтверждения" };
        verifyEmail.Clicked += async (_, _) =>
        {
            // Disabled while the request is pending so repeated taps cannot send overlapping
            // mails; the finally block re-enables it after success or failure.
            verifyEmail.IsEnabled = false;
            try
            {
                await _session.SendEmailVerificationAsync();
                _status.Text = "Письмо отправлено. Откройте его и перейдите по ссылке для подтверждения адреса.";
            }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { verifyEmail.IsEnabled = true; }
        };
        _signedInControls.Children.Add(_profile);
        _signedInControls.Children.Add(_verificationState);
        _signedInControls.Children.Add(verifyEmail);
        _signedInControls.Children.Add(admin);
        _signedInControls.Children.Add(support);
        _signedInControls.Children.Add(logout);
        // The admin and support entries start hidden, and nothing in this constructor shows them.
        admin.IsVisible = false;
        support.IsVisible = false;
        (_verifyEmail, _admin, _support) = (verifyEmail, admin, support);

        var loginTitle = new Label { Text = "Ваш аккаунт", FontSize = 17, FontAttributes = FontAttributes.Bold };
        var profileTitle = new Label { Text = "Профиль", FontSize = 17, FontAttributes = FontAttributes.Bold };
        var rolesTitle = new Label { Text = "Роли и доступ", FontSize = 17, FontAttributes = FontAttributes.Bold };
        AppThemePreferences.ApplyPrimaryText(loginTitle);
        AppThemePreferences.ApplyPrimaryText(profileTitle);
        AppThemePreferences.ApplyPrimaryText(rolesTitle);
        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Thickness(20, 18, 20, 28),
            Spacing = 14,
            Children =
            {
                CreateHeading(),
                _status,
                CreateCard(new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        loginTitle,
                        _signedOutControls
                    }
                }),
                CreateCard(new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        profileTitle,
                        _signedInControls
                    }
                }),
                CreateCard(new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        rolesTitle,
                        _roleDetails
                    }
                })
            }
        }};

        // Appearing fires every time the page comes into view, so the session is restored and
        // re-rendered on each return, not just once.
        Appearing += async (_, _) => await RestoreAndRenderAsync();
    }

    private async Task RestoreAndRenderAsync()
    {
        try
        {
            // The restore must finish before rendering; RenderProfile gets no account here, and a
            // failure in either step lands in the catch below as a server-contact error.
            await _session.RestoreAsync();
            RenderProfile(null);
        }
        catch (Exception ex) { _status.Text = $"Не удалось связаться с сервером аккаунтов: {ex.Message}"; }
    }

    private async Task AuthenticateAsync(bool register)
    {
        try
        {
            // Null entries become empty strings before they reach the session, and no length or
            // format check happens here, so any rejection arrives as an exception whose message is
            // shown in the status label.
            var account = register
                ? await _session.RegisterAsync(_email.Text ?? "", _password.Text ?? "", RegistrationPhoneEnabled ? _phone.Text?.Trim() : null)
                : await _session.LoginAsync(_email.Text ?? "", _password.Text ?? "");
            // The password is cleared only after success; on failure the catch leaves it in place
            // so the user can retry.
            _password.Text = "";
            _status.Text = register ? "Аккаунт создан." : "Вход выполнен.";
            RenderProfile(account);
            // Navigation runs last, after the status and profile are updated, and any exception
            // from it is also reported in the status label.
            await _navigation.ShowMainAsync();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    /// <summary>
    /// Returns only the display name from the catalog's description of the role id.
    /// </summary>
    private static string RoleName(string role) => AccountRoleCatalog.Describe(role).Name;

    /// <summary>
    /// Example: Name Admin, Id admin, Description d and Permissions [a, b] give "Admin · admin",
    /// "d", "• a" and "• b" on four lines; with no permissions the text ends in a newline after the
    /// description.
    /// </summary>
    private static string FormatRole(AccountRoleView role) =>
        $"{role.Name} · {role.Id}\n{role.Description}\n" + string.Join("\n", role.Permissions.Select(permission => $"• {permission}"));

    private static Label CreateHeading()
    {
        var label = new Label { Text = "Аккаунт Torterel VPN", FontSize = 24 };
        AppThemePreferences.ApplyPrimaryText(label);
        return label;
    }

    private static Border CreateCard(View content)
    {
        // The border colour and corner radius are fixed here; only the background comes from the
        // theme helper below.
        var border = new Border
        {
            Padding = 16,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Content = content
        };
        AppThemePreferences.ApplyCardBackground(border);
        return border;
    }
}
