/*
 * Builds the dark-themed controls for the main page's Windows layout. Shared static colors, a
 * fixed list of route choices and a case-insensitive table of service descriptions feed a set of
 * factory methods, each of which returns a configured Label, Button, Border or Grid for the page
 * to place. Most factories call WindowsLabel for their text, so they share its font fallback and
 * truncation. Two IDrawable classes paint the sidebar edge and an animated node mesh. The mesh
 * animates only when some caller calls Advance and then redraws the view.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace MiroTia.UI.Views;

public sealed partial class MainPage : ContentPage
{
    // ── Windows theme palette ──
    static readonly Color WindowsBackground = Color.FromArgb("#061225");
    static readonly Color WindowsSidebar    = Color.FromArgb("#071629");
    static readonly Color WindowsSurface    = Color.FromArgb("#0A1B2D");
    static readonly Color WindowsPanel      = Color.FromArgb("#0C2030");
    static readonly Color WindowsPanelRaised = Color.FromArgb("#102738");
    static readonly Color WindowsInk        = Color.FromArgb("#EDF7FF");
    static readonly Color WindowsMuted      = Color.FromArgb("#95AABD");
    static readonly Color WindowsDim        = Color.FromArgb("#6F899E");
    static readonly Color WindowsLine       = Color.FromArgb("#234052");
    static readonly Color WindowsGreen      = Color.FromArgb("#16E49A");
    static readonly Color WindowsCyan       = Color.FromArgb("#36D8CF");
    static readonly Color WindowsRed        = Color.FromArgb("#FF5967");

    /// <summary>
    /// One selectable route entry. Country picks the badge drawn by BuildWindowsFlag. Available
    /// marks whether the route can be chosen now. Host is optional and defaults to null, so entries
    /// without it carry no host.
    /// </summary>
    sealed record WindowsRouteOption(
        string Id,
        string Country,
        string Name,
        string Details,
        bool Available,
        string? Host = null);

    /// <summary>
    /// The first entry has an empty Id and the country "AUTO", which has no branch in
    /// BuildWindowsFlag, so it gets the symbol badge instead of a striped flag. The "FI" entry is
    /// listed with Available set to false.
    /// </summary>
    static readonly WindowsRouteOption[] WindowsRouteOptions =
    [
        new("", "AUTO", "Автоматический", "Лучший сервер по скорости при подключении", true),
        new("vpn-nl-02", "NL", "Нидерланды", "Torterel VPN NL-02", true, "203.0.113.10"),
        new("vpn-fi-01", "FI", "Финляндия", "Скоро · сервер на обслуживании", false),
    ];

    /// <summary>
    /// Uses OrdinalIgnoreCase, so a lookup with "YouTube" or "OPENAI" finds the same entry as the
    /// lower-case key. Several keys share identical description text.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> WindowsServiceDescriptions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["youtube"] = "Видео и веб-сайт",
            ["openai"] = "ChatGPT и API",
            ["netflix"] = "Фильмы и сериалы",
            ["discord"] = "Чаты и веб-сайт",
            ["appletv"] = "Приложение и веб-сервисы",
            ["telegram"] = "Telegram Web и Desktop",
            ["claudecode"] = "API и вход в Claude Code",
            ["mywallet"] = "Кошелёк MyWallet",
            ["kraken"] = "Биржа Kraken · сайт и Kraken Pro",
            ["animego"] = "Аниме онлайн · сайт и плеер AniBoom",
            ["kcdmp"] = "Kingdom Come: Deliverance II multiplayer",
            ["valorant"] = "Riot Games · игровой маршрут",
            ["chesscom"] = "Шахматы онлайн · сайт и приложение",
            ["repo"] = "Кооператив через Photon · лобби и матчи",
            ["peak"] = "Кооператив через Photon · лобби, матчи и голос",
            ["roblox"] = "Сайт, вход и игровые серверы Roblox",
            ["vrchat"] = "Миры, аватары и сетевые серверы",
            ["blizzard"] = "Diablo IV, WoW, Overwatch · Battle.net",
            ["marvelrivals"] = "NetEase · вход и онлайн-сервисы",
            ["nte"] = "NetEase · вход и онлайн-сервисы",
            ["battlefield"] = "EA app и онлайн-сервисы Battlefield",
            ["callofduty"] = "Activision · вход и матчмейкинг",
            ["brawlstars"] = "Supercell · игровые серверы и Supercell ID",
            ["clashofclans"] = "Supercell · игровые серверы и Supercell ID",
            ["clashroyale"] = "Supercell · игровые серверы и Supercell ID",
            ["apexlegends"] = "EA · вход и онлайн-сервисы",
            ["rainbowsix"] = "Ubisoft Connect · вход и матчмейкинг",
            ["civilization"] = "2K · аккаунт и онлайн-сервисы",
            ["gtaonline"] = "Rockstar · лаунчер и Social Club",
            ["robrun"] = "Kefir · вход и онлайн-сервисы"
        };

    /// <summary>
    /// The star column takes all the width the button does not need, and the button column is sized
    /// to its content. The labels come from WindowsLabel, which tail-truncates, so a long title or
    /// description is cut off rather than pushing the button out of the row.
    /// </summary>
    static Grid BuildWindowsShortcutRow(string title, string description, Button action)
    {
        var copy = new VerticalStackLayout { Spacing = 5 };
        copy.Children.Add(WindowsLabel(title, 12, WindowsInk, true));
        copy.Children.Add(WindowsLabel(description, 9, WindowsMuted));

        var row = new Grid { ColumnSpacing = 8, VerticalOptions = LayoutOptions.Center };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.Add(copy, 0, 0);
        row.Add(action, 1, 0);
        return row;
    }

    /// <summary>
    /// Setting the minimum sizes equal to the requested 46×46 keeps the ellipse from being squeezed
    /// into an oval. End alignment plus the right and bottom margins place it in the lower-right
    /// corner of whatever hosts it.
    /// </summary>
    Border BuildWindowsSupportButton(IServiceProvider services)
    {
        // The path data is parsed once when the button is built, and Uniform stretch scales it
        // into the 26×26 box. InputTransparent lets taps on the icon fall through to the Border's
        // gesture recognizer, so the whole circle responds.
        var icon = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(
                "M18.5 3.5h7a2 2 0 0 1 2 2v13a2 2 0 0 1-2 2h-7a2 2 0 0 1-2-2v-13a2 2 0 0 1 2-2Z " +
                "M21 8h4M21 11.5h4M21 15h3 " +
                "m-18.8 -4.8 l2.2 -2.1a1.5 1.5 0 0 1 2.1 0l2.2 2.2a1.5 1.5 0 0 1 0 2.1l-1.3 1.3a15.2 15.2 0 0 0 5.9 5.9l1.3 -1.3a1.5 1.5 0 0 1 2.1 0l2.2 2.2a1.5 1.5 0 0 1 0 2.1l-2.1 2.2a3 3 0 0 1 -3.3 .7A21.4 21.4 0 0 1 4.5 13.5a3 3 0 0 1 .7 -3.3Z"),
            Stroke = new SolidColorBrush(Color.FromArgb("#6BF3C3")),
            StrokeThickness = 1.9,
            StrokeLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Aspect = Stretch.Uniform,
            WidthRequest = 26,
            HeightRequest = 26,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };

        var button = new Border
        {
            WidthRequest = 46, HeightRequest = 46,
            MinimumWidthRequest = 46, MinimumHeightRequest = 46,
            Padding = 0,
            StrokeThickness = 1.5,
            Stroke = WindowsGreen.WithAlpha(0.78f),
            StrokeShape = new Ellipse(),
            BackgroundColor = Color.FromArgb("#0A1F2E"),
            Content = icon,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 24, 16),
            AutomationId = "OpenSupportButton"
        };
        AutomationProperties.SetName(button, "Поддержка");
        var tap = new TapGestureRecognizer();
        // On each tap the nav-press helper runs on this button first, and then the support chat
        // toggle is awaited.
        tap.Tapped += async (_, _) => { PressWindowsNavItemAsync(button); await ToggleWindowsSupportChatAsync(services); };
        button.GestureRecognizers.Add(tap);
        return button;
    }

    /// <summary>Координаты элемента относительно предка по цепочке Parent.</summary>
    static (double X, double Y) WindowsPositionIn(VisualElement element, VisualElement ancestor)
    {
        // Walks up the Parent chain and adds each element's layout offset and translation. It
        // stops at the ancestor, or at the first parent that is not a VisualElement if the
        // ancestor is never reached. Example: an element at Y=300 inside a ScrollView scrolled to
        // ScrollY=100, which sits at Y=50 under the ancestor, gives 300 − 100 + 50 = 250.
        double x = 0, y = 0;
        Element? current = element;
        while (current is VisualElement ve && current != ancestor)
        {
            x += ve.X + ve.TranslationX;
            y += ve.Y + ve.TranslationY;
            // The scroll offset is subtracted only when the direct parent is a ScrollView, so
            // content scrolled out of view gets a smaller or negative coordinate.
            if (ve.Parent is ScrollView scroll)
            {
                x -= scroll.ScrollX;
                y -= scroll.ScrollY;
            }
            current = current.Parent;
        }
        return (x, y);
    }

    async Task ToggleWindowsSupportChatAsync(IServiceProvider services)
    {
        // Does nothing while no support chat has been assigned. The services argument is not read
        // here.
        if (_windowsSupportChat is null) return;
        await _windowsSupportChat.ToggleAsync();
    }

    static Border BuildWindowsFlag(string country)
    {
        // Only the codes "NL" and "FI" get drawn flags. Any other value, including "AUTO", falls
        // through to the centered symbol label.
        if (country == "NL")
        {
            // Three star rows split the 19-unit frame height into equal horizontal stripes.
            var nl = new Grid();
            nl.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            nl.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            nl.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            nl.Add(new BoxView { BackgroundColor = Color.FromArgb("#AE1C28") }, 0, 0);
            nl.Add(new BoxView { BackgroundColor = Colors.White }, 0, 1);
            nl.Add(new BoxView { BackgroundColor = Color.FromArgb("#21468B") }, 0, 2);
            return FlagFrame(nl);
        }
        if (country == "FI")
        {
            var fi = new Grid();
            fi.Children.Add(new BoxView { BackgroundColor = Colors.White });
            // A white base, a 3-wide vertical bar inset 6 from the left, and a 3-high bar centered
            // vertically form the cross inside the 29×19 frame.
            fi.Children.Add(new BoxView { WidthRequest = 3, BackgroundColor = Color.FromArgb("#003580"), HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(6, 0, 0, 0) });
            fi.Children.Add(new BoxView { HeightRequest = 3, BackgroundColor = Color.FromArgb("#003580"), VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0) });
            return FlagFrame(fi);
        }
        var auto = WindowsLabel("◎", 13, WindowsGreen, true);
        auto.HorizontalTextAlignment = TextAlignment.Center;
        auto.VerticalTextAlignment = TextAlignment.Center;
        return FlagFrame(auto);
    }

    /// <summary>
    /// Every badge shares this fixed 29×19 size with 4-unit rounded corners, so flags and the
    /// symbol line up in route lists.
    /// </summary>
    static Border FlagFrame(View content) => new()
    {
        WidthRequest = 29,
        HeightRequest = 19,
        Padding = 0,
        Stroke = Color.FromArgb("#536879"),
        StrokeThickness = 0.7,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
        Content = content,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// The value label is placed into the tile as given rather than created here, so the caller
    /// keeps its reference and can change its text later. Only the title is centered here.
    /// </summary>
    static Border CreateWindowsMetric(string title, Label value)
    {
        var titleLabel = WindowsLabel(title, 8, WindowsMuted, bold: true, letterSpacing: 0.4);
        titleLabel.HorizontalTextAlignment = TextAlignment.Center;
        var stack = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { titleLabel, value },
            VerticalOptions = LayoutOptions.Center
        };
        return new Border
        {
            Padding = new Thickness(5, 8),
            Stroke = WindowsLine,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = WindowsSurface,
            Content = stack
        };
    }

    /// <summary>
    /// A zero minimum width lets the button shrink to its text. Each click awaits the supplied
    /// action from the event handler.
    /// </summary>
    static Button WindowsActionButton(string text, Func<Task> action)
    {
        var button = new Button
        {
            Text = text,
            Padding = new Thickness(5, 2),
            HeightRequest = 32,
            MinimumHeightRequest = 32,
            MinimumWidthRequest = 0,
            CornerRadius = 7,
            BorderWidth = 0,
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            TextColor = WindowsGreen,
            BackgroundColor = Colors.Transparent
        };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    sealed partial class TorterelMeshDrawable : IDrawable
    {
        /// <summary>
        /// The animation clock. Advance adds 0.025 per call, and Draw reads it without changing it.
        /// </summary>
        float _phase;

        public void Advance() => _phase += .025f;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var positions = new PointF[Nodes.Length];
            for (var i = 0; i < Nodes.Length; i++)
            {
                var node = Nodes[i];
                // Each node drifts up to ±12 horizontally and ±9 vertically around its base point.
                // Its base point is its Nodes coordinates multiplied by the rect size. The
                // per-index phase shift keeps nodes from moving in step.
                var dx = MathF.Sin(_phase + i * .83f) * 12;
                var dy = MathF.Cos(_phase * .72f + i * .61f) * 9;
                positions[i] = new PointF(dirtyRect.X + node.X * dirtyRect.Width + dx,
                    dirtyRect.Y + node.Y * dirtyRect.Height + dy);
            }
            canvas.StrokeSize = 1;
            canvas.StrokeColor = Color.FromArgb("#17316472");
            // Each Edges pair holds two indexes into positions, so lines follow the animated
            // points and not the base ones.
            foreach (var (a, b) in Edges)
                canvas.DrawLine(positions[a], positions[b]);
            for (var i = 0; i < positions.Length; i++)
            {
                // Alpha runs from 0.25 when the sine is −1 to 0.25 + 2 × 0.18 = 0.61 when it is
                // +1.
                var glow = .25f + (MathF.Sin(_phase * 1.7f + i * .9f) + 1) * .18f;
                canvas.FillColor = WindowsCyan.WithAlpha(glow);
                // Indexes 0, 4, 8 and so on get the larger 2.1 radius, and all other nodes get
                // 1.35.
                canvas.FillCircle(positions[i].X, positions[i].Y, i % 4 == 0 ? 2.1f : 1.35f);
            }
        }
    }

    sealed class WindowsSidebarEdgeDrawable : IDrawable
    {
        public float LineX { get; set; }
        public float TabLeft { get; set; }
        /// <summary>
        /// The default of −1, like a non-positive TabHeight, makes Draw paint only the vertical
        /// line and skip the tab.
        /// </summary>
        public float TabTop { get; set; } = -1;
        public float TabHeight { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var x = LineX;
            canvas.StrokeSize = 1;
            canvas.StrokeColor = WindowsLine;
            canvas.DrawLine(x, 0, x, dirtyRect.Height);
            if (TabTop < 0 || TabHeight <= 0) return;

            var left = TabLeft;
            // The tab ends 10 units left of the line. If TabLeft lies past that point, the width
            // clamps to 0.
            var connect = x - 10;
            canvas.FillColor = Color.FromArgb("#0A1C2B");
            // The corner radii are 0, 9, 0, 9, so only the right-hand corners are rounded.
            canvas.FillRoundedRectangle(left, TabTop, MathF.Max(0, connect - left), TabHeight, 0, 9, 0, 9);

            canvas.FillColor = WindowsGreen;
            // The accent bar is inset 9 from the tab's top and bottom. Example: TabHeight 40 gives
            // a 22-high bar starting at TabTop + 9. A tab 18 high or less gives a zero-height bar.
            canvas.FillRoundedRectangle(left, TabTop + 9, 3, MathF.Max(0, TabHeight - 18), 1.5f);
        }
    }

    /// <summary>Плитка каталога: тот же знак сервиса, что в списке иконок приложения (PNG),
    /// но не квадратом-требующей иконкой, а плиткой с аккуратным внутренним отступом.</summary>
    static Border WindowsAppIcon(string serviceId, double size)
    {
        // The image file name is built from the service id plus ".scale-100.png". Padding 6 keeps
        // the image inset from the border, so a size of 40 leaves about 28 for the image. Only
        // "openai" and "appletv" get a white tile, and every other id gets the faint green fill.
        return new Border
        {
            WidthRequest = size, HeightRequest = size,
            Padding = 6, StrokeThickness = 1,
            Stroke = WindowsGreen.WithAlpha(.16f),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = serviceId is "openai" or "appletv" ? Colors.White : WindowsGreen.WithAlpha(.09f),
            VerticalOptions = LayoutOptions.Center,
            Content = new Image
            {
                Source = ImageSource.FromFile($"{serviceId}.scale-100.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
    }

    /// <summary>Карточка панели с тонкой границей и закруглением.</summary>
    static Border CreateWindowsCard(View content, Thickness padding) => new()
    {
        Padding = padding,
        Stroke = Color.FromArgb("#20394A"),
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
        BackgroundColor = WindowsPanel,
        Content = content
    };

    /// <summary>
    /// A null fontFamily falls back to "Segoe UI". Every label built here tail-truncates and is
    /// vertically centered, whatever the caller passes.
    /// </summary>
    static Label WindowsLabel(string text, double size, Color color, bool bold = false, string? fontFamily = null, double letterSpacing = 0) => new()
    {
        Text = text, FontFamily = fontFamily ?? "Segoe UI", FontSize = size, TextColor = color,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, CharacterSpacing = letterSpacing,
        LineBreakMode = LineBreakMode.TailTruncation, VerticalTextAlignment = TextAlignment.Center
    };

}
