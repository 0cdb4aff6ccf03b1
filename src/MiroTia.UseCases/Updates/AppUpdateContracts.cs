namespace MiroTia.Updates;

public enum AppUpdatePlatform { Windows, MacOs }

/// <summary>
/// A release offered by the update feed, with the running version it replaces and what the package must hash and weigh.
/// </summary>
public sealed record AppUpdateRelease(
    string Version,
    string CurrentVersion,
    AppUpdatePlatform Platform,
    Uri? DownloadUri,
    Uri? StoreUri,
    string ReleaseNotes,
    string Sha256,
    long SizeBytes);

/// <summary>
/// TotalBytes is null when the size is not known, so only bytes received can be shown.
/// </summary>
public sealed record AppUpdateDownloadProgress(long BytesReceived, long? TotalBytes);

/// <summary>
/// Hands a verified package to the platform installer, or opens the store page; implemented by each app head.
/// </summary>
public interface IAppUpdateInstaller
{
    /// <summary>
    /// packagePath names the local file already downloaded for this release.
    /// </summary>
    Task OpenInstallerAsync(AppUpdateRelease release, string packagePath, CancellationToken cancellationToken = default);
    Task OpenStoreAsync(AppUpdateRelease release, CancellationToken cancellationToken = default);
}
