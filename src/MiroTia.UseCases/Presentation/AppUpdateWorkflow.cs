using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using MiroTia.Updates;

namespace MiroTia.UseCases.Presentation;

public interface IAppUpdateWorkflow
{
    Task<AppUpdateRelease?> CheckForUpdateAsync(string currentVersion, AppUpdatePlatform platform, CancellationToken cancellationToken = default);
    Task<string> DownloadAndVerifyAsync(AppUpdateRelease release, IProgress<AppUpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default);
    Task OpenInstallerAsync(AppUpdateRelease release, string packagePath, CancellationToken cancellationToken = default);
    Task OpenStoreAsync(AppUpdateRelease release, CancellationToken cancellationToken = default);
}

/// <summary>
/// The app's cache directory (FileSystem.CacheDirectory), registered by the composition root; packages go to its "updates" folder.
/// </summary>
public sealed record AppUpdateCacheDirectory(string Path);

/// <summary>
/// Asks the update feed on the account server for a newer release, downloads and verifies its package
/// and hands it to the platform installer.
/// </summary>
public sealed class AppUpdateWorkflow(HttpClient httpClient, IAppUpdateInstaller installer, AppUpdateCacheDirectory cacheDirectory) : IAppUpdateWorkflow
{
    // StartupUpdateGatePage deletes exactly this file when it is stale.
    public const string PackageFileName = "CaldeFen-update.exe";

    public async Task<AppUpdateRelease?> CheckForUpdateAsync(string currentVersion, AppUpdatePlatform platform, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync($"api/v1/app/releases/latest?platform={platform}", cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        var feed = await response.Content.ReadFromJsonAsync<FeedRelease>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер обновлений вернул пустой ответ.");
        if (!(ParseVersion(feed.Version) > ParseVersion(currentVersion)))
            return null;
        return new AppUpdateRelease(feed.Version, currentVersion, platform, feed.DownloadUri, feed.StoreUri,
            feed.ReleaseNotes ?? "", feed.Sha256 ?? "", feed.SizeBytes);
    }

    public async Task<string> DownloadAndVerifyAsync(AppUpdateRelease release, IProgress<AppUpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var directory = Path.Combine(cacheDirectory.Path, "updates");
        Directory.CreateDirectory(directory);
        var packagePath = Path.Combine(directory, PackageFileName);
        try
        {
            using var response = await httpClient.GetAsync(
                release.DownloadUri ?? throw new InvalidOperationException("Для этой версии не указан адрес загрузки."),
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var totalBytes = response.Content.Headers.ContentLength ?? release.SizeBytes;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(packagePath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(new AppUpdateDownloadProgress(received, totalBytes));
                }
            }

            if (received != release.SizeBytes ||
                !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Пакет обновления повреждён: размер или контрольная сумма не совпадают.");
            return packagePath;
        }
        catch
        {
            File.Delete(packagePath);
            throw;
        }
    }

    public Task OpenInstallerAsync(AppUpdateRelease release, string packagePath, CancellationToken cancellationToken = default) =>
        installer.OpenInstallerAsync(release, packagePath, cancellationToken);

    public Task OpenStoreAsync(AppUpdateRelease release, CancellationToken cancellationToken = default) =>
        installer.OpenStoreAsync(release, cancellationToken);

    // "1.2.3" and "1.2.3.0" are the same version.
    private static Version? ParseVersion(string? value) => Version.TryParse(value, out var version)
        ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0))
        : null;

    private sealed record FeedRelease(string Version, Uri? DownloadUri, Uri? StoreUri, string? ReleaseNotes, string? Sha256, long SizeBytes);
}
