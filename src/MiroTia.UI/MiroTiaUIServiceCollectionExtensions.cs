/*
 * Registers the UI pages and the main view model with the dependency-injection container, through
 * one extension method that returns the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using MiroTia.UI.Views;

namespace MiroTia.UI;

public static class MiroTiaUIServiceCollectionExtensions
{
    public static IServiceCollection AddMiroTiaUI(this IServiceCollection services)
    {
        services.AddTransient<AuthenticationPage>();
        // The main view model and the main page are singletons, one shared instance each, while
        // the other pages are transient and built anew on every resolve.
        services.AddSingleton<ViewModels.MainViewModel>();
        services.AddSingleton<MainPage>();
        services.AddTransient<SystemJournalPage>();
        services.AddTransient<ServersPage>();
        services.AddTransient<ServicesPage>();
        services.AddTransient<GameModePage>();
        services.AddTransient<SubscriptionPage>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<AccountPage>();
        services.AddTransient<AdminAccountsPage>();
        services.AddTransient<SupportInboxPage>();
        services.AddTransient<StartupUpdateGatePage>();
        services.AddTransient<RequiredUpdatePage>();
        return services;
    }
}
