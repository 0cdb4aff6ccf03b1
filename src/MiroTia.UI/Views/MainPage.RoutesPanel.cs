/*
 * Supplies pieces of the main page: fixed node and edge data for a mesh drawable, an on/off switch
 * built from two borders, and a routes panel that lists routable services either as rows or, for
 * games, as a grid of tiles. The panel splits the shared service catalogue by a fixed list of game
 * ids, so a panel built with games true and one built with false show disjoint sets that together
 * cover the catalogue. Each shown service gets a switch and a details view, both looked up by
 * service id without regard to case. The tile grid recomputes its column count as its width
 * changes and re-places every tile in catalogue order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Shapes;
using MiroTia.Accounts;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.UI.ViewModels;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

public sealed partial class MainPage : ContentPage
{
    private sealed partial class TorterelMeshDrawable : IDrawable
    {
        /// <summary>
        /// Fourteen points with both coordinates between 0 and 1. Edges refers to them by position,
        /// so reordering this array changes which points are joined.
        /// </summary>
        private static readonly (float X, float Y)[] Nodes =
        [
            (.06f, .12f), (.20f, .25f), (.39f, .10f), (.53f, .29f), (.72f, .13f), (.92f, .24f),
            (.12f, .52f), (.31f, .66f), (.51f, .50f), (.73f, .68f), (.91f, .54f),
            (.23f, .91f), (.52f, .87f), (.82f, .91f)
        ];

        /// <summary>
        /// Pairs of positions in Nodes, each between 0 and 13. A new edge to an added node must use
        /// that node's position in Nodes.
        /// </summary>
        private static readonly (int A, int B)[] Edges =
        [
            (0, 1), (0, 2), (1, 2), (1, 3), (2, 3), (2, 4), (3, 4), (3, 6), (3, 7), (4, 5), (4, 8),
            (5, 10), (6, 7), (6, 8), (7, 8), (7, 11), (7, 12), (8, 9), (8, 12), (9, 10), (9, 12),
            (9, 13), (10, 13), (11, 12), (12, 13)
        ];
    }

    /// <summary>
    /// The state changes in only two ways: Set repaints without notifying anyone, and a tap flips
    /// the state and then raises Toggled.
    /// </summary>
    private sealed class WindowsToggle : Border
    {
        private readonly Border _thumb;
        private bool _isOn;

        /// <summary>
        /// Raised with the new state, and only after a user tap. Calls to Set never raise it.
        /// </summary>
        public event Action<bool>? Toggled;

        public WindowsToggle(string accessibleName, string automationId)
        {
            WidthRequest = 38;
            HeightRequest = 22;
            Padding = 0;
            StrokeThickness = 1;
            StrokeShape = new RoundRectangle { CornerRadius = 11 };
            HorizontalOptions = LayoutOptions.End;
            VerticalOptions = LayoutOptions.Center;
            AutomationId = automationId;
            AutomationProperties.SetName(this, accessibleName);
            _thumb = new Border
            {
                WidthRequest = 14,
                HeightRequest = 14,
                Padding = 0,
                StrokeThickness = 0,
                StrokeShape = new Ellipse(),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
            };
            Content = _thumb;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                // A disabled switch ignores taps, so neither the state nor Toggled changes.
                if (!IsEnabled) return;
                // The state is updated before Toggled is raised, so handlers that read IsOn see
                // the new value.
                Set(!_isOn);
                Toggled?.Invoke(_isOn);
            };
            GestureRecognizers.Add(tap);
            // Paints the off look at once, so a new switch shows as off before anyone calls Set.
            Set(false);
        }

        public bool IsOn => _isOn;

        /// <summary>
        /// Repaints without raising Toggled, so code can show a loaded value without setting off
        /// the tap handlers.
        /// </summary>
        public void Set(bool value)
        {
            _isOn = value;
            Stroke = value ? WindowsGreen.WithAlpha(.65f) : Color.FromArgb("#365263");
            BackgroundColor = value ? WindowsGreen.WithAlpha(.72f) : Color.FromArgb("#172E3C");
            _thumb.BackgroundColor = value ? Color.FromArgb("#F1FFF9") : Color.FromArgb("#91A7B5");
            // A left margin of 3 or 19 puts the 14-wide thumb near the left end of the 38-wide
            // track when off and near the right end when on.
            _thumb.Margin = new Thickness(value ? 19 : 3, 0, 0, 0);
        }
    }

    private sealed partial class WindowsRoutesPanel : ContentView
    {
        /// <summary>
        /// True for the game panel. It decides which catalogue entries are shown and whether they
        /// are laid out as tiles or as rows.
        /// </summary>
        private readonly bool _games;
        /// <summary>
        /// GetService returns null for a service that isn't registered, so each of these may be
        /// null. The constructor subscribes to engine state only when that service is present.
        /// </summary>
        private readonly IVpnServiceRoutingPolicyStore? _store;
        private readonly IVpnServiceRoutingEngineState? _engineState;
        private readonly IVpnEngine? _engine;
        private readonly ISystemJournal? _journal;
        private readonly VpnServiceRoutingProfile[] _routes;
        /// <summary>
        /// Ids shown by this panel. The dictionaries below use the same case-insensitive comparer,
        /// so ids that differ only in case count as one key.
        /// </summary>
        private readonly HashSet<string> _editable = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WindowsToggle> _toggles = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Picker> _pickers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Details view for each service id, filled by both the row builder and the tile builder.
        /// </summary>
        private readonly Dictionary<string, View> _details = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only for game tiles, because service rows create no state label.
        /// </summary>
        private readonly Dictionary<string, Label> _stateLabels = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Editor> _editors = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WindowsToggle> _directoryToggles = new(StringComparer.OrdinalIgnoreCase);
        private readonly Label _status;
        private VpnServiceRoutingPolicy? _draft;
        private string _savedFingerprint = string.Empty;
        private bool _loading;
        private bool _saving;
        private bool _saveAgain;
        private bool _savedWhileConnected;
        private string? _lastError;
        private CancellationTokenSource? _typingDelay;

        public WindowsRoutesPanel(bool games, IServiceProvider services)
        {
            _games = games;
            _store = services.GetService<IVpnServiceRoutingPolicyStore>();
            _engineState = services.GetService<IVpnServiceRoutingEngineState>();
            _engine = services.GetService<IVpnEngine>();
            _journal = services.GetService<ISystemJournal>();
            _routes = VpnServiceRoutingProfileCatalog.Available.ToArray();
            var title = WindowsLabel(games ? "GameBooster" : "Маршруты сервисов", 22, WindowsInk, true);
            var subtitle = WindowsLabel(
                games
                    ? "Игровые маршруты работают отдельно от маршрутов сервисов."
                    : "Направляйте отдельные приложения через VPN или оставляйте обычное подключение.",
                11, WindowsMuted);
            subtitle.LineBreakMode = LineBreakMode.WordWrap;
            _status = WindowsLabel(string.Empty, 11, WindowsMuted);
            _status.LineBreakMode = LineBreakMode.WordWrap;
            _status.Margin = new Thickness(2, 2, 2, 0);
            _status.AutomationId = games ? "GameRoutesStatus" : "ServiceRoutesStatus";
            var root = new VerticalStackLayout { Spacing = 9, Padding = new Thickness(0, 0, 16, 0) };
            var header = new VerticalStackLayout { Spacing = 6, Margin = new Thickness(0, 0, 0, 9) };
            header.Children.Add(title);
            header.Children.Add(subtitle);
            root.Add(header);
            // Keeps each service whose presence in the fixed game-id list equals the games flag.
            // With games true only listed ids such as valorant remain; with false, every other
            // service remains.
            var editableCatalog = VpnServiceCatalog.Services
                .Where(service => service.Id switch
                {
                    "kcdmp" or "valorant" or "chesscom" or "blizzard" or "repo" or "peak" or "roblox" or "vrchat" or
                        "robrun" or "marvelrivals" or "clashofclans" or "civilization" or "nte" or "battlefield" or
                        "clashroyale" or "apexlegends" or "callofduty" or "brawlstars" or "rainbowsix" or "gtaonline" => true,
                    _ => false
                } == games)
                .ToArray();
            foreach (var service in editableCatalog) _editable.Add(service.Id);
            root.Add(games ? BuildGameTiles(editableCatalog) : BuildServiceRows(editableCatalog));
            root.Add(_status);
            Content = new ScrollView { Content = root };
            // Posts RefreshStatus to the main thread instead of running it inside the Changed
            // event.
            if (_engineState is not null) _engineState.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshStatus);
            // Called once here so the status label is filled before any Changed event arrives.
            RefreshStatus();
        }

        private View BuildServiceRows(IReadOnlyList<VpnRoutableService> catalog)
        {
            var list = new VerticalStackLayout { Spacing = 9 };
            foreach (var service in catalog)
            {
                var toggle = CreateToggle(service);
                var texts = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
                texts.Children.Add(WindowsLabel(service.Name, 12, WindowsInk, true));
                texts.Children.Add(DescriptionLabel(service));
                var row = new Grid { ColumnSpacing = 12 };
                // The fixed 34-unit column matches the icon size. The text column takes the
                // remaining width, and the switch column sizes to the switch.
                row.ColumnDefinitions.Add(new ColumnDefinition(34));
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                row.Add(WindowsAppIcon(service.Id, 34), 0, 0);
                row.Add(texts, 1, 0);
                row.Add(toggle, 2, 0);
                var details = new VerticalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
                details.Children.Add(row);
                var editor = BuildRouteDetails(service);
                details.Add(editor);
                // Kept so the details view of a service can be found by its id later.
                _details[service.Id] = editor;
                var border = new Border
                {
                    MinimumHeightRequest = 73,
                    Padding = new Thickness(WindowsSidebarRightPadding, 13),
                    Stroke = Color.FromArgb("#1E3A4C"),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 11 },
                    BackgroundColor = Color.FromArgb("#0A1E2E"),
                    Content = details,
                    AutomationId = "ServiceCard_" + service.Id
                };
                // The tooltip is set only when the coverage note has visible text.
                if (!string.IsNullOrWhiteSpace(service.CoverageNote)) ToolTipProperties.SetText(border, service.CoverageNote);
                list.Add(border);
            }
            return list;
        }

        private View BuildGameTiles(IReadOnlyList<VpnRoutableService> catalog)
        {
            // _tileGrid is assigned before SizeChanged is hooked and before Relayout runs, because
            // both Relayout overloads read it.
            var grid = _tileGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12, Padding = new Thickness(0, 6, 0, 0) };
            grid.SizeChanged += Relayout;
            for (var index = 0; index < catalog.Count; index++)
            {
                var service = catalog[index];
                var header = new Grid();
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                var icon = WindowsAppIcon(service.Id, 32);
                icon.HorizontalOptions = LayoutOptions.Start;
                header.Add(icon, 0, 0);
                header.Add(CreateToggle(service), 1, 0);
                var title = WindowsLabel(GameTitle(service), 14, WindowsInk, true);
                title.Margin = new Thickness(0, 6, 0, 0);
                var state = WindowsLabel("Выключен", 10, WindowsMuted, true);
                _stateLabels[service.Id] = state;
                var editor = BuildRouteDetails(service);
                _details[service.Id] = editor;
                var description = DescriptionLabel(service);
                description.MaxLines = 2;
                description.LineBreakMode = LineBreakMode.TailTruncation;
                var content = new Grid { RowSpacing = 4 };
                // Row 0 stays empty and takes any spare height as a star row. That pushes the
                // header, title, description and details to the bottom of a tall tile.
                content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
                content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                content.Add(header, 0, 1);
                content.Add(title, 0, 2);
                content.Add(description, 0, 3);
                content.Add(editor, 0, 4);
                var tile = CreateGameTile(service.Id, content);
                tile.MinimumHeightRequest = 240;
                tile.VerticalOptions = LayoutOptions.Start;
                tile.SizeChanged += (_, _) =>
                {
                    // Keeps each tile about 1.55 times as tall as it is wide: a 200-wide tile asks
                    // for at least 310. The width check stops a zero-width pass from setting the
                    // height to 0. The change must exceed 1 so that rounding-sized differences
                    // don't reset the height again and again.
                    var minimumHeight = Math.Round(tile.Width * 1.55);
                    if (tile.Width > 0 && Math.Abs(tile.MinimumHeightRequest - minimumHeight) > 1) tile.MinimumHeightRequest = minimumHeight;
                };
                tile.AutomationId = "ServiceCard_" + service.Id;
                if (!string.IsNullOrWhiteSpace(service.CoverageNote)) ToolTipProperties.SetText(tile, service.CoverageNote);
                grid.Add(tile);
            }
            // Starts with four columns before any width is known. The SizeChanged handler corrects
            // the count once the grid has been measured.
            Relayout(4);
            return grid;
        }

        private const double MinimumGameTileWidth = 200;
        private Grid? _tileGrid;

        // As many columns as the grid's width allows.
        private void Relayout(object? sender, EventArgs e)
        {
            if (_tileGrid is not { Width: > 0 } grid) return;
            // Each column needs 200 plus one spacing, but the last column has no trailing spacing,
            // hence the added ColumnSpacing. An 860-wide grid with spacing 12 and no side padding
            // gives (860 + 12) / 212 ≈ 4.1, so 4 columns.
            var fit = (int)((grid.Width - grid.Padding.HorizontalThickness + grid.ColumnSpacing) / (MinimumGameTileWidth + grid.ColumnSpacing));
            // Rebuilds only when the count changes, and never goes below one column, however
            // narrow the grid.
            if (Math.Max(1, fit) != grid.ColumnDefinitions.Count) Relayout(Math.Max(1, fit));
        }

        // Places the tiles row by row, in catalogue order, into equal columns.
        private void Relayout(int columns)
        {
            // Needs _tileGrid to be set and columns to be at least 1, since the index arithmetic
            // divides by it.
            var grid = _tileGrid!;
            // Both definition lists are cleared first, so a smaller count leaves no stale columns
            // or rows behind.
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (var index = 0; index < grid.Children.Count; index++)
            {
                // A new auto-height row starts at each multiple of columns. With 4 columns, tile
                // index 5 goes to row 1, column 1.
                if (index % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                grid.SetColumn(grid.Children[index], index % columns);
                grid.SetRow(grid.Children[index], index / columns);
            }
        }
    }
}
