/*
 * Builds the MAUI app through the shared program, then reports each unhandled WinUI exception
 * twice: as a saved crash report and as a critical journal entry.
 */
using Microsoft.Maui;
using MiroTia.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace MiroTia.App.WinUI
{
    public partial class App : global::Microsoft.Maui.MauiWinUIApplication
    {
        public App()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Instantiates the MAUI app.
        /// </summary>
        /// <returns>The MAUI app.</returns>
        protected override global::Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
        {
            var app = global::MiroTia.App.MauiProgram.CreateMauiApp();
            // Resolved once, before the handler exists; GetRequiredService throws if no
            // ISystemJournal is registered.
            var journal = app.Services.GetRequiredService<ISystemJournal>();
            UnhandledException += (_, args) =>
            {
                global::MiroTia.UI.Services.CrashReports.Save("UnhandledUIException", args.Exception);
                // The write task is discarded, so the handler returns without awaiting it.
                _ = journal.WriteAsync(JournalLevel.Critical, "Windows", "UnhandledUIException", "Unhandled WinUI exception.", args.Exception);
            };
            return app;
        }
    }
}
