/*
 * Keeps the app's colour theme for a .NET MAUI application. The selected theme id is held in
 * static state that starts as "System". Apply stores the normalized id, sets the platform
 * light/dark mode, and copies the palette's colours into the application's resource dictionary.
 * Controls bound through the Apply* helpers use dynamic resources, so they repaint whenever those
 * dictionary entries are replaced. A single RequestedThemeChanged subscription reapplies the
 * palette when the device theme changes, but only while "System" is selected.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MiroTia.UI.Services;

/// <summary>
/// The Id is the key that NormalizeThemeId, FindThemeIndex and the handler match against, so it
/// must equal one of the ids NormalizeThemeId can return. IsDark is only carried as data and is not
/// read in this class.
/// </summary>
public sealed record ThemePalette(
    string Id,
    string Name,
    string Description,
    bool IsDark,
    Microsoft.Maui.Graphics.Color PageBackground,
    Microsoft.Maui.Graphics.Color CardBackground,
    Microsoft.Maui.Graphics.Color FieldBackground,
    Microsoft.Maui.Graphics.Color PrimaryText,
    Microsoft.Maui.Graphics.Color SecondaryText,
    Microsoft.Maui.Graphics.Color Border,
    Microsoft.Maui.Graphics.Color Accent,
    Microsoft.Maui.Graphics.Color AccentPressed,
    Microsoft.Maui.Graphics.Color AccentText,
    Microsoft.Maui.Graphics.Color Success,
    Microsoft.Maui.Graphics.Color Danger,
    Microsoft.Maui.Graphics.Color NavigationBackground,
    Microsoft.Maui.Graphics.Color NavigationText);

public static partial class AppThemePreferences
{
    /// <summary>
    /// This is the one application whose RequestedThemeChanged event is currently subscribed. It is
    /// kept together with the handler so the handler can be detached when a different application
    /// is passed to Apply.
    /// </summary>
    private static Application? _observedApplication;
    private static EventHandler<AppThemeChangedEventArgs>? _requestedThemeChangedHandler;

    private static readonly ThemePalette Arctic = new(
        "Arctic",
        "Арктика",
        "Светлая, чистая и воздушная",
        false,
        Color.FromArgb("#F4F6FA"),
        Color.FromArgb("#FFFFFF"),
        Color.FromArgb("#FFFFFF"),
        Color.FromArgb("#171B24"),
        Color.FromArgb("#636D7B"),
        Color.FromArgb("#D8DEE8"),
        Color.FromArgb("#2867F6"),
        Color.FromArgb("#1D54D8"),
        Colors.White,
        Color.FromArgb("#168B68"),
        Color.FromArgb("#C7424D"),
        Color.FromArgb("#E9EEF6"),
        Color.FromArgb("#171B24"));

    private static readonly ThemePalette Graphite = new(
        "Graphite",
        "Графит",
        "Тёмная, строгая и спокойная",
        true,
        Color.FromArgb("#101319"),
        Color.FromArgb("#1A1D24"),
        Color.FromArgb("#1A1F28"),
        Color.FromArgb("#F5F7FB"),
        Color.FromArgb("#B2BBC8"),
        Color.FromArgb("#2A303B"),
        Color.FromArgb("#2867F6"),
        Color.FromArgb("#1D54D8"),
        Colors.White,
        Color.FromArgb("#23B987"),
        Color.FromArgb("#D95D63"),
        Color.FromArgb("#111318"),
        Color.FromArgb("#F5F7FB"));

    private static readonly ThemePalette Ocean = new(
        "Ocean",
        "Океан",
        "Глубокие синие тона и бирюзовые акценты",
        true,
        Color.FromArgb("#071820"),
        Color.FromArgb("#0D2732"),
        Color.FromArgb("#122F3B"),
        Color.FromArgb("#E8F8FB"),
        Color.FromArgb("#9DC1C8"),
        Color.FromArgb("#24505D"),
        Color.FromArgb("#39C7D3"),
        Color.FromArgb("#21A9B5"),
        Color.FromArgb("#072329"),
        Color.FromArgb("#36D2A6"),
        Color.FromArgb("#F07880"),
        Color.FromArgb("#091C23"),
        Color.FromArgb("#E8F8FB"));

    private static readonly ThemePalette Emerald = new(
        "Emerald",
        "Изумруд",
        "Спокойная зелёная палитра с мягким свечением",
        true,
        Color.FromArgb("#071A14"),
        Color.FromArgb("#0D261D"),
        Color.FromArgb("#123229"),
        Color.FromArgb("#EAFBF3"),
        Color.FromArgb("#A4C9B5"),
        Color.FromArgb("#254C3B"),
        Color.FromArgb("#42D59A"),
        Color.FromArgb("#21B87A"),
        Color.FromArgb("#062419"),
        Color.FromArgb("#42D59A"),
        Color.FromArgb("#F07C82"),
        Color.FromArgb("#091D16"),
        Color.FromArgb("#EAFBF3"));

    private static readonly ThemePalette Sunset = new(
        "Sunset",
        "Закат",
        "Тёплые оттенки янтаря и вечерней сливы",
        true,
        Color.FromArgb("#1A1218"),
        Color.FromArgb("#281C25"),
        Color.FromArgb("#33232D"),
        Color.FromArgb("#FFF2E9"),
        Color.FromArgb("#CBB5B6"),
        Color.FromArgb("#523643"),
        Color.FromArgb("#FF9B68"),
        Color.FromArgb("#EF7E4D"),
        Color.FromArgb("#2B160F"),
        Color.FromArgb("#4EC7A1"),
        Color.FromArgb("#FF7D7D"),
        Color.FromArgb("#20151D"),
        Color.FromArgb("#FFF2E9"));

    /// <summary>
    /// The "System" entry is first and reuses every Graphite colour with IsDark true. Index 0 is
    /// therefore the fallback that FindThemeIndex returns.
    /// </summary>
    private static readonly ThemePalette[] ThemeOptions =
    [
        new(
            "System",
            "Системная",
            "Подстраивается под оформление устройства",
            true,
            Graphite.PageBackground,
            Graphite.CardBackground,
            Graphite.FieldBackground,
            Graphite.PrimaryText,
            Graphite.SecondaryText,
            Graphite.Border,
            Graphite.Accent,
            Graphite.AccentPressed,
            Graphite.AccentText,
            Graphite.Success,
            Graphite.Danger,
            Graphite.NavigationBackground,
            Graphite.NavigationText),
        Arctic,
        Graphite,
        Ocean,
        Emerald,
        Sunset
    ];

    /// <summary>
    /// This is shared by every method here. It stays "System" until Apply is first called.
    /// </summary>
    private static string _currentThemeId = "System";

    /// <summary>
    /// It is raised at the end of ApplyPalette, after the resource keys and navigation bars already
    /// hold the new colours.
    /// </summary>
    public static event Action? ThemeChanged;

    public static IReadOnlyList<ThemePalette> Themes => ThemeOptions;

    public static string CurrentThemeId => _currentThemeId;

    /// <summary>
    /// This reads the requested theme of Application.Current, so it can be evaluated before any
    /// Apply call has passed an application in.
    /// </summary>
    public static ThemePalette CurrentPalette => GetPalette(
        _currentThemeId,
        Application.Current?.RequestedTheme);

    public static string NormalizeThemeId(string? value)
    {
        // Input is trimmed and lower-cased, and "light" and "dark" are accepted as aliases. For
        // example, "  Dark " becomes "dark" and then "Graphite". Null, empty or unknown text falls
        // through to "System", so the result is always one of the six palette ids.
        return value?.Trim().ToLowerInvariant() switch
        {
            "arctic" or "light" => "Arctic",
            "graphite" or "dark" => "Graphite",
            "ocean" => "Ocean",
            "emerald" => "Emerald",
            "sunset" => "Sunset",
            _ => "System"
        };
    }

    public static int FindThemeIndex(string? value)
    {
        var themeId = NormalizeThemeId(value);
        // Every normalized id exists in ThemeOptions, so the search succeeds. For example, "ocean"
        // gives index 3. The check for a negative index only guards the search, and index 0 is the
        // "System" entry.
        var index = Array.FindIndex(ThemeOptions, theme => theme.Id == themeId);
        return index < 0 ? 0 : index;
    }

    public static AppTheme ToAppTheme(string? value)
    {
        // "System" maps to Unspecified, which leaves light or dark mode to the device. "Arctic" is
        // the only light palette, and every other id maps to Dark.
        return NormalizeThemeId(value) switch
        {
            "System" => AppTheme.Unspecified,
            "Arctic" => AppTheme.Light,
            _ => AppTheme.Dark
        };
    }

    public static void Apply(Application application, string? value)
    {
        // The id is stored first because both the subscription handler and the palette lookup
        // below read _currentThemeId.
        _currentThemeId = NormalizeThemeId(value);
        // The subscription is made before UserAppTheme is changed, so any RequestedThemeChanged
        // raised by that assignment reaches the handler.
        EnsureRequestedThemeSubscription(application);
        application.UserAppTheme = ToAppTheme(_currentThemeId);
        // RequestedTheme is read after UserAppTheme is set, so the lookup sees the mode that was
        // just chosen.
        ApplyPalette(
            application,
            GetPalette(_currentThemeId, application.RequestedTheme));
    }

    public static void ApplyNavigationBar(
        NavigationPage navigation,
        Application? application = null)
    {
        // When no application is passed, the requested theme comes from Application.Current. If
        // both are null, a null theme is passed to the palette lookup.
        var requestedTheme = application?.RequestedTheme ?? Application.Current?.RequestedTheme;
        var palette = GetPalette(_currentThemeId, requestedTheme);
        // Bar colours are assigned directly rather than through dynamic resources. For this reason
        // ApplyPalette calls this method again for every window's NavigationPage.
        navigation.BarBackgroundColor = palette.NavigationBackground;
        navigation.BarTextColor = palette.NavigationText;
    }

    public static void ApplyPageBackground(Page page)
    {
        // A dynamic resource binding makes the page follow later replacements of this key in
        // ApplyPalette without being called again.
        page.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            "CymetorPageBackground");
    }

    public static void ApplyPrimaryText(Label label)
    {
        label.SetDynamicResource(Label.TextColorProperty, "CymetorPrimaryText");
    }

    public static void ApplyPrimaryText(Entry entry)
    {
        entry.SetDynamicResource(Entry.TextColorProperty, "CymetorPrimaryText");
    }

    public static void ApplyPrimaryText(Picker picker)
    {
        picker.SetDynamicResource(Picker.TextColorProperty, "CymetorPrimaryText");
    }

    public static void ApplySecondaryText(Label label)
    {
        label.SetDynamicResource(Label.TextColorProperty, "CymetorSecondaryText");
    }

    public static void ApplyCardBackground(VisualElement element)
    {
        element.SetDynamicResource(
            VisualElement.BackgroundColorProperty,
            "CymetorCardBackground");
        // Border.Stroke takes a Brush, not a Color, so it binds to the brush key that ApplyPalette
        // fills with a SolidColorBrush.
        if (element is Border border)
        {
            border.SetDynamicResource(
                Border.StrokeProperty,
                "CymetorBorderBrush");
        }
    }

    private static void EnsureRequestedThemeSubscription(Application application)
    {
        // Returning early for the same instance stops repeated Apply calls from adding duplicate
        // handlers.
        if (ReferenceEquals(_observedApplication, application))
        {
            return;
        }

        if (_observedApplication is not null && _requestedThemeChangedHandler is not null)
        {
            _observedApplication.RequestedThemeChanged -= _requestedThemeChangedHandler;
        }

        _observedApplication = application;
        _requestedThemeChangedHandler = (_, args) =>
        {
            // Fixed themes ignore device changes. The reference check makes a handler still
            // attached to an old application do nothing once another application is observed.
            if (_currentThemeId == "System" &&
                ReferenceEquals(_observedApplication, application))
            {
                ApplyPalette(
                    application,
                    GetPalette("System", args.RequestedTheme));
            }
        };
        application.RequestedThemeChanged += _requestedThemeChangedHandler;
    }

    private static void ApplyPalette(Application application, ThemePalette palette)
    {
        var resources = application.Resources;
        resources["CymetorPageBackground"] = palette.PageBackground;
        resources["CymetorCardBackground"] = palette.CardBackground;
        resources["CymetorFieldBackground"] = palette.FieldBackground;
        resources["CymetorPrimaryText"] = palette.PrimaryText;
        resources["CymetorSecondaryText"] = palette.SecondaryText;
        resources["CymetorBorder"] = palette.Border;
        // A new SolidColorBrush is created each time, because brush-typed properties cannot use
        // the plain Border colour key.
        resources["CymetorBorderBrush"] =
            new SolidColorBrush(palette.Border);
        resources["CymetorAccent"] = palette.Accent;
        resources["CymetorAccentPressed"] = palette.AccentPressed;
        resources["CymetorAccentText"] = palette.AccentText;
        resources["CymetorSuccess"] = palette.Success;
        resources["CymetorDanger"] = palette.Danger;
        resources["CymetorNavigationBackground"] = palette.NavigationBackground;
        resources["CymetorNavigationText"] = palette.NavigationText;

        // Only windows whose root page is a NavigationPage are updated. Bars nested deeper, or
        // pages of other types, keep their colours until ApplyNavigationBar is called on them.
        foreach (var window in application.Windows)
        {
            if (window.Page is NavigationPage navigationPage)
            {
                ApplyNavigationBar(navigationPage, application);
            }
        }

        // Listeners are notified last, after both the resources and the navigation bars have been
        // updated.
        ThemeChanged?.Invoke();
    }
}
