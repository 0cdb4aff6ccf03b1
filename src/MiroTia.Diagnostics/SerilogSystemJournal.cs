/*
 * Writes journal records to Serilog text files that roll daily and by size, and reads them back
 * for searching and export. WriteAsync redacts credentials and adds module, event and an
 * upper-case level name to each record through the output template. ParseEntries relies on that
 * exact header layout and those level names to rebuild JournalEntry values, treating non-header
 * lines as continuation text of the record before them. ExportReportAsync copies the raw log files
 * into a new report file in the same directory.
 */
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace MiroTia.Diagnostics;

public sealed class SerilogSystemJournal : ISystemJournal, IDisposable
{
    private readonly Serilog.ILogger _logger;
    private readonly string _directory;

    /// <summary>
    /// Serilog inserts the roll date into the mirotia- file name, and a sequence number after a
    /// size roll, which is why readers glob mirotia-*.log. The defaults are 2 × 1024 × 1024 =
    /// 2,097,152 bytes per file and ten retained files.
    /// </summary>
    public SerilogSystemJournal(string directory, long fileSizeLimitBytes = 2 * 1024 * 1024, int retainedFileCount = 10)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
        // The Debug minimum lets every JournalLevel through, and shared mode lets other processes
        // write to the same file.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: Path.Combine(directory, "mirotia-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: fileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: retainedFileCount,
                shared: true,
                outputTemplate: "[{Timestamp:yyyy-MM-dd}] [{Timestamp:HH:mm:ss.fff zzz}] [{LevelName}] [{Module}] [{EventName}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    public Task WriteAsync(JournalLevel level, string module, string eventName, string description, Exception? exception = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string safeDescription = Redact(description);
        // These names must match TryParseHeader's switch. Debug, Warning and Error come from the
        // enum name as DEBUG, WARNING and ERROR, while Information and Critical are spelled INFO
        // and CRITICAL.
        string levelName = level switch
        {
            JournalLevel.Information => "INFO",
            JournalLevel.Critical => "CRITICAL",
            _ => level.ToString().ToUpperInvariant()
        };
        Serilog.ILogger contextual = _logger
            .ForContext("Module", module)
            .ForContext("EventName", eventName)
            .ForContext("LevelName", levelName);
        // Critical, and any value not listed, is written at Serilog's Fatal level. The file text
        // still shows LevelName, not Serilog's own level.
        Serilog.Events.LogEventLevel serilogLevel = level switch
        {
            JournalLevel.Debug => Serilog.Events.LogEventLevel.Debug,
            JournalLevel.Information => Serilog.Events.LogEventLevel.Information,
            JournalLevel.Warning => Serilog.Events.LogEventLevel.Warning,
            JournalLevel.Error => Serilog.Events.LogEventLevel.Error,
            _ => Serilog.Events.LogEventLevel.Fatal
        };
        string? exceptionText = exception is null ? null : Redact(exception.ToString());
        // The exception is not passed to Serilog as an exception, so {Exception} in the template
        // renders empty. Instead the redacted exception text follows the description after a
        // newline, where ParseEntries reads it back as continuation lines.
        contextual.Write(serilogLevel, "{Description}{ExceptionDetails}", safeDescription, exceptionText is null ? "" : Environment.NewLine + exceptionText);
        // The write is synchronous, so the task is already complete.
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<JournalEntry>> SearchAsync(
        string? query = null,
        JournalLevel? level = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        List<JournalEntry> entries = [];
        if (!Directory.Exists(_directory))
        {
            return entries;
        }
        // Files are taken newest first by last write time, and each file's entries are reversed
        // below, so results run from newest to oldest.
        foreach (string file in Directory.EnumerateFiles(_directory, "mirotia-*.log").OrderByDescending(File.GetLastWriteTimeUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<string> fileLines = await ReadSharedLinesAsync(file, cancellationToken);
            IReadOnlyList<JournalEntry> parsed = ParseEntries(fileLines);
            foreach (JournalEntry entry in parsed.Reverse())
            {
                if (level.HasValue && entry.Level != level.Value)
                {
                    continue;
                }
                // The query is matched case-insensitively against ToFullText. It therefore sees
                // the seconds-precision time and the exception text, not the raw file line.
                if (!string.IsNullOrWhiteSpace(query) && !entry.ToString().Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                entries.Add(entry);
                // The limit is clamped to 1..5000: zero or a negative value returns at most one
                // entry, and 10000 returns at most 5000.
                if (entries.Count >= Math.Clamp(limit, 1, 5000))
                {
                    return entries;
                }
            }
        }
        return entries;
    }

    public async Task<string> ExportReportAsync(CancellationToken cancellationToken = default)
    {
        // The UTC time to the millisecond plus a GUID keeps names distinct, and CreateNew throws
        // rather than overwrite an existing file. The .txt name falls outside mirotia-*.log, so
        // reports are never searched or copied into later exports.
        string output = Path.Combine(
            _directory,
            $"diagnostic-report-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.txt");
        // Files are copied in enumeration order, not sorted by time.
        string[] files = Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "mirotia-*.log").ToArray()
            : [];
        await using FileStream stream = new(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await using StreamWriter writer = new(stream, Encoding.UTF8);
        await writer.WriteLineAsync($"Torterel VPN diagnostic report | {DateTimeOffset.UtcNow:O}");
        await writer.WriteLineAsync("Journal scope: every retained record, all levels (Debug through Critical), including full exception details.");
        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await writer.WriteLineAsync("--- " + Path.GetFileName(file) + " ---");
            foreach (string line in await ReadSharedLinesAsync(file, cancellationToken))
            {
                await writer.WriteLineAsync(line);
            }
        }
        return output;
    }

    private static string Redact(string value)
    {
        // Redact the credentials after any authorisation scheme (Bearer, Basic, ...) and credential
        // assignments, including common secret names embedded in larger diagnostic text.
        value = Regex.Replace(value, @"(?i)(authorization\s*[=:]\s*[a-z][\w-]*\s+)[^\s,;]+", "$1[REDACTED]");
        // This runs after the first pass, so an authorization header is matched twice.
        // "Authorization: Bearer abc" first becomes "Authorization: Bearer [REDACTED]" and then
        // "Authorization: [REDACTED] [REDACTED]". Names also match inside longer words, as in
        // access_token=xyz; becoming access_token=[REDACTED];.
        return Regex.Replace(
            value,
            @"(?i)(token|password|secret|private[_ -]?key|authorization)(\s*[=:]\s*)[^\s,;]+",
            "$1$2[REDACTED]");
    }

    /// <summary>
    /// Lines before a file's first header are dropped. Every other non-header line, including extra
    /// lines of a multi-line description, is added to the current entry's continuation and becomes
    /// its Exception.
    /// </summary>
    private static IReadOnlyList<JournalEntry> ParseEntries(IReadOnlyList<string> lines)
    {
        List<JournalEntry> entries = [];
        JournalEntry? current = null;
        StringBuilder continuation = new();

        void CompleteCurrent()
        {
            if (current is null)
            {
                return;
            }
            // Trailing newlines left by AppendLine are trimmed. If nothing remains, the entry
            // keeps a null Exception.
            string exception = continuation.ToString().TrimEnd('\r', '\n');
            entries.Add(current with { Exception = string.IsNullOrWhiteSpace(exception) ? null : exception });
        }

        foreach (string line in lines)
        {
            if (TryParseHeader(line, out JournalEntry? entry))
            {
                CompleteCurrent();
                current = entry;
                continuation.Clear();
                continue;
            }
            if (current is not null)
            {
                continuation.AppendLine(line);
            }
        }
        // Completes the last entry, which has no following header to do it.
        CompleteCurrent();
        return entries;
    }

    private static bool TryParseHeader(string line, out JournalEntry? entry)
    {
        entry = null;
        Match match = Regex.Match(line, @"^\[(?<date>\d{4}-\d{2}-\d{2})\] \[(?<time>[^]]+)\] \[(?<level>[^]]+)\] \[(?<module>[^]]*)\] \[(?<event>[^]]*)\] (?<description>.*)$");
        // The time group holds the whole HH:mm:ss.fff zzz text, for example 12:34:56.789 +02:00,
        // so the offset the logger wrote is parsed back.
        if (!match.Success || !DateTimeOffset.TryParse($"{match.Groups["date"].Value} {match.Groups["time"].Value}", out DateTimeOffset timestamp))
        {
            return false;
        }
        // Unknown level names fall back to Information.
        JournalLevel level = match.Groups["level"].Value switch
        {
            "DEBUG" => JournalLevel.Debug,
            "INFO" => JournalLevel.Information,
            "WARNING" => JournalLevel.Warning,
            "ERROR" => JournalLevel.Error,
            "CRITICAL" => JournalLevel.Critical,
            _ => JournalLevel.Information
        };
        entry = new(
            timestamp,
            level,
            match.Groups["module"].Value,
            match.Groups["event"].Value,
            match.Groups["description"].Value);
        return true;
    }

    private static async Task<string[]> ReadSharedLinesAsync(string file, CancellationToken cancellationToken)
    {
        // ReadWrite and Delete sharing lets the open logger keep appending, and lets rolling
        // remove old files, while this reader holds the file.
        await using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream, Encoding.UTF8);
        List<string> lines = [];
        while (true)
        {
            string? line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }
            lines.Add(line);
        }
        return [.. lines];
    }

    /// <summary>
    /// Disposing the Serilog logger flushes and closes its file sink.
    /// </summary>
    public void Dispose()
    {
        (_logger as IDisposable)?.Dispose();
    }
}
