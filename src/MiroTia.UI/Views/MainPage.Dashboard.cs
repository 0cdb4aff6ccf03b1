/*
 * Builds the Windows-style dashboard: a sidebar with wordmark, section navigation and a
 * settings-and-version footer, a header with the page title and a profile badge, and the overview
 * grid of cards. Navigation items tied to a WindowsSection are recorded in _windowsNavItems, and
 * tapping them calls ShowWindowsSection with the same service provider. The sidebar grid, nav
 * stack and edge view are kept in fields, and PlaceWindowsSidebarTab runs again whenever the
 * sidebar or nav stack is resized. Tapping the profile badge toggles _windowsProfilePopup when it
 * exists and otherwise pushes AccountPage.
 */
using MiroTia.Diagnostics;
using MiroTia.UI.ViewModels;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;

namespace MiroTia.UI.Views;

public sealed partial class MainPage : ContentPage
{
    private Grid BuildWindowsSidebar(IServiceProvider services)
    {
        // The four rows are the wordmark, the caption, the nav stack and the footer; only the nav
        // row is Star, so it takes the leftover height and pushes the footer to the bottom.
        var sidebar = new Grid
        {
            Padding = new Thickness(16, 22, WindowsSidebarRightPadding, WindowsSidebarRightPadding),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto),
            },
            RowSpacing = 22,
            BackgroundColor = WindowsSidebar
        };
        sidebar.Add(new Image
        {
            Source = "prismalogoweb.png", Aspect = Aspect.AspectFit, WidthRequest = 150, HeightRequest = 32,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, AutomationId = "TorterelWordmark"
        }, 0, 0);
        sidebar.Add(WindowsLabel("ПОДКЛЮЧЕНИЕ", 10, WindowsDim, true, null, 1.6), 0, 1);

        var nav = new VerticalStackLayout { Spacing = 7 };
        // The grid and nav stack are stored in fields before any items are added, so code that
        // runs later can reach them through the fields.
        _windowsSidebarGrid = sidebar;
        _windowsNavStack = nav;

        // Only Overview is created with selected set to true, so it alone starts with the green
        // icon and bold ink title. Each lambda returns Task.CompletedTask so the call fits the
        // Func<Task> parameter.
        nav.Add(CreateWindowsNavItem("\uE80F", "Обзор", true, WindowsSection.Overview, () =>
        {
            ShowWindowsSection(WindowsSection.Overview, services);
            return Task.CompletedTask;
        }));
        nav.Add(CreateWindowsNavItem("\uE8A5", "Сервисы", false, WindowsSection.Services, () =>
        {
            ShowWindowsSection(WindowsSection.Services, services);
            return Task.CompletedTask;
        }));
        nav.Add(CreateWindowsNavItem("\uE7FC", "GameBooster", false, WindowsSection.Games, () =>
        {
            ShowWindowsSection(WindowsSection.Games, services);
            return Task.CompletedTask;
        }));
        sidebar.Add(nav, 0, 2);

        var footer = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.End };
        // Settings passes a null section, so it is not added to _windowsNavItems and only
        // navigates. SettingsPage is resolved from the container on each tap.
        footer.Add(CreateWindowsNavItem("\uE713", "Настройки", false, null, async () => await Navigation.PushAsync(services.GetRequiredService<SettingsPage>())));
        var versionBadge = WindowsLabel("v" + AppInfo.Current.VersionString, 10, WindowsDim, false, null, 0.35);
        versionBadge.Margin = new Thickness(12, 8, 0, 0);
        versionBadge.AutomationId = "AppVersionBadge";
        AutomationProperties.SetName(versionBadge, "Версия приложения " + AppInfo.Current.VersionString);
        footer.Add(versionBadge);
        sidebar.Add(footer, 0, 3);

        // The negative margin cancels the sidebar padding (16, 22, right, bottom), so the drawing
        // covers the whole sidebar, padding included. InputTransparent lets taps pass through to
        // the items beneath.
        var edge = new GraphicsView
        {
            Drawable = _windowsSidebarEdgeDrawable,
            InputTransparent = true,
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(-16, -22, -WindowsSidebarRightPadding, -WindowsSidebarRightPadding)
        };
        _windowsSidebarEdge = edge;
        // Inserting at index 0 makes the edge the first child, so it is drawn under the wordmark,
        // nav and footer. The row span of 4 stretches it across every row.
        sidebar.Children.Insert(0, edge);
        Grid.SetRowSpan(edge, 4);

        sidebar.SizeChanged += (_, _) => PlaceWindowsSidebarTab(false);
        nav.SizeChanged += (_, _) => PlaceWindowsSidebarTab(false);

        return sidebar;
    }

    /// <summary>
    /// Builds one 42-unit-high rounded row with a 20-wide icon column and a title column. The
    /// AutomationId is "Nav" plus the title with spaces removed, so "GameBooster" gives
    /// "NavGameBooster".
    /// </summary>
    private Border CreateWindowsNavItem(
        string glyph,
        string title,
        bool selected,
        WindowsSection? section,
        Func<Task> action)
    {
        // The icon's font size argument is WindowsSidebarRightPadding, so changing that padding
        // constant also resizes every nav glyph.
        var icon = WindowsLabel(
            glyph,
            WindowsSidebarRightPadding,
            selected ? WindowsGreen : WindowsMuted,
            false,
            "Segoe MDL2 Assets");
        icon.HorizontalTextAlignment = TextAlignment.Center;
        icon.VerticalTextAlignment = TextAlignment.Center;
        var label = WindowsLabel(title, 12, selected ? WindowsInk : WindowsMuted, selected);
        var content = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(20)), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        content.Children.Add(icon);
        content.Children.Add(label);
        Grid.SetColumn(label, 1);
        var item = new Border
        {
            HeightRequest = 42,
            Padding = new Thickness(10, 0),
            StrokeThickness = 0,
            Stroke = Colors.Transparent,
            BackgroundColor = Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = 9 },
            Content = content,
            AutomationId = "Nav" + title.Replace(" ", string.Empty),
        };
        AutomationProperties.SetName(item, title);
        // Items with a section are stored as tuples with their icon and label, which gives later
        // code direct access to all three elements for that section.
        if (section.HasValue) _windowsNavItems.Add((section.Value, item, icon, label));
        if (action is not null)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                // The press animation is discarded rather than awaited, so the action starts at
                // once and runs while the item is still scaling.
                _ = PressWindowsNavItemAsync(item);
                await action();
            };
            item.GestureRecognizers.Add(tap);
        }

        return item;
    }

    /// <summary>
    /// Shrinks the element to 0.94 over 80 ms and then springs back to 1 over 220 ms, about 300 ms
    /// in total. Aborting "ScaleTo" first stops a running scale, so a quick second tap restarts
    /// from the current size.
    /// </summary>
    private static async Task PressWindowsNavItemAsync(VisualElement item)
    {
        item.AbortAnimation("ScaleTo");
        await item.ScaleTo(0.94, 80, Easing.CubicOut);
        await item.ScaleTo(1, 220, Easing.SpringOut);
    }

    /// <summary>
    /// The title label is kept in _windowsTitle so it can be reached after the header is built. In
    /// the row, the Star column lets the text stretch, while the Auto column keeps the profile
    /// badge at its natural width on the right.
    /// </summary>
    private Border BuildWindowsHeader(IServiceProvider services)
    {
        _windowsTitle = WindowsLabel("Обзор", 21, WindowsInk, true);
        var info = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                _windowsTitle,
                WindowsLabel("Ваш VPN, маршруты и игровые сервисы", 11, WindowsMuted)
            }
        };

        var initial = WindowsLabel("P", 13, WindowsGreen, true);
        initial.HorizontalOptions = LayoutOptions.Center;
        initial.VerticalOptions = LayoutOptions.Center;
        initial.HorizontalTextAlignment = TextAlignment.Center;
        var profileBadge = new Border
        {
            Padding = new Thickness(10, 6, 0, 6),
            StrokeThickness = 0,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center,
            AutomationId = "OpenProfileButton",
            Content = new HorizontalStackLayout
            {
                Spacing = 9,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Border
                    {
                        WidthRequest = 32, HeightRequest = 32, Padding = 0, StrokeThickness = 1,
                        Stroke = WindowsLine, StrokeShape = new Ellipse(), BackgroundColor = WindowsPanel,
                        VerticalOptions = LayoutOptions.Center, Content = initial
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 1,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            WindowsLabel("TORTEREL", 10, WindowsInk, true, null, 0.7),
                            WindowsLabel("Личный профиль", 9, WindowsMuted)
                        }
                    }
                }
            }
        };
        AutomationProperties.SetName(profileBadge, "Открыть личный профиль");
        var profileTap = new TapGestureRecognizer();
        profileTap.Tapped += async (_, _) =>
        {
            _ = PressWindowsNavItemAsync(profileBadge);
            // If no profile popup has been set, the badge falls back to opening AccountPage from
            // the container.
            if (_windowsProfilePopup is not null)
                await _windowsProfilePopup.ToggleAsync();
            else
                await Navigation.PushAsync(services.GetRequiredService<AccountPage>());
        };
        profileBadge.GestureRecognizers.Add(profileTap);

        // The minimum height of 58 keeps the header from collapsing when its content is shorter.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            MinimumHeightRequest = 58
        };
        row.Add(info, 0, 0);
        row.Add(profileBadge, 1, 0);

        return new Border { Content = row, StrokeThickness = 0, BackgroundColor = Colors.Transparent };
    }

    /// <summary>
    /// With star weights of 1.32 and 0.92, the connection card gets about 59% of the width left
    /// after the 16-unit gap, and the right column gets about 41%.
    /// </summary>
    private Grid BuildWindowsOverview(MainViewModel viewModel, IServiceProvider services)
    {
        var root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1.32, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.92, GridUnitType.Star))
            },
            ColumnSpacing = 16
        };

        root.Add(BuildWindowsConnectionCard(viewModel), 0, 0);

        // The rows are weighted 1.12 to 0.92, so the route card gets about 55% of the height after
        // the 14-unit gap and the shortcuts card about 45%.
        var right = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(1.12, GridUnitType.Star)),
                new RowDefinition(new GridLength(0.92, GridUnitType.Star))
            },
            RowSpacing = 14
        };
        right.Add(BuildWindowsRouteCard(services), 0, 0);
        right.Add(BuildWindowsShortcutsCard(services), 0, 1);
        root.Add(right, 1, 0);

        return root;
    }
}
