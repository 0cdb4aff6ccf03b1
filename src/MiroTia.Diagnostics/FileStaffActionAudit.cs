/*
 * Records staff actions as one JSON object per line, in files split by area and by the UTC day of
 * each entry. WriteAsync truncates the fields and serializes the entry. Under a single-slot lock
 * it then picks a file with room through GetWritablePath and CanAppend, appends the line and
 * forces the bytes to disk. ReadAsync parses every file of an area, skipping malformed lines, and
 * returns the newest entries by timestamp. The size limit set in the constructor decides when a
 * day rolls over to a numbered file.
 */
using System.Text.Json;

namespace MiroTia.Diagnostics;

/// <summary>Append-only JSONL action journal for administration and support operators. Writes use FileOptions.WriteThrough and Flush(true).</summary>
public sealed class FileStaffActionAudit : IStaffActionAudit
{
    private readonly string directory;
    private readonly long _maxFileBytes;
    /// <summary>
    /// Web defaults give camelCase property names, and ReadAsync uses the same options, so written
    /// lines deserialize back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes writes within this instance, so one record's size check and append can't
    /// interleave with another record's.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public FileStaffActionAudit(string directory, long maxFileBytes = 10 * 1024 * 1024) { this.directory = directory ?? throw new ArgumentNullException(nameof(directory)); if (maxFileBytes < 256) throw new ArgumentOutOfRangeException(nameof(maxFileBytes), "Audit file limit must be at least 256 bytes."); _maxFileBytes = maxFileBytes; }

    public async Task WriteAsync(StaffAuditArea area, Guid actorAccountId, string actorRole, string action, string targetType, string targetId, string outcome = "Succeeded", CancellationToken cancellationToken = default)
    {
        // Fields are cut to fixed lengths, so a 30-character role keeps its first 24 characters.
        // The UTC timestamp also picks the day in the file name.
        var entry = new StaffAuditEntry(DateTimeOffset.UtcNow, area, actorAccountId, Limit(actorRole, 24), Limit(action, 80), Limit(targetType, 40), Limit(targetId, 100), Limit(outcome, 32));
        var areaName = area == StaffAuditArea.Administration ? "admin" : "support";
        // The trailing newline ends the JSONL record that ReadAsync reads back line by line.
        // Serialization happens before the lock is taken.
        var json = JsonSerializer.Serialize(entry, JsonOptions) + "\n";
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(directory);
            // Audit records are security evidence; deny group/world read.
            RestrictDirectoryPermissions(directory);
            // An oversized record goes whole into an empty file rather than being cut.
            var path = GetWritablePath(areaName, entry.Timestamp, System.Text.Encoding.UTF8.GetByteCount(json));
            // FileShare.Read lets readers open the file while it is being appended to.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough);
            RestrictFilePermissions(path);
            await using var writer = new StreamWriter(stream);
            // The writer flush moves the text into the FileStream before Flush(true) asks the OS
            // to push it to disk.
            await writer.WriteAsync(json.AsMemory(), cancellationToken); await writer.FlushAsync(cancellationToken); stream.Flush(true);   // durable immediately
        }
        finally { _writeLock.Release(); }
    }

    private string GetWritablePath(string areaName, DateTimeOffset timestamp, int incomingBytes)
    {
        // Names look like admin-actions-yyyyMMdd.jsonl, then admin-actions-yyyyMMdd-001.jsonl,
        // -002 and so on once earlier files are full.
        var baseName = $"{areaName}-actions-{timestamp:yyyyMMdd}";
        var first = Path.Combine(directory, baseName + ".jsonl");
        if (CanAppend(first, incomingBytes)) return first;
        for (var index = 1; ; index++)
        {
            var candidate = Path.Combine(directory, $"{baseName}-{index:D3}.jsonl");
            if (CanAppend(candidate, incomingBytes)) return candidate;
        }
    }

    private bool CanAppend(string path, int incomingBytes)
    {
        if (!File.Exists(path)) return true;
        var length = new FileInfo(path).Length;
        // With the 10 MiB default (10,485,760 bytes), a file at 10,485,700 bytes takes a 60-byte
        // record but not a 61-byte one. An empty file takes a record of any size.
        return length == 0 || length + incomingBytes <= _maxFileBytes;
    }

    private static void RestrictDirectoryPermissions(string path)
    {
        // Windows keeps the inherited ACLs.
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void RestrictFilePermissions(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public async Task<IReadOnlyList<StaffAuditEntry>> ReadAsync(StaffAuditArea area, int limit = 200, CancellationToken cancellationToken = default)
    {
        var areaName = area == StaffAuditArea.Administration ? "admin" : "support";
        var entries = new List<StaffAuditEntry>();
        if (!Directory.Exists(directory)) return entries;
        foreach (var path in Directory.EnumerateFiles(directory, areaName + "-actions-*.jsonl").OrderByDescending(x => x, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                try { var entry = JsonSerializer.Deserialize<StaffAuditEntry>(line, JsonOptions); if (entry is not null) entries.Add(entry); }
                catch (JsonException) { /* Skip a malformed line and keep reading. */ }
            }
        }
        // Every matching file is read in full before sorting by timestamp, and the limit is
        // clamped, so 0 gives one entry and 5000 gives 1000.
        return entries.OrderByDescending(x => x.Timestamp).Take(Math.Clamp(limit, 1, 1000)).ToArray();
    }
    private static string Limit(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];
}
