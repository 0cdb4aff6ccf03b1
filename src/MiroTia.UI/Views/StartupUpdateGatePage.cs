using MiroTia.Core.Connection;
using MiroTia.UI.Services;
using MiroTia.UseCases.Presentation;
using MiroTia.Updates;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace MiroTia.UI.Views;

/// <summary>A calm startup screen: update work happens before the app itself opens.</summary>
public sealed class StartupUpdateGatePage : ContentPage
{
    private readonly IAppNavigationService _navigation;
    private readonly IAppDiagnostics _journal;
    private readonly IAppUpdateWorkflow _updates;
    private readonly IVpnEngine _engine;
    private bool _started;
    private const string LastAttemptVersionKey = "updates.lastAttempt.version";
    private const string LastAttemptTimeKey = "updates.lastAttempt.time";
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan DownloadStallTimeout = TimeSpan.FromSeconds(30);
    // A release that was not installed (the person dismissed the installer, or Mark-of-the-Web turned
    // it back) would otherwise be downloaded anew at every start. One attempt per release every six hours is calm.
    private static readonly TimeSpan RetryInstallAfter = TimeSpan.FromHours(6);
    private StartupOverlayWindow? _overlay;
    private CancellationTokenSource? _download;

    public StartupUpdateGatePage(IAppNavigationService navigation, IAppDiagnostics journal, IAppUpdateWorkflow updates, IVpnEngine engine)
    {
        _navigation = navigation;
        _journal = journal;
        _updates = updates;
        _engine = engine;
        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = Color.FromArgb("#061322");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing can fire again when this page reappears; the flag keeps the startup sequence
        // to a single run.
        if (_started)
            return;
        _started = true;
        // Not awaited: OnAppearing returns while the overlay runs, and update failures are caught
        // inside.
        _ = RunWindowsStartupAsync();
    }

    private async Task EnterAppAsync()
    {
        // The crash-report question comes before the authentication screen.
        await OfferCrashReportAsync();
        await _navigation.ShowAuthenticationAsync();
    }

