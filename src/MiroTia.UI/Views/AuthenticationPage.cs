/*
 * Shows a sign-in screen with three modes: login, registration and password reset. The constructor
 * builds the whole layout once and wires events. SetMode then shows or hides controls and restyles
 * the tabs, with no rebuild. Every submit path goes through SubmitAsync, which locks the form
 * through SetBusy and hands the email and password to IAccountSession. On success it navigates to
 * the main view; a failure puts a message in the shared status label. While the page is showing,
 * it follows IVpnEngine status events so that a disconnect button appears whenever a VPN tunnel
 * may be blocking the account server.
 */
using MiroTia.Core.Connection;
using MiroTia.UI.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Reflection;
using MiroTia.UseCases.Accounts;

namespace MiroTia.UI.Views;

public sealed class AuthenticationPage : ContentPage
{
    private readonly IAccountSession _session;
    private readonly IAppNavigationService _navigation;
    private readonly IVpnEngine _engine;
    /// <summary>
    /// Link buttons are built by the static CreateLinkButton, because field initializers cannot
    /// call instance members.
    /// </summary>
    private readonly Button _disconnectVpn = CreateLinkButton("Отключить VPN");
    private readonly Entry _email = new()
    {
        Placeholder = "name@example.com",
        Keyboard = Keyboard.Email,
        TextTransform = TextTransform.Lowercase,
        MaxLength = 254
    };
    private readonly Entry _phone = new()
    {
        Placeholder = "+7 999 123-45-67",
        Keyboard = Keyboard.Telephone,
        MaxLength = 24
    };
    private readonly Label _phoneLabel = new()
    {
        Text = "Телефон для регистрации",
        FontSize = 12,
        FontAttributes = FontAttributes.Bold
    };
    private readonly Entry _password = new()
    {
        Placeholder = "Не менее 12 символов",
        IsPassword = true,
        MaxLength = 128
    };
    private readonly Label _passwordLabel = new()
    {
        Text = "Пароль",
        FontSize = 12,
        FontAttributes = FontAttributes.Bold
    };
    private readonly Label _status = new()
    {
        FontSize = 13,
        LineBreakMode = LineBreakMode.WordWrap
    };
    private readonly Button _submit = new()
    {
        Text = "Войти",
        HeightRequest = 54,
        CornerRadius = 16,
        FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 4, 0, 0)
    };
    private readonly ActivityIndicator _busyIndicator = new()
    {
        IsRunning = true,
        IsVisible = false,
        WidthRequest = 22,
        HeightRequest = 22,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        InputTransparent = true
    };
    private readonly Button _loginTab = new()
    {
        Text = "Вход",
        HeightRequest = 40,
        CornerRadius = 11,
        FontAttributes = FontAttributes.Bold
    };
    private readonly Button _registerTab = new()
    {
        Text = "Регистрация",
        HeightRequest = 40,
        CornerRadius = 11,
        FontAttributes = FontAttributes.Bold
    };
    private readonly Button _togglePassword = CreateLinkButton("Показать");
    private readonly Button _forgotPassword = CreateLinkButton("Забыли пароль?");
    private readonly Button _backToLogin = CreateLinkButton("← Вернуться ко входу");
    private readonly Label _resetTitle = new()
    {
        Text = "Восстановление пароля",
        FontSize = 17,
        FontAttributes = FontAttributes.Bold
    };
    private readonly Border _tabTrack = new()
    {
        Padding = 4,
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = 14 }
    };
    /// <summary>
    /// Holds a placeholder Border until the constructor replaces it at CreateField. SetMode toggles
    /// this field's visibility, so it must only run after that replacement.
    /// </summary>
    private Border _passwordField = new();
    /// <summary>
    /// Starts as Login, the enum's zero value, before SetMode first runs.
    /// </summary>
    private AuthenticationMode _mode;
    /// <summary>
    /// Set only by SetBusy. SubmitAsync reads it to drop a second submit while one is still in
    /// flight.
    /// </summary>
    private bool _busy;
    private bool _statusIsError;

    /// <summary>
    /// While this returns false, the phone label and entry are never added to the form.
    /// Registration then passes null as the phone.
    /// </summary>
    private static bool RegistrationPhoneEnabled => false;

    public AuthenticationPage(
        IAccountSession session,
        IAppNavigationService navigation,
        IVpnEngine engine)
    {
        _session = session;
        _navigation = navigation;
        _engine = engine;
        Title = "Добро пожаловать";
        BackgroundColor = Brand.Page;
        var brand = new Label
        {
            Text = "TORTEREL VPN",
            FontSize = 12,
            CharacterSpacing = 5,
            FontAttributes = FontAttributes.Bold,
            TextColor = Brand.Neon,
            HorizontalTextAlignment = TextAlignment.Center
        };
        var headline = new Label
        {
            Text = "Ваша сеть.\nВаш аккаунт.",
            FontSize = 30,
            LineHeight = 1.05,
            FontAttributes = FontAttributes.Bold,
            TextColor = Brand.PrimaryText,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        var subtitle = new Label
        {
            Text = "Войдите или создайте аккаунт, чтобы продолжить в Torterel VPN.",
            FontSize = 14,
            LineHeight = 1.4,
            TextColor = Brand.SecondaryText,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 340
        };
        // Password is listed even though it sits inside a grid, because only the entries' own
        // colours are set here.
        foreach (var entry in new[] { _email, _phone, _password })
        {
            entry.TextColor = Brand.PrimaryText;
            entry.PlaceholderColor = Brand.SecondaryText.WithAlpha(0.7f);
        }

        // A chained assignment: all three labels get the primary text colour.
        _passwordLabel.TextColor = _phoneLabel.TextColor = _resetTitle.TextColor = Brand.PrimaryText;
        _loginTab.Clicked += (_, _) => SetMode(AuthenticationMode.Login);
        _registerTab.Clicked += (_, _) => SetMode(AuthenticationMode.Register);
        _forgotPassword.Clicked += (_, _) => SetMode(AuthenticationMode.ResetPassword);
        _backToLogin.Clicked += (_, _) => SetMode(AuthenticationMode.Login);
        // Button taps, Enter in the password entry and, in reset mode, Enter in the email entry
        // all call SubmitAsync. Its _busy guard keeps them from overlapping.
        _submit.Clicked += async (_, _) => await SubmitAsync();
        _togglePassword.Clicked += (_, _) =>
        {
            _password.IsPassword = !_password.IsPassword;
            _togglePassword.Text = _password.IsPassword ? "Показать" : "Скрыть";
        };
        // In login and register modes, Enter on the email moves focus to the password. In reset
        // mode there is no password field, so Enter submits at once.
        _email.Completed += async (_, _) =>
        {
            if (_mode == AuthenticationMode.ResetPassword)
                await SubmitAsync();
            else
                _password.Focus();
        };
        _password.Completed += async (_, _) => await SubmitAsync();

        var tabs = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 4,
            Children = { _loginTab, _registerTab }
        };
        // The login tab keeps the default column 0, so the two tabs split the track into equal
        // star columns.
        Grid.SetColumn(_registerTab, 1);
        _tabTrack.Content = tabs;
        _tabTrack.BackgroundColor = Brand.Field;
        _tabTrack.Stroke = Brand.Border;

        var passwordContent = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6
        };
        passwordContent.Add(_password, 0, 0);
        passwordContent.Add(_togglePassword, 1, 0);
        // The border wraps the whole grid, password plus toggle. The focus highlight still follows
        // the password entry, because that is the entry CreateField hooks.
        _passwordField = CreateField(_password, passwordContent);
        _forgotPassword.HorizontalOptions = LayoutOptions.End;
        _backToLogin.HorizontalOptions = LayoutOptions.Start;

        var form = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                _tabTrack,
                _backToLogin,
                _resetTitle,
                CreateFieldLabel("Электронная почта"),
                CreateField(_email)
            }
        };
        // The phone rows are inserted between email and password only when the flag is on.
        // Otherwise _phone and _phoneLabel stay detached, and SetMode's visibility changes on them
        // have no effect on screen.
        if (RegistrationPhoneEnabled)
        {
            form.Children.Add(_phoneLabel);
            form.Children.Add(CreateField(_phone));
        }
        form.Children.Add(_passwordLabel);
        form.Children.Add(_passwordField);
        form.Children.Add(_forgotPassword);
        form.Children.Add(_status);
        // Submit and busy indicator share one grid cell, so the spinner is drawn over the button.
        // SetBusy blanks the button text, and the indicator is input-transparent so it never takes
        // taps.
        form.Children.Add(new Grid
        {
            Children = { _submit, _busyIndicator }
        });
        _disconnectVpn.IsVisible = false;
        _disconnectVpn.HorizontalOptions = LayoutOptions.Center;
        _disconnectVpn.Clicked += async (_, _) => await DisconnectVpnAsync();
        form.Children.Add(_disconnectVpn);
        var card = new Border
        {
            Padding = 20,
            BackgroundColor = Brand.Card,
            StrokeThickness = 1,
            Stroke = Brand.Border,
            StrokeShape = new RoundRectangle { CornerRadius = 24 },
            Content = form,
            MaximumWidthRequest = 420
        };
        var footnote = new Label
        {
            Text = "Соединение с сервером аккаунтов защищено",
            FontSize = 11,
            TextColor = Brand.SecondaryText,
            HorizontalTextAlignment = TextAlignment.Center
        };
        _submit.BackgroundColor = Brand.Neon;
        _submit.TextColor = Brand.NeonText;
        _submit.Shadow = new Shadow
        {
            Brush = Brand.Neon,
            Offset = new Point(0, 0),
            Radius = 22,
            Opacity = 0.55f
        };
        _busyIndicator.Color = Brand.NeonText;
        var stack = new VerticalStackLayout
        {
            Padding = new Thickness(22, 36, 22, 28),
            Spacing = 14,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 460,
            Children = { CreateLogo(), brand, headline, subtitle, card, footnote }
        };
        var scroll = new ScrollView { Content = stack, VerticalOptions = LayoutOptions.Fill };
        Content = scroll;
        // Applies the initial Login layout before the page is first shown. Without it, the
        // reset-only controls would start visible.
        SetMode(AuthenticationMode.Login);
        Appearing += async (_, _) =>
        {
            // Subscribes before the initial status query, so a change raised during the await
            // still updates the button. Disappearing removes the handler so a hidden page stops
            // reacting.
            _engine.StatusChanged += OnVpnStatusChanged;
            var status = await _engine.GetStatusAsync();
            ShowDisconnectFor(status.State);
            // A session restore is attempted on every appearance, after the VPN state is known.
            // Its failure message can then mention the VPN.
            await RestoreSessionAsync();
        };
        Disappearing += (_, _) => _engine.StatusChanged -= OnVpnStatusChanged;
    }

    /// <summary>
    /// Static so field initializers can use it. Gives a transparent, text-only button in the accent
    /// colour.
    /// </summary>
    private static Button CreateLinkButton(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        TextColor = Brand.Neon,
        BackgroundColor = Colors.Transparent,
        Padding = new Thickness(6, 0),
        MinimumHeightRequest = 30,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// The stream factory is invoked only when the image loads. The resource name must match the
    /// assembly's manifest name exactly, or GetManifestResourceStream returns null.
    /// </summary>
    private static Image CreateLogo() => new()
    {
        Source = ImageSource.FromStream(() =>
            typeof(AuthenticationPage).Assembly.GetManifestResourceStream("login-logo.png")),
        WidthRequest = 112,
        HeightRequest = 112,
        Aspect = Aspect.AspectFit,
        HorizontalOptions = LayoutOptions.Center,
        Margin = new Thickness(0, 0, 0, 6)
    };

    private static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        TextColor = Brand.PrimaryText
    };

    /// <summary>
    /// When content is given, the border shows that view instead of the entry itself. Focus on the
    /// entry still switches the border stroke to the accent colour, and losing focus switches it
    /// back.
    /// </summary>
    private Border CreateField(Entry entry, View? content = null)
    {
        var field = new Border
        {
            Padding = new Thickness(12, 2),
            BackgroundColor = Brand.Field,
            StrokeThickness = 1,
            Stroke = Brand.Border,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = content ?? entry
        };
        entry.BackgroundColor = Colors.Transparent;
        entry.Focused += (_, _) => field.Stroke = Brand.Neon;
        entry.Unfocused += (_, _) => field.Stroke = Brand.Border;
        return field;
    }

    /// <summary>
    /// Shared palette parsed from hex strings once, at first use. Every control on the page takes
    /// its colours from here.
    /// </summary>
    private static class Brand
    {
        public static readonly Color Page = Color.FromArgb("#04080A");
        public static readonly Color Card = Color.FromArgb("#0A1412");
        public static readonly Color Field = Color.FromArgb("#0D1B17");
        public static readonly Color Border = Color.FromArgb("#1B3A30");
        public static readonly Color Neon = Color.FromArgb("#2EF0A0");
        public static readonly Color NeonText = Color.FromArgb("#03140D");
        public static readonly Color Beam = Color.FromArgb("#EFFFF8");
        public static readonly Color PrimaryText = Color.FromArgb("#ECFBF4");
        public static readonly Color SecondaryText = Color.FromArgb("#8FB5A6");
        public static readonly Color Danger = Color.FromArgb("#FF6B78");
    }

    /// <summary>
    /// The status label is the page's single message line. Every call replaces the previous text,
    /// and errors are drawn in the danger colour.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        _status.Text = text;
        _statusIsError = isError;
        _status.TextColor = _statusIsError ? Brand.Danger : Brand.SecondaryText;
    }

    /// <summary>
    /// Marshals to the main thread, so the button's visibility is changed there whatever thread
    /// raises the event.
    /// </summary>
    private void OnVpnStatusChanged(object? sender, VpnStatus status)
    {
        MainThread.BeginInvokeOnMainThread(() => ShowDisconnectFor(status.State));
    }

    private void ShowDisconnectFor(ConnectionState state)
    {
        // Shown while a tunnel is up or changing state. For example, Connecting shows it, and any
        // other state hides it.
        _disconnectVpn.IsVisible = state is ConnectionState.Connected or ConnectionState.Connecting or ConnectionState.Disconnecting;
    }

    /// <summary>
    /// The button is disabled with progress text during the call to block repeat taps. The finally
    /// block restores it even when DisconnectAsync throws. Hiding the button is left to the next
    /// status event.
    /// </summary>
    private async Task DisconnectVpnAsync()
    {
        _disconnectVpn.IsEnabled = false;
        _disconnectVpn.Text = "Отключаем VPN…";
        try
        {
            await _engine.DisconnectAsync();
            SetStatus("VPN отключён. Попробуйте войти снова.");
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось отключить VPN: {ex.Message}", true);
        }
        finally
        {
            _disconnectVpn.Text = "Отключить VPN";
            _disconnectVpn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Called after a connection failure. Connected or Connecting yields the hint to disconnect the
    /// VPN. Every other state, including Disconnecting, yields the generic check-your-internet
    /// message.
    /// </summary>
    private async Task<string> DescribeConnectionFailureAsync()
    {
        var status = await _engine.GetStatusAsync();
        return status.State is ConnectionState.Connected or ConnectionState.Connecting
            ? "Нет связи с сервером аккаунтов: VPN включён, но интернет через него сейчас не работает. Нажмите «Отключить VPN» и попробуйте снова."
            : "Нет связи с сервером аккаунтов. Проверьте интернет и попробуйте снова.";
    }

    /// <summary>
    /// Navigates away only when restore leaves both a profile and an authenticated session. A
    /// session that is authenticated but has no profile stays on this page without a message.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        try
        {
            await _session.RestoreAsync();
            if (_session.Profile is not null && _session.IsAuthenticated)
                await _navigation.ShowMainAsync();
        }
        catch (Exception ex)
        {
            // Even when restore throws, a session already marked authenticated still goes to the
            // main view. Only unauthenticated failures are reported here.
            if (_session.IsAuthenticated)
            {
                await _navigation.ShowMainAsync();
                return;
            }

            var message = AccountConnectionError.IsConnectionFailure(ex)
                ? await DescribeConnectionFailureAsync()
                : $"Не удалось проверить вход. Проверьте интернет и попробуйте снова. {ex.Message}";
            SetStatus(message, true);
        }
    }

    /// <summary>
    /// Read by SetMode and by SetBusy. The button text therefore always matches the current mode
    /// once busy ends.
    /// </summary>
    private string SubmitText => _mode switch
    {
        AuthenticationMode.Register => "Создать аккаунт",
        AuthenticationMode.ResetPassword => "Отправить ссылку",
        _ => "Войти"
    };

    /// <summary>
    /// Overwrites the status label, so switching modes clears any earlier error. For example,
    /// ResetPassword hides the tabs, password and forgot link, and shows the back link and title.
    /// Register keeps the tabs and highlights the right one.
    /// </summary>
    private void SetMode(AuthenticationMode mode)
    {
        _mode = mode;
        var resetMode = mode == AuthenticationMode.ResetPassword;
        var registerMode = mode == AuthenticationMode.Register;
        _submit.Text = SubmitText;
        _password.Placeholder = registerMode ? "12–128 символов" : "Введите пароль";
        _tabTrack.IsVisible = !resetMode;
        _backToLogin.IsVisible = _resetTitle.IsVisible = resetMode;
        _passwordLabel.IsVisible = _passwordField.IsVisible = !resetMode;
        _forgotPassword.IsVisible = mode == AuthenticationMode.Login;
        // The login tab is highlighted in every mode except Register. In reset mode the whole
        // track is hidden anyway.
        _loginTab.BackgroundColor = registerMode ? Colors.Transparent : Brand.Neon;
        _registerTab.BackgroundColor = registerMode ? Brand.Neon : Colors.Transparent;
        _loginTab.TextColor = registerMode ? Brand.SecondaryText : Brand.NeonText;
        _registerTab.TextColor = registerMode ? Brand.NeonText : Brand.SecondaryText;
        SetStatus(mode switch
        {
            AuthenticationMode.Register => "Будет создан аккаунт с ролью «Пользователь».",
            AuthenticationMode.ResetPassword => "Укажите почту аккаунта — мы отправим ссылку для смены пароля.",
            _ => "Введите данные аккаунта Torterel VPN."
        });
        _phone.IsVisible = registerMode && RegistrationPhoneEnabled;
        _phoneLabel.IsVisible = registerMode && RegistrationPhoneEnabled;
    }

    /// <summary>
    /// The mode tabs and links are disabled along with submit, so _mode cannot change mid-request.
    /// The entries stay editable.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _submit.IsEnabled = !busy;
        // The text is blanked while busy so the overlaid spinner stands alone. On release the text
        // is recomputed from the current mode.
        _submit.Text = busy ? string.Empty : SubmitText;
        _busyIndicator.IsVisible = busy;
        _forgotPassword.IsEnabled = _backToLogin.IsEnabled = _registerTab.IsEnabled = _loginTab.IsEnabled = !busy;
    }

    /// <summary>
    /// Only reset mode checks for an empty email here. Login and registration send whatever was
    /// typed, and any rejection comes back as an exception shown in the status label.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (_busy)
            return;
        var email = (_email.Text ?? string.Empty).Trim();
        if (_mode == AuthenticationMode.ResetPassword && email.Length == 0)
        {
            SetStatus("Введите адрес электронной почты.", true);
            return;
        }

        SetBusy(true);
        SetStatus(_mode switch
        {
            AuthenticationMode.Register => "Создаём аккаунт…",
            AuthenticationMode.ResetPassword => "Отправляем ссылку…",
            _ => "Проверяем данные…"
        });
        try
        {
            if (_mode == AuthenticationMode.ResetPassword)
            {
                await _session.RequestPasswordResetAsync(email);
                // The finally block still runs after this return, so the form unlocks. The email
                // is kept for another attempt.
                SetStatus("Если аккаунт с такой почтой существует, мы отправили письмо со ссылкой. Она действует 30 минут.");
                return;
            }
            var password = _password.Text ?? string.Empty;
            if (_mode == AuthenticationMode.Register)
                await _session.RegisterAsync(email, password, RegistrationPhoneEnabled ? _phone.Text?.Trim() : null);
            else
                await _session.LoginAsync(email, password);
            // The password is cleared only after a successful login or registration. After a
            // failure it is kept, so the user can retry.
            _password.Text = string.Empty;
            await _navigation.ShowMainAsync();
        }
        catch (Exception ex)
        {
            // Transport failures get a VPN-aware explanation. Any other exception shows its own
            // message, such as a server-side validation error.
            var message = AccountConnectionError.IsConnectionFailure(ex)
                ? await DescribeConnectionFailureAsync()
                : ex.Message;
            SetStatus(message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Drives which controls SetMode shows, the submit text and which IAccountSession call
    /// SubmitAsync makes.
    /// </summary>
    private enum AuthenticationMode
    {
        Login,
        Register,
        ResetPassword
    }
}
