/*
 * Drives the application's update workflow against the in-process test server, whose release feed
 * is a temporary folder that the tests fill. Each test publishes a release folder before starting
 * the server and building a service container, and the installer is replaced by one that does
 * nothing. One test checks version comparison and platform filtering. The other checks that a
 * downloaded package is kept only while it matches what the feed announced.
 */
using Microsoft.Extensions.DependencyInjection;
using MiroTia.UseCases;
using MiroTia.UseCases.Presentation;
using MiroTia.Updates;

namespace MiroTia.Tests;

public sealed class UpdateWorkflowTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it with everything
    /// inside.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("mirotia-updates-").FullName;
    /// <summary>
    /// Set by StartAsync and disposed with the fixture; it stays null if a test never starts the
    /// server.
    /// </summary>
    private ServiceProvider? _provider;

    public void Dispose()
    {
        _provider?.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private string Releases => Path.Combine(_directory, "releases");
    private string Cache => Path.Combine(_directory, "cache");

    // Publishes a Windows release in the stand-in's feed folder and returns its package's path.
    private string Publish(string version, byte[] package)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Releases, version)).FullName;
        File.WriteAllText(Path.Combine(folder, "release.json"),
            """{"platform":"Windows","package":"CaldeFen-setup.exe","releaseNotes":"Исправления"}""");
        File.WriteAllBytes(Path.Combine(folder, "CaldeFen-setup.exe"), package);
        return Path.Combine(folder, "CaldeFen-setup.exe");
    }

    /// <summary>
    /// The caller owns the returned server and must dispose it. The HttpClient aimed at the server,
    /// the no-op installer and the cache folder are registered before AddMiroTiaApplication.
    /// </summary>
    private async Task<(StandInServer Server, IAppUpdateWorkflow Updates)> StartAsync()
    {
        var server = await StandInServer.StartAsync(new Dictionary<string, string?> { ["Backend:ReleasesFolder"] = Releases });
        _provider = new ServiceCollection()
            .AddSingleton(new HttpClient { BaseAddress = server.BaseAddress })
            .AddSingleton<IAppUpdateInstaller, NoInstaller>()
            .AddSingleton(new AppUpdateCacheDirectory(Cache))
            .AddMiroTiaApplication()
            .BuildServiceProvider();
        return (server, _provider.GetRequiredService<IAppUpdateWorkflow>());
    }

    [Fact]
    public async Task Check_offers_only_a_release_newer_than_the_running_version()
    {
        Publish("2.0.0", [1, 2, 3]);
        var (server, updates) = await StartAsync();
        await using var _ = server;

        var release = await updates.CheckForUpdateAsync("1.5.0", AppUpdatePlatform.Windows);
        // SizeBytes is 3 because the published package is the three bytes 1, 2, 3, and
        // CurrentVersion echoes the version passed in.
        Assert.Equal(("2.0.0", "1.5.0", "Исправления", 3L), (release?.Version, release?.CurrentVersion, release?.ReleaseNotes, release?.SizeBytes));
        Assert.NotNull(release?.DownloadUri);
        // A running 2.0 is not older than the published 2.0.0, so nothing is offered. No macOS
        // release is published, so that check is null as well.
        Assert.Null(await updates.CheckForUpdateAsync("2.0", AppUpdatePlatform.Windows));
        Assert.Null(await updates.CheckForUpdateAsync("1.0", AppUpdatePlatform.MacOs));
    }

    [Fact]
    public async Task Download_is_returned_only_when_size_and_sha256_match()
    {
        // 300,000 bytes whose values cycle through 0 to 255.
        var package = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        var published = Publish("2.0.0", package);
        var (server, updates) = await StartAsync();
        await using var _ = server;
        var release = (await updates.CheckForUpdateAsync("1.0.0", AppUpdatePlatform.Windows))!;
        var progress = new RecordingProgress();

        var path = await updates.DownloadAndVerifyAsync(release, progress);
        // The verified package lands under the cache folder's updates subfolder with a fixed file
        // name, whatever the published name was.
        Assert.Equal(Path.Combine(Cache, "updates", "CaldeFen-update.exe"), path);
        Assert.Equal(package, File.ReadAllBytes(path));
        // The last progress report must show every byte received out of the full total.
        Assert.Equal(new AppUpdateDownloadProgress(package.Length, package.Length), progress.Reports[^1]);

        // The published package no longer matches what the feed announced.
        package[1000] ^= 0xFF;
        File.WriteAllBytes(published, package);
        // The release from the first check is reused, so it still carries the values announced
        // before the package changed.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndVerifyAsync(release));
        // After a failed verification no file is left at the cached path, even though the earlier
        // good download had been there.
        Assert.False(File.Exists(path));
    }

    private sealed class RecordingProgress : IProgress<AppUpdateDownloadProgress>
    {
        public List<AppUpdateDownloadProgress> Reports { get; } = [];
        public void Report(AppUpdateDownloadProgress value) => Reports.Add(value);
    }

    private sealed class NoInstaller : IAppUpdateInstaller
    {
        public Task OpenInstallerAsync(AppUpdateRelease release, string packagePath, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task OpenStoreAsync(AppUpdateRelease release, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