    // A crash used to vanish: the app opened again and said nothing. The previous run leaves its last
    // error behind, and here the person is asked to send it on — the report travels through the share
    // sheet, so nothing leaves the device on its own.
    private async Task OfferCrashReportAsync()
    {
        string? report;
        try { report = CrashReports.Take?.Invoke(); }
        catch (Exception reportReadFailure) { await _journal.WriteAsync(AppLogLevel.Warning, "App", "CrashReportUnreadable", "The saved crash report could not be read.", reportReadFailure); return; }
        if (string.IsNullOrWhiteSpace(report))
            return;
        await _journal.WriteAsync(AppLogLevel.Error, "App", "PreviousRunCrashed", report);
        bool send = await DisplayAlertAsync(
            "Torterel VPN закрылся с ошибкой",
            "Перешлите текст ошибки разработчику: так её получится исправить. Личных данных и паролей в нём нет.",
            "Поделиться", "Не сейчас");
        if (!send)
            return;
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest { Title = "Ошибка Torterel VPN", Text = report });
        }
        catch (Exception shareFailure)
        {
            await _journal.WriteAsync(AppLogLevel.Warning, "App", "CrashReportShareFailed", "Sharing the crash report failed.", shareFailure);
        }
    }

    private async Task RunWindowsStartupAsync()
    {
        var overlay = new StartupOverlayWindow(Dispatcher);
        _overlay = overlay;
        // _download is non-null only during DownloadAsync, so Skip at any other moment does
        // nothing.
        overlay.SkipRequested += () => _download?.Cancel();
        overlay.SetStatus("Запускаем Torterel VPN…");
        overlay.Start();

        bool installing = false;
        try
        {
            installing = await UpdateIfAvailableAsync();
        }
        catch (Exception failure)
        {
            await _journal.WriteAsync(AppLogLevel.Warning, "Updates", "StartupUpdateFailed", "Automatic update did not finish; opening the app on the current version.", failure);
        }
        // The overlay is left open and the app window is never revealed or entered.
        if (installing)
            return; // The downloaded installer has been opened; the app does not go on.

        overlay.ShowSkip(false);
        overlay.SetStatus("Открываем приложение…");
        await overlay.CompleteAsync();

        // Only now does the app window appear, centred on the main display (before the crash-report question, which it shows).
        RevealWindow();
        await EnterAppAsync();
    }

    /// <summary>Open the app's single window in the middle of the main display.</summary>
    private static void RevealWindow()
    {
        // The overlay is closed by now, so the first window is the app's own; with no window there
        // is nothing to place.
        if (Application.Current?.Windows.FirstOrDefault() is not { } window)
            return;
        var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
        window.X = Math.Max(0, (display.Width / display.Density - window.Width) / 2);
        window.Y = Math.Max(0, (display.Height / display.Density - window.Height) / 2);
        (window.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Activate();
    }

    private async Task<bool> UpdateIfAvailableAsync()
    {
        // A package is never unpacked while a tunnel is up under the live executable.
        var status = await _engine.GetStatusAsync();
        if (status.State is ConnectionState.Connected or ConnectionState.Connecting)
        {
            await _journal.WriteAsync(AppLogLevel.Info, "Updates", "StartupUpdateDeferred", "VPN is active; the update check waits for the next start.");
            return false;
        }

        _overlay!.SetStatus("Проверяем обновления…");
        _overlay.SetProgress(0.3f);
        AppUpdateRelease? release;
        // The check is capped at 8 seconds. A timed-out check counts as "no release", so it also
        // clears any leftover package.
        using (var check = new CancellationTokenSource(CheckTimeout))
        {
            try { release = await _updates.CheckForUpdateAsync(AppInfo.Current.VersionString, AppUpdatePlatform.Windows, check.Token); }
            catch (OperationCanceledException) { release = null; }
        }
        if (release is null)
        {
            DeleteDownloadedPackage();
            return false;
        }
        // Without a link there is nothing to fetch. Unlike the no-release case, a leftover package
        // is kept.
        if (release.DownloadUri is null)
            return false;

        var preferences = Preferences.Default;
        // One attempt per version per six hours. Example: 1.4.0 tried at 10:00 UTC; a 14:00 start
        // is skipped (4 h < 6 h), a 16:01 start downloads again. A missing time key reads as 0
        // ticks (year 1), so the gap is huge and the download proceeds; a different version also
        // proceeds at once.
        if (preferences.Get(LastAttemptVersionKey, string.Empty) == release.Version
            && DateTimeOffset.UtcNow - new DateTimeOffset(preferences.Get(LastAttemptTimeKey, 0L), TimeSpan.Zero) < RetryInstallAfter)
        {
            await _journal.WriteAsync(AppLogLevel.Warning, "Updates", "StartupUpdateRecentlyAttempted",
                $"Update {release.Version} was attempted recently and the app is still on {release.CurrentVersion}; the next try is later.");
            return false;
        }

        string? packagePath = await DownloadAsync(release);
        if (packagePath is null)
            return false;

        // Installing starts only after the download is complete and integrity-verified.
        _overlay.ShowSkip(false);
        _overlay.EndDownload();
        _overlay.SetStatus("Устанавливаем Torterel VPN " + release.Version + "…");
        // Recorded before the installer opens, so an installer that is dismissed or fails still
        // counts as this version's attempt. Time is stored as UTC ticks and read back with a zero
        // offset.
        preferences.Set(LastAttemptVersionKey, release.Version);
        preferences.Set(LastAttemptTimeKey, DateTimeOffset.UtcNow.UtcTicks);
        await _updates.OpenInstallerAsync(release, packagePath);
        return true;
    }

    // Downloads run unattended at every start, so a stalled connection must never hold the start screen forever:
    // a watchdog cancels the download once no bytes have arrived for a while.
    private async Task<string?> DownloadAsync(AppUpdateRelease release)
    {
        using var download = new CancellationTokenSource();
        _download = download;
        // Each progress report resets lastBytesAt. The watchdog checks once a second, so a stall
        // is cancelled 30–31 s after the last report.
        var startedAt = DateTime.UtcNow;
        var lastBytesAt = DateTime.UtcNow;
        var stallGuard = new CancellationTokenSource();
        var watchdog = Task.Run(async () =>
        {
            while (!stallGuard.IsCancellationRequested)
            {
                // The delay is not cancellable; the loop ends only by seeing stallGuard, so
                // awaiting the watchdog can take up to about a second.
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                if (DateTime.UtcNow - lastBytesAt > DownloadStallTimeout)
                {
                    download.Cancel();
                    return;
                }
            }
        });
        var overlay = this._overlay!;
        overlay.SetStatus("Скачиваем обновление " + release.Version + "…");
        overlay.SetDownloadProgress(0, null, 0);
        overlay.ShowSkip(true);
        try
        {
            try
            {
                var progress = new Progress<AppUpdateDownloadProgress>(value =>
                {
                    lastBytesAt = DateTime.UtcNow;
                    // The elapsed time is floored at 0.5 s so the first reports do not show absurd
                    // speeds. Example: 5 МБ after 10 s shows 0.5 МБ/с.
                    double seconds = Math.Max(0.5, (DateTime.UtcNow - startedAt).TotalSeconds);
                    overlay.SetDownloadProgress(value.BytesReceived, value.TotalBytes, value.BytesReceived / seconds);
                });
                return await _updates.DownloadAndVerifyAsync(release, progress, download.Token);
            }
            catch (OperationCanceledException)
            {
                overlay.EndDownload();
                await _journal.WriteAsync(AppLogLevel.Info, "Updates", "StartupUpdateDownloadStopped", "Download of " + release.Version + " was skipped or stalled; the next start tries again.");
                return null;
            }
            catch
            {
                overlay.EndDownload();
                throw;
            }
        }
        finally
        {
            stallGuard.Cancel();
            overlay.ShowSkip(false);
            // Cleared before the using statement disposes the source, so a late Skip finds null
            // rather than a disposed source.
            _download = null;
            await watchdog;
            stallGuard.Dispose();
        }
    }

    // The installer removes the package once it is done, but a crash between the two left it behind — never a
    // stale installer to hand back to the user.
    private static void DeleteDownloadedPackage()
    {
        try
        {
            string packagePath = Path.Combine(FileSystem.CacheDirectory, "updates", "CaldeFen-update.exe");
            if (File.Exists(packagePath))
                File.Delete(packagePath);
        }
        catch (Exception cleanupFailure) when (cleanupFailure is IOException or UnauthorizedAccessException) { }
    }
}
