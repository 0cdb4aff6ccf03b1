using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using MiroTia.Diagnostics;
using MiroTia.UI.Services;
using MiroTia.UI.Views;

namespace MiroTia.App;

public partial class App : Microsoft.Maui.Controls.Application
{
    private const string UninstallCleanupArgument = "--cymetor-uninstall-cleanup";
    private const string ThemePreferenceKey = "appearance.theme";

    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();

        // The match is case-insensitive. With the argument present, the app wipes its stored
        // secrets, preferences and data folder, then exits. The constructor never completes, so no
        // window is created.
        if (Environment.GetCommandLineArgs().Any(argument => argument.Equals(UninstallCleanupArgument, StringComparison.OrdinalIgnoreCase)))
        {
            SecureStorage.Default.RemoveAll();
            Preferences.Default.Clear();
            // The Exists check keeps a missing folder from making Directory.Delete throw.
            if (Directory.Exists(FileSystem.AppDataDirectory)) Directory.Delete(FileSystem.AppDataDirectory, recursive: true);
            Environment.Exit(0);
        }

        // "System" is used when no theme was ever saved.
        var themePreference = Preferences.Default.Get(ThemePreferenceKey, "System");
        var journal = services.GetRequiredService<ISystemJournal>();

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // The journal write below is not awaited and may not finish if the process is
            // terminating, so the crash report is saved first. ExceptionObject can be a
            // non-Exception, which passes null.
            CrashReports.Save("UnhandledException", args.ExceptionObject as Exception);
            _ = journal.WriteAsync(
                JournalLevel.Critical,
                "App",
                "UnhandledException",
                "An unhandled exception terminated or faulted the app domain.",
                args.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _ = journal.WriteAsync(
                JournalLevel.Error,
                "App",
                "UnobservedTaskException",
                "An unobserved background task failed.",
                args.Exception);
            // Marked observed only after logging, so the failure is recorded before the runtime
            // stops treating it as unobserved.
            args.SetObserved();
        };

        // The module version id is a per-build identifier; "N" formats it as 32 hex digits without
        // hyphens.
        var buildId = typeof(App).Module.ModuleVersionId.ToString("N");
        var platformInfo = services.GetRequiredService<TorterelPlatformInfo>();

        _ = journal.WriteAsync(
            JournalLevel.Information,
            "App",
            "ApplicationStarted",
            $"build_id={buildId}; process_id={Environment.ProcessId}; Torterel VPN started. {platformInfo.StartupDescription}",
            null);
        _ = journal.WriteAsync(JournalLevel.Information, "GameBooster", "ModuleInitialized", "Network diagnostics module initialized.", null);
        _ = journal.WriteAsync(JournalLevel.Information, "Payments", "ModuleInitialized", "Payment contracts initialized with demo provider.", null);
        _ = journal.WriteAsync(JournalLevel.Information, "Storage", "ModuleInitialized", "Local SQLite storage module initialized.", null);
        _ = journal.WriteAsync(JournalLevel.Information, "BackendClient", "ModuleInitialized", "Account API client initialized; endpoint is selected for the current build configuration.", null);

        // Applied last in the constructor, before CreateWindow builds the navigation page that
        // also reads the theme.
        AppThemePreferences.Apply(this, themePreference);
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // The update gate page is always the first page shown.
        var navigationPage = new NavigationPage(_services.GetRequiredService<StartupUpdateGatePage>());
        AppThemePreferences.ApplyNavigationBar(navigationPage, this);

        return new Window(navigationPage)
        {
            Width = 1120,
            Height = 760,
            X = -32000,
            Y = -32000
        };
    }
}
