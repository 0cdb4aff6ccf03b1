/*
 * Shows a blocking page asking the user to install a newer app version, and drives that update.
 * SetRelease must be called first: until it is, BeginUpdateAsync returns without doing anything.
 * SetRelease shows the version and notes, and disables the button for macOS releases that have no
 * store link. BeginUpdateAsync either hands off to the app store, or downloads and verifies the
 * package with live progress and then opens the system installer. Failures show the exception
 * message and are written to the diagnostics journal, and the button is re-enabled afterwards so
 * the user can retry.
 */
using Microsoft.Maui.Controls;
using MiroTia.UseCases.Presentation;
using MiroTia.Updates;
using MiroTia.UI.Services;

namespace MiroTia.UI.Views;

public sealed class RequiredUpdatePage : ContentPage
{
    private readonly IAppUpdateWorkflow _updates;
    private readonly IAppDiagnostics _journal;
    private readonly Label _status = new() { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center };
    private readonly ProgressBar _progress = new() { IsVisible = false, Progress = 0, ProgressColor = Color.FromArgb("#68E2BF") };
    private readonly Button _updateButton = new() { Text = "Скачать и установить", HeightRequest = 54, CornerRadius = 16, FontAttributes = FontAttributes.Bold, BackgroundColor = Color.FromArgb("#68E2BF"), TextColor = Color.FromArgb("#0B1715") };
    /// <summary>
    /// Stays null until SetRelease runs; BeginUpdateAsync checks this.
    /// </summary>
    private AppUpdateRelease? _release;
    /// <summary>
    /// Blocks re-entry while an update is running, for example when the button is clicked
    /// repeatedly.
    /// </summary>
    private bool _busy;

    public RequiredUpdatePage(IAppUpdateWorkflow updates, IAppDiagnostics journal)
    {
        _updates = updates;
        _journal = journal;
        Title = "Обновление обязательно";
        AppThemePreferences.ApplyPageBackground(this);
        var markLetter = new Label { Text = "V", FontSize = 23, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, TextColor = Color.FromArgb("#0B1715") };
        var mark = new Border { WidthRequest = 54, HeightRequest = 54, StrokeThickness = 0, BackgroundColor = Color.FromArgb("#68E2BF"), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 }, Content = markLetter, HorizontalOptions = LayoutOptions.Center };
        var title = new Label { Text = "Нужно обновить приложение", FontSize = 25, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
        var message = new Label { Text = "Эта версия больше не может подключаться. Установите новую версию Torterel VPN, чтобы продолжить.", FontSize = 14, HorizontalTextAlignment = TextAlignment.Center, LineHeight = 1.45 };
        AppThemePreferences.ApplyPrimaryText(title);
        AppThemePreferences.ApplySecondaryText(message);
        AppThemePreferences.ApplySecondaryText(_status);
        _updateButton.Clicked += async (_, _) => await BeginUpdateAsync();
        var card = new Border { Padding = 24, Stroke = Color.FromArgb("#343B49"), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 22 }, Content = new VerticalStackLayout { Spacing = 16, Children = { mark, title, message, _progress, _status, _updateButton } } };
        AppThemePreferences.ApplyCardBackground(card);
        Content = new Grid { Padding = 22, VerticalOptions = LayoutOptions.Center, Children = { card } };
    }

    public void SetRelease(AppUpdateRelease release)
    {
        _release = release;
        _status.Text = $"Доступна версия {release.Version}.\n{release.ReleaseNotes}";
        if (release.Platform == AppUpdatePlatform.MacOs && release.StoreUri is null)
        {
            _status.Text += "\n\nДля этой версии ещё не настроена ссылка App Store.";
            _updateButton.IsEnabled = false;
        }
    }

    public async Task BeginUpdateAsync()
    {
        // Returns silently, with no status change, if an update is already running or no release
        // has been set.
        if (_busy || _release is null) return;
        _busy = true;
        _updateButton.IsEnabled = false;
        try
        {
            // A store link takes precedence over downloading. This path returns early without
            // showing the progress bar, and the finally block still re-enables the button.
            if (_release.StoreUri is not null)
            {
                await _updates.OpenStoreAsync(_release);
                _status.Text = "Открылся магазин приложений. Установите обновление и запустите Torterel VPN снова.";
                return;
            }

            _status.Text = "Скачиваем пакет и проверяем его целостность…";
            _progress.Progress = 0;
            _progress.IsVisible = true;
            // Progress<T> runs its callback on the synchronization context captured when it is
            // created here, so the label and bar updates happen on the context that called
            // BeginUpdateAsync.
            var progress = new Progress<AppUpdateDownloadProgress>(value =>
            {
                if (value.TotalBytes is > 0)
                {
                    // The fraction is clamped to 0..1, and byte counts are shown in MiB. For
                    // example, 5,242,880 of 10,485,760 bytes gives Progress 0.5 and a status of
                    // about 5.0 of 10.0 МБ.
                    _progress.Progress = Math.Clamp((double)value.BytesReceived / value.TotalBytes.Value, 0, 1);
                    _status.Text = $"Загружено {value.BytesReceived / 1048576.0:N1} из {value.TotalBytes.Value / 1048576.0:N1} МБ. Проверяем целостность…";
                }
                else _status.Text = $"Загружено {value.BytesReceived / 1048576.0:N1} МБ. Проверяем целостность…";
            });
            // The returned string is handed straight to OpenInstallerAsync, which means the
            // installer only opens after download and verification succeed.
            string downloaded = await _updates.DownloadAndVerifyAsync(_release, progress);
            await _updates.OpenInstallerAsync(_release, downloaded);
            _status.Text = "Системный установщик открыт. Подтвердите установку обновления, затем запустите приложение снова.";
        }
        catch (Exception ex)
        {
            // The exception message is added below the general hint, so the user sees the specific
            // cause.
            _status.Text = "Не удалось завершить обновление. Проверьте интернет и разрешения устройства, затем попробуйте ещё раз.\n\n" + ex.Message;
            await _journal.WriteAsync(AppLogLevel.Error, "Updates", "InstallFailed", "Required app update could not be downloaded, verified, or opened.", ex);
        }
        finally
        {
            _busy = false;
            _updateButton.IsEnabled = true;
        }
    }
}
