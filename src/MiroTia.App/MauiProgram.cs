/*
 * Sets up the Windows app by passing profile-store, Windows platform and update-installer
 * registrations to the shared Torterel builder. The installer launches a downloaded package with
 * the current process id as a --wait-pid argument, then quits the app.
 */
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using MiroTia.Core.Connection;
using MiroTia.App.Services;
using MiroTia.Platform.Windows;
using MiroTia.Updates;

namespace MiroTia.App;

public static class MauiProgram
{
    public static global::Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        return TorterelMauiProgram.Create(
            new TorterelPlatformInfo("Windows head: WireGuard service engine with optional sing-box domain-based service routing."),
            services =>
            {
                services.AddSingleton<IVpnProfileStore, SecureVpnProfileStore>();
                services.AddMiroTiaWindows(TorterelMauiProgram.EndpointDirectoryUri);
                services.AddSingleton<IAppUpdateInstaller, WindowsAppUpdateInstaller>();
            });
    }
}

internal sealed class WindowsAppUpdateInstaller : IAppUpdateInstaller
{
    public Task OpenInstallerAsync(
        AppUpdateRelease release,
        string packagePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked before the file, so a cancelled call never touches the disk.
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException("Файл обновления не найден.", packagePath);
        }

        var startInfo = new ProcessStartInfo(packagePath)
        {
            UseShellExecute = true,
            Arguments = $"--update --wait-pid={Environment.ProcessId}",
            WorkingDirectory = Path.GetDirectoryName(packagePath)
        };
        // With shell execution, Start can return null when no new process is created; that case is
        // reported as a failure.
        var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Не удалось открыть установщик Torterel VPN.");
        }

        // The method returns a completed task at once; the app quits about 500 ms later on the
        // main thread, and that step ignores the cancellation token.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(500);
            Microsoft.Maui.Controls.Application.Current?.Quit();
        });
        return Task.CompletedTask;
    }

    public async Task OpenStoreAsync(AppUpdateRelease release, CancellationToken cancellationToken = default)
    {
        // A missing store link throws even when cancellation was already requested, because this
        // check runs first.
        if (release.StoreUri is null)
        {
            throw new InvalidOperationException("Магазин приложений для этой версии не настроен.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(release.StoreUri);
    }
}
