using Microsoft.Maui.Storage;
using MiroTia.Core.Connection;

namespace MiroTia.App.Services;

/// <summary>VPN profiles kept in the platform's secure storage: one default profile and one per server.</summary>
public sealed class SecureVpnProfileStore : IVpnServerProfileStore
{
    /// <summary>
    /// Per-server keys extend this one: server "nl-02" is stored under "vpn.profile.nl-02".
    /// Clearing the default profile removes only the exact "vpn.profile" entry.
    /// </summary>
    private const string ProfileKey = "vpn.profile";

    public Task<string?> GetProfileAsync(CancellationToken cancellationToken = default) =>
        GetAsync(ProfileKey, cancellationToken);

    public Task SaveProfileAsync(string profile, CancellationToken cancellationToken = default) =>
        SaveAsync(ProfileKey, profile, cancellationToken);

    public Task ClearProfileAsync(CancellationToken cancellationToken = default) =>
        ClearAsync(ProfileKey, cancellationToken);

    public Task<string?> GetProfileAsync(string serverId, CancellationToken cancellationToken = default) =>
        GetAsync(ServerKey(serverId), cancellationToken);

    public Task SaveProfileAsync(string serverId, string profile, CancellationToken cancellationToken = default) =>
        SaveAsync(ServerKey(serverId), profile, cancellationToken);

    public Task ClearProfileAsync(string serverId, CancellationToken cancellationToken = default) =>
        ClearAsync(ServerKey(serverId), cancellationToken);

    private static string ServerKey(string serverId) => $"{ProfileKey}.{serverId}";

    private static Task<string?> GetAsync(string key, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the storage call starts; the call itself takes no
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        return SecureStorage.Default.GetAsync(key);
    }

    private static Task SaveAsync(string key, string profile, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return SecureStorage.Default.SetAsync(key, profile);
    }

    private static Task ClearAsync(string key, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Remove is synchronous, so the returned task is already complete.
        SecureStorage.Default.Remove(key);
        return Task.CompletedTask;
    }
}
