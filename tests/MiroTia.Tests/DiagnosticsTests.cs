/*
 * Covers three diagnostics pieces. The system journal: writing, searching by text and level,
 * exporting a report, and redacting secrets. The file-based staff action audit: reading per area
 * newest first, and rolling files over by size. `ModuleMonitor`: turning health checks into
 * reports and journal entries. Each test instance works in its own temp directory, deleted on
 * dispose.
 */
using MiroTia.Diagnostics;

namespace MiroTia.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("mirotia-tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task SerilogSystemJournal_writes_searches_exports_and_redacts_secrets()
    {
        using var journal = new SerilogSystemJournal(_directory);
        // The values after `token=` and `password:` must come back as `[REDACTED]`.
        await journal.WriteAsync(JournalLevel.Information, "Accounts", "SignedIn", "Вход выполнен; token=abc123 password: hunter2");
        await journal.WriteAsync(JournalLevel.Error, "VpnEngine", "ConnectionFailed", "Tunnel failed.",
            new InvalidOperationException("Authorization: Bearer xyz789, Authorization: Basic dXNlcjpwYXNz"));

        // The lower-case query still finds the "SignedIn" entry, so text search ignores case.
        var byText = await journal.SearchAsync("signedin");
        var errors = await journal.SearchAsync(level: JournalLevel.Error);
        string report = await File.ReadAllTextAsync(await journal.ExportReportAsync());

        var entry = Assert.Single(byText);
        // Redaction applies to the stored description that search returns, not only to the export.
        Assert.Equal((JournalLevel.Information, "Accounts", "Вход выполнен; token=[REDACTED] password: [REDACTED]"), (entry.Level, entry.Module, entry.Description));
        var error = Assert.Single(errors);
        Assert.Equal("ConnectionFailed", error.Event);
        Assert.Contains("InvalidOperationException", error.Exception);
        Assert.Contains("[VpnEngine] [ConnectionFailed] Tunnel failed.", report);
        Assert.DoesNotContain("abc123", report);
        Assert.DoesNotContain("hunter2", report);
        Assert.DoesNotContain("xyz789", report);
        Assert.DoesNotContain("dXNlcjpwYXNz", report);
    }

    [Fact]
    public async Task FileStaffActionAudit_reads_back_what_it_wrote_newest_first_per_area()
    {
        var audit = new FileStaffActionAudit(_directory);
        var actor = Guid.NewGuid();
        await audit.WriteAsync(StaffAuditArea.Support, actor, "support", "ReplySent", "Conversation", "17");
        // Only this write passes an outcome, "Failed". The next assertions read it back from the
        // newest entry.
        await audit.WriteAsync(StaffAuditArea.Support, actor, "support", "ConversationClosed", "Conversation", "17", "Failed");
        await audit.WriteAsync(StaffAuditArea.Administration, actor, "admin", "UserBlocked", "Account", "42");

        var support = await audit.ReadAsync(StaffAuditArea.Support);

        // Newest first: the later "ConversationClosed" comes before "ReplySent". The
        // Administration entry is kept out of the Support read.
        Assert.Equal(["ConversationClosed", "ReplySent"], support.Select(entry => entry.Action));
        Assert.Equal((actor, "Failed", "17"), (support[0].ActorAccountId, support[0].Outcome, support[0].TargetId));
        Assert.Equal("UserBlocked", Assert.Single(await audit.ReadAsync(StaffAuditArea.Administration)).Action);
    }

    [Fact]
    public async Task FileStaffActionAudit_rolls_over_to_a_new_file_past_the_size_limit()
    {
        // With a 256-byte limit, each record forces a new file. Three writes give three files,
        // none over the limit.
        var audit = new FileStaffActionAudit(_directory, maxFileBytes: 256);
        for (var index = 0; index < 3; index++)
        {
            await audit.WriteAsync(StaffAuditArea.Administration, Guid.NewGuid(), "admin", "TariffChanged", "Tariff", index.ToString());
        }

        var files = Directory.GetFiles(_directory, "admin-actions-*.jsonl");
        Assert.Equal(3, files.Length);
        Assert.All(files, file => Assert.True(new FileInfo(file).Length <= 256));
        // Reading gathers the entries from all the rolled-over files.
        Assert.Equal(3, (await audit.ReadAsync(StaffAuditArea.Administration)).Count);
    }

    [Fact]
    public async Task ModuleMonitor_reports_a_throwing_check_Unavailable_and_journals_it()
    {
        using var journal = new SerilogSystemJournal(_directory);
        // One check is healthy, one degraded and one throws, so each outcome path of the monitor
        // runs.
        var monitor = new ModuleMonitor(
            [new Check("Storage", () => (ModuleHealth.Healthy, "OK")),
             new Check("Accounts", () => (ModuleHealth.Degraded, "Сервер отвечает медленно.")),
             new Check("VpnEngine", () => throw new IOException("driver missing"))],
            journal);

        var reports = await monitor.CheckAllAsync();

        // Reports keep the order of the checks. The throwing check is reported as Unavailable.
        Assert.Equal([ModuleHealth.Healthy, ModuleHealth.Degraded, ModuleHealth.Unavailable], reports.Select(report => report.Health));
        // The throw is journalled as the only Error, "HealthCheckFailed", with its exception text.
        // The degraded check gives the only Warning. The healthy one journals at neither level.
        var failed = Assert.Single(await journal.SearchAsync(level: JournalLevel.Error));
        Assert.Equal(("VpnEngine", "HealthCheckFailed"), (failed.Module, failed.Event));
        Assert.Contains("driver missing", failed.Exception);
        Assert.Equal("Accounts", Assert.Single(await journal.SearchAsync(level: JournalLevel.Warning)).Module);
    }

    /// <summary>
    /// `Task.FromResult(check())` runs the delegate first, so a throwing check throws from
    /// `CheckAsync` itself rather than returning a faulted task.
    /// </summary>
    private sealed class Check(string module, Func<(ModuleHealth, string)> check) : IModuleHealthCheck
    {
        public string Module => module;

        public Task<(ModuleHealth Health, string Message)> CheckAsync(CancellationToken cancellationToken = default) => Task.FromResult(check());
    }
}
