/*
 * Shows a searchable list of diagnostics journal entries from IAppDiagnostics, with buttons to
 * check module health and to export the full journal. Each search edit and the page's Loaded event
 * rebuild the list through ReloadAsync, which builds one card per entry with copy and download
 * actions. Exports first produce a source file (from the journal or written to the cache folder),
 * copy it into a reports subfolder of Documents with a unique name, then delete the source file.
 * Failed exports are written back into the journal and shown in an alert.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Path = System.IO.Path;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using MiroTia.UI.Services;
using MiroTia.UseCases.Presentation;

namespace MiroTia.UI.Views;

public sealed class SystemJournalPage : ContentPage
{
    /// <summary>
    /// Holds the entry cards; ReloadAsync clears it and fills it again on every reload.
    /// </summary>
    private readonly VerticalStackLayout _items = new() { Spacing = 4 };
    private readonly Entry _search = new() { Placeholder = "Поиск по журналу" };
    private readonly IAppDiagnostics _journal;
    /// <summary>
    /// Increments once per reload; a reload whose number no longer matches this field was overtaken
    /// by a newer one and is dropped.
    /// </summary>
    private int _reload;

    public SystemJournalPage(IAppDiagnostics journal)
    {
        _journal = journal;
        Title = "Системный журнал";
        AppThemePreferences.ApplyPageBackground(this);
        _search.SetAppThemeColor(Entry.TextColorProperty, Color.FromArgb("#17191D"), Colors.White);
        // Every keystroke starts a reload, so several searches can run at once; the _reload check
        // inside ReloadAsync keeps only the latest one.
        _search.TextChanged += async (_, _) => await ReloadAsync();

        var export = new Button { Text = "Скачать полный журнал", HeightRequest = 46 };
        export.Clicked += async (_, _) =>
        {
            // Stays null if ExportReportAsync throws, and TryDelete ignores null, so the finally
            // block has nothing to delete in that case.
            string? reportPath = null;
            try
            {
                reportPath = await journal.ExportReportAsync();
                var savedPath = await SaveToReportsFolderAsync(reportPath, Path.GetFileName(reportPath), "Полный системный журнал Torterel VPN");
                if (savedPath is not null)
                {
                    await DisplayAlertAsync(
                        "Системный журнал",
                        "Полный журнал сохранён. В него включены записи всех уровней.\n\n" + savedPath,
                        "ОК");
                }
            }
            catch (Exception exception)
            {
                await LogExportFailureAsync("FullJournalExportFailed", exception);
                await DisplayAlertAsync("Ошибка экспорта", exception.Message, "ОК");
            }
            finally
            {
                // The exported file is only a source for the copy, so it is removed whether or not
                // saving succeeded.
                TryDelete(reportPath);
            }
        };

        var health = new Label();
        AppThemePreferences.ApplySecondaryText(health);
        // Kept hidden until the first module check so the empty label takes no space in its Auto
        // row.
        health.IsVisible = false;
        var check = new Button { Text = "Проверить модули", HeightRequest = 46 };
        check.Clicked += async (_, _) =>
        {
            var reports = await journal.CheckModulesAsync();
            // Each report becomes one line, for example "Module: Health — Description", joined
            // with newlines.
            health.Text = string.Join(Environment.NewLine, reports.Select(report => $"{report.Module}: {report.Health} — {report.Description}"));
            health.IsVisible = true;
        };

        var scroll = new ScrollView { Content = _items, Orientation = ScrollOrientation.Vertical, VerticalOptions = LayoutOptions.Fill, HorizontalOptions = LayoutOptions.Fill };
        Grid root = new()
        {
            Padding = 16,
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        root.Add(_search, 0, 0);
        root.Add(check, 0, 1);
        root.Add(health, 0, 2);
        root.Add(export, 0, 3);
        root.Add(scroll, 0, 4);
        Content = root;
        // Gives the first fill of the list, using whatever text the search box holds, which may be
        // empty.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Only the newest search is shown, and the list is cleared once its results are in.
        var reload = ++_reload;
        var entries = await _journal.SearchAsync(_search.Text, null, 300);
        // For example, typing two characters starts reloads 1 and 2; if reload 1 finishes after
        // reload 2 began, 1 != 2, so it returns and leaves the list alone.
        if (reload != _reload)
        {
            return;
        }
        _items.Children.Clear();
        foreach (var entry in entries)
        {
            Grid headerGrid = new()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            var eventLabel = new Label { Text = entry.Module + " · " + entry.Event, FontSize = 12, FontAttributes = FontAttributes.Bold };
            var timeLabel = new Label { Text = entry.Timestamp.ToLocalTime().ToString("dd.MM · HH:mm:ss"), FontSize = 12 };
            AppThemePreferences.ApplySecondaryText(eventLabel);
            AppThemePreferences.ApplySecondaryText(timeLabel);
            headerGrid.Add(eventLabel, 0, 0);
            headerGrid.Add(timeLabel, 1, 0);
            var level = new Label
            {
                Text = entry.Level.ToString().ToUpperInvariant(),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = entry.Level switch
                {
                    AppLogLevel.Error or AppLogLevel.Critical => Color.FromArgb("#E06464"),
                    AppLogLevel.Warning => Color.FromArgb("#D99735"),
                    _ => Color.FromArgb("#2884E8")
                }
            };
            var description = new Label { Text = entry.Description, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
            AppThemePreferences.ApplyPrimaryText(description);
            VerticalStackLayout body = new() { Spacing = 5 };
            body.Children.Add(headerGrid);
            body.Children.Add(level);
            body.Children.Add(description);
            // The details label and its toggle button are added only when the entry has a
            // non-blank exception text. The label starts hidden.
            if (!string.IsNullOrWhiteSpace(entry.Exception))
            {
                var details = new Label { Text = entry.Exception, FontSize = 10, FontFamily = "Consolas", LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
                AppThemePreferences.ApplySecondaryText(details);
                var showDetails = new Button { Text = "Показать полный текст ошибки", FontSize = 12 };
                showDetails.Clicked += (_, _) =>
                {
                    details.IsVisible = !details.IsVisible;
                    showDetails.Text = details.IsVisible ? "Скрыть подробности" : "Показать полный текст ошибки";
                };
                body.Children.Add(showDetails);
                body.Children.Add(details);
            }
            Grid actions = new() { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
            var copy = new Button { Text = "Копировать", FontSize = 12 };
            copy.Clicked += async (_, _) =>
            {
                try
                {
                    await Clipboard.Default.SetTextAsync(entry.ToFullText());
                    await DisplayAlertAsync("Системный журнал", "Полный текст записи скопирован.", "ОК");
                }
                catch (Exception exception)
                {
                    // Copy failures are only shown in an alert and, unlike download failures, are
                    // not written to the journal.
                    await DisplayAlertAsync("Ошибка копирования", exception.Message, "ОК");
                }
            };
            var download = new Button { Text = "Скачать запись", FontSize = 12 };
            download.Clicked += async (_, _) =>
            {
                // The GUID keeps the temporary file name unique, so two downloads at once do not
                // write the same cache file.
                var temporaryPath = Path.Combine(FileSystem.CacheDirectory, $"torterel-journal-entry-{Guid.NewGuid():N}.txt");
                try
                {
                    // UTF8Encoding(true) writes a byte order mark at the start of the file.
                    await File.WriteAllTextAsync(temporaryPath, entry.ToFullText(), new System.Text.UTF8Encoding(true));
                    // Builds a name from the sanitized event and the local timestamp.
                    // SaveToReportsFolderAsync then adds its own timestamp and GUID to it.
                    var entryFileName = $"torterel-{SafeFileName(entry.Event)}-{entry.Timestamp.ToLocalTime():yyyyMMdd-HHmmss}.txt";
                    var savedPath = await SaveToReportsFolderAsync(temporaryPath, entryFileName, "Запись журнала: " + entry.Event);
                    if (savedPath is not null)
                    {
                        await DisplayAlertAsync("Системный журнал", "Запись сохранена.\n\n" + savedPath, "ОК");
                    }
                }
                catch (Exception exception)
                {
                    await LogExportFailureAsync("JournalEntryExportFailed", exception);
                    await DisplayAlertAsync("Ошибка экспорта", exception.Message, "ОК");
                }
                finally
                {
                    // Runs after the copy into the reports folder or after a failure, so the cache
                    // copy never stays behind from this handler.
                    TryDelete(temporaryPath);
                }
            };
            actions.Add(copy, 0, 0);
            actions.Add(download, 1, 0);
            body.Children.Add(actions);
            copy.HeightRequest = 38;
            copy.Padding = new Thickness(8, 0);
            download.HeightRequest = 38;
            download.Padding = new Thickness(8, 0);
            var card = new Border
            {
                Padding = 10,
                Stroke = Color.FromArgb("#223D36"),
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Content = body
            };
            AppThemePreferences.ApplyCardBackground(card);
            _items.Children.Add(card);
        }
    }

    private Task<string?> SaveToReportsFolderAsync(string sourcePath, string suggestedName, string title)
    {
        // All of the work runs synchronously and the result is wrapped in a completed task. Errors
        // are thrown straight to the calling handler's catch.
        var reportsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(reportsDirectory))
        {
            throw new InvalidOperationException("Не удалось определить папку «Документы» Windows.");
        }

        reportsDirectory = Path.Combine(reportsDirectory, "Torterel VPN Reports");
        Directory.CreateDirectory(reportsDirectory);
        // Drops the suggested extension and always adds ".txt"; for example "report.log" becomes
        // "report-<time to milliseconds>-<guid>.txt", so repeated saves do not collide.
        var fileName = Path.GetFileNameWithoutExtension(suggestedName)
            + $"-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.txt";
        var destinationPath = Path.Combine(reportsDirectory, fileName);
        // With overwrite set to false, an existing file with the same name makes this throw
        // instead of being replaced. The unique name makes that case unlikely.
        File.Copy(sourcePath, destinationPath, overwrite: false);
        return Task.FromResult<string?>(destinationPath);
    }

    /// <summary>Uses a stable diagnostics event for file-system failures.</summary>
    private async Task LogExportFailureAsync(string eventName, Exception exception)
    {
        try
        {
            // Logged at Error level under module "SystemJournal", with the given event name and
            // the exception attached.
            await _journal.WriteAsync(
                AppLogLevel.Error,
                "SystemJournal",
                eventName,
                "The journal file could not be saved to the reports folder.",
                exception);
        }
        catch (Exception)
        {
            // The export alert is the primary user-facing failure channel.
        }
    }

    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '-', and dashes and spaces are
        // trimmed from both ends, so "a/b" becomes "a-b" where '/' is invalid.
        var safe = new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim('-', ' ');
        // If nothing is left after trimming, for example "///", the name falls back to "event".
        return string.IsNullOrWhiteSpace(safe) ? "event" : safe;
    }

    private static void TryDelete(string? path)
    {
        // A null or blank path means there is no file to remove, as when the export failed before
        // it returned a path.
        if (string.IsNullOrWhiteSpace(path)) return;
        // Only IO and access errors are ignored here. A failed delete leaves the file in place but
        // does not hide the export result, and any other exception still propagates.
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
