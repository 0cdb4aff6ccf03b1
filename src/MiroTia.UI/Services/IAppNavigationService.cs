namespace MiroTia.UI.Services;

/// <summary>Switches the app window between the sign-in page and the main page.</summary>
public interface IAppNavigationService
{
    /// <summary>
    /// Makes a new sign-in page the window's root.
    /// </summary>
    Task ShowAuthenticationAsync();

    /// <summary>
    /// Makes the main page the window's root, back at its first page.
    /// </summary>
    Task ShowMainAsync();
}
