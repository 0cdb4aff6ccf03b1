/*
 * Runs a standalone splash window with a pulsing mark, a status line, a progress bar, a download
 * line and a skip button. Callers may drive it from any thread, because every UI change is posted
 * through the injected dispatcher. Callers first open and centre the window, which also starts the
 * pulse. They then feed it status, progress and download figures. Completing it fills the bar,
 * stops the pulse by its name and closes the window.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;

namespace MiroTia.UI.Views;

/// <summary>
/// The splash window shown while the app window waits off-screen: status, progress of the update check
/// and of a download, and a skip button for the download. Every call is marshalled through the page's dispatcher.
/// </summary>
public sealed class StartupOverlayWindow : Window
{
    private static readonly Color Background = Color.FromArgb("#061322");
    private static readonly Color Ink = Color.FromArgb("#F5F7FB");
    private static readonly Color Muted = Color.FromArgb("#8FA3B8");
    private static readonly Color Accent = Color.FromArgb("#68E2BF");

    private readonly IDispatcher _dispatcher;
    private readonly Label _status = new() { FontSize = 14, TextColor = Ink, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };
    private readonly Label _download = new() { FontSize = 12, TextColor = Muted, HorizontalTextAlignment = TextAlignment.Center, IsVisible = false };
    /// <summary>
    /// Starts at 0.05 so the bar is visibly non-empty before any progress arrives.
    /// </summary>
    private readonly ProgressBar _progress = new() { Progress = 0.05, ProgressColor = Accent, WidthRequest = 260 };
    private readonly Button _skip = new() { Text = "Пропустить", IsVisible = false, BackgroundColor = Colors.Transparent, TextColor = Muted, BorderColor = Muted, BorderWidth = 1, CornerRadius = 12, HorizontalOptions = LayoutOptions.Center };
    private readonly Border _mark;

    public StartupOverlayWindow(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        Title = "Torterel VPN";
        Width = 420;
        Height = 320;
        // The button only raises SkipRequested; what skipping does is left to the subscriber.
        _skip.Clicked += (_, _) => SkipRequested?.Invoke();
        _mark = new Border
        {
            WidthRequest = 64,
            HeightRequest = 64,
            StrokeThickness = 0,
            BackgroundColor = Accent,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            HorizontalOptions = LayoutOptions.Center,
            Content = new Label { Text = "T", FontSize = 28, FontAttributes = FontAttributes.Bold, TextColor = Background, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center }
        };
        var title = new Label { Text = "Torterel VPN", FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Ink, HorizontalTextAlignment = TextAlignment.Center };
        var page = new ContentPage
        {
            BackgroundColor = Background,
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Padding = new Thickness(28),
                VerticalOptions = LayoutOptions.Center,
                Children = { _mark, title, _status, _progress, _download, _skip }
            }
        };
        NavigationPage.SetHasNavigationBar(page, false);
        Page = page;
    }

    /// <summary>The person asked to skip the running download.</summary>
    public event Action? SkipRequested;

    public void SetStatus(string text) => _dispatcher.Dispatch(() => _status.Text = text);

    /// <summary>Opens the splash centred on the main display and lets its mark breathe until it completes.</summary>
    public void Start() => _dispatcher.Dispatch(() =>
    {
        var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
        // Display sizes are in pixels, so dividing by density gives window units. A
        // 1920-pixel-wide display at density 1.5 is 1280 wide, so X = (1280 - 420) / 2 = 430.
        // Math.Max keeps the window at 0 when the display is narrower than it.
        X = Math.Max(0, (display.Width / display.Density - Width) / 2);
        Y = Math.Max(0, (display.Height / display.Density - Height) / 2);
        Application.Current?.OpenWindow(this);
        // The animation value runs from 0 to 1 over 1200 ms, so the scale rises to 1.05 at the
        // midpoint and returns to 1. Because repeat always returns true, it loops until
        // CompleteAsync aborts "StartupPulse".
        _mark.Animate(
            "StartupPulse",
            new Animation(value => _mark.Scale = 1 + 0.05 * Math.Sin(value * Math.PI)),
            length: 1200,
            repeat: () => true);
    });

    public void ShowSkip(bool visible) => _dispatcher.Dispatch(() => _skip.IsVisible = visible);

    /// <summary>
    /// Values outside 0 to 1 are clamped, so 1.3 fills the bar and -0.2 empties it.
    /// </summary>
    public void SetProgress(float value) => _dispatcher.Dispatch(() => _progress.Progress = Math.Clamp(value, 0, 1));

    /// <summary>Shows how much of the package has arrived; without a known size only the amount and speed.</summary>
    public void SetDownloadProgress(long bytesReceived, long? totalBytes, double bytesPerSecond) => _dispatcher.Dispatch(() =>
    {
        _download.IsVisible = true;
        var received = FormatMegabytes(bytesReceived);
        // The speed is truncated to whole bytes before formatting, so 1,572,864 bytes per second
        // shows as 1.5 МБ/с, using the current culture's decimal separator.
        var speed = FormatMegabytes((long)bytesPerSecond) + "/с";
        // Only a positive known total drives the bar: 5,242,880 of 10,485,760 bytes sets it to 0.5
        // and reads "5.0 МБ из 10.0 МБ". A null or zero total skips the division and leaves the
        // bar where it was.
        if (totalBytes is > 0)
        {
            _progress.Progress = Math.Clamp((double)bytesReceived / totalBytes.Value, 0, 1);
            _download.Text = $"{received} из {FormatMegabytes(totalBytes.Value)} · {speed}";
        }
        else
        {
            _download.Text = $"{received} · {speed}";
        }
    });

    public void EndDownload() => _dispatcher.Dispatch(() =>
    {
        _download.IsVisible = false;
        _download.Text = string.Empty;
    });

    /// <summary>Fills the progress bar, stops the animation and closes the splash.</summary>
    public Task CompleteAsync() => _dispatcher.DispatchAsync(async () =>
    {
        // The fill is awaited before the pulse stops and the window closes, and the returned task
        // completes only after the close call has run.
        await _progress.ProgressTo(1, 250, Easing.CubicOut);
        _mark.AbortAnimation("StartupPulse");
        await Task.Delay(150);
        Application.Current?.CloseWindow(this);
    });

    /// <summary>
    /// Divides by 1024 twice for binary megabytes with one decimal, so 3,670,016 bytes gives 3.5
    /// МБ.
    /// </summary>
    private static string FormatMegabytes(long bytes) => $"{bytes / 1024d / 1024d:0.0} МБ";
}
