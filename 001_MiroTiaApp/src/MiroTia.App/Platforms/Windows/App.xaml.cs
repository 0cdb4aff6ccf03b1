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
            var journal = app.Services.GetRequiredService<ISystemJournal>();
            UnhandledException += (_, args) =>
            {
                _ = journal.WriteAsync(JournalLevel.Fatal, "Windows", "UnhandledUIException", "Unhandled WinUI exception.", args.Exception);
            };
            return app;
        }
    }
}
