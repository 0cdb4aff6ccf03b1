/*
 * Builds the desktop-style main page entirely in code: a fixed-width sidebar, a header and a
 * swappable content area sit over an animated mesh background, with support chat, route popover,
 * profile popup and subscription notice overlays layered on top in a root grid. The constructor
 * calls BuildWindowsLayout once, which fills the _windows fields that ShowWindowsSection and
 * PlaceWindowsSidebarTab later read. Section switching swaps the content view, restyles the nav
 * items and slides the sidebar tab. Timers drive the background animation and periodic
 * subscription checks, and Loaded starts view-model initialization.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MiroTia.UI.Services;
using MiroTia.UI.ViewModels;
using MiroTia.UseCases.Accounts;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace MiroTia.UI.Views;

public sealed partial class MainPage : ContentPage
{
    private ContentView? _windowsContent;
    private View? _windowsOverview;
    private Label? _windowsTitle;
    private WindowsRoutesPanel? _windowsServices;
    private WindowsRoutesPanel? _windowsGames;
    private WindowsSection _windowsSelectedSection;
    private Grid? _windowsSidebarGrid;
    private VerticalStackLayout? _windowsNavStack;
    private GraphicsView? _windowsSidebarEdge;
    private const double WindowsSidebarRightPadding = 15;
    private const string PreferredServerSettingKey = "vpn.preferredServerId";
    private WindowsSupportChatPopup? _windowsSupportChat;
    private WindowsProfilePopup? _windowsProfilePopup;
    /// <summary>
    /// Each entry pairs a section with its nav item and labels, so selection can restyle every item
    /// and find the selected border to position the sidebar tab.
    /// </summary>
    private readonly List<(WindowsSection Section, Border Item, Label Icon, Label Title)> _windowsNavItems = [];
    private readonly WindowsSidebarEdgeDrawable _windowsSidebarEdgeDrawable = new();
    /// <summary>
    /// Defaults to a pair of nulls; BuildWindowsLayout adds it to the page only if it has been
    /// filled in by then.
    /// </summary>
    private (BoxView Dismiss, Border Popover) _windowsRoutePopover;

    public MainPage(MainViewModel viewModel, IServiceProvider services)
    {
        // Set before the layout is built so bindings created during construction resolve against
        // the view model at once.
        BindingContext = viewModel;
        Title = "Torterel VPN";
        AppThemePreferences.ApplyPageBackground(this);
        BuildWindowsLayout(viewModel, services);
    }

    private static Path CreateSupportGlyph()
    {
        // Uniform stretch fits the path into 26x26, ScaleX -1 mirrors it horizontally, and
        // InputTransparent lets taps fall through to whatever hosts the glyph.
        return new Path
        {
            Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(
                "M29 6 H41 A2 2 0 0 1 43 8 V25 A2 2 0 0 1 41 27 H29 A2 2 0 0 1 27 25 V8 A2 2 0 0 1 29 6 Z M31 12 H39 M31 17 H39 M31 22 H36 M10 10 L15 15 L11.8 18.2 A19 19 0 0 0 20.8 27.2 L24 24 L29 29 L26.5 31.5 A4 4 0 0 1 22.1 32.3 A27 27 0 0 1 10.7 21.7 A4 4 0 0 1 11.5 17.3 L14 14 L10 10 Z"),
            Stroke = Color.FromArgb("#65EAB2"),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Aspect = Stretch.Uniform,
            ScaleX = -1,
            WidthRequest = 26,
            HeightRequest = 26,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
    }

    private async Task OpenSupportAsync(IServiceProvider services)
    {
        var session = services.GetRequiredService<IAccountSession>();
        try
        {
            // The session is restored before it is checked, so a stored login counts without the
            // user signing in again.
            await session.RestoreAsync();
            if (session.Profile == null || !session.IsAuthenticated)
            {
                await DisplayAlertAsync("Аккаунт", "Войдите или зарегистрируйтесь, чтобы написать в поддержку.", "ОК");
                await Navigation.PushAsync(services.GetRequiredService<AccountPage>());
                return;
            }

            // Support and Admin roles get the inbox of all conversations; any other signed-in user
            // is taken straight into their own conversation.
            if (session.Profile.Role is "Support" or "Admin")
            {
                await Navigation.PushAsync(services.GetRequiredService<SupportInboxPage>());
                return;
            }

            var conversation = await session.OpenSupportConversationAsync();
            await Navigation.PushAsync(new SupportChatPage(session, conversation));
        }
        catch (Exception exception)
        {
            // Any failure in restoring, opening or navigating ends here and is shown to the user
            // as an alert with the exception message.
            await DisplayAlertAsync("Поддержка", exception.Message, "ОК");
        }
    }

    private void AddNavigation(HorizontalStackLayout layout, string title, Func<Page> create)
    {
        var button = new Button
        {
            Text = title,
            HeightRequest = 40,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(10, 0),
            CornerRadius = 20,
            BorderWidth = 1
        };
        StyleShortcutButton(button);
        // create runs on every click, so each tap pushes a new page instance.
        button.Clicked += async (_, _) => await Navigation.PushAsync(create());
        button.SetDynamicResource(Button.BorderColorProperty, "CymetorBorder");
        layout.Add(button);
    }

    private static void StyleIconButton(Button button)
    {
        button.SetDynamicResource(VisualElement.BackgroundColorProperty, "CymetorCardBackground");
        button.SetDynamicResource(Button.TextColorProperty, "CymetorPrimaryText");
    }

    private static void StyleShortcutButton(Button button)
    {
        button.SetDynamicResource(VisualElement.BackgroundColorProperty, "CymetorCardBackground");
        button.SetDynamicResource(Button.TextColorProperty, "CymetorPrimaryText");
    }

    private static Border CreateCard(View content)
    {
        Border card = new()
        {
            Padding = 18,
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new RoundRectangle { CornerRadius = 22 },
            Content = content
        };
        AppThemePreferences.ApplyCardBackground(card);
        return card;
    }

    private static Border CreateConnectionRing(double diameter, double strokeThickness, Color stroke)
    {
        // The ring starts both hidden and fully transparent, so a caller must change IsVisible and
        // Opacity to show it.
        return new Border
        {
            WidthRequest = diameter,
            HeightRequest = diameter,
            Padding = 0,
            BackgroundColor = Colors.Transparent,
            Stroke = stroke,
            StrokeThickness = strokeThickness,
            StrokeShape = new Ellipse(),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            IsVisible = false,
            Opacity = 0
        };
    }

    /// <summary>
    /// The caller supplies and keeps the value label so it can update the shown number later; only
    /// the title label is made here.
    /// </summary>
    private static Border CreateSpeedMetric(string title, Label value)
    {
        Label titleLabel = new()
        {
            Text = title,
            FontSize = 9,
            CharacterSpacing = 0.8,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        AppThemePreferences.ApplySecondaryText(titleLabel);
        Border pill = new()
        {
            Padding = new Thickness(8, 5),
            Stroke = Color.FromArgb("#343B49"),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { titleLabel, value }
            }
        };
        AppThemePreferences.ApplyCardBackground(pill);
        return pill;
    }

    private void ShowWindowsSection(WindowsSection section, IServiceProvider services)
    {
        // Route panels are created on first visit and cached in their fields, so later visits
        // reuse them; Overview yields null and falls back to the prebuilt overview view.
        WindowsRoutesPanel? panel = section == WindowsSection.Services
            ? _windowsServices ??= new WindowsRoutesPanel(false, services)
            : section == WindowsSection.Games
                ? _windowsGames ??= new WindowsRoutesPanel(true, services)
                : null;
        _windowsContent!.Content = panel ?? _windowsOverview;

        _windowsTitle!.Text = section switch
        {
            WindowsSection.Services => "Маршруты сервисов",
            WindowsSection.Games => "GameBooster",
            _ => "Обзор"
        };
        _windowsSelectedSection = section;
        foreach ((WindowsSection itemSection, Border item, Label icon, Label title) in _windowsNavItems)
            StyleWindowsNavItem(item, icon, title, itemSection == section);
        PlaceWindowsSidebarTab(animate: true);
        // The reload is not awaited, so switching returns at once while the panel loads.
        panel?.ReloadAsync();
        // Only the overview refreshes full-tunnel availability, again without waiting for it.
        if (panel is null) _ = services.GetRequiredService<MainViewModel>().RefreshFullTunnelAvailabilityAsync();
    }

    private void PlaceWindowsSidebarTab(bool animate)
    {
        // Called before the sidebar parts exist would otherwise dereference nulls, so it quietly
        // does nothing.
        if (_windowsSidebarEdge == null || _windowsSidebarGrid == null || _windowsNavStack == null)
            return;

        WindowsSidebarEdgeDrawable drawable = _windowsSidebarEdgeDrawable;
        // The edge line sits just inside the right padding; with a grid width of 198 it is 198 -
        // 15 - 0.5 = 182.5.
        drawable.LineX = (float)(_windowsSidebarGrid.Width - WindowsSidebarRightPadding - 0.5);
        Border? selected = _windowsNavItems.FirstOrDefault(entry => entry.Section == _windowsSelectedSection).Item;
        // Before layout the selected item or grid has no size, so only the edge line is redrawn
        // and the tab keeps its position.
        if (selected == null || selected.Height <= 0 || _windowsSidebarGrid.Width <= 0)
        {
            _windowsSidebarEdge.Invalidate();
            return;
        }

        drawable.TabLeft = (float)(_windowsNavStack.X + selected.X);
        drawable.TabHeight = (float)selected.Height;
        // The tab top is the nav stack offset plus the item offset, e.g. a stack Y of 40 and item
        // Y of 96 give 136.
        float target = (float)(_windowsNavStack.Y + selected.Y);
        // Any slide still running is cancelled so two animations never fight over TabTop.
        _windowsSidebarEdge.AbortAnimation("SidebarTab");
        // A negative TabTop means the tab has no position yet, so it snaps to the target rather
        // than sliding in from off the edge.
        if (!animate || drawable.TabTop < 0)
        {
            drawable.TabTop = target;
            _windowsSidebarEdge.Invalidate();
            return;
        }

        GraphicsView edge = _windowsSidebarEdge;
        // Over 260 ms the tab eases from its current top to the target, redrawing the edge on each
        // step.
        new Animation(value =>
        {
            drawable.TabTop = (float)value;
            edge.Invalidate();
        }, drawable.TabTop, target, Easing.CubicOut)
            .Commit(edge, "SidebarTab", length: 260);
    }

    private static void StyleWindowsNavItem(Border item, Label icon, Label title, bool selected)
    {
        icon.TextColor = selected ? WindowsGreen : WindowsMuted;
        title.TextColor = selected ? WindowsInk : WindowsMuted;
        title.FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None;
        // Items never get a border or fill; selection is shown only through label colour and
        // weight plus the sliding tab.
        item.StrokeThickness = 0;
        item.Stroke = Colors.Transparent;
        item.BackgroundColor = Colors.Transparent;
    }

    private void BuildWindowsLayout(MainViewModel viewModel, IServiceProvider services)
    {
        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = WindowsBackground;

        TorterelMeshDrawable meshDrawable = new();
        GraphicsView meshView = new()
        {
            Drawable = meshDrawable,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };

        // The sidebar column is fixed at 198 units and the content column takes the remaining
        // width.
        Grid shell = new() {
            BackgroundColor = Colors.Transparent,
            ColumnDefinitions = { new ColumnDefinition(new GridLength(198)), new ColumnDefinition(GridLength.Star) }
        };

        Grid sidebar = BuildWindowsSidebar(services);
        Grid content = new() {
            Padding = new Thickness(24, 18, 24, 76),
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            RowSpacing = 16
        };
        Border header = BuildWindowsHeader(services);
        _windowsOverview = BuildWindowsOverview(viewModel, services);
        _windowsContent = new ContentView { Content = _windowsOverview };
        content.Add(header, 0, 0);
        content.Add(_windowsContent, 0, 1);

        shell.Add(sidebar, 0, 0);
        shell.Add(content, 1, 0);
        // Later children of the root grid draw above earlier ones, so the mesh is the backdrop and
        // the popups and notice added after the shell cover it.
        Grid root = new() { BackgroundColor = WindowsBackground };
        root.Add(meshView);
        root.Add(shell);
        _windowsSupportChat = new WindowsSupportChatPopup(
            services.GetRequiredService<IAccountSession>(),
            () => Navigation.PushAsync(services.GetRequiredService<AccountPage>()));
        root.Add(_windowsSupportChat);

        var (popoverDismiss, popover) = _windowsRoutePopover;
        if (popoverDismiss != null)
        {
            root.Add(popoverDismiss);
            root.Add(popover);
        }
        root.Add(BuildWindowsSupportButton(services));

        // A transparent full-page catcher, visible only while the profile popup is open, so a tap
        // outside the popup closes it.
        BoxView profileDismiss = new()
        {
            Color = Colors.Transparent,
            IsVisible = false
        };
        TapGestureRecognizer profileDismissTap = new();
        profileDismissTap.Tapped += async (_, _) =>
        {
            if (_windowsProfilePopup != null)
                await _windowsProfilePopup.HideAsync();
        };
        profileDismiss.GestureRecognizers.Add(profileDismissTap);

        _windowsProfilePopup = new WindowsProfilePopup(
            services.GetRequiredService<IAccountSession>(),
            () => Navigation.PushAsync(services.GetRequiredService<AccountPage>()),
            () => Navigation.PushAsync(new WindowsAdminPage(
                services.GetRequiredService<IAccountSession>(),
                services,
                async () =>
                {
                    // The callback opens the support chat only when it is not already open,
                    // avoiding a second show.
                    if (_windowsSupportChat != null && !_windowsSupportChat.IsOpen)
                        await _windowsSupportChat.ShowAsync();
                })));
        _windowsProfilePopup.OpenChanged += (_, open) => profileDismiss.IsVisible = open;

        // Added before the popup so the catcher lies beneath it and taps on the popup itself are
        // not taken as dismissals.
        root.Add(profileDismiss);
        root.Add(_windowsProfilePopup);
        WindowsSubscriptionNotice subscriptionNotice = new(services.GetRequiredService<IAccountSession>());
        root.Add(subscriptionNotice);
        Loaded += async (_, _) => await subscriptionNotice.RefreshAsync();
        // This timer starts during construction and rechecks the subscription every 30 minutes,
        // alongside the check on Loaded.
        IDispatcherTimer subscriptionTimer = Dispatcher.CreateTimer();
        subscriptionTimer.Interval = TimeSpan.FromMinutes(30);
        subscriptionTimer.Tick += async (_, _) => await subscriptionNotice.RefreshAsync();
        subscriptionTimer.Start();
        Content = root;

        IDispatcherTimer meshTimer = Dispatcher.CreateTimer();
        // A 72 ms interval advances the mesh about 14 times a second.
        meshTimer.Interval = TimeSpan.FromMilliseconds(72);
        meshTimer.IsRepeating = true;
        meshTimer.Tick += (_, _) =>
        {
            meshDrawable.Advance();
            meshView.Invalidate();
        };
        // The mesh animates only while the page is loaded; initialization is awaited before the
        // availability refresh so the two run in order.
        Loaded += async (_, _) =>
        {
            meshTimer.Start();
            await viewModel.InitializeAsync();
            await viewModel.RefreshFullTunnelAvailabilityAsync();
        };
        Unloaded += (_, _) => meshTimer.Stop();
    }
}
