using Microsoft.Extensions.DependencyInjection;
using MiroTia.UI.Views;

namespace MiroTia.UI.Services;

/// <summary>Replaces the window's root page; the main page is a singleton and keeps its one navigation page.</summary>
public sealed class AppNavigationService(IServiceProvider services) : IAppNavigationService
{
    private NavigationPage? _main;

    public Task ShowAuthenticationAsync() =>
        ShowRootAsync(new NavigationPage(services.GetRequiredService<AuthenticationPage>()));

    /// <summary>
    /// The main navigation page is built once and reused. The sign-in page is created fresh on
    /// every call.
    /// </summary>
    public Task ShowMainAsync() =>
        ShowRootAsync(_main ??= new NavigationPage(services.GetRequiredService<MainPage>()));

    private static async Task ShowRootAsync(NavigationPage root)
    {
        var application = Application.Current;
        // With no application or window yet there is nothing to switch, and the call simply
        // completes.
        if (application?.Windows.FirstOrDefault() is not { } window)
        {
            return;
        }

        // Pages pushed over the main page (account, journal…) are left behind, so it comes back at its root.
        if (window.Page is NavigationPage current && current.Navigation.NavigationStack.Count > 1)
        {
            await current.PopToRootAsync(false);
        }

        AppThemePreferences.ApplyNavigationBar(root, application);
        // The same page is not reassigned, so showing the main page while it is shown only pops it
        // back to its root.
        if (!ReferenceEquals(window.Page, root))
        {
            window.Page = root;
        }
    }
}
