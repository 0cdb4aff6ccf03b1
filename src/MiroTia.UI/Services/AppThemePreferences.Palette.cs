using Microsoft.Maui.ApplicationModel;

namespace MiroTia.UI.Services;

public static partial class AppThemePreferences
{
    /// <summary>The palette of a theme; "System" keeps its own name and follows the requested light or dark theme.</summary>
    public static ThemePalette GetPalette(string? themeId, AppTheme? requestedTheme)
    {
        var theme = ThemeOptions[FindThemeIndex(themeId)];
        if (theme.Id != "System")
        {
            return theme;
        }

        // Only an explicit Light request picks Arctic. Dark and null both fall back to Graphite.
        var source = requestedTheme == AppTheme.Light ? Arctic : Graphite;
        // The System id, name and description are kept, so the theme still reads as System.
        return source with { Id = theme.Id, Name = theme.Name, Description = theme.Description };
    }
}
